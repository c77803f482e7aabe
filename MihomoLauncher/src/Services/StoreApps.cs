using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MihomoLauncher.Services;

public class StoreApp
{
    public string Name { get; set; } = "";
    public string Aumid { get; set; } = "";
    public string Exe { get; set; } = "";
    public string Family { get; set; } = "";
}

public static class StoreApps
{
    // По строке на приложение пакета: Name, DisplayName, PackageFamilyName, Id приложения, InstallLocation, Executable.
    private const string Script =
        "[Console]::OutputEncoding=[Text.Encoding]::UTF8\n" +
        "foreach($p in Get-AppxPackage){\n" +
        "  try{ $m=[xml](Get-Content -LiteralPath (Join-Path $p.InstallLocation 'AppxManifest.xml') -Raw -ErrorAction Stop) }catch{ continue }\n" +
        "  $d=[string]$m.Package.Properties.DisplayName\n" +
        "  foreach($a in $m.Package.Applications.Application){\n" +
        "    [Console]::Out.WriteLine(($p.Name,$d,$p.PackageFamilyName,$a.Id,$p.InstallLocation,$a.Executable) -join \"`t\")\n" +
        "  }\n" +
        "}\n";

    /// <summary>Установленные приложения Microsoft Store (пакеты с записью Application); при любой ошибке — пустой список.</summary>
    public static List<StoreApp> Query()
    {
        var list = new List<StoreApp>();
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(Script)),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            string output;
            using (var p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }

            foreach (var line in output.Split('\n'))
            {
                var f = line.TrimEnd('\r').Split('\t');
                if (f.Length < 6 || f[2].Length == 0 || f[3].Length == 0)
                    continue;
                bool plain = f[1].Length > 0 && !f[1].StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase);
                list.Add(new StoreApp
                {
                    Name = plain ? f[1] : f[0],
                    Aumid = f[2] + "!" + f[3],
                    Exe = f[4].Length > 0 && f[5].Length > 0 ? Path.Combine(f[4], f[5]) : "",
                    Family = f[2],
                });
            }
        }
        catch
        {
            return new List<StoreApp>();
        }
        return list;
    }

    /// <summary>…\WindowsApps\Name_Version_Arch_ResourceId_PublisherId\… → "Name_PublisherId"; иначе "".</summary>
    public static string FamilyFromPath(string path)
    {
        var parts = (path ?? "").Split('\\');
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (!string.Equals(parts[i], "WindowsApps", StringComparison.OrdinalIgnoreCase))
                continue;
            var name = parts[i + 1].Split('_');
            if (name.Length == 5 && name[0].Length > 0 && name[4].Length > 0)
                return name[0] + "_" + name[4];
            return "";
        }
        return "";
    }
}
