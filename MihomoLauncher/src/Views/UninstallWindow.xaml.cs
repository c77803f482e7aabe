/*
 * Runs the uninstall cleanup as five sequential steps, each shown as a StepVM row whose glyph,
 * colour and detail update through change notifications. OnRun creates all rows up front. It then
 * awaits each UninstallService call in order, marking the step running, then done or failed, and
 * advancing the progress bar. An exception stops the remaining steps, marks the step in progress
 * as failed and shows the message. The window refuses to close while a run is under way, and
 * OnClose shuts down the whole application.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    public partial class UninstallWindow : Window
    {
        /// <summary>
        /// Title is set once at creation and raises no notification. Glyph, Detail and GlyphBrush
        /// do notify, so the bound row repaints when the step changes state.
        /// </summary>
        public class StepVM : INotifyPropertyChanged
        {
            string _glyph = "•";
            string _detail = "";
            Brush _brush = Theme.TextMuted;

            public string Title { get; set; }

            public string Glyph
            {
                get { return _glyph; }
                set { _glyph = value; OnChanged("Glyph"); }
            }

            public string Detail
            {
                get { return _detail; }
                set { _detail = value; OnChanged("Detail"); }
            }

            public Brush GlyphBrush
            {
                get { return _brush; }
                set { _brush = value; OnChanged("GlyphBrush"); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            void OnChanged(string n)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
            }

            public void Running()
            {
                // The "…" glyph also serves as the in-progress marker that the catch block in
                // OnRun looks for.
                Glyph = "…";
                GlyphBrush = Theme.AccentBlue;
            }

            public void Done(string detail)
            {
                Glyph = "✓";
                GlyphBrush = Theme.AccentGreen;
                Detail = detail;
            }

            public void Fail(string detail)
            {
                Glyph = "✕";
                GlyphBrush = Theme.AccentRed;
                Detail = detail;
            }
        }

        /// <summary>
        /// _running blocks a second run and, together with _done, keeps the window from closing
        /// mid-run. Neither flag is ever reset, so the window runs the steps once.
        /// </summary>
        bool _running;
        bool _done;
        readonly ObservableCollection<StepVM> _steps = new ObservableCollection<StepVM>();

        public UninstallWindow()
        {
            InitializeComponent();
            StepsList.ItemsSource = _steps;
        }

        async void OnRun(object sender, RoutedEventArgs e)
        {
            if (_running)
                return;
            _running = true;
            BtnRun.IsEnabled = false;
            BtnClose.IsEnabled = false;

            var sClose = Add("Закрываю MihomoLauncher");
            var sMihomo = Add("Останавливаю VPN (mihomo)");
            var sAuto = Add("Убираю из автозапуска");
            var sTask = Add("Удаляю задачу планировщика");
            var sData = Add("Удаляю служебные данные");

            // total is 5 here, so each Advance adds 20 to the bar. After the third step, done = 3
            // and Bar.Value = 3.0 / 5 * 100 = 60. The cast to double keeps the division from
            // truncating to 0.
            int total = _steps.Count;
            int done = 0;
            void Advance()
            {
                done++;
                Bar.Value = (double)done / total * 100;
            }

            try
            {
                // Each step is marked running before its call, so the row shows activity while the
                // await is pending.
                sClose.Running();
                sClose.Done(await UninstallService.CloseLauncherAsync(CancellationToken.None));
                Advance();

                sMihomo.Running();
                sMihomo.Done(await UninstallService.StopMihomoAsync(CancellationToken.None));
                Advance();

                sAuto.Running();
                sAuto.Done(UninstallService.RemoveAutostart());
                Advance();

                sTask.Running();
                string taskResult = await UninstallService.DeleteTaskAsync(CancellationToken.None);
                // The task and data steps report failure through their returned text rather than
                // by throwing, so the text prefix decides between Fail and Done. The first three
                // steps are shown as done whenever their calls return.
                if (taskResult.StartsWith("не удалось"))
                    sTask.Fail(taskResult);
                else
                    sTask.Done(taskResult);
                Advance();

                sData.Running();
                string dataResult = UninstallService.CleanServiceData();
                // Same prefix test as the task step, but this check uses a different word.
                if (dataResult.StartsWith("ошибка"))
                    sData.Fail(dataResult);
                else
                    sData.Done(dataResult);
                Advance();
            }
            catch (Exception ex)
            {
                Log.Error("UninstallWindow", ex);
                // Only the step still showing "…" is marked failed. Finished steps keep their
                // check mark, and steps never started stay at the default bullet.
                foreach (var step in _steps)
                    if (step.Glyph == "…") step.Fail(ex.Message);
                DoneText.Text = "Удаление не завершено: " + ex.Message;
            }

            // Runs after both success and a caught failure, re-enabling the close button and
            // showing the finish panel.
            _done = true;
            DonePanel.Visibility = Visibility.Visible;
            BtnClose.IsEnabled = true;
            BtnClose.Content = "Готово — закрыть";
        }

        StepVM Add(string title)
        {
            var step = new StepVM { Title = title };
            _steps.Add(step);
            return step;
        }

        void OnClose(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is refused only between the start of a run and its end. Before Run is
            // pressed, the window closes normally.
            if (_running && !_done)
                e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
