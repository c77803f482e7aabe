/*
 * Runs the launcher's main window. It loads the saved config, shows one tile per configured app,
 * and finds a working VPN variant for each app that needs one. It does this by rewriting the
 * mihomo config, reloading it, waiting for the node and probing each app's check URL. Results live
 * in shared fields (_workingApps, _assignment, _proxySlot, _parsedProxy, _proxyGeo):
 * RunCheckFlowAsync fills them, ReconnectOneAsync and DisconnectOneRule change them one app at a
 * time, and ApplyFinalConfig turns them back into the engine's final rules. SetState switches
 * between the idle, checking and done views and always ends by rebuilding every tile. Closing the
 * window only hides it to the tray until RealExit or an app update allows a real close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using WinForms = System.Windows.Forms;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;
using WpfApplication = System.Windows.Application;

namespace MihomoLauncher.Views
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Checking is set by a full check and also by a single-tile reconnect. While it holds,
        /// per-tile reconnect and disconnect requests are ignored. Done means results are on
        /// screen, and Idle means no check has run or the user disconnected.
        /// </summary>
        enum UiState { Idle, Checking, Done }

        /// <summary>
        /// Used twice: as the per-site probe timeout and as how long EnsureMihomoRunningAsync waits
        /// for the engine API after starting its task.
        /// </summary>
        private const int SiteCheckTimeoutSeconds = 10;
        /// <summary>
        /// After each reload the node is polled every 500 ms until this deadline. That allows about
        /// 16 polls before the variant counts as down.
        /// </summary>
        private const int NodeUpWaitSeconds = 8;
        /// <summary>
        /// The settings dialog replaces this object as a whole. The controller below is rebuilt
        /// whenever the config, the exe path or the secret may have changed.
        /// </summary>
        private AppConfig _config;
        private MihomoController _mihomo;
        private UiState _state = UiState.Idle;
        /// <summary>
        /// A single source shared by the full check and by single-tile reconnects. Each new
        /// operation cancels the previous one before creating its own.
        /// </summary>
        private CancellationTokenSource _checkCts;
        /// <summary>
        /// Set as soon as a check or reconnect starts, and cleared only by OnDisconnect. It decides
        /// whether the UI falls back to Done or Idle, and whether a disabled tile says "нужен VPN"
        /// or "не работает".
        /// </summary>
        private bool _hasChecked;
        /// <summary>
        /// Ids of VPN apps that passed a probe or were force-connected. Apps that do not require a
        /// VPN are enabled regardless of this set.
        /// </summary>
        private readonly HashSet<string> _workingApps = new HashSet<string>();
        /// <summary>
        /// Id of the tile being reconnected, or null. While it is non-null, the reconnect and
        /// disconnect buttons on every VPN tile are dimmed and have no handlers.
        /// </summary>
        private string _reconnectingId;
        /// <summary>
        /// App id to proxy name. ApplyFinalConfig builds the final rules from it, and the tile
        /// labels and PublishVpnStatus read it. An app appears here only after its variant's node
        /// came up.
        /// </summary>
        private readonly Dictionary<string, string> _assignment = new Dictionary<string, string>();
        /// <summary>
        /// Proxy name to slot number, name and server. It feeds tile labels, status routes and the
        /// GeoIP lookup.
        /// </summary>
        private readonly Dictionary<string, ProxySlotInfo> _proxySlot = new Dictionary<string, ProxySlotInfo>();
        /// <summary>
        /// Last update check result. OnUpdateClick reads it, and a finished non-app update sets it
        /// back to null.
        /// </summary>
        private UpdateCheckResult _update;
        /// <summary>
        /// True while an update or engine install runs, so neither can start twice.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// True only when the mihomo exe exists and its autostart task is installed. It hides the
        /// banner and shows the install button when false.
        /// </summary>
        private bool _engineReady;
        // имя прокси -> страна/город выхода (GeoIP по серверу варианта).
        private readonly Dictionary<string, string> _proxyGeo = new Dictionary<string, string>();
        /// <summary>
        /// Proxy name to parsed proxy. CurrentAssignedProxies uses it to rebuild the config from
        /// assigned names alone.
        /// </summary>
        private readonly Dictionary<string, ParsedProxy> _parsedProxy = new Dictionary<string, ParsedProxy>();
        private WinForms.NotifyIcon _trayIcon;
        /// <summary>
        /// While false, Closing cancels the close and only hides the window. RealExit and the app
        /// update set it first.
        /// </summary>
        private bool _allowClose;

        public MainWindow()
        {
            // The config and controller must exist before SetState, because SetState rebuilds
            // tiles from _config.Apps.
            InitializeComponent();
            _config = AppConfigStore.Load();
            _mihomo = new MihomoController(_config);
            TitleBarMain.Title = VersionInfo.TitleCaption;
            ApplyAppIcon();
            SetState(UiState.Idle);
            InitTrayIcon();
            // Brings the window back from the tray whenever App raises ShowRequested. The handler
            // is removed again in Closing.
            App.ShowRequested += OnShowRequested;

            // Startup work runs once the window is shown. The first RefreshEngineState makes the
            // install button or banner correct right away. Every step's exceptions are logged
            // rather than shown, and the second RefreshEngineState picks up an engine installed
            // during startup.
            Loaded += async (s, e) =>
            {
                RefreshEngineState();
                try
                {
                    // Движок mihomo и его автозапуск — подготовка, не «проверка»:
                    // индикатор проверки сюда не входит.
                    await EnsureEngineInstalledAsync(CancellationToken.None).ConfigureAwait(true);
                    // The engine is armed only if it is running or could be started. Otherwise the
                    // steps below still run.
                    if (await EnsureMihomoRunningAsync(CancellationToken.None).ConfigureAwait(true))
                        await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true);
                    // ПЕРЕД проверкой: чинит приложения Microsoft Store, у которых
                    // путь/AUMID сменились после обновления.
                    await AutoHealStoreAppsAsync().ConfigureAwait(true);
                    // Иконки плиток — до первой проверки, чтобы их было видно уже на стартовом экране.
                    await EnsureAutoIconsAsync().ConfigureAwait(true);
                    // Наборы доменов у правил-ссылок — обновляются фоном, без блокировки.
                    await RefreshLinkRulesAsync().ConfigureAwait(true);
                }
                catch (Exception ex) { Log.Error("startup", ex); }
                RefreshEngineState();
                // Обновления проверяются после стартовой суеты. Ошибки проверки не показываем
                // (нет связи с GitHub/сервером — просто без кнопки).
                try { await CheckForUpdatesAsync().ConfigureAwait(true); }
                catch (Exception ex) { Log.Error("update-check", ex); }
            };

            // Closing is either a hide-to-tray or the real shutdown path, depending on
            // _allowClose.
            Closing += (s, e) =>
            {
                if (!_allowClose)
                {
                    // Cancelling the close keeps the process and tray icon alive. Only RealExit
                    // and the app update reach the cleanup below.
                    e.Cancel = true;
                    Hide();
                    return;
                }

                // Each cleanup step has its own try so one failure cannot skip the rest. The tray
                // icon is hidden before being disposed so it does not linger in the notification
                // area.
                try { App.ShowRequested -= OnShowRequested; } catch { }
                try { _checkCts?.Cancel(); } catch { }
                try
                {
                    if (_trayIcon != null)
                    {
                        _trayIcon.Visible = false;
                        _trayIcon.Dispose();
                        _trayIcon = null;
                    }
                }
                catch { }
            };
        }

        private void OnShowRequested()
        {
            ShowFromTray();
        }

        /// <summary>Иконка в трее + меню ПКМ.</summary>
        private void InitTrayIcon()
        {
            // The icon is created once in the constructor and lives until Closing disposes it.
            _trayIcon = new WinForms.NotifyIcon
            {
                Icon = LoadTrayIcon(),
                // 63 символа — жёсткое ограничение Windows, длиннее — исключение.
                Text = "Запуск программ",
                Visible = true
            };
            // Only the left button opens the window, because the right button is left to the
            // context menu below.
            _trayIcon.MouseClick += (s, e) =>
            {
                if (e.Button == WinForms.MouseButtons.Left) ShowFromTray();
            };
            _trayIcon.DoubleClick += (s, e) => ShowFromTray();

            // WinForms turns a "-" item into a separator between the two commands.
            var menu = new WinForms.ContextMenuStrip();
            menu.Items.Add("Открыть", null, (s, e) => ShowFromTray());
            menu.Items.Add("-");
            menu.Items.Add("Выход", null, (s, e) => RealExit());
            _trayIcon.ContextMenuStrip = menu;
        }

        /// <summary>Иконка — Data\fox.ico (как у exe и окна лаунчера).</summary>
        private static string FoxIcoPath
        {
            // Resolved against the app's base directory, so it does not depend on the current
            // working directory.
            get { return System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "fox.ico"); }
        }

        /// <summary>Иконка окна и заголовка — из Data\fox.ico.</summary>
        private void ApplyAppIcon()
        {
            // A missing file or any load error leaves the default window icon.
            try
            {
                if (!File.Exists(FoxIcoPath)) return;

                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(FoxIcoPath, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the image does not keep the .ico
                // file open. Freeze then makes the bitmap immutable so it can be shared by the
                // window and the title bar.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                Icon = bmp;

                TitleBarMain.Icon = new ImageIcon { Source = bmp };
            }
            catch { }
        }

        private System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                // If the file is missing or cannot be read, the generic application icon is used
                // so the tray entry still appears.
                if (File.Exists(FoxIcoPath)) return new System.Drawing.Icon(FoxIcoPath);
            }
            catch { }
            return System.Drawing.SystemIcons.Application;
        }

        /// <summary>
        /// Used by the tray clicks, the tray menu and ShowRequested. Any failure is ignored.
        /// </summary>
        private void ShowFromTray()
        {
            try
            {
                Show();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                // Поднять поверх окна приложения, на которое пользователь кликнул.
                Topmost = true;
                Topmost = false;
                Focus();
            }
            catch { }
        }

        /// <summary>Полный выход (из меню трея).</summary>
        public void RealExit()
        {
            // This must be set before Close, otherwise Closing would only hide the window again.
            _allowClose = true;
            try { _checkCts?.Cancel(); } catch { }

            // _allowClose пропускает Closing к освобождению ресурсов,
            // Shutdown завершает приложение целиком.
            Close();
            try { WpfApplication.Current.Shutdown(); } catch { }
        }

        /// <summary>
        /// Every branch ends in RebuildTiles, so tiles always reflect the current check fields
        /// after a state change.
        /// </summary>
        private void SetState(UiState s)
        {
            _state = s;
            switch (s)
            {
                // The overlay is shared with update progress. Checking shows the ring and hides
                // the progress bar, and the result area is hidden underneath.
                case UiState.Checking:
                    ConnectingRing.Visibility = Visibility.Visible;
                    UpdateBar.Visibility = Visibility.Collapsed;
                    ConnectingOverlay.Visibility = Visibility.Visible;
                    ResultRoot.Visibility = Visibility.Collapsed;
                    break;

                // The Idle banner depends on _engineReady. RefreshEngineState calls back into this
                // branch after the engine state changes.
                case UiState.Idle:
                    ConnectingOverlay.Visibility = Visibility.Collapsed;
                    ResultRoot.Visibility = Visibility.Visible;
                    // Движок ещё не готов — баннер скрыт, на виду кнопка установки движка.
                    if (!_engineReady)
                    {
                        TopBanner.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        TopBanner.Visibility = Visibility.Visible;
                        SetBanner(Theme.BannerInfoBg, Theme.BannerInfoBorder, Theme.BannerInfoText,
                            "Нажмите «Подключиться», чтобы открыть программы.");
                    }
                    StatusFoot.Text = "";
                    break;

                // Done reuses the result view, and UpdateDoneBanner picks green, yellow or info
                // text from the current results.
                case UiState.Done:
                    ConnectingOverlay.Visibility = Visibility.Collapsed;
                    ResultRoot.Visibility = Visibility.Visible;
                    StatusFoot.Text = "";
                    UpdateDoneBanner();
                    break;
            }
            RebuildTiles();
        }

        /// <summary>На верхней полосе — зелёный «Всё работает!» или жёлтый «Не работают: …».</summary>
        private void UpdateDoneBanner()
        {
            // Движок ещё не готов — сначала его установка/автозапуск.
            // Итоговая полоса появится после подключения.
            if (!_engineReady)
            {
                // Hidden until the engine is ready, so the install button is the only call to
                // action.
                TopBanner.Visibility = Visibility.Collapsed;
                return;
            }

            TopBanner.Visibility = Visibility.Visible;

            // Both a null and an empty app list show the "add programs" hint instead of a verdict.
            if (_config.Apps == null || _config.Apps.Count == 0)
            {
                SetBanner(Theme.BannerInfoBg, Theme.BannerInfoBorder, Theme.BannerInfoText,
                    "Пока не добавлено ни одной программы. Откройте «Настройки», чтобы добавить.");
                return;
            }

            // Only apps that need a VPN can be listed. For example, with A (VPN, working), B (VPN,
            // failed) and C (direct), the list is just "B", so the yellow banner reads "Не
            // работают: B".
            var notWorking = _config.Apps.Where(a => a.RequiresVpn && !_workingApps.Contains(a.Id)).Select(a => a.Name).ToList();
            if (notWorking.Count == 0)
            {
                SetBanner(Theme.BannerOkBg, Theme.BannerOkBorder, Theme.BannerOkText,
                    "Всё работает! Нажмите программу, которую хотите открыть.");
            }
            else
            {
                SetBanner(Theme.BannerWarnBg, Theme.BannerWarnBorder, Theme.BannerWarnText,
                    "Не работают: " + string.Join(", ", notWorking) + ". Попробуйте ещё раз нажать «Подключиться».");
            }
        }

        /// <summary>
        /// Sets colours and text together so a banner never shows one state's colours with
        /// another's text.
        /// </summary>
        private void SetBanner(Brush bg, Brush border, Brush fg, string text)
        {
            TopBanner.Background = bg;
            TopBanner.BorderBrush = border;
            BannerText.Foreground = fg;
            BannerText.Text = text;
        }

        /// <summary>Движок доступен: задан путь к mihomo и стоит задача автозапуска. Без этого подключать нечего.</summary>
        private void RefreshEngineState()
        {
            try
            {
                // A null config or path is read as empty. Any exception, such as from the task
                // query, leaves the engine marked not ready.
                string exe = (_config?.MihomoExePath ?? "").Trim();
                _engineReady = exe.Length > 0 && File.Exists(exe) && MihomoSetup.IsTaskInstalled();
            }
            catch { _engineReady = false; }

            BtnInstallEngine.Visibility = _engineReady ? Visibility.Collapsed : Visibility.Visible;

            // Redraws only what depends on readiness for the current state. Checking is left
            // untouched so an overlay in progress is not replaced.
            if (_state == UiState.Done) UpdateDoneBanner();
            else if (_state == UiState.Idle) SetState(UiState.Idle);

            RecalcHeight();
        }

        /// <summary>
        /// Tiles capture enabled state, labels and click handlers when they are created, so every
        /// change to the check fields needs a full rebuild.
        /// </summary>
        private void RebuildTiles()
        {
            TilesPanel.Items.Clear();
            foreach (var entry in _config.Apps)
                TilesPanel.Items.Add(CreateTile(entry));
            RecalcHeight();
        }

        /// <summary>
        /// Высота окна подгоняется под фактическое содержимое, чтобы кнопки внизу
        /// всегда были видны.
        /// </summary>
        private void RecalcHeight()
        {
            // Deferred at Loaded priority so ActualHeight values reflect the new layout. The
            // wanted height is the title bar, plus 6, plus the height and vertical margins of each
            // visible child. For example, a 32 px title and children totalling 398 px with margins
            // give 436, capped at the work-area height.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    // While the overlay is up the result area is collapsed, and measuring it would
                    // shrink the window.
                    if (ResultRoot.Visibility != Visibility.Visible) return;
                    double want = (TitleBarMain?.ActualHeight ?? 0) + 6;
                    foreach (UIElement child in ResultRoot.Children)
                    {
                        if (child.Visibility != Visibility.Visible) continue;
                        var fe = child as FrameworkElement;
                        if (fe != null) want += fe.ActualHeight + fe.Margin.Top + fe.Margin.Bottom;
                    }
                    double workH = SystemParameters.WorkArea.Height;
                    if (want > workH) want = workH;
                    // Heights of 120 or less are ignored, and so are changes within 1 px, so
                    // repeated calls do not make the window jitter.
                    if (want > 120 && Math.Abs(want - Height) > 1)
                    {
                        SizeToContent = SizeToContent.Manual; // иначе WPF спорит с установкой Height
                        Height = want;
                    }
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// A null entry is disabled. A direct app is always enabled, and a VPN app only after it
        /// has been found working.
        /// </summary>
        private bool IsAppEnabled(AppEntry e)
        {
            if (e == null) return false;
            if (!e.RequiresVpn) return true;
            return _workingApps.Contains(e.Id);
        }

        /// <summary>Подпись «через какой VPN» под кнопкой: № и имя варианта.</summary>
        private string TileVpnLabel(AppEntry e)
        {
            // For an assigned proxy on slot 2 named "Home", the label is "🛡 №2 Home". Without slot
            // info, the proxy name is shown with no number. A direct app gets "напрямую", and an
            // unassigned VPN app gets an empty label.
            if (e == null) return "";
            string proxy;
            if (e.RequiresVpn && _assignment.TryGetValue(e.Id, out proxy))
            {
                ProxySlotInfo info;
                _proxySlot.TryGetValue(proxy, out info);
                string num = (info != null && info.Number > 0) ? "№" + info.Number + " " : "";
                string name = (info != null && !string.IsNullOrEmpty(info.Name)) ? info.Name : proxy;
                return "🛡 " + num + name;
            }
            if (!e.RequiresVpn) return "напрямую";
            return "";
        }

        /// <summary>
        /// Builds one tile from the current check fields. The name, status line, gear button and,
        /// for VPN apps, reconnect and disconnect buttons sit over the tile, and the click
        /// behaviour depends on whether the app is enabled.
        /// </summary>
        private FrameworkElement CreateTile(AppEntry entry)
        {
            const double tileSize = 112;
            const double iconSize = 44;

            // notChecked is true only for VPN apps before any check. Such apps are shown as
            // needing a VPN rather than as failing.
            bool reconnecting = entry.Id == _reconnectingId;
            bool enabled = IsAppEnabled(entry);
            bool notChecked = !_hasChecked && entry.RequiresVpn;

            var border = new Border
            {
                Width = tileSize,
                Height = tileSize,
                Margin = new Thickness(5),
                CornerRadius = new CornerRadius(9),
                Background = enabled ? Theme.TileBg : Theme.TileDisabledBg,
                BorderBrush = enabled ? Theme.TileBorder : Theme.TileDisabledBorder,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Arrow,
                Effect = enabled ? new DropShadowEffect
                {
                    Color = Theme.ShadowColor,
                    BlurRadius = 10,
                    ShadowDepth = 1,
                    Opacity = 0.45
                } : null
            };

            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // ---- иконка ----
            string iconTarget = (entry.Programs ?? new List<RuleProgram>())
                .FirstOrDefault(p => p != null && !string.IsNullOrEmpty(p.Path))?.Path ?? "";
            // Both the configured icon path and the first program path that is not empty are
            // passed in. A null result falls back to the placeholder glyph below.
            var bmp = IconLoader.Load(entry.IconPath, iconTarget, 44);
            if (bmp != null)
            {
                stack.Children.Add(new System.Windows.Controls.Image
                {
                    Width = iconSize,
                    Height = iconSize,
                    Source = bmp,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(0, 0, 0, 6),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Opacity = enabled ? 1.0 : 0.40
                });
            }
            else
            {
                // The placeholder is drawn at the same 44 px size as a real icon so the tile
                // layout does not shift.
                stack.Children.Add(MakePlaceholderGlyph(enabled, iconSize));
            }

            // ---- имя ----
            stack.Children.Add(new TextBlock
            {
                Text = entry.Name,
                FontSize = 13,
                FontWeight = enabled ? FontWeights.SemiBold : FontWeights.Normal,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = enabled ? Theme.TextPrimary : Theme.TextDisabled
            });

            // ---- статус ----
            if (reconnecting)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "переподключаю…",
                    FontSize = 10.5,
                    Margin = new Thickness(0, 3, 0, 0),
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 100,
                    Foreground = Theme.AccentGreen
                });
            }
            else if (!enabled)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = notChecked ? "нужен VPN" : "не работает",
                    FontSize = 10.5,
                    Margin = new Thickness(0, 3, 0, 0),
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 100,
                    Foreground = notChecked ? Theme.TextMuted : Theme.AccentRed
                });
            }
            else
            {
                // Direct apps get a grey "напрямую" label, and VPN apps get a green slot label.
                var routeLabel = TileVpnLabel(entry);
                if (!string.IsNullOrEmpty(routeLabel))
                {
                    bool direct = !entry.RequiresVpn;

                    stack.Children.Add(new TextBlock
                    {
                        Text = routeLabel,
                        FontSize = 10,
                        Margin = new Thickness(0, 4, 0, 0),
                        TextAlignment = TextAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 98,
                        Foreground = direct ? Theme.AccentGrey : Theme.AccentGreen
                    });

                    string proxyName;
                    string geoText;
                    // The geo line appears only once ResolveProxyGeosAsync has found text for this
                    // app's assigned proxy.
                    if (entry.RequiresVpn && _assignment.TryGetValue(entry.Id, out proxyName)
                        && _proxyGeo.TryGetValue(proxyName, out geoText)
                        && !string.IsNullOrEmpty(geoText))
                    {
                        stack.Children.Add(new TextBlock
                        {
                            Text = geoText,
                            FontSize = 9.5,
                            Margin = new Thickness(0, 1, 0, 0),
                            TextAlignment = TextAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            MaxWidth = 98,
                            Foreground = Theme.TextMuted
                        });
                    }
                }
            }

            // ---- оверлей: configure (всегда, ⚙) + индикаторы connect/disconnect только на VPN-плитках ----
            var grid = new Grid();
            grid.Children.Add(stack);

            // The gear is added to every tile, enabled or not, so a rule can always be edited.
            var gearHit = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4, 4, 0, 0),
                Cursor = Cursors.Hand,
                ToolTip = "Изменить правило",
                Child = new SymbolIcon
                {
                    Symbol = SymbolRegular.Settings24,
                    FontSize = 16,
                    Foreground = Theme.AccentGrey,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            gearHit.MouseEnter += (s, e) => gearHit.Opacity = 0.6;
            gearHit.MouseLeave += (s, e) => gearHit.Opacity = 1.0;
            gearHit.MouseLeftButtonUp += (s, e) =>
            {
                // Marking the event handled stops it bubbling to the tile border, which would
                // otherwise also launch the app.
                e.Handled = true;
                OpenRuleEditor(entry);
            };
            grid.Children.Add(gearHit);

            if (entry.RequiresVpn)
            {
                // The reconnecting tile shows a spinning ring in place of its reconnect button.
                if (reconnecting)
                {
                    grid.Children.Add(new ProgressRing
                    {
                        IsIndeterminate = true,
                        Width = 20,
                        Height = 20,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 6, 6, 0)
                    });
                }
                else
                {
                    // Another tile is being reconnected. The button is shown dimmed and gets no
                    // handlers, so a second reconnect cannot start from here.
                    bool busy = _reconnectingId != null;
                    var reconnectHit = new Border
                    {
                        Width = 26,
                        Height = 26,
                        CornerRadius = new CornerRadius(13),
                        Background = Brushes.Transparent,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 4, 4, 0),
                        Cursor = busy ? Cursors.Arrow : Cursors.Hand,
                        ToolTip = "Переподключить только этот сервис",
                        Opacity = busy ? 0.3 : 1.0,
                        Child = new SymbolIcon
                        {
                            Symbol = SymbolRegular.ArrowSync24,
                            FontSize = 16,
                            Foreground = Theme.AccentGrey,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                    if (!busy)
                    {
                        reconnectHit.MouseEnter += (s, e) => reconnectHit.Opacity = 0.6;
                        reconnectHit.MouseLeave += (s, e) => reconnectHit.Opacity = 1.0;
                        reconnectHit.MouseLeftButtonUp += async (s, e) =>
                        {
                            e.Handled = true;
                            await ReconnectOneAsync(entry);
                        };
                    }
                    grid.Children.Add(reconnectHit);
                }

                // The disconnect button sits 32 px down, under the reconnect slot. It is locked by
                // the same rule as reconnect.
                bool anyReconnect = _reconnectingId != null;
                var offHit = new Border
                {
                    Width = 26,
                    Height = 26,
                    CornerRadius = new CornerRadius(13),
                    Background = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 32, 4, 0),
                    Cursor = anyReconnect ? Cursors.Arrow : Cursors.Hand,
                    ToolTip = "Отключить только этот сервис",
                    Opacity = anyReconnect ? 0.3 : 1.0,
                    Child = new SymbolIcon
                    {
                        Symbol = SymbolRegular.Dismiss24,
                        FontSize = 14,
                        Foreground = Theme.AccentGrey,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                if (!anyReconnect)
                {
                    offHit.MouseEnter += (s, e) => offHit.Opacity = 0.6;
                    offHit.MouseLeave += (s, e) => offHit.Opacity = 1.0;
                    offHit.MouseLeftButtonUp += (s, e) =>
                    {
                        e.Handled = true;
                        DisconnectOneRule(entry);
                    };
                }
                grid.Children.Add(offHit);
            }

            border.Child = grid;

            // Only enabled tiles get hover colours and launch on click.
            if (enabled)
            {
                border.MouseEnter += (s, e) =>
                {
                    border.Background = Theme.TileBgHover;
                    border.BorderBrush = Theme.TileBorderHover;
                };
                border.MouseLeave += (s, e) =>
                {
                    border.Background = Theme.TileBg;
                    border.BorderBrush = Theme.TileBorder;
                };
                border.MouseLeftButtonUp += (s, e) => OnTileClick(entry);
            }
            else
            {
                // Погашенная плитка: внизу подсказка, что сделать.
                border.MouseLeftButtonUp += (s, e) =>
                {
                    StatusFoot.Text = notChecked
                        ? "Сначала нажмите кнопку «Подключить»."
                        : "«" + entry.Name + "» сейчас не работает. Нажмите «Подключить заново».";
                };
            }

            return border;
        }

        /// <summary>Плейсхолдер без иконки: серый кружок с «?» вместо размытого масштабирования заглушки.</summary>
        private FrameworkElement MakePlaceholderGlyph(bool enabled, double size = 56)
        {
            // Corner radius is half the size, which draws a circle, and the "?" is half the size
            // high. For a 44 px icon that is a 22 px radius and a 22 pt glyph.
            return new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Background = enabled ? Theme.PlaceholderBg : Theme.TileDisabledBorder,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "?",
                    FontSize = size * 0.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = enabled ? Theme.PlaceholderText : Theme.TextMuted,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        private async void OnTileClick(AppEntry entry)
        {
            // Launch returns a success flag and an error text. Only a failure shows a dialog, with
            // the reason included.
            var (ok, err) = AppLauncher.Launch(entry);
            if (!ok)
            {
                await ShowDialog("Не получилось открыть", $"«{entry.Name}» не открылась.\n\nПричина: {err}");
            }
        }

        private async void OnCheck(object sender, RoutedEventArgs e)
        {
            await RunCheckFlowAsync();
        }

        /// <summary>
        /// Tries each enabled VPN variant in order for the apps still without a working route. Each
        /// round writes a trial config, reloads, waits for the node and probes the apps. Variants
        /// that win at least one app are kept, and at the end ApplyFinalConfig writes the final
        /// rules.
        /// </summary>
        private async Task RunCheckFlowAsync()
        {
            // Отменяем фоновые операции (переподключение плиток), чтобы они не мешали новой проверке.
            try { _checkCts?.Cancel(); } catch { }
            // A fresh source for this run. Cancelling it from OnCancel, OnDisconnect or a newer
            // operation makes the loop return early.
            _checkCts = new CancellationTokenSource();
            var ct = _checkCts.Token;

            // Движок ещё не готов — сначала установка/автозапуск, без экрана «Проверяю…».
            if (!_engineReady)
            {
                // When the engine is missing, only the install flow runs, with no "checking"
                // overlay. A refused or failed install returns to the previous view.
                bool installed = await EnsureEngineInstalledAsync(ct).ConfigureAwait(true);
                RefreshEngineState();
                if (!installed)
                {
                    SetState(_hasChecked ? UiState.Done : UiState.Idle);
                    return;
                }
            }

            // Every result from an earlier run is dropped before the overlay appears, so tiles and
            // VPN status start empty.
            _workingApps.Clear();
            _assignment.Clear();
            _proxySlot.Clear();
            _proxyGeo.Clear();
            _parsedProxy.Clear();
            VpnStatus.Clear();

            SetState(UiState.Checking);
            _hasChecked = true;

            // With no VPN apps there is nothing to test, so the engine is only armed.
            var vpnApps = (_config.Apps ?? new List<AppEntry>()).Where(a => a.RequiresVpn).ToList();
            if (vpnApps.Count == 0)
            {
                await ArmKillSwitchAsync(ct).ConfigureAwait(true);
                SetState(UiState.Done);
                return;
            }

            var slots = _config.VpnSlots ?? new List<VpnSlot>();
            // Disabled and null slots are skipped entirely.
            var variants = slots.Where(s => s != null && s.Enabled).ToList();
            if (variants.Count == 0)
            {
                SetState(UiState.Done);
                await ShowDialog("Нет вариантов", "В настройках не добавлено ни одного VPN-варианта.");
                return;
            }

            ConnectingDetail.Text = "Запускаю VPN-движок…";
            if (!await EnsureMihomoRunningAsync(ct).ConfigureAwait(true))
            {
                SetState(UiState.Done);
                if (!MihomoSetup.IsTaskInstalled())
                    await ShowDialog("VPN-движок не настроен", "Откройте «Настройки» → «Настроить mihomo» (один раз, с правами администратора).");
                else
                    await ShowDialog("VPN-движок не запустился", "Движок mihomo установлен, но не отвечает. Попробуйте ещё раз или перезагрузите компьютер.");
                return;
            }

            // pending shrinks as apps find a variant. allProxies holds only the variants that won
            // at least one app.
            var pending = new List<AppEntry>(vpnApps);
            var allProxies = new List<ParsedProxy>();
            string launcherProcess = LauncherProcessName();
            var enabledSlotIds = new HashSet<string>(variants.Select(s => s.Id));
            for (int slotIndex = 0; slotIndex < variants.Count; slotIndex++)
            {
                // A cancelled run returns without touching the UI, because the canceller has
                // already restored it.
                if (ct.IsCancellationRequested) return;
                if (pending.Count == 0) break;

                var slot = variants[slotIndex];
                ConnectingDetail.Text = $"Подключаю вариант {slotIndex + 1} из {variants.Count}: {slot.Name}";

                // The number is the 1-based position in the full slot list, not in the enabled
                // list, so numbers stay stable. For example, with slots [A disabled, B], B is №2.
                int slotNum = (_config.VpnSlots?.IndexOf(slot) ?? -1) + 1;
                var parsed = ProxyParsers.Parse(slot, slotNum);
                if (!parsed.Ok)
                {
                    StatusFoot.Text = $"Вариант «{slot.Name}» пропущен: {parsed.Error}";
                    continue;
                }

                // Recorded before testing so labels and geo can find the slot once an app is
                // assigned to it.
                _proxySlot[parsed.ProxyName] = new ProxySlotInfo { Number = slotNum, Name = slot.Name, Server = parsed.Server };
                _parsedProxy[parsed.ProxyName] = parsed;
                // An app with an enabled forced slot is tested only on that slot. Otherwise it is
                // tested on every slot not in its disabled list. A forced slot that is itself
                // disabled counts as no forcing.
                var mustTest = pending.Where(a =>
                {
                    string forced = EffectiveForcedSlot(a, enabledSlotIds);
                    if (!string.IsNullOrEmpty(forced)) return forced == slot.Id;
                    var disabled = a.DisabledVpnSlotIds ?? new List<string>();
                    return !disabled.Contains(slot.Id);
                }).ToList();
                if (mustTest.Count == 0) continue;

                // Variants already kept stay in the config next to the trial, so apps assigned in
                // earlier rounds keep their routes.
                var testProxies = new List<ParsedProxy>(allProxies) { parsed };
                var rules = BuildVpnRules(vpnApps, _assignment, mustTest, parsed.ProxyName);
                // The launcher's own process is routed first through the trial proxy, so its
                // traffic goes through the variant under test while it probes.
                rules.Insert(0, new RuleDef("PROCESS-NAME", launcherProcess, parsed.ProxyName));
                _mihomo.WriteConfig(MihomoConfigBuilder.Build(_config, testProxies, rules));
                // A reload the engine rejects skips to the next variant. Pending apps are not
                // changed.
                if (!await _mihomo.ReloadAsync(ct).ConfigureAwait(true))
                {
                    StatusFoot.Text = $"Не удалось применить вариант «{slot.Name}».";
                    continue;
                }

                bool nodeUp = false;
                var nodeDeadline = DateTime.UtcNow.AddSeconds(NodeUpWaitSeconds);
                while (DateTime.UtcNow < nodeDeadline && !ct.IsCancellationRequested)
                {
                    if (await _mihomo.IsNodeUpAsync(parsed.ProxyName, ct).ConfigureAwait(true)) { nodeUp = true; break; }
                    // A cancel during the delay ends the whole run.
                    try { await Task.Delay(500, ct).ConfigureAwait(true); } catch (OperationCanceledException) { return; }
                }
                if (!nodeUp)
                {
                    StatusFoot.Text = $"Вариант «{slot.Name}» не поднялся.";
                    continue;
                }

                // The two lists split mustTest. Apps forced to this slot with ForceConnect count
                // as working without a probe, and every other app must pass its site probe.
                var forcedHere = mustTest.Where(a => EffectiveForcedSlot(a, enabledSlotIds) == slot.Id && a.ForceConnect).ToList();
                var freeHere = mustTest.Where(a => EffectiveForcedSlot(a, enabledSlotIds) != slot.Id || !a.ForceConnect).ToList();
                ConnectingDetail.Text = $"Проверяю сайты через «{slot.Name}»…";
                // A null proxy is passed, so the probes depend on the engine's routing set up
                // above.
                var results = await ProbeAppsAsync(freeHere, null, ct).ConfigureAwait(true);
                if (ct.IsCancellationRequested) return;

                var workedHere = new List<AppEntry>(forcedHere);
                foreach (var app in freeHere)
                    if (results.TryGetValue(app.Id, out bool works) && works) workedHere.Add(app);

                // The variant joins allProxies only if it won an app, so variants that won nothing
                // are left out of later configs.
                if (workedHere.Count > 0)
                {
                    allProxies.Add(parsed);
                    foreach (var app in workedHere)
                    {
                        _assignment[app.Id] = parsed.ProxyName;
                        _workingApps.Add(app.Id);
                    }
                    pending = pending.Where(a => !_workingApps.Contains(a.Id)).ToList();
                }
            }

            // Geo lookup runs after the Done view is shown, and tiles are rebuilt again if it
            // finds anything.
            ApplyFinalConfig(allProxies);
            SetState(UiState.Done);
            ResolveProxyGeosAsync();
        }

        // ==================== GEO ПОД ПЛИТКОЙ ====================

        /// <summary>По каждому используемому варианту узнаём страну выхода (GeoIP по его серверу)
        /// и показываем её под плиткой.</summary>
        private async Task ResolveProxyGeosAsync()
        {
            try
            {
                // Only assigned proxies with a known server are looked up. Proxies already in
                // _proxyGeo are skipped, so each lookup runs once per check.
                var keys = _assignment.Values.Distinct().Where(p =>
                {
                    ProxySlotInfo i;
                    return _proxySlot.TryGetValue(p, out i) && !string.IsNullOrWhiteSpace(i?.Server);
                }).ToList();

                bool changed = false;
                foreach (var proxyName in keys)
                {
                    if (_proxyGeo.ContainsKey(proxyName)) continue;
                    var geo = await GeoIpService.LookupHostAsync(_proxySlot[proxyName].Server).ConfigureAwait(true);
                    string text = geo?.Display ?? "";
                    if (!string.IsNullOrEmpty(text)) { _proxyGeo[proxyName] = text; changed = true; }
                }
                // One rebuild after all lookups rather than one per proxy. Any error leaves the
                // tiles without geo text.
                if (changed) RebuildTiles();
            }
            catch { }
        }

        // ==================== АВТО-ИСЦЕЛЕНИЕ STORE-ПРИЛОЖЕНИЙ ====================

        /// <summary>Чинит приложения Microsoft Store, у которых путь/AUMID сменились
        /// после обновления: подставляет свежие AUMID и exe по семейству пакета.</summary>
        private async Task AutoHealStoreAppsAsync()
        {
            try
            {
                // Сначала дешёвый отбор кандидатов: если их нет, список установленных пакетов не запрашиваем.
                var candidates = (_config.Apps ?? new List<AppEntry>())
                    .Where(a => a != null)
                    .SelectMany(a => a.Programs ?? new List<RuleProgram>())
                    .Where(p => p != null
                        && !string.IsNullOrEmpty(p.Path)
                        && p.Path.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) >= 0
                        && (string.IsNullOrEmpty(p.Aumid) || !File.Exists(p.Path))) // нет AUMID ИЛИ exe уже удалён обновлением
                    .ToList();
                if (candidates.Count == 0) return;

                // The package query runs on the thread pool so the window stays responsive.
                var installed = await Task.Run(() => StoreApps.Query()).ConfigureAwait(true);
                if (installed.Count == 0) return;

                // Packages are keyed by family, ignoring case. If one family appears more than
                // once, the first entry is used.
                var byFamily = installed.GroupBy(a => a.Family, StringComparer.OrdinalIgnoreCase)
                                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                bool changed = false;
                foreach (var p in candidates)
                {
                    // A path whose family cannot be read, or whose family is not installed, is
                    // left as is. Otherwise the AUMID and exe are updated in place on the config's
                    // program objects.
                    string fam = StoreApps.FamilyFromPath(p.Path);
                    StoreApp from;
                    if (string.IsNullOrEmpty(fam) || !byFamily.TryGetValue(fam, out from)) continue;
                    if (p.Aumid != from.Aumid) { p.Aumid = from.Aumid; changed = true; }
                    if (!string.IsNullOrEmpty(from.Exe) && p.Path != from.Exe) { p.Path = from.Exe; changed = true; }
                }

                // The config is saved and the tiles are redrawn only when something actually
                // changed.
                if (changed)
                {
                    AppConfigStore.Save(_config);
                    RebuildTiles();
                }
            }
            catch { }
        }

        // ==================== АВТО-ИКОНКИ ====================

        /// <summary>Автоматические иконки плиток; при изменениях — сохранить конфиг и перерисовать плитки.</summary>
        private async Task EnsureAutoIconsAsync()
        {
            try
            {
                // EnsureAsync reports whether it changed any app. Only then are the config and
                // tiles updated, and errors are ignored.
                var changed = await IconFetcher.EnsureAsync(_config.Apps, CancellationToken.None).ConfigureAwait(true);
                if (changed)
                {
                    AppConfigStore.Save(_config);
                    RebuildTiles();
                }
            }
            catch { }
        }

        /// <summary>Обновляет наборы доменов у правил-ссылок, которым пора обновиться.
        /// При изменениях — сохраняем конфиг и заново взводим движок.</summary>
        private async Task RefreshLinkRulesAsync()
        {
            try
            {
                // Only sites that ClashRuleService.ShouldRefresh marks as due are refreshed.
                var linkHosts = (_config.Apps ?? new List<AppEntry>())
                    .Where(a => a != null)
                    .SelectMany(a => a.Sites ?? new List<RuleSite>())
                    .Where(s => ClashRuleService.ShouldRefresh(s))
                    .ToList();
                if (linkHosts.Count == 0) return;

                bool changed = false;
                foreach (var site in linkHosts)
                {
                    // Each site has its own try so one failure does not stop the rest. Any single
                    // success counts as a change.
                    try { await ClashRuleService.RefreshAsync(site, 20).ConfigureAwait(true); changed = true; }
                    catch { }
                }
                if (!changed) return;

                // The saved rules feed the engine, so the engine is re-armed with the new config
                // when it is running.
                AppConfigStore.Save(_config);
                try
                {
                    if (await EnsureMihomoRunningAsync(CancellationToken.None).ConfigureAwait(true))
                        await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true);
                }
                catch { }
            }
            catch { }
        }

        private static string LauncherProcessName()
        {
            try
            {
                // The name of the running module is used for the PROCESS-NAME rule. If it cannot
                // be read, a fixed exe name is used.
                string name = System.Diagnostics.Process.GetCurrentProcess().MainModule?.ModuleName;
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch { }
            return "MihomoLauncher.exe";
        }

        /// <summary>
        /// Writes the rules for the current _assignment with no trial proxy. Proxies no longer
        /// referenced are dropped, and unassigned VPN apps fall back to REJECT or DIRECT. VPN
        /// status is published afterwards even if the write or reload failed.
        /// </summary>
        private async void ApplyFinalConfig(List<ParsedProxy> usedProxies)
        {
            var vpnApps = _config.Apps.Where(a => a.RequiresVpn).ToList();
            var liveProxyNames = new HashSet<string>(_assignment.Values);
            var survivors = usedProxies.Where(p => liveProxyNames.Contains(p.ProxyName)).ToList();
            var rules = BuildVpnRules(vpnApps, _assignment, null, null);
            try
            {
                _mihomo.WriteConfig(MihomoConfigBuilder.Build(_config, survivors, rules));
                if (!await _mihomo.ReloadAsync().ConfigureAwait(true))
                    StatusFoot.Text = "VPN-движок не принял новые настройки — нажмите «Подключиться» ещё раз.";
            }
            catch { }
            PublishVpnStatus();
        }

        /// <summary>
        /// Does nothing if the engine API does not answer. Otherwise it writes the config from
        /// BuildArmed and reloads, ignoring any error.
        /// </summary>
        private async Task ArmKillSwitchAsync(CancellationToken ct)
        {
            try
            {
                if (!await _mihomo.IsApiReachableAsync(ct).ConfigureAwait(true)) return;
                _mihomo.WriteConfig(MihomoConfigBuilder.BuildArmed(_config));
                await _mihomo.ReloadAsync(ct).ConfigureAwait(true);
            }
            catch { }
        }

        /// <summary>
        /// One route per assignment. Apps deleted since the check are skipped, and Target is the
        /// host of the app's check URL.
        /// </summary>
        private void PublishVpnStatus()
        {
            var routes = new List<VpnRoute>();
            foreach (var kv in _assignment)
            {
                var app = _config.Apps.FirstOrDefault(a => a.Id == kv.Key);
                if (app == null) continue;
                ProxySlotInfo info;
                _proxySlot.TryGetValue(kv.Value, out info);
                routes.Add(new VpnRoute
                {
                    AppName = app.Name,
                    ProxyName = kv.Value,
                    SlotNumber = info?.Number ?? 0,
                    SlotName = info?.Name ?? kv.Value,
                    Target = HostOf(ResolveCheckUrl(app)),
                    NodeUp = true
                });
            }
            VpnStatus.SetRoutes(routes);
        }

        /// <summary>Принудительно выбранный для программы вариант, если он включён; иначе пустая строка.</summary>
        private static string EffectiveForcedSlot(AppEntry a, HashSet<string> enabledSlotIds)
        {
            // For example, a forced slot "s2" that is in the enabled set returns "s2". If "s2" was
            // disabled, or nothing is forced, the result is "", which callers treat as "not
            // forced".
            if (string.IsNullOrEmpty(a.ForcedVpnSlotId)) return "";
            if (!enabledSlotIds.Contains(a.ForcedVpnSlotId)) return "";
            return a.ForcedVpnSlotId;
        }

        private List<ParsedProxy> CurrentAssignedProxies()
        {
            // Each proxy still in use is mapped to its parsed form once. Names with no parsed
            // entry are dropped.
            return _assignment.Values.Distinct()
                .Select(p => _parsedProxy.TryGetValue(p, out var pp) ? pp : null)
                .Where(p => p != null).ToList();
        }

        private async void OnDisconnect(object sender, RoutedEventArgs e)
        {
            // Cancels any running check, forgets every result and clears _hasChecked, so tiles go
            // back to "нужен VPN".
            try { _checkCts?.Cancel(); } catch { }
            _workingApps.Clear();
            _assignment.Clear();
            _proxySlot.Clear();
            _proxyGeo.Clear();
            _parsedProxy.Clear();
            VpnStatus.Clear();
            _hasChecked = false;
            // Движок остаётся во «взведённом» конфиге без вариантов.
            try { await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true); } catch { }
            SetState(UiState.Idle);
            StatusFoot.Text = "VPN отключён.";
        }

        /// <summary>
        /// Re-tests a single app against the enabled variants, leaving other apps' routes alone.
        /// _state is set directly rather than through SetState, so the result view stays visible
        /// and only this tile shows progress.
        /// </summary>
        private async Task ReconnectOneAsync(AppEntry entry)
        {
            if (entry == null || !entry.RequiresVpn) return;
            if (_state == UiState.Checking) return;

            var slots = _config.VpnSlots ?? new List<VpnSlot>();
            var variants = slots.Where(s => s != null && s.Enabled).ToList();
            if (variants.Count == 0)
            {
                await ShowDialog("Нет вариантов", "В настройках не добавлено ни одного VPN-варианта.");
                return;
            }

            try { _checkCts?.Cancel(); } catch { }
            _checkCts = new CancellationTokenSource();
            var ct = _checkCts.Token;

            _state = UiState.Checking;
            _hasChecked = true;
            _reconnectingId = entry.Id;
            // BuildVpnRules prefers an existing assignment over the trial proxy, so the old
            // assignment must be removed for the app to reach the variant under test.
            _assignment.Remove(entry.Id);
            _workingApps.Remove(entry.Id);
            StatusFoot.Text = $"Переподключаю «{entry.Name}»…";
            RebuildTiles();

            bool recovered = false;
            try
            {
            if (!await EnsureMihomoRunningAsync(ct).ConfigureAwait(true))
            {
                await ShowDialog("VPN-движок не запущен", "Движок mihomo не отвечает. Откройте «Настройки» → «Mihomo».");
                return;
            }

            var vpnApps = _config.Apps.Where(a => a.RequiresVpn).ToList();
            var enabledSlotIds = new HashSet<string>(variants.Select(s => s.Id));
            string launcherProcess = LauncherProcessName();
            string forcedId = EffectiveForcedSlot(entry, enabledSlotIds);
            // A forced app tries only its forced slot. Otherwise it tries every enabled slot not
            // on its disabled list, in configured order.
            var slotsToTry = string.IsNullOrEmpty(forcedId)
                ? variants.Where(s => !(entry.DisabledVpnSlotIds?.Contains(s.Id) ?? false)).ToList()
                : variants.Where(s => s.Id == forcedId).ToList();

            for (int i = 0; i < slotsToTry.Count; i++)
            {
                if (ct.IsCancellationRequested) return;
                var slot = slotsToTry[i];
                int slotNum = (_config.VpnSlots?.IndexOf(slot) ?? -1) + 1;
                StatusFoot.Text = $"«{entry.Name}»: пробую вариант {slotNum} — {slot.Name}…";

                var parsed = ProxyParsers.Parse(slot, slotNum);
                if (!parsed.Ok)
                {
                    StatusFoot.Text = $"Вариант «{slot.Name}» пропущен: {parsed.Error}";
                    continue;
                }
                _proxySlot[parsed.ProxyName] = new ProxySlotInfo { Number = slotNum, Name = slot.Name, Server = parsed.Server };
                _parsedProxy[parsed.ProxyName] = parsed;

                // The trial proxy is added to the proxies already assigned unless it is one of
                // them, so other apps keep working during the test.
                var existing = CurrentAssignedProxies();
                if (!existing.Any(p => p.ProxyName == parsed.ProxyName)) existing.Add(parsed);
                var rules = BuildVpnRules(vpnApps, _assignment, new List<AppEntry> { entry }, parsed.ProxyName);
                rules.Insert(0, new RuleDef("PROCESS-NAME", launcherProcess, parsed.ProxyName));
                _mihomo.WriteConfig(MihomoConfigBuilder.Build(_config, existing, rules));
                if (!await _mihomo.ReloadAsync(ct).ConfigureAwait(true))
                {
                    StatusFoot.Text = $"Не удалось применить «{slot.Name}».";
                    continue;
                }

                bool nodeUp = false;
                var nodeDeadline = DateTime.UtcNow.AddSeconds(NodeUpWaitSeconds);
                while (DateTime.UtcNow < nodeDeadline && !ct.IsCancellationRequested)
                {
                    if (await _mihomo.IsNodeUpAsync(parsed.ProxyName, ct).ConfigureAwait(true)) { nodeUp = true; break; }
                    try { await Task.Delay(500, ct).ConfigureAwait(true); } catch (OperationCanceledException) { return; }
                }
                if (!nodeUp)
                {
                    StatusFoot.Text = $"Вариант «{slot.Name}» не поднялся.";
                    continue;
                }

                // The probe is skipped only when this is the app's forced slot and ForceConnect is
                // set. Any other case must pass the site check.
                if (string.IsNullOrEmpty(forcedId) || slot.Id != forcedId || !entry.ForceConnect)
                {
                    StatusFoot.Text = $"«{entry.Name}»: проверяю сайт через «{slot.Name}»…";
                    var results = await ProbeAppsAsync(new List<AppEntry> { entry }, null, ct).ConfigureAwait(true);
                    if (ct.IsCancellationRequested) return;
                    // A failed probe moves on to the next variant.
                    if (!(results.TryGetValue(entry.Id, out bool works) && works)) continue;
                }

                if (ct.IsCancellationRequested) return;
                _assignment[entry.Id] = parsed.ProxyName;
                _workingApps.Add(entry.Id);
                recovered = true;
                break;
            }

            // Runs after the loop, whether or not the app recovered, so the trial routing is
            // replaced by the final one.
            ApplyFinalConfig(CurrentAssignedProxies());
            }
            finally
            {
                // The reconnect marker is cleared in every case. The Done view and footer are
                // updated only if no other operation cancelled this one, because that operation
                // owns the UI.
                _reconnectingId = null;
                if (!ct.IsCancellationRequested)
                {
                    SetState(UiState.Done);
                    StatusFoot.Text = recovered ? $"«{entry.Name}» переподключён." : $"«{entry.Name}» подключить не удалось.";
                    ResolveProxyGeosAsync();
                }
            }
        }

        /// <summary>
        /// Rules are picked per app in this order: its assignment, then the trial proxy if the app
        /// is being tried, then REJECT with the kill switch on or DIRECT with it off. For example,
        /// an unassigned, untried app with KillSwitch set gets REJECT.
        /// </summary>
        private List<RuleDef> BuildVpnRules(List<AppEntry> vpnApps, Dictionary<string, string> assignment, List<AppEntry> trialApps, string trialProxy)
        {
            var rules = new List<RuleDef>();
            // A null trial list becomes an empty set, so no app matches the trial proxy.
            var trialIds = new HashSet<string>((trialApps ?? Enumerable.Empty<AppEntry>()).Select(a => a.Id));
            foreach (var app in vpnApps)
            {
                string proxy;
                if (assignment != null && assignment.TryGetValue(app.Id, out var assigned)) proxy = assigned;
                else if (!string.IsNullOrEmpty(trialProxy) && trialIds.Contains(app.Id)) proxy = trialProxy;
                else proxy = app.KillSwitch ? "REJECT" : "DIRECT";
                MihomoConfigBuilder.AddAppRules(rules, app, proxy);
            }
            return rules;
        }

        private static string ResolveCheckUrl(AppEntry app)
        {
            return MihomoConfigBuilder.ResolveCheckUrl(app);
        }

        private static string HostOf(string url)
        {
            // A blank or malformed URL yields "" instead of throwing.
            if (string.IsNullOrWhiteSpace(url)) return "";
            try { return new Uri(url).Host; } catch { return ""; }
        }

        /// <summary>
        /// Apps with no check URL count as working without any request. The rest are probed in
        /// parallel, and any exception counts as not working.
        /// </summary>
        private async Task<Dictionary<string, bool>> ProbeAppsAsync(List<AppEntry> apps, System.Net.IWebProxy proxy, CancellationToken ct)
        {
            var result = new Dictionary<string, bool>();
            var probes = new List<KeyValuePair<AppEntry, string>>();
            foreach (var app in apps)
            {
                var url = ResolveCheckUrl(app);
                if (string.IsNullOrEmpty(url)) { result[app.Id] = true; continue; }
                probes.Add(new KeyValuePair<AppEntry, string>(app, url));
            }
            if (probes.Count == 0) return result;

            var tasks = probes.Select(async p =>
            {
                bool ok;
                // ConfigureAwait(false) lets each probe finish off the UI thread. The WhenAll
                // below resumes on the UI thread before the dictionary is filled.
                try { ok = await SiteChecker.IsAvailableAsync(p.Value, SiteCheckTimeoutSeconds, ct, proxy).ConfigureAwait(false); }
                catch { ok = false; }
                return new KeyValuePair<string, bool>(p.Key.Id, ok);
            }).ToList();

            foreach (var kv in await Task.WhenAll(tasks).ConfigureAwait(true))
                result[kv.Key] = kv.Value;
            return result;
        }

        /// <summary>API движка отвечает — готово; иначе запускаем задачу автозапуска и ждём API.</summary>
        private async Task<bool> EnsureMihomoRunningAsync(CancellationToken ct)
        {
            // The task is started only when the API does not already answer. With no task
            // installed the engine cannot be started, so the result is false.
            if (await _mihomo.IsApiReachableAsync(ct).ConfigureAwait(true)) return true;
            if (!MihomoSetup.IsTaskInstalled()) return false;
            // The task is started on the thread pool, then the API is waited on for up to the
            // site-check timeout.
            await Task.Run(() => { MihomoSetup.RunTask(); }, ct).ConfigureAwait(true);
            return await _mihomo.WaitApiReachableAsync(SiteCheckTimeoutSeconds, ct).ConfigureAwait(true);
        }

        // ==================== УСТАНОВКА ДВИЖКА ====================

        /// <summary>Убедиться, что mihomo скачан И задача автозапуска установлена.
        /// Если чего-то нет — спросить разрешение (если не skipConfirm), скачать движок
        /// и настроить автозапуск с правами администратора.</summary>
        private async Task<bool> EnsureEngineInstalledAsync(CancellationToken ct, bool skipConfirm = false)
        {
            // The engine counts as installed only with both a present exe and the autostart task.
            // A present exe alone means only the task setup step runs.
            string exe = (_config.MihomoExePath ?? "").Trim();
            bool exeOk = exe.Length > 0 && File.Exists(exe);
            bool setupOk = exeOk && MihomoSetup.IsTaskInstalled();
            if (setupOk) return true;

            // The install button passes skipConfirm. Startup and a check ask first, and "Позже"
            // returns false with nothing changed.
            if (!skipConfirm)
            {
                string text = exeOk
                    ? "VPN-движок mihomo скачан, но не настроен. Настроить сейчас? Потребуются права администратора."
                    : "VPN-движок mihomo ещё не установлен. Скачать последнюю версию и настроить сейчас?";
                if (!await OverlayDialog.ConfirmAsync(this, "Нужен VPN-движок", text,
                    exeOk ? "Настроить" : "Скачать и настроить", "Позже").ConfigureAwait(true))
                    return false;
            }

            ShowUpdateProgress("Устанавливаю VPN-движок", exeOk ? "Настраиваю автозапуск движка…" : "Определяю последнюю версию…");
            try
            {
                if (!exeOk)
                {
                    // A null source throws, and the catch below hides progress and shows the
                    // message.
                    var src = await UpdateService.ResolveMihomoSourceAsync(ct).ConfigureAwait(true);
                    if (src == null)
                        throw new Exception("Нет связи с GitHub и сервером — не удалось определить версию движка.");
                    // An exe path that is set but whose file is missing is kept as the download
                    // target. Only an empty path falls back to the default location.
                    string target = (_config.MihomoExePath ?? "").Trim();
                    if (target.Length == 0)
                        target = AppConfigStore.DefaultMihomoExeTarget;
                    _config.MihomoExePath = target;
                    SetUpdateDetail("Скачиваю mihomo " + src.Version + "…");
                    await UpdateService.UpdateMihomoAsync(_config, src.Version, src.ZipUrl, src.Digest,
                        p => SetUpdateDetail("Скачиваю mihomo " + src.Version + "… " + p + "%"), ct).ConfigureAwait(true);
                    TitleBarMain.Title = VersionInfo.TitleCaption;
                }

                SetUpdateDetail("Настраиваю автозапуск движка…");
                // The secret is ensured and the controller rebuilt before saving, so the saved
                // config, the controller and the armed config written next all agree. That armed
                // config is written before the elevated install step.
                MihomoSetup.EnsureSecret(_config);
                _mihomo = new MihomoController(_config); // путь к исполняемому файлу и секрет могли измениться
                AppConfigStore.Save(_config);
                try { _mihomo.WriteConfig(MihomoConfigBuilder.BuildArmed(_config)); } catch { }

                string err;
                bool installed = MihomoSetup.InstallElevated(_config, out err);
                // Progress is hidden before any result dialog so the dialog is not covered.
                HideUpdateProgress();
                if (!installed)
                {
                    await ShowDialog("Не удалось настроить", "Движок скачан, но настройка не завершилась: " + err);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                HideUpdateProgress();
                await ShowDialog("Не удалось установить движок", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Cancels the running check and writes a config with only the variants found so far, so
        /// the engine leaves the trial variant. The UI goes back to Done or Idle.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            try { _checkCts?.Cancel(); } catch { }
            ApplyFinalConfig(CurrentAssignedProxies()); // движок уходит с пробного варианта: остаются только уже найденные
            SetState(_hasChecked ? UiState.Done : UiState.Idle);
            StatusFoot.Text = "Остановлено вами.";
        }

        /// <summary>Ручная установка движка через кнопку — без диалога подтверждения.</summary>
        private async void OnInstallEngineClick(object sender, RoutedEventArgs e)
        {
            // Ignored while an update or install runs. On success the engine is started and armed
            // behind a progress overlay, and readiness is refreshed whether or not it succeeded.
            if (_updating) return;
            bool installed = false;
            try
            {
                installed = await EnsureEngineInstalledAsync(CancellationToken.None, skipConfirm: true).ConfigureAwait(true);
                if (installed)
                {
                    RefreshEngineState();
                    ShowUpdateProgress("Запускаю VPN-движок", "Почти готово…");
                    try
                    {
                        if (await EnsureMihomoRunningAsync(CancellationToken.None).ConfigureAwait(true))
                            await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true);
                    }
                    catch (Exception ex) { Log.Error("install-engine-arm", ex); }
                    HideUpdateProgress();
                }
            }
            catch (Exception ex) { Log.Error("install-engine", ex); }
            RefreshEngineState();
            if (installed) StatusFoot.Text = "VPN-движок установлен и запущен.";
        }

        private async void OnOpenSettings(object sender, RoutedEventArgs e)
        {
            // The signature before and after editing shows whether routing changed. Changes
            // outside routing keep the current results.
            string before = RoutingSignature(_config);
            var win = new SettingsWindow(_config) { Owner = this };
            if (win.ShowDialog() == true && win.Result != null)
            {
                // The dialog's result replaces the config. It is saved, and the controller and
                // title are rebuilt from it.
                _config = win.Result;
                AppConfigStore.Save(_config);
                _mihomo = new MihomoController(_config);
                TitleBarMain.Title = VersionInfo.TitleCaption;
                if (RoutingSignature(_config) != before)
                {
                    // When routing changed, the results may point at slots or settings that no
                    // longer exist. They are cleared and the engine is re-armed.
                    _workingApps.Clear();
                    _assignment.Clear();
                    _proxySlot.Clear();
                    _proxyGeo.Clear();
                    VpnStatus.Clear();
                    try { await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true); } catch { }
                }

                // Done is shown even before any check. RefreshEngineState then corrects the banner
                // for the engine's readiness.
                SetState(UiState.Done);
                RefreshEngineState();
            }
        }

        private async void OpenRuleEditor(AppEntry entry)
        {
            if (entry == null) return;
            // The entry is found by reference. If it is no longer in the list, for example after
            // settings replaced the config, the editor does not open.
            int idx = _config.Apps.IndexOf(entry);
            if (idx < 0) return;
            string before = RoutingSignature(_config);

            var win = new EditRuleDialog(entry, _config.VpnSlots) { Owner = this };
            if (win.ShowDialog() == true && win.Result != null)
            {
                _config.Apps[idx] = win.Result;
                AppConfigStore.Save(_config);
                // Results are reset only if a check has run and the edit changed routing. The
                // tiles are redrawn in any case.
                if (_hasChecked && RoutingSignature(_config) != before)
                {
                    _workingApps.Clear();
                    _assignment.Clear();
                    _proxySlot.Clear();
                    _proxyGeo.Clear();
                    VpnStatus.Clear();
                    try { await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true); } catch { }
                }
                RebuildTiles();
            }
        }

        private void DisconnectOneRule(AppEntry entry)
        {
            if (entry == null || !entry.RequiresVpn) return;
            if (_state == UiState.Checking) return;
            // Only an app that is currently assigned or working can be disconnected. Other apps
            // keep their routes, and the config is rebuilt without this one.
            if (!_assignment.ContainsKey(entry.Id) && !_workingApps.Contains(entry.Id)) return;

            _assignment.Remove(entry.Id);
            _workingApps.Remove(entry.Id);
            ApplyFinalConfig(CurrentAssignedProxies());
            RebuildTiles();
            StatusFoot.Text = $"«{entry.Name}» отключён.";
            ResolveProxyGeosAsync();
        }

        /// <summary>
        /// Builds a text key of every setting that affects routing. Slots, apps and disabled ids
        /// are sorted by id, so reordering alone does not change the key. Sites contribute their
        /// URL and rule count only. Renaming an app keeps the key, while toggling KillSwitch
        /// changes it.
        /// </summary>
        private static string RoutingSignature(AppConfig c)
        {
            if (c == null) return "";
            var sb = new StringBuilder();
            sb.Append(c.MihomoExePath).Append('|').Append(c.MihomoWorkDir).Append('|')
              .Append(c.MihomoApiAddr).Append('|').Append(c.MihomoSecret).Append('|').Append(c.MixedPort).Append("||");
            foreach (var s in (c.VpnSlots ?? new List<VpnSlot>()).OrderBy(s => s.Id, StringComparer.Ordinal))
                sb.Append(s.Id).Append(':').Append((int)s.Kind).Append(':').Append(s.Value).Append(':').Append(s.Enabled).Append(';');
            sb.Append("||");
            foreach (var a in (c.Apps ?? new List<AppEntry>()).OrderBy(a => a.Id, StringComparer.Ordinal))
            {
                sb.Append(a.Id).Append(':').Append(a.RequiresVpn).Append(':').Append(a.CheckUrl).Append(':')
                  .Append(a.KillSwitch).Append(':');
                foreach (var p in a.Programs ?? new List<RuleProgram>())
                    sb.Append('P').Append(p.Path).Append('/').Append(p.Aumid).Append(',');
                foreach (var s in a.Sites ?? new List<RuleSite>())
                    sb.Append('S').Append(s.Url).Append('/').Append(s.RuleItems?.Count ?? 0).Append(',');
                sb.Append(':');
                foreach (var d in (a.DisabledVpnSlotIds ?? new List<string>()).OrderBy(x => x, StringComparer.Ordinal))
                    sb.Append(d).Append(',');
                sb.Append(';');
            }
            return sb.ToString();
        }

        private async Task CheckForUpdatesAsync()
        {
            // A null result or one with nothing new hides the update button.
            var result = await UpdateService.CheckAsync(CancellationToken.None).ConfigureAwait(true);
            _update = result;
            BtnUpdate.Visibility = result != null && result.Any ? Visibility.Visible : Visibility.Collapsed;
            RecalcHeight();
        }

        /// <summary>Есть обновление → кнопка «Обновить»; по нажатию — диалог → скачать/обновить
        /// с прогрессом. После обновления лаунчера приложение закрывается,
        /// апдейтер меняет файлы и перезапускает его.</summary>
        private async void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            // Ignored while updating, or when no update is known. The dialog lists only the parts
            // that have updates.
            if (_updating || _update == null || !_update.Any) return;

            var lines = new List<string>();
            if (_update.AppUpdate)
                lines.Add("• Лаунчер: " + _update.LocalApp + " → " + _update.RemoteApp);
            if (_update.MihomoUpdate)
                lines.Add("• VPN-движок mihomo: " + _update.LocalMihomo + " → " + _update.RemoteMihomo);
            if (_update.GeoUpdate)
                lines.Add("• База геолокации (страны/города): " + _update.RemoteGeo);

            string text = string.Join("\n", lines) + "\n\nОбновить сейчас? Программа скачает новые файлы" +
                          (_update.AppUpdate ? " и перезапустится." : ".");
            if (!await OverlayDialog.ConfirmAsync(this, "Доступно обновление", text,
                    "Обновить", "Позже").ConfigureAwait(true))
                return;

            await RunUpdateAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Updates the engine, then the geo base, then the launcher last, because the launcher
        /// update shuts the app down. Any failure hides progress and shows the reason, and the
        /// finally block always releases the update lock.
        /// </summary>
        private async Task RunUpdateAsync()
        {
            _updating = true;
            BtnUpdate.IsEnabled = false;
            ShowUpdateProgress("Обновление", "Подготовка…");

            try
            {
                if (_update.MihomoUpdate)
                {
                    ShowUpdateProgress("Обновляю VPN-движок", "Скачиваю mihomo…");
                    await UpdateService.UpdateMihomoAsync(_config, _update.RemoteMihomo, _update.MihomoZipUrl, _update.MihomoZipDigest,
                        pct => { SetUpdatePercent(pct); SetUpdateDetail("Скачиваю mihomo… " + pct + "%"); },
                        CancellationToken.None).ConfigureAwait(true);
                    // Задача запускает копию движка в Program Files — новую туда кладёт только настройка с правами администратора.
                    SetUpdateDetail("Настраиваю автозапуск движка…");
                    string err;
                    // Without the elevated install the new engine is not put in place, so a
                    // failure here aborts the update.
                    if (!MihomoSetup.InstallElevated(_config, out err))
                        throw new Exception("Движок скачан, но настройка не завершилась: " + err);
                    try
                    {
                        if (await EnsureMihomoRunningAsync(CancellationToken.None).ConfigureAwait(true))
                            await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true);
                    }
                    catch { }
                    TitleBarMain.Title = VersionInfo.TitleCaption;
                }

                if (_update.GeoUpdate)
                {
                    ShowUpdateProgress("Обновляю базу геолокации", "Скачиваю…");
                    await UpdateService.UpdateGeoAsync(_update.RemoteGeo,
                        pct => { SetUpdatePercent(pct); SetUpdateDetail("Скачиваю базу геолокации… " + pct + "%"); },
                        CancellationToken.None).ConfigureAwait(true);
                    // Geo text is cleared so the names are looked up again against the new base.
                    _proxyGeo.Clear();
                    ResolveProxyGeosAsync();
                }

                if (_update.AppUpdate)
                {
                    ShowUpdateProgress("Обновляю лаунчер", "Скачиваю новую версию…");
                    await UpdateService.StartAppUpdateAsync(
                        status => SetUpdateDetail(status),
                        pct => SetUpdatePercent(pct),
                        CancellationToken.None).ConfigureAwait(true);
                    SetUpdateDetail("Закрываю программу для установки обновления…");
                    SetUpdatePercent(-1);
                    // Set before Shutdown so Closing runs its cleanup instead of hiding the
                    // window.
                    _allowClose = true;
                    WpfApplication.Current.Shutdown();
                    return;
                }

                HideUpdateProgress();
                BtnUpdate.Visibility = Visibility.Collapsed;
                _update = null;
                StatusFoot.Text = "Обновление завершено.";
            }
            catch (Exception ex)
            {
                HideUpdateProgress();
                await ShowDialog("Не удалось обновить", "Обновление не завершилось.\n\nПричина: " + ex.Message);
            }
            finally
            {
                _updating = false;
                BtnUpdate.IsEnabled = true;
            }
        }

        // Прогресс обновления рисуется через «connecting overlay» (тот же шаблон, что при VPN-операциях).
        private void ShowUpdateProgress(string title, string detail)
        {
            // Reuses the checking overlay: the cancel button and ring are hidden, and an
            // indeterminate bar is shown until a percentage arrives.
            ConnectingTitle.Text = title;
            ConnectingDetail.Text = detail;
            BtnCancel.Visibility = Visibility.Collapsed; // отмены у обновления нет
            ConnectingRing.Visibility = Visibility.Collapsed;
            UpdateBar.IsIndeterminate = true;
            UpdateBar.Value = 0;
            UpdateBar.Visibility = Visibility.Visible;
            ConnectingOverlay.Visibility = Visibility.Visible;
            ResultRoot.Visibility = Visibility.Collapsed;
        }

        private void SetUpdateDetail(string detail)
        {
            // Progress callbacks may arrive on other threads. The text is set directly on the UI
            // thread and posted to the dispatcher otherwise.
            if (Dispatcher.CheckAccess()) { ConnectingDetail.Text = detail; return; }
            Dispatcher.BeginInvoke(new System.Action(() => ConnectingDetail.Text = detail));
        }

        private void SetUpdatePercent(int percent)
        {
            if (Dispatcher.CheckAccess()) { SetUpdatePercentCore(percent); return; }
            Dispatcher.BeginInvoke(new System.Action(() => SetUpdatePercentCore(percent)));
        }

        private void SetUpdatePercentCore(int percent)
        {
            // A negative value switches back to an indeterminate bar, as with -1 while closing for
            // an app update. Values of 0 and up are shown as a percentage.
            if (percent < 0) { UpdateBar.IsIndeterminate = true; }
            else { UpdateBar.IsIndeterminate = false; UpdateBar.Value = percent; }
        }

        /// <summary>
        /// Restores the overlay parts that Checking relies on, the cancel button, ring and title,
        /// and then returns to Done or Idle.
        /// </summary>
        private void HideUpdateProgress()
        {
            BtnCancel.Visibility = Visibility.Visible;
            UpdateBar.Visibility = Visibility.Collapsed;
            ConnectingRing.Visibility = Visibility.Visible;
            ConnectingTitle.Text = "Подождите, проверяю доступ";
            SetState(_hasChecked ? UiState.Done : UiState.Idle);
        }

        /// <summary>Модальный диалог с текстом и одной кнопкой ОК.</summary>
        private Task ShowDialog(string title, string text)
        {
            // Returns the dialog's task so callers can await its dismissal.
            return OverlayDialog.MessageAsync(this, title, text, "OK");
        }

        /// <summary>Номер, имя и сервер варианта — для подписи под плиткой и GeoIP.</summary>
        private class ProxySlotInfo
        {
            /// <summary>
            /// A 1-based position in the full slot list. Zero leaves the "№" prefix out of the tile
            /// label.
            /// </summary>
            public int Number;
            public string Name;
            /// <summary>
            /// The variant's server as parsed. It is the host passed to the GeoIP lookup, and a
            /// blank value skips the lookup.
            /// </summary>
            public string Server;
        }

    }
}
