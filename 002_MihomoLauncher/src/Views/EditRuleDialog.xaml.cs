using System;
using System.Collections.Generic;
using MihomoLauncher.Models;
using Wpf.Ui.Controls;

namespace MihomoLauncher.Views
{
    public partial class EditRuleDialog : FluentWindow
    {
        public AppEntry Result { get; private set; }

        public EditRuleDialog(AppEntry entry, List<VpnSlot> slots) => throw new NotImplementedException();
    }
}
