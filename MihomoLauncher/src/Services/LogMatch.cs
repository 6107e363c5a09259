/*
 * Turns Mihomo's live "/logs" stream into events and works out which of the app's rules owns each
 * connection. StartAsync cancels any earlier session, switches the core to debug logging, then
 * starts two background loops sharing one token: one reads the stream line by line and reconnects
 * after drops, the other re-applies debug every 20 s. Each line first goes into a static, bounded
 * history of core messages. It is then parsed as a connection, failed dial or empty A answer and
 * raised as Entry; lines that are none of these may be raised as DnsAnswer instead.
 * BuildOwnerIndex and FindOwner map payloads and hosts to a rule through a case-insensitive key
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
    /// <summary>Вид записи журнала ядра: отказ (REJECT), неудачное подключение, обычное соединение, пустой ответ DNS.</summary>
    public enum EngineLogKind { Blocked, Failed, Allowed, Dns }

    /// <summary>Одно сообщение журнала. Никаких выдуманных слоёв/причин — только то, что знает само ядро.</summary>
    public class EngineLogEntry
    {
        /// <summary>
        /// Parse never sets this, so it holds the local time the entry was created, not the core's
        /// own timestamp.
        /// </summary>
        public DateTime Time { get; set; } = DateTime.Now;
        public EngineLogKind Kind { get; set; }
        /// <summary>
        /// Has the port removed only when there is a single colon; for DNS entries the trailing dot
        /// is trimmed instead.
        /// </summary>
        public string Host { get; set; } = "";           // хост без порта

        /// <summary>
        /// For connection lines this is the text in parentheses after the rule type; for failed
        /// dials it is the part after the slash.
        /// </summary>
        public string RulePayload { get; set; } = "";    // payload сработавшего правила
        public string RuleType    { get; set; } = "";    // RULE-SET, DOMAIN-SUFFIX, ProcessName…
        public string Target      { get; set; } = "";    // куда ядро направило соединение
        /// <summary>
        /// For Failed entries this is the text after "error:"; for Dns entries it is the server
        /// that was asked; otherwise it is empty.
        /// </summary>
        public string Detail      { get; set; } = "";    // текст ошибки или DNS-сервер
        public string Process     { get; set; } = "";    // exe, если ядро его назвало
        /// <summary>
        /// Holds the unescaped, trimmed payload, not the JSON line as received.
        /// </summary>
        public string Raw         { get; set; } = "";    // строка целиком — для «Подробностей»
        /// <summary>Имя нашего правила, которому принадлежит соединение.</summary>
        public string OwnerRule   { get; set; } = "";
    }

    /// <summary>
    /// Журнал живого ядра: поток «/logs» Mihomo. Из него берутся соединения, неудачные подключения,
    /// ответы DNS и прочие сообщения ядра.
    /// </summary>
    public class EngineLog
    {
        private readonly AppConfig _cfg;
        /// <summary>
        /// Null while stopped; every StartAsync creates a fresh source, and Stop clears it before
        /// cancelling.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Raised from the pump's background task, so handlers run off the caller's thread.
        /// </summary>
        public event Action<EngineLogEntry>? Entry;
        /// <summary>
        /// Gets an empty string once a stream connects and the exception message when a connection
        /// attempt or read fails.
        /// </summary>
        public event Action<string>? Status;                         // пустая строка = читаем поток

        /// <summary>Ответ DNS из журнала ядра: (имя без точки, первый IPv4-адрес).</summary>
        public event Action<string, string>? DnsAnswer;

        public EngineLog(AppConfig cfg) { _cfg = cfg; }

        private string ApiBase
        {
            get
            {
                var addr = string.IsNullOrWhiteSpace(_cfg?.MihomoApiAddr) ? "127.0.0.1:9090" : _cfg!.MihomoApiAddr.Trim();
                return "http://" + addr;
            }
        }
        private string Secret => _cfg?.MihomoSecret ?? "";

        private HttpClient NewClient(TimeSpan timeout)
        {
            // A new client is created for every request, with its own timeout; the Bearer header
            // is added only when the secret is non-empty.
            var h = new HttpClient { Timeout = timeout };
            var s = Secret;
            if (!string.IsNullOrEmpty(s)) h.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", s);
            return h;
        }

        /// <summary>
        /// False after Stop and also after the token has been cancelled.
        /// </summary>
        public bool IsRunning => _cts != null && !_cts.IsCancellationRequested;

        public async Task StartAsync()
        {
            // Stopping first means a repeated StartAsync cancels the earlier pump and keeper
            // rather than running a second pair.
            Stop();
            _cts = new CancellationTokenSource();
            // Debug is set before the pump starts so the core is already producing connection and
            // DNS lines when the stream opens.
            await SetLogLevelAsync("debug").ConfigureAwait(false);
            var ct = _cts.Token;
            // Neither task is awaited; both end only when this token is cancelled.
            _ = Task.Run(() => PumpAsync(ct));
            _ = Task.Run(() => KeepLogLevelAsync(ct));
        }

        // Каждые 20 с снова ставим «debug», если уровень журнала сбросили.
        private async Task KeepLogLevelAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Cancelling the token makes Delay throw, and the catch turns that into leaving
                // the loop.
                try { await Task.Delay(20000, ct).ConfigureAwait(false); } catch { break; }
                if (ct.IsCancellationRequested) return;
                await SetLogLevelAsync("debug").ConfigureAwait(false);
            }
        }

        public void Stop()
        {
            var c = _cts;
            // The field is cleared before cancelling, so IsRunning reads false at once and a
            // second Stop returns early.
            _cts = null;
            if (c == null) return;
            try { c.Cancel(); } catch { }
            // возвращаем ядру обычный уровень журнала
            _ = SetLogLevelAsync("warning");
        }

        private async Task SetLogLevelAsync(string level)
        {
            try
            {
                using var http = NewClient(TimeSpan.FromSeconds(5));
                // The body is the JSON object {"log-level":"<level>"}. Failures and non-success
                // replies are ignored, so a failed PATCH leaves the core's level unchanged.
                using var body = new StringContent("{\"log-level\":\"" + level + "\"}", Encoding.UTF8, "application/json");
                using var req = new HttpRequestMessage(new HttpMethod("PATCH"), ApiBase + "/configs") { Content = body };
                await http.SendAsync(req).ConfigureAwait(false);          // ответ не разбираем
            }
            catch { }
        }

        /// <summary>Читает поток «/logs» построчно. Разрыв — переподключаемся через 1,5 с,
        /// текст ошибки уходит в <see cref="Status"/>.</summary>
        private async Task PumpAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The stream stays open indefinitely, so there is no client timeout; the token
                    // is what ends the request.
                    using var http = NewClient(Timeout.InfiniteTimeSpan);
                    // ResponseHeadersRead makes GetAsync return once headers arrive, instead of
                    // waiting for a body that never ends.
                    using var resp = await http.GetAsync(ApiBase + "/logs?level=debug",
                        HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    // A non-success status throws into the catch below, which reports it through
                    // Status before the retry delay.
                    resp.EnsureSuccessStatusCode();
                    Status?.Invoke("");                      // поток пошёл — снимаем «нет связи»
                    using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    using var reader = new System.IO.StreamReader(stream);
                    while (!ct.IsCancellationRequested)
                    {
                        // This read takes no token, so cancellation is noticed only after the next
                        // line arrives or the stream closes.
                        var line = await reader.ReadLineAsync().ConfigureAwait(false);     // null = поток закрыт
                        if (line == null) break;
                        // Every line goes into the history; RememberSystemLine itself skips the
                        // TCP, UDP and DNS lines.
                        RememberSystemLine(line);
                        // DnsAnswer is tried only when Parse returns null, so a line Parse accepts
                        // is never also reported as a DNS answer.
                        var e = Parse(line);
                        if (e != null) Entry?.Invoke(e);                 // TCP/UDP — отдельной записью
                        else { var d = ParseDnsAnswer(line);             // ответ DNS
                               if (d != null) DnsAnswer?.Invoke(d[0], d[1]); }
                    }
                }
                catch (Exception ex)
                {
                    // A cancelled request throws too; leaving here keeps that from being reported
                    // as a connection error.
                    if (ct.IsCancellationRequested) break;
                    Status?.Invoke(ex.Message);
                }
                if (ct.IsCancellationRequested) break;
                // The 1.5 s pause also follows a normal end of stream, so the loop reconnects
                // instead of spinning.
                try { await Task.Delay(1500, ct).ConfigureAwait(false); } catch { break; }
            }
        }

        // Последние сообщения ядра, кроме соединений и DNS.
        const int SysLinesMax = 300;
        /// <summary>
        /// Static, so every EngineLog instance shares one history; the lock guards both appends and
        /// SystemLinesBetween.
        /// </summary>
        static readonly object SysLock = new object();
        static readonly LinkedList<KeyValuePair<DateTime, string>> SysLines = new LinkedList<KeyValuePair<DateTime, string>>();

        private static void RememberSystemLine(string line)
        {
            try
            {
                // Lines that are not in the JSON form are stored as they are, with no type prefix.
                var jm = JsonLine.Match(line ?? "");
                var payload = jm.Success ? Unescape(jm.Groups["payload"].Value) : (line ?? "");
                var type = jm.Success ? jm.Groups["type"].Value : "";
                // Свои строки (TCP/UDP) — в журнал вкладки, не в эту историю.
                if (payload.StartsWith("[TCP]") || payload.StartsWith("[UDP]") || payload.StartsWith("[DNS]")) return;
                // For example, {"type":"warning","payload":"x"} is stored as "warning: x".
                var text = (type.Length > 0 ? type + ": " : "") + payload;
                lock (SysLock)
                {
                    // Stamped with arrival time; once there are more than 300 lines, the oldest
                    // are dropped first.
                    SysLines.AddLast(new KeyValuePair<DateTime, string>(DateTime.Now, text));
                    while (SysLines.Count > SysLinesMax) SysLines.RemoveFirst();
                }
            }
            catch { }
        }

        /// <summary>Сообщения ядра, полученные от <paramref name="from"/> до <paramref name="to"/>.</summary>
        public static List<string> SystemLinesBetween(DateTime from, DateTime to)
        {
            // Both ends are inclusive. The result is a copy, so callers can iterate it outside the
            // lock.
            lock (SysLock)
                return SysLines.Where(kv => kv.Key >= from && kv.Key <= to).Select(kv => kv.Value).ToList();
        }

        // ── разбор одной строки ─────────────────────────────────────────────
        // строка ядра: {"type":"info","payload":"[TCP] … --> host:port match Rule(payload) using target"}
        private static readonly Regex JsonLine =
            new Regex(@"""type""\s*:\s*""(?<type>[^""]*)""\s*,\s*""payload""\s*:\s*""(?<payload>.*)""\s*}\s*$", RegexOptions.Compiled);

        private static readonly Regex Matched =
            new Regex(@"^\[(?<net>TCP|UDP)\]\s+\S+?(\((?<proc>[^)]*)\))?\s+-->\s+(?<host>\S+)\s+match\s+(?<rule>[^\s(]+)(\((?<payload>[^)]*)\))?\s+using\s+(?<target>.+)$", RegexOptions.Compiled);
        private static readonly Regex DialFailed =
            new Regex(@"^\[(?<net>TCP|UDP)\]\s+dial\s+(?<target>\S+)\s+\(match\s+(?<rule>[^/)]*)/(?<payload>[^)]*)\)\s+\S+?(\((?<proc>[^)]*)\))?\s+-->\s+(?<host>\S+)\s+error:\s+(?<err>.+)$", RegexOptions.Compiled);
        // DNS-ответ с адресами: «[DNS] host --> [адреса] A from сервер», в том числе «cache hit».
        private static readonly Regex DnsAnswerLine =
            new Regex(@"^\[DNS\]\s+(?:cache hit\s+)?(?<host>\S+)\s+-->\s+\[(?<ips>[^\]]+)\]\s+A\b", RegexOptions.Compiled);
        // Пустой ответ вида «[DNS] host --> [] A from server:53» — ядро спросило, но адресов не получило.
        private static readonly Regex EmptyDns =
            new Regex(@"^\[DNS\]\s+(?<host>\S+)\s+-->\s+\[\]\s+(?<qtype>A|AAAA)\s+from\s+(?<server>\S+)", RegexOptions.Compiled);
        // «\uXXXX» внутри JSON-строки ядра — восстанавливаем (кириллические хосты, сообщения).
        private static readonly Regex Unicode =
            new Regex(@"\\u(?<hex>[0-9a-fA-F]{4})", RegexOptions.Compiled);

        /// <summary>
        /// Accepts both raw text and JSON lines. Patterns are tried in this order: connection,
        /// failed dial, empty A answer.
        /// </summary>
        public static EngineLogEntry? Parse(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            var s = line;
            var jm = JsonLine.Match(line);
            if (jm.Success) s = Unescape(jm.Groups["payload"].Value);
            s = s.Trim();

            var m = Matched.Match(s);
            if (m.Success)
            {
                var tgt = m.Groups["target"].Value.Trim();
                var rule = m.Groups["rule"].Value;
                // Any target starting with REJECT, such as "REJECT-DROP", counts as Blocked,
                // compared case-insensitively.
                return new EngineLogEntry
                {
                    Kind        = tgt.Equals("REJECT", StringComparison.OrdinalIgnoreCase) || tgt.StartsWith("REJECT", StringComparison.OrdinalIgnoreCase)
                                  ? EngineLogKind.Blocked : EngineLogKind.Allowed,
                    Host        = StripPort(m.Groups["host"].Value),
                    RuleType    = rule,
                    RulePayload = m.Groups["payload"].Value,
                    Target      = tgt,
                    Process     = m.Groups["proc"].Value,
                    Raw         = s,
                };
            }

            // неудачное подключение: «[TCP] dial <target> (match <rule>/<payload>) … --> host:port error: …»
            m = DialFailed.Match(s);
            if (m.Success)
            {
                return new EngineLogEntry
                {
                    Kind        = EngineLogKind.Failed,
                    Host        = StripPort(m.Groups["host"].Value),
                    RuleType    = m.Groups["rule"].Value.Trim(),
                    RulePayload = m.Groups["payload"].Value.Trim(),
                    Target      = m.Groups["target"].Value.Trim(),
                    Process     = m.Groups["proc"].Value,
                    Detail      = m.Groups["err"].Value.Trim(),
                    Raw         = s,
                };
            }

            // пустой ответ DNS — учитываем только запросы A
            m = EmptyDns.Match(s);
            // Empty AAAA answers match the pattern but are dropped here; the pump then tries
            // ParseDnsAnswer, which needs at least one address.
            if (m.Success && m.Groups["qtype"].Value == "A")
                return new EngineLogEntry
                {
                    Kind   = EngineLogKind.Dns,
                    Host   = m.Groups["host"].Value.TrimEnd('.'),
                    Detail = m.Groups["server"].Value,           // какой сервер спрашивали
                    Raw    = s,
                };

            return null;
        }

        /// <summary>Ответ DNS из строки журнала ядра: [хост, первый IPv4-адрес] — или null,
        /// если это не [DNS]-строка с адресами или IPv4 в ней нет.</summary>
        public static string[]? ParseDnsAnswer(string line)
        {
            // A cheap substring test skips the JSON and regex work for lines that are not DNS
            // lines.
            if (string.IsNullOrEmpty(line) || line.IndexOf("[DNS]", StringComparison.Ordinal) < 0) return null;
            var jm = JsonLine.Match(line);
            var s = (jm.Success ? Unescape(jm.Groups["payload"].Value) : line).Trim();
            var m = DnsAnswerLine.Match(s);
            if (!m.Success) return null;
            foreach (var tokenRaw in m.Groups["ips"].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (IPAddress.TryParse(tokenRaw, out var ipv4) && ipv4.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    return new[] { m.Groups["host"].Value.TrimEnd('.').ToLowerInvariant(), tokenRaw };
            return null;
        }

        private static string StripPort(string? hostPort)
        {
            var h = (hostPort ?? "").Trim();
            var i = h.LastIndexOf(':');
            // For example, "example.com:443" becomes "example.com". A value with no colon, one
            // starting with a colon, or with several colons is returned trimmed but otherwise
            // unchanged.
            if (i > 0 && h.IndexOf(':') == i) h = h.Substring(0, i);      // несколько двоеточий (IPv6) — не трогаем
            return h;
        }

        private static string Unescape(string? s)
        {
            var t = s ?? "";
            if (t.IndexOf("\\u", StringComparison.Ordinal) >= 0)
                t = Unicode.Replace(t, x => ((char)Convert.ToInt32(x.Groups["hex"].Value, 16)).ToString());
            return t.Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\n", " ").Replace("\\t", " ");
        }

        /// <summary>Индекс «ключ → наше правило»: имена программ, домены сайтов и их пунктов, хост ссылки проверки.
        /// При совпадении ключей остаётся записанный первым.</summary>
        public static Dictionary<string, RuleHit> BuildOwnerIndex(AppConfig cfg)
        {
            // Keys are case-insensitive, and Put never overwrites one, so whichever pass writes a
            // key first owns it.
            var map = new Dictionary<string, RuleHit>(StringComparer.OrdinalIgnoreCase);
            var apps = (cfg?.Apps ?? new List<MihomoLauncher.Models.AppEntry>()).Where(a => a != null).ToList();
            // The pass order sets priority. Programs and check-URL hosts of VPN/KillSwitch rules
            // come first, then every item of the other rules, and sites of VPN/KillSwitch rules
            // come last. A domain listed both there and in an ordinary rule therefore goes to the
            // ordinary rule.
            foreach (var pass in new[]
            {
                (Writers: true,  Sites: false, Others: true),      // 1. правила с VPN/KillSwitch: программы и ссылка проверки
                (Writers: false, Sites: true,  Others: true),      // 2. остальные правила: всё
                (Writers: true,  Sites: true,  Others: false),     // 3. правила с VPN/KillSwitch: сайты
            })
            foreach (var app in apps.Where(a => (a.RequiresVpn || a.KillSwitch) == pass.Writers))
            {
                void Put(string key, RuleItemKind kind, string label)
                {
                    // Leading runs of '+', '*' and '.' are removed, so "+.telegram.org" and
                    // "*.x.com" become "telegram.org" and "x.com".
                    var k = (key ?? "").Trim().TrimStart('+', '*', '.');
                    if (k.Length == 0 || string.IsNullOrWhiteSpace(app.Name)) return;
                    if (map.ContainsKey(k)) return;
                    map[k] = new RuleHit { RuleName = app.Name, Kind = kind, ItemLabel = label ?? "", KillSwitch = app.KillSwitch, RequiresVpn = app.RequiresVpn, Blocking = app.IsBlocking };
                }
                if (pass.Others) foreach (var p in app.Programs ?? new List<MihomoLauncher.Models.RuleProgram>())
                {
                    if (p == null) continue;
                    // Any exception from GetFileName leaves exe empty, and Put then skips the
                    // empty key, so a program without a usable path adds nothing.
                    string exe = ""; try { exe = string.IsNullOrEmpty(p.Path) ? "" : System.IO.Path.GetFileName(p.Path); } catch { }
                    var label = string.IsNullOrWhiteSpace(p.Name) ? exe : p.Name;
                    Put(exe, RuleItemKind.Program, string.IsNullOrEmpty(exe) ? label : exe);
                }
                if (pass.Sites) foreach (var s in app.Sites ?? new List<MihomoLauncher.Models.RuleSite>())
                {
                    if (s == null) continue;
                    // Items that come from a ClashRuleUrl template are filed as Template, labelled
                    // with the template name; plain sites use their own URL.
                    var isTpl = !string.IsNullOrWhiteSpace(s.ClashRuleUrl);
                    var tplName = TemplateNameOf(s.ClashRuleUrl, app.Name);
                    // The site's own host is written before its rule lines, so it wins over a line
                    // with the same value.
                    Put(MihomoConfigBuilder.HostOf(s.Url), RuleItemKind.Site, s.Url);
                    foreach (var line in s.RuleItems ?? new List<string>())
                    {
                        var i = (line ?? "").IndexOf(',');       // «DOMAIN,telegram.org» → значение после запятой
                        // Only lines with a comma that is neither first nor last contribute; the
                        // key is everything after the first comma.
                        if (i > 0 && i < line.Length - 1) Put(line.Substring(i + 1), isTpl ? RuleItemKind.Template : RuleItemKind.Site, isTpl ? tplName : s.Url);
                    }
                }
                // The label is the full check URL, while the key is only its host.
                if (pass.Others) Put(MihomoConfigBuilder.HostOf(MihomoConfigBuilder.ResolveCheckUrl(app)), RuleItemKind.CheckUrl, MihomoConfigBuilder.ResolveCheckUrl(app));
            }
            return map;
        }

        /// <summary>Имя шаблона по его ссылке.</summary>
        static string TemplateNameOf(string? clashUrl, string fallback)
            => BlackMatrixCatalog.NameForUrl(clashUrl, fallback);

        /// <summary>Наше правило, которому принадлежит соединение: по payload правила ядра, по хосту
        /// или по самому длинному совпавшему суффиксу домена.</summary>
        public static RuleHit? FindOwner(Dictionary<string, RuleHit> index, string? payload, string host = null)
        {
            if (index == null || index.Count == 0) return null;
            RuleHit? hit;

            // 1) точное совпадение с payload правила
            var pay = (payload ?? "").Trim().TrimStart('+', '*', '.');
            // The payload is tried first, so a rule whose payload is itself a key, such as a
            // program name, resolves without looking at the host.
            if (pay.Length > 0 && index.TryGetValue(pay, out hit)) return hit;

            // A trailing dot is trimmed, so "api.telegram.org." is looked up as
            // "api.telegram.org".
            var h = (host ?? "").Trim().TrimEnd('.');
            if (h.Length == 0) return null;
            // 2) точное совпадение с хостом
            if (index.TryGetValue(h, out hit)) return hit;

            // 3) самый длинный совпавший суффикс домена
            RuleHit? bestHit = null; int bestLen = -1;
            // For host "a.api.telegram.org" with keys "telegram.org" and "api.telegram.org", both
            // match and the longer one wins. Prefixing "." keeps "xtelegram.org" from matching
            // "telegram.org".
            foreach (var kv in index)
            {
                var k = kv.Key;
                if (k.Length <= bestLen) continue;
                if (h.Equals(k, StringComparison.OrdinalIgnoreCase) || h.EndsWith("." + k, StringComparison.OrdinalIgnoreCase))
                { bestHit = kv.Value; bestLen = k.Length; }
            }
            return bestHit;
        }

        /// <summary>
        /// The flags are copied from the rule when the index is built, so later edits to the rule
        /// are not seen until the index is rebuilt.
        /// </summary>
        public class RuleHit
        {
            public RuleItemKind Kind;
            public bool KillSwitch;
            public bool RequiresVpn;
            public bool Blocking;
            public string RuleName = "";
            public string ItemLabel = "";
        }

        public enum RuleItemKind
        {
            Template = 0,
            Site = 1,
            Program = 2,
            CheckUrl = 3,
        }
    }
}
