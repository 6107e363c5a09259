/*
 * Turns the engine's log stream into a bounded, deduplicated list of display rows. Start builds a
 * rule-owner index from the config, creates an EngineLog and subscribes to its entries, DNS
 * answers and status. Each entry moves onto the WPF dispatcher thread. There a missing process is
 * filled in from a per-host cache, EntrySeen observers are told, the owning rule is found and a
 * LogRow is built. Rows with an equal Key merge into one row whose count is bumped, problem rows
 * also go to the application log at most once per ten minutes per key, and block counters are
 * updated. LogRow decides the category, verdict, reason text, key and block kind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// One shared instance through Instance, created on first access; all row and index changes go
    /// through OnUi.
    /// </summary>
    public class EngineLogStore
    {
        private static EngineLogStore _instance;
        public static EngineLogStore Instance
        {
            get { return _instance ?? (_instance = new EngineLogStore()); }
        }

        /// <summary>
        /// Config supplier read by LogRow.BlockedWhy to explain a Match block; when it is null,
        /// that reason falls back to the generic text.
        /// </summary>
        public static Func<AppConfig> ConfigSource;
        /// <summary>
        /// Cap on Rows: once an add pushes the count past 2000, the oldest rows leave both Rows and
        /// _index. The same number bounds _problemLoggedAt.
        /// </summary>
        private const int MaxRows = 2000;
        /// <summary>
        /// Size at which the host-to-process cache is emptied outright instead of trimmed.
        /// </summary>
        private const int MaxProcMemory = 512;
        // === По какому хосту какому процессу принадлежит соединение — громкие журналы
        //     укладывают DNS-запрос и TCP-соединение разными путями, а строки должны
        //     группироваться по процессу как у них ===
        private readonly Dictionary<string, string> _procByHost =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raised with each status string from the current EngineLog, after it is stored in
        /// LastStatus; null becomes empty. It fires on the log's own thread, not through OnUi.
        /// </summary>
        public event Action<string> Status;
        // === Всё что увидел журнал, — чтобы не парсить его второй раз: статистика платит
        //     и парсингом, и памятью, а срабатывает на тех же полках ===
        public event Action<EngineLogEntry> EntrySeen;
        /// <summary>
        /// Raised on the dispatcher thread with host and IP for each DNS answer; handler exceptions
        /// are logged and swallowed.
        /// </summary>
        public event Action<string, string> DnsAnswerSeen;

        /// <summary>
        /// The list the UI binds to; it is only changed inside OnUi actions, so changes happen on
        /// the dispatcher thread.
        /// </summary>
        public ObservableCollection<LogRow> Rows { get; }
            = new ObservableCollection<LogRow>();
        /// <summary>
        /// Maps a row Key to its row in Rows so that a repeat bumps the existing row instead of
        /// adding one. It is updated together with Rows on every add, trim and clear.
        /// </summary>
        private readonly Dictionary<string, LogRow> _index =
            new Dictionary<string, LogRow>(StringComparer.Ordinal);
        // === Владелец запись «приложение + правило» — собирается при запуске и заново
        //     при обновлении правил, чтобы успевать за редактированием ===
        private Dictionary<string, EngineLog.RuleHit> _owners
            = new Dictionary<string, EngineLog.RuleHit>();
        // === Новички со значком «!» — проблемную строку дублируем в журнал приложения,
        //     чтобы она пережила перезапуск и её легко было прислать разработчику ===
        // === И когда каждая из них ушла в последний раз — не чаще раза в десять минут ===
        private readonly Dictionary<string, DateTime> _problemLoggedAt =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// Current log reader; Start replaces it and Stop detaches it, so IsRunning reflects only
        /// the live one.
        /// </summary>
        private EngineLog _log;
        public bool IsRunning { get { return _log != null && _log.IsRunning; } }
        public string LastStatus { get; private set; } = "";

        /// <summary>
        /// async void, so callers cannot await it or see its failures; exceptions from StartAsync
        /// are dropped and only the log's status reports them.
        /// </summary>
        public async void Start(AppConfig cfg)
        {
            if (cfg == null) return;

            // The owner index is rebuilt before the new reader starts, so the first entries are
            // matched against current rules.
            _owners = EngineLog.BuildOwnerIndex(cfg);

            // Any previous reader is stopped first, so two readers do not feed the same rows.
            if (_log != null) { _log.Stop(); _log = null; }
            var log = new EngineLog(cfg);
            log.Entry += OnEntry;
            log.DnsAnswer += (host, ip) => OnUi(() =>
            {
                try { if (DnsAnswerSeen != null) DnsAnswerSeen(host, ip); }
                catch (Exception ex) { Log.Error("dns-stats-answer", ex); }
            });
            // Runs on whatever thread the log reports from; LastStatus is assigned before the
            // handler is copied and invoked.
            log.Status += s =>
            {
                LastStatus = s ?? "";
                var h = Status;
                if (h != null) h(LastStatus);
            };
            _log = log;
            // ConfigureAwait(false) is harmless here because nothing after the await touches the
            // UI.
            try { await log.StartAsync().ConfigureAwait(false); }
            catch { /* статус лога */ }
        }

        // === Правила шевелятся на лету — без этого перечень разошелся бы с тем,
        //     что движок фактически принудительно применяет ===
        public void RefreshRules(AppConfig cfg)
        {
            if (cfg == null) return;
            _owners = EngineLog.BuildOwnerIndex(cfg);
        }

        public void Stop()
        {
            // _log is cleared before the old reader is stopped, so IsRunning reads false even
            // while Stop runs.
            var log = _log;
            _log = null;
            if (log != null) log.Stop();
        }

        public void Clear()
        {
            // Rows and _index are cleared together so no key points at a removed row; counters,
            // LastBlock, the host cache and the problem throttle are kept.
            OnUi(() =>
            {
                Rows.Clear();
                _index.Clear();
            });
        }

        // === Свои события приложения — не из потока лога движка, а что сделал сам лаунчер ===
        public void Note(LogCategory category, string verdict, string why,
            string process = "", string host = "", string rule = "")
        {
            // Follows the same path as OnEntry, without process recall or EntrySeen, and stamps
            // repeats with the current time.
            OnUi(() =>
            {
                var row = new LogRow(category, verdict, why, process, host, rule);
                // Persisting and counting run before the duplicate check, so every repeat is
                // counted and considered for logging even when it only bumps an existing row.
                PersistProblem(row);
                CountBlock(row);
                LogRow existing;
                if (_index.TryGetValue(row.Key, out existing)) { existing.Bump(DateTime.Now); return; }
                _index[row.Key] = row;
                Rows.Add(row);
                // Trims from the front, oldest first, and drops each key from the index too, so a
                // later event with that key starts a fresh row.
                while (Rows.Count > MaxRows)
                {
                    _index.Remove(Rows[0].Key);
                    Rows.RemoveAt(0);
                }
            });
        }

        private void OnEntry(EngineLogEntry e)
        {
            if (e == null) return;
            OnUi(() =>
            {
                // Must run before the row is built: the process name is part of Key and AppKey, so
                // a DNS entry given the host's last known process groups with that program's rows.
                RememberOrRecallProcess(e);
                // Observers see the entry after process recall; a throwing handler is logged and
                // does not stop the row from being built.
                try { if (EntrySeen != null) EntrySeen(e); }
                catch (Exception ex) { Log.Error("dns-stats-entry", ex); }
                // Lookup by rule payload and host in the index from Start or RefreshRules; null
                // means no configured rule owns the hit.
                var owner = EngineLog.FindOwner(_owners, e.RulePayload, e.Host);
                var row = new LogRow(e, owner);
                PersistProblem(row);
                CountBlock(row);
                LogRow existing;
                // A repeat keeps the first row object and only updates its count and time, using
                // the entry's own timestamp.
                if (_index.TryGetValue(row.Key, out existing)) { existing.Bump(e.Time); return; }
                _index[row.Key] = row;
                Rows.Add(row);
                while (Rows.Count > MaxRows)
                {
                    _index.Remove(Rows[0].Key);
                    Rows.RemoveAt(0);
                }
            });
        }

        /// <summary>
        /// Incremented once per kill-switch event, repeats included; never reset by Clear.
        /// </summary>
        public int KillSwitchHits { get; private set; }
        public int DnsHits { get; private set; }
        /// <summary>
        /// The row built for the latest event with a block kind, whether it was added to Rows or
        /// merged into an earlier one.
        /// </summary>
        public LogRow LastBlock { get; private set; }

        private void CountBlock(LogRow row)
        {
            // Every block kind other than None and KillSwitch is counted in DnsHits.
            if (row == null || row.Block == BlockKind.None) return;
            if (row.Block == BlockKind.KillSwitch) KillSwitchHits++; else DnsHits++;
            LastBlock = row;
        }

        private void PersistProblem(LogRow row)
        {
            if (row == null || row.Category != LogCategory.Problem) return;
            DateTime last;
            // Throttle per key: a problem seen at 12:00 and again at 12:05 is logged once. A third
            // occurrence at 12:11 is logged again, because 12:05 returned early and did not move
            // the stored time.
            if (_problemLoggedAt.TryGetValue(row.Key, out last)
                && DateTime.Now - last < TimeSpan.FromMinutes(10)) return;
            // When more than 2000 keys are stored, all of them are dropped, so throttling restarts
            // for every key.
            if (_problemLoggedAt.Count > MaxRows) _problemLoggedAt.Clear();
            _problemLoggedAt[row.Key] = DateTime.Now;
            string proc = string.IsNullOrEmpty(row.ProcessName) ? "?" : row.ProcessName;
            string rule = string.IsNullOrEmpty(row.RuleText)
                ? "" : " · правило «" + row.RuleText + "»";
            // Line shape: verdict · process → host, then the optional rule part, then · reason; an
            // unknown process shows as "?".
            Log.Problem(row.VerdictText + " · " + proc + " → " + row.Host + rule
                + " · " + row.WhyText);
        }

        // === Процесс обычно пишут громкие журналы (TCP/UDP), а DNS-открытия приходят
        //     без процесса — запоминаем по хосту, чтобы их строки группировались вместе ===
        private void RememberOrRecallProcess(EngineLogEntry e)
        {
            // Without a host there is nothing to key on, so the entry is left as is.
            if (string.IsNullOrEmpty(e.Host)) return;
            if (!string.IsNullOrEmpty(e.Process))
            {
                // Once 512 hosts are stored, the next entry that carries a process clears the
                // whole cache before being stored, even if its host was already present.
                if (_procByHost.Count >= MaxProcMemory) _procByHost.Clear();
                _procByHost[e.Host] = e.Process;
            }
            else
            {
                string proc;
                if (_procByHost.TryGetValue(e.Host, out proc)) e.Process = proc;
            }
        }

        private static void OnUi(Action action)
        {
            // With no current Application the action is dropped silently. On the dispatcher thread
            // it runs inline; otherwise it is queued with BeginInvoke and runs later.
            var app = Application.Current;
            if (app == null) return;
            if (app.Dispatcher.CheckAccess()) action();
            else app.Dispatcher.BeginInvoke(action);
        }
    }

    // === Строка журнала — готовая к отображению запись, собранная из сырого события ===
    public class LogRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string name)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Starts at 1 for the first occurrence; Bump adds one per merged repeat.
        /// </summary>
        public int Count { get; private set; } = 1;
        private int _collapsed;

        // === Собственная запись лаунчера ===
        public LogRow(LogCategory category, string verdict, string why,
            string process, string host, string rule)
        {
            Time = DateTime.Now;
            TimeText = Time.ToString("HH:mm:ss");
            Category = category;
            IsProblem = category == LogCategory.Problem;
            VerdictText = verdict ?? "";
            WhyText = why ?? "";
            ProcessName = process ?? "";
            Host = host ?? "";
            RuleText = rule ?? "";
            // The own| prefix keeps launcher notes apart from engine rows, whose keys start with a
            // kind number. The rule is not in the key, so the same note under another rule merges
            // with it.
            Key = "own|" + VerdictText + "|" + ProcessName + "|" + Host + "|" + WhyText;
            // Launcher problem notes count as kill-switch blocks; notes in other categories have
            // no block kind.
            Block = category == LogCategory.Problem ? BlockKind.KillSwitch : BlockKind.None;
        }

        /// <summary>
        /// Classification order: a failure with a stub address in its detail is ad-block; any other
        /// failure with no owning rule and a non-proxy target is outside traffic; remaining blocks
        /// and failures are problems; everything else is normal.
        /// </summary>
        public LogRow(EngineLogEntry e, EngineLog.RuleHit owner)
        {
            Time = e.Time;
            TimeText = e.Time.ToString("HH:mm:ss");
            Host = e.Host;
            ProcessName = e.Process;

            // Detail is only read for Failed entries, here and in the later branches, so those
            // must carry a non-null Detail.
            bool adblock = e.Kind == EngineLogKind.Failed
                && (e.Detail.Contains("0.0.0.0") || e.Detail.Contains("[::]"));

            var ownDns = MihomoConfigBuilder.LastDirectDns;
            bool directSet = ownDns != null && ownDns.Count > 0;
            // Direct sending means a trimmed target equal to DIRECT in any case, or one that
            // IsNicTarget accepts.
            bool directSend = (e.Target ?? "").Trim().Equals("DIRECT", StringComparison.OrdinalIgnoreCase)
                              || MihomoConfigBuilder.IsNicTarget(e.Target);

            // Обрыв DNS при прямом выходе через свои DNS-серверы — проблема своего DNS
            bool ownDnsProblem = directSet && directSend
                && e.Kind == EngineLogKind.Failed && !adblock
                && e.Detail.IndexOf("dns", StringComparison.OrdinalIgnoreCase) >= 0;
            // A stub reply on a direct path with own DNS servers set only changes the reason text;
            // the category stays AdBlock.
            bool ownDnsStub = directSet && directSend && adblock;
            // === Обрыв у программы без правила и не через сервер — выход мимо Mihomo ===
            bool outside = e.Kind == EngineLogKind.Failed && !adblock && !ownDnsProblem
                           && owner == null && !IsProxyTarget(e.Target);

            // Ad-block and outside failures are excluded, so a Blocked entry is always a problem
            // and a Failed entry is one only when neither case applies.
            IsProblem = !adblock && !outside
                && (e.Kind == EngineLogKind.Blocked || e.Kind == EngineLogKind.Failed);
            // Order decides ties: ad-block wins over outside, and outside wins over problem.
            Category = adblock ? LogCategory.AdBlock
                : outside ? LogCategory.Outside
                : IsProblem ? LogCategory.Problem
                : LogCategory.Normal;

            // These rows return early with no Kind-based verdict; outside rows get no block kind,
            // ad-block rows count as Dns.
            if (adblock || outside)
            {
                VerdictText = Loc.T(adblock ? "Log_VerdictAdBlock" : "Log_VerdictOutside");
                bool outsideDns = !adblock
                    && e.Detail.IndexOf("dns", StringComparison.OrdinalIgnoreCase) >= 0;
                WhyText = ownDnsStub
                    ? Loc.T("Log_WhyOwnDnsStub", string.Join(", ", ownDns))
                    : adblock ? Loc.T("Log_WhyDnsStub")
                    : outsideDns ? Loc.T("Log_WhyForeignDns", e.Detail)
                    : Loc.T("Log_WhyForeignDirect", e.Detail);
                RuleText = owner != null ? owner.RuleName : "";
                // Kind, host, process and reason form the key, so different causes for one host
                // stay on separate rows while the rule name does not affect merging.
                Key = ((int)e.Kind) + "|" + Host + "|" + ProcessName + "|" + WhyText;
                Block = adblock ? BlockKind.Dns : BlockKind.None;
                return;
            }

            switch (e.Kind)
            {
                case EngineLogKind.Blocked:
                    VerdictText = Loc.T("Log_VerdictBlocked");
                    WhyText = BlockedWhy(e, owner);
                    break;
                case EngineLogKind.Failed:
                    VerdictText = Loc.T("Log_VerdictFailed");
                    // Overrides the generic failure verdict set just above when the failure comes
                    // from the configured direct DNS servers.
                    if (ownDnsProblem)
                    {
                        VerdictText = Loc.T("Log_VerdictOwnDns");
                        WhyText = Loc.T("Log_WhyOwnDnsFailed", string.Join(", ", ownDns), e.Detail);
                    }
                    else if (e.Detail.IndexOf("dns", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // === Обрыв DNS: через сервер или напрямую ===
                        WhyText = IsProxyTarget(e.Target)
                            ? Loc.T("Log_WhyDnsViaNode", e.Target, e.Detail)
                            : Loc.T("Log_WhyDnsBlocked", e.Detail);
                    }
                    else
                    {
                        WhyText = Loc.T("Log_WhyFailed", e.Target, e.Detail);
                    }
                    break;
                case EngineLogKind.Dns:
                    VerdictText = Loc.T("Log_VerdictDns");
                    // An empty DNS answer counts as own when its detail names one of the
                    // configured direct DNS hosts.
                    WhyText = IsOwnServer(e.Detail)
                        ? Loc.T("Log_WhyOwnDnsEmpty", e.Detail)
                        : Loc.T("Log_WhyDnsEmpty", e.Detail);
                    break;
                default:
                    VerdictText = Loc.T("Log_VerdictAllowed");
                    // With an owner the reason names the rule; without one it shows the raw match,
                    // such as the rule type with its payload.
                    WhyText = owner == null
                        ? Loc.T("Log_WhyAllowedBare", e.Target, MatchText(e))
                        : Loc.T("Log_WhyAllowed", e.Target, owner.RuleName);
                    break;
            }

            RuleText = owner != null ? owner.RuleName : "";
            // === Ключ без имени правила ===
            Key = ((int)e.Kind) + "|" + Host + "|" + ProcessName + "|" + WhyText;
            // Every Blocked entry is a kill-switch block. An own-DNS failure, or an empty answer
            // from an own server, counts as a Dns block.
            Block = e.Kind == EngineLogKind.Blocked ? BlockKind.KillSwitch
                : (ownDnsProblem || (e.Kind == EngineLogKind.Dns && IsOwnServer(e.Detail))
                    ? BlockKind.Dns : BlockKind.None);
        }

        public BlockKind Block { get; private set; }

        // === Группировка по программе: категория, процесс (или правило) и вердикт —
        //     «открыто» и «закрыто» — разные вещи ===
        public string AppKey
        {
            get
            {
                // Uses the process, else the rule name, else empty; a blocked app.exe row gives
                // "<category number>|app.exe|<verdict>".
                string who = !string.IsNullOrEmpty(ProcessName) ? ProcessName
                    : !string.IsNullOrEmpty(RuleText) ? RuleText : "";
                return ((int)Category) + "|" + who + "|" + VerdictText;
            }
        }

        // === В свернутой строке — сколько повторов легли в эту запись; в развернутых
        //     подстроках поле остается пустым, по нему строки и находятся ===
        public int CollapsedCount
        {
            get { return _collapsed; }
            set
            {
                // Skips notifications when the value is unchanged; HostText is raised too because
                // it is computed from _collapsed.
                if (_collapsed == value) return;
                _collapsed = value;
                Raise("CollapsedCount");
                Raise("HostText");
            }
        }

        public string HostText
        {
            // With _collapsed at 3, the host gets two spaces and "+3" appended; at 0 the plain
            // host is shown.
            get { return _collapsed > 0 ? Host + "  +" + _collapsed : Host; }
        }

        public string RuleLine
        {
            // Adds a leading separator only when a rule name exists, so rows without a rule show
            // nothing.
            get { return !string.IsNullOrEmpty(RuleText) ? "· " + RuleText : ""; }
        }

        private static string BlockedWhy(EngineLogEntry e, EngineLog.RuleHit owner)
        {
            // With no owner, only a Match rule looks at the config: the first app marked
            // IsAllTraffic explains the block, with blocking checked before kill switch.
            if (owner == null)
            {
                // === Внутренняя блокировка: все программы с галкой — своя или движка ===
                if (string.Equals(e.RuleType, "Match", StringComparison.OrdinalIgnoreCase))
                {
                    AppEntry all = null;
                    try
                    {
                        // Any failure reading the config leaves all null, which gives the generic
                        // reason with the match text.
                        var cfg = EngineLogStore.ConfigSource != null ? EngineLogStore.ConfigSource() : null;
                        all = cfg != null && cfg.Apps != null
                            ? cfg.Apps.FirstOrDefault(a => a != null && a.IsAllTraffic) : null;
                    }
                    catch { /* текст причины */ }
                    if (all != null && all.IsBlocking) return Loc.T("Log_WhyAllBlock", all.Name);
                    if (all != null && all.KillSwitch) return Loc.T("Log_WhyAllKill", all.Name);
                }
                return Loc.T("Log_WhyBlockedBare", MatchText(e));
            }
            string item;
            // The item wording depends on the owner kind; template and site items also include the
            // matched rule text.
            switch (owner.Kind)
            {
                case EngineLog.RuleItemKind.Template:
                    item = Loc.T("Log_ItemTemplate", owner.ItemLabel, MatchText(e)); break;
                case EngineLog.RuleItemKind.Program:
                    item = Loc.T("Log_ItemProgram", owner.ItemLabel); break;
                case EngineLog.RuleItemKind.CheckUrl:
                    item = Loc.T("Log_ItemCheckUrl", owner.ItemLabel); break;
                default:
                    item = Loc.T("Log_ItemSite", owner.ItemLabel, MatchText(e)); break;
            }
            // A blocking owner wins over a kill-switch owner; with neither flag set, the reason is
            // a plain rule block.
            if (owner.Blocking) return Loc.T("Log_WhyTileBlock", owner.RuleName, item);
            return owner.KillSwitch
                ? Loc.T("Log_WhyKillSwitch", owner.RuleName, item)
                : Loc.T("Log_WhyBlockedRule", owner.RuleName, item);
        }

        // === DIRECT и «Интернет» (прямой выход Windows) — не сервер ===
        private static bool IsProxyTarget(string target)
        {
            // The target is trimmed, and an empty target counts as not a server.
            string t = (target ?? "").Trim();
            if (t.Length == 0) return false;
            // Besides DIRECT and NIC targets, any target that starts with REJECT, plus PASS and
            // COMPATIBLE, is also not a server.
            return !t.Equals("DIRECT", StringComparison.OrdinalIgnoreCase)
                   && !MihomoConfigBuilder.IsNicTarget(t)
                   && !t.StartsWith("REJECT", StringComparison.OrdinalIgnoreCase)
                   && !t.Equals("PASS", StringComparison.OrdinalIgnoreCase)
                   && !t.Equals("COMPATIBLE", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOwnServer(string server)
        {
            var ownHosts = MihomoConfigBuilder.LastDirectDnsHosts;
            if (ownHosts == null || ownHosts.Count == 0 || string.IsNullOrEmpty(server)) return false;
            string s = server.ToLowerInvariant();
            // Case-insensitive substring test: a server string that contains any configured host
            // counts as own.
            return ownHosts.Any(h => !string.IsNullOrEmpty(h) && s.Contains(h.ToLowerInvariant()));
        }

        private static string MatchText(EngineLogEntry e)
        {
            // Gives the rule type alone when there is no payload, such as "Match", otherwise the
            // rule type with its payload in parentheses.
            return string.IsNullOrEmpty(e.RulePayload)
                ? e.RuleType
                : e.RuleType + "(" + e.RulePayload + ")";
        }

        public void Bump(DateTime when)
        {
            Count++;
            Time = when;
            TimeText = when.ToString("HH:mm:ss");
            // Raises every changed display property so bound cells refresh; CountText turns from
            // empty to ×2 on the first bump.
            Raise("Time"); Raise("Count"); Raise("CountText"); Raise("TimeText");
        }

        public string Key { get; private set; }
        public DateTime Time { get; private set; }
        public string TimeText { get; private set; }
        public string CountText { get { return Count > 1 ? "×" + Count : ""; } }
        public string VerdictText { get; private set; }
        public string RuleText { get; private set; }
        public string Host { get; private set; }
        public string ProcessName { get; private set; }
        public string WhyText { get; private set; }
        public bool IsProblem { get; private set; }
        public LogCategory Category { get; private set; }

        public Brush VerdictBrush
        {
            get
            {
                // Compares localized verdict text, so own-DNS and DNS verdicts are amber whatever
                // their category; other rows are coloured by category.
                if (VerdictText == Loc.T("Log_VerdictOwnDns") || VerdictText == Loc.T("Log_VerdictDns"))
                    return Theme.AccentAmber;   // защита
                switch (Category)
                {
                    case LogCategory.Problem: return Theme.AccentRed;
                    case LogCategory.AdBlock:
                    case LogCategory.Outside: return Theme.AccentGrey;
                    default: return Theme.AccentGreen;
                }
            }
        }
    }
}
