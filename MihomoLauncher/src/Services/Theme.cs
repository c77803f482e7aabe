using System.Windows.Media;

namespace MihomoLauncher.Services
{
    /// <summary>Цвета окон: одна светлая палитра.</summary>
    public static class Theme
    {
        public static readonly Brush BannerInfoBg = Make(0xEAF2FB);
        public static readonly Brush BannerInfoBorder = Make(0xB7D3F2);
        public static readonly Brush BannerInfoText = Make(0x1B4F8A);
        public static readonly Brush BannerOkBg = Make(0xE9F7EC);
        public static readonly Brush BannerOkBorder = Make(0xA8DDB5);
        public static readonly Brush BannerOkText = Make(0x1E6B34);
        public static readonly Brush BannerWarnBg = Make(0xFFF6E0);
        public static readonly Brush BannerWarnBorder = Make(0xF2D48A);
        public static readonly Brush BannerWarnText = Make(0x7A5200);

        public static readonly Brush TileBg = Make(0xFFFFFF);
        public static readonly Brush TileBgHover = Make(0xF3F7FD);
        public static readonly Brush TileBorder = Make(0xD6DCE4);
        public static readonly Brush TileBorderHover = Make(0x8DB6E8);
        public static readonly Brush TileDisabledBg = Make(0xF2F2F2);
        public static readonly Brush TileDisabledBorder = Make(0xE0E0E0);

        public static readonly Brush TextPrimary = Make(0x1F1F1F);
        public static readonly Brush TextMuted = Make(0x6B6B6B);
        public static readonly Brush TextDisabled = Make(0xA0A0A0);

        public static readonly Brush AccentBlue = Make(0x005FB8);
        public static readonly Brush AccentGreen = Make(0x107C10);
        public static readonly Brush AccentRed = Make(0xC42B1C);
        public static readonly Brush AccentGrey = Make(0x707070);

        public static readonly Brush PlaceholderBg = Make(0xDDE3EA);
        public static readonly Brush PlaceholderText = Make(0x5A6573);

        public static readonly Brush OverlayBackdrop = Make(0x000000, 0x66);
        public static readonly Brush OverlayCardBg = Make(0xFFFFFF);
        public static readonly Brush OverlayBody = Make(0x3A3A3A);

        public static readonly Color ShadowColor = Color.FromRgb(0x80, 0x80, 0x80);

        private static Brush Make(uint rgb, byte alpha = 0xFF)
        {
            var brush = new SolidColorBrush(Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            brush.Freeze();
            return brush;
        }
    }
}
