/*
 * A WPF dialog lets the user pick one rule template from the catalog using a search box. On load
 * it builds a title-sorted list of pickable templates, leaving out any whose Clash URL is
 * excluded, and then sends every search through SearchAsync. Empty text shows everything. Words
 * are matched locally, and a single word of three or more characters is also sent to the template
 * index. A domain or IP waits 350 ms after typing stops and is looked up only in the index. One
 * shared CancellationTokenSource lets each new search cancel the previous one, so late results are
 * dropped. Picking a row sets Selected, sets DialogResult to true and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using MihomoLauncher.Services;
using TextBlock = System.Windows.Controls.TextBlock;

namespace MihomoLauncher.Views
{
    /// <summary>
    /// Выбор шаблона из каталога Clash-правил (BlackMatrix7 + byFox).
    /// Поиск: слова — по имени, тегам и описанию локального каталога и по индексу доменов;
    /// домен или IP — по индексу шаблонов.
    ///
    /// Код темы — <see cref="Services.BlackMatrixService"/> (название в Name, категория в Category).
    /// </summary>
    public partial class LinkTemplatePickerDialog : FluentWindow
    {
        /// <summary>
        /// Row model for the list binding; every display property reads through to Svc, so Svc must
        /// be set before the row is shown.
        /// </summary>
        public sealed class TplRow
        {
            public BlackMatrixService Svc { get; set; } = null!;
            public string Title => Svc.Title;                 // «Discord»
            /// <summary>
            /// The two leading spaces set the note apart from the preceding text; an empty note
            /// stays empty.
            /// </summary>
            public string NameNote => Svc.NameNote.Length > 0 ? "  " + Svc.NameNote : "";
            public string Desc => Svc.Desc;
            /// <summary>
            /// A blank category gives an empty string, and CategoryVisibility then collapses the
            /// category element.
            /// </summary>
            public string CategoryText => CategoryName(Svc.Category);
            public Visibility CategoryVisibility => CategoryText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            /// <summary>
            /// HitText stays empty for local text matches and holds the index's reason only for
            /// index hits, so the hit line appears only for those.
            /// </summary>
            public Visibility HitVisibility => HitText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            public string HitText { get; set; } = "";         // причина совпадения (если сработал индекс)
        }

        /// <summary>
        /// Stays null until Loaded runs, and SearchAsync returns early while it is null, so typing
        /// before load shows nothing.
        /// </summary>
        private List<BlackMatrixService> _all = null!;
        /// <summary>
        /// Only Pick assigns this, so it stays null when the dialog is cancelled or closed.
        /// </summary>
        public BlackMatrixService? Selected { get; private set; }
        /// <summary>Clash-URL шаблонов, исключаемых из выбора.</summary>
        public HashSet<string>? ExcludeClashUrls { get; set; }

        // Debounce: пока печатается адрес — не запускаем поиск по индексу на каждом символе.
        private readonly DispatcherTimer _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // Отмена устаревшего поиска: каждый новый запрос отменяет предыдущий.
        private CancellationTokenSource? _searchCts;

        public LinkTemplatePickerDialog()
        {
            InitializeComponent();
            // The timer stops itself first so it fires once per pause, and it reads the box's
            // current text rather than the text from when it started.
            _debounce.Tick += async (_, _) => { _debounce.Stop(); await SearchAsync(TxtSearch.Text ?? ""); };
            Loaded += async (_, _) =>
            {
                // ExcludeClashUrls is read only here, so it must be set before the window loads; a
                // null ClashUrl is checked as an empty string.
                _all = BlackMatrixCatalog.Pickable()
                    .Where(t => ExcludeClashUrls == null || !ExcludeClashUrls.Contains(t.ClashUrl ?? ""))
                    .OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
                TxtSearch.Focus();
                // The initial empty search fills the list with the whole filtered catalog.
                await SearchAsync("");
            };
            Closed += (_, _) =>
            {
                // Cancelling here keeps pending index lookups from updating a closed window; any
                // exception from Cancel is ignored.
                try { _searchCts?.Cancel(); } catch { }
                _debounce.Stop();
            };
        }

        /// <summary>Код категории → локализованное имя (Tools→«Утилиты» и т.п.); неизвестный код — как есть.</summary>
        public static string CategoryName(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "";
            string key = "TplCat_" + code.Trim();
            string t = Loc.T(key);
            // A translation that is empty or equal to the key counts as missing; for example, code
            // "Tools" looks up "TplCat_Tools" and returns "Tools" if no translation exists.
            return !string.IsNullOrEmpty(t) && t != key ? t : code;
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            string q = (TxtSearch.Text ?? "").Trim();
            // Stopping on every change means only the last keystroke restarts the 350 ms wait, and
            // typing a non-address also drops a pending address lookup.
            _debounce.Stop();
            // IP/домен — сразу метка «ищем», поиск по индексу после паузы.
            if (AsAddress(q, out _, out _))
            {
                LblFind.Text = Loc.T("Tpl_Searching", q);
                LblFind.Visibility = Visibility.Visible;
                _debounce.Start();
                return;
            }
            // Word searches run at once without awaiting; SearchAsync cancels older runs itself.
            _ = SearchAsync(q);
        }

        /// <summary>
        /// Домен — «это адрес», а не слово для поиска по названиям: host из URL, голый «example.com»,
        /// «*.example.com», или IP (v4/v6).
        /// </summary>
        private static bool AsAddress(string q, out string host, out IPAddress? ip)
        {
            host = ""; ip = null;
            q = (q ?? "").Trim();
            if (q.Length == 0 || q.IndexOf(' ') >= 0) return false;           // фразы — не адрес
            // Requiring a dot or colon stops bare numbers such as "123" from being parsed as IPv4
            // addresses.
            if (q.Contains(".") || q.Contains(":"))                           // IP живёт и без схемы (1.2.3.4, v6)
                if (IPAddress.TryParse(q, out ip)) return true;
            ip = null;
            string h = q;
            if (h.Contains("://") && Uri.TryCreate(h, UriKind.Absolute, out Uri? u)) h = u.Host;
            else { int slash = h.IndexOf('/'); if (slash > 0) h = h.Substring(0, slash); }
            // Trims outer dots and lowercases, so "Example.COM." becomes "example.com".
            h = h.Trim('.').ToLowerInvariant();
            if (h.StartsWith("*.")) h = h.Substring(2);                       // «*.example.com»
            // A dot is required after the first character, so "localhost" and ".com" are read as
            // words.
            if (h.IndexOf('.') <= 0 || h.EndsWith(".")) return false;         // нет точки — не домен
            // A port fails here because of the ':'; for example, "example.com:8080" falls back to
            // a word search.
            foreach (char c in h)                                             // недопустимые символы — не домен
                if (!char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_') return false;
            host = h;
            return true;
        }

        /// <summary>Поиск: пустой запрос — весь каталог; слова — текстовое совпадение плюс индекс по слову;
        /// адрес — индекс по домену или IP. Каждый новый запрос отменяет предыдущий.</summary>
        private async Task SearchAsync(string query)
        {
            if (_all == null) return;           // каталог ещё не загружен
            try { _searchCts?.Cancel(); } catch { }
            _searchCts = new CancellationTokenSource();
            // The local copy keeps later checks tied to this run even after a newer search
            // replaces _searchCts.
            var cts = _searchCts;
            query = (query ?? "").Trim();

            if (query.Length == 0)
            {
                Show(_all.Select(t => new TplRow { Svc = t }).ToList(), "");
                return;
            }
            if (!AsAddress(query, out string host, out IPAddress? ip))
            {
                // Локальный каталог — по словам (имя, теги, описание).
                var local = TextMatches(query);
                // Local matches appear at once, before the index is awaited, so a slow or failing
                // index never hides them.
                Show(local, "");
                // 3+ букв одним словом — ещё и поиск слова по индексу.
                if (query.Length < 3 || query.IndexOf(' ') >= 0) return;
                try
                {
                    var hits = await TemplateIndex.FindWordAsync(query, cts.Token).ConfigureAwait(true);
                    // A newer search started during the await; its results win, so these are
                    // dropped.
                    if (cts.IsCancellationRequested) return;
                    // Ids already listed are skipped so index hits don't repeat local rows; the
                    // comparison ignores case.
                    var have = new HashSet<string>(local.Select(r => r.Svc.Id), StringComparer.OrdinalIgnoreCase);
                    // Templates with an empty Id cannot be reached from index hits.
                    var byId = _all.Where(t => t.Id.Length > 0)
                        .ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
                    // Hits for excluded or unknown ids are dropped, and the extra rows are sorted
                    // by title and placed after the local rows.
                    var extra = hits.Where(h => byId.ContainsKey(h.Id) && !have.Contains(h.Id))
                        .Select(h => new TplRow { Svc = byId[h.Id], HitText = Loc.T("Tpl_MatchedBy", h.Why) })
                        .OrderBy(r => r.Svc.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
                    // The list is replaced only when the index added something new.
                    if (extra.Count > 0) Show(local.Concat(extra).ToList(), "");
                }
                catch { /* индекс недоступен / сбой — остаётся текстовый результат */ }
                return;
            }
            // The label shows the normalized address: the parsed IP's text or the lowercased host.
            string shown = ip != null ? ip.ToString() : host;
            {
                try
                {
                    var hits = ip != null
                            ? await TemplateIndex.FindIpAsync(ip, cts.Token).ConfigureAwait(true)
                            : await TemplateIndex.FindDomainAsync(host, cts.Token).ConfigureAwait(true);
                    if (cts.IsCancellationRequested) return;
                    var byId = _all.Where(t => t.Id.Length > 0)
                        .ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
                    // Smaller templates come first; for example, one with 3 rules is listed before
                    // one with 500.
                    var list = hits.Where(h => byId.ContainsKey(h.Id))
                        .Select(h => new TplRow { Svc = byId[h.Id], HitText = Loc.T("Tpl_MatchedBy", h.Why) })
                        .OrderBy(r => Size(r.Svc)).ToList();
                    Show(list, list.Count > 0
                        ? Loc.T(ip != null ? "Tpl_FoundIp" : "Tpl_FoundDomain", shown, list.Count)
                        : Loc.T("Tpl_FoundNone", shown));
                }
                catch (OperationCanceledException) { /* устарело */ }
                catch (Exception ex)
                {
                    // A failure that follows cancellation belongs to a stale search and is
                    // ignored.
                    if (cts.IsCancellationRequested) return;
                    // Falls back to local text matches and shows the error message in the label.
                    Show(TextMatches(query), Loc.T("Tpl_IndexFail", ex.Message));
                }
            }
        }

        /// <summary>Размер шаблона для сортировки результата: меньше правил — сверху.</summary>
        private static int Size(BlackMatrixService s) =>
            s.Domains + s.Suffixes + s.Keywords + s.Cidr + s.Cidr6 + s.Asn;

        /// <summary>Каталожные шаблоны по словам запроса (без учёта регистра): каждое слово должно найтись
        /// в имени, тегах/категории или описании. Ранг: 0 — имя начинается с первого слова, 1 — слова
        /// внутри имени, 2 — тег/категория, 3 — описание.
        /// </summary>
        private List<TplRow> TextMatches(string query)
        {
            // Splits only on spaces, so other whitespace stays inside a word.
            var words = query.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var scored = new List<KeyValuePair<int, TplRow>>();
            foreach (var t in _all)
            {
                // The Id is included in the name text, so a search for an Id counts as a name
                // match.
                string name = (t.Name + " " + t.Id + " " + t.TitleRu + " " + t.TitleEn).ToLowerInvariant();
                string tags = (string.Join(" ", t.Tags) + " " + t.Category + " " + CategoryName(t.Category)).ToLowerInvariant();
                string desc = (t.DescRu + " " + t.DescEn).ToLowerInvariant();
                int rank = 0;
                bool ok = true;
                foreach (var w in words)
                {
                    // The rank is the worst field any word needed; for "discord voice", where
                    // "voice" appears only in the description, the rank is 3.
                    if (name.Contains(w)) continue;
                    else if (tags.Contains(w)) rank = Math.Max(rank, 2);
                    else if (desc.Contains(w)) rank = Math.Max(rank, 3);
                    else { ok = false; break; }
                }
                if (!ok) continue;
                // The query is non-empty here, so words[0] exists; "cord" matching "Discord" only
                // inside the name gives rank 1.
                if (rank == 0 && !(t.Name ?? "").StartsWith(words[0], StringComparison.OrdinalIgnoreCase)
                    && !t.Title.StartsWith(words[0], StringComparison.CurrentCultureIgnoreCase)) rank = 1;
                scored.Add(new KeyValuePair<int, TplRow>(rank, new TplRow { Svc = t }));
            }
            // OrderBy is stable, so rows with the same rank keep the catalog's title order.
            return scored.OrderBy(r => r.Key).Select(r => r.Value).ToList();
        }

        private void Show(List<TplRow> rows, string note)
        {
            ItemsHost.ItemsSource = rows;
            LblFind.Text = note ?? "";
            LblFind.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
            // Uses the box's current text, not the query, to choose between the found-count and
            // total-count wording.
            LblCount.Text = (TxtSearch.Text ?? "").Trim().Length > 0
                ? Loc.T("Tpl_FoundText", rows.Count) : Loc.T("Tpl_Count", rows.Count);
        }

        private void OnRowClick(object sender, MouseButtonEventArgs e)
        {
            // Each row element carries its TplRow in Tag.
            if ((sender as FrameworkElement)?.Tag is TplRow row)
                Pick(row.Svc);
        }

        private async void OnInfo(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not TplRow row) return;
            // Returns true only when the add button confirms, and that leads to the same Pick as a
            // row click.
            bool ok = await OverlayDialog.ConfirmContentAsync(this, row.Svc.Title, InfoCard(row.Svc),
                Loc.T("Tpl_Add"), Loc.T("Dlg_Close"), 500);
            if (ok) Pick(row.Svc);
        }

        /// <summary>Карточка шаблона: категория/имя бейджами, описание, что внутри, откуда и когда обновлялся.</summary>
        private static UIElement InfoCard(BlackMatrixService s)
        {
            var sp = new StackPanel();
            var badges = new WrapPanel();
            // Each call appends to sp right away, so the order of calls sets the card's layout.
            TextBlock Line(string text, double size, Brush fg, double top)
            {
                var tb = new TextBlock { Text = text, FontSize = size, Foreground = fg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };
                sp.Children.Add(tb);
                return tb;
            }
            void Badge(string text)
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                badges.Children.Add(new Border
                {
                    Background = Theme.BadgeNeutralBg, CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(0, 0, 6, 4),
                    Child = new TextBlock { Text = text, FontSize = 11, Foreground = Theme.BadgeNeutralText }
                });
            }

            Badge(CategoryName(s.Category));
            // The raw name appears as a badge only when it differs from the title.
            if (!string.Equals(s.Title, s.Name, StringComparison.OrdinalIgnoreCase)) Badge(s.Name);
            // At most six tags are shown.
            foreach (var tag in s.Tags.Take(6)) Badge(tag);
            // The badges are added before any Line call, so they sit above the description.
            if (badges.Children.Count > 0) sp.Children.Add(badges);

            if (!string.IsNullOrWhiteSpace(s.Desc))
                Line(s.Desc, 14, Theme.OverlayBody, 4);

            var what = new List<string>();
            // Domains and suffixes are counted together, as are IPv4 and IPv6 networks.
            if (s.Domains + s.Suffixes > 0) what.Add(Loc.T("Tpl_InfoDomains", s.Domains + s.Suffixes));
            if (s.Keywords > 0) what.Add(Loc.T("Tpl_InfoKeywords", s.Keywords));
            if (s.Cidr + s.Cidr6 > 0) what.Add(Loc.T("Tpl_InfoNets", s.Cidr + s.Cidr6));
            if (s.Asn > 0) what.Add(Loc.T("Tpl_InfoAsn", s.Asn));
            if (what.Count > 0) Line(string.Join("  ·  ", what), 12, Theme.TextSecondary, 12);

            if (s.Sample.Count > 0)
                Line(Loc.T("Tpl_InfoSample", string.Join(", ", s.Sample.Take(8))), 12, Theme.TextSecondary, 4);

            Line(string.IsNullOrWhiteSpace(s.CheckUrl)
                    ? Loc.T("Tpl_InfoNoCheck")
                    : Loc.T("Tpl_InfoCheck", s.CheckUrl),
                12, Theme.TextSecondary, 4);

            var updated = BlackMatrixCatalog.ParseDate(s.Updated);
            // Any source other than "byfox" is labelled with the BM7 text.
            string src = Loc.T(string.Equals(s.Src, "byfox", StringComparison.OrdinalIgnoreCase)
                ? "Tpl_InfoSrcByfox" : "Tpl_InfoSrcBm7");
            // Without a parseable date, only the source label is shown.
            Line((updated.HasValue ? Loc.T("Tpl_InfoUpdated", updated.Value.ToString("dd.MM.yyyy")) + "  ·  " : "") + src,
                11, Theme.TextMuted, 10);
            return sp;
        }

        private void Pick(BlackMatrixService? svc)
        {
            if (svc == null) return;
            Selected = svc;
            // DialogResult true tells the caller to read Selected.
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Selected stays null, and DialogResult false reports cancellation.
            DialogResult = false;
            Close();
        }
    }
}
