using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using WFA = System.Windows.Forms;
using WPoint = System.Windows.Point;
using WRect = System.Windows.Rect;
using WSize = System.Windows.Size;
using WThickness = System.Windows.Thickness;

namespace MihomoLauncher.Views;

public partial class MainWindow
{
    /// <summary>Показать exe в Проводнике. Если пути нет, файл исчез или Проводник
    /// не запустился — сообщение.</summary>
    private async void ShowInExplorer(Window win, WhoProg p)
    {
        // A missing path or a vanished file goes straight to the message. An Explorer failure is
        // logged and also falls through to it.
        if (!string.IsNullOrEmpty(p.Path) && File.Exists(p.Path))
        {
            try { Process.Start("explorer.exe", "/select,\"" + p.Path + "\""); return; }
            catch (Exception ex) { Log.Error("who-explorer", ex); }
        }
        await OverlayDialog.MessageAsync(win, Loc.T("Main_WhoNoPathTitle"),
            string.IsNullOrEmpty(p.Path) ? Loc.T("Main_WhoNoPath", p.Name)
                                         : Loc.T("Main_WhoPathGone", p.Path), "OK");
    }

    // ── Кто ходит: процесс / адрес назначения / страны ─────────────────────────
    // Процесс — по полному пути exe; без пути — по имени процесса, иначе «?».

    private static string ProgKey(MihomoController.ConnStat c)
        => c.ProcessPath.Length > 0 ? c.ProcessPath : (c.Process.Length > 0 ? c.Process : "?");

    /// <summary>Куда пошло: домен (или снифф), иначе IP.</summary>
    private static string AddrKey(MihomoController.ConnStat c)
        => (c.Host.Length > 0 ? c.Host : c.SniffHost) is { Length: > 0 } h ? h : c.DestIp;

