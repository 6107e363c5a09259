/*
 * Counts DNS answers per calendar day in memory, keyed by tile, host, country code and company,
 * and keeps them in a tab-separated text file under the user data directory. Record, Reclassify,
 * Clear, Query and the KeepDomains and Since properties first call EnsureLoaded, which reads the
 * file lazily once. The changing members update the shared Days map, bump Version and set the
 * dirty flag. Save builds the file text on the caller's thread and writes it in a background task
 * chained after the previous write. Query folds a range of days into Snapshot rows for display,
 * with MaskOf and NormalizeMask building its host filter. The CompanyOf and CompanyDisplay helpers
 * turn hosts and network names into company names using built-in tables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Статистика DNS по дням и плиткам, для экрана «Статистика».
    /// </summary>
    public static class DnsStats
    {
        /// <summary>
        /// Trim keeps today and the 30 days before it, which is 31 day buckets.
        /// </summary>
        const int KeepDays = 31;
        /// <summary>
        /// Caps the number of distinct keys in one day's bucket. Once it is reached, Record folds
        /// new hosts into a nameless key, so the day grows only by rows without a host name.
        /// </summary>
        const int MaxKeysPerDay = 30000;
        /// <summary>
        /// Record saves only when more than this has passed since the last Save, so a burst of
        /// answers costs one disk write.
        /// </summary>
        static readonly TimeSpan SaveEvery = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Maps a day key (year*10000+month*100+day) to that day's cells, keyed by
        /// "tile\thost\tcc\tcompany". Keys are sorted ascending, so the first one is the oldest day
        /// and Query walks days oldest first.
        /// </summary>
        static readonly SortedDictionary<int, Dictionary<string, Cell>> Days =
            new SortedDictionary<int, Dictionary<string, Cell>>();
        /// <summary>
        /// Maps a country code to a display name, ignoring case. Record and the "#cc" lines of the
        /// file fill it, and every Save writes all of it back.
        /// </summary>
        static readonly Dictionary<string, string> CountryNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// _loaded guards the lazy load and also blocks Save until a load has succeeded. _dirty
        /// marks changes not yet saved.
        /// </summary>
        static bool _loaded, _dirty;
        /// <summary>
        /// Controls whether Record stores host names. It is persisted as the "#keep" line.
        /// </summary>
        static bool _keep = true;
        static DateTime _savedAt = DateTime.Now;
        /// <summary>
        /// Holds the most recent background write. Each new Save waits on it, so writes land in
        /// call order.
        /// </summary>
        static Task _lastWrite;

        public static event Action Changed;
        /// <summary>
        /// Goes up on every change, including each Record, which does not raise Changed. A screen
        /// can poll it to tell whether its Snapshot is stale.
        /// </summary>
        public static int Version { get; private set; }

        public enum Kind { Allowed, Rule, Stub, NoAddress }
        /// <summary>
        /// Counters for one key. N counts every answer, and Rule, Stub and Empty count the Rule,
        /// Stub and NoAddress kinds. Allowed answers have no counter and are derived as N minus the
        /// other three.
        /// </summary>
        sealed class Cell { public int N, Rule, Stub, Empty; }

        public static string FilePath
        {
            // The path is rebuilt from VersionInfo.DataUserDir on each call.
            get { return Path.Combine(VersionInfo.DataUserDir, "dnsstats.txt"); }
        }

        public static bool KeepDomains
        {
            get { EnsureLoaded(); return _keep; }
            set
            {
                EnsureLoaded();
                // Setting the same value returns early, with no version bump, save or event.
                if (_keep == value) return;
                _keep = value;
                if (!value)
                {
                    // Имена уже не пишем; схлопываем прежние в безымянные строки.
                    foreach (int day in Days.Keys.ToList())
                    {
                        // Turning names off rewrites every stored day. Each key loses its host
                        // field, and rows that then share a key are summed:
                        // "t1\ta.example.com\tcc\tco" and "t1\tb.example.com\tcc\tco" merge into
                        // one "t1\t\tcc\tco" cell. Turning names back on does not bring them back.
                        var fresh = new Dictionary<string, Cell>(StringComparer.Ordinal);
                        foreach (var kv in Days[day])
                        {
                            // Keys are built from Clean'ed parts that hold no tabs, so this split
                            // yields exactly four fields.
                            string[] p = kv.Key.Split('\t');
                            string key = p[0] + "\t\t" + p[2] + "\t" + p[3];
                            Cell c;
                            if (!fresh.TryGetValue(key, out c)) fresh[key] = c = new Cell();
                            Add(c, kv.Value);
                        }
                        Days[day] = fresh;
                    }
                }
                Version++;
                // Saves at once rather than waiting for the five-minute throttle, so the removed
                // names leave the file immediately.
                _dirty = true; Save();
                Changed?.Invoke();
            }
        }

        public static DateTime? Since
        {
            // Returns the earliest stored day, or null when nothing is stored.
            get { EnsureLoaded(); return Days.Count == 0 ? (DateTime?)null : DayDate(Days.Keys.First()); }
        }

        /// <summary>Учесть один ответ. Не делает сеть, пишет на диск не чаще раза в 5 минут.</summary>
        public static void Record(string tile, string host, Kind kind, string cc, string ccName, string company)
        {
            EnsureLoaded();
            DateTime now = DateTime.Now;
            int day = DayKey(now);
            Dictionary<string, Cell> bucket;
            // The first answer of a new day also runs Trim, which drops buckets older than 30
            // days. The only other pruning runs after loading.
            if (!Days.TryGetValue(day, out bucket)) { Days[day] = bucket = new Dictionary<string, Cell>(StringComparer.Ordinal); Trim(now); }
            // Clean strips tabs and line breaks from each part, so the key always splits into four
            // fields and each file line stays one record. With names off, the host field is empty.
            string key = Clean(tile) + "\t" + (_keep ? Clean(host) : "") + "\t" + Clean(cc) + "\t" + Clean(company);
            Cell c;
            if (!bucket.TryGetValue(key, out c))
            {
                // The cap applies only to a key not seen yet that day; existing keys keep
                // counting. Past the cap a named key is swapped for its nameless form, which is
                // reused if present and otherwise added even beyond the cap.
                if (bucket.Count >= MaxKeysPerDay)
                    key = Clean(tile) + "\t\t" + Clean(cc) + "\t" + Clean(company);
                if (!bucket.TryGetValue(key, out c)) bucket[key] = c = new Cell();
            }
            // Every kind increments N. An Allowed answer touches no other counter.
            Version++;
            c.N++;
            if (kind == Kind.Rule) c.Rule++;
            else if (kind == Kind.Stub) c.Stub++;
            else if (kind == Kind.NoAddress) c.Empty++;
            // A country name is stored only when both the code and the name are non-empty, and the
            // latest name wins.
            if (!string.IsNullOrEmpty(cc) && !string.IsNullOrEmpty(ccName)) CountryNames[cc] = Clean(ccName);
            _dirty = true;
            // Compares against the time of the last Save. Under a steady stream this saves about
            // every five minutes; if answers stop, unsaved ones wait for another trigger such as
            // SaveAndWait.
            if (now - _savedAt > SaveEvery) Save();
        }

        /// <summary>
        /// Ответы без адреса для этого имени задним числом переводим в заглушки.
        /// </summary>
        public static void Reclassify(string host)
        {
            EnsureLoaded();
            host = Clean(host);
            // A host that is empty after cleaning changes nothing, so nameless rows are never
            // touched.
            if (host.Length == 0) return;
            bool changed = false;
            // Scans every stored day, not just today, and only cells that still hold NoAddress
            // answers. A matching cell's whole Empty count moves to Stub, so N is unchanged and
            // those answers count as blocked from then on.
            foreach (var bucket in Days.Values)
                foreach (var kv in bucket)
                    if (kv.Value.Empty > 0)
                    {
                        string[] p = kv.Key.Split('\t');
                        // The comparison ignores case, so the host matches however its letters
                        // were recorded. Nameless keys have an empty second field and never match.
                        if (p.Length >= 2 && string.Equals(p[1], host, StringComparison.OrdinalIgnoreCase))
                        { kv.Value.Stub += kv.Value.Empty; kv.Value.Empty = 0; changed = true; }
                    }
            if (!changed) return;
            // Unlike KeepDomains and Clear, this does not save at once. The next Save writes the
            // change.
            Version++; _dirty = true;
            Changed?.Invoke();
        }

        public static void Clear()
        {
            EnsureLoaded();
            // Only the day buckets are cleared. Country names and the KeepDomains setting stay and
            // are written back by the Save below.
            Days.Clear();
            Version++;
            _dirty = true; Save();
            Changed?.Invoke();
        }

        public sealed class Row
        {
            public string Key = "";
            public string Name = "";
            /// <summary>
            /// Bump fills Blocked as Rule+Stub. Country rows get only N and leave the other
            /// counters at zero.
            /// </summary>
            public int N, Blocked, Rule, Stub, Empty;
            public Kind Main
            {
                // Stub wins a tie with Rule. Rule 3 and Stub 3 gives Stub, Rule 2 and Stub 0 gives
                // Rule, and both zero gives Allowed even when Empty is above zero. NoAddress is
                // never the main kind.
                get { return Stub >= Rule && Stub > 0 ? Kind.Stub : Rule > 0 ? Kind.Rule : Kind.Allowed; }
            }
        }

        public sealed class Snapshot
        {
            public int N, Rule, Stub, Empty;
            public List<Row> Domains = new List<Row>(), Tiles = new List<Row>(),
                             Companies = new List<Row>(), Countries = new List<Row>();
            public int Blocked { get { return Rule + Stub; } }
            /// <summary>
            /// NoAddress answers are excluded here, so Allowed + Blocked + Empty equals N.
            /// </summary>
            public int Allowed { get { return N - Rule - Stub - Empty; } }
            /// <summary>
            /// Holds the largest Rule+Stub total of a single day in the range, counting only rows
            /// that passed the filters. PeakDay is that day, or null if nothing was blocked.
            /// </summary>
            public int PeakBlocked;
            public DateTime? PeakDay;
            /// <summary>Есть запросы, но ни одного имени домена - запись имён была выключена.</summary>
            public bool HasNamelessOnly;
        }

        /// <summary>
        /// Срез статистики за последние days дней. tile - одна плитка, null - все.
        /// mask - отбор по имени домена; строки без имени при этом не учитываются.
        /// </summary>
        public static Snapshot Query(int days, string tile, Func<string, bool> mask = null)
        {
            EnsureLoaded();
            var s = new Snapshot();
            // With days = 7 the range is today and the six days before it. Zero or negative days
            // count as 1, meaning today only. Integer day keys order like dates, so a plain
            // comparison selects the range.
            int from = DayKey(DateTime.Today.AddDays(-(Math.Max(1, days) - 1)));
            // Domain and company rows merge ignoring case. Tile rows stay case-sensitive to match
            // the ordinal tile filter.
            var dom = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
            var tl = new Dictionary<string, Row>(StringComparer.Ordinal);
            var co = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
            var cc = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
            foreach (var bucket in Days.Where(d => d.Key >= from))
            {
                int blocked = 0;
                foreach (var kv in bucket.Value)
                {
                    string[] p = kv.Key.Split('\t');
                    // Keys that do not split into four fields are skipped.
                    if (p.Length < 4) continue;
                    if (tile != null && !string.Equals(p[0], tile, StringComparison.Ordinal)) continue;
                    // With a mask, nameless rows are skipped because they have no host to test.
                    // This also leaves them out of the totals and of the tile, company and country
                    // rows.
                    if (mask != null && (p[1].Length == 0 || !mask(p[1]))) continue;
                    var c = kv.Value;
                    s.N += c.N; s.Rule += c.Rule; s.Stub += c.Stub; s.Empty += c.Empty;
                    // Per-day blocked total, compared below to find the peak day.
                    blocked += c.Rule + c.Stub;
                    Bump(tl, p[0], p[0], c);
                    if (p[1].Length > 0) Bump(dom, p[1], p[1], c);
                    if (p[3].Length > 0) Bump(co, p[3], p[3], c);
                    // Countries count only allowed answers. A cell with N 10, Rule 2, Stub 1 and
                    // Empty 3 adds 4 to its country row; a cell with no allowed answers adds
                    // nothing.
                    int hits = c.N - c.Rule - c.Stub - c.Empty;
                    if (p[2].Length > 0 && hits > 0)
                    {
                        string name;
                        // Falls back to the code itself when no display name is known.
                        if (!CountryNames.TryGetValue(p[2], out name)) name = p[2];
                        Row r;
                        if (!cc.TryGetValue(p[2], out r)) cc[p[2]] = r = new Row { Key = p[2], Name = name };
                        r.N += hits;
                    }
                }
                // The strict comparison keeps the earliest day on a tie, since days are visited
                // oldest first.
                if (blocked > s.PeakBlocked) { s.PeakBlocked = blocked; s.PeakDay = DayDate(bucket.Key); }
            }
            s.Domains = Sorted(dom);
            s.Tiles = Sorted(tl);
            s.Companies = Sorted(co);
            s.Countries = Sorted(cc);
            // This is true when answers were counted but no row carried a host, as when names were
            // off for the whole range. With a mask it stays false, because nameless rows are
            // filtered out.
            s.HasNamelessOnly = s.N > 0 && s.Domains.Count == 0;
            return s;
        }

        /// <summary>Маски «*» и «?», без них - подстрока.</summary>
        public static Func<string, bool> MaskOf(string text)
        {
            string m = NormalizeMask(text);
            // An empty mask returns null, which Query treats as no filter.
            if (m.Length == 0) return null;
            // Without wildcards the test is a case-insensitive substring match: "example" matches
            // "a.example.com".
            if (m.IndexOf('*') < 0 && m.IndexOf('?') < 0)
                return h => h.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0;
            // Escaping turns * and ? into \* and \?, which are then mapped back to .* and . and
            // anchored at both ends so the whole host must match. "*.example.com" matches
            // "a.example.com" but not "example.com".
            var rx = new Regex("^" + Regex.Escape(m).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return h => rx.IsMatch(h);
        }

        /// <summary>
        /// В строку поиска могут вставить адрес страницы, а не хост: берём хост из ссылки
        /// и обрезаем путь.
        /// </summary>
        public static string NormalizeMask(string text)
        {
            string m = (text ?? "").Trim();
            Uri u;
            if (m.IndexOf("://", StringComparison.Ordinal) > 0 &&
                Uri.TryCreate(m, UriKind.Absolute, out u) && u.Host.Length > 0)
                m = u.Host;
            // Without a scheme, everything from the first slash on is dropped: "example.com/a/b"
            // becomes "example.com". A slash at position 0 is kept.
            int slash = m.IndexOf('/');
            if (slash > 0) m = m.Substring(0, slash);
            // Trimming the brackets turns a bracketed IPv6 host into the bare address. The result
            // is lowercased.
            return m.Trim('[', ']').ToLowerInvariant();
        }

        static void Bump(Dictionary<string, Row> map, string key, string name, Cell c)
        {
            Row r;
            // A row is created the first time a key is seen. Counters add up across cells and
            // days, and Blocked is recomputed after each addition.
            if (!map.TryGetValue(key, out r)) map[key] = r = new Row { Key = key, Name = name };
            r.N += c.N; r.Rule += c.Rule; r.Stub += c.Stub; r.Empty += c.Empty;
            r.Blocked = r.Rule + r.Stub;
        }

        static List<Row> Sorted(Dictionary<string, Row> map)
        {
            // Sorts by highest N first, breaking ties by name ignoring case, so equal rows keep a
            // steady order across refreshes.
            return map.Values.OrderByDescending(r => r.N).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static void EnsureLoaded()
        {
            if (_loaded) return;
            // This is set before reading. A failed load clears it again, so the next call retries
            // and Save does not replace the file meanwhile.
            _loaded = true;
            try
            {
                // A missing file leaves the stats empty but counts as loaded, so the first Save
                // creates it.
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    if (line.Length == 0) continue;
                    string[] p = line.Split('\t');
                    // Header lines: "#keep" restores the setting and "#cc" restores one country
                    // name. Other header lines such as "#v1" are skipped.
                    if (line[0] == '#')
                    {
                        if (p[0] == "#keep" && p.Length > 1) _keep = p[1] != "0";
                        else if (p[0] == "#cc" && p.Length > 2) CountryNames[p[1]] = p[2];
                        continue;
                    }
                    int day;
                    // A data line needs nine fields: the day, the four key parts and the four
                    // counters. Shorter lines, or lines whose day does not parse, are dropped
                    // silently.
                    if (p.Length < 9 || !int.TryParse(p[0], out day)) continue;
                    Dictionary<string, Cell> bucket;
                    if (!Days.TryGetValue(day, out bucket)) Days[day] = bucket = new Dictionary<string, Cell>(StringComparer.Ordinal);
                    string key = p[1] + "\t" + p[2] + "\t" + p[3] + "\t" + p[4];
                    Cell c;
                    // Repeated lines for the same day and key are summed. Counter fields that do
                    // not parse count as 0 through Int.
                    if (!bucket.TryGetValue(key, out c)) bucket[key] = c = new Cell();
                    c.N += Int(p[5]); c.Rule += Int(p[6]); c.Stub += Int(p[7]); c.Empty += Int(p[8]);
                }
                // Trims right after loading, so days older than the window are dropped from memory
                // and from the next save.
                Trim(DateTime.Now);
            }
            catch (Exception ex) { _loaded = false; Log.Error("dns-stats-load", ex); }
        }

        public static void Save()
        {
            // Nothing is saved before a successful load, so a partial memory state never
            // overwrites the file. Nothing is saved when there are no changes.
            if (!_loaded || !_dirty) return;
            // The flag is cleared and the text built synchronously, so any change after this point
            // sets the flag again and goes into the next Save.
            _dirty = false;
            _savedAt = DateTime.Now;
            var sb = new StringBuilder();
            // File layout: "#v1", then "#keep\t1" or "#keep\t0", one "#cc" line per country, then
            // one line per day and key. That line holds the day, the key's four fields, then N,
            // Rule, Stub and Empty, all tab-separated, in the form EnsureLoaded parses back.
            sb.Append("#v1\n#keep\t").Append(_keep ? "1" : "0").Append('\n');
            foreach (var kv in CountryNames) sb.Append("#cc\t").Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
            foreach (var bucket in Days)
                foreach (var kv in bucket.Value)
                {
                    var c = kv.Value;
                    sb.Append(bucket.Key).Append('\t').Append(kv.Key).Append('\t')
                      .Append(c.N).Append('\t').Append(c.Rule).Append('\t')
                      .Append(c.Stub).Append('\t').Append(c.Empty).Append('\n');
                }
            string text = sb.ToString(), path = FilePath;
            Task prev = _lastWrite;
            _lastWrite = Task.Run(() =>
            {
                try
                {
                    // Waiting for the previous write inside the new task means two saves never
                    // write the temp file at once, and the newer text lands last.
                    if (prev != null) prev.Wait();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The full text goes to a temp file first, which is then swapped in with
                    // File.Replace, or moved into place on the first save. A failure mid-write
                    // therefore leaves the old file whole.
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, text, new UTF8Encoding(false));
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                }
                catch (Exception ex) { Log.Error("dns-stats-save", ex); }
            });
        }

        /// <summary>На выходе не теряем последние накопленные ответы.</summary>
        public static void SaveAndWait()
        {
            Save();
            // Waits at most 3 seconds, and a timeout or exception is ignored, so exit is never
            // held up. Only the last task is waited on, and it waits on the earlier ones itself.
            try { if (_lastWrite != null) _lastWrite.Wait(3000); } catch { }
        }

        static void Trim(DateTime now)
        {
            // Keys older than 30 days before today's date are removed, so 31 days including today
            // stay. The keys are copied with ToList first because the dictionary cannot change
            // while it is being enumerated.
            int oldest = DayKey(now.Date.AddDays(-30));
            foreach (int day in Days.Keys.Where(k => k < oldest).ToList()) Days.Remove(day);
        }

        static void Add(Cell to, Cell c) { to.N += c.N; to.Rule += c.Rule; to.Stub += c.Stub; to.Empty += c.Empty; }
        static int Int(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
        /// <summary>
        /// Turns null into "", replaces tabs, CR and LF with spaces, and trims.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim(); }
        /// <summary>
        /// year*10000+month*100+day gives an integer whose order matches the calendar. DayDate
        /// splits it back into the same parts.
        /// </summary>
        static int DayKey(DateTime d) { return d.Year * 10000 + d.Month * 100 + d.Day; }
        static DateTime DayDate(int k) { return new DateTime(k / 10000, k / 100 % 100, k % 100); }

        /// <summary>
        /// Компания по имени хоста: ищем в справочнике сам хост, затем каждый родительский домен.
        /// </summary>
        public static string CompanyOfHost(string host)
        {
            // Removes a trailing root dot and lowercases, so "Example.COM." is looked up as
            // "example.com".
            string h = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            // Tries the full host, then drops the leftmost label on each step: "a.b.example.com"
            // checks a.b.example.com, b.example.com, example.com, then com. The first hit wins, so
            // a listed subdomain beats its parent. Returns null when nothing matches.
            while (h.Length > 0)
            {
                string c;
                if (Companies.TryGetValue(h, out c)) return c;
                int dot = h.IndexOf('.');
                if (dot < 0) break;
                h = h.Substring(dot + 1);
            }
            return null;
        }

        /// <summary>Имя из названия сети: «GOOGLE, US» → Google, нет ключевого слова - само название.</summary>
        public static string CompanyOfAsn(string org)
        {
            string s = (org ?? "").Trim();
            if (s.Length == 0) return "";
            string u = s.ToUpperInvariant();
            // Keywords are substring tests on the uppercased name, checked in array order, and the
            // first match returns its fixed name. A keyword can also match inside a longer word.
            foreach (var kv in AsnKeywords)
                if (u.Contains(kv.Key)) return kv.Value;
            // Otherwise legal suffixes are stripped in list order, each at most once, trimming
            // trailing commas and spaces. Because u is refreshed, a later suffix can still match:
            // "Foo Corp. Ltd" loses " Ltd", then " Corp.", and becomes "Foo". The original casing
            // is kept.
            foreach (string suf in new[] { ", INC.", " INC.", ", INC", " INC", " LLC", " LTD.", " LTD", " GMBH", " B.V.", " SAS", " S.A.", " AG", " PLC", " CORP.", " CORPORATION", " LIMITED", " CO." })
                if (u.EndsWith(suf)) { s = s.Substring(0, s.Length - suf.Length).TrimEnd(',', ' '); u = s.ToUpperInvariant(); }
            return s;
        }

        /// <summary>
        /// Shorthand that keeps the keyword table compact.
        /// </summary>
        static KeyValuePair<string, string> P(string k, string v) { return new KeyValuePair<string, string>(k, v); }

        /// <summary>
        /// Ключевые слова в названии сети и компания, которой они соответствуют.
        /// </summary>
        static readonly KeyValuePair<string, string>[] AsnKeywords =
        {
            P("GOOGLE", "Google"), P("AMAZON", "Amazon"), P("CLOUDFLARE", "Cloudflare"),
            P("MICROSOFT", "Microsoft"), P("AKAMAI", "Akamai"), P("FASTLY", "Fastly"),
            P("YANDEX", "Yandex"), P("FACEBOOK", "Meta"), P("VKONTAKTE", "VK"), P("MAIL.RU", "VK"),
            P("TELEGRAM", "Telegram"), P("APPLE", "Apple"), P("HETZNER", "Hetzner"),
            P("OVH", "OVH"), P("DIGITALOCEAN", "DigitalOcean"), P("ROSTELECOM", "Rostelecom"),
            P("MEGAFON", "MegaFon"), P("VIMPELCOM", "Beeline"), P("MOBILE TELESYSTEMS", "MTS"),
            P("SELECTEL", "Selectel"), P("ORACLE", "Oracle"), P("ALIBABA", "Alibaba"),
            P("TENCENT", "Tencent"), P("BYTEDANCE", "ByteDance"), P("NETFLIX", "Netflix"),
            P("VALVE", "Valve"), P("EDGECAST", "Edgio"), P("CDN77", "CDN77"),
            P("LEASEWEB", "Leaseweb"), P("LINODE", "Akamai"), P("VULTR", "Vultr"), P("CHOOPA", "Vultr")
        };

        /// <summary>
        /// Built once during static initialization. Lookups ignore case.
        /// </summary>
        static readonly Dictionary<string, string> Companies = BuildCompanies();

        static Dictionary<string, string> BuildCompanies()
        {
            // Entries are assigned through the indexer, so a domain listed under two companies
            // ends up with the later one.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // company / domains
            Action<string, string[]> add = (company, domains) =>
            { foreach (string x in domains) d[x] = company; };

            add("Google", new[] { "google.com", "google.ru", "googleapis.com", "googlevideo.com",
                "gstatic.com", "youtube.com", "ytimg.com", "youtu.be", "ggpht.com",
                "googleusercontent.com", "doubleclick.net", "googlesyndication.com",
                "googleadservices.com", "google-analytics.com", "googletagmanager.com",
                "googletagservices.com", "gvt1.com", "gvt2.com", "gvt3.com", "app-measurement.com",
                "firebaseio.com", "firebase.com", "crashlytics.com", "android.com",
                "withgoogle.com", "gmail.com", "2mdn.net", "admob.com", "google.by", "google.kz",
                "googlezip.net", "1e100.net", "goo.gl", "chromium.org", "googledomains.com",
                "recaptcha.net", "youtube-nocookie.com", "blogger.com", "blogspot.com" });

            add("Yandex", new[] { "yandex.ru", "yandex.net", "yandex.com", "yandex.by", "yandex.kz",
                "ya.ru", "yastatic.net", "yandexadexchange.net", "adfox.ru", "yandex-team.ru",
                "kinopoisk.ru", "dzen.ru", "turbopages.org", "yandexcloud.net", "yandex.cloud",
                "auto.ru" });

            add("VK", new[] { "vk.com", "vk.ru", "vk.me", "userapi.com", "vkuser.net", "vk-portal.net",
                "vkontakte.ru", "mail.ru", "ok.ru", "mycdn.me", "imgsmail.ru", "my.com", "vkvideo.ru",
                "rutube.ru", "vk-cdn.net" });

            add("Meta", new[] { "facebook.com", "facebook.net", "fbcdn.net", "fb.com", "fbsbx.com",
                "instagram.com", "cdninstagram.com", "whatsapp.com", "whatsapp.net", "messenger.com",
                "meta.com", "threads.net", "oculus.com" });

            add("Microsoft", new[] { "microsoft.com", "msn.com", "live.com", "live.net", "office.com",
                "office.net", "office365.com", "windows.com", "windows.net", "windowsupdate.com",
                "bing.com", "bing.net", "azure.com", "azureedge.net", "azurefd.net", "msedge.net",
                "skype.com", "xbox.com", "xboxlive.com", "linkedin.com", "licdn.com", "github.com",
                "githubusercontent.com", "githubassets.com", "github.io", "visualstudio.com",
                "vsassets.io", "microsoftonline.com", "sharepoint.com", "onedrive.com", "outlook.com",
                "sfx.ms", "msftconnecttest.com", "msftncsi.com", "aka.ms", "trafficmanager.net",
                "msauth.net", "msocsp.com", "microsoftstore.com", "s-microsoft.com", "clarity.ms",
                "vscode-cdn.net", "gvt-msft.com", "windowsazure.com", "msecnd.net", "live.org",
                "nuget.org", "npmjs.com", "npmjs.org" });

            add("Apple", new[] { "apple.com", "icloud.com", "mzstatic.com", "apple-cloudkit.com",
                "cdn-apple.com", "aaplimg.com", "itunes.com", "apple.news", "icloud-content.com", "me.com" });

            add("Amazon", new[] { "amazon.com", "amazonaws.com", "amazon-adsystem.com", "cloudfront.net",
                "media-amazon.com", "ssl-images-amazon.com", "primevideo.com", "a2z.com", "amazontrust.com",
                "twitch.tv", "ttvnw.net", "jtvnw.net", "amazonvideo.com", "awsstatic.com", "amazon.de",
                "amazon.co.uk" });

            add("Cloudflare", new[] { "cloudflare.com", "cloudflare-dns.com", "cloudflareinsights.com",
                "workers.dev", "pages.dev", "cloudflare.net", "one.one.one.one", "cloudflarestream.com" });

            add("Telegram", new[] { "telegram.org", "t.me", "telegram.me", "telesco.pe", "tdesktop.com",
                "cdn-telegram.org", "telegra.ph", "tg.dev" });

            add("OpenAI", new[] { "openai.com", "chatgpt.com", "oaistatic.com", "oaiusercontent.com", "sora.com" });
            add("Anthropic", new[] { "anthropic.com", "claude.ai", "claude.com", "claudeusercontent.com" });

            add("Samsung", new[] { "samsung.com", "samsungcloud.com", "samsungapps.com", "samsungqbe.com",
                "samsungosp.com", "samsungdm.com" });

            add("Akamai", new[] { "akamai.net", "akamaized.net", "akamaihd.net", "akamaiedge.net",
                "edgekey.net", "edgesuite.net", "akamai.com" });

            add("Fastly", new[] { "fastly.net", "fastly.com", "fastlylb.net" });

            add("X", new[] { "twitter.com", "x.com", "twimg.com", "t.co" });

            add("ByteDance", new[] { "tiktok.com", "tiktokcdn.com", "tiktokv.com", "byteoversea.com",
                "ibytedtos.com", "bytedance.com", "capcut.com" });

            add("Netflix", new[] { "netflix.com", "nflxvideo.net", "nflximg.net", "nflxext.com", "nflxso.net" });

            add("Spotify", new[] { "spotify.com", "scdn.co", "spotifycdn.com" });

            add("Discord", new[] { "discord.com", "discord.gg", "discordapp.com", "discordapp.net", "discord.media" });

            add("Valve", new[] { "steampowered.com", "steamcommunity.com", "steamstatic.com", "steamserver.net",
                "valvesoftware.com", "steamcontent.com" });

            add("Sber", new[] { "sberbank.ru", "sber.ru", "sberbank.com", "sberdevices.ru", "sbermarket.ru",
                "kuper.ru", "okko.tv" });
            add("Wildberries", new[] { "wildberries.ru", "wb.ru", "wbbasket.ru", "wbstatic.net", "wbcontent.net" });
            add("Ozon", new[] { "ozon.ru", "ozone.ru", "ozonusercontent.com", "ozon.by", "ozon.kz" });
            add("Avito", new[] { "avito.ru", "avito.st" });
            add("Gosuslugi", new[] { "gosuslugi.ru", "esia.gosuslugi.ru" });
            add("T-Bank", new[] { "tbank.ru", "tinkoff.ru", "tcsbank.ru", "tinkoffjournal.ru" });
            add("Mozilla", new[] { "mozilla.org", "mozilla.com", "firefox.com", "mozilla.net" });
            add("Adobe", new[] { "adobe.com", "adobe.io", "adobelogin.com", "typekit.net", "adobedtm.com",
                "omtrdc.net", "demdex.net" });
            add("Zoom", new[] { "zoom.us", "zoom.com" });
            add("Dropbox", new[] { "dropbox.com", "dropboxapi.com", "dropboxusercontent.com", "dropboxstatic.com" });
            add("Criteo", new[] { "criteo.com", "criteo.net" });
            add("AppsFlyer", new[] { "appsflyer.com", "appsflyersdk.com" });
            add("Adjust", new[] { "adjust.com", "adjust.io" });
            add("Hotjar", new[] { "hotjar.com", "hotjar.io" });
            add("comScore", new[] { "scorecardresearch.com", "comscore.com" });
            add("Sentry", new[] { "sentry.io", "sentry-cdn.com" });
            add("Statsig", new[] { "statsig.com", "statsigapi.net", "featuregates.org" });
            add("Datadog", new[] { "datadoghq.com", "datadoghq.eu", "browser-intake-datadoghq.com" });
            add("JetBrains", new[] { "jetbrains.com", "jetbrains.net" });
            add("LastPass", new[] { "lastpass.com", "lastpass.eu" });
            add("Kaspersky", new[] { "kaspersky.com", "kaspersky.ru", "kaspersky-labs.com", "kas-labs.com" });
            add("Rostelecom", new[] { "rt.ru", "rostelecom.ru", "wink.ru" });
            add("Kinozal", new[] { "kinozal.tv", "kinozal.me", "kinozal.guru" });
            add("Wikimedia", new[] { "wikipedia.org", "wikimedia.org", "wikidata.org", "wiktionary.org" });
            add("Reddit", new[] { "reddit.com", "redd.it", "redditmedia.com", "redditstatic.com" });
            add("Pinterest", new[] { "pinterest.com", "pinimg.com" });
            add("Snap", new[] { "snapchat.com", "sc-cdn.net", "snapkit.com" });
            add("Duolingo", new[] { "duolingo.com" });
            return d;
        }

        /// <summary>В русском интерфейсе показываем привычные русские названия компаний.</summary>
        public static string CompanyDisplay(string company)
        {
            // For a non-Ru interface or an empty name the input comes back unchanged, with null
            // returned as "", so the result is never null. Only the names listed below are
            // translated; any other name passes through.
            if (Loc.Current != AppLang.Ru || string.IsNullOrEmpty(company)) return company ?? "";
            switch (company)
            {
                case "Yandex": return "Яндекс"; case "Sber": return "Сбер"; case "Ozon": return "Озон";
                case "Avito": return "Авито"; case "Gosuslugi": return "Госуслуги";
                case "Rostelecom": return "Ростелеком"; case "MegaFon": return "МегаФон";
                case "Beeline": return "Билайн"; case "MTS": return "МТС"; case "Kaspersky": return "Касперский";
                case "Kinozal": return "Кинозал"; case "Wildberries": return "Wildberries"; case "T-Bank": return "Т-Банк";
                default: return company;
            }
        }
    }
}
