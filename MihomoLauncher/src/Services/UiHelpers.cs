using System;
using System.Windows;
using System.Windows.Controls;

namespace MihomoLauncher.Services
{
    public static class UiHelpers
    {
        /// <summary>Окно с SizeToContent=Height не выходит за рабочую область экрана.</summary>
        public static void FitHeightToContent(Window window)
        {
            if (window == null) return;
            Rect area = SystemParameters.WorkArea;
            double height = window.ActualHeight;
            if (height > area.Height)
            {
                window.SizeToContent = SizeToContent.Manual;
                window.Height = height = area.Height;
            }
            if (window.Top + height > area.Bottom)
                window.Top = Math.Max(area.Top, area.Bottom - height);
        }

        /// <summary>Сбросить прежнюю высоту и подогнать её под содержимое заново.</summary>
        public static void RefitHeight(Window window)
        {
            window.SizeToContent = SizeToContent.Height;
            window.Dispatcher.BeginInvoke(
                new Action(() => FitHeightToContent(window)),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Последняя колонка GridView занимает оставшуюся ширину списка.</summary>
        public static void FillLastGridColumn(ListView list)
        {
            if (list == null) return;
            list.SizeChanged += (s, e) =>
            {
                if (!(list.View is GridView view) || view.Columns.Count == 0) return;
                double rest = list.ActualWidth - SystemParameters.VerticalScrollBarWidth - 10;
                for (int i = 0; i < view.Columns.Count - 1; i++)
                    rest -= view.Columns[i].ActualWidth;
                view.Columns[view.Columns.Count - 1].Width = Math.Max(50, rest);
            };
        }
    }
}