    private static bool IsPrivate(string ip)
    {
        // Text that is not an IP address, including an empty host, counts as not private.
        if (!IPAddress.TryParse(ip, out var a)) return false;
        if (IPAddress.IsLoopback(a)) return true;
        var b = a.GetAddressBytes();
        // Four bytes means IPv4. For IPv6, the first byte masked with 0xFE equal to 0xFC covers
        // both the fc and fd prefixes.
        if (b.Length == 4)
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 198 && (b[1] == 18 || b[1] == 19)) // 198.18/15 — proxy-fake-ip (TUN)
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127); // 100.64/10 — CGNAT/tailnet
        // Локальное: link-local, site-local, unique-local (fc00::/7)
        return a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || (b[0] & 0xFE) == 0xFC;
    }

    private static string WhenText(DateTime utc)
    {
        var l = utc.ToLocalTime();
        // Today's times show only hours and minutes, other days add day and month. Both sides are
        // compared in local time.
        return l.Date == DateTime.Now.Date ? l.ToString("HH:mm") : l.ToString("dd.MM HH:mm");
    }

    /// <summary>Бейдж страны — прямоугольный шильдик с двухбуквенным кодом ISO
    /// (текстом, а не эмодзи-флагом, которого нет в системных шрифтах Windows).</summary>
    private static Border CountryBadge(string? iso)
        => new()
        {
            Width = BadgeWidth,
            Height = 17,
            Background = Theme.ChipBg,
            BorderBrush = Theme.CardBorder,
            BorderThickness = new WThickness(1),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = iso ?? "",
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Theme.TextPrimary,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

    /// <summary>Панель списка: рамка со скруглением и заданным отступом.</summary>
    private static Border Pane(UIElement child, WThickness padding)
        => new()
        {
            Background = Theme.BadgeNeutralBg,
            BorderBrush = Theme.BadgeNeutralBorder,
            BorderThickness = new WThickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = padding,
            Child = child,
        };

    private static TextBlock PaneTitle() => new()
    {
        // Заголовок панели: полужирный, регистр — обычный без CAPS.
        FontSize = 12.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = Theme.TextPrimary,
        Margin = new WThickness(6, 2, 6, 6),
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>Обычная текстовая ячейка строки (процесс/адрес).</summary>
    private static TextBlock Cell(double size, Brush fg, FontWeight? weight = null) => new()
    {
        FontSize = size,
        Foreground = fg,
        FontWeight = weight ?? FontWeights.Normal,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Цифровая ячейка: табличные цифры и выравнивание вправо, иначе числа
    /// прыгают при обновлении.</summary>
    private static TextBlock Num()
    {
        var t = new TextBlock
        {
            FontSize = 12.5,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.TextPrimary,
        };
        Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular);
        return t;
    }

    /// <summary>Скорость в ячейке в Мбит/с; почти нулевая — приглушена.</summary>
    /// <param name="bytesPerSec">байт/с; null — ячейка пустая</param>
    private static void SetSpeed(TextBlock t, double? bytesPerSec)
    {
        if (bytesPerSec == null) { t.Text = ""; return; }
        t.Text = Mbit(bytesPerSec.Value);
        var mbps = bytesPerSec.Value * 8 / 1e6;
        // 0.005 Mbit/s is 625 bytes/s. Anything slower is dimmed.
        t.Opacity = mbps < 0.005 ? 0.45 : 1; // ≈0 — приглушить
    }

    private static ScrollViewer ScrollBox(UIElement rows, bool fixedHeight)
    {
        var sv = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = rows,
        };
        // Only the embedded pane gets a fixed height. Otherwise the scroller takes its height from
        // the host.
        if (fixedHeight) sv.Height = 288;
        return sv;
    }

    /// <summary>Под прокруткой — заранее 80 полосок-подложек под строки: пустой хвост
    /// списка уже полосатый. Страйп привязан к позиции, не к строке.</summary>
    private static Grid StripedUnder(ScrollViewer sv, out Action<int> setShown)
    {
        var fill = new StackPanel { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Top };
        for (var i = 0; i < 80; i++)
            fill.Children.Add(new Border { Height = WhoRowH, CornerRadius = new CornerRadius(5) });
        // The 80 underlay rows are taller than the viewport. Clipping keeps them inside, and
        // adding them before sv puts them beneath the list.
        var g = new Grid { ClipToBounds = true };
        g.Children.Add(fill);
        g.Children.Add(sv);
        var shown = -1;
        sv.ScrollChanged += (_, e) => WhoStripes(fill, sv, e.ExtentHeight, shown);
        // shown is shared with the ScrollChanged handler above, so scrolling repaints with the
        // latest count. It starts at -1, so the first call always paints. Repeating the same count
        // does nothing.
        setShown = n => { if (shown == n) return; shown = n; WhoStripes(fill, sv, sv.ExtentHeight, n); };
        return g;
    }

    /// <summary>Полоски под списком: каждая вторая подложка подсвечена, и подложка сдвигается
    /// вместе с прокруткой, чтобы полоски шли под строками. Пустой список — без полосок.</summary>
    private static void WhoStripes(StackPanel fill, ScrollViewer sv, double extentHeight, int shown)
    {
        fill.Visibility = shown > 0 ? Visibility.Visible : Visibility.Collapsed;
        fill.Margin = new Thickness(0, -(sv.VerticalOffset % (2 * WhoRowH)), 0, 0);
        for (var i = 0; i < fill.Children.Count; i++)
            ((Border)fill.Children[i]).Background = i % 2 == 1 ? WhoStripe : Brushes.Transparent;
    }

    /// <summary>Последняя колонка заголовка = Gutter плюс ширина вертикальной полосы
    /// прокрутки списка, чтобы колонки заголовка совпадали со строками.</summary>
    private static void SyncGutter(ScrollViewer? sv, Grid? header)
    {
        if (sv == null || header == null || header.ColumnDefinitions.Count == 0) return;
        // The vertical scrollbar width is ActualWidth minus ViewportWidth. Before layout
        // ViewportWidth is 0, so no extra width is added.
        var need = sv.ViewportWidth > 0 ? Math.Max(0, sv.ActualWidth - sv.ViewportWidth) : 0;
        header.ColumnDefinitions[header.ColumnDefinitions.Count - 1].Width = new GridLength(Gutter + need);
    }

    /// <summary>Ширины колонок «Кто ходит» в пределах avail: если желаемые влезают —
    /// как есть; иначе остаток делится поровну, начиная с самых узких, но не ниже минимума.</summary>
    private static double[] WhoFit(double[] want, double[] least, double avail)
    {
        var n = want.Length;
        var res = new double[n];
        // When everything fits, the result is a copy, so callers may change it without touching
        // want.
        if (want.Sum() <= avail) { Array.Copy(want, res, n); return res; }
        var rem = Math.Max(0, avail);
        var left = n;
        // Narrowest wanted columns go first. Each takes its want, capped at an equal share of what
        // is left, but never below its least. Example: want 50/100/200, least 30 each, avail 240.
        // The 50 column keeps 50 (share 80), the 100 column gets 95 (share 95), and the 200 column
        // gets 95.
        foreach (var i in Enumerable.Range(0, n).OrderBy(k => want[k]))
        {
            var ideal = rem / left;
            res[i] = Math.Max(least[i], Math.Min(want[i], ideal));
            // rem never goes below zero. If the minima exceed avail, later columns still get their
            // least, and the total can pass avail.
            rem = Math.Max(0, rem - res[i]);
            left--;
        }
        return res;
    }

    /// <summary>Ширина текста в пикселях заданным шрифтом (для подгонки колонок);
    /// при ошибке — 0.</summary>
    private double WhoTextWidth(string? s, double size, FontWeight weight, FontFamily? family)
    {
        // Null or empty text measures as zero without creating a FormattedText.
        if (string.IsNullOrEmpty(s)) return 0;
        try
        {
            // With no family given, the window's own font is used. PixelsPerDip makes the width
            // match the current DPI.
            var tf = new Typeface(family ?? FontFamily, FontStyles.Normal, weight, FontStretches.Normal);
            var ft = new FormattedText(s, System.Globalization.CultureInfo.CurrentUICulture,
                                       FlowDirection.LeftToRight, tf, size, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            return ft.WidthIncludingTrailingWhitespace;
        }
        catch { return 0; }
    }

    /// <summary>Отдельное окно «Кто ходит» для записи: та же панель, с крупным поиском
    /// и заранее выбранным элементом.</summary>
    private void OpenSpeedWhoWindow(AppEntry entry, string selected)
    {
        var host = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        var win = new SpeedWindow(Loc.T("Main_WhoWinTitle", entry.IsAllTraffic ? AllTrafficName() : entry.Name), host, true)
        {
            Owner = this,
        };
        host.Content = BuildSpeedWho(entry, win, true, selected, out var stop);
        // stop runs when the window closes, so the panel's updates end with it.
        win.Closed += (_, _) => stop();
        win.Show();
    }

    private static Grid Columns(GridLength[] cols)
    {
        var g = new Grid();
        foreach (var w in cols) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        return g;
    }

    private static Border HeaderRow(GridLength[] cols, int rightFrom, params string[] titles)
    {
        var g = Columns(cols);
        // Titles beyond the column count are ignored. Columns from rightFrom on are right-aligned
        // like their numbers.
        for (var i = 0; i < titles.Length && i < cols.Length; i++)
        {
            var t = new TextBlock
            {
                Text = titles[i],
                FontSize = 11.5,
                Foreground = Theme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = i < rightFrom ? TextAlignment.Left : TextAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis, // узкие колонки — «…», не сжатие шрифтом
                Margin = new WThickness(0, 0, 8, 0),
            };
            Grid.SetColumn(t, i);
            g.Children.Add(t);
        }
        return new Border
        {
            Height = 26,
            Background = WhoHeadBg,
            CornerRadius = new CornerRadius(5),
            Padding = new WThickness(8, 0, 0, 0),
            Child = g,
        };
    }

    private static Border Row(GridLength[] cols, int index, params UIElement[] cells)
    {
        var g = Columns(cols);
        for (var i = 0; i < cells.Length && i < cols.Length; i++)
        {
            if (cells[i] is FrameworkElement fe) fe.Margin = new WThickness(0, 0, 8, 0);
            Grid.SetColumn(cells[i], i);
            g.Children.Add(cells[i]);
        }
        return new Border
        {
            Height = WhoRowH,
            Background = index % 2 == 1 ? WhoStripe : Brushes.Transparent,
            CornerRadius = new CornerRadius(5),
            Padding = new WThickness(8, 0, 0, 0),
            Child = g,
        };
    }

    // ── Статистика: счётчики блокировок движка + пинг прокси ─────────────────

    private void InitStats()
    {
        _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(StatsTickSeconds) };
        _statsTimer.Tick += (_, _) => StatsTick();
        _statsTimer.Start();
        // Текст StatusFoot и видимость TopBanner меняются не только отсюда —
        // полоску и высоту окна пересчитываем сразу.
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(TextBlock.TextProperty, typeof(TextBlock))
            ?.AddValueChanged(StatusFoot, (_, _) => RenderStats());
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(UIElement.VisibilityProperty, typeof(UIElement))
            ?.AddValueChanged(TopBanner, (_, _) => RenderStats());
    }

    private void StatsTick()
    {
        // Ticks while hidden or minimized don't count, so the 30 s cadence pauses with the window.
        if (_hidden || WindowState == WindowState.Minimized) return;
        _statsTick++;
        MaybeRefreshNicIps();
        // With a 5 s timer, every sixth counted tick, about 30 s, pings even if the set is
        // unchanged.
        if (_statsTick % StatsPingEveryTicks == 0) MeasureStatsPing(true); // раз в 30 с — принудительно
        else MeasureStatsPing(false);
        RenderStats();
    }

    private List<string> StatsProxies() =>
        _state == UiState.Done
            ? _assignment.Values.Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.Ordinal)
                .OrderBy(p => p, StringComparer.Ordinal).ToList()
            : new List<string>();

    private async void MeasureStatsPing(bool force)
    {
        // _statsMeasuring stops a new round from starting while the previous async round is still
        // awaiting.
        if (_statsMeasuring || _mihomo == null) return;
        var proxies = StatsProxies();
        // StatsProxies is distinct and ordinally sorted, so the same set always gives the same
        // key. An unforced tick pings only when the set changed.
        var key = string.Join("\n", proxies);
        if (!force && key == _statsPingSet) return;
        _statsPingSet = key;
        // Delays of proxies that left the set are dropped even when the new set is empty.
        foreach (var gone in _proxyDelay.Keys.Where(k => !proxies.Contains(k)).ToList()) _proxyDelay.Remove(gone);
        // The key is already saved, so an empty set isn't retried until it changes or a forced
        // tick comes.
        if (proxies.Count == 0) return;
        _statsMeasuring = true;
        // If any measurement throws, WhenAll throws. No result from this round is stored, and the
        // earlier delays stay.
        try
        {
            var tasks = proxies.Select(p => _mihomo!.MeasureDelayAsync(p)).ToList();
            await Task.WhenAll(tasks);
            // The assignment can change while the pings run. Only proxies still in the set get
            // their result, so removed ones don't come back.
            var still = StatsProxies();
            for (var i = 0; i < proxies.Count; i++)
                if (still.Contains(proxies[i])) _proxyDelay[proxies[i]] = tasks[i].Result;
        }
        catch { }
        finally { _statsMeasuring = false; }
        RenderStats();
    }

    /// <summary>Перестройка полоски без повторного входа: смена Visibility внутри
    /// StatsLines снова вызывает RenderStats через подписки — второй вход пропускается.</summary>
    private void RenderStats()
    {
        // StatsStrip is null until the window content loads. _statsRendering drops re-entrant
        // calls from the Visibility and Text subscriptions.
        if (StatsStrip == null || _statsRendering) return;
        _statsRendering = true;
        try { RenderStatsCore(); }
        finally { _statsRendering = false; }
    }

    private void RenderStatsCore()
    {
        var store = EngineLogStore.Instance;
        var proxies = StatsProxies();
        var blocks = store.KillSwitchHits + store.DnsHits;
        // The signature is taken before and after the visibility changes. The window height is
        // recalculated only when something visible actually changed.
        var sig = LayoutSig();
        var hasBanner = TopBanner.Visibility == Visibility.Visible && !string.IsNullOrEmpty(BannerText.Text);
        var hasFoot = !string.IsNullOrWhiteSpace(StatusFoot.Text);
        var hasText = _engineReady && (proxies.Count > 0 || blocks > 0);
        var hasPing = hasText && proxies.Count > 0;
        BannerText.Visibility = hasBanner ? Visibility.Visible : Visibility.Collapsed;
        StatusFoot.Visibility = hasFoot ? Visibility.Visible : Visibility.Collapsed;
        StatsPing.Visibility = hasPing ? Visibility.Visible : Visibility.Collapsed;
        StatsBlocksRow.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        var showNics = ShowNicIps;
        StatsNics.Visibility = showNics ? Visibility.Visible : Visibility.Collapsed;
        StatsStrip.Visibility = hasBanner || hasFoot || hasText || showNics ? Visibility.Visible : Visibility.Collapsed;
        StatsStrip.Cursor = hasText ? Cursors.Hand : null; // вся полоска — кнопка «подробнее»
        StatsStrip.ToolTip = hasText ? Loc.T("Main_StatsTip") : null;
        // Отступ — только между показанными строками: первая видимая идёт без отступа.
        var first = true;
        // TopBanner is judged by hasBanner, not its Visibility. A visible banner with empty text
        // gets no spacing.
        foreach (var c in StatsLines.Children)
            if (c is FrameworkElement fe && (ReferenceEquals(fe, TopBanner)
                    ? hasBanner : fe.Visibility == Visibility.Visible))
            {
                fe.Margin = new WThickness(0, first ? 0 : 4, 0, 0);
                first = false;
            }
        // With no stats text the chips are removed, so the chip count in the signature drops too.
        if (hasText) RenderStatsRows(store, proxies); else StatsPing.Children.Clear();
        RenderNicIps();
        if (LayoutSig() != sig) RecalcHeight();
    }

    /// <summary>Всё, что видно в полоске, — одна сигнатура: изменилась — пересчитать высоту окна.</summary>
    private string LayoutSig() =>
        StatsStrip.Visibility + "|" + BannerText.Visibility + "|" + BannerText.Text + "|"
        + StatusFoot.Visibility + "|" + StatusFoot.Text + "|"
        + StatsPing.Visibility + "|" + StatsPing.Children.Count + "|" + StatsBlocksRow.Visibility
        + "|" + StatsNics.Visibility + "|" + NicIpSig();

    /// <summary>Строки полоски: пинг серверов, счётчики блокировок (kill-switch и DNS)
    /// и последняя блокировка.</summary>
    private void RenderStatsRows(EngineLogStore store, List<string> proxies)
    {
        StatsPing.Children.Clear();
        if (proxies.Count > 0)
        {
            StatsPing.Children.Add(new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.TopSpeed24, FontSize = 14,
                Foreground = Theme.TextSecondary, Margin = new WThickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center });
            StatsPing.Children.Add(new TextBlock { Text = Loc.T("Main_StatsPing"), FontSize = 12.5,
                Foreground = Theme.TextSecondary, Margin = new WThickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center });
            for (var i = 0; i < proxies.Count; i++)
                StatsPing.Children.Add(PingChip(proxies[i], i < proxies.Count - 1));
        }
        StatsCounters.Text = Loc.T("Main_StatsCounters", store.KillSwitchHits, store.DnsHits);
        var last = store.LastBlock;
        if (last == null) StatsTicker.Text = "· " + Loc.T("Main_StatsNothing");
        else
        {
            var target = !string.IsNullOrEmpty(last.ProcessName) ? last.ProcessName
                : !string.IsNullOrEmpty(last.RuleText) ? last.RuleText : "?";
            // A block with no host shows a dash, so the ticker text keeps its shape.
            var host = string.IsNullOrEmpty(last.Host) ? "—" : last.Host;
            var kind = last.Block == BlockKind.Dns ? "DNS" : "Kill-switch";
            StatsTicker.Text = "· " + Loc.T("Main_StatsLast", kind, target, host, last.Time.ToString("HH:mm:ss"));
        }
    }

    /// <summary>Пилюля пинга: «№N имя» слота (или имя прокси), значение — мс: до 400 зелёный,
    /// до 1000 янтарный, дальше и «не ответил» — красный; пока не измерено — приглушённо.</summary>
    private UIElement PingChip(string proxy, bool separator)
    {
        var slot = _proxySlot.TryGetValue(proxy, out var ps) && ps != null && !string.IsNullOrEmpty(ps.Name)
            ? (ps.Number > 0 ? "№" + ps.Number + " " : "") + ps.Name
            : proxy;
        var have = _proxyDelay.TryGetValue(proxy, out var ms);
        // Three states: no entry means not measured yet, a null value means no answer, otherwise
        // milliseconds.
        var ping = !have ? Loc.T("Main_StatsMeasuring") : ms.HasValue ? Loc.T("Main_StatsMs", ms.Value) : Loc.T("Main_StatsNoAnswer");
        // Example: 399 ms is green, 400 is amber, 999 is amber, 1000 and above is red.
        var fg = !have ? (Brush)Theme.TextMuted
            : ms == null ? Theme.AccentRed
            : ms.Value < 400 ? Theme.AccentGreen
            : ms.Value < 1000 ? Theme.AccentAmber : Theme.AccentRed;
        var tb = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        tb.Inlines.Add(new System.Windows.Documents.Run(slot + " ") { Foreground = Theme.TextSecondary });
        tb.Inlines.Add(new System.Windows.Documents.Run(ping) { Foreground = fg, FontWeight = FontWeights.SemiBold });
        if (separator)
            tb.Inlines.Add(new System.Windows.Documents.Run("   ·   ") { Foreground = Theme.TextMuted });
        return tb;
    }

    /// <summary>Полоска — кнопка «подробнее»: открывает журнал.</summary>
    private void OnStatsClick(object sender, MouseButtonEventArgs e)
    {
        if (StatsBlocksRow.Visibility != Visibility.Visible) return;
        OnOpenLog(sender, null);
    }

    /// <summary>Перетаскивание плиток: плита едет за курсором, остальные сдвигаются к «дыре»;
    /// новый порядок сохраняется, а плиту можно бросить на вкладку.</summary>
    private bool TileDragActive => _dragTile != null;

    // Тяга — через Preview-события панели плиток.
    private void InitTileDrag()
    {
        TilesPanel.PreviewMouseLeftButtonDown += OnTilesMouseDown;
        TilesPanel.PreviewMouseMove += OnTilesMouseMove;
        TilesPanel.PreviewMouseLeftButtonUp += OnTilesMouseUp;
        // Внешний сброс захвата (Alt+Tab, UAC) — Up не приходит, призрак остался бы под курсором.
        TilesPanel.LostMouseCapture += (_, e) => { if (TileDragActive && e.OriginalSource == TilesPanel) EndTileDrag(); };
    }

    /// <summary>Плита (Tag — AppEntry, прямой ребёнок панели) над источником события.</summary>
    private FrameworkElement? TileFromSource(object? source)
    {
        // Run and other content elements are not Visual, so their parent comes from the logical
        // tree. The walk stops at TilesPanel.
        for (DependencyObject? o = source as DependencyObject, parent; o != null && !ReferenceEquals(o, TilesPanel); o = parent)
        {
            parent = o is Visual or Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o);
            // The first ancestor whose parent is a Panel and whose Tag is an AppEntry counts as
            // the tile. A nested element with such a Tag inside a panel would match earlier.
            if (parent is Panel && o is FrameworkElement fe && fe.Tag is AppEntry)
                return fe;
        }
        return null;
    }

    /// <summary>Нажали на плиту — только запоминаем (Click обрабатывает сама); тяга
    /// стартует в Move, когда уезжает за 6 px — так обычный клик проходит как есть.</summary>
    private void OnTilesMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragPending = null;
        _dragSwallowUp = false;
        // Built-in entries and tiles during a check never start a drag.
        if (TileDragActive || _state == UiState.Checking) return; // во время проверки плиты не таскаются
        var tile = TileFromSource(e.OriginalSource);
        if (tile?.Tag is not AppEntry en || en.IsBuiltIn) return;
        // Координаты тяги — в родительской панели плиты.
        _dragPanel = VisualTreeHelper.GetParent(tile) as Panel;
        if (_dragPanel == null) return;
        _dragPending = tile;
        _dragPressPos = e.GetPosition(_dragPanel);
    }

    private void OnTilesMouseMove(object? sender, MouseEventArgs e)
    {
        if (TileDragActive)
        {
            var p = e.GetPosition(_dragPanel!);
            _dragGhost?.MoveTo(p - _dragGrab);
            // Над вкладкой — бросок на неё, иначе раздвигаем плиты внутри текущей.
            var tab = TabUnder(e);
            SetTabDrop(tab);
            // While hovering a tab, the hole stays where it was, so cancelling over a tab keeps
            // the order.
            if (tab == null) MoveHoleToward(p); // над вкладкой порядок плит не трогаем
            e.Handled = true;
            return;
        }
        if (_dragPending == null) return;
        // The button was released outside the panel's Up, so the pending press is dropped.
        if (e.LeftButton != MouseButtonState.Pressed) { _dragPending = null; return; }
        var cur = e.GetPosition(_dragPanel!);
        // Each axis has its own 6 px threshold. Smaller jitter leaves the press as a plain click.
        if (Math.Abs(cur.X - _dragPressPos.X) < TileDragThreshold && Math.Abs(cur.Y - _dragPressPos.Y) < TileDragThreshold) return;
        // Замок доступа закрыт — тягу отменяем, просим разблокировать, Up этого жеста проглатываем
        if (!AccessLock.IsOpen(_config)) { _dragPending = null; _dragSwallowUp = true; e.Handled = true; LockPrompt.RequireAsync(this, _config); return; }
        AccessLock.Touch();
        BeginTileDrag(_dragPending, cur);
        e.Handled = true;
    }

    private void OnTilesMouseUp(object sender, MouseButtonEventArgs e)
    {
        _dragPending = null;
        // The swallowed Up belongs to a gesture stopped by the lock, so it must not reach the tile
        // as a click.
        if (_dragSwallowUp) { _dragSwallowUp = false; e.Handled = true; return; } // Up того же жеста — не в плиту
        if (!TileDragActive) return;
        e.Handled = true;
        Mouse.Capture(null);
        // Capture(null) normally raises LostMouseCapture, which already ended the drag. The second
        // check keeps EndTileDrag from running twice.
        if (TileDragActive) EndTileDrag(); // обычно уже завершено через LostMouseCapture от Capture(null)
    }

    private void BeginTileDrag(FrameworkElement tile, Point pos)
    {
        _dragPending = null;
        _dragTile = tile;
        var slot = LayoutInformation.GetLayoutSlot(tile);
        // The layout slot includes the margin, so the margin is added to get the card's own
        // top-left corner.
        var topLeft = new Point(slot.X + tile.Margin.Left, slot.Y + tile.Margin.Top);
        // The grab offset keeps the same point of the card under the cursor for the whole drag.
        _dragGrab = _dragPressPos - topLeft; // смещение точки захвата
                                             // в координатах карточки
        // Призрак — рисованная карточка в слое украшений панели: не зависит от порядка
        // отрисовки и других окон.
        var layer = AdornerLayer.GetAdornerLayer(_dragPanel!);
        // Without an adorner layer there is no ghost. The drag still works with only the faded
        // tile marking the hole.
        if (layer != null)
        {
            _dragGhost = new TileGhostAdorner(_dragPanel!, Snapshot(tile), tile.ActualWidth, tile.ActualHeight);
            layer.Add(_dragGhost);
            _dragGhost.MoveTo(pos - _dragGrab);
        }
        tile.Opacity = 0.18; // плита на месте — «дыра»
        // Capture goes to TilesPanel so Move and Up keep arriving off the tiles. The
        // LostMouseCapture handler reacts only when the capture source is TilesPanel.
        Mouse.Capture(TilesPanel, CaptureMode.Element);
    }

    private void EndTileDrag()
    {
        var dragged = _dragTile;
        // Clearing _dragTile first makes TileDragActive false, so any handler that re-enters
        // during teardown sees no active drag.
        _dragTile = null;
        if (_dragGhost != null)
        {
            AdornerLayer.GetAdornerLayer(_dragPanel!)?.Remove(_dragGhost);
            _dragGhost = null;
        }
        if (dragged != null) dragged.Opacity = 1;
        // Read the hovered tab before SetTabDrop(null) clears it. Otherwise the drop target is
        // lost.
        var drop = _tabDrop;
        SetTabDrop(null);
        if (drop is { } target && dragged?.Tag is AppEntry moved)
            MoveTileToTab(moved, target); // бросили на вкладку
        else
            SaveTileOrder(); // новый порядок — в конфиг
        // A rebuild asked for during the drag runs only now, after the drop or order save.
        if (_tileRebuildPending) { _tileRebuildPending = false; RebuildTiles(); }
    }
}
