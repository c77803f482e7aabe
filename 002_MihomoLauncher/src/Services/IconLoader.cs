using System;
using System.Windows.Media;

namespace MihomoLauncher.Services;

public static class IconLoader
{
    public static ImageSource Load(string iconPath, string targetPath, int size) => throw new NotImplementedException();
}
