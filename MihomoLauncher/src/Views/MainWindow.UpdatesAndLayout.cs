/*
 * Runs the launcher's update flow, builds the main window's control tree in code, and supplies
 * small UI helpers and a speed chart used by other parts of the window. An update check stores its
 * result in `_update` and shows `BtnUpdate`. Clicking it asks for confirmation, then
 * `RunUpdateAsync` updates the engine, then the geo data, then the launcher, in that order. While
 * it runs, progress reuses the connecting overlay, which `ShowUpdateProgress` and
 * `HideUpdateProgress` switch between its two roles. `InitializeComponent` must run before any of
 * these, because it creates every control field they touch.
 */
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Wc = System.Windows.Controls;
using Ui = Wpf.Ui.Controls;

namespace MihomoLauncher.Views;

public partial class MainWindow : Ui.FluentWindow
{
    private static readonly string OwnExe = SafeOwnExe();
    private static readonly TimeSpan WhoKeepClosed = TimeSpan.FromSeconds(60);
    private static readonly Brush WhoStripe = Frozen(Color.FromArgb(12, 255, 255, 255));
    private static readonly Brush WhoHeadBg = Frozen(Color.FromArgb(20, 255, 255, 255));
    private static readonly FontFamily WhoMono = new("Consolas");
    private static readonly TimeSpan LaunchSpinMin = TimeSpan.FromSeconds(1.2);
    private static readonly TimeSpan LaunchSpinMax = TimeSpan.FromSeconds(25);
    private static readonly object PlusTabTag = new();
    internal static readonly object AddTileTag = new();
    private static readonly Color[] MonogramColors =
    [
        Color.FromRgb(63, 111, 216), Color.FromRgb(47, 154, 107), Color.FromRgb(194, 106, 46),
        Color.FromRgb(135, 92, 207), Color.FromRgb(192, 75, 92), Color.FromRgb(42, 142, 168),
        Color.FromRgb(156, 124, 44), Color.FromRgb(94, 107, 132)
    ];
    private static readonly TimeSpan DeadSlotSkipFor = TimeSpan.FromMinutes(5);
    private static readonly SolidColorBrush TileBinHotBg = FrozenBrush(92, 48, 48);
    private static readonly SolidColorBrush TileBinHotBorder = FrozenBrush(128, 68, 68);

