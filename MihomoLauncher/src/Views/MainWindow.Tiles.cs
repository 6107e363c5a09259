/*
 * Handles the main window's tile grid: dragging tiles to reorder them with slide animations,
 * saving that order into the config, launching an app from its tile with a spinner, and showing
 * live traffic speed plates. A one-second timer polls the controller's connection byte counters
 * and attributes each connection to a tile through a rule map. The timer smooths the resulting
 * rates into _speedNow, which RenderSpeed draws into the views registered in _speedViews.
 * MakeSpeedPlate starts the timer and marks the map dirty, so the next poll rebuilds it before
 * attributing traffic. SyncTileGrid keeps the panels at a whole number of columns and rebuilds the
 * tiles when the column count changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MihomoLauncher.Models;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views;

public partial class MainWindow {
    /// <summary>Moves the dragged tile to the slot nearest to the pointer and animates the others into place.</summary>
    void MoveHoleToward(Point p) {
        ItemCollection items = TilesPanel.Items;
        int from = items.IndexOf(_dragTile);
        // If the dragged tile is no longer in the panel, there is nothing to move.
        if (from < 0) return;
        // built-in tiles stay pinned at the front
        int firstFree = 0;
        while (firstFree < items.Count && (items[firstFree] as FrameworkElement)?.Tag is AppEntry pinned && pinned.IsBuiltIn) firstFree++;
        // Only AppEntry-tagged tiles at or after the pinned block can be targets; the nearest slot
        // centre wins. Squared distance is enough because it is only compared, e.g. pointer
        // (130,40) against centre (120,40) gives 100.
        int to = from;
        double best = double.MaxValue;
        for (int i = firstFree; i < items.Count; i++) {
            if (items[i] is FrameworkElement tile && tile.Tag is AppEntry) {
                Rect slot = LayoutInformation.GetLayoutSlot(tile);
                double dx = p.X - (slot.X + slot.Width / 2);
                double dy = p.Y - (slot.Y + slot.Height / 2);
                double dist = dx * dx + dy * dy;
                if (dist < best) { best = dist; to = i; }
            }
        }
        if (to == from) return;
        // Records where each tile is drawn now, including any translate still in flight, so a tile
        // caught mid-animation starts from its visible spot rather than its layout slot.
        var oldPos = new Dictionary<FrameworkElement, Point>();
        foreach (var fe in items.OfType<FrameworkElement>()) {
            Rect slot = LayoutInformation.GetLayoutSlot(fe);
            var tt = fe.RenderTransform as TranslateTransform;
            oldPos[fe] = new Point(slot.X + (tt?.X ?? 0), slot.Y + (tt?.Y ?? 0));
        }
        items.RemoveAt(from);
        items.Insert(to, _dragTile);
        // Forces layout at once so the new slots can be read back below.
        _dragPanel.UpdateLayout();
        // Keeps pointer capture on the panel so the drag keeps receiving mouse events after the
        // element was removed and reinserted.
        if (Mouse.Captured != TilesPanel) Mouse.Capture(TilesPanel, CaptureMode.Element);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        foreach (var fe in items.OfType<FrameworkElement>()) {
            // The dragged tile is not animated here; only its neighbours slide.
            if (fe == _dragTile || !oldPos.TryGetValue(fe, out Point was)) continue;
            Rect slot = LayoutInformation.GetLayoutSlot(fe);
            // Each tile is offset back to its old spot and then animated to zero, so it appears to
            // glide. For example, old x 240 and new slot x 120 start at dx 120 and ease to 0 over
            // 180 ms.
            double dx = was.X - slot.X;
            double dy = was.Y - slot.Y;
            // Moves under half a pixel on both axes are not animated.
            if (Math.Abs(dx) < 0.5 && Math.Abs(dy) < 0.5) continue;
            var tt = fe.RenderTransform as TranslateTransform;
            // A frozen or missing transform cannot be animated, so a fresh one is attached.
            if (tt == null || tt.IsFrozen) {
                tt = new TranslateTransform();
                fe.RenderTransform = tt;
            }
            TimeSpan dur = TimeSpan.FromMilliseconds(180);
            tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(dx, 0, dur) { EasingFunction = ease });
            tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(dy, 0, dur) { EasingFunction = ease });
        }
    }

    /// <summary>Writes the on-screen order of user tiles back into the config slots they occupy.</summary>
    void SaveTileOrder() {
        try {
            // User tiles in on-screen order; built-in tiles and untagged elements such as the
            // empty hint are left out.
            List<AppEntry> order = TilesPanel.Items.OfType<FrameworkElement>()
                .Select(t => t.Tag as AppEntry)
                .Where(a => a != null && !a.IsBuiltIn)
                .ToList();
            var set = new HashSet<AppEntry>(order);
            // Config indices currently holding those entries, ascending. Tiles are written back
            // only into these slots, so other entries keep their places. E.g. Apps [B,u1,X,u2]
            // with screen order [u2,u1] gives slots [1,3], and the result is [B,u2,X,u1].
            List<int> slots = Enumerable.Range(0, _config.Apps.Count).Where(i => set.Contains(_config.Apps[i])).ToList();
            // A mismatch, such as a screen entry missing from the config, abandons the save
            // instead of writing a partial order.
            if (slots.Count != order.Count) return;
            bool changed = false;
            for (int k = 0; k < slots.Count; k++) {
                if (!ReferenceEquals(_config.Apps[slots[k]], order[k])) {
                    _config.Apps[slots[k]] = order[k];
                    changed = true;
                }
            }
            // Saving, logging and ApplyRuleOrder happen only when some slot actually changed.
            if (!changed) return;
            AppConfigStore.Save(_config);
            Log.Info("Плитки: новый порядок — " + string.Join(", ", order.Select(a => a.Name)));
            ApplyRuleOrder();
        } catch (Exception ex) {
            Log.Error("tile-order-save", ex);
        }
    }

    /// <summary>
    /// Renders the element into a frozen bitmap at the device DPI. Sizes are floored at 1 DIP so
    /// the bitmap never has zero size; e.g. 100×80 at 150% becomes 150×120 pixels.
    /// </summary>
    static ImageSource Snapshot(FrameworkElement fe) {
        double w = Math.Max(1, fe.ActualWidth);
        double h = Math.Max(1, fe.ActualHeight);
        DpiScale dpi = VisualTreeHelper.GetDpi(fe);
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen()) {
            dc.DrawRectangle(new VisualBrush(fe), null, new Rect(0, 0, w, h));
        }
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(w * dpi.DpiScaleX), (int)Math.Ceiling(h * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    async Task LaunchFromTileAsync(AppEntry entry) {
        // A second click while the same entry is still launching is ignored.
        if (entry == null || _launchingIds.Contains(entry.Id)) return;
        RepairProgramPaths("запуск", true);
        List<string> images = AppLauncher.LaunchImageNames(entry);
        // Windowed processes of the target images are captured before launch, so the wait can
        // recognise a genuinely new one.
        HashSet<int> before = WindowedPids(images);
        var (started, error) = AppLauncher.Launch(entry);
        if (!started) {
            // On failure the id is never added, so no spinner appears.
            await ShowDialog(Loc.T("Main_OpenFailTitle"), Loc.T("Main_OpenFailBody", entry.Name, error)).ConfigureAwait(true);
            return;
        }
        // Marking the id as launching before RebuildTiles lets the rebuilt tile show the spinner.
        _launchingIds.Add(entry.Id);
        StatusFoot.Text = Loc.T("Main_FootLaunching", entry.Name);
        RebuildTiles();
        try {
            await WaitForLaunchedAsync(images, before).ConfigureAwait(true);
        } catch (Exception ex) {
            Log.Error("tile-launch-wait", ex);
        } finally {
            // Runs even if waiting throws, so the spinner cannot stick.
            _launchingIds.Remove(entry.Id);
            // The footer is cleared only if it still shows this launch's text, so a newer message
            // is not wiped.
            if (StatusFoot.Text == Loc.T("Main_FootLaunching", entry.Name)) StatusFoot.Text = "";
            RebuildTiles();
        }
    }

    /// <summary>Keeps the spinner until another app takes the foreground or a new window of the launched image appears.</summary>
    async Task WaitForLaunchedAsync(List<string> names, HashSet<int> before) {
        DateTime started = DateTime.UtcNow;
        int ownPid = Process.GetCurrentProcess().Id;
        // Polls every 250 ms for at most LaunchSpinMax; checks are skipped until LaunchSpinMin has
        // passed. Reaching the limit simply ends the wait.
        while (DateTime.UtcNow - started < LaunchSpinMax) {
            await Task.Delay(250).ConfigureAwait(true);
            if (DateTime.UtcNow - started < LaunchSpinMin) continue;
            int fg = ForegroundPid();
            // Zero means no foreground window or a failed lookup, and is not treated as another
            // app.
            if (fg != 0 && fg != ownPid) return;
            if (WindowedPids(names).Any(pid => !before.Contains(pid))) return;
        }
    }

    static HashSet<int> WindowedPids(List<string> names) {
        var pids = new HashSet<int>();
        // A null list yields an empty set. Lookup failures skip that name, and every process
        // object is disposed.
        foreach (string name in names ?? new List<string>()) {
            Process[] procs;
            try { procs = Process.GetProcessesByName(name); } catch { continue; }
            foreach (Process proc in procs) {
                try {
                    // Only processes that own a main window count.
                    if (proc.MainWindowHandle != IntPtr.Zero) pids.Add(proc.Id);
                } catch {
                } finally {
                    proc.Dispose();
                }
            }
        }
        return pids;
    }

    static int ForegroundPid() {
        try {
            // Asks Win32 for the foreground window and maps it to its process id; 0 stands for
            // none or failure.
            nint hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return 0;
            GetWindowThreadProcessId(hwnd, out uint pid);
            return (int)pid;
        } catch {
            return 0;
        }
    }

    bool ShowTileSpeed => true;

    /// <summary>
    /// Height reserved for the speed strip when speeds are shown.
    /// </summary>
    double SpeedStrip => ShowTileSpeed ? 37 : 0;

    FrameworkElement MakeSpeedPlate(AppEntry entry) {
        EnsureSpeedTimer();
        // A new plate may belong to a new or changed entry, so the rule map is rebuilt on the next
        // poll.
        _speedMapDirty = true;
        var view = new SpeedView {
            Text = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false },
            Fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 }
        };
        // Registers the view under the entry id, replacing any earlier view for that id.
        _speedViews[entry.Id] = view;
        var track = new Border {
            Width = LevelBarWidth, Height = 4, CornerRadius = new CornerRadius(2),
            Background = Theme.SpeedTrack, Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center, Child = view.Fill
        };
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(view.Text);
        stack.Children.Add(track);
        // Shows the last known rate at once instead of waiting for the next tick.
        RenderSpeed(entry.Id, view);
        var plate = new Border {
            Height = SpeedPlateHeight, Margin = new Thickness(5, 0, 5, 5), VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(7), Background = Theme.PlateNeutralBg, BorderBrush = Theme.PlateNeutralBorder,
            BorderThickness = new Thickness(1), Cursor = Cursors.Hand, ToolTip = Loc.T("Main_TipTileSpeed"), Child = stack
        };
        plate.MouseEnter += (s, e) => {
            plate.Background = Theme.ChipBgHover;
            plate.BorderBrush = Theme.TileBorderHover;
        };
        plate.MouseLeave += (s, e) => {
            plate.Background = Theme.PlateNeutralBg;
            plate.BorderBrush = Theme.PlateNeutralBorder;
        };
        plate.MouseLeftButtonUp += (s, e) => {
            // Marked handled so the click opens the speed history and does not also bubble to the
            // tile beneath.
            e.Handled = true;
            ShowSpeedHistoryAsync(entry);
        };
        return plate;
    }

    void EnsureSpeedTimer() {
        // Only one timer is ever created; later calls return here.
        if (_speedTimer != null) return;
        try {
            // Speed history is saved when the application exits.
            Application.Current.Exit += (s, e) => SpeedHistory.Save();
        } catch { }
        _speedTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        _speedTimer.Tick += async (s, e) => {
            // Ticks keep firing while a poll awaits the network, so this flag prevents overlapping
            // polls.
            if (_speedBusy) return;
            if (!ShowTileSpeed || _mihomo == null) {
                // Dropping the baseline makes the first poll after a gap record counters only,
                // instead of reporting one huge delta.
                _connPrev = null;
                return;
            }
            _speedBusy = true;
            try {
                await PollSpeedAsync().ConfigureAwait(true);
            } catch (Exception ex) {
                Log.Error("tile-speed", ex);
            } finally {
                _speedBusy = false;
            }
        };
        _speedTimer.Start();
    }

    bool SpeedOnScreen => IsVisible && WindowState != WindowState.Minimized;

    /// <summary>Turns connection byte counters into per-tile download/upload rates.</summary>
    async Task PollSpeedAsync() {
        List<MihomoController.ConnStat> conns = await _mihomo.GetConnectionStatsAsync(default).ConfigureAwait(true);
        DateTime now = DateTime.UtcNow;
        // Null stats clear the baseline and all current rates, so the plates fall back to dashes.
        if (conns == null) {
            _connPrev = null;
            WhoSweep(now);
            if (_speedNow.Count > 0) {
                _speedNow.Clear();
                if (SpeedOnScreen) RenderAllSpeeds();
            }
            return;
        }
        if (_speedMapDirty) BuildSpeedMap();
        // A delta is used only when the baseline is between 0.3 and 10 seconds old; otherwise this
        // poll only stores a new baseline.
        double secs = _connPrev == null ? 0 : (now - _connPrevAt).TotalSeconds;
        bool haveDelta = _connPrev != null && secs > 0.3 && secs < 10;
        var current = new Dictionary<string, long[]>(conns.Count, StringComparer.Ordinal);
        var perTile = new Dictionary<string, long[]>(StringComparer.Ordinal);
        foreach (var conn in conns) {
            current[conn.Id] = new[] { conn.Up, conn.Down };
            if (!haveDelta) continue;
            // A connection absent from the baseline counts its whole total as new traffic; the out
            // variable is then null, which the next line relies on.
            long up = _connPrev.TryGetValue(conn.Id, out long[] prev) ? conn.Up - prev[0] : conn.Up;
            long down = prev != null ? conn.Down - prev[1] : conn.Down;
            string tile = TileOfConnection(conn);
            if (tile == null) continue;
            // Per-connection rates are clamped at zero, since a counter that went backwards would
            // otherwise give a negative speed.
            WhoKeep(tile, conn, Math.Max(0L, down) / secs, Math.Max(0L, up) / secs, now);
            if (up > 0 || down > 0) {
                if (conn.Process.Length > 0) _whoLast[tile] = new WhoSeen { At = now, Process = conn.Process };
                // Bytes are summed per tile; e.g. 2,500,000 downloaded bytes over 1.0 s becomes
                // 2.5e6 B/s below.
                if (!perTile.TryGetValue(tile, out long[] sum)) perTile[tile] = sum = new long[2];
                sum[0] += Math.Max(0L, down);
                sum[1] += Math.Max(0L, up);
            }
        }
        _connPrev = current;
        _connPrevAt = now;
        if (!haveDelta) return;
        WhoSweep(now);
        // Every app gets a history sample each delta, zero when it had no traffic, so gaps are
        // recorded as idle.
        foreach (AppEntry app in (_config?.Apps ?? new List<AppEntry>()).Where(a => a != null)) {
            perTile.TryGetValue(app.Id, out long[] sum);
            double down = sum == null ? 0 : sum[0] / secs;
            double up = sum == null ? 0 : sum[1] / secs;
            SpeedHistory.Add(app.Id, now, down, up, secs);
            if (_speedNow.TryGetValue(app.Id, out double[] last)) {
                // Exponential smoothing, 35% previous and 65% new: a previous 1000 and a new 2000
                // give 1650. History keeps the raw value.
                down = last[0] * 0.35 + down * 0.65;
                up = last[1] * 0.35 + up * 0.65;
            }
            _speedNow[app.Id] = new[] { down, up };
        }
        if (SpeedOnScreen) RenderAllSpeeds();
    }

    /// <summary>Maps each tile's generated rules to the tile, so a connection's matched rule points back to it.</summary>
    void BuildSpeedMap() {
        // The first app to produce a rule key owns it. The first app with a MATCH rule becomes the
        // fallback tile. An app whose rules fail to build is skipped.
        _speedMapDirty = false;
        var site = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var other = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string matchTile = null;
        foreach (AppEntry app in (_config?.Apps ?? new List<AppEntry>()).Where(a => a != null)) {
            var rules = new List<RuleDef>();
            try {
                MihomoConfigBuilder.AddAppRules(rules, app, app.Id);
            } catch {
                continue;
            }
            foreach (RuleDef rule in rules) {
                if (string.Equals(rule.Type, "MATCH", StringComparison.OrdinalIgnoreCase)) {
                    if (matchTile == null) matchTile = app.Id;
                } else {
                    string key = RuleKey(rule.Type, rule.Value);
                    var map = rule.Site ? site : other;
                    if (!map.ContainsKey(key)) map[key] = app.Id;
                }
            }
        }
        _speedSiteRules = site;
        _speedOtherRules = other;
        _speedMatchTile = matchTile;
    }

    static string RuleKey(string type, string value) {
        // Normalises type and value so controller rule names and generated rules compare equal:
        // "DOMAIN-SUFFIX", " Example.COM " becomes "DOMAINSUFFIX|example.com", and IPCIDR6 folds
        // into IPCIDR.
        string t = (type ?? "").Replace("-", "").ToUpperInvariant();
        if (t == "IPCIDR6") t = "IPCIDR";
        return t + "|" + (value ?? "").Trim().ToLowerInvariant();
    }

    string TileOfConnection(MihomoController.ConnStat c) {
        // Until the map is built no connection is attributed.
        if (_speedSiteRules == null) return null;
        string tile;
        bool isMatch = c.Rule.Equals("Match", StringComparison.OrdinalIgnoreCase);
        // Lookup order: exact rule and payload, host suffix in site rules, process name, host
        // suffix in other rules, and finally the MATCH tile, but only for connections that hit
        // MATCH.
        if (c.Rule.Length > 0 && !isMatch) {
            string key = RuleKey(c.Rule, c.Payload);
            if (_speedSiteRules.TryGetValue(key, out tile) || _speedOtherRules.TryGetValue(key, out tile)) return tile;
        }
        tile = HostTile(c, _speedSiteRules);
        if (tile != null) return tile;
        if (c.Process.Length > 0 && _speedOtherRules.TryGetValue(RuleKey("PROCESS-NAME", c.Process), out tile)) return tile;
        tile = HostTile(c, _speedOtherRules);
        if (tile != null) return tile;
        return isMatch ? _speedMatchTile : null;
    }

    static string HostTile(MihomoController.ConnStat c, Dictionary<string, string> map) {
        // Tries the sniffed host before the reported host, walking from the full name to shorter
        // suffixes: a.b.example.com, b.example.com, example.com, com.
        foreach (string host in new[] { c.SniffHost, c.Host }) {
            for (string d = host; !string.IsNullOrEmpty(d);) {
                if (map.TryGetValue(RuleKey("DOMAIN-SUFFIX", d), out string tile)) return tile;
                int dot = d.IndexOf('.');
                d = dot < 0 ? null : d.Substring(dot + 1);
            }
        }
        return null;
    }

    void RenderAllSpeeds() {
        foreach (var kv in _speedViews) RenderSpeed(kv.Key, kv.Value);
    }

    void RenderSpeed(string id, SpeedView v) {
        // With no known rate the plate shows a dash instead of zero.
        bool has = _speedNow.TryGetValue(id, out double[] now);
        double down = has ? now[0] : 0;
        double up = has ? now[1] : 0;
        double mbit = down * 8 / 1e6;
        v.Text.Inlines.Clear();
        v.Text.Inlines.Add(new Run("↓ " + (has ? Mbit(down) : "—")) {
            FontSize = 10.5,
            Foreground = mbit >= 0.005 ? Theme.TextPrimary : Theme.TextSecondary
        });
        v.Text.Inlines.Add(new Run(" " + Loc.T("Main_SpeedMbit")) { FontSize = 9, Foreground = Theme.TextMuted });
        string upText = "  ↑ " + (has ? Mbit(up) : "—");
        // the upload figure is shown only when it still fits on the plate
        if (TextWidth("↓ " + (has ? Mbit(down) : "—"), 10.5, FontWeights.Normal)
            + TextWidth(" " + Loc.T("Main_SpeedMbit") + upText, 9, FontWeights.Normal) <= 94) {
            v.Text.Inlines.Add(new Run(upText) { FontSize = 9, Foreground = Theme.TextMuted });
        }
        // Logarithmic bar: log10(1+10·Mbit)/log10(2001), so 200 Mbit fills it and 1 Mbit gives
        // about 0.32; below 0.005 Mbit it stays empty.
        double level = mbit < 0.005 ? 0 : Math.Min(1, Math.Log10(1 + mbit * 10) / Math.Log10(2001));
        v.Fill.Width = Math.Round(level * LevelBarWidth, 1);
        v.Fill.Background = SpeedBrush(mbit);
    }

    internal static string Mbit(double bytesPerSec) {
        // Bytes per second to megabits; 1,250,000 B/s is 10 Mbit and prints "10.0", while 0.5 Mbit
        // prints "0.50".
        double mbit = Math.Max(0, bytesPerSec) * 8 / 1e6;
        if (mbit < 0.005) return "0";
        if (mbit < 10) return mbit.ToString("0.00", CultureInfo.CurrentCulture);
        if (mbit < 100) return mbit.ToString("0.0", CultureInfo.CurrentCulture);
        return mbit.ToString("0", CultureInfo.CurrentCulture);
    }

    internal static Brush SpeedBrush(double mbit) {
        // Colour bands by megabits: idle uses the track colour, then red below 1, amber below 10,
        // green below 50, and blue from 50 up.
        if (mbit < 0.005) return Theme.SpeedTrack;
        if (mbit < 1) return Theme.SpeedRed;
        if (mbit < 10) return Theme.SpeedAmber;
        if (mbit < 50) return Theme.SpeedGreen;
        return Theme.SpeedBlue;
    }

    /// <summary>Snaps the tile and tab panels to a whole number of tile columns.</summary>
    void SyncTileGrid() {
        double avail = ResultRoot.ActualWidth - TilesArea.Margin.Left - TilesArea.Margin.Right;
        if (double.IsNaN(avail) || avail <= 0) return;
        // The 0.5 tolerance absorbs rounding, so a width a hair short of a full column still
        // counts it; there is always at least one column.
        int cols = Math.Max(1, (int)Math.Floor((avail + 0.5) / TileOuter));
        double grid = cols * TileOuter;
        // Widths are written only when unset or off by more than half a pixel, to avoid needless
        // layout passes.
        if (Math.Abs(TilesPanel.Width - grid) > 0.5 || double.IsNaN(TilesPanel.Width)) TilesPanel.Width = grid;
        if (Math.Abs(TabsPanel.Width - grid) > 0.5 || double.IsNaN(TabsPanel.Width)) TabsPanel.Width = grid;
        foreach (var fe in TilesPanel.Items.OfType<FrameworkElement>()) {
            // The empty-tab hint is found by its name and missing Tag, and resized with the grid.
            if (fe.Tag == null && fe.Name == "EmptyTab") fe.Width = EmptyHintWidth(grid);
        }
        // Rebuilding is skipped while a tab is being renamed. _tileCols then stays stale, so a
        // later call retries.
        if (cols != _tileCols && _tabRenaming == null) {
            _tileCols = cols;
            RebuildTiles();
        }
    }

    /// <summary>
    /// On grids of at least 238 the hint leaves one tile column free; the 7 covers its 3.5 margins
    /// on both sides.
    /// </summary>
    static double EmptyHintWidth(double grid) => grid >= 238 ? grid - TileOuter - 7 : grid - 7;

    FrameworkElement EmptyTabHint() {
        var hint = new Grid { Name = "EmptyTab", Height = TileHeight, Margin = new Thickness(3.5) };
        hint.Children.Add(new TextBlock {
            Text = Loc.T("Main_TabEmpty"),
            FontSize = 12.5,
            Foreground = Theme.TextMuted,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 20, 0),
            MaxWidth = 320
        });
        // The width is set only if the panel width is already fixed; otherwise SyncTileGrid sizes
        // the hint later.
        if (!double.IsNaN(TilesPanel.Width)) hint.Width = EmptyHintWidth(TilesPanel.Width);
        return hint;
    }
}
