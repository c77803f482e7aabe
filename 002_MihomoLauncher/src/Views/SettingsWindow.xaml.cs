using System;
using MihomoLauncher.Services;
using Wpf.Ui.Controls;

namespace MihomoLauncher.Views
{
    public partial class SettingsWindow : FluentWindow
    {
        public AppConfig Result { get; private set; }

        public SettingsWindow(AppConfig config) => throw new NotImplementedException();
    }
}