    /// <summary>
    /// Returns "" for a null config. Otherwise it writes the global part, then "||", then "Id:"
    /// plus that app's routing and ";" for each app. Apps are sorted by ordinal Id, so reordering
    /// the list gives the same signature: apps B and A both yield "…||A:…;B:…;".
    /// </summary>
    private static string RoutingSignature(AppConfig? c)
    {
        if (c is null) return "";
        var sb = new System.Text.StringBuilder();
        sb.Append(GlobalRoutingSignature(c)).Append("||");
        foreach (var a in (c.Apps ?? []).OrderBy(a => a.Id, StringComparer.Ordinal))
        {
            sb.Append(a.Id).Append(':');
            AppendAppRouting(sb, a, null);
            sb.Append(';');
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------- обновления ---
    private async Task CheckForUpdatesAsync()
    {
        // The result is kept in `_update` so `OnUpdateClick` and `RunUpdateAsync` act on this same
        // check. `RecalcHeight` follows because showing or collapsing the button changes the
        // window's layout height.
        var upd = await UpdateService.CheckAsync();
        _update = upd;
        BtnUpdate.Visibility = upd is { Any: true } ? Visibility.Visible : Visibility.Collapsed;
        RecalcHeight();
    }

    private async void OnUpdateClick(object s, RoutedEventArgs e)
    {
        // The `_updating` flag blocks a second run while one is in progress, and a missing or
        // empty check result makes the click do nothing.
        if (_updating || _update is not { Any: true }) return;
        var lines = new List<string>();
        if (_update.AppUpdate) lines.Add(Loc.T("Main_UpdateLineLauncher", _update.LocalApp, _update.RemoteApp));
        if (_update.MihomoUpdate) lines.Add(Loc.T("Main_UpdateLineEngine", _update.LocalMihomo, _update.RemoteMihomo));
        if (_update.GeoUpdate) lines.Add(Loc.T("Main_UpdateLineGeo", _update.RemoteGeo));
        // A different closing line is used when the launcher itself is updated, since that path
        // ends with the app shutting down.
        var tail = _update.AppUpdate ? Loc.T("Main_UpdateBodyTailRestart") : Loc.T("Main_UpdateBodyTail");
        if (!await OverlayDialog.ConfirmAsync(this, Loc.T("Main_UpdateAvailableTitle"),
                string.Join("\n", lines) + tail, Loc.T("Main_UpdateNow"), Loc.T("Main_Later")))
            return;
        await RunUpdateAsync();
    }

    private async Task RunUpdateAsync()
    {
        // `_updating` and the disabled button are restored in `finally`, so they reset after
        // success, failure and the launcher-update return alike.
        _updating = true;
        BtnUpdate.IsEnabled = false;
        ShowUpdateProgress(Loc.T("Main_UpdateTitle"), Loc.T("Main_Preparing"));
        try
        {
            // The engine goes first and the launcher last: the launcher branch shuts the app down
            // and returns, so anything placed after it would never run.
            if (_update!.MihomoUpdate)
            {
                ShowUpdateProgress(Loc.T("Main_UpdatingEngineTitle"), Loc.T("Main_DownloadingMihomoShort"));
                await UpdateService.UpdateMihomoAsync(_config, _update.RemoteMihomo, _update.MihomoZipUrl,
                    p => { SetUpdatePercent(p); SetUpdateDetail(Loc.T("Main_DownloadingMihomoShortPct", p)); });
                try
                {
                    // The engine is restarted and the kill switch re-armed only if it comes up
                    // running. Any exception here is swallowed, so the geo and launcher steps
                    // still go ahead.
                    if (await EnsureMihomoRunningAsync())
                        await ArmKillSwitchAsync();
                }
                catch
                {
                }
                SetTitleCaption();
            }
            if (_update.GeoUpdate)
            {
                ShowUpdateProgress(Loc.T("Main_UpdatingGeoTitle"), Loc.T("Main_Downloading"));
                await UpdateService.UpdateGeoAsync(_update.RemoteGeo,
                    p => { SetUpdatePercent(p); SetUpdateDetail(Loc.T("Main_DownloadingGeoPct", p)); });
                // Cached proxy geo results are cleared so they are resolved again against the new
                // geo data.
                _proxyGeo.Clear();
                ResolveProxyGeosAsync();
            }
            if (_update.AppUpdate)
            {
                ShowUpdateProgress(Loc.T("Main_UpdatingLauncherTitle"), Loc.T("Main_DownloadingNewVersion"));
                await UpdateService.StartAppUpdateAsync(status => SetUpdateDetail(status),
                    p => SetUpdatePercent(p));
                SetUpdateDetail(Loc.T("Main_ClosingForUpdate"));
                // -1 switches the bar back to indeterminate while the app waits to close (see
                // `SetUpdatePercent`).
                SetUpdatePercent(-1);
                ShutdownForUpdate();
                // Returning here skips `HideUpdateProgress`, so the overlay stays up until
                // shutdown. `finally` still runs.
                return;
            }
            // Reached only when there was no launcher update. It hides the overlay, drops the
            // finished result and reports success in the footer.
            HideUpdateProgress();
            BtnUpdate.Visibility = Visibility.Collapsed;
            _update = null;
            StatusFoot.Text = Loc.T("Main_FootUpdateDone");
        }
        catch (Exception ex)
        {
            // The overlay is hidden before the error dialog so the dialog is not shown under it.
            HideUpdateProgress();
            await ShowDialog(Loc.T("Main_UpdateFailTitle"), Loc.T("Main_UpdateFailBody", ex.Message));
        }
        finally
        {
            _updating = false;
            BtnUpdate.IsEnabled = true;
        }
    }

    // ----------------------------------------- оверлей «Подключаемся→обновл.» ---
    // Индикатор обновления переиспользует экран подключения:
    // общий титул/полоса/кнопка, смена статуса без дёргания.
    private void ShowUpdateProgress(string title, string detail)
    {
        // The bar starts indeterminate with value 0 and stays that way until the first
        // `SetUpdatePercent` call with a non-negative value. The cancel button and ring are hidden
        // because they belong to the connecting role.
        ConnectingTitle.Text = title;
        ConnectingDetail.Text = detail;
        BtnCancel.Visibility = Visibility.Collapsed;
        ConnectingRing.Visibility = Visibility.Collapsed;
        UpdateBar.IsIndeterminate = true;
        UpdateBar.Value = 0;
        UpdateBar.Visibility = Visibility.Visible;
        ConnectingOverlay.Visibility = Visibility.Visible;
        ResultRoot.Visibility = Visibility.Collapsed; // результаты не из-под оверлея
    }

    private void SetUpdateDetail(string detail)
    {
        // Download progress callbacks can call this off the UI thread. In that case the text is
        // set through `BeginInvoke`, which queues it without blocking the caller.
        if (Dispatcher.CheckAccess()) ConnectingDetail.Text = detail;
        else Dispatcher.BeginInvoke(new Action(() => ConnectingDetail.Text = detail));
    }

    private void SetUpdatePercent(int percent)
    {
        void Apply()
        {
            // Any negative value means "no known percent" and makes the bar indeterminate. 0 to
            // 100 set a determinate value.
            if (percent >= 0)
            {
                UpdateBar.IsIndeterminate = false;
                UpdateBar.Value = percent;
            }
            else UpdateBar.IsIndeterminate = true; // закрывается — пауза ожидания обновления
        }
        // Same thread rule as `SetUpdateDetail`: apply directly on the UI thread, otherwise queue
        // it on the dispatcher.
        if (Dispatcher.CheckAccess()) Apply();
        else Dispatcher.BeginInvoke(new Action(Apply));
    }

    private void HideUpdateProgress()
    {
        // Restores the controls and title `ShowUpdateProgress` changed, so the overlay works again
        // as the connecting screen. The state is chosen by whether a check has already completed.
        BtnCancel.Visibility = Visibility.Visible;
        UpdateBar.Visibility = Visibility.Collapsed;
        ConnectingRing.Visibility = Visibility.Visible;
        ConnectingTitle.Text = Loc.T("Main_ConnectingTitle");
        SetState(_hasChecked ? UiState.FailoverOk : UiState.Idle);
    }

    /// <summary>Иконка журнала подсвечивается, если в правилах есть конфликты.</summary>
    private void UpdateConflictIcon()
    {
        try
        {
            // The store gets a lambda, not a snapshot, so it reads whatever `_config` holds when
            // it later asks.
            EngineLogStore.ConfigSource = () => _config;
            var conflictCount = RuleConflicts.Find(_config).Count;
            IcoLog.Foreground = conflictCount > 0 ? Theme.ConflictIcon : Theme.TextSecondary;
            BtnLog.ToolTip = conflictCount > 0 ? Loc.T("Log_TipConflicts", conflictCount) : Loc.T("Log_Tip");
        }
        catch (Exception ex)
        {
            // On failure the error is logged and the icon and tooltip keep their previous look.
            Log.Error("conflict-icon", ex);
        }
    }

    // --------------------------------------------------------- вспомогательное ---
    private string AllTrafficName() => Loc.T(_config?.Apps?.Any(a => a is { IsAllTraffic: false }) == true
        ? "AllTraffic_Name" : "AllTraffic_NameAlone");

    /// <summary>Справка по встроенной записи «весь трафик».</summary>
    private Task ShowBuiltInHelpAsync(AppEntry? entry)
    {
        // With no entry there is nothing to explain, so it returns an already completed `true`
        // task without showing anything.
        if (entry is null) return Task.FromResult(true);
        var body = new Wc.TextBlock
        {
            Text = Loc.T("AllTraffic_Help"), FontSize = 14, TextWrapping = TextWrapping.Wrap,
            Foreground = Theme.OverlayBody, Margin = new Thickness(0, 0, 6, 14)
        };
        var scroll = new Wc.ScrollViewer
        {
            Content = body, VerticalScrollBarVisibility = Wc.ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(120, ActualHeight - 170)
        };
        // Width is the window width minus 40, kept between 300 and 520. Window widths of 200, 400
        // and 1000 give 300, 360 and 520. The scroll height likewise never drops below 120.
        var width = Math.Max(300, Math.Min(520, ActualWidth - 40));
        return OverlayDialog.ConfirmContentAsync(this, AllTrafficName(), scroll, "OK", null, width);
    }

    private Task ShowDialog(string title, string text)
    {
        // While the window is hidden in the tray the message only goes to the log, and the caller
        // gets a completed `true` as if it had been acknowledged.
        if (_hidden)
        {
            try { Log.Info($"(скрыт) {title}: {text}"); }
            catch { /* лог недоступен — молчим */ }
            return Task.FromResult(true); // в трее окно скрыто: диалог не показываем
        }
        return OverlayDialog.MessageAsync(this, title, text);
    }

    internal static Wc.Border NicNameWrap(UIElement inner, bool current, Action onClick)
    {
        var cell = new Wc.Border
        {
            MinHeight = 32, Padding = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(4),
            Background = current ? Theme.PickerRowCurrent : Brushes.Transparent,
            Cursor = Cursors.Hand, Child = inner
        };
        // The resting background is captured once, so leaving the row restores the "current"
        // highlight instead of always going transparent.
        var rest = cell.Background;
        cell.MouseEnter += (_, _) => cell.Background = Theme.PickerRowHover;
        cell.MouseLeave += (_, _) => cell.Background = rest;
        // Marking the click handled keeps it from bubbling to parent elements before `onClick`
        // runs.
        cell.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        return cell;
    }

    /// <summary>Карточка статистики: подпись сверху, значение с единицей под ней.</summary>
    internal static UIElement NicStatCell(string key, string value, string unit,
        Brush? valueBrush = null)
    {
        var cell = new Wc.Border
        {
            Background = Theme.BadgeNeutralBg,
            BorderBrush = Theme.BadgeNeutralBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 6, 9, 7), Margin = new Thickness(0, 0, 6, 0)
        };
        var st = new Wc.StackPanel();
        st.Children.Add(new Wc.TextBlock { Text = key, FontSize = 11.5, Foreground = Theme.TextMuted });
        var val = new Wc.TextBlock
        {
            FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = valueBrush ?? Theme.TextPrimary,
            Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false
        };
        val.Inlines.Add(new System.Windows.Documents.Run(value));
        // The unit is a smaller, normal-weight run after a space. For a null or empty unit only
        // the value is shown.
        if (!string.IsNullOrEmpty(unit))
            val.Inlines.Add(new System.Windows.Documents.Run(" " + unit)
            { FontSize = 10.5, FontWeight = FontWeights.Normal, Foreground = Theme.TextSecondary });
        st.Children.Add(val);
        cell.Child = st;
        return cell;
    }

    /// <summary>Байты — в мегабайтах, от 1024 МБ — в гигабайтах, с подписью единицы.</summary>
    internal static string FormatBytes(double bytes)
    {
        // 5,242,880 bytes is 5 MB, below 10, so it shows "5.0" plus the MB label. 1536 MB reaches
        // the 1024 threshold, giving 1.5 GB, shown as "1.50". Values of 10 or more drop one
        // decimal place. The current culture sets the decimal separator.
        var mb = bytes / (1024 * 1024);
        if (mb >= 1024)
        {
            var gb = mb / 1024;
            return gb.ToString(gb < 10 ? "0.00" : "0.0", System.Globalization.CultureInfo.CurrentCulture) + " " + Loc.T("Main_SpeedGB");
        }
        return mb.ToString(mb < 10 ? "0.0" : "0", System.Globalization.CultureInfo.CurrentCulture) + " " + Loc.T("Main_SpeedMB");
    }

    private void OnSourceInitializedHookSizing(object s, EventArgs e)
    {
        // The window handle exists only from `SourceInitialized` on, so the message hook is
        // attached here. If no `HwndSource` is found, no hook is added.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(SizingHook);
    }

    private void OnStateChangedKeepNormal(object s, EventArgs e)
    {
        // Any attempt to maximize is reverted at once, so the window only ever stays normal (or
        // otherwise not maximized).
        if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
    }

    /// <summary>
    /// Pairs a stats result kind with a point in time, for code that reads the two together.
    /// </summary>
    private sealed class StatsVerdict
    {
        public DnsStats.Kind Kind;
        public DateTime Until;
    }

    /// <summary>Дневной график скорости: минутные ведра сводятся в слоты по <c>perMinutes</c> минут.</summary>
    internal sealed partial class SpeedDayChart : FrameworkElement
    {
        private const double Lo = -2d;
        private const double Hi = 2.30103;
        private List<Slot> _slots = [];
        private int _per = 5;
        private int _tickEvery = 180;
        /// <summary>
        /// The mouse X in chart coordinates for the hover marker. -1 means the pointer is outside
        /// the chart.
        /// </summary>
        private double _hoverX = -1;

        public SpeedDayChart()
        {
            MouseMove += (_, e) =>
            {
                _hoverX = e.GetPosition(this).X;
                InvalidateVisual();
            };
            MouseLeave += (_, _) =>
            {
                _hoverX = -1;
                InvalidateVisual();
            };
            Cursor = Cursors.Cross;
        }

        public void Set(List<SpeedHistory.Bucket> data, int minutes, int perMinutes, int tickEveryMinutes)
        {
            // Example with minutes = 60, perMinutes = 5 and last = 1000: first = 941. 941 mod 5 is
            // 1, so first becomes 940, and count = (1000 − 940) / 5 + 1 = 13 slots. The double
            // modulo keeps the shift non-negative even if first is negative.
            _per = perMinutes;
            _tickEvery = tickEveryMinutes;
            var last = SpeedHistory.MinuteOf(DateTime.UtcNow);
            var first = last - minutes + 1;
            first -= (first % perMinutes + perMinutes) % perMinutes; // начало — на границе слота
            var count = (int)((last - first) / perMinutes) + 1;
            var slots = new List<Slot>(count);
            for (var i = 0; i < count; i++)
                slots.Add(new Slot { Start = SpeedHistory.TimeOf(first + (long)i * perMinutes).ToLocalTime() });
            // Buckets outside the slot range are ignored. Inside a slot, down, up and seconds add
            // up, while the peak keeps the largest `PeakDown` seen.
            foreach (var b in data)
            {
                var idx = (int)((b.Minute - first) / perMinutes);
                if (idx >= 0 && idx < count)
                {
                    var slot = slots[idx];
                    slot.Down += b.Down;
                    slot.Up += b.Up;
                    slot.Secs += b.Secs;
                    if (b.PeakDown > slot.Peak) slot.Peak = b.PeakDown;
                }
            }
            // The slot list is replaced as a whole and the chart is redrawn.
            _slots = slots;
            InvalidateVisual();
        }

        /// <summary>Вертикальный градиент по уровням скорости (Мбит/с) на шкале <paramref name="y"/>.</summary>
        private static LinearGradientBrush LevelGradient(Func<double, double> y, byte alpha)
        {
            // The brush uses absolute coordinates from y(200) at the top to y(0.01) at the bottom.
            // Each colour stop sits where its speed maps on that span, clamped to 0..1, and the
            // given alpha is applied to every theme colour.
            var top = y(200);
            var bottom = y(0.01);
            var span = bottom - top;
            double At(double mbit) => Math.Max(0, Math.Min(1, (y(mbit) - top) / span));
            Color Tint(SolidColorBrush brush) => Color.FromArgb(alpha, brush.Color.R, brush.Color.G, brush.Color.B);
            return new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(0, top),
                EndPoint = new Point(0, bottom),
                GradientStops =
                {
                    new GradientStop(Tint(Theme.SpeedBlue), At(100)),
                    new GradientStop(Tint(Theme.SpeedGreen), At(22)),
                    new GradientStop(Tint(Theme.SpeedAmber), At(3.2)),
                    new GradientStop(Tint(Theme.SpeedRed), At(0.3))
                }
            };
        }

        /// <summary>Сглаженная кривая (Catmull-Rom → Безье); для заливки замыкается на <paramref name="baseY"/>.</summary>
        private static StreamGeometry Smooth(List<Point> p, double top, double floor, bool area, double baseY)
        {
            // Expects a non-empty point list. Each segment p1→p2 becomes a Bézier with control
            // points one sixth of the neighbour differences away, and the first and last points
            // stand in for missing neighbours. Control Y values are clamped between `top` and
            // `floor` so the curve cannot bulge past the plot. In area mode the figure starts on
            // `baseY`, rises to the first point with an unstroked line and closes back to `baseY`
            // after the last, giving a fillable shape. A single point produces no curve segment.
            double Clamp(double v) => Math.Max(top, Math.Min(floor, v));
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                if (area)
                {
                    ctx.BeginFigure(new Point(p[0].X, baseY), true, true);
                    ctx.LineTo(p[0], false, false);
                }
                else
                {
                    ctx.BeginFigure(p[0], false, false);
                }
                for (var i = 0; i < p.Count - 1; i++)
                {
                    var p0 = i > 0 ? p[i - 1] : p[i];
                    var p1 = p[i];
                    var p2 = p[i + 1];
                    var p3 = i + 2 < p.Count ? p[i + 2] : p2;
                    var c1 = new Point(p1.X + (p2.X - p0.X) / 6, Clamp(p1.Y + (p2.Y - p0.Y) / 6));
                    var c2 = new Point(p2.X - (p3.X - p1.X) / 6, Clamp(p2.Y - (p3.Y - p1.Y) / 6));
                    ctx.BezierTo(c1, c2, p2, true, true);
                }
                if (area)
                    ctx.LineTo(new Point(p[p.Count - 1].X, baseY), false, false);
            }
            // The geometry is frozen after building, so it can no longer be changed.
            geo.Freeze();
            return geo;
        }
    }

    // ------------------------------------------------------------ разметка ---
    private Ui.TitleBar TitleBarMain;
    /// <summary>
    /// These control fields are created only by `InitializeComponent` below and are null until it
    /// has run.
    /// </summary>
    private Wc.Image ImgCaptionIcon;
    private Wc.TextBlock TxtCaption;
    private Wc.WrapPanel TitleTools;
    private Ui.Button BtnLang;
    private Ui.SymbolIcon IcoLang;
    private Wc.TextBlock LangCode;
    private Ui.Button BtnWebsite;
    private Ui.SymbolIcon IcoWebsite;
    private Ui.Button BtnLog;
    private Ui.SymbolIcon IcoLog;
    private Ui.Button BtnSettings;
    private Ui.SymbolIcon IcoSettings;
    private Ui.Button BtnExitApp;
    private Ui.SymbolIcon IcoExit;
    private Wc.Grid ResultRoot;
    private Wc.ContentControl BodyTools;
    private Wc.WrapPanel TopButtons;
    private Ui.Button BtnDisconnect;
    private Ui.Button BtnVpnMatrix;
    private Ui.Button BtnVpnList;
    private Ui.Button BtnRulesList;
    private Ui.Button BtnDns;
    private Ui.SymbolIcon IcoDns;
    private Wc.Border KillTimerBox;
    private Ui.ToggleSwitch SwitchSafeMode;
    private Wc.TextBlock KillCountdown;
    private Wc.TextBlock KillLabel;
    private Wc.Border KillHelpHit;
    private Ui.Button BtnInstallEngine;
    private Ui.Button BtnUpdate;
    private Wc.StackPanel TilesArea;
    private Wc.ItemsControl TilesPanel;
    private Wc.WrapPanel TabsPanel;
    private Wc.Border StatsStrip;
    private Wc.StackPanel StatsLines;
    private Wc.Border TopBanner;
    private Wc.TextBlock BannerText;
    private Wc.TextBlock StatusFoot;
    private Wc.WrapPanel StatsPing;
    private Wc.Grid StatsBlocksRow;
    private Wc.TextBlock StatsCounters;
    private Wc.TextBlock StatsTicker;
    private Wc.WrapPanel StatsNics;
    private Wc.Grid ConnectingOverlay;
    private Wc.TextBlock ConnectingTitle;
    private Wc.TextBlock ConnectingDetail;
    private Ui.ProgressRing ConnectingRing;
    private Wc.ProgressBar UpdateBar;
    private Ui.Button BtnCancel;

    /// <summary>
    /// Builds the whole window in code. Tool buttons are wired to their click handlers, the
    /// safe-mode switch uses one handler for both check and uncheck, and the stats lines are
    /// stacked in a fixed order. The root grid puts the title bar in an auto-height first row, and
    /// `ResultRoot` and `ConnectingOverlay` in the second. The overlay is added after `ResultRoot`,
    /// so when visible it draws on top of it. It starts collapsed, and `UpdateBar` starts collapsed
    /// inside it.
    /// </summary>
    public void InitializeComponent()
    {
        Ui.Button ToolButton(object? content, RoutedEventHandler onClick)
        {
            var btn = new Ui.Button { Content = content };
            btn.Click += onClick;
            return btn;
        }

        // Заголовок: иконка, подпись и кнопки инструментов.
        IcoLang = new Ui.SymbolIcon { Symbol = (Ui.SymbolRegular)0xF2B7 };
        LangCode = new Wc.TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BtnLang = ToolButton(new Wc.StackPanel { Orientation = Wc.Orientation.Horizontal, Children = { IcoLang, LangCode } }, OnToggleLanguage);
        IcoWebsite = new Ui.SymbolIcon { Symbol = (Ui.SymbolRegular)0xE774 };
        BtnWebsite = ToolButton(IcoWebsite, OnOpenWebsite);
        IcoLog = new Ui.SymbolIcon { Symbol = (Ui.SymbolRegular)0xE8A5 };
        BtnLog = ToolButton(IcoLog, OnOpenLog);
        IcoSettings = new Ui.SymbolIcon { Symbol = (Ui.SymbolRegular)0xE713 };
        BtnSettings = ToolButton(IcoSettings, OnOpenSettings);
        IcoExit = new Ui.SymbolIcon { Symbol = (Ui.SymbolRegular)0xE7E8 };
        BtnExitApp = ToolButton(IcoExit, OnExitApp);
        TitleTools = new Wc.WrapPanel { Children = { BtnLang, BtnWebsite, BtnLog, BtnSettings, BtnExitApp } };
        ImgCaptionIcon = new Wc.Image { VerticalAlignment = VerticalAlignment.Center };
        TxtCaption = new Wc.TextBlock { VerticalAlignment = VerticalAlignment.Center };
        TitleBarMain = new Ui.TitleBar
        {
            Header = new Wc.StackPanel { Orientation = Wc.Orientation.Horizontal, Children = { ImgCaptionIcon, TxtCaption } },
            TrailingContent = TitleTools
        };

        // Верхние кнопки и таймер отключения.
        BtnDisconnect = ToolButton(null, (s, e) => DisconnectAllAsync());
        BtnVpnMatrix = ToolButton(null, OnOpenVpnMatrix);
        BtnVpnList = ToolButton(null, OnOpenVpnList);
        BtnRulesList = ToolButton(null, OnOpenRulesList);
        IcoDns = new Ui.SymbolIcon { Symbol = (Ui.SymbolRegular)0xE968 };
        // The DNS glyph is the button's Icon, so it stays beside the "DNS" label and keeps its colour.
        BtnDns = ToolButton(null, OnOpenDns);
        BtnDns.Icon = IcoDns;
        // Icons-only mode drops the labels; these glyphs are what is left.
        BtnDisconnect.Icon = new Ui.SymbolIcon { Symbol = (Ui.SymbolRegular)0xE8CD };
        BtnVpnMatrix.Icon = new Ui.SymbolIcon { Symbol = (Ui.SymbolRegular)0xE80A };
        BtnVpnList.Icon = new Ui.SymbolIcon { Symbol = (Ui.SymbolRegular)0xE72E };
        BtnRulesList.Icon = new Ui.SymbolIcon { Symbol = (Ui.SymbolRegular)0xE71D };
        SwitchSafeMode = new Ui.ToggleSwitch();
        SwitchSafeMode.Checked += OnSafeModeToggle;
        SwitchSafeMode.Unchecked += OnSafeModeToggle;
        KillCountdown = new Wc.TextBlock { VerticalAlignment = VerticalAlignment.Center };
        KillLabel = new Wc.TextBlock { VerticalAlignment = VerticalAlignment.Center };
        KillHelpHit = new Wc.Border { Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(6, 0, 6, 0), Child = new Wc.TextBlock { Text = "?", VerticalAlignment = VerticalAlignment.Center } };
        KillHelpHit.MouseLeftButtonUp += OnKillTimerHelp;
        KillTimerBox = new Wc.Border
        {
            Child = new Wc.StackPanel { Orientation = Wc.Orientation.Horizontal, Children = { SwitchSafeMode, KillCountdown, KillLabel, KillHelpHit } }
        };
        BtnInstallEngine = ToolButton(null, OnInstallEngineClick);
        BtnUpdate = ToolButton(null, OnUpdateClick);
        BtnUpdate.Visibility = Visibility.Collapsed;
        TopButtons = new Wc.WrapPanel
        {
            Children = { BtnDisconnect, BtnVpnMatrix, BtnVpnList, BtnRulesList, BtnDns, KillTimerBox, BtnInstallEngine, BtnUpdate }
        };

        // Плитки, статистика, баннер и подвал.
        TilesPanel = new Wc.ItemsControl { ItemsPanel = new Wc.ItemsPanelTemplate(new FrameworkElementFactory(typeof(Wc.WrapPanel))) };
        TabsPanel = new Wc.WrapPanel();
        TilesArea = new Wc.StackPanel { Children = { TilesPanel, TabsPanel } };
        StatsLines = new Wc.StackPanel();
        StatsStrip = new Wc.Border { Child = StatsLines };
        StatsStrip.MouseLeftButtonUp += OnStatsClick;
        BannerText = new Wc.TextBlock { TextWrapping = TextWrapping.Wrap };
        TopBanner = new Wc.Border { Child = BannerText, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6) };
        StatusFoot = new Wc.TextBlock();
        StatsPing = new Wc.WrapPanel();
        StatsBlocksRow = new Wc.Grid();
        StatsCounters = new Wc.TextBlock();
        StatsTicker = new Wc.TextBlock();
        StatsNics = new Wc.WrapPanel();
        StatsBlocksRow.ColumnDefinitions.Add(new Wc.ColumnDefinition { Width = GridLength.Auto });
        StatsBlocksRow.ColumnDefinitions.Add(new Wc.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        StatsTicker.TextTrimming = TextTrimming.CharacterEllipsis;
        StatsTicker.Margin = new Thickness(6, 0, 0, 0);
        Wc.Grid.SetColumn(StatsTicker, 1);
        StatsBlocksRow.Children.Add(StatsCounters);
        StatsBlocksRow.Children.Add(StatsTicker);
        foreach (var line in new FrameworkElement[] { TopBanner, StatusFoot, StatsPing, StatsBlocksRow, StatsNics })
            StatsLines.Children.Add(line);
        BodyTools = new Wc.ContentControl();
        ResultRoot = new Wc.Grid
        {
            Children =
            {
                new Wc.StackPanel
                {
                    Children =
                    {
                        BodyTools, TopButtons, TilesArea, StatsStrip
                    }
                }
            }
        };

        // Оверлей подключения (он же — индикатор обновления).
        ConnectingTitle = new Wc.TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        ConnectingDetail = new Wc.TextBlock { HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        ConnectingRing = new Ui.ProgressRing { IsIndeterminate = true };
        UpdateBar = new Wc.ProgressBar { Visibility = Visibility.Collapsed };
        BtnCancel = ToolButton(null, OnCancel);
        ConnectingOverlay = new Wc.Grid
        {
            Visibility = Visibility.Collapsed,
            Children =
            {
                new Wc.StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Children = { ConnectingTitle, ConnectingDetail, ConnectingRing, UpdateBar, BtnCancel }
                }
            }
        };

        var root = new Wc.Grid();
        root.RowDefinitions.Add(new Wc.RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new Wc.RowDefinition());
        Wc.Grid.SetRow(ResultRoot, 1);
        Wc.Grid.SetRow(ConnectingOverlay, 1);
        root.Children.Add(TitleBarMain);
        root.Children.Add(ResultRoot);
        root.Children.Add(ConnectingOverlay);
        Content = root;
    }
}
