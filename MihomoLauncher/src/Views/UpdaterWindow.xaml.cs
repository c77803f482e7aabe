/*
 * Displays progress while UpdateApplier.RunAsync applies an update, starting as soon as the window
 * loads. When the update finishes, or after an error is reported, the window shuts the application
 * down. RunAsync reports through SetStatus and SetPercent, which forward to the UI thread when
 * called from another thread. Until _finished is set, every close request is cancelled.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    public partial class UpdaterWindow : Window
    {
        readonly UpdateApplier.Options _opt;
        bool _finished;

        public UpdaterWindow(UpdateApplier.Options opt)
        {
            InitializeComponent();
            _opt = opt;
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so Shutdown and the later control
                // updates run on the dispatcher.
                await UpdateApplier.RunAsync(_opt, SetStatus, SetPercent, CancellationToken.None).ConfigureAwait(true);
                _finished = true;
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Log.Error("UpdaterWindow", ex);
                // Set before the message box so the close triggered by Shutdown is not cancelled.
                _finished = true;
                SetStatus("Не удалось установить обновление:\n" + ex.Message);
                SetPercent(-1);
                // A failure to show the box is swallowed so that Shutdown still runs.
                try
                {
                    MessageBox.Show(this,
                        "Не удалось установить обновление.\n\n" + ex.Message + "\n\nПопробуйте ещё раз или переустановите программу.",
                        "Обновление Mihomo Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch
                {
                }
                Application.Current.Shutdown();
            }
        }

        void OnClosing(object sender, CancelEventArgs e)
        {
            if (!_finished)
                e.Cancel = true;
        }

        void SetStatus(string text)
        {
            if (Dispatcher.CheckAccess())
            {
                StatusText.Text = text;
                return;
            }
            // BeginInvoke queues the update without waiting, so a background caller is not blocked
            // by the UI thread.
            Dispatcher.BeginInvoke(new Action(() => StatusText.Text = text));
        }

        void SetPercent(int percent)
        {
            void Apply(int p)
            {
                // A negative value, such as the -1 sent on failure, switches the bar to
                // indeterminate and blanks the percentage label.
                if (p < 0)
                {
                    Bar.IsIndeterminate = true;
                    PercentText.Text = "";
                    return;
                }
                Bar.IsIndeterminate = false;
                Bar.Value = p;
                PercentText.Text = p + "%";
            }

            if (Dispatcher.CheckAccess())
            {
                Apply(percent);
                return;
            }
            Dispatcher.BeginInvoke(new Action(() => Apply(percent)));
        }
    }
}
