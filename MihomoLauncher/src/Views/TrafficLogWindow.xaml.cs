using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace MihomoLauncher.Views {
    /// <summary>
    /// Что вообще происходит с трафиком по движку — окно обзора.
    /// Разбито на вкладки, и каждая отвечает на свой вопрос отдельно:
    ///  · <b>Проблемы</b> — строки журнала с категорией «проблема».
    ///  · <b>Реклама</b> — что блокирует AdBlock, только она.
    ///  · <b>Вне VPN</b> — связи, которые идут мимо VPN.
    ///  · <b>Все</b> — сплошь, без среза по категории.
    ///  · <b>Конфликты</b> — пересекающиеся правила связок, а не строки журнала.
    /// Каждая строка показывает время, счётчик, исход, правило, процесс, хост и причину.
    /// </summary>
    public partial class TrafficLogWindow : FluentWindow {

        private readonly ICollectionView _view;
        private readonly DispatcherTimer _countTimer;
        /// <summary>
        /// This maps each AppKey to the one row shown while grouping by app. Keys compare
        /// case-sensitively.
        /// </summary>
        private readonly Dictionary<string, LogRow> _appRep = new Dictionary<string, LogRow>(StringComparer.Ordinal);
        /// <summary>«По приложениям», запомненное на время работы программы: переживает закрытие
        /// окна, но не перезапуск.</summary>
        private static bool _byAppSticky;
        /// <summary>
        /// This holds the signature of the last conflicts render; null forces the next one.
        /// </summary>
        private string _conflictSig;
        private readonly AppConfig _cfg;
        private string _filter = "";
        private DispatcherTimer _filterTimer;
        private bool _byApp;
        private CancellationTokenSource _liveCts;

        public TrafficLogWindow(AppConfig cfg) {
            InitializeComponent();
            _cfg = cfg;
            Title = Loc.T("Log_Title");
            Bar.Title = Title;

            var s = EngineLogStore.Instance;

            #region Вид поверх общего журнала

            // GetDefaultView returns the single shared default view of s.Rows, so the filter and
            // sort set here also apply to any other control bound to that collection's default
            // view. An earlier window's sort is cleared first, so reopening doesn't stack copies.
            _view = CollectionViewSource.GetDefaultView(s.Rows);
            _view.SortDescriptions.Clear();
            // Items other than LogRow are always hidden.
            _view.Filter = o => o is LogRow r && Fits(r);
            _view.SortDescriptions.Add(
                new SortDescription(nameof(LogRow.Time), ListSortDirection.Descending));

            /// <c>IsLiveSorting</c>: строку за ядром поднимает в голову сразу, а не после обновления.
            if (_view is ICollectionViewLiveShaping live && live.CanChangeLiveSorting) {
                live.LiveSortingProperties.Clear();
                live.LiveSortingProperties.Add(nameof(LogRow.Time));
                live.IsLiveSorting = true;
            }
            Grid.ItemsSource = _view;

            #endregion

            Tabs.SelectedIndex = 0;
            UpdateTabHint();
            UpdateTabHeaders();
            /// Счётчики вкладок по таймеру, а не на каждое событие лога: тот тикает на каждый пакет,
            /// и пересчитывать фильтры по всем строкам на каждый пакет — бессмысленно.
            _countTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            // Tab counts and per-app grouping follow new rows only through this tick, so they can
            // lag by up to 700 ms.
            _countTimer.Tick += (s2, e) => { UpdateTabHeaders(); RecomputeAppGroups(); };
            _countTimer.Start();

            // Setting IsChecked may raise Checked, which runs OnByAppChanged. That handler needs
            // _view, which already exists at this point.
            _byApp = _byAppSticky;
            ChkByApp.IsChecked = _byApp;
            RecomputeAppGroups();
            ShowStatus(s.LastStatus);

            /// Подписки снимаются при закрытии: иначе событие журнала держало бы закрытое окно живым.
            s.Status += OnStatus;
            Loc.LanguageChanged += OnLanguageChanged;
            Closed += (s2, e) => {
                s.Status -= OnStatus;
                Loc.LanguageChanged -= OnLanguageChanged;
                try { _countTimer.Stop(); } catch { }
                try { _filterTimer?.Stop(); } catch { }
                // Cancelling ensures that a DNS answer arriving after the window closes is
                // dropped.
                CancelLive();
            };
        }

        private void OnLanguageChanged() {
            UpdateTabHeaders();
            UpdateTabHint();
        }

        /// <summary>
        /// Заголовок вкладки по делу: сколько там. Проблему надо видеть ДО клика — по числу.
        /// </summary>
        private void UpdateTabHeaders() {
            var rows = EngineLogStore.Instance.Rows;
            int pr = 0, ad = 0, out_ = 0;
            foreach (var r in rows) {
                if (r == null) continue;
                switch (r.Category) {
                    case LogCategory.AdBlock: ad++; break;
                    case LogCategory.Outside: out_++; break;
                    case LogCategory.Problem: pr++; break;
                }
            }
            TabProblems.Header = WithCount("Log_TabProblems", pr);
            TabAds.Header = WithCount("Log_TabAds", ad);
            TabOutside.Header = WithCount("Log_TabOutside", out_);
            TabAll.Header = WithCount("Log_TabAll", rows.Count);
            /// Конфликты — это ПРАВИЛА, а не журнал: их считают не по строкам, а по группам, —
            /// чтобы знак был и без клика.
            var groups = RuleConflicts.Find(CurrentConfig);
            TabConflicts.Header = WithCount("Log_TabConflicts", groups.Count);
            // Groups are found on every tick for the header count. The list is rebuilt only while
            // the Conflicts tab is shown, and then only when the signature changes.
            if (CurrentTab == "conflicts") RenderConflicts(groups);
        }

        /// <summary>Живой, НЕ снимок: берётся текущая конфигурация, если она есть, иначе та, с
        /// которой открыли окно. Снимок отдал бы конфликты связок, которых уже нет, и не показал
        /// тех, что появились.</summary>
        private AppConfig CurrentConfig => EngineLogStore.ConfigSource?.Invoke() ?? _cfg;

        private void RenderConflicts(List<ConflictGroup> groups) {
            /// Не перерисовывать, пока перерисовать нечего: «какие группы» и «какой язык» — все,
            /// от чего ЗАВИСИТ текст ниже.
            string sig = string.Join(";", groups.Select(g => g.Winner?.Id + ">" + g.Loser?.Id + ":" + g.Items.Count + ":"
                + g.Winner?.KillSwitch + g.Loser?.RequiresVpn + g.Loser?.KillSwitch))
                + "|" + Loc.Current;
            // A matching signature means the controls already show this text.
            if (sig == _conflictSig) return;
            _conflictSig = sig;

            ConflictsList.Children.Clear();
            if (groups.Count == 0) {
                ConflictsList.Children.Add(new TextBlock {
                    Text = Loc.T("Log_ConfNone"),
                    Margin = new Thickness(16, 16, 16, 0),
                    FontSize = 13,
                    Foreground = Theme.TextSecondary,
                    TextWrapping = TextWrapping.Wrap,
                });
                return;
            }

            foreach (var g in groups) {
                string wn = g.Winner?.Name ?? "", ln = g.Loser?.Name ?? "";
                bool progsOnly = g.Items.All(i => i.Kind == ConflictKind.Program);
                // Distinct loser items are listed at most four at a time: seven of them show the
                // first four and "  +3".
                var mismatched = g.Items.Select(i => i.LoserItem).Distinct().ToList();

                var panel = new StackPanel();
                panel.Children.Add(new TextBlock {
                    Text = string.Join(", ", mismatched.Take(4)) + (mismatched.Count > 4 ? "  +" + (mismatched.Count - 4) : ""),
                    FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = Theme.TextPrimary, TextWrapping = TextWrapping.Wrap,
                });
                /// Кто кого. Если проигравшая связка правил не пишет, текст об этом свой;
                /// иначе — свой для одних программ и для прочих правил.
                string who = !RuleConflicts.Writes(g.Loser)
                    ? Loc.T("Log_ConfWhoSilent", wn, ln)
                    : Loc.T(progsOnly ? "Log_ConfWhoProg" : "Log_ConfWho", wn, ln);
                panel.Children.Add(new TextBlock {
                    FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap,
                    Foreground = Theme.TextSecondary,
                    Inlines = {
                        new System.Windows.Documents.Run(Loc.T("Log_ConfWins") + " "),
                        new System.Windows.Documents.Run("«" + wn + "»") { FontWeight = FontWeights.SemiBold, Foreground = Theme.AccentGreen },
                        new System.Windows.Documents.Run(" — " + who),
                    },
                });
                // Only the first six conflicts get a line. With nine, the remaining 3 are summed
                // up by Log_ConfMore.
                foreach (var c in g.Items.Take(6))
                    panel.Children.Add(new TextBlock {
                        Text = "• " + Detail(c, wn, ln), FontSize = 12, Margin = new Thickness(8, 3, 0, 0),
                        Foreground = Theme.TextSecondary, TextWrapping = TextWrapping.Wrap,
                    });
                if (g.Items.Count > 6)
                    panel.Children.Add(new TextBlock {
                        Text = Loc.T("Log_ConfMore", g.Items.Count - 6),
                        FontSize = 12, Margin = new Thickness(8, 3, 0, 0), Foreground = Theme.TextMuted,
                    });
                /// Поминать выключенный VPN — только там, где от него вообще хоть что-то может
                /// зависеть: победитель требует VPN и не держит kill switch.
                if (RuleConflicts.Writes(g.Loser) && g.Winner != null && g.Winner.RequiresVpn && !g.Winner.KillSwitch)
                    panel.Children.Add(new TextBlock {
                        Text = Loc.T("Log_ConfWhenOff", wn, ln),
                        FontSize = 12, Margin = new Thickness(0, 6, 0, 0), Foreground = Theme.TextMuted,
                        TextWrapping = TextWrapping.Wrap,
                    });
                panel.Children.Add(new TextBlock {
                    Text = Loc.T(progsOnly ? "Log_ConfFixProg" : "Log_ConfFix"),
                    FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap,
                    Foreground = Theme.TextMuted,
                });

                ConflictsList.Children.Add(new Border {
                    Margin = new Thickness(10, 10, 10, 0), Padding = new Thickness(14, 10, 14, 12),
                    CornerRadius = new CornerRadius(8), BorderBrush = Theme.CardBorder, BorderThickness = new Thickness(1),
                    Child = panel,
                });
            }
        }

        /// <summary>
        /// The argument order differs by kind: Priority and CidrContains pass the loser pair first,
        /// while KeywordNested and Keyword pass the winner pair first. The localized strings expect exactly
        /// this order.
        /// </summary>
        private static string Detail(RuleConflict c, string w, string l) {
            switch (c.Kind) {
                case ConflictKind.Same:     return Loc.T("Log_ConfSame", c.LoserItem);
                case ConflictKind.Priority: return Loc.T("Log_ConfCovered", c.LoserItem, l, c.WinnerItem, w);
                case ConflictKind.KeywordNested: return Loc.T("Log_ConfPartial", c.WinnerItem, w, c.LoserItem, l);
                case ConflictKind.Keyword:  return Loc.T("Log_ConfKeyword", c.WinnerItem, w, c.LoserItem, l);
                case ConflictKind.CidrContains: return Loc.T("Log_ConfIp", c.LoserItem, l, c.WinnerItem, w);
                default:                    return Loc.T("Log_ConfProgram", c.LoserItem);
            }
        }
        private static string WithCount(string key, int n) {
            string s = Loc.T(key);
            // Zero gives the bare title; five gives the title plus "  ×5".
            return n > 0 ? s + "  ×" + n.ToString() : s;
        }

        private string CurrentTab {
            get {
                string tag = (Tabs?.SelectedItem as TabItem)?.Tag as string;
                // A missing or empty Tag falls back to "problem", matching the default branch of
                // FitsTab, so an untagged tab behaves like Problems.
                return string.IsNullOrEmpty(tag) ? "problem" : tag;
            }
        }

        /// <summary>Подходит ли строка под текущий срез. Поиск смотрит на весь журнал без среза
        /// по вкладке; иначе строка должна подходить вкладке, а при «По приложениям» — ещё и быть
        /// представителем своего приложения.</summary>
        private bool Fits(LogRow r) {
            if (_filter.Length > 0) return Matches(r, _filter);   /// поиск шарит по всем входам, срезы вкладок ему сковывали бы выбор
            if (!FitsTab(r)) return false;
            // While grouping, only a row held as a value in _appRep passes, and the other rows of
            // the same app stay hidden.
            return !_byApp || _appRep.ContainsValue(r);
        }

        private bool FitsTab(LogRow r) {
            switch (CurrentTab) {
                case "ads":      return r.Category == LogCategory.AdBlock;
                case "outside":  return r.Category == LogCategory.Outside;
                case "all":      return true;
                default:         return r.Category == LogCategory.Problem;
            }
        }

        /// <summary>
        /// Свернуть повторы одного приложения в вид: оставить по строке на каждый его ключ — самую
        /// свежую, а остальные спрятать за счетчиком. Берутся все строки журнала, подходящие
        /// текущей вкладке.
        /// </summary>
        private void RecomputeAppGroups() {
            var was = new List<LogRow>(_appRep.Values);
            _appRep.Clear();
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            // With grouping off nothing is collected, so every former representative has its count
            // reset and the dictionary stays empty.
            if (_byApp)
                foreach (var r in EngineLogStore.Instance.Rows) {
                    if (r == null || !FitsTab(r)) continue;
                    string k = r.AppKey;
                    counts[k] = counts.TryGetValue(k, out int n) ? n + 1 : 1;
                    // The representative is the newest row of its key. On equal Time the row met
                    // first stays, because the comparison is strict.
                    if (!_appRep.TryGetValue(k, out var old) || r.Time > old.Time) _appRep[k] = r;
                }

            /// Счетчик лежит на самой строке: у прежних представителей его сбрасывают, у новых
            /// выставляют. Refresh — только если сменился сам набор, иначе прокрутка прыгала бы
            /// к голове на каждом тике.
            foreach (var r in was) { if (r != null) r.CollapsedCount = 0; }
            foreach (var kv in _appRep) {
                counts.TryGetValue(kv.Key, out int n);
                // One row stands for the rest: five rows of one key leave one visible with
                // CollapsedCount 4, and a single row gets 0.
                kv.Value.CollapsedCount = n > 1 ? n - 1 : 0;
            }
            // This detects a different set of representatives, not different counts. Changes to
            // counts alone skip Refresh.
            bool changed = was.Count != _appRep.Count;
            if (!changed)
                foreach (var r in was)
                    if (!_appRep.ContainsValue(r)) { changed = true; break; }
            if (changed) _view.Refresh();
        }

        private void OnByAppChanged(object sender, RoutedEventArgs e) {
            _byApp = ChkByApp?.IsChecked == true;
            _byAppSticky = _byApp;
            RecomputeAppGroups();
            // Fits reads _byApp directly, so the view must be refreshed even when the
            // representative set comes out the same.
            _view.Refresh();
        }

        private void OnTabChanged(object sender, SelectionChangedEventArgs e) {
            if (_view == null) return;           /// InitializeComponent → Tabs.SelectedIndex дёргает событие раньше создания полей
            bool conflicts = CurrentTab == "conflicts";
            ConflictsView.Visibility = conflicts ? Visibility.Visible : Visibility.Collapsed;
            Grid.Visibility = conflicts ? Visibility.Collapsed : Visibility.Visible;
            // Clearing the signature forces a full rebuild each time the tab is opened, even if
            // the groups are unchanged.
            if (conflicts) { _conflictSig = null; RenderConflicts(RuleConflicts.Find(CurrentConfig)); }
            /// Сначала свод по приложениям под новую вкладку, потом обновление вида.
            RecomputeAppGroups();
            _view.Refresh();
            UpdateTabHint();
        }

        /// <summary>
        /// Пояснение под списком — зачем эта вкладка.
        /// </summary>
        private void UpdateTabHint() {
            if (LblTabHint == null) return;           /// InitializeComponent → Tabs.SelectedIndex дёргает событие раньше создания поля
            switch (CurrentTab) {
                case "ads":      LblTabHint.Text = Loc.T("Log_HintAds"); break;
                case "outside":  LblTabHint.Text = Loc.T("Log_HintOutside"); break;
                case "all":      LblTabHint.Text = Loc.T("Log_HintAll"); break;
                case "conflicts": LblTabHint.Text = Loc.T("Log_HintConflicts"); break;
                default:         LblTabHint.Text = Loc.T("Log_HintProblems"); break;
            }
        }

        /// <summary>Событие приходит не с потока UI — показываем через диспетчер.</summary>
        private void OnStatus(string message) => Dispatcher.Invoke(() => ShowStatus(message));

        /// <summary>
        /// Непустой статус ядра — надпись «нет ядра», а само сообщение — в подсказке к ней.
        /// Пустой статус надпись стирает.
        /// </summary>
        private void ShowStatus(string message) {
            bool empty = string.IsNullOrWhiteSpace(message);
            // Any non-blank status reads as "no engine"; the message itself goes only to the
            // tooltip.
            LblStatus.Text = empty ? "" : Loc.T("Log_NoEngine");
            LblStatus.ToolTip = empty ? null : message;
        }

        private void OnClear(object sender, RoutedEventArgs e) => EngineLogStore.Instance.Clear();

        private void OnCopy(object sender, RoutedEventArgs e) {
            var sb = new StringBuilder();
            // This copies what the view shows, filtered and newest first, not the whole store.
            foreach (var o in _view)
                if (o is LogRow r) sb.AppendLine(RowLine(r));
            // Clipboard.SetText throws when another process holds the clipboard; the copy is then
            // skipped without notice.
            try { Clipboard.SetText(sb.ToString()); } catch { }
        }

        private static string RowLine(LogRow r) =>
            string.Join("\t", new[] { r.TimeText, r.CountText, r.VerdictText, r.RuleText, r.ProcessName, r.Host, r.WhyText });

        /// <summary>
        /// ПКМ по строке — выделить ее, чтобы «Копировать строку» взяло именно ее. Клик правой
        /// кнопкой мимо строк гасится.
        /// </summary>
        private void OnGridRightDown(object sender, MouseButtonEventArgs e) {
            DependencyObject o = e.OriginalSource as DependencyObject;
            while (o != null && !(o is DataGridRow)) o = o is Visual ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o);
            // Outside any row the press is marked handled so it goes no further, and the selection
            // stays as it was.
            if (!(o is DataGridRow row)) { e.Handled = true; return; }
            row.IsSelected = true;
        }

        private void OnCopyRow(object sender, RoutedEventArgs e) {
            if (!(Grid.SelectedItem is LogRow r)) return;
            try { Clipboard.SetText(RowLine(r)); } catch { }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        private static bool Matches(LogRow r, string f) =>
            Has(r.Host, f) || Has(r.ProcessName, f) || Has(r.RuleText, f);

        private static bool Has(string s, string f) =>
            !string.IsNullOrEmpty(s) && s.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Строка поиска — не обязательно чистый домен: сюда вставляют и полный адрес. Из адреса
        /// со схемой берется хост, иначе — все до первой косой черты.
        /// https://youtu.be/dQw4w9WgXcQ → youtu.be
        /// </summary>
        private static string FilterOf(string text) {
            string t = (text ?? "").Trim();
            if (t.Length == 0) return "";
            if (t.IndexOf("://", StringComparison.Ordinal) > 0
                && Uri.TryCreate(t, UriKind.Absolute, out var u) && u.Host.Length > 0)
                return u.Host.Trim('[', ']');
            // Without a scheme the path is cut: "example.com/a/b" gives "example.com". A leading
            // slash keeps the whole text, since its index is 0.
            int slash = t.IndexOf('/');
            return slash > 0 ? t.Substring(0, slash) : t;
        }

        /// <summary>Фильтр применяется через 250 мс после последней буквы, чтобы не пересчитывать
        /// список на каждое нажатие.</summary>
        private void OnSearchChanged(object sender, TextChangedEventArgs e) {
            if (_filterTimer == null) {
                _filterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _filterTimer.Tick += (s, a) => {
                    _filterTimer.Stop();
                    _filter = FilterOf(TxtSearch.Text);
                    // An empty search also hides the explanation and drops any pending DNS answer.
                    if (_filter.Length == 0) { ExplainBox.Visibility = Visibility.Collapsed; CancelLive(); }
                    RecomputeAppGroups();
                    _view.Refresh();
                    UpdateFound();
                };
            }
            // Every keystroke restarts the 250 ms wait, and the tick stops the timer. Three
            // letters typed 100 ms apart therefore yield one pass, 250 ms after the last.
            _filterTimer.Stop();
            _filterTimer.Start();
        }

        private void OnSearchKeyDown(object sender, KeyEventArgs e) {
            /// Enter — не просто строку сузить, а ОБЪЯСНИТЬ маршрут.
            if (e.Key == Key.Return) { e.Handled = true; Explain(); return; }
            // Clearing the text goes through OnSearchChanged, so the list resets after the usual
            // delay.
            if (e.Key == Key.Escape) { e.Handled = true; TxtSearch.Text = ""; }
        }

        private void OnExplain(object sender, RoutedEventArgs e) => Explain();

        /// <summary>Счетчик под полем — сколько строк нашлось по поиску.</summary>
        private void UpdateFound() {
            if (LblFound == null) return;
            if (_filter.Length == 0) { LblFound.Text = ""; return; }
            int n = 0;
            // With a search active, Fits ignores the tab and the grouping, so this counts every
            // matching row.
            foreach (var _ in _view) n++;
            LblFound.Text = n > 0 ? Loc.T("Log_FoundRows", n) : Loc.T("Log_FoundNone");
        }

        private void CancelLive() {
            try { _liveCts?.Cancel(); } catch { }
            // Clearing the field makes a pending Explain see a source other than its own, so it
            // drops its result.
            _liveCts = null;
        }

        /// <summary>
        /// Объясняет маршрут для введенного адреса и, если у него есть прямой DNS-сервер,
        /// дописывает живой ответ этого сервера.
        /// </summary>
        private async void Explain() {
            string q = (TxtSearch.Text ?? "").Trim();
            if (q.Length == 0) return;
            /// Срез списка — сразу по тому, что объясняют, а не по прежнему поиску.
            _filter = FilterOf(q);
            RecomputeAppGroups();
            _view.Refresh();
            UpdateFound();
            // Any earlier live query is cancelled before this one starts. If it still completes,
            // the token check before the final write drops its answer.
            CancelLive();
            RouteExplainer.Result r;
            try { r = RouteExplainer.Explain(CurrentConfig, q); }
            catch (Exception ex) {
                Log.Error("route-explain", ex);
                // A failure in the explainer is logged, and its message is shown in place of the
                // route.
                r = new RouteExplainer.Result { Text = ex.Message };
            }
            TxtExplain.Text = r.Text;
            ExplainBox.Visibility = Visibility.Visible;

            // The live query needs both a host and at least one direct server; otherwise the route
            // text stays as it is.
            if (r.Host == null || r.DirectServers.Count == 0) return;

            /// Спрашивается первый из прямых серверов; пока ждем ответа, под текстом висит
            /// «спрашиваем».
            string server = r.DirectServers[0];
            string who = r.DirectIsOwn ? Loc.T("Log_LiveOwn", server) : Loc.T("Log_LiveMachine", server);
            // The route text is kept apart so that the answer replaces the "asking" line instead
            // of being appended after it.
            string baseText = r.Text + Environment.NewLine + Environment.NewLine;
            TxtExplain.Text = baseText + Loc.T("Log_LiveAsking", who);
            /// Отдельный токен на каждый поиск: новый поиск отменяет прежний запрос.
            var cts = new CancellationTokenSource();
            _liveCts = cts;
            string tail;
            try {
                // ConfigureAwait(true) brings the continuation back to the UI thread, which the
                // writes to TxtExplain below require.
                var a = (await DirectDns.QueryAsync(CurrentConfig, server, new[] { r.Host }, cts.Token).ConfigureAwait(true))
                    .FirstOrDefault();
                // No answer for the host counts as a failure, and its error, if any, is shortened.
                if (a == null || !a.Ok) tail = Loc.T("Log_LiveFail", who, DirectDns.Shorten(a?.Error));
                else if (a.Stub) tail = Loc.T("Log_LiveStub", who, string.Join(", ", a.Addresses));
                else if (a.NxDomain) tail = Loc.T("Log_LiveNx", who);
                else if (a.Addresses.Count == 0) tail = Loc.T("Log_LiveEmpty", who);
                else tail = Loc.T("Log_LiveOk", who, string.Join(", ", a.Addresses.Take(4)), a.Ms);
            }
            catch (OperationCanceledException) { return; }
            catch (DirectDns.ProbeBlockedException ex) { tail = who + " — " + ex.Message; }
            catch (Exception ex) { tail = Loc.T("Log_LiveFail", who, DirectDns.Shorten(ex.Message)); }
            /// Добавок уйдет только спросившему же и только пока окно не взяли новые слова: иначе
            /// прошлый поиск дорисовывал бы чужому тексту чужие цифры.
            if (cts.IsCancellationRequested || _liveCts != cts) return;
            TxtExplain.Text = baseText + tail;
        }
    }
}
