/*
 * Builds the main window's start-up wiring: it loads the saved configuration, creates the engine
 * controller from it, sets title, icon, tray and language state, and starts the periodic timers
 * for the remote-desktop kill countdown, engine health, rule retries, icon refresh and template
 * refresh. After the window loads, an async sequence installs or starts the engine, arms the kill
 * switch, repairs paths and rules, checks for updates and, when the engine is ready, reconnects
 * saved connections. Closing normally hides the window and locks access; only with _allowClose set
 * does it unhook events, stop timers and dispose the tray icon. The other handlers switch language
 * or safe mode and fit the title-bar chrome to the window width.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// autostart marks a launch at system start: _hidden begins true and the Loaded sequence
        /// skips the engine install step.
        /// </summary>
        public MainWindow(bool autostart = false)
        {
            InitializeComponent();
            _autostart = autostart;
            _hidden = autostart;
            _config = AppConfigStore.Load();
            // The controller is built from the loaded config, so AppConfigStore.Load must run
            // first.
            _mihomo = new MihomoController(_config);
            VersionInfo.EngineExePath = _config.MihomoExePath ?? "";
            // Any failure reading the version from the engine binary is swallowed so the
            // constructor still completes.
            try { VersionInfo.SyncEngineVersionFromBinary(); } catch { }
            SetTitleCaption();
            ApplyAppIcon();
            SetState(UiState.Idle);
            InitTrayIcon();
            // These static event subscriptions are removed in the Closing handler once _allowClose
            // is set; a static event holds a reference to its handler's target.
            App.ShowRequested += OnShowRequested;
            UpdateLangButton();
            Loc.LanguageChanged += OnLanguageChanged;
            SyncDnsButton();
            StartDnsStats();

            // The resting brush is captured once, so every MouseLeave restores the brush in use at
            // construction.
            var rest = Theme.TextSecondary;
            BtnLang.MouseEnter += (s, e) =>
            {
                IcoLang.Foreground = Theme.AccentGreen;
                LangCode.Foreground = Theme.AccentGreen;
            };
            BtnLang.MouseLeave += (s, e) =>
            {
                IcoLang.Foreground = rest;
                LangCode.Foreground = rest;
            };
            BtnWebsite.MouseEnter += (s, e) => IcoWebsite.Foreground = Theme.AccentBlue;
            BtnWebsite.MouseLeave += (s, e) => IcoWebsite.Foreground = rest;
            BtnSettings.MouseEnter += (s, e) => IcoSettings.Foreground = Theme.TextPrimary;
            BtnSettings.MouseLeave += (s, e) => IcoSettings.Foreground = rest;
            BtnExitApp.MouseEnter += (s, e) => IcoExit.Foreground = Theme.AccentRed;
            BtnExitApp.MouseLeave += (s, e) => IcoExit.Foreground = rest;

            // The kill timer ticks once a second but is only started by StartSafeMode;
            // KillTimerTick counts _killSecondsLeft down from KillPeriodSeconds.
            _killTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _killTimer.Tick += KillTimerTick;
            _killSecondsLeft = KillPeriodSeconds;
            // Must come after the kill timer is created, because it may call StartSafeMode, which
            // starts _killTimer.
            SyncSafeModeUi();

            // The health timer always runs; HealthTick itself decides on each tick whether there
            // is anything to do.
            _healthTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(HealthPeriodSeconds) };
            _healthTimer.Tick += HealthTick;
            _healthTimer.Start();

            InitStats();

            _retryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(RuleRetryPeriodSeconds) };
            _retryTimer.Tick += RetryTick;
            _retryTimer.Start();

            // NetworkChange raises this event on a background thread rather than the dispatcher;
            // the handler only calls SyncFirewallSoon.
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            SizeChanged += OnWindowSizeChanged;
            InitWindowSizing();
            InitTileDrag();

            // Every three minutes icons are fetched again, but only when some configured app still
            // lacks one; it passes false, where the Loaded sequence passes true.
            var iconTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
            iconTimer.Tick += async (s, e) =>
            {
                if (IconFetcher.AnyMissing(_config.Apps))
                    await EnsureAutoIconsAsync(false).ConfigureAwait(true);
            };
            iconTimer.Start();
            // The refresh is queued through Dispatcher.BeginInvoke so it runs on the UI thread
            // whichever thread raises IconDownloaded.
            IconFetcher.IconDownloaded += () =>
                Dispatcher.BeginInvoke(new Action(async () => await EnsureAutoIconsAsync(false).ConfigureAwait(true)));

            var templateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
            templateTimer.Tick += async (s, e) =>
            {
                // A failed template update is swallowed so the link rules and the ASN database are
                // still refreshed.
                try { await UpdateService.UpdateTemplatesAsync(false, null, CancellationToken.None).ConfigureAwait(true); } catch { }
                await RefreshLinkRulesAsync().ConfigureAwait(true);
                await EnsureAsnDbAsync().ConfigureAwait(true);
            };
            templateTimer.Start();

            Loaded += async (s, e) =>
            {
                // Engine state is refreshed before the install step, after it and again after the
                // whole block, so each later decision reads the current state; the install step
                // runs only on a manual launch.
                RefreshEngineState();
                try
                {
                    if (!_autostart)
                        await EnsureEngineInstalledAsync(CancellationToken.None).ConfigureAwait(true);
                    RefreshEngineState();
                    // The kill switch, the health check and the engine log capture start only once
                    // the engine is confirmed running.
                    if (await EnsureMihomoRunningAsync(CancellationToken.None).ConfigureAwait(true))
                    {
                        await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true);
                        await CheckEngineHealthAsync().ConfigureAwait(true);
                        EngineLogStore.Instance.Start(_config);
                    }
                    // These steps run whether or not the engine started, but an exception in any
                    // earlier step ends the block, is logged, and skips every step after it.
                    RepairProgramPaths("старт", true);
                    SyncFirewallSoon();
                    await AutoHealStoreAppsAsync().ConfigureAwait(true);
                    await EnsureAutoIconsAsync(true).ConfigureAwait(true);
                    MigrateTemplateUrls();
                    await RefreshLinkRulesAsync().ConfigureAwait(true);
                    await EnsureAsnDbAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    Log.Error("startup", ex);
                }
                RefreshEngineState();
                // This call is not awaited, so the update check starts without waiting for it to
                // finish.
                MoveEngineToServiceAsync();
                try
                {
                    // The update check has its own try, so a failure there does not stop the
                    // auto-connect below.
                    await CheckForUpdatesAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    Log.Error("update-check", ex);
                }
                // Saved connections are restored only when the engine is ready; otherwise only the
                // tray text is updated.
                if (!_engineReady)
                {
                    Log.Info("Запуск: движок не установлен — восстановление подключений пропущено.");
                    UpdateTrayText();
                }
                else
                {
                    try
                    {
                        await AutoConnectAtStartupAsync().ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("autostart-connect", ex);
                    }
                }
            };

            Closing += (s, e) =>
            {
                // Unless _allowClose is set, closing is cancelled: the window is marked hidden,
                // AccessLock.Lock is called and the window is hidden instead of closed.
                if (!_allowClose)
                {
                    e.Cancel = true;
                    _hidden = true;
                    AccessLock.Lock();
                    Hide();
                    return;
                }
                // Each cleanup step has its own try, so one failure cannot skip the rest.
                try { App.ShowRequested -= OnShowRequested; } catch { }
                try { Loc.LanguageChanged -= OnLanguageChanged; } catch { }
                try { NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged; } catch { }
                try { _killTimer?.Stop(); } catch { }
                try { _healthTimer?.Stop(); } catch { }
                try { _retryTimer?.Stop(); } catch { }
                try { _checkCts?.Cancel(); } catch { }
                try
                {
                    if (_trayIcon != null)
                    {
                        // The tray icon is hidden before Dispose, and the field is nulled so the
                        // null check stops any later use of the disposed icon.
                        _trayIcon.Visible = false;
                        _trayIcon.Dispose();
                        _trayIcon = null;
                    }
                }
                catch { }
            };
        }

        void OnShowRequested()
        {
            ShowFromTray();
        }

        void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            SyncFirewallSoon();
        }

        void OnToggleLanguage(object sender, RoutedEventArgs e)
        {
            // The language flips between En and Ru; the choice is saved as "en" or "ru" before
            // Loc.Apply switches the UI, and a failed save is only logged, so the switch still
            // happens.
            var next = Loc.Current == AppLang.En ? AppLang.Ru : AppLang.En;
            _config.Language = next == AppLang.En ? "en" : "ru";
            try
            {
                AppConfigStore.Save(_config);
            }
            catch (Exception ex)
            {
                Log.Error("lang-save", ex);
            }
            Loc.Apply(next);
        }

        void OnLanguageChanged()
        {
            try
            {
                // Language-dependent text is redrawn in place: in Idle SetState is re-run, in Done
                // only the banner is rebuilt, and other states are left as they are.
                UpdateLangButton();
                SyncDnsButton();
                UpdateKillTimerUi();
                UpdateTrayText();
                if (_state == UiState.Idle) SetState(UiState.Idle);
                else if (_state == UiState.Done) UpdateDoneBanner();
                RebuildTiles();
                RenderStats();
                // Proxy geo labels are cleared together with the GeoIpService cache and resolved
                // again; the resolve call is not awaited.
                _proxyGeo.Clear();
                GeoIpService.ClearCache();
                ResolveProxyGeosAsync();
            }
            catch (Exception ex)
            {
                Log.Error("lang-changed", ex);
            }
        }

        void UpdateLangButton()
        {
            try
            {
                LangCode.Text = Loc.Current == AppLang.En ? "EN" : "RU";
            }
            catch { }
        }

        void SetTitleCaption()
        {
            try
            {
                // _captionFull keeps the full caption; ApplyChromeFit may swap in a shorter
                // variant, and it runs here only once the window has a real width.
                _captionFull = VersionInfo.TitleCaption;
                TxtCaption.Text = _captionFull;
                if (ActualWidth > 0) ApplyChromeFit(ActualWidth);
            }
            catch (Exception ex)
            {
                Log.Error("title-caption", ex);
            }
        }

        void OnOpenWebsite(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it with the default
                // handler.
                Process.Start(new ProcessStartInfo("https://launcher.example") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Error("open-website", ex);
            }
        }

        void OnOpenLog(object sender, RoutedEventArgs e)
        {
            if (_config == null) return;
            try
            {
                // The engine log store is started if needed, then a single log window is reused:
                // an open one is activated, and the Closed handler clears _logWindow so the next
                // call creates a new one.
                if (!EngineLogStore.Instance.IsRunning)
                    EngineLogStore.Instance.Start(_config);
                if (_logWindow != null && _logWindow.IsLoaded)
                {
                    _logWindow.Activate();
                    return;
                }
                _logWindow = new TrafficLogWindow(_config) { Owner = this };
                _logWindow.Closed += (s2, e2) => _logWindow = null;
                _logWindow.Show();
            }
            catch (Exception ex)
            {
                Log.Error("open-log", ex);
            }
        }

        async void OnExitApp(object sender, RoutedEventArgs e)
        {
            // The app exits only after the user confirms in the danger-styled overlay; cancelling
            // leaves everything running.
            if (await OverlayDialog.ConfirmAsync(this,
                    Loc.T("Set_ExitConfirmTitle"),
                    Loc.T("Set_ExitConfirmBody"),
                    Loc.T("Set_BtnExit"),
                    Loc.T("Set_BtnCancel"),
                    ControlAppearance.Danger).ConfigureAwait(true))
                RealExit();
        }

        void OnSafeModeToggle(object sender, RoutedEventArgs e)
        {
            // _suppressSafeModeEvent is set while SyncSafeModeUi writes IsChecked from code, so
            // that write does not save the config again or restart the countdown.
            if (_suppressSafeModeEvent) return;
            bool on = SwitchSafeMode.IsChecked == true;
            _config.RemoteDesktopSafeMode = on;
            try
            {
                AppConfigStore.Save(_config);
            }
            catch (Exception ex)
            {
                Log.Error("safemode-save", ex);
            }
            // After the save, whose failure is only logged, the countdown is started or stopped,
            // routing is reapplied and the footer text is updated.
            if (on) StartSafeMode();
            else StopSafeMode();
            ApplyRdpModeRouting(on);
            StatusFoot.Text = Loc.T(on ? "Main_KillTimerOn" : "Main_KillTimerOff");
        }

        void ApplyRdpModeRouting(bool on)
        {
            Log.Info("Режим RDP " + (on
                ? "включён: движок будет останавливаться раз в 60 с, удалённый рабочий стол пропускается мимо туннеля и блокировок."
                : "выключен: удалённый рабочий стол идёт по правилам, как всё остальное."));
            // After logging the mode, the live config is reapplied and the firewall is resynced so
            // remote-desktop routing follows the new setting.
            ReapplyLiveConfig(on ? "режим RDP включён" : "режим RDP выключен");
            SyncFirewallSoon();
        }

        void StartSafeMode()
        {
            _killRunning = true;
            // The countdown is reset before the timer starts, so each start waits a full
            // KillPeriodSeconds before the first kill.
            _killSecondsLeft = KillPeriodSeconds;
            _killTimer.Start();
            UpdateKillTimerUi();
        }

        void StopSafeMode()
        {
            _killRunning = false;
            _killTimer.Stop();
            // The countdown is reset on stop too, so the UI and the next start show the full
            // period.
            _killSecondsLeft = KillPeriodSeconds;
            UpdateKillTimerUi();
        }

        void SyncSafeModeUi()
        {
            _suppressSafeModeEvent = true;
            try
            {
                SwitchSafeMode.IsChecked = _config.RemoteDesktopSafeMode;
            }
            catch { }
            _suppressSafeModeEvent = false;
            // The _killRunning checks bring the timer in line with the saved setting without
            // resetting a countdown that is already running.
            if (_config.RemoteDesktopSafeMode)
            {
                if (!_killRunning) StartSafeMode();
            }
            else if (_killRunning)
            {
                StopSafeMode();
            }
            UpdateKillTimerUi();
        }

        void KillTimerTick(object sender, EventArgs e)
        {
            // The countdown moves only while the engine process runs; if the process is gone the
            // count is reset, so a kill always comes a full period after the engine is seen. With
            // a period of 3, running ticks give 2, 1, 0; at 0 the engine is killed and the count
            // returns to 3.
            if (!IsMihomoProcessRunning())
            {
                _killSecondsLeft = KillPeriodSeconds;
                UpdateKillTimerUi();
                return;
            }
            _killSecondsLeft--;
            if (_killSecondsLeft <= 0)
            {
                KillMihomoNow();
                _killSecondsLeft = KillPeriodSeconds;
            }
            UpdateKillTimerUi();
        }

        async void HealthTick(object sender, EventArgs e)
        {
            // A tick is skipped while another health check runs, a check or update is in progress,
            // a reconnect is pending, or the engine is not ready.
            if (_healthBusy) return;
            if (_state == UiState.Checking) return;
            if (_updating) return;
            if (_reconnectingId != null) return;
            if (!_engineReady) return;
            EnsureRdpPeersExcluded();
            RepairProgramPaths("фон", false);
            SyncFirewallSoon();
            // In safe mode path repair and firewall sync still run but the health check does not,
            // as the kill timer stops the engine every period there.
            if (_config?.RemoteDesktopSafeMode == true) return;
            _healthBusy = true;
            try
            {
                await CheckEngineHealthAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Error("engine-health", ex);
            }
            finally
            {
                // The flag is cleared in finally, so a failed check does not block later ticks.
                _healthBusy = false;
            }
        }

        /// <summary>
        /// Fits the top button row and the title bar to the given width and returns whether
        /// anything changed; NaN or non-positive widths change nothing.
        /// </summary>
        bool ApplyChromeFit(double width)
        {
            if (double.IsNaN(width) || width <= 0) return false;
            bool changed = false;

            // On the first call each button is cached with its resource key or fixed text, along
            // with the original margins of the row's children.
            if (_topLabels == null)
            {
                _topLabels = new[]
                {
                    Tuple.Create((System.Windows.Controls.Button)BtnDisconnect, "Main_Disconnect", (string)null),
                    Tuple.Create((System.Windows.Controls.Button)BtnVpnMatrix, "Main_Routing", (string)null),
                    Tuple.Create((System.Windows.Controls.Button)BtnVpnList, (string)null, "VPN"),
                    Tuple.Create((System.Windows.Controls.Button)BtnRulesList, (string)null, "APP"),
                    Tuple.Create((System.Windows.Controls.Button)BtnDns, (string)null, "DNS")
                };
                _topMargins = TopButtons.Children.OfType<FrameworkElement>().Select(f => f.Margin).ToArray();
            }

            // The row is measured only while labels are shown; in icons-only mode the last full
            // width is kept, because the collapsed row would measure narrow and flip straight back
            // to labels.
            if (!_topIconsOnly)
            {
                double rowW = TopRowWidth();
                if (rowW > 0) _topRowFull = rowW;
            }
            // Icons-only mode applies when the width cannot hold the full row plus 36 px.
            bool iconsOnly = _topRowFull > 0 && width < _topRowFull + 36;
            if (iconsOnly != _topIconsOnly)
            {
                _topIconsOnly = iconsOnly;
                foreach (var t in _topLabels)
                {
                    // Labels with a resource key are rebound with SetResourceReference so they
                    // follow language changes; the others get their fixed text back.
                    if (iconsOnly) t.Item1.Content = null;
                    else if (t.Item2 != null) t.Item1.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty, t.Item2);
                    else t.Item1.Content = t.Item3;
                }
                var panelButtons = TopButtons.Children.OfType<FrameworkElement>().ToArray();
                for (int i = 0; i < panelButtons.Length && i < _topMargins.Length; i++)
                    panelButtons[i].Margin = iconsOnly ? new Thickness(2) : _topMargins[i];
                // The kill label is hidden in icons-only mode and whenever safe mode is on.
                KillLabel.Visibility = (_config?.RemoteDesktopSafeMode == true || iconsOnly)
                    ? Visibility.Collapsed : Visibility.Visible;
                changed = true;
            }

            // The title tools stay in the title bar only when at least 144 px remain beside them;
            // the caption then takes the first variant that fits after two 18 px gaps, the caption
            // buttons and the tools. With width 800, buttons 140 and tools 200: 800 ≥ 344, so room
            // = 800 − 36 − 140 − 200 = 424.
            const double compactMin = 144;
            const double gap = 18;
            double toolsNeed = TitleToolsNeed();
            bool toolsUp = width >= compactMin + toolsNeed;
            double room = width - gap - gap - CaptionButtonsActual() - (toolsUp ? toolsNeed : 0);
            // When no variant fits, textUse is null: the caption is collapsed and its old text is
            // left as it is.
            string textUse = CaptionVariants().FirstOrDefault(v => CaptionNeed(v, toolsUp) <= room);
            var capMargin = new Thickness(8, 0, toolsUp ? 12 : 0, 0);
            if (TxtCaption.Margin != capMargin) { TxtCaption.Margin = capMargin; changed = true; }
            if (textUse != null && TxtCaption.Text != textUse) { TxtCaption.Text = textUse; changed = true; }
            var capVis = textUse != null ? Visibility.Visible : Visibility.Collapsed;
            if (TxtCaption.Visibility != capVis) { TxtCaption.Visibility = capVis; changed = true; }
            // _toolsInBody should be the opposite of toolsUp, so equality means the tools sit in
            // the wrong place and are moved between the title bar and BodyTools.
            if (toolsUp == _toolsInBody)
            {
                _toolsInBody = !toolsUp;
                if (toolsUp)
                {
                    BodyTools.Content = null;
                    BodyTools.Visibility = Visibility.Collapsed;
                    TitleTools.HorizontalAlignment = HorizontalAlignment.Right;
                    TitleBarMain.TrailingContent = TitleTools;
                }
                else
                {
                    TitleBarMain.TrailingContent = null;
                    TitleTools.HorizontalAlignment = HorizontalAlignment.Center;
                    BodyTools.Content = TitleTools;
                    BodyTools.Visibility = Visibility.Visible;
                }
                changed = true;
            }
            return changed;
        }
    }
}
