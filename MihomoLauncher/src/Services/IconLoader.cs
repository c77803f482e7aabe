using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MihomoLauncher.Services;

public static class IconLoader
{
    /// <summary>Картинка iconPath (png, ico, jpg), а если её нет — иконка программы targetPath; null, если нет ни того, ни другого.</summary>
    public static ImageSource Load(string iconPath, string targetPath, int size)
    {
        try
        {
            if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
            {
                BitmapDecoder decoder;
                using (var fs = File.OpenRead(iconPath))
                    decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // В .ico несколько размеров: наименьший не меньше нужного, иначе самый большой.
                var frames = decoder.Frames.OrderBy(f => f.PixelWidth).ToList();
                BitmapSource best = frames.FirstOrDefault(f => f.PixelWidth >= size) ?? frames.Last();
                if (best.PixelWidth > size)
                {
                    double k = (double)size / best.PixelWidth;
                    best = new TransformedBitmap(best, new ScaleTransform(k, k));
                }
                best.Freeze();
                return best;
            }
        }
        catch { }

        try
        {
            if (!string.IsNullOrEmpty(targetPath) && File.Exists(targetPath))
            {
                using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(targetPath))
                {
                    if (icon != null)
                    {
                        var src = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty,
                            BitmapSizeOptions.FromWidthAndHeight(size, size));
                        src.Freeze();
                        return src;
                    }
                }
            }
        }
        catch { }

        return null;
    }
}
