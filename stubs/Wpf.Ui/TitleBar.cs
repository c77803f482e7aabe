// Stand-in for the WPF-UI package (not served here): the title bar of a FluentWindow.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace Wpf.Ui.Controls
{
    /// <summary>Icon and title; when the window extends its content into the caption, also its minimize, maximize and close buttons.</summary>
    public class TitleBar : Border
    {
        internal const double BarHeight = 32;

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar),
                new PropertyMetadata("", (d, e) => ((TitleBar)d)._title.Text = (string)e.NewValue ?? ""));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(object), typeof(TitleBar),
                new PropertyMetadata(null, (d, e) => ((TitleBar)d)._icon.Content = e.NewValue));

        public static readonly DependencyProperty ShowMinimizeProperty =
            DependencyProperty.Register(nameof(ShowMinimize), typeof(bool), typeof(TitleBar),
                new PropertyMetadata(true, (d, e) => ((TitleBar)d).UpdateButtons()));

        public static readonly DependencyProperty ShowMaximizeProperty =
            DependencyProperty.Register(nameof(ShowMaximize), typeof(bool), typeof(TitleBar),
                new PropertyMetadata(true, (d, e) => ((TitleBar)d).UpdateButtons()));

        private readonly ContentPresenter _icon = new ContentPresenter { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        private readonly System.Windows.Controls.Button _minimize;
        private readonly System.Windows.Controls.Button _maximize;
        private readonly System.Windows.Controls.Button _close;

        public TitleBar()
        {
            Height = BarHeight;
            _minimize = CaptionButton("—", w => w.WindowState = WindowState.Minimized);
            _maximize = CaptionButton("☐", w => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
            _close = CaptionButton("✕", w => w.Close());

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(_minimize);
            buttons.Children.Add(_maximize);
            buttons.Children.Add(_close);
            DockPanel.SetDock(buttons, Dock.Right);
            var dock = new DockPanel();
            dock.Children.Add(buttons);
            dock.Children.Add(_icon);
            dock.Children.Add(_title);
            Child = dock;
            Loaded += (s, e) => UpdateButtons();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public object Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool ShowMinimize
        {
            get => (bool)GetValue(ShowMinimizeProperty);
            set => SetValue(ShowMinimizeProperty, value);
        }

        public bool ShowMaximize
        {
            get => (bool)GetValue(ShowMaximizeProperty);
            set => SetValue(ShowMaximizeProperty, value);
        }

        private System.Windows.Controls.Button CaptionButton(string glyph, System.Action<Window> act)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = glyph,
                Width = 44,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
            };
            WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            b.Click += (s, e) =>
            {
                var w = Window.GetWindow(this);
                if (w != null) act(w);
            };
            return b;
        }

        // The system caption already has these buttons unless the window draws its own.
        private void UpdateButtons()
        {
            bool own = Window.GetWindow(this) is FluentWindow f && f.ExtendsContentIntoTitleBar;
            _minimize.Visibility = own && ShowMinimize ? Visibility.Visible : Visibility.Collapsed;
            _maximize.Visibility = own && ShowMaximize ? Visibility.Visible : Visibility.Collapsed;
            _close.Visibility = own ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
