using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
    // Внешний апдейтер-режим: ставит новую версию поверх папки программы и показывает прогресс.
    public static class UpdateApplier
    {
        public static bool IsUpdaterMode(string[] args)
        {
            return args != null && args.Length >= 1 &&
                   string.Equals(args[0], "--apply-update", StringComparison.OrdinalIgnoreCase);
        }

        // --apply-update <oldPid> <путь_старой_установки> [<путь_AppSrc>]
        public static Options Parse(string[] args)
        {
            var opt = new Options
            {
                SrcRoot = AppContext.BaseDirectory.TrimEnd('\\')
            };
            if (args != null)
            {
                if (args.Length >= 2) int.TryParse(args[1], out opt.OldPid);
                if (args.Length >= 3) opt.InstallRoot = (args[2] ?? "").Trim().TrimEnd('\\');
                if (args.Length >= 4 && !string.IsNullOrWhiteSpace(args[3])) opt.SrcRoot = args[3].Trim().TrimEnd('\\');
            }
            return opt;
        }

        private static void UpLog(Options opt, string msg)
        {
            try
            {
                var logDir = Path.Combine(opt.InstallRoot ?? "", "DataUser");
                Directory.CreateDirectory(logDir);
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + "\r\n";
                File.AppendAllText(Path.Combine(logDir, "update.log"),
                    line, new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        public static async Task RunAsync(Options opt, Action<string> onStatus, Action<int> onPercent, CancellationToken ct)
        {
            string root = opt.InstallRoot;
            string src = opt.SrcRoot;

            UpLog(opt, "=== Установка обновления: installRoot=" + root
                       + " src=" + src + " oldPid=" + opt.OldPid);

            // 1) убедиться, что старая программа ушла (дождаться процесса oldPid)
            onStatus?.Invoke("Закрываю программу…");
            onPercent?.Invoke(-1);
            await WaitForExitAsync(opt.OldPid, TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
            UpLog(opt, "1/5 старая программа закрыта");

            // 2) добиваем оставшиеся процессы MihomoLauncher и mihomo
            onStatus?.Invoke("Проверяю, что все процессы закрыты…");
            await EnsureProcessesGoneAsync(root, ct).ConfigureAwait(false);
            UpLog(opt, "2/5 процессы остановлены");

            // 3) Сохраняем пользовательские данные из Data в DataUser перед удалением
            onStatus?.Invoke("Сохраняю пользовательские данные…");
            try { MigrateLegacyDataToDataUser(root); }
            catch (Exception ex) { Log.Error("update.migrate", ex); UpLog(opt, "migrate err: " + ex.Message); }

            // 4) Удаление старого: Data и MihomoLauncher.exe
            onStatus?.Invoke("Удаляю старую версию (Data и MihomoLauncher.exe)…");
            DeleteWithRetry(() => { ForceDeleteDir(Path.Combine(root, "Data")); });
            DeleteWithRetry(() =>
            {
                var oldExe = Path.Combine(root, "MihomoLauncher.exe");
                if (File.Exists(oldExe)) File.Delete(oldExe);
            });
            UpLog(opt, "3/5 старая версия удалена (Data + MihomoLauncher.exe)");

            // 5) Копирование новой версии с прогрессом (по файлам)
            onStatus?.Invoke("Устанавливаю новую версию…");
            CopyTreeWithProgress(src, root, onPercent, ct);
            UpLog(opt, "4/5 новая версия установлена");

            // 6) Иконки папок
            try { FolderIcons.Apply(root); } catch (Exception ex) { Log.Error("update.icons", ex); }

            // 7) Запуск новой версии
            onStatus?.Invoke("Запускаю обновлённую программу…");
            onPercent?.Invoke(100);
            string newExe = Path.Combine(root, "MihomoLauncher.exe");
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = newExe,
                    UseShellExecute = true,
                    WorkingDirectory = root
                });
                UpLog(opt, "5/5 запущена новая версия: " + newExe);
            }
            catch (Exception ex)
            {
                Log.Error("update.relaunch", ex);
                UpLog(opt, "relaunch err: " + ex.Message);
                throw;
            }
        }

        // дождаться, пока процесс с данным PID закроется (или таймаут)
        private static async Task WaitForExitAsync(int pid, TimeSpan timeout, CancellationToken ct)
        {
            if (pid <= 0) return;
            int deadline = Environment.TickCount + (int)timeout.TotalMilliseconds;
            while (Environment.TickCount < deadline)
            {
                ct.ThrowIfCancellationRequested();
                try { Process.GetProcessById(pid); }
                catch { break; } // процесса уже нет
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
        }

        // добить MihomoLauncher (кроме своего PID) и mihomo перед копированием свежих файлов
        private static async Task EnsureProcessesGoneAsync(string root, CancellationToken ct)
        {
            try { MihomoSetup.EndTask(); } catch { }
            int me = Process.GetCurrentProcess().Id;
            for (int attempt = 0; attempt < 15; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                bool anyAlive = false;
                foreach (var p in SafeGetProcesses("MihomoLauncher"))
                {
                    if (p.Id == me) { p.Dispose(); continue; }
                    anyAlive = true;
                    try { p.Kill(); } catch { }
                    p.Dispose();
                }
                foreach (var name in new[] { "mihomo-windows-amd64", "mihomo" })
                {
                    foreach (var p in SafeGetProcesses(name))
                    {
                        anyAlive = true;
                        try { p.Kill(); } catch { }
                        p.Dispose();
                    }
                }
                if (!anyAlive) return;
                await Task.Delay(300, ct).ConfigureAwait(false);
            }
        }

        private static Process[] SafeGetProcesses(string name)
        {
            try { return Process.GetProcessesByName(name); }
            catch { return Array.Empty<Process>(); }
        }

        private static void MigrateLegacyDataToDataUser(string root)
        {
            // пользовательская карта GEO (мог скачать пользователь в Data\maxmind — перенести)
            var oldGeo = Path.Combine(root, "Data", "maxmind", "GeoLite2-City.mmdb");
            var newGeo = Path.Combine(root, "DataUser", "maxmind", "GeoLite2-City.mmdb");
            if (File.Exists(oldGeo) && !File.Exists(newGeo))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newGeo));
                try { File.Copy(oldGeo, newGeo, overwrite: false); } catch { }
            }
            var oldTmpl = Path.Combine(root, "Data", "blackmatrix7+www.txt");
            var newTmpl = Path.Combine(root, "DataUser", "blackmatrix7+www.txt");
            if (File.Exists(oldTmpl) && !File.Exists(newTmpl))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newTmpl));
                try { File.Copy(oldTmpl, newTmpl, overwrite: false); } catch { }
            }
        }

        private static void ForceDeleteDir(string dir)
        {
            if (!Directory.Exists(dir)) return;
            // снять атрибуты только в пределах этой папки (не трогаем соседние корневые файлы),
            // затем стереть папку целиком.
            try
            {
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                }
                try { new DirectoryInfo(dir).Attributes = FileAttributes.Directory; } catch { }
            }
            catch { }
            Directory.Delete(dir, true);
        }

        private static void DeleteWithRetry(Action del)
        {
            for (int i = 0; i < 10; i++)
            {
                try { del(); return; }
                catch { Thread.Sleep(300); }
            }
            try { del(); }
            catch (Exception ex) { Log.Error("update.delete", ex); }
        }

        private static void CopyTreeWithProgress(string src, string dst, Action<int> onPercent, CancellationToken ct)
        {
            var files = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
            long total = files.Length;
            long done = 0;
            int lastPct = -1;

            Directory.CreateDirectory(dst);
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                string rel = f.Substring(src.Length).TrimStart('\\', '/');
                string target = Path.Combine(dst, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                CopyFileWithRetry(f, target);
                done++;
                if (total > 0 && onPercent != null)
                {
                    int pct = (int)(done * 100 / total);
                    if (pct != lastPct) { lastPct = pct; onPercent(pct); }
                }
            }
        }

        private static void CopyFileWithRetry(string from, string to)
        {
            for (int i = 0; i < 10; i++)
            {
                try { CopyOverwrite(from, to); return; }
                catch { Thread.Sleep(200); }
            }
            CopyOverwrite(from, to); // последняя попытка даст исключение наружу
        }

        private static void CopyOverwrite(string from, string to)
        {
            if (File.Exists(to))
            {
                try { File.SetAttributes(to, FileAttributes.Normal); } catch { }
            }
            File.Copy(from, to, overwrite: true);
        }

        public class Options
        {
            public int OldPid;
            public string InstallRoot;
            public string SrcRoot;
        }
    }
}
