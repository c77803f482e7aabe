using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MihomoLauncher.Services;

public static class BlackMatrixCatalog
{
    private const string FileName = "blackmatrix7+www.txt";

    /// <summary>Шаблоны из DataUser\blackmatrix7+www.txt, а если его нет — из Data рядом с exe; по имени.</summary>
    public static IEnumerable<BlackMatrixService> All()
    {
        string path = Path.Combine(VersionInfo.DataUserDir, FileName);
        if (!File.Exists(path))
            path = Path.Combine(AppContext.BaseDirectory, "Data", FileName);
        if (!File.Exists(path))
            return Enumerable.Empty<BlackMatrixService>();

        var list = new List<BlackMatrixService>();
        foreach (string raw in File.ReadAllLines(path))
        {
            int hash = raw.IndexOf('#');
            string line = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            list.Add(new BlackMatrixService
            {
                Name = parts[0],
                ClashUrl = "https://raw.githubusercontent.com/blackmatrix7/ios_rule_script/master/rule/Clash/" + parts[0] + "/" + parts[0] + ".yaml",
                CheckUrl = "https://" + parts[1] + "/",
            });
        }
        return list.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
