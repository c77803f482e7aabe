using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    // Шаги удаления.
    public static class UninstallService
    {
        public static async Task<string> CloseLauncherAsync(CancellationToken ct)
        {
            int me = Process.GetCurrentProcess().Id;
            bool any = false;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                bool left = false;
                foreach (var p in SafeGetProcesses("MihomoLauncher"))
                {
                    if (p.Id == me) { p.Dispose(); continue; }
                    any = true; left = true;
                    try { p.Kill(); } catch { }
                    p.Dispose();
                }
                if (!left) break;
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            return any ? "закрыто" : "не было запущено";
        }

        public static async Task<string> StopMihomoAsync(CancellationToken ct)
        {
            try { MihomoSetup.EndTask(); } catch { }
            bool any = false;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                bool left = false;
                foreach (var name in new[] { "mihomo-windows-amd64", "mihomo" })
                    foreach (var p in SafeGetProcesses(name))
                    {
                        any = true; left = true;
                        try { p.Kill(); } catch { }
                        p.Dispose();
                    }
                if (!left) break;
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            return any ? "остановлен" : "не запущен";
        }

        public static string RemoveAutostart()
        {
            try { Autostart.Disable(); return "удалён"; }
            catch (Exception ex) { Log.Error("uninstall.autostart", ex); return "ошибка: " + ex.Message; }
        }

        public static async Task<string> DeleteTaskAsync(CancellationToken ct)
        {
            if (!MihomoSetup.IsTaskInstalled()) return "задачи не было";

            RunSchtasksDelete(elevated: false);
            await Task.Delay(400, ct).ConfigureAwait(false);
            if (!MihomoSetup.IsTaskInstalled()) return "удалена";

            RunSchtasksDelete(elevated: true);
            await Task.Delay(600, ct).ConfigureAwait(false);
            return MihomoSetup.IsTaskInstalled() ? "не удалось (UAC отклонён?)" : "удалена";
        }

        public static string CleanServiceData()
        {
            var removed = new List<string>();
            var failed = new List<string>();

            TryWipe(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MihomoLauncher"),
                    "AppData", removed, failed);
            TryWipe(AppConfigStore.DefaultMihomoWorkDir, "mihomo", removed, failed);

            if (failed.Count > 0) return "ошибка: " + string.Join(", ", failed);
            if (removed.Count == 0) return "нечего удалять";
            return "удалены";
        }

        private static void TryWipe(string dir, string label, List<string> removed, List<string> failed)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                }
                Directory.Delete(dir, true);
                if (Directory.Exists(dir)) failed.Add(label);
                else removed.Add(label);
            }
            catch (Exception ex)
            {
                Log.Error("uninstall.wipe." + label, ex);
                failed.Add(label);
            }
        }

        private static void RunSchtasksDelete(bool elevated)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "schtasks.exe",
                    Arguments = "/Delete /TN \"" + MihomoSetup.TaskName + "\" /F",
                    UseShellExecute = elevated,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                if (elevated) psi.Verb = "runas";
                using (var p = Process.Start(psi)) p?.WaitForExit(8000);
            }
            catch (Exception ex) { Log.Error("uninstall.schtasks", ex); }
        }

        private static Process[] SafeGetProcesses(string name)
        {
            try { return Process.GetProcessesByName(name); }
            catch { return Array.Empty<Process>(); }
        }
    }
}
