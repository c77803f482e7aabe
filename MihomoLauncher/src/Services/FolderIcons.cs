using System.IO;
using System.Text;

namespace MihomoLauncher.Services;

public static class FolderIcons
{
    /// <summary>Папкам Data и DataUser — иконка Data\fox.ico через desktop.ini (Explorer читает его у папок «только для чтения»).</summary>
    public static void Apply(string root)
    {
        if (!File.Exists(Path.Combine(root, "Data", "fox.ico")))
            return;

        foreach (var name in new[] { "Data", "DataUser" })
        {
            var dir = Path.Combine(root, name);
            if (!Directory.Exists(dir))
                continue;

            var ini = Path.Combine(dir, "desktop.ini");
            if (File.Exists(ini))
                File.SetAttributes(ini, FileAttributes.Normal);
            // Путь относительно папки: переносная программа может переехать.
            File.WriteAllText(ini, "[.ShellClassInfo]\r\nIconResource=..\\Data\\fox.ico,0\r\n", Encoding.Unicode);
            File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);

            var di = new DirectoryInfo(dir);
            di.Attributes |= FileAttributes.ReadOnly;
        }
    }
}
