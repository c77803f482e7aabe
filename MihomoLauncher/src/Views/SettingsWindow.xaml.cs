using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Wpf.Ui.Controls;

namespace MihomoLauncher.Views
{
    /// <summary>Окно настроек: правит копию конфига, «Отмена» ничего не меняет.</summary>
    public partial class SettingsWindow : FluentWindow
    {
        private readonly AppConfig _edited;
        private readonly bool _autostartWas;

        public AppConfig Result { get; private set; }

        public SettingsWindow(AppConfig config)
        {
            InitializeComponent();
            _edited = AppConfigStore.Clone(config);

            TxtExe.Text = _edited.MihomoExePath ?? "";
            TxtWorkDir.Text = _edited.MihomoWorkDir ?? "";
            HintWorkDir.Text = "Пусто — папка по умолчанию: " + AppConfigStore.DefaultMihomoWorkDir;
            TxtApi.Text = _edited.MihomoApiAddr ?? "";
            TxtSecret.Text = _edited.MihomoSecret ?? "";
            TxtPort.Text = _edited.MixedPort.ToString();

            _autostartWas = Autostart.IsEnabled();
            ChkAutostart.IsChecked = _autostartWas;
            TxtConfigPath.Text = AppConfigStore.ConfigPath;

            foreach (var r in VpnStatus.Routes)
                LstRoutes.Items.Add(r.AppName + " → №" + r.SlotNumber + " " + r.SlotName
                    + (string.IsNullOrEmpty(r.Target) ? "" : ", " + r.Target));
            if (LstRoutes.Items.Count == 0)
                LstRoutes.Items.Add("Сейчас ни одна программа не идёт через VPN.");

            RefreshSlots(-1);
            RefreshRules(-1);
        }

        private static string KindName(VpnSlotKind kind)
        {
            switch (kind)
            {
                case VpnSlotKind.Vless: return "VLESS-ссылка";
                case VpnSlotKind.ClashSub: return "Clash/mihomo подписка";
                default: return "WireGuard (.conf)";
            }
        }

        private void RefreshSlots(int select)
        {
            LstSlots.Items.Clear();
            for (int i = 0; i < _edited.VpnSlots.Count; i++)
            {
                var s = _edited.VpnSlots[i];
                LstSlots.Items.Add((i + 1) + ". " + s.Name + " — " + KindName(s.Kind) + (s.Enabled ? "" : " (выключен)"));
            }
            LstSlots.SelectedIndex = Math.Min(select, LstSlots.Items.Count - 1);
        }

        private void RefreshRules(int select)
        {
            LstRules.Items.Clear();
            foreach (var a in _edited.Apps)
                LstRules.Items.Add(a.Name + " (программ: " + a.Programs.Count + ", сайтов: " + a.Sites.Count + ")");
            LstRules.SelectedIndex = Math.Min(select, LstRules.Items.Count - 1);
        }

        private void OnAddSlot(object sender, RoutedEventArgs e)
        {
            var dlg = new EditSlotDialog(null) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result != null)
            {
                _edited.VpnSlots.Add(dlg.Result);
                RefreshSlots(_edited.VpnSlots.Count - 1);
            }
        }

