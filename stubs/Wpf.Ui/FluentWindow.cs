// Stand-in for the WPF-UI package (not served here): FluentWindow on a plain WPF Window.
using System.Windows;
using System.Windows.Shell;

namespace Wpf.Ui.Controls
{
    public enum WindowBackdropType
    {
        None,
        Mica,
    }

    /// <summary>A Window whose content may take the place of the system caption; the TitleBar then draws it.</summary>
    public class FluentWindow : Window
    {
        public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
            DependencyProperty.Register(nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
                new PropertyMetadata(false, (d, e) => ((FluentWindow)d).ApplyChrome()));

        public static readonly DependencyProperty WindowBackdropTypeProperty =
            DependencyProperty.Register(nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow),
                new PropertyMetadata(WindowBackdropType.None));

        public bool ExtendsContentIntoTitleBar
        {
            get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
            set => SetValue(ExtendsContentIntoTitleBarProperty, value);
        }

        /// <summary>Plain WPF has no Mica: the window keeps its ordinary background.</summary>
        public WindowBackdropType WindowBackdropType
        {
            get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
            set => SetValue(WindowBackdropTypeProperty, value);
        }

        private void ApplyChrome()
        {
            WindowChrome.SetWindowChrome(this, ExtendsContentIntoTitleBar
                ? new WindowChrome
                {
                    CaptionHeight = TitleBar.BarHeight,
                    GlassFrameThickness = new Thickness(0),
                    ResizeBorderThickness = new Thickness(4),
                    UseAeroCaptionButtons = false,
                }
                : null);
        }
    }
}
