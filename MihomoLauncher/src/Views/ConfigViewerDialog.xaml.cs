using System.Windows;
using Wpf.Ui.Controls;

namespace MihomoLauncher.Views;

public partial class ConfigViewerDialog : FluentWindow
{
    public ConfigViewerDialog(string path, string yaml)
    {
        // Must run first, because it creates LblPath and TxtConfig from the XAML before they are
        // set.
        InitializeComponent();
        LblPath.Text = path ?? "";
        TxtConfig.Text = yaml ?? "";
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Clipboard errors are swallowed, so a failed copy shows nothing to the user.
        try { Clipboard.SetText(TxtConfig.Text ?? ""); } catch { }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