        private void OnEditSlot(object sender, RoutedEventArgs e)
        {
            int i = LstSlots.SelectedIndex;
            if (i < 0) return;
            /* EditSlotDialog сохраняет Id; слот остаётся на своём месте. */
            var dlg = new EditSlotDialog(_edited.VpnSlots[i]) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result != null)
            {
                _edited.VpnSlots[i] = dlg.Result;
                RefreshSlots(i);
            }
        }

        private async void OnDeleteSlot(object sender, RoutedEventArgs e)
        {
            int i = LstSlots.SelectedIndex;
            if (i < 0) return;
            var slot = _edited.VpnSlots[i];
            if (!await OverlayDialog.ConfirmAsync(this, "Удалить VPN-вариант?",
                    "«" + slot.Name + "» будет удалён из списка.", "Удалить"))
                return;
            _edited.VpnSlots.RemoveAt(i);
            foreach (var a in _edited.Apps)
                a.DisabledVpnSlotIds.RemoveAll(id => id == slot.Id);
            RefreshSlots(i);
        }

        private void OnAddRule(object sender, RoutedEventArgs e)
        {
            var dlg = new EditRuleDialog(null, _edited.VpnSlots) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result != null)
            {
                _edited.Apps.Add(dlg.Result);
                RefreshRules(_edited.Apps.Count - 1);
            }
        }

        private void OnEditRule(object sender, RoutedEventArgs e)
        {
            int i = LstRules.SelectedIndex;
            if (i < 0) return;
            var dlg = new EditRuleDialog(_edited.Apps[i], _edited.VpnSlots) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result != null)
            {
                _edited.Apps[i] = dlg.Result;
                RefreshRules(i);
            }
        }

        private async void OnDeleteRule(object sender, RoutedEventArgs e)
        {
            int i = LstRules.SelectedIndex;
            if (i < 0) return;
            if (!await OverlayDialog.ConfirmAsync(this, "Удалить программу?",
                    "«" + _edited.Apps[i].Name + "» будет удалена из списка.", "Удалить"))
                return;
            _edited.Apps.RemoveAt(i);
            RefreshRules(i);
        }

        private void OnBrowseExe(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Выберите mihomo.exe",
                Filter = "Программа (*.exe)|*.exe",
            };
            if (dlg.ShowDialog(this) == true)
                TxtExe.Text = dlg.FileName;
        }

        /// <summary>Поля вкладки «Mihomo» в копию конфига; неверный порт не переносится (его ловит «Сохранить»).</summary>
        private void ReadMihomoFields()
        {
            _edited.MihomoExePath = (TxtExe.Text ?? "").Trim();
            _edited.MihomoWorkDir = (TxtWorkDir.Text ?? "").Trim();
            _edited.MihomoApiAddr = (TxtApi.Text ?? "").Trim();
            _edited.MihomoSecret = (TxtSecret.Text ?? "").Trim();
            int port;
            if (int.TryParse((TxtPort.Text ?? "").Trim(), out port) && port >= 1 && port <= 65535)
                _edited.MixedPort = port;
        }

        private async void OnSetupMihomo(object sender, RoutedEventArgs e)
        {
            ReadMihomoFields();
            MihomoSetup.EnsureSecret(_edited);
            TxtSecret.Text = _edited.MihomoSecret;
            try { new MihomoController(_edited).WriteConfig(MihomoConfigBuilder.BuildArmed(_edited)); } catch { }

            string err;
            if (MihomoSetup.InstallElevated(_edited, out err))
                await OverlayDialog.MessageAsync(this, "Mihomo настроен",
                    "Задача планировщика создана, движок запущен.");
            else
                await OverlayDialog.MessageAsync(this, "Не удалось настроить",
                    "Настройка mihomo не завершилась." + (string.IsNullOrEmpty(err) ? "" : " " + err));
        }

        private void OnShowConfig(object sender, RoutedEventArgs e)
        {
            ReadMihomoFields();
            var path = new MihomoController(_edited).ConfigPath;
            var text = File.Exists(path) ? File.ReadAllText(path) : "";
            new ConfigViewerDialog(path, text) { Owner = this }.ShowDialog();
        }

        private void OnBrowseConfig(object sender, RoutedEventArgs e)
        {
            var current = (TxtConfigPath.Text ?? "").Trim();
            var dlg = new SaveFileDialog
            {
                Title = "Где хранить файл настроек",
                Filter = "Файл настроек (*.xml)|*.xml|Все файлы (*.*)|*.*",
                FileName = current.Length > 0 ? Path.GetFileName(current) : "config.xml",
            };
            if (dlg.ShowDialog(this) == true)
                TxtConfigPath.Text = dlg.FileName;
        }

        private async void OnUninstall(object sender, RoutedEventArgs e)
        {
            if (!await OverlayDialog.ConfirmAsync(this, "Удалить программу?",
                    "Откроется окно удаления: MihomoLauncher закроется, VPN остановится, автозапуск и задача планировщика будут убраны.",
                    "Удалить"))
                return;
            try
            {
                Process.Start(Autostart.CurrentExePath(), "--uninstall");
            }
            catch (Exception ex)
            {
                Log.Error("SettingsWindow.Uninstall", ex);
                await OverlayDialog.MessageAsync(this, "Не удалось запустить удаление", ex.Message);
            }
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            int port;
            if (!int.TryParse((TxtPort.Text ?? "").Trim(), out port) || port < 1 || port > 65535)
            {
                Tabs.SelectedItem = TabMihomo;
                await OverlayDialog.MessageAsync(this, "Неверный порт",
                    "Порт mixed должен быть числом от 1 до 65535.");
                TxtPort.Focus();
                return;
            }
            if ((TxtApi.Text ?? "").Trim().Length == 0)
            {
                Tabs.SelectedItem = TabMihomo;
                await OverlayDialog.MessageAsync(this, "Не заполнено", "Укажите адрес API mihomo.");
                TxtApi.Focus();
                return;
            }
            ReadMihomoFields();

            bool autostart = ChkAutostart.IsChecked == true;
            if (autostart != _autostartWas)
            {
                if (autostart) Autostart.Enable();
                else Autostart.Disable();
            }

            var configPath = (TxtConfigPath.Text ?? "").Trim();
            string err;
            if (!string.Equals(configPath, AppConfigStore.ConfigPath, StringComparison.OrdinalIgnoreCase)
                && !AppConfigStore.SetConfigPath(configPath, out err))
            {
                Tabs.SelectedItem = TabMihomo;
                await OverlayDialog.MessageAsync(this, "Не удалось перенести настройки", err);
                return;
            }

            Result = _edited;
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
