using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MihomoLauncher.Models;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    /// <summary>Диалог добавления / изменения правила: программы, сайты, значок и VPN-настройки.
    /// Правит копию записи, так что «Отмена» ничего не меняет.</summary>
    public partial class EditRuleDialog : Wpf.Ui.Controls.FluentWindow
    {
        private readonly AppEntry _copy;
        private readonly ObservableCollection<RuleProgram> _programs;
        private readonly ObservableCollection<RuleSite> _sites;
        private string _iconPath;

        public AppEntry Result { get; private set; }

        public EditRuleDialog(AppEntry entry, List<VpnSlot> slots)
        {
            InitializeComponent();
            Title = entry == null ? "Добавить программу" : "Изменить программу";
            Bar.Title = Title;

            /* Новая запись получает новый Id, при изменении Id сохраняется. */
            _copy = entry == null ? new AppEntry() : AppConfigStore.Clone(entry);
            _programs = new ObservableCollection<RuleProgram>(_copy.Programs);
            _sites = new ObservableCollection<RuleSite>(_copy.Sites);
            _iconPath = _copy.IconPath ?? "";

            TxtName.Text = _copy.Name ?? "";
            TxtIcon.Text = _iconPath;
            LstPrograms.ItemsSource = _programs;
            LstSites.ItemsSource = _sites;
            TxtCheckUrl.Text = _copy.CheckUrl ?? "";
            ChkRequiresVpn.IsChecked = _copy.RequiresVpn;
            ChkKillSwitch.IsChecked = _copy.KillSwitch;

            /* Галочка на каждый VPN-вариант: снятые попадут в DisabledVpnSlotIds. */
            var disabled = _copy.DisabledVpnSlotIds ?? new List<string>();
            foreach (var slot in slots ?? new List<VpnSlot>())
            {
                PnlSlots.Children.Add(new CheckBox
                {
                    Content = slot.Name,
                    Tag = slot.Id,
                    IsChecked = !disabled.Contains(slot.Id),
                    Margin = new Thickness(0, 0, 0, 4),
                });
            }
            if (PnlSlots.Children.Count == 0)
                PnlSlotsSection.Visibility = Visibility.Collapsed;

            _programs.CollectionChanged += (s, e) => UiHelpers.RefitHeight(this);
            _sites.CollectionChanged += (s, e) => UiHelpers.RefitHeight(this);

            /* Подгоняем высоту под содержимое после загрузки окна. */
            Loaded += (s, e) =>
            {
                UiHelpers.FitHeightToContent(this);
                TxtName.Focus();
            };
        }

        private void OnBrowseIcon(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Выберите значок",
                Filter = "Изображения (*.png;*.ico;*.jpg)|*.png;*.ico;*.jpg;*.jpeg|Все файлы (*.*)|*.*",
            };
            if (dlg.ShowDialog(this) == true)
            {
                _iconPath = dlg.FileName;
                TxtIcon.Text = _iconPath;
            }
        }

        private void OnResetIcon(object sender, RoutedEventArgs e)
        {
            _iconPath = "";
            TxtIcon.Text = "";
        }

        private void OnAddProgram(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Выберите программу",
                Filter = "Программы (*.exe)|*.exe",
            };
            if (dlg.ShowDialog(this) == true)
            {
                _programs.Add(new RuleProgram
                {
                    Name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName),
                    Path = dlg.FileName,
                    Launch = true,
                });
            }
        }

        private void OnAddStoreApp(object sender, RoutedEventArgs e)
        {
            var dlg = new StoreAppPickerDialog { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                _programs.Add(new RuleProgram
                {
                    Name = dlg.SelectedName ?? "",
                    Aumid = dlg.SelectedAumid ?? "",
                    Path = dlg.SelectedExe ?? "",
                    Launch = true,
                });
            }
        }

        private void OnRemoveProgram(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is RuleProgram program)
                _programs.Remove(program);
        }

        private async void OnAddSite(object sender, RoutedEventArgs e)
        {
            var url = (TxtSiteUrl.Text ?? "").Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            {
                await OverlayDialog.MessageAsync(this, "Неверный адрес",
                    "Адрес сайта должен начинаться с http:// или https://.", "OK");
                TxtSiteUrl.Focus();
                return;
            }

            _sites.Add(new RuleSite { Url = url, Launch = true });
            TxtSiteUrl.Text = "";
        }

        private void OnAddTemplate(object sender, RoutedEventArgs e)
        {
            var dlg = new LinkTemplatePickerDialog
            {
                Owner = this,
                ExcludeClashUrls = new HashSet<string>(_sites
                    .Where(s => !string.IsNullOrEmpty(s.ClashRuleUrl))
                    .Select(s => s.ClashRuleUrl)),
            };
            if (dlg.ShowDialog() != true || dlg.Selected == null)
                return;

            var svc = dlg.Selected;
            _sites.Add(new RuleSite
            {
                Url = svc.CheckUrl ?? "",
                ClashRuleUrl = svc.ClashUrl ?? "",
                Launch = true,
            });
            if (string.IsNullOrWhiteSpace(TxtName.Text))
                TxtName.Text = svc.Name ?? "";
        }

        private void OnRemoveSite(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is RuleSite site)
                _sites.Remove(site);
        }

        private static bool IsInIconsDir(string path)
        {
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? "";
            var icons = System.IO.Path.GetFullPath(AppConfigStore.IconsDir);
            return string.Equals(dir.TrimEnd('\\', '/'), icons.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            var name = (TxtName.Text ?? "").Trim();
            if (name.Length == 0)
            {
                await OverlayDialog.MessageAsync(this, "Не заполнено",
                    "Укажите название.", "OK");
                TxtName.Focus();
                return;
            }

            /* Значок копируем в DataUser\icons, если он ещё не там. */
            if (!string.IsNullOrEmpty(_iconPath) && !IsInIconsDir(_iconPath))
            {
                try
                {
                    _iconPath = AppConfigStore.CopyIconToStore(_iconPath);
                    TxtIcon.Text = _iconPath;
                }
                catch (Exception ex)
                {
                    Log.Error("EditRuleDialog.CopyIcon", ex);
                    await OverlayDialog.MessageAsync(this, "Значок",
                        "Не удалось скопировать значок: " + ex.Message, "OK");
                    return;
                }
            }

            _copy.Name = name;
            _copy.IconPath = _iconPath;
            _copy.Programs = _programs.ToList();
            _copy.Sites = _sites.ToList();
            _copy.CheckUrl = (TxtCheckUrl.Text ?? "").Trim();
            _copy.RequiresVpn = ChkRequiresVpn.IsChecked == true;
            _copy.KillSwitch = ChkKillSwitch.IsChecked == true;
            _copy.DisabledVpnSlotIds = PnlSlots.Children.OfType<CheckBox>()
                .Where(c => c.IsChecked != true)
                .Select(c => (string)c.Tag)
                .ToList();

            /* Списки доменов новых сайтов из шаблонов скачиваем сразу, чтобы они
               маршрутизировались без перезапуска; ошибка не мешает — при запуске
               программы обновление повторится. */
            var refresh = _copy.Sites
                .Where(s => !string.IsNullOrEmpty(s.ClashRuleUrl) && (s.RuleItems == null || s.RuleItems.Count == 0))
                .Select(async s =>
                {
                    try { await ClashRuleService.RefreshAsync(s, 20).ConfigureAwait(true); }
                    catch (Exception ex) { Log.Error("EditRuleDialog.RefreshRule", ex); }
                })
                .ToList();
            if (refresh.Count > 0)
            {
                BtnSave.IsEnabled = false;
                BtnCancel.IsEnabled = false;
                await Task.WhenAll(refresh).ConfigureAwait(true);
                if (!IsVisible)
                    return;
            }

            Result = _copy;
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
