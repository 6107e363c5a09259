/*
 * Loads a catalog of named rule sets, each with a rule-file URL, a check page and optional
 * metadata, and keeps it in a static cache until Reset clears it. All tries three sources in turn:
 * the templates.json manifest in the user data folder, then the legacy catalog files, then the
 * built-in Services name list. The first source that yields entries wins, and only the manifest
 * supplies the date that LoadedDate reports. ForUrl, NameForUrl and MigrateUrl map an arbitrary
 * source URL back to a catalog entry or a set name, rewriting older host prefixes onto Bm7Base or
 * TorvelioRulesBase through SwapPrefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Every member is static, so the cached catalog is shared by the whole process and every
    /// caller sees the same list.
    /// </summary>
    public static class BlackMatrixCatalog
    {
        /// <summary>
        /// Both bases end in a slash because callers such as ClashUrlFor and SwapPrefix concatenate
        /// a relative path straight onto them.
        /// </summary>
        public const string Bm7Base = "https://api.torvelio.dev/rule/bm7/";
        public const string TorvelioRulesBase = "https://api.torvelio.dev/rule/torvelio/";
        /// <summary>
        /// Null means not loaded yet; All fills it once and then returns the same list on every
        /// call until Reset sets it back to null.
        /// </summary>
        private static IReadOnlyList<BlackMatrixService> _cache;
        /// <summary>
        /// Set only when the list came from the manifest; a legacy-file or built-in catalog leaves
        /// it as the empty string.
        /// </summary>
        private static string  _cacheDate = "";

        public static string ClashUrlFor(string name)
        {
            // The trimmed name is escaped once for the folder and once for the file, so "Apple"
            // gives Bm7Base + "Clash/Apple/Apple.yaml" and a space in a name becomes %20 in both
            // places. A null or blank name yields Bm7Base + "Clash//.yaml".
            var n = (name ?? "").Trim();
            return Bm7Base + "Clash/" + Uri.EscapeDataString(n) + "/" + Uri.EscapeDataString(n) + ".yaml";
        }

        public static string CheckUrlFor(string name)
        {
            var n = (name ?? "").Trim();
            // Lookup order is the CheckUrlMap table, then KnownServices.GuessCheckUrl, then a
            // guessed host; the table ignores case, so "youtube" finds the "YouTube" entry.
            if (CheckUrlMap.TryGetValue(n, out var mapped)) return mapped;

            var guessed = KnownServices.GuessCheckUrl(n);
            if (!string.IsNullOrEmpty(guessed)) return guessed;
            // The empty check comes after the guess, so GuessCheckUrl still receives an empty
            // name; only when it returns nothing does an empty name give "" instead of a host with
            // no name in it.
            if (n.Length == 0) return "";
            return "https://www." + n.ToLowerInvariant() + ".com/";
        }

        /// <summary>
        /// Built from VersionInfo.DataUserDir on every access; LoadNewestTemplates reads the
        /// manifest only from this path.
        /// </summary>
        public static string TemplatesPath => Path.Combine(VersionInfo.DataUserDir, "templates.json");

        /// <summary>
        /// Yielded in priority order and read lazily, so All stops probing as soon as one path
        /// parses to a non-empty list. The first path is an entry named rules in the user data
        /// folder, and the last one lives under the install root.
        /// </summary>
        private static IEnumerable<string> LegacyCatalogPaths
        {
            get
            {
                yield return Path.Combine(VersionInfo.DataUserDir, "rules");
                yield return Path.Combine(VersionInfo.DataUserDir, "blackmatrix7+www.txt");
                yield return Path.Combine(VersionInfo.InstallRoot, "Data", "blackmatrix7+www.txt");
            }
        }

        public static IReadOnlyList<BlackMatrixService> All()
        {
            // Returning the cached list means the disk is read at most once per Reset; the three
            // sources below are consulted only on the first call.
            if (_cache != null) return _cache;

            // 1) манифест templates.json, если он есть и не пуст.
            var manifest = LoadNewestTemplates(out var manifestDate);
            // A missing, unreadable, unparsable or itemless manifest comes back as null, so each
            // of those cases falls through to the legacy files.
            if (manifest != null && manifest.Count > 0)
            {
                _cacheDate = manifestDate;
                return _cache = manifest;
            }

            // 2) старые файлы каталога (сначала Data/rules, затем старые форматы).
            foreach (var p in LegacyCatalogPaths)
            {
                // A path that cannot be read or parsed is skipped by the empty catch and the next
                // one is tried. If every path fails, the built-in Services array is deduplicated
                // ignoring case, sorted, and each name turned into an entry through ClashUrlFor
                // and CheckUrlFor.
                try
                {
                    if (!File.Exists(p)) continue;
                    var list = ParseCatalog(File.ReadAllText(p));
                    // Legacy files carry no date, so _cacheDate stays empty and LoadedDate returns
                    // "".
                    if (list != null && list.Count > 0) return _cache = list;
                }
                catch { }
            }

            // 3) встроенный запасной список (когда файлы отсутствуют).
            return _cache = Services.Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                .Select(s => new BlackMatrixService
                {
                    Name     = s,
                    ClashUrl = ClashUrlFor(s),
                    CheckUrl = CheckUrlFor(s),
                }).ToList();
        }

        /// <summary>
        /// Offers only entries that are not hidden, have a rule-file URL (manifest domain_set items
        /// without a classical file have none) and do not carry the one Id excluded here; that Id
        /// comparison ignores case.
        /// </summary>
        public static IEnumerable<BlackMatrixService> Pickable() =>
            All().Where(s => !s.Hidden &&
                             !string.IsNullOrEmpty(s.ClashUrl) &&
                             !string.Equals(s.Id, "AdGuardSDNSFilter/Direct", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Calling All first makes sure the cache, and with it the date, is loaded before the date
        /// is read.
        /// </summary>
        public static string LoadedDate { get { All(); return _cacheDate; } }

        // Сбрасывает кэш, чтобы следующий вызов All() перечитал каталог с диска.
        public static void Reset()
        {
            // Both fields are cleared together so a later LoadedDate cannot report the date of a
            // catalog that is no longer cached.
            _cache     = null;
            _cacheDate = "";
        }

        /// <summary>
        /// Returns null for a missing file, an empty item list or any exception, leaving date as ""
        /// in all those cases; date is assigned only once a non-empty list has been parsed.
        /// </summary>
        private static List<BlackMatrixService> LoadNewestTemplates(out string date)
        {
            date = "";
            try
            {
                if (!File.Exists(TemplatesPath)) return null;
                var list = ParseTemplates(File.ReadAllText(TemplatesPath, Encoding.UTF8), out var parsedDate);
                // An empty item list counts as no manifest, so All falls back to the legacy files.
                if (list == null || list.Count == 0) return null;
                date = parsedDate;
                return list;
            }
            catch { return null; }
        }

        // Манифест templates.json: {"date","base","items":[{id,name,src,files:{clash,...},
        //   rest:{...},classical,domain_set,check,title:{ru,en},
        //   desc:{ru,en},category,tags,sample,updated,hidden,stats:{domains,suffixes,keywords,cidr,cidr6,asn}}]}
        public static List<BlackMatrixService> ParseTemplates(string json, out string date)
        {
            date = "";
            // Returning null rather than an empty list lets All treat a blank manifest exactly
            // like a missing one.
            if (string.IsNullOrWhiteSpace(json)) return null;
            object root = TorvelioApi.ParseJson(json);

            date = TorvelioApi.Str(root, "date");
            // Relative file paths from the items are appended to this base. A base of "rule/x"
            // gets its trailing slash on the next line, so an item file "a.yaml" resolves to the
            // fixed host prefix plus "rule/x/a.yaml".
            var baseUrl = "https://api.torvelio.dev/" + TorvelioApi.Str(root, "base");
            if (!baseUrl.EndsWith("/")) baseUrl += "/";

            var list = new List<BlackMatrixService>();
            // Ids are unique ignoring case; the first item with a given id wins and later
            // duplicates are dropped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in TorvelioApi.Arr(root, "items"))
            {
                var id   = TorvelioApi.Str(raw, "id");
                // Name falls back to the id; items without an id are skipped on the next line even
                // though the name was already read.
                var name = TorvelioApi.Str(raw, "name"); if (name.Length == 0) name = id;
                if (id.Length == 0 || !seen.Add(id)) continue;

                // An explicit classical path wins. A domain_set item without one keeps an empty
                // ClashUrl, which Pickable later filters out, while any other item falls back to
                // files.clash.
                var classical = TorvelioApi.Str(raw, "classical");
                var files     = TorvelioApi.Obj(raw, "files");
                var rest      = TorvelioApi.Obj(raw, "rest");
                // Без classical и не domain_set — берём files.clash.
                if (classical.Length == 0 && !TorvelioApi.Bool(raw, "domain_set"))
                    classical = TorvelioApi.Str(files, "clash");

                var t = TorvelioApi.Obj(raw, "title");
                var d = TorvelioApi.Obj(raw, "desc");
                // ClashUrl stays "" when no classical path was found, rather than becoming the
                // bare base URL.
                var s = new BlackMatrixService
                {
                    Id       = id,
                    Name     = name,
                    Src      = TorvelioApi.Str(raw, "src"),
                    ClashUrl = classical.Length > 0 ? baseUrl + classical : "",
                    CheckUrl = TorvelioApi.Str(raw, "check"),
                    TitleRu  = TorvelioApi.Str(t, "ru"),
                    TitleEn  = TorvelioApi.Str(t, "en"),
                    DescRu   = TorvelioApi.Str(d, "ru"),
                    DescEn   = TorvelioApi.Str(d, "en"),
                    Category = TorvelioApi.Str(raw, "category"),
                    Updated  = TorvelioApi.Str(raw, "updated"),
                    Hidden   = TorvelioApi.Bool(raw, "hidden"),
                };
                // Only non-empty string values are kept; numbers or nested objects inside tags or
                // sample are ignored.
                foreach (var tag in TorvelioApi.Arr(raw, "tags"))
                    if (tag is string str && str.Length > 0) s.Tags.Add(str);
                foreach (var smp in TorvelioApi.Arr(raw, "sample"))
                    if (smp is string str && str.Length > 0) s.Sample.Add(str);

                // Each of the six counters is read separately from the stats object through
                // TorvelioApi.Int, so an item without stats still gets every counter assigned.
                var st = TorvelioApi.Obj(raw, "stats");
                s.Domains  = TorvelioApi.Int(st, "domains");
                s.Suffixes = TorvelioApi.Int(st, "suffixes");
                s.Keywords = TorvelioApi.Int(st, "keywords");
                s.Cidr     = TorvelioApi.Int(st, "cidr");
                s.Cidr6    = TorvelioApi.Int(st, "cidr6");
                s.Asn      = TorvelioApi.Int(st, "asn");

                // Every string value in files and rest becomes an absolute URL in OtherUrls,
                // including files.clash, so ForUrl can match any format of the set. Empty or
                // non-string values are skipped and a missing group is passed over.
                foreach (var group in new[] { files, rest })
                {
                    if (group == null) continue;
                    foreach (var kv in group)
                    {
                        var rel = kv.Value as string;
                        if (!string.IsNullOrEmpty(rel)) s.OtherUrls.Add(baseUrl + rel);
                    }
                }
                list.Add(s);
            }
            // No usable item gives null, the same signal as a blank manifest.
            if (list.Count == 0) return null;
            // Sorting by name ignoring case makes the list order independent of the order of items
            // in the manifest.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>Карточка по URL источника: ищет и в основных ссылках, и во всех форматных
        /// (files/rest).</summary>
        public static BlackMatrixService ForUrl(string url)
        {
            // Blank input returns null without touching the catalog; otherwise All loads the
            // catalog if it is not cached yet.
            var u = (url ?? "").Trim();
            if (u.Length == 0) return null;
            var all = All();
            // Two passes: every entry's ClashUrl is checked before any OtherUrls, so a primary URL
            // match always beats a format URL belonging to another entry. Matching is whole-string
            // and ignores case, and only the argument is trimmed.
            foreach (var s in all)
                if (string.Equals(s.ClashUrl, u, StringComparison.OrdinalIgnoreCase)) return s;
            foreach (var s in all)
                foreach (var o in s.OtherUrls)
                    if (string.Equals(o, u, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>Имя набора из любого URL источника: точное совпадение — по каталогу,
        /// иначе — по имени файла (blackmatrix7: .../rule/Clash/<Имя>/<Имя>.yaml ->
        /// <Имя>, torvelio.list -> torvelio). Если имя определить нельзя — fallback.</summary>
        public static string NameForUrl(string url, string fallback = "")
        {
            // A catalog hit returns the entry's name; only URLs the catalog does not know are
            // parsed by hand below.
            var svc = ForUrl(url);
            if (svc != null) return svc.Name;

            try
            {
                var u = (url ?? "").Trim();
                if (u.Length == 0) return fallback;
                // Query and fragment are cut first and trailing slashes dropped, so
                // ".../Foo/Foo.yaml?x=1" and ".../Foo/Foo.yaml/" both end in the segment
                // "Foo.yaml".
                var q = u.IndexOfAny(new[] { '?', '#' });
                if (q >= 0) u = u.Substring(0, q);
                u = u.TrimEnd('/');

                var segs = u.Split('/');
                // The last segment is unescaped and its extension removed, so
                // ".../Clash/Foo/Foo.yaml" gives "Foo" and ".../Foo.list" also gives "Foo".
                var file = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(segs[segs.Length - 1]));
                // Последний сегмент — rules: берём имя папки двумя уровнями выше.
                if (string.Equals(file, "rules", StringComparison.OrdinalIgnoreCase) && segs.Length >= 3)
                    file = Uri.UnescapeDataString(segs[segs.Length - 3]);

                // Варианты одного набора (AppleProxy_Classical и т.п.) — к одному ключу.
                foreach (var suf in new[] { "_Classical", "_Domain", "_Resolve", "_No_Resolve" })
                    if (file.EndsWith(suf, StringComparison.OrdinalIgnoreCase))
                        file = file.Substring(0, file.Length - suf.Length);

                // A name that ends up blank, for example from a URL made only of slashes, returns
                // fallback; any exception while parsing does the same.
                return string.IsNullOrWhiteSpace(file) ? fallback : file;
            }
            catch { return fallback; }
        }

        /// <summary>Старый источник (raw.githubusercontent / cdn.jsdelivr / torvelio.dev/data/awg-panel)
        /// -> зеркальный URL torvelio. Если набор есть в каталоге — его ClashUrl.</summary>
        public static string MigrateUrl(string url)
        {
            // Blank input comes back as the trimmed empty string, not as null.
            var u = (url ?? "").Trim();
            if (u.Length == 0) return u;

            // The three known prefixes are tried in order and the first match is rewritten onto
            // its base; a URL that matches none passes through unchanged.
            var migrated = SwapPrefix(u, "raw.githubusercontent.com/blackmatrix7/ios_rule_script/master/rule/", Bm7Base)
                        ?? SwapPrefix(u, "cdn.jsdelivr.net/gh/blackmatrix7/ios_rule_script@master/rule/", Bm7Base)
                        ?? SwapPrefix(u, "torvelio.dev/data/awg-panel/rules/", TorvelioRulesBase)
                        ?? u;

            // If the rewritten URL belongs to a catalog entry, even only through its OtherUrls,
            // that entry's ClashUrl is returned instead, so a format URL is normalised to the main
            // rule file. An entry without a ClashUrl leaves the rewritten URL in place.
            var svc = ForUrl(migrated);
            if (svc == null || string.IsNullOrEmpty(svc.ClashUrl)) return migrated;
            return svc.ClashUrl;
        }

        /// <summary>
        /// Each of the four scheme and www variants gets a case-insensitive prefix test; on a match
        /// everything after the old host path is appended to newBase, so an old prefix followed by
        /// "Clash/Foo/Foo.yaml" becomes Bm7Base + "Clash/Foo/Foo.yaml". Returning null when no
        /// variant matches lets callers chain alternatives with ??.
        /// </summary>
        private static string SwapPrefix(string url, string oldHostPath, string newBase)
        {
            // http/https и www. — без разницы.
            foreach (var scheme in new[] { "https://", "http://", "https://www.", "http://www." })
                if (url.StartsWith(scheme + oldHostPath, StringComparison.OrdinalIgnoreCase))
                    return newBase + url.Substring(scheme.Length + oldHostPath.Length);
            return null;
        }

        /// <summary>
        /// Reads a line-based list in which each line holds a name, a check URL and a rule URL
        /// separated by '|'; the last two fields are optional and anything after the third field is
        /// ignored.
        /// </summary>
        public static IReadOnlyList<BlackMatrixService> ParseCatalog(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;
            var list = new List<BlackMatrixService>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool inComment = false;

            // CRLF is folded to LF before splitting and every line is trimmed, so files with
            // either line ending parse alike.
            foreach (var raw in content.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                // Lines starting with # are dropped before the block-comment state is checked, so
                // they are ignored both inside and outside a <!-- --> block.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;

                // A line opening with <!-- is skipped; if it does not also contain -->, every
                // following line is skipped up to and including the first one that does.
                if (!inComment && line.StartsWith("<!--", StringComparison.Ordinal))
                {
                    if (!line.Contains("-->")) inComment = true;
                    continue;
                }
                if (inComment)
                {
                    if (line.Contains("-->")) inComment = false;
                    continue;
                }

                var parts = line.Split('|');
                var name  = parts[0].Trim();
                var checkUrl    = parts.Length > 1 ? parts[1].Trim() : "";
                var clashUrl  = parts.Length > 2 ? parts[2].Trim() : "";
                // Names are unique ignoring case; the first occurrence keeps its URLs and later
                // duplicates are dropped.
                if (name.Length == 0 || !seen.Add(name)) continue;

                // A given rule URL only goes through MigrateUrlNoCatalog, because MigrateUrl calls
                // ForUrl and so All, which would start loading the catalog again while this parse
                // is still running inside All. Without a rule URL, ClashUrlFor builds the default
                // one from the name.
                list.Add(new BlackMatrixService
                {
                    Name     = name,
                    ClashUrl = clashUrl.Length > 0 ? MigrateUrlNoCatalog(clashUrl) : ClashUrlFor(name),
                    CheckUrl = checkUrl,
                });
            }

            // Null for a file with no entries makes All move on to the next legacy path.
            if (list.Count == 0) return null;
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// Applies two of MigrateUrl's prefix rewrites without any catalog lookup, so it can run
        /// while the cache is still empty.
        /// </summary>
        private static string MigrateUrlNoCatalog(string url)
        {
            return SwapPrefix(url, "raw.githubusercontent.com/blackmatrix7/ios_rule_script/master/rule/", Bm7Base)
                ?? SwapPrefix(url, "torvelio.dev/data/awg-panel/rules/", TorvelioRulesBase)
                ?? url;
        }

        // Дата каталога: yyyy-MM-dd или dd.MM.yyyy; всё до "<!--" отбрасывается.
        public static DateTime? ParseDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var text = s.Trim();
            var mark = text.IndexOf("<!--", StringComparison.Ordinal);
            // The +4 skips the marker itself; text before it is discarded and the remainder is
            // trimmed.
            if (mark >= 0) text = text.Substring(mark + 4).Trim();

            // The first ten characters must match yyyy-MM-dd exactly, so text after an ISO date is
            // allowed, while a string shorter than ten characters is tried as a whole.
            var head = text.Length >= 10 ? text.Substring(0, 10) : text;
            if (DateTime.TryParseExact(head, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var iso))
                return iso;

            // Otherwise the leading run of digits and dots is collected and must match dd.MM.yyyy
            // exactly, with a two-digit day and month; a space or letter ends the run, and a
            // single-digit day or any other shape gives null.
            var sb = new StringBuilder();
            foreach (var ch in text)
            {
                if (!char.IsDigit(ch) && ch != '.') break;
                sb.Append(ch);
            }
            if (!DateTime.TryParseExact(sb.ToString(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dotted))
                return null;
            return dotted;
        }

        /// <summary>
        /// A case-insensitive table consulted first by CheckUrlFor; several set names point to the
        /// same page, and names absent here fall through to GuessCheckUrl and then to the guessed
        /// www host.
        /// </summary>
        private static Dictionary<string,string> CheckUrlMap { get; } =
            new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
            {
                // социальные и медиа
                { "Instagram",       "https://www.instagram.com/" },
                { "Threads",         "https://www.threads.net/" },
                { "Facebook",        "https://www.facebook.com/" },
                { "YouTube",         "https://www.youtube.com/" },
                { "YouTubeMusic",    "https://music.youtube.com/" },
                { "Google",          "https://www.google.com/" },
                { "GoogleDrive",     "https://drive.google.com/" },
                { "GoogleEarth",     "https://earth.google.com/" },
                { "Telegram",        "https://web.telegram.org/" },
                { "TelegramNL",      "https://web.telegram.org/" },
                { "TelegramSG",      "https://web.telegram.org/" },
                { "TelegramUS",      "https://web.telegram.org/" },
                { "Whatsapp",        "https://web.whatsapp.com/" },
                { "Discord",         "https://discord.com/app" },
                { "Twitter",         "https://x.com/" },
                { "TikTok",          "https://www.tiktok.com/" },
                { "Reddit",          "https://www.reddit.com/" },
                { "OpenAI",          "https://chatgpt.com/" },
                { "Claude",          "https://claude.ai/" },
                { "Anthropic",       "https://claude.ai/" },
                { "Civitai",         "https://civitai.com/" },
                { "Netflix",         "https://www.netflix.com/" },
                { "Disney",          "https://www.disneyplus.com/" },
                { "Hulu",            "https://www.hulu.com/" },
                { "HBO",             "https://www.max.com/" },
                { "Spotify",         "https://open.spotify.com/" },
                { "SoundCloud",      "https://soundcloud.com/" },
                { "Deezer",          "https://www.deezer.com/" },
                { "TIDAL",           "https://tidal.com/" },
                { "Twitch",          "https://www.twitch.tv/" },
                { "Vimeo",           "https://vimeo.com/" },
                { "Dailymotion",     "https://www.dailymotion.com/" },
                // соцсети
                { "Pinterest",       "https://www.pinterest.com/" },
                { "LinkedIn",        "https://www.linkedin.com/" },
                { "Tumblr",          "https://www.tumblr.com/" },
                { "Pixiv",           "https://www.pixiv.net/" },
                // разработка
                { "GitHub",          "https://github.com/" },
                { "GitLab",          "https://gitlab.com/" },
                { "GitBook",         "https://www.gitbook.com/" },
                { "Docker",          "https://hub.docker.com/" },
                { "Notion",          "https://www.notion.so/" },
                { "Figma",           "https://www.figma.com/" },
                { "Slack",           "https://slack.com/" },
                { "Zoom",            "https://zoom.us/" },
                { "Dropbox",         "https://www.dropbox.com/" },
                { "OneDrive",        "https://onedrive.live.com/" },
                { "iCloud",          "https://www.icloud.com/" },
                // вендоры и корпорации
                { "Microsoft",       "https://www.microsoft.com/" },
                { "Apple",           "https://www.apple.com/" },
                { "AppStore",        "https://apps.apple.com/" },
                { "AppleMusic",      "https://music.apple.com/" },
                { "AppleTV",         "https://tv.apple.com/" },
                { "AppleNews",       "https://apple.news/" },
                { "Amazon",          "https://www.amazon.com/" },
                { "AmazonPrimeVideo","https://www.primevideo.com/" },
                { "eBay",            "https://www.ebay.com/" },
                { "PayPal",          "https://www.paypal.com/" },
                { "Steam",           "https://store.steampowered.com/" },
                { "Speedtest",       "https://www.speedtest.net/" },
                { "Wikimedia",       "https://www.wikipedia.org/" },
                { "Protonmail",      "https://mail.proton.me/" },
                // мессенджеры / соцсети других стран
                { "Line",            "https://line.me/" },
                { "KakaoTalk",       "https://www.kakaocorp.com/" },
                { "Naver",           "https://www.naver.com/" },
                { "Yandex",          "https://ya.ru/" },
                { "VK",              "https://vk.com/" },
                { "Mailru",          "https://mail.ru/" },
                // новостные / медиа
                { "Bahamut",         "https://www.gamer.com.tw/" },
                { "BBC",             "https://www.bbc.com/" },
                { "CNN",             "https://www.cnn.com/" },
                { "NYTimes",         "https://www.nytimes.com/" },
                { "Bloomberg",       "https://www.bloomberg.com/" },
                { "Duckduckgo",      "https://duckduckgo.com/" },
                // IT / сервисы
                { "Cloudflare",      "https://www.cloudflare.com/" },
                { "Nvidia",          "https://www.nvidia.com/" },
                { "Intel",           "https://www.intel.com/" },
                { "AMD",             "https://www.amd.com/" },
                { "Tesla",           "https://www.tesla.com/" },
                { "Jetbrains",       "https://www.jetbrains.com/" },
                { "Python",          "https://www.python.org/" },
                { "Npmjs",           "https://www.npmjs.com/" },
                { "Jsdelivr",        "https://www.jsdelivr.com/" },
                { "Ubuntu",          "https://ubuntu.com/" },
                { "Mozilla",         "https://www.mozilla.org/" },
                { "Opera",           "https://www.opera.com/" },
                { "Vercel",          "https://vercel.com/" },
                { "Heroku",          "https://www.heroku.com/" },
                { "DigitalOcean",    "https://www.digitalocean.com/" },
                // финтех / корп
                { "Salesforce",      "https://www.salesforce.com/" },
                { "Atlassian",       "https://www.atlassian.com/" },
                { "Oracle",          "https://www.oracle.com/" },
                { "IBM",             "https://www.ibm.com/" },
                { "TeamViewer",      "https://www.teamviewer.com/" },
                // прочее популярное
                { "Duolingo",        "https://www.duolingo.com/" },
                { "IMDB",            "https://www.imdb.com/" },
                { "Imgur",           "https://imgur.com/" },
                { "OKX",             "https://www.okx.com/" },
                { "Zalo",            "https://zalo.me/" },
                { "WeTV",            "https://wetv.vip/" },
                { "Emby",            "https://emby.media/" },
                { "MEGA",            "https://mega.nz/" },
                { "Quora",           "https://www.quora.com/" },
                { "Signal",          "https://signal.org/" },
                { "Bing",            "https://www.bing.com/" },
                { "Copilot",         "https://copilot.microsoft.com/" },
                { "MicrosoftEdge",   "https://www.microsoft.com/edge" },
                { "iQIYIIntl",       "https://www.iq.com/" },
            };

        // Список наборов из blackmatrix7/ios_rule_script (master/rule).
        private static readonly string[] Services = new[] {
            "115", "12306", "1337x", "17173", "178", "17zuoye", "2KGames", "360", "36kr", "3Type",
            "3dm", "4399", "4Paradigm", "4chan", "51Job", "51nod", "56", "58TongCheng", "6JianFang", "6park",
            "8btc", "9News", "9to5", "ABC", "AFP", "ALJazeera", "AMD", "AMP", "AOL", "APKCombo",
            "ATTWatchTV", "Abema", "AbemaTV", "AcFun", "Accuweather", "Acer", "Acplay", "Actalis", "AdColony", "AdGuardSDNSFilter",
            "AddToAny", "Addthis", "Adidas", "Adobe", "AdobeActivation", "Advertising", "AdvertisingLite", "AdvertisingMiTV", "AdvertisingTest", "Aerogard",
            "Afdian", "Agora", "AiQiCha", "AirChina", "AirWick", "Akamai", "Ali213", "AliPay", "Alibaba", "All4",
            "Amazon", "AmazonCN", "AmazonIP", "AmazonPrimeVideo", "AmazonTrust", "Americasvoice", "AnTianKeJi", "Anaconda", "AnandTech", "Android",
            "Anime", "Anjuke", "Anonv", "Anthropic", "Antutu", "Apifox", "Apkpure", "AppLovin", "AppStore", "Apple",
            "AppleDaily", "AppleDev", "AppleFirmware", "AppleHardware", "AppleID", "AppleMail", "AppleMedia", "AppleMusic", "AppleNews", "AppleProxy",
            "AppleTV", "Arphic", "Asahi", "AsianMedia", "Assassin'sCreed", "Atlassian", "Atomdata", "BBC", "BMW", "BOC",
            "BOCOM", "Bahamut", "BaiDuTieBa", "BaiFenDian", "BaiShanYunKeJi", "Baidu", "BaoFengYingYin", "BardAI", "Battle", "BeStore",
            "Beats", "BesTV", "Bestbuy", "BianFeng", "BiliBili", "BiliBiliIntl", "Binance", "Bing", "Blizzard", "BlockHttpDNS",
            "Bloomberg", "Blued", "BoXun", "Bootcss", "BrightCove", "BritboxUK", "Buypass", "ByteDance", "CAS", "CBS",
            "CCB", "CCTV", "CEB", "CETV", "CGB", "CHT", "CIBN", "CKJR", "CMB", "CNKI",
            "CNN", "CNNIC", "CSDN", "CWSeed", "CableTV", "CaiNiao", "CaiXinChuanMei", "Cake", "Camera360", "Canon",
            "ChengTongWangPan", "China", "ChinaDNS", "ChinaIPs", "ChinaIPsBGP", "ChinaMax", "ChinaMaxNoIP", "ChinaMaxNoMedia", "ChinaMedia", "ChinaMobile",
            "ChinaNews", "ChinaNoMedia", "ChinaTelecom", "ChinaTest", "ChinaUnicom", "Chromecast", "ChuangKeTie", "ChunYou", "Cisco", "Civitai",
            "Classic", "Claude", "Cloud", "Cloudflare", "Cloudflarecn", "Clubhouse", "ClubhouseIP", "Cnet", "Collabora", "Comodo",
            "Contentful", "Coolapk", "Copilot", "Crypto", "Cryptocurrency", "CyberTrust", "DAZN", "DMM", "DNS", "DaMai",
            "Dailymail", "Dailymotion", "DanDanZan", "Dandanplay", "DangDang", "Dedao", "Deepin", "Deezer", "Dell", "Developer",
            "DiDi", "DiLianWangLuo", "DiSiFanShi", "DiabloIII", "DianCeWangKe", "DigiCert", "DigitalOcean", "DingTalk", "DingXiangYuan", "Direct",
            "Discord", "DiscoveryPlus", "Disney", "Disqus", "Docker", "Domob", "Dood", "DouBan", "DouYin", "Douyu",
            "Download", "Dropbox", "DtDNS", "Dubox", "Duckduckgo", "DuoWan", "Duolingo", "DynDNS", "Dynu", "EA",
            "EHGallery", "EastMoney", "EasyPrivacy", "Electron", "Eleme", "Embl", "Emby", "Emojipedia", "EncoreTVB", "Entrust",
            "Epic", "Espn", "FOXNOW", "FOXPlus", "Facebook", "FanFou", "FangZhengDianZi", "Faronics", "FeiZhu", "FengHuangWang",
            "FengXiaWangLuo", "Figma", "Fiio", "FindMy", "FitnessPlus", "FlipBoard", "Flurry", "Fox", "FreeCodeCamp", "FuboTV",
            "Funshion", "Game", "GaoDe", "Garena", "Geely", "Gettyimages", "Gigabyte", "GitBook", "GitHub", "GitLab",
            "Gitee", "Global", "GlobalMedia", "GlobalScholar", "GlobalSign", "Gog", "Google", "GoogleDrive", "GoogleEarth", "GoogleFCM",
            "GoogleSearch", "GoogleVoice", "GovCN", "Gucci", "GuiGuDongLi", "HBO", "HBOAsia", "HBOHK", "HBOUSA", "HKBN",
            "HKOpenTV", "HKedcity", "HP", "HWTV", "HaiNanHangKong", "HamiVideo", "HanYi", "HashiCorp", "Haveibeenpwned", "HeMa",
            "Hearthstone", "HeroesoftheStorm", "Heroku", "HibyMusic", "Hijacking", "Himalaya", "Hkgolden", "HoYoverse", "Hpplay", "HuYa",
            "HuaShuTV", "HuanJu", "Huawei", "Huffpost", "Hulu", "HuluJP", "HuluUSA", "HunanTV", "Hupu", "IBM",
            "ICBC", "IKEA", "IMDB", "IPTVMainland", "IPTVOther", "ITV", "Identrust", "Imgur", "Instagram", "Intel",
            "Intercom", "JOOX", "Japonx", "Jetbrains", "Jfrog", "JiGuangTuiSong", "JianGuoYun", "JianShu", "JinJiangWenXue", "JingDong",
            "Jquery", "Jsdelivr", "JueJin", "Jwplayer", "KKBOX", "KKTV", "KakaoTalk", "Kantv", "Keep", "KingSmith",
            "Kingsoft", "KouDaiShiShang", "Ku6", "KuKeMusic", "KuaiDi100", "KuaiShou", "KuangShi", "KugouKuwo", "LG", "Lan",
            "LanZouYun", "LastFM", "LastPass", "LeJu", "LeTV", "Lenovo", "LiTV", "LianMeng", "Limelight", "Line",
            "LineTV", "Linguee", "LinkedIn", "Linux", "LivePerson", "Logitech", "LondonReal", "LuDaShi", "LvMiLianChuang", "MEGA",
            "MIUIPrivacy", "MOMOShop", "MOOV", "Mail", "Mailru", "Majsoul", "Manorama", "Maocloud", "Marketing", "McDonalds",
            "MeWatch", "MeiTu", "MeiTuan", "MeiZu", "MiWu", "Microsoft", "MicrosoftEdge", "Migu", "MingLueZhaoHui", "Mogujie",
            "Mojitianqi", "Movefree", "Mozilla", "My5", "NBC", "NGA", "NGAA", "NTPService", "NYPost", "NYTimes",
            "NaSDDNS", "Naver", "NaverTV", "NetEase", "NetEaseMusic", "Netflix", "Niconico", "Nike", "Nikkei", "Nintendo",
            "NivodTV", "Notion", "NowE", "Npmjs", "Nvidia", "OKX", "OP", "OPPO", "Olevod", "OneDrive",
            "OnePlus", "OpenAI", "Opera", "Oracle", "Oreilly", "Origin", "OuPeng", "Overcast", "Overwatch", "PBS",
            "PCCW", "PChome", "PChomeTW", "PPTV", "PSBC", "Pandora", "PandoraTV", "ParamountPlus", "Patreon", "PayPal",
            "Peacock", "Picacg", "Picsee", "PikPak", "Pinduoduo", "PingAn", "Pinterest", "Pixiv", "Pixnet", "PlayStation",
            "PotatoChat", "PrimeVideo", "Privacy", "PrivateTracker", "Protonmail", "Proxy", "ProxyLite", "Pubmatic", "Purikonejp", "Python",
            "QiNiuYun", "QingCloud", "Qobuz", "Qualcomm", "QuickConnect", "Qyyjt", "RTHK", "Rakuten", "Rarbg", "Razer",
            "Reabble", "Reddit", "RemoteDesktop", "Riot", "Rockstar", "RuanMei", "SFExpress", "SMG", "SMZDM", "STUN",
            "Salesforce", "Samsung", "Scaleflex", "Scholar", "Sectigo", "ShangHaiJuXiao", "Shanling", "Sharethis", "ShenMa", "ShiJiChaoXing",
            "ShiNongZhiKe", "Shopee", "Shopify", "Sina", "Siri", "SkyGO", "Slack", "SlideShare", "Sling", "SmarTone",
            "Snap", "Sohu", "Sony", "SouFang", "SoundCloud", "SourceForge", "Spark", "Speedtest", "Spotify", "Stackexchange",
            "StarCraftII", "Starbucks", "Steam", "SteamCN", "Stripe", "SuNing", "SublimeText", "SuiShiChuanMei", "Supercell", "Synology",
            "SystemOTA", "TCL", "TIDAL", "TVB", "TVer", "TaiKang", "TaiWanGood", "TaiheMusic", "TapTap", "TeamViewer",
            "Teambition", "Teams", "Telegram", "TelegramNL", "TelegramSG", "TelegramUS", "Tencent", "TencentVideo", "TeraBox", "Tesla",
            "TestFlight", "ThomsonReuters", "Threads", "TianTianKanKan", "TianWeiChengXin", "TianYaForum", "TigerFintech", "TikTok", "Tmdb", "TongCheng",
            "TrustWave", "TruthSocial", "Tumblr", "Twitch", "Twitter", "U17", "UBI", "UC", "UCloud", "UKMedia",
            "UPYun", "USMedia", "Ubisoft", "Ubuntu", "Udacity", "UnionPay", "Unity", "VISA", "VK", "VOA",
            "Vancl", "Vercel", "Verisign", "Verizon", "VidolTV", "VikACG", "Viki", "Vimeo", "VipShop", "ViuTV",
            "Vivo", "Voxmedia", "W3schools", "WIX", "WanKaHuanJu", "WanMeiShiJie", "Wanfang", "WangSuKeJi", "WangXinKeJi", "WeChat",
            "WeTV", "WeType", "WeiZhiYunDong", "Weibo", "WenJuanXing", "Westerndigital", "Whatsapp", "WiFiMaster", "Wikimedia", "Wikipedia",
            "WildRift", "WoLai", "Wordpress", "WorldofWarcraft", "Wteam", "Xbox", "XiamiMusic", "XianYu", "XiaoGouKeJi", "XiaoHongShu",
            "XiaoMi", "XiaoYuanKeJi", "XieCheng", "XingKongWuXian", "XueErSi", "XueQiu", "Xunlei", "YYeTs", "Yandex", "YiChe",
            "YiXiaKeJi", "YiZhiBo", "YouMengChuangXiang", "YouTube", "YouTubeMusic", "YouZan", "Youku", "YuanFuDao", "YunFanJiaSu", "ZDNS",
            "Zalo", "Zee", "ZeeTV", "Zendesk", "ZhangYue", "ZhiYinManKe", "ZhiYunZhong", "Zhihu", "ZhihuAds", "ZhongGuoShiHua",
            "ZhongWeiShiJi", "ZhongXingTongXun", "ZhongYuanYiShang", "ZhuanZhuan", "Zoho", "aiXcoder", "eBay", "friDay", "iCloud", "iCloudPrivateRelay",
            "iFlytek", "iQIYI", "iQIYIIntl", "iTalkBB", "ifanr", "myTVSUPER", "zhanqi",
        };
    }
}
