// Stand-in for the WPF-UI package (not served here): the controls MihomoLauncher uses, on plain WPF.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Wpf.Ui.Controls
{
    public enum ControlAppearance
    {
        Secondary,
        Primary,
        Success,
    }

    /// <summary>A button coloured by its Appearance.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty =
            DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
                new PropertyMetadata(ControlAppearance.Secondary, (d, e) => ((Button)d).ApplyAppearance()));

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        private void ApplyAppearance()
        {
            switch (Appearance)
            {
                case ControlAppearance.Primary:
                    Background = new SolidColorBrush(Color.FromRgb(0x00, 0x5F, 0xB8));
                    Foreground = Brushes.White;
                    break;
                case ControlAppearance.Success:
                    Background = new SolidColorBrush(Color.FromRgb(0x0F, 0x7B, 0x0F));
                    Foreground = Brushes.White;
                    break;
                default:
                    ClearValue(BackgroundProperty);
                    ClearValue(ForegroundProperty);
                    break;
            }
        }
    }

    /// <summary>A text box that shows PlaceholderText while it is empty.</summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox),
                new PropertyMetadata("", (d, e) => ((TextBox)d)._placeholder?.InvalidateVisual()));

        private PlaceholderAdorner _placeholder;

        public TextBox()
        {
            Loaded += (s, e) =>
            {
                var layer = AdornerLayer.GetAdornerLayer(this);
                if (layer == null || _placeholder != null) return;
                _placeholder = new PlaceholderAdorner(this);
                layer.Add(_placeholder);
            };
            TextChanged += (s, e) => _placeholder?.InvalidateVisual();
        }

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        private sealed class PlaceholderAdorner : Adorner
        {
            private readonly TextBox _box;

            public PlaceholderAdorner(TextBox box) : base(box)
            {
                _box = box;
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext dc)
            {
                if (!string.IsNullOrEmpty(_box.Text) || string.IsNullOrEmpty(_box.PlaceholderText)) return;
                var text = new FormattedText(_box.PlaceholderText, CultureInfo.CurrentUICulture, _box.FlowDirection,
                    new Typeface(_box.FontFamily, _box.FontStyle, _box.FontWeight, _box.FontStretch), _box.FontSize,
                    Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(text, new Point(_box.Padding.Left + _box.BorderThickness.Left + 3,
                    Math.Max(0, (_box.ActualHeight - text.Height) / 2)));
            }
        }
    }

    /// <summary>A spinning arc while IsIndeterminate.</summary>
    public class ProgressRing : FrameworkElement
    {
        public static readonly DependencyProperty IsIndeterminateProperty =
            DependencyProperty.Register(nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing),
                new PropertyMetadata(false, (d, e) => ((ProgressRing)d).Spin()));

        private readonly RotateTransform _rotate = new RotateTransform();

        public ProgressRing()
        {
            Width = 48;
            Height = 48;
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = _rotate;
        }

        public bool IsIndeterminate
        {
            get => (bool)GetValue(IsIndeterminateProperty);
            set => SetValue(IsIndeterminateProperty, value);
        }

        private void Spin()
        {
            _rotate.BeginAnimation(RotateTransform.AngleProperty, IsIndeterminate
                ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
                : null);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double thickness = Math.Max(2, ActualWidth / 12);
            double r = Math.Min(ActualWidth, ActualHeight) / 2 - thickness / 2;
            if (r <= 0) return;
            var c = new Point(ActualWidth / 2, ActualHeight / 2);
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(new Point(c.X, c.Y - r), false, false);
                ctx.ArcTo(new Point(c.X - r, c.Y), new Size(r, r), 0, true, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0x5F, 0xB8)), thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            }, geo);
        }
    }

    public enum SymbolRegular
    {
        Empty,
        Settings24,
        ArrowSync24,
        Dismiss24,
    }

    /// <summary>A symbol drawn as a Unicode glyph.</summary>
    public class SymbolIcon : TextBlock
    {
        public static readonly DependencyProperty SymbolProperty =
            DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
                new PropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).Text = Glyph((SymbolRegular)e.NewValue)));

        public SymbolIcon()
        {
            FontFamily = new FontFamily("Segoe UI Symbol");
        }

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        private static string Glyph(SymbolRegular s)
        {
            switch (s)
            {
                case SymbolRegular.Settings24: return "\u2699";
                case SymbolRegular.ArrowSync24: return "\u27F3";
                case SymbolRegular.Dismiss24: return "\u2715";
                default: return "";
            }
        }
    }

    /// <summary>An image used as an icon, for example in the TitleBar.</summary>
    public class ImageIcon : Image
    {
        public ImageIcon()
        {
            Width = 16;
            Height = 16;
        }
    }
}
