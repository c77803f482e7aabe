/*
 * Collects and validates the fields of a VPN slot and returns them as a new VpnSlot. The
 * constructor fills the controls from an existing slot or from defaults, then applies the labels
 * for the chosen kind. The Loaded handler fits the height and enables later refits after kind
 * changes. OnSave trims and checks the name and value, keeps the Id of the edited slot and sets
 * Result before closing with DialogResult true; OnCancel closes with false and leaves Result null.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MihomoLauncher.Models;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    /// <summary>Диалог добавления / изменения VPN-слота.</summary>
    public partial class EditSlotDialog : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// The slot passed in, or null when adding; only its Id is reused on save, and the object
        /// itself is never modified.
        /// </summary>
        private readonly VpnSlot _editing;
        /// <summary>
        /// Stays false until the Loaded handler has fitted the height, so RefitHeight ignores calls
        /// made during construction.
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// Null until OnSave succeeds, so callers should read it only after a true DialogResult.
        /// </summary>
        public VpnSlot Result { get; private set; }

        public EditSlotDialog(VpnSlot existing)
        {
            InitializeComponent();
            _editing = existing;
            Title = existing == null ? "Добавить VPN-вариант" : "Изменить VPN-вариант";
            Bar.Title = Title;

            if (existing != null)
            {
                TxtName.Text = existing.Name;

                /* Порядок комбобокса синхронизирован с VpnSlotKind. */
                CmbKind.SelectedIndex = (int)existing.Kind;
                TxtValue.Text = existing.Value ?? "";
                ChkEnabled.IsChecked = existing.Enabled;
                // A stored interval of zero or less is shown as 48, the same default OnSave falls
                // back to.
                TxtInterval.Text = (existing.UpdateIntervalHours > 0 ? existing.UpdateIntervalHours : 48).ToString();
            }
            else
            {
                CmbKind.SelectedIndex = 0;
                ChkEnabled.IsChecked = true;
                TxtInterval.Text = "48";
            }

            UpdateValueHints();

            /* Подгоняем высоту под содержимое после загрузки окна. */
            Loaded += (s, e) =>
            {
                UiHelpers.FitHeightToContent(this);
                _loaded = true;
            };
        }

        private void RefitHeight()
        {
            // Skips the call that UpdateValueHints makes from the constructor; the Loaded handler
            // does the first fit itself.
            if (!_loaded)
                return;

            UiHelpers.RefitHeight(this);
        }

        private VpnSlotKind SelectedKind
        {
            get
            {
                // Inverse of the constructor's cast: index 1 gives Vless and 2 gives ClashSub.
                // Index 0, or any other index including -1 when nothing is selected, gives
                // WireGuardConf.
                switch (CmbKind.SelectedIndex)
                {
                    case 1: return VpnSlotKind.Vless;
                    case 2: return VpnSlotKind.ClashSub;
                    default: return VpnSlotKind.WireGuardConf;
                }
            }
        }

        /// <summary>Подстраиваем подписи, кнопку обзора и видимость интервала
        /// автообновления под выбранный тип варианта.</summary>
        private void OnKindChanged(object sender, RoutedEventArgs e)
        {
            UpdateValueHints();
        }

        /// <summary>SelectionChanged срабатывает уже в InitializeComponent,
        /// когда x:Name-контролы ещё не созданы — этот метод повторно
        /// вызывается из конструктора после InitializeComponent.</summary>
        private void UpdateValueHints()
        {
            switch (SelectedKind)
            {
                case VpnSlotKind.WireGuardConf:
                    if (LblValue != null) LblValue.Text = "Путь к .conf";
                    if (HintValue != null) HintValue.Text = "Выберите файл .conf вашего WireGuard-сервера.";
                    if (BtnBrowse != null) BtnBrowse.Visibility = Visibility.Visible;
                    break;
                case VpnSlotKind.Vless:
                    if (LblValue != null) LblValue.Text = "VLESS-ссылка";
                    if (HintValue != null) HintValue.Text = "Вставьте ссылку вида vless://uuid@host:port?...#name";
                    if (BtnBrowse != null) BtnBrowse.Visibility = Visibility.Collapsed;
                    break;
                case VpnSlotKind.ClashSub:
                    if (LblValue != null) LblValue.Text = "URL подписки";
                    if (HintValue != null) HintValue.Text = "Вставьте http(s)-ссылку на Clash/mihomo подписку.";
                    if (BtnBrowse != null) BtnBrowse.Visibility = Visibility.Collapsed;
                    break;
            }

            // The auto-update interval is shown only for subscriptions; for other kinds the field
            // stays hidden, but its text is still parsed and saved.
            if (PnlInterval != null)
                PnlInterval.Visibility = SelectedKind == VpnSlotKind.ClashSub
                    ? Visibility.Visible : Visibility.Collapsed;

            // Label, hint and panel visibility change the content height, so the window is
            // refitted after every kind switch once loaded.
            RefitHeight();
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Выберите файл WireGuard .conf",
                Filter = "WireGuard конфиг (*.conf)|*.conf|Все файлы (*.*)|*.*",
            };
            // ShowDialog returns a nullable bool, so only an explicit true counts as a chosen
            // file; cancel or null leaves the fields unchanged.
            if (dlg.ShowDialog(this) == true)
            {
                TxtValue.Text = dlg.FileName;

                /* Удобство: подставляем имя файла, если поле названия ещё пустое. */
                if (string.IsNullOrWhiteSpace(TxtName.Text))
                    TxtName.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
            }
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            // Null text is treated as empty, so input made only of whitespace fails the checks
            // below.
            var name = (TxtName.Text ?? "").Trim();
            var value = (TxtValue.Text ?? "").Trim();

            if (name.Length == 0)
            {
                // Validation stops at the first empty field, shows a message and moves focus
                // there, and the dialog stays open.
                await OverlayDialog.MessageAsync(this, "Не заполнено",
                    "Укажите название варианта.", "OK");
                TxtName.Focus();
                return;
            }
            if (value.Length == 0)
            {
                await OverlayDialog.MessageAsync(this, "Не заполнено",
                    "Укажите путь к .conf или ссылку.", "OK");
                TxtValue.Focus();
                return;
            }

            /* Сохраняем Id при редактировании. */
            var slot = new VpnSlot();
            if (_editing != null)
                slot.Id = _editing.Id;
            slot.Name = name;
            slot.Kind = SelectedKind;
            slot.Value = value;
            // IsChecked is nullable, so an indeterminate checkbox is saved as disabled.
            slot.Enabled = ChkEnabled.IsChecked == true;

            int hours;
            // Non-numeric, zero or negative input falls back to 48: "abc" or "0" becomes 48, while
            // " 12 " becomes 12.
            if (!int.TryParse((TxtInterval.Text ?? "").Trim(), out hours) || hours <= 0)
                hours = 48;
            slot.UpdateIntervalHours = hours;

            // Result is set before DialogResult, because assigning DialogResult ends the modal
            // loop and the caller then reads Result.
            Result = slot;
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Result stays null, so the caller gets no slot on cancel.
            DialogResult = false;
            Close();
        }
    }
}
