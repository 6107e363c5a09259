/*
 * Shows the rule lists of one proxy subscription as cards, each with an entry count and an action
 * badge, followed by a rest row for traffic that no list catches. Render rebuilds the cards from
 * the cached subscription file and the policy read from it. A refresh downloads through
 * SubscriptionPolicy.RefreshAsync, reports progress into the panel, then renders again. Entries
 * are read off the UI thread and cached per row in _cache, which Render empties; the card counts,
 * the search across all lists and the entry browser all read through that cache. _findToken and
 * _openToken let a newer search or open discard the results of an older one that finishes later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
public partial class SubscriptionDialog : Wpf.Ui.Controls.FluentWindow
{
    readonly AppConfig _cfg;
    /// <summary>
    /// _proxyName selects both the cache file and the policy, _url is what a refresh downloads, and
    /// _name only feeds the title.
    /// </summary>
    readonly string _proxyName, _url, _name;
    /// <summary>
    /// Non-null only while a refresh runs, so it doubles as the guard against a second refresh;
    /// Closing cancels it.
    /// </summary>
    CancellationTokenSource _cts;
    /// <summary>
    /// Raised by each open and by OnBack; an open whose token no longer matches drops the entries
    /// it read.
    /// </summary>
    int _openToken;

    /// <summary>Open the dialog and start a refresh on its own.</summary>
    public bool AutoRefresh { get; set; }

    /// <summary>Runs after a refresh succeeds; a failure in it is ignored.</summary>
    public Func<Task> AfterRefresh { get; set; }

    // The entries of the list being read, and the view over them.
    List<string> _entries = new List<string>();
    /// <summary>
    /// One view per list card, in the order the cards were added; the search indexes its hits by
    /// the same position.
    /// </summary>
    readonly List<RowView> _views = new List<RowView>();
    /// <summary>
    /// Locked because Entries runs on pool threads for the counts and the search walk; a null
    /// result is stored too, so an unreadable list is not read again.
    /// </summary>
    readonly Dictionary<SubRow, List<string>> _cache = new Dictionary<SubRow, List<string>>();
    /// <summary>
    /// Action of the rest row; stays Direct until a policy sets it, and is named in the search
    /// summary when no list catches.
    /// </summary>
    SubAction _final = SubAction.Direct;

    // Typing into the search box starts one walk a moment after the last key
    // instead of one walk for every key, and a newer walk supersedes an older one.
    System.Windows.Threading.DispatcherTimer _findTimer;
    int _findToken;
    /// <summary>
    /// The last parsed search, kept with its resolved addresses so the entry filter can reuse them
    /// for the same host.
    /// </summary>
    SubQuery _query = SubSearch.Parse("");

    public SubscriptionDialog(AppConfig cfg, string proxyName, string url, string name)
    {
        InitializeComponent();
        _cfg = cfg; _proxyName = proxyName; _url = url; _name = name;
        LblTitle.Text = Loc.T("Sub_Title", name);
        Title = LblTitle.Text;
        // The cards render first from whatever cache exists; a refresh starts by itself when asked
        // or when no cache file exists yet.
        Loaded += (s, e) =>
        {
            Render();
            if (AutoRefresh || !System.IO.File.Exists(SubscriptionPolicy.CachePath(_cfg, _proxyName)))
                RefreshAsync();
        };
        // Cancelling makes RefreshAsync return on OperationCanceledException without writing the
        // result labels.
        Closing += (s, e) => _cts?.Cancel();
    }

    // The entries of a list are read once and cached per row, so the count, the
    // search and the browse don't read the same file again.
    List<string> Entries(SubRow row)
    {
        // The read runs outside the lock so a slow file does not block other rows; two callers
        // that miss at once both read, and the later store wins.
        lock (_cache) if (_cache.TryGetValue(row, out var e)) return e;
        var read = SubscriptionPolicy.ReadEntries(_cfg, row);
        lock (_cache) _cache[row] = read;
        return read;
    }

    /// <summary>
    /// Stop then Start restarts the 350 ms wait, so typing three keys quickly gives one walk 350 ms
    /// after the last key.
    /// </summary>
    void OnFindChanged(object sender, RoutedEventArgs e)
    {
        if (_findTimer == null)
        {
            _findTimer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(350) };
            // The timer is stopped in its own tick, so it fires once per pause rather than every
            // 350 ms.
            _findTimer.Tick += (s, a) => { _findTimer.Stop(); FindAsync(); };
        }
        _findTimer.Stop();
        _findTimer.Start();
    }

    void OnFindKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Return searches at once and drops any pending tick; Escape clears a non-empty box, while
        // Escape on an empty box is left for the window.
        if (e.Key == System.Windows.Input.Key.Return)
        {
            _findTimer?.Stop();
            FindAsync();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape && TxtFind.Text.Length > 0)
        {
            TxtFind.Text = "";
            e.Handled = true;
        }
    }

    async Task FindAsync()
    {
        // Taken before any await; every await below compares it again so a newer search wins.
        int token = ++_findToken;
        var q = SubSearch.Parse(TxtFind.Text);
        _query = q;

        // An empty query restores every card, hides all hit lines and the summary, and never
        // touches the cache.
        if (q.IsEmpty) { FindBox.Visibility = Visibility.Collapsed; foreach (var v in _views) { v.Card.Visibility = Visibility.Visible; v.HitLine.Visibility = Visibility.Collapsed; } return; }

        FindBox.Visibility = Visibility.Visible;
        LblFind.Text = Loc.T("Sub_Finding");

        if (q.Host != null)
        {
            // A failed lookup is ignored and leaves Resolved as Parse left it; the search then
            // goes on with what it has.
            try { q.Resolved = await new MihomoController(_cfg).ResolveAsync(q.Host).ConfigureAwait(true); }
            catch { }
            if (token != _findToken) return;
        }

        // The walk happens off the UI thread, the rendering on it.
        var views = _views.ToList();
        // A snapshot of _views is walked on a pool thread so a Render that clears _views meanwhile
        // cannot shift the indexes; a list whose entries are null yields a null hit.
        var hits = await Task.Run(() => views.Select(v => { var e = Entries(v.Row); return e == null ? null : SubSearch.Find(e, q); }).ToList()).ConfigureAwait(true);
        if (token != _findToken) return;

        SubscriptionDialog.RowView top = null;
        SubHit topHit = null;
        int numShown = 0;
        for (int i = 0; i < views.Count; i++)
        {
            var v = views[i]; var h = hits[i];
            // An unreadable list stays visible with a muted note, since it could not be ruled out.
            if (h == null) { v.Card.Visibility = Visibility.Visible; v.HitLine.Visibility = Visibility.Visible; v.HitLine.Foreground = Theme.TextMuted; v.HitLine.Text = Loc.T("Sub_HitUnreadable"); continue; }

            // A readable list with no match is hidden.
            if (h.Count == 0) { v.Card.Visibility = Visibility.Collapsed; v.HitLine.Visibility = Visibility.Collapsed; continue; }

            numShown++;
            v.Card.Visibility = Visibility.Visible; v.HitLine.Visibility = Visibility.Visible;
            // Only the first catching list in display order becomes top; later catching lists
            // still get their own amber hit line.
            if (h.Catch != null && top == null) { top = v; topHit = h; }
            bool catches = h.Catch != null;
            v.HitLine.Foreground = catches ? Theme.AccentAmber : Theme.AccentBlue;
            v.HitLine.Text = catches ? Loc.T("Sub_HitCatches", h.Catch) + (h.CatchIp != null ? " " + Loc.T("Sub_HitViaIp", h.CatchIp) : "") : Loc.T("Sub_HitCount", h.Count.ToString("N0"), h.Example);
        }

        // The summary names the host, or the IP text when the query has no host.
        var what = q.Host ?? q.Ip?.ToString();
        if (q.CanCatch)
        {
            if (top != null)
                LblFind.Text = Loc.T("Sub_FindFirst", what, top.Row.Title ?? Loc.T("Sub_Individual"), ActText(top.Row.Action))
                             + (topHit.CatchIp != null ? " " + Loc.T("Sub_FindViaIp", topHit.CatchIp) : "");
            else LblFind.Text = Loc.T("Sub_FindRest", what, ActText(_final));
            // When a host resolved to no addresses, the summary says so, because matches by IP
            // could not be tried.
            if (q.Host != null && q.Resolved.Count == 0) LblFind.Text += " " + Loc.T("Sub_FindNoIp");
        }
        else LblFind.Text = numShown == 0 ? Loc.T("Sub_FindNone", q.Text) : Loc.T("Sub_FindLists", q.Text, numShown);
    }

    /// <summary>
    /// Uses the same text keys as Badge; any action other than the three named falls to Direct.
    /// </summary>
    static string ActText(SubAction a) => a switch
    {
        SubAction.Vpn => Loc.T("Sub_ActVpn"), SubAction.Block => Loc.T("Sub_ActBlock"),
        SubAction.Pass => Loc.T("Sub_ActPass"), _ => Loc.T("Sub_ActDirect"),
    };

    /// <summary>
    /// Clearing the cache together with the cards makes the counts and searches reread the possibly
    /// new files.
    /// </summary>
    void Render()
    {
        RowsHost.Children.Clear();
        _views.Clear();
        lock (_cache) _cache.Clear();
        var info = new System.IO.FileInfo(SubscriptionPolicy.CachePath(_cfg, _proxyName));
        // Without a cache file there is nothing to show but the not-downloaded summary.
        if (!info.Exists) { LblSummary.Text = Loc.T("Sub_NotDownloaded"); LblHint.Visibility = Visibility.Collapsed; return; }
        var policy = SubscriptionPolicy.For(_cfg, _proxyName);
        var age = info.LastWriteTime.ToString("dd.MM.yyyy HH:mm");
        // Without usable rules the subscription is shown as a single rest row.
        if (policy == null)
        {
            LblSummary.Text = Loc.T("Sub_SummaryNoRules", age);
            LblHint.Visibility = Visibility.Collapsed;
            // A subscription without usable rules is shown as all traffic going through the VPN.
            RowsHost.Children.Add(MakeRestRow(SubAction.Vpn, Loc.T("Sub_RestNoRules")));
            return;
        }
        // The list count only takes rows that have a RelPath, while one card is still added for
        // every row.
        LblSummary.Text = Loc.T("Sub_Summary", policy.NodeCount, policy.Rows.Count(r => r.RelPath != null), age);
        LblHint.Visibility = Visibility.Visible;
        _final = policy.FinalAction;
        foreach (var row in policy.Rows)
            RowsHost.Children.Add(MakeRow(row));
        RowsHost.Children.Add(MakeRestRow(policy.FinalAction, Loc.T("Sub_RestHint")));
        // The search runs again against the lists just rendered.
        if (!string.IsNullOrWhiteSpace(TxtFind.Text)) FindAsync();
    }

    // One list as a card: its title, its entry count, the action it carries and
    // a button that opens its entries.
    UIElement MakeRow(SubRow row)
    {
        var title = row.Title ?? Loc.T("Sub_Individual");
        // Shows an ellipsis until the background count below replaces it.
        var count = new TextBlock
        {
            FontSize = 12,
            Foreground = Theme.TextMuted,
            Margin = new Thickness(0, 2, 0, 0), Text = "…",
        };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = Theme.TextPrimary, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(count);
        // The hit line stays collapsed until a search writes into it.
        var hit = new TextBlock
        {
            FontSize = 12, Margin = new Thickness(0, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed,
        };
        text.Children.Add(hit);
        var show = new Wpf.Ui.Controls.Button
        {
            Content = Loc.T("Sub_Show"), FontSize = 12,
            Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(10, 0, 0, 0),
        };
        show.Click += (s, e) => OpenEntries(row, title);
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        grid.Children.Add(text);
        var badge = Badge(row.Action);
        Grid.SetColumn(badge, 1); grid.Children.Add(badge);
        Grid.SetColumn(show, 2); grid.Children.Add(show);

        // The count runs on a pool thread and its continuation on the UI context; a fault or a
        // null entry list gives no count, which shows the binary note for "mrs" rows or the
        // missing note otherwise and keeps Show disabled.
        _ = Task.Run(() => Entries(row)?.Count).ContinueWith(t =>
        {
            var n = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
            count.Text = n.HasValue ? Loc.T("Sub_Entries", n.Value.ToString("N0"))
                       : row.Format == "mrs" ? Loc.T("Sub_EntriesBinary")
                       : Loc.T("Sub_EntriesMissing");
            show.IsEnabled = n.HasValue;
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());

        var card = Card(grid, Theme.CardBg, Theme.CardBorder);
        // Registering here is what lets the search find this card and its hit line later; the rest
        // row is never registered.
        _views.Add(new RowView { Row = row, Card = card, HitLine = hit });
        return card;
    }

    // The row for the traffic that no list catches.
    UIElement MakeRestRow(SubAction action, string hint)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = Loc.T("Sub_Rest"), FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = Theme.TextPrimary,
        });
        text.Children.Add(new TextBlock
        {
            Text = hint,
            FontSize = 12, Foreground = Theme.TextSecondary, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        });
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        grid.Children.Add(text);
        var badge = Badge(action);
        Grid.SetColumn(badge, 1);
        grid.Children.Add(badge);

        // The banner colours and extra margin set the rest row apart from the list cards.
        var card = Card(grid, Theme.BannerInfoBg, Theme.BannerInfoBorder);
        card.Margin = new Thickness(0, 6, 0, 8);
        return card;
    }

    static Border Card(UIElement content, Brush bg, Brush border) => new Border
    {
        Child = content, Background = bg, BorderBrush = border,
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
        Padding = new Thickness(14, 9, 10, 9), Margin = new Thickness(0, 0, 0, 6),
    };

    static Border Badge(SubAction action)
    {
        // Direct and any unnamed action share the green style.
        var (fg, text) = action switch
        {
            SubAction.Vpn => (Theme.AccentBlue, Loc.T("Sub_ActVpn")),
            SubAction.Block => (Theme.AccentRed, Loc.T("Sub_ActBlock")),
            SubAction.Pass => (Theme.AccentGrey, Loc.T("Sub_ActPass")),
            _ => (Theme.AccentGreen, Loc.T("Sub_ActDirect")),
        };
        return new Border
        {
            Child = new TextBlock { Text = text, FontSize = 12, Foreground = fg },
            BorderBrush = fg, BorderThickness = new Thickness(1), Background = Theme.BadgeNeutralBg,
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 3, 10, 3), MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
        };
    }

    /// <summary>
    /// The entry view is shown at once with a placeholder count, and the read happens off the UI
    /// thread.
    /// </summary>
    async void OpenEntries(SubRow row, string title)
    {
        int token = ++_openToken;
        LblListTitle.Text = title;
        ListBadge.Content = Badge(row.Action);
        // The list filter starts from the cross-list search text, so the hits stay narrowed when a
        // list is opened.
        TxtSearch.Text = TxtFind.Text ?? "";
        EntriesHost.ItemsSource = null;
        LblShown.Text = "…";
        ViewLists.Visibility = Visibility.Collapsed;
        ViewEntries.Visibility = Visibility.Visible;
        // A list that could not be read opens as empty rather than failing.
        var entries = await Task.Run(() => Entries(row) ?? new List<string>()).ConfigureAwait(true);
        if (token != _openToken) return;
        _entries = entries;
        ApplyFilter();
        TxtSearch.Focus();
    }
    void OnSearchChanged(object sender, RoutedEventArgs e) => ApplyFilter();

    void ApplyFilter()
    {
        var q = SubSearch.Parse(TxtSearch.Text);
        // The filter never resolves a host itself; it borrows the addresses only when the host
        // equals the last search's host.
        if (q.Host != null && _query.Host == q.Host) q.Resolved = _query.Resolved;
        var shown = q.IsEmpty ? _entries : _entries.Where(x => SubSearch.Matches(x, q)).ToList();
        EntriesHost.ItemsSource = shown;
        // With no query the label shows the total; otherwise it shows shown against total, such as
        // 12 of 4,800.
        LblShown.Text = q.IsEmpty ? Loc.T("Sub_Entries", _entries.Count.ToString("N0"))
                      : Loc.T("Sub_Shown", shown.Count.ToString("N0"), _entries.Count.ToString("N0"));
    }

    void OnBack(object sender, RoutedEventArgs e)
    {
        // Bumping the token makes an open still reading drop its result instead of switching the
        // view back.
        _openToken++;
        ViewEntries.Visibility = Visibility.Collapsed;
        ViewLists.Visibility = Visibility.Visible;
        _entries = new List<string>();
        EntriesHost.ItemsSource = null;
    }

    void OnRefresh(object sender, RoutedEventArgs e) => RefreshAsync();

    async Task RefreshAsync()
    {
        // The initial snapshot has zero bytes and ETA -1, so the panel reads "connecting" with no
        // ETA until real progress arrives.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        BtnRefresh.IsEnabled = false;
        PanelProgress.Visibility = Visibility.Visible;
        LblStep.Foreground = Theme.TextPrimary;
        Bar.IsIndeterminate = false;
        ShowProgress(new SubProgress { Stage = SubStage.Downloading, EtaSeconds = -1, Total = -1 });
        string error = null;
        try
        {
            // A null return means success; AfterRefresh runs only then, and anything it throws is
            // swallowed.
            error = await SubscriptionPolicy.RefreshAsync(_cfg, _proxyName, _url,
                new Progress<SubProgress>(ShowProgress), _cts.Token).ConfigureAwait(true);
            if (error == null && AfterRefresh != null)
                try { await AfterRefresh().ConfigureAwait(true); } catch { }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { error = ex.Message; }
        finally { _cts = null; if (IsLoaded) BtnRefresh.IsEnabled = true; }

        // Reached only when not cancelled; the finally above has already cleared _cts and
        // re-enabled the button if the window is still loaded.
        Bar.Value = 100; LblPercent.Text = ""; LblBytes.Text = ""; LblEta.Text = "";
        LblStep.Text = error == null ? Loc.T("Sub_Done") : Loc.T("Sub_Failed", error);
        LblStep.TextTrimming = TextTrimming.None;
        LblStep.TextWrapping = TextWrapping.Wrap;
        // Green for success, red for a failure.
        LblStep.Foreground = error == null ? Theme.BannerOkText : Theme.AccentRed;
        // Render is skipped while entries are being browsed, so the open list is left alone; the
        // cards then keep the earlier contents until the next render.
        if (ViewEntries.Visibility != Visibility.Visible) Render();
    }

    /// <summary>Snapshots arrive on the UI thread (Progress posts).</summary>
    void ShowProgress(SubProgress p)
    {
        // Overall is a fraction, so 0.456 becomes a bar value of 46 and "46%".
        Bar.Value = Math.Round(p.Overall * 100);
        LblPercent.Text = ((int)Math.Round(p.Overall * 100)) + "%";
        // A file name is long and ellipsized — wrapping it would move the whole
        // progress block every few seconds while it downloads.
        LblStep.TextTrimming = TextTrimming.CharacterEllipsis;
        LblStep.TextWrapping = TextWrapping.NoWrap;
        LblStep.Text = p.Stage == SubStage.Checking ? Loc.T("Sub_StepCheck")
                     : p.Stage == SubStage.Done ? Loc.T("Sub_Done")
                     : p.Batch ? Loc.T("Sub_StepLists", p.Step, p.Steps - 1)
                     : p.Title == null ? Loc.T("Sub_StepSub")
                     : Loc.T("Sub_StepList", p.Step, p.Steps - 1, p.Title);

        // Bytes and ETA are shown only while downloading; the other stages clear them.
        if (p.Stage != SubStage.Downloading) { LblBytes.Text = ""; LblEta.Text = ""; return; }

        bool known = p.Total > 0;

        // For a batch of lists the last finished list is shown instead of byte counters.
        if (p.Batch)
        {
            LblBytes.Text = string.IsNullOrEmpty(p.Title) ? Loc.T("Sub_Connecting")
                          : Loc.T("Sub_ListDone", p.Title);
            LblEta.Text = p.EtaSeconds >= 0 ? Loc.T("Sub_Eta", Duration(p.EtaSeconds)) : "";
            return;
        }

        // Zero bytes reads as connecting; with a known total, 524288 of 2097152 bytes shows as 512
        // KB of 2.0 MB plus the speed.
        LblBytes.Text = p.Bytes <= 0 ? Loc.T("Sub_Connecting")
                      : known ? Loc.T("Sub_BytesOf", Size(p.Bytes), Size(p.Total), Size((long)p.BytesPerSecond))
                              : Loc.T("Sub_Bytes", Size(p.Bytes), Size((long)p.BytesPerSecond));
        LblEta.Text = p.EtaSeconds >= 0 ? Loc.T("Sub_Eta", Duration(p.EtaSeconds)) : "";
    }

    /// <summary>
    /// Binary steps of 1024: 1023 gives bytes, 2048 gives "2 KB", and 5242880 gives "5.0 MB", with
    /// the separator taken from the current culture.
    /// </summary>
    static string Size(long bytes)
    {
        if (bytes < 1024) return bytes + " " + Loc.T("Unit_B");
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0") + " " + Loc.T("Unit_KB");
        return (bytes / 1024.0 / 1024.0).ToString("0.0") + " " + Loc.T("Unit_MB");
    }

    static string Duration(double seconds)
    {
        // Rounded up so a fraction of a second never shows as zero; 125.3 becomes 126, shown as 2
        // min 6 s.
        int s = (int)Math.Ceiling(seconds);
        return s >= 60 ? Loc.T("Sub_MinSec", s / 60, s % 60) : Loc.T("Sub_Sec", s);
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Ties a row to its card and hit line so a search can show, hide and annotate cards without
    /// building them again.
    /// </summary>
    sealed class RowView
    {
        public SubRow Row;
        public Border Card;
        public TextBlock HitLine;
    }
}
}
