// Stand-in for the WPF-UI package (not served here): the Wpf.Ui.Appearance namespace that views import.
namespace Wpf.Ui.Appearance
{
    /// <summary>Light or dark palette; the stand-in draws only the light one.</summary>
    public enum ApplicationTheme
    {
        Light,
        Dark,
    }
}
