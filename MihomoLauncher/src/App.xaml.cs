using System;
using System.Linq;
using System.Threading;
using System.Windows;
using MihomoLauncher.Services;
using MihomoLauncher.Views;

namespace MihomoLauncher
{
    /// <summary>
    /// Запуск: --apply-update → только окно обновления, --uninstall → только окно удаления,
    /// иначе одна копия на пользователя (вторая будит первую и выходит) и главное окно.
    /// </summary>
    public partial class App : Application
    {
        private static readonly string InstanceName = "MihomoLauncher-" + Environment.UserName;

        private Mutex _instanceMutex;

        /// <summary>Повторный запуск просит показать окно.</summary>
        public static event Action ShowRequested;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (UpdateApplier.IsUpdaterMode(e.Args))
            {
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                new UpdaterWindow(UpdateApplier.Parse(e.Args)).Show();
                return;
            }

            if (e.Args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                new UninstallWindow().Show();
                return;
            }

            _instanceMutex = new Mutex(true, @"Local\" + InstanceName, out bool first);
            var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + InstanceName + "-show");
            if (!first)
            {
                showEvent.Set();
                Shutdown();
                return;
            }

            new Thread(() =>
            {
                while (showEvent.WaitOne())
                    Dispatcher.BeginInvoke(new Action(() => ShowRequested?.Invoke()));
            }) { IsBackground = true }.Start();

            Autostart.SyncIfEnabled();
            new MainWindow().Show();
        }
    }
}
