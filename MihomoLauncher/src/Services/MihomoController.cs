/*
 * Controls a running Mihomo engine through its local HTTP API and keeps its config.yaml in a state
 * the engine accepts. Each API call builds its own short-lived HttpClient through NewClient, and
 * nearly every method turns failure into a neutral result such as false, null, an empty string or
 * 0. Config changes follow a fixed order: WriteConfig has the engine binary test a temp file,
 * swaps it in and remembers the earlier text in a static per-path map. ReloadAsync then asks the
 * engine to load the file, and either forgets that text on success or writes it back when the
 * engine refuses. JSON replies are read with regular expressions and a brace-counting splitter
 * rather than a JSON parser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Instances hold only settings captured in the constructor. The rollback map, the refusal
    /// de-duplication, the slow-reload signatures and the routing-log throttle are static, so every
    /// instance in the process shares them.
    /// </summary>
    public class MihomoController
    {
        private readonly string _apiAddr;
        /// <summary>
        /// Used only to build MixedPortProxy, so callers can route their own HTTP traffic through
        /// the engine.
        /// </summary>
        private readonly int _mixedPort;
        /// <summary>
        /// Resolved once in the constructor; config.yaml, its ".tmp" sibling and the cfgtest
        /// scratch directory all live under it.
        /// </summary>
        private readonly string _workDir;
        /// <summary>
        /// Read later for the API secret, the engine executable path and the minimal-config
        /// builder.
        /// </summary>
        private readonly AppConfig _cfg;

        /// <summary>Адреса, до которых движок меряет задержку через узел.</summary>
        private static readonly string[] NodeProbeUrls =
        {
            "http://cp.cloudflare.com/generate_204",
            "https://www.gstatic.com/generate_204",
            "https://www.google.com/generate_204",
            "http://www.msftconnecttest.com/connecttest.txt"
        };

        /// <summary>
        /// Passed to the engine as the delay timeout. ProbeNodeOnceAsync gives its HttpClient 20 s,
        /// so the engine's own 15 s limit normally fires first and comes back as an HTTP error
        /// rather than a client exception.
        /// </summary>
        private const int NodeProbeTimeoutMs = 15000;
        /// <summary>
        /// Used as the HttpClient timeout for PUT /configs. When it expires the client throws
        /// TaskCanceledException, which ReloadCoreAsync reports as the engine not answering in
        /// time.
        /// </summary>
        private const int ReloadTimeoutSeconds = 60;

        /// <summary>
        /// Runs once per process before the first use of the class. It only raises the limit and
        /// leaves any value that is already 64 or higher.
        /// </summary>
        static MihomoController()
        {
            // Общий лимит .NET на соединения к одному хосту — 2. С ним одновременные запросы
            // к локальному API Mihomo стояли бы друг за другом.
            try { if (System.Net.ServicePointManager.DefaultConnectionLimit < 64) System.Net.ServicePointManager.DefaultConnectionLimit = 64; } catch { }
        }

        public MihomoController(AppConfig cfg)
        {
            _apiAddr = string.IsNullOrWhiteSpace(cfg.MihomoApiAddr) ? "127.0.0.1:9090" : cfg.MihomoApiAddr.Trim();
            _mixedPort = cfg.MixedPort > 0 ? cfg.MixedPort : 7890;
            _workDir = AppConfigStore.ResolveMihomoWorkDir(cfg);
            _cfg = cfg;
        }

        public string WorkDir { get { return _workDir; } }
        /// <summary>
        /// Recomputed on each access from the work directory, so it always names the file that
        /// WriteConfig replaces and ReloadCoreAsync sends to the engine.
        /// </summary>
        public string ConfigPath { get { return Path.Combine(_workDir, "config.yaml"); } }
        /// <summary>
        /// Returns a new WebProxy on each access, pointing at the engine's mixed port on the
        /// loopback address.
        /// </summary>
        public System.Net.IWebProxy MixedPortProxy { get { return new System.Net.WebProxy("http://127.0.0.1:" + _mixedPort); } }

        private string ApiBase { get { return "http://" + _apiAddr; } }

        /// <summary>
        /// Клиент до локального API Mihomo. Если у движка задан секрет, сразу выставляет заголовок
        /// <c>Authorization: Bearer</c>, иначе API отвечал бы отказом в доступе.
        /// </summary>
        private HttpClient NewClient(int timeoutSeconds)
        {
            // Each call returns a fresh client that the caller disposes through a using block; the
            // timeout is given in whole seconds.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            // A missing config or a null secret both lead to no Authorization header.
            var secret = _cfg?.MihomoSecret ?? "";
            if (secret.Length > 0) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
            return http;
        }

        // ===================== API / статус =====================

        public async Task<bool> IsApiReachableAsync(CancellationToken ct = default(CancellationToken))
        {
            // An API that answers 401/403 counts as unreachable here. Callers that need to tell a
            // wrong secret from a dead engine use ProbeApiAsync.
            return (await ProbeApiAsync(ct).ConfigureAwait(false)) == ApiState.Up;
        }

        /// <summary>Состояние API: не отвечает, отвечает отказом в доступе (401/403) или работает.</summary>
        public enum ApiState { Down, Unauthorized, Up }

        /// <summary>
        /// Uses a 3 s timeout. Any exception, including cancellation through ct, counts as Down.
        /// </summary>
        public async Task<ApiState> ProbeApiAsync(CancellationToken ct = default(CancellationToken))
        {
            try
            {
                using (var http = NewClient(3))
                using (var resp = await http.GetAsync(ApiBase + "/version", ct).ConfigureAwait(false))
                {
                    if (resp.IsSuccessStatusCode) return ApiState.Up;
                    // Any other failure status, such as 500, also maps to Down, so only 401 and
                    // 403 produce Unauthorized.
                    return (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                            resp.StatusCode == System.Net.HttpStatusCode.Forbidden) ? ApiState.Unauthorized : ApiState.Down;
                }
            }
            catch { return ApiState.Down; }
        }

        /// <summary>
        /// Has three outcomes: "" when the call fails or the status is not a success, "?" when the
        /// body has no version field, and otherwise the captured text. For example,
        /// {"meta":true,"version":"X"} gives "X".
        /// </summary>
        public async Task<string> GetVersionAsync(CancellationToken ct = default(CancellationToken))
        {
            try
            {
                using (var http = NewClient(3))
                using (var resp = await http.GetAsync(ApiBase + "/version", ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return "";
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Takes the first "version" key that has a string value, wherever it sits in
                    // the body.
                    var m = Regex.Match(body, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                    return m.Success ? m.Groups[1].Value : ("?");
                }
            }
            catch { return ""; }
        }


        // ===================== DNS =====================

        /// <summary>
        /// Адреса из A-записей, которые движок отвечает на имя. Пустой список — движок не ответил.
        /// </summary>
        public async Task<System.Collections.Generic.List<System.Net.IPAddress>> ResolveAsync(string name, CancellationToken ct = default(CancellationToken))
        {
            // Stays empty on a non-success status, on an exception or when nothing matches, so an
            // empty list does not show which of these happened.
            var result = new System.Collections.Generic.List<System.Net.IPAddress>();
            try
            {
                using (var http = NewClient(5))
                using (var resp = await http.GetAsync(ApiBase + "/dns/query?name=" + Uri.EscapeDataString(name) + "&type=A", ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return result;
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Each match pairs a "data" string with a later "type":1 in the same object,
                    // because [^}]*? cannot cross a closing brace. Type 1 is the DNS A record, so
                    // other record types in the answer are skipped. An entry whose "type" comes
                    // before "data" is not matched, and values that do not parse as an IP address
                    // are dropped.
                    foreach (Match m in Regex.Matches(body, "\"data\"\\s*:\\s*\"([^\"]+)\"[^}]*?\"type\"\\s*:\\s*1\\b"))
                    {
                        System.Net.IPAddress ip;
                        if (System.Net.IPAddress.TryParse(m.Groups[1].Value, out ip)) result.Add(ip);
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>Сырой ответ движка на DNS-запрос целиком; пусто — запрос не удался.</summary>
        public async Task<string> DnsQueryRawAsync(string name, CancellationToken ct = default(CancellationToken))
        {
            // Unlike ResolveAsync, this returns the body even for a non-success status, so an
            // error reply from the engine comes through as text. It uses a longer 8 s timeout.
            try
            {
                using (var http = NewClient(8))
                using (var resp = await http.GetAsync(ApiBase + "/dns/query?name=" + Uri.EscapeDataString(name) + "&type=A", ct).ConfigureAwait(false))
                    return (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Polls every 400 ms until the deadline. Each probe can itself take up to 3 s, so the
        /// total wait can run past timeoutSeconds by about one probe. When the API refuses
        /// connections quickly, a 10 s timeout allows about 25 attempts.
        /// </summary>
        public async Task<bool> WaitApiReachableAsync(int timeoutSeconds, CancellationToken ct = default(CancellationToken))
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                if (ct.IsCancellationRequested) return false;
                if (await IsApiReachableAsync(ct).ConfigureAwait(false)) return true;
                // Cancellation during the pause ends the wait with false rather than throwing to
                // the caller.
                try { await Task.Delay(400, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return false; }
            }
            return false;
        }

        // ===================== Запись конфигурации / перезагрузка =====================

        /// <summary>Пишет отказ в журнал, не повторяя одну и ту же строку подряд.</summary>
        private static void NoteRefusal(string line)
        {
            // Only the immediately preceding line is compared. The sequence A, B, A therefore logs
            // all three, while A, A logs one.
            if (line == _lastRefusal) return;
            _lastRefusal = line;
            Log.Info(line);
        }

        private static string _lastRefusal;
        /// <summary>
        /// Guards PreviousByPath only; the other static collections lock on themselves.
        /// </summary>
        private static readonly object PrevLock = new object();

        /// <summary>Содержимое конфига до последней записи, по пути файла. Возвращается на диск,
        /// если движок отклонит перезагрузку; после успешной перезагрузки забывается.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> PreviousByPath =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Записывает конфиг через временный файл, предварительно проверив его движком.
        /// false — содержимое не изменилось или движок его не примет (тогда на диске остаётся конфиг,
        /// с которым движок хотя бы запустится).
        /// </summary>
        public bool WriteConfig(string yaml)
        {
            // The work directory is created first so that the temp file and the test directory can
            // be written on a first run.
            Directory.CreateDirectory(_workDir);
            var path = ConfigPath;
            try
            {
                // If the current file cannot be read, the comparison is skipped and the write goes
                // ahead. A false return therefore means either identical content or a rejected
                // config, and callers cannot tell which from the result alone.
                if (File.Exists(path) && string.Equals(File.ReadAllText(path), yaml, StringComparison.Ordinal)) return false;
            }
            catch { }

            // The candidate goes to config.yaml.tmp as UTF-8 without a byte-order mark, so the
            // live file is untouched until the test passes.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, yaml, new UTF8Encoding(false));

            // Сперва движок проверяет новый файл сам: отвергнутый конфиг на место рабочего не встаёт.
            string why;
            // Only an explicit false blocks the write. A null result (the test could not run) lets
            // the new file through.
            if (MihomoBinary.TestConfig(_cfg == null ? null : _cfg.MihomoExePath, tmp, TestDir, out why) == false)
            {
                try { File.Delete(tmp); } catch { }
                NoteRefusal("Конфиг не применён: движок его не примет — " + why + ". Остаётся прежний, рабочий.");
                // After a rejection, the file already on disk is checked as well, because it might
                // be no better than the refused one.
                EnsureStartableConfig();
                return false;
            }

            // Запоминаем прежний конфиг, чтобы вернуть его, если движок отклонит перезагрузку.
            string prev = null;
            // prev stays null when there was no file or it could not be read, and
            // RestorePreviousConfig then has nothing to write back.
            try { if (File.Exists(path)) prev = File.ReadAllText(path); } catch { }
            // The old file is deleted before the move, because File.Move throws when the
            // destination exists.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            // Overwrites any text remembered earlier for the same path. With A on disk, writing B
            // remembers A and then writing C remembers B. If the reload of C is refused, B comes
            // back, not A.
            lock (PrevLock) { PreviousByPath[path] = prev; }
            return true;
        }

        /// <summary>
        /// Scratch directory handed to the binary's config test, kept apart from the live config.
        /// </summary>
        private string TestDir { get { return Path.Combine(_workDir, "cfgtest"); } }

        /// <summary>
        /// Если конфиг на диске движок не принимает, заменяет его минимальным (без прокси и правил),
        /// чтобы движок хотя бы запускался.
        /// </summary>
        private void EnsureStartableConfig()
        {
            // Leaves the current file alone when the test returns true or null. Otherwise it
            // builds a config from empty proxy and rule lists, tests that too, and swaps it in
            // through a temp file. It never touches PreviousByPath.
            try
            {
                var path = ConfigPath;
                if (File.Exists(path))
                {
                    string why;
                    if (MihomoBinary.TestConfig(_cfg == null ? null : _cfg.MihomoExePath, path, TestDir, out why) != false) return;
                }

                // Empty proxy and rule lists give the smallest config the builder can produce from
                // the current settings.
                string text = MihomoConfigBuilder.Build(_cfg, new System.Collections.Generic.List<ParsedProxy>(),
                    new System.Collections.Generic.List<RuleDef>());
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                string why2;
                // If even the minimal config fails the test, the rejected file stays on disk and
                // only a log line is written.
                if (MihomoBinary.TestConfig(_cfg == null ? null : _cfg.MihomoExePath, tmp, TestDir, out why2) == false)
                {
                    try { File.Delete(tmp); } catch { }
                    Log.Info("Даже минимальный конфиг движок не принимает — " + why2 + ".");
                    return;
                }
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                Log.Info("Прежний config.yaml движок тоже не принял бы — записан минимальный (без правил), чтобы движок хотя бы запускался.");
            }
            catch (Exception ex) { Log.Error("config-minimal", ex); }
        }

        /// <summary>
        /// Перезагрузка отклонена движком: возвращает на диск конфиг, лежавший там до последней записи,
        /// иначе следующий запуск движка упал бы на отвергнутом.
        /// </summary>
        private void RestorePreviousConfig()
        {
            // The entry is taken and removed under the lock, so each write can be rolled back at
            // most once even if two refusals race.
            try
            {
                var path = ConfigPath;
                string prev;
                lock (PrevLock)
                {
                    if (!PreviousByPath.TryGetValue(path, out prev)) return;
                    PreviousByPath.Remove(path);
                }
                if (prev == null) return; // прежнего не было — возвращать нечего
                // Written directly to the live path, not through a temp file, because this text
                // had already been accepted once.
                File.WriteAllText(path, prev, new UTF8Encoding(false));
                Log.Info("Вернул на диск конфиг, который движок принял последним — иначе следующий запуск движка упал бы на отвергнутом.");
            }
            catch (Exception ex) { Log.Error("config-restore", ex); }
        }

        /// <summary>
        /// Принимает ли движок конфиг, лежащий на диске. null — проверить не удалось.
        /// </summary>
        public bool? ConfigOnDiskAccepted(out string why)
        {
            // Exposes the raw three-way test result; why carries the engine's reason when the
            // result is false.
            return MihomoBinary.TestConfig(_cfg == null ? null : _cfg.MihomoExePath, ConfigPath, TestDir, out why);
        }

        /// <summary>Итог проверки конфига движком одной строкой: принял, отверг с причиной или проверка не удалась.</summary>
        public string DescribeConfigVerdict()
        {
            string why;
            // Runs the engine's config test again on every call, so it reflects the file as it is
            // now.
            var v = MihomoBinary.TestConfig(_cfg == null ? null : _cfg.MihomoExePath, ConfigPath, TestDir, out why);
            if (v == true) return "движок его принимает";
            return v == false ? "движок его НЕ принимает: " + why : "проверить не удалось";
        }

        /// <summary>Движок сейчас в режиме TUN? null — не узнали: движок не ответил или поле не найдено.</summary>
        public async Task<bool?> IsTunEnabledAsync(CancellationToken ct = default(CancellationToken))
        {
            try
            {
                using (var http = NewClient(3))
                using (var resp = await http.GetAsync(ApiBase + "/configs", ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Searches the "tun" object only up to its first closing brace. A nested
                    // object before "enable" ends the search early and the result is null.
                    var m = Regex.Match(body ?? "", "\"tun\"\\s*:\\s*\\{[^}]*?\"enable\"\\s*:\\s*(true|false)");
                    return m.Success ? (bool?)(m.Groups[1].Value == "true") : null;
                }
            }
            catch { return null; }
        }

        /// <summary>Имя TUN-интерфейса движка, как он его объявил; пусто — не узнали.</summary>
        public async Task<string> GetTunDeviceAsync(CancellationToken ct = default(CancellationToken))
        {
            try
            {
                using (var http = NewClient(3))
                using (var resp = await http.GetAsync(ApiBase + "/configs", ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return "";
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Uses the same brace-bounded search as IsTunEnabledAsync. A device name that
                    // is declared but empty also returns "", so it looks the same as a failed
                    // lookup.
                    var m = Regex.Match(body ?? "", "\"tun\"\\s*:\\s*\\{[^}]*?\"device\"\\s*:\\s*\"([^\"]*)\"");
                    return m.Success ? m.Groups[1].Value : "";
                }
            }
            catch { return ""; }
        }

        public async Task<bool> ReloadAsync(CancellationToken ct = default(CancellationToken), string reason = null)
        {
            // A reason such as "switch" becomes " (switch)" and is appended to each log line this
            // reload writes.
            var why = string.IsNullOrEmpty(reason) ? "" : (" (" + reason + ")");
            // PUT /configs с большими наборами правил на медленном диске может идти десятки секунд,
            // поэтому время перезагрузки меряется.
            var took = Stopwatch.StartNew();
            // Wall-clock start time, because engine log lines are selected by timestamp, while the
            // stopwatch gives the duration.
            var startedAt = DateTime.Now;
            try { return await ReloadCoreAsync(ct, why, took).ConfigureAwait(false); }
            finally
            {
                // Если перезагрузка шла заметно дольше обычного, строки движка за это время дописываются
                // в журнал позже, не задерживая возврат.
                if (took.Elapsed.TotalSeconds >= SlowReloadSeconds)
                    NoteSlowReloadAsync(startedAt, took.Elapsed);
            }
        }

        /// <summary>С этого порога (в секундах) перезагрузка считается медленной.</summary>
        private const int SlowReloadSeconds = 3;
        /// <summary>
        /// Above this many engine lines, only the first and last 7 are shown.
        /// </summary>
        private const int SlowReloadMaxLines = 15;
        /// <summary>Одинаковый набор строк движка дважды не показываем.</summary>
        private static readonly System.Collections.Generic.HashSet<string> SlowReloadSeen =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        /// <summary>Через паузу берёт строки журнала движка за время перезагрузки и пишет их в журнал.</summary>
        private static async Task NoteSlowReloadAsync(DateTime from, TimeSpan took)
        {
            try
            {
                // The pause lets the engine write lines emitted just after its reply. For a reload
                // started at T that took 4 s, lines from T−0.2 s to T+5.5 s are collected.
                await Task.Delay(1500).ConfigureAwait(false);
                var lines = EngineLog.SystemLinesBetween(from.AddMilliseconds(-200),
                    from + took + TimeSpan.FromSeconds(1.5));
                // Одинаковый с точностью до чисел набор строк не повторяем.
                var sig = string.Join("|", lines.Select(l => Regex.Replace(l, "\\d+", "#")));
                lock (SlowReloadSeen)
                {
                    // Clearing after 50 entries keeps memory bounded, but sets that were seen
                    // earlier may then be logged again.
                    if (SlowReloadSeen.Count > 50) SlowReloadSeen.Clear();
                    if (!SlowReloadSeen.Add(sig)) return;
                }
                if (lines.Count == 0)
                    Log.Info("Движок: перезагрузка шла " + (int)took.TotalSeconds + " с, своих строк движок за это время не написал.");
                else
                {
                    // With 20 lines, the first 7 are shown, then a marker counting 20−15+1 = 6
                    // omitted lines, then the last 7; 7 + 6 + 7 accounts for all 20.
                    var tail = lines.Count <= SlowReloadMaxLines ? (System.Collections.Generic.IEnumerable<string>)lines
                        : lines.Take(7).Concat(new[] { "… ещё " + (lines.Count - SlowReloadMaxLines + 1) + " …" })
                               .Concat(lines.Skip(lines.Count - 7));
                    Log.Info("Движок: перезагрузка шла " + (int)took.TotalSeconds + " с, движок писал:\n    " +
                        string.Join("\n    ", tail.Select(l => l.Length > 220 ? l.Substring(0, 220) + "…" : l)));
                }
            }
            catch { }
        }

        private async Task<bool> ReloadCoreAsync(CancellationToken ct, string why, Stopwatch took)
        {
            try
            {
                // Escapes backslashes and quotes by hand for the JSON string; for example,
                // C:\w\config.yaml becomes C:\\w\\config.yaml in the body.
                string path = ConfigPath.Replace("\\", "\\\\").Replace("\"", "\\\"");
                var body = "{\"path\":\"" + path + "\"}";
                using (var http = NewClient(ReloadTimeoutSeconds))
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var resp = await http.PutAsync(ApiBase + "/configs?force=true", content, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        // Причина в теле ответа.
                        var detail = "";
                        try
                        {
                            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // Captures the "message" value, allowing escaped characters inside it,
                            // then unescapes only \" and \\. Without a message field, the trimmed
                            // raw body is used, and either one is cut at 300 characters.
                            var m = Regex.Match(text ?? "", "\"message\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
                            var msg = m.Success ? m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\")
                                : (text ?? "").Trim();
                            if (msg.Length > 300) msg = msg.Substring(0, 300) + "…";
                            if (!string.IsNullOrEmpty(msg)) detail = " — " + msg;
                        }
                        catch { }
                        Log.Info("Движок: перезагрузка конфига отклонена" + why + " — HTTP " + (int)resp.StatusCode + detail + ", продолжает работать СТАРЫЙ конфиг.");
                        // Rollback happens only when the engine answers with a refusal. On a
                        // timeout or exception the catch below leaves the remembered text in
                        // place.
                        RestorePreviousConfig();
                        return false;
                    }
                    // Движок подхватил этот файл — прежний конфиг больше не нужен.
                    lock (PrevLock) PreviousByPath.Remove(ConfigPath);
                    // Время указываем, только если перезагрузка шла долго.
                    Log.Info("Движок: конфиг перезагружен" + why +
                        (took.Elapsed.TotalSeconds >= 5 ? " за " + (int)took.Elapsed.TotalSeconds + " с" : "") +
                        " — трафик всей машины прерывается на время перезагрузки.");
                    LogRouting();
                    EngineShutdown.FlushDns(); // чтобы не ловить застрявшие имена
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The caller's token is checked first, because HttpClient reports both caller
                // cancellation and its own timeout as TaskCanceledException.
                var detail = ct.IsCancellationRequested ? "прервана (начато другое подключение)" :
                             (ex is TaskCanceledException ? "движок не ответил за " + (int)took.Elapsed.TotalSeconds + " с" : ex.Message);
                Log.Info("Движок: перезагрузка конфига не удалась" + why + " — " + detail + ", продолжает работать СТАРЫЙ конфиг.");
                return false;
            }
        }

        /// <summary>
        /// Когда какая строка о маршрутизации конфига последний раз писалась в журнал: одна и та же
        /// строка повторяется не чаще раза в 10 минут.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, DateTime> _routingLoggedAt =
            new System.Collections.Generic.Dictionary<string, DateTime>();

        /// <summary>
        /// Reads the file back from disk and asks the builder for a one-line routing summary. An
        /// empty summary or any exception logs nothing.
        /// </summary>
        private void LogRouting()
        {
            try
            {
                if (_cfg == null) return;
                var text = File.ReadAllText(ConfigPath);
                var line = MihomoConfigBuilder.DescribeRouting(_cfg, text);
                if (string.IsNullOrEmpty(line)) return;
                lock (_routingLoggedAt)
                {
                    DateTime last;
                    // The same line is suppressed for 10 minutes after it was last logged; a
                    // different line is logged at once.
                    if (_routingLoggedAt.TryGetValue(line, out last) && DateTime.Now - last < TimeSpan.FromMinutes(10)) return;
                    // Cleared once there are more than 64 entries, which also resets the 10-minute
                    // window for all lines.
                    if (_routingLoggedAt.Count > 64) _routingLoggedAt.Clear();
                    _routingLoggedAt[line] = DateTime.Now;
                }
                Log.Info(line);
            }
            catch { }
        }

        // ===================== Разрыв уже открытых соединений =====================

        /// <summary>
        /// Закрывает уже открытые соединения и возвращает их число. Соединение закрывается, если совпал
        /// <b>хост</b> (суффиксом), <b>процесс</b>, адрес назначения из подсетей <paramref name="ipCidrs"/>
        /// или, при <paramref name="catchAll"/>, оно шло по правилу MATCH. При недоступном API тихо возвращает 0.
        /// </summary>
        public async Task<int> CloseConnectionsAsync(
            System.Collections.Generic.IEnumerable<string> hostSuffixes,
            System.Collections.Generic.IEnumerable<string> processNames,
            System.Collections.Generic.IEnumerable<string> ipCidrs = null,
            bool catchAll = false,
            CancellationToken ct = default(CancellationToken))
        {
            // Host suffixes are trimmed, stripped of leading dots and lowercased; for example, "
            // .Example.COM " becomes "example.com", and blanks are dropped.
            var hosts = (hostSuffixes ?? Enumerable.Empty<string>())
                .Select(h => (h ?? "").Trim().TrimStart('.').ToLowerInvariant())
                .Where(h => h.Length > 0).ToList();
            // Process names are compared case-insensitively against the connection's image name
            // without its path.
            var procs = new System.Collections.Generic.HashSet<string>(
                (processNames ?? Enumerable.Empty<string>())
                    .Select(p => (p ?? "").Trim()).Where(p => p.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // CIDR entries that cannot be parsed are dropped silently, without failing the call.
            var nets = (ipCidrs ?? Enumerable.Empty<string>()).Select(ParseCidr).Where(n => n != null).ToList();
            // With nothing to match and catchAll off, the method returns 0 without calling the
            // API.
            if (hosts.Count == 0 && procs.Count == 0 && nets.Count == 0 && !catchAll) return 0;
            try
            {
                using (var http = NewClient(6))
                using (var resp = await http.GetAsync(ApiBase + "/connections", ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return 0;
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    int closed = 0;
                    // Matching connections are closed one at a time, in order, each with its own
                    // DELETE request; only successful responses are counted.
                    foreach (var conn in SplitConnections(body))
                    {
                        var id = JsonField(conn, "id");
                        if (id.Length == 0) continue;
                        var host = JsonField(conn, "host").ToLowerInvariant();
                        var sniff = JsonField(conn, "sniffHost").ToLowerInvariant();
                        var proc = ImageNameOf(JsonField(conn, "process"));
                        bool match = procs.Contains(proc) ||
                                     hosts.Any(h => HostMatches(host, h) || HostMatches(sniff, h));
                        if (!match && nets.Count > 0)
                        {
                            var dest = JsonField(conn, "destinationIP");
                            // The destination IP is parsed only when subnets were given and
                            // nothing matched earlier; a connection without destinationIP is
                            // skipped here.
                            match = dest.Length > 0 && nets.Any(n => n.Contains(dest));
                        }
                        // With catchAll, any connection whose rule is "Match" in any letter case
                        // is also closed.
                        if (!match && catchAll) match = JsonField(conn, "rule").Equals("Match", StringComparison.OrdinalIgnoreCase);
                        if (!match) continue;
                        using (var h2 = NewClient(6))
                        using (var d = await h2.DeleteAsync(ApiBase + "/connections/" + Uri.EscapeDataString(id), ct).ConfigureAwait(false))
                            if (d.IsSuccessStatusCode) closed++;
                    }
                    if (closed > 0) Log.Info("Разорвано уже открытых соединений: " + closed + ".");
                    return closed;
                }
            }
            catch (Exception ex) { try { Log.Error("close-connections", ex); } catch { } return 0; }
        }

        /// <summary>
        /// Живой снимок соединений для мониторинга: правило, процесс, хост (SNI), назначение,
        /// направление и <b>счётчики трафика в реальном времени</b>. null — движок не ответил.
        /// </summary>
        public async Task<System.Collections.Generic.List<ConnStat>> GetConnectionStatsAsync(CancellationToken ct = default(CancellationToken))
        {
            // null means the engine did not answer; an empty list means it answered with no
            // connections.
            try
            {
                using (var http = NewClient(3))
                using (var resp = await http.GetAsync(ApiBase + "/connections", ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var list = new System.Collections.Generic.List<ConnStat>();
                    foreach (var conn in SplitConnections(body))
                    {
                        var id = JsonField(conn, "id");
                        if (id.Length == 0) continue;
                        // Strings come from JsonField and are "" when a field is absent; the two
                        // counters are 0 when absent.
                        list.Add(new ConnStat
                        {
                            Id = id,
                            Rule = JsonField(conn, "rule"),
                            Payload = JsonField(conn, "rulePayload"),
                            Process = ImageNameOf(JsonField(conn, "process")),
                            Host = JsonField(conn, "host").ToLowerInvariant(),
                            SniffHost = JsonField(conn, "sniffHost").ToLowerInvariant(),
                            ProcessPath = JsonField(conn, "processPath"),
                            DestIp = DestAddress(conn),
                            Port = JsonField(conn, "destinationPort"),
                            Network = JsonField(conn, "network"),
                            Up = JsonNumber(conn, "upload"),
                            Down = JsonNumber(conn, "download")
                        });
                    }
                    return list;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Адрес назначения соединения: <c>destinationIP</c>, а если его нет — <c>remoteDestination</c>
        /// без порта и без квадратных скобок IPv6.
        /// </summary>
        private static string DestAddress(string conn)
        {
            var ip = JsonField(conn, "destinationIP");
            if (ip.Length == 0)
                ip = JsonField(conn, "remoteDestination");
            if (ip.StartsWith("["))
            {
                var close = ip.IndexOf(']');
                // Without a closing ']', the bracketed value is returned unchanged.
                return close <= 0 ? ip : ip.Substring(1, close - 1);
            }
            int colon = ip.LastIndexOf(':');
            // The port is cut only when there is exactly one colon, so a bare IPv6 address such as
            // "2001:db8::1" is kept whole.
            if (colon > 0 && ip.IndexOf(':') == colon) ip = ip.Substring(0, colon);
            return ip;
        }

        private static long JsonNumber(string obj, string name)
        {
            // Only unsigned digits are captured, and the first occurrence of the key wins.
            var m = Regex.Match(obj, "\"" + name + "\"\\s*:\\s*(\\d+)");
            long v;
            // A value too large for long, or a missing field, gives 0.
            return m.Success && long.TryParse(m.Groups[1].Value, out v) ? v : 0;
        }

        /// <summary>
        /// An inclusive range from Lo to Hi, with addresses read as big-endian integers and tied to
        /// one address family.
        /// </summary>
        private sealed class IpNet
        {
            public AddressFamily Family;
            public BigInteger Lo;
            public BigInteger Hi;
            public bool Contains(string address)
            {
                System.Net.IPAddress ip;
                if (!System.Net.IPAddress.TryParse((address ?? "").Trim(), out ip)) return false;
                // An IPv4 string never matches an IPv6 range, and the reverse holds too;
                // IPv4-mapped IPv6 forms are not folded together.
                if (ip.AddressFamily != Family) return false;
                var v = ToNumber(ip);
                return v >= Lo && v <= Hi;
            }
        }

        private static BigInteger ToNumber(System.Net.IPAddress ip)
        {
            BigInteger n = 0;
            foreach (var b in ip.GetAddressBytes()) n = (n << 8) | b;
            return n;
        }

        /// <summary>Подсеть из записи вида «адрес/префикс» (или одиночного адреса); null — запись не разобрана.</summary>
        private static IpNet ParseCidr(string cidr)
        {
            var s = (cidr ?? "").Trim();
            if (s.Length == 0) return null;
            int slash = s.IndexOf('/');
            System.Net.IPAddress ip;
            if (!System.Net.IPAddress.TryParse(slash > 0 ? s.Substring(0, slash) : s, out ip)) return null;
            // Every family other than IPv4 is treated as 128 bits wide.
            int bits = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            int prefix = bits;
            // Without a slash the prefix stays at the full width, so a single address becomes a
            // one-address range. A leading slash, as in "/8", fails the address parse and gives
            // null.
            if (slash > 0 && !int.TryParse(s.Substring(slash + 1), out prefix)) return null;
            if (prefix < 0 || prefix > bits) return null;
            var all = (BigInteger.One << bits) - 1;
            // Prefix 0 needs its own branch, because the general formula would shift by the full
            // width. A zero mask makes the range cover every address of the family.
            var mask = prefix == 0 ? BigInteger.Zero : ((BigInteger.One << prefix) - 1) << (bits - prefix);
            var lo = ToNumber(ip) & mask;
            return new IpNet { Family = ip.AddressFamily, Lo = lo, Hi = lo | (all ^ mask) };
        }

        /// <summary>Запись мониторинга по одному соединению: сведения и счётчики трафика из API движка.</summary>
        public sealed class ConnStat
        {
            /// <summary>
            /// Strings start out empty, so consumers never meet null even if an initializer above
            /// leaves one out.
            /// </summary>
            public string Id = "", Rule = "", Payload = "", Process = "";
            /// <summary>Имя хоста из запроса.</summary>
            public string Host = "";
            /// <summary>Имя хоста, которое Mihomo распознал своим sniffer в начале соединения (SNI/HTTP-Host).</summary>
            public string SniffHost = "";
            /// <summary>Полный путь к программе процесса (<c>processPath</c>).</summary>
            public string ProcessPath = "";
            /// <summary>Фактический адрес назначения, порт и сеть соединения.</summary>
            public string DestIp = "", Port = "", Network = "";
            /// <summary>
            /// Upload and download counters as reported by the engine; 0 when the field is missing
            /// or cannot be parsed.
            /// </summary>
            public long Up, Down;
        }

        private static bool HostMatches(string host, string suffix)
        {
            // The match must fall on a label boundary. "api.example.com" and "example.com" match
            // the suffix "example.com", while "badexample.com" does not, and an empty host never
            // matches.
            return host.Length > 0 && (host == suffix || host.EndsWith("." + suffix, StringComparison.Ordinal));
        }

        /// <summary>Имя файла образа процесса без пути.</summary>
        private static string ImageNameOf(string process)
        {
            // For example, "C:\Apps\tool.exe" gives "tool.exe". If the path cannot be parsed, the
            // trimmed input is returned unchanged.
            var p = (process ?? "").Trim();
            if (p.Length == 0) return "";
            try { return Path.GetFileName(p); } catch { return p; }
        }

        /// <summary>
        /// Каждый объект соединения из ответа /connections целиком — его границы ищутся не по запятой, а по
        /// фигурным скобкам с учётом строк: путь процесса вправе содержать запятые и скобки.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> SplitConnections(string json)
        {
            // The scan starts at the first "connections" key and the first '[' after it. The body
            // is lazy, so it runs only as the caller enumerates.
            const string key = "\"connections\"";
            var key0 = (json ?? "").IndexOf(key, StringComparison.Ordinal);
            if (key0 < 0) yield break;
            int at = json.IndexOf('[', key0);
            if (at < 0) yield break;
            int depth = 0, start = -1;
            bool inStr = false, esc = false;
            for (int i = at + 1; i < json.Length; i++)
            {
                char c = json[i];
                // Inside a string, a backslash marks the next character as escaped, so \" does not
                // end the string and braces in paths are ignored.
                if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; continue; }
                if (c == '"') { inStr = true; continue; }
                // Only the brace that opens depth 1 records a start, so nested objects stay inside
                // their enclosing connection.
                if (c == '{') { if (depth++ == 0) start = i; continue; }
                // An object is yielded when its depth returns to 0, and start >= 0 skips stray
                // closing braces met before any object opened.
                if (c == '}') { if (--depth == 0 && start >= 0) yield return json.Substring(start, i - start + 1); continue; }
                // A closing bracket at depth 0 ends the array, so content after it is never
                // scanned.
                if (c == ']' && depth == 0) yield break;
            }
        }

        /// <summary>Значение строкового поля из фрагмента JSON ("key":"value").</summary>
        private static string JsonField(string obj, string name)
        {
            // Takes the first occurrence of the key anywhere in the fragment, including inside
            // nested objects, and unescapes only \\, \" and \/.
            var m = Regex.Match(obj, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? m.Groups[1].Value.Replace("\\\\", "\\").Replace("\\\"", "\"").Replace("\\/", "/") : "";
        }

        /// <summary>Включает или выключает TUN через PATCH /configs, без записи в файл.</summary>
        public async Task<bool> SetTunAsync(bool on, int timeoutSeconds = 3, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                using (var http = NewClient(timeoutSeconds))
                using (var req = new HttpRequestMessage(new HttpMethod("PATCH"), ApiBase + "/configs"))
                {
                    // The body changes only the tun.enable flag; a refusal is logged with its
                    // status code and returns false.
                    req.Content = new StringContent("{\"tun\":{\"enable\":" + (on ? "true" : "false") + "}}", Encoding.UTF8, "application/json");
                    using (var resp = await http.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode)
                            Log.Info("Движок: не принял команду " + (on ? "поднять" : "опустить") + " TUN — HTTP " + (int)resp.StatusCode + ".");
                        return resp.IsSuccessStatusCode;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info("Движок: команда " + (on ? "поднять" : "опустить") + " TUN не прошла — " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A blank name returns false without calling the API; otherwise a bodyless PUT is sent
        /// with a 30 s timeout.
        /// </summary>
        public async Task<bool> RefreshProviderAsync(string providerName, CancellationToken ct = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(providerName)) return false;
            try
            {
                using (var http = NewClient(30))
                using (var resp = await http.PutAsync(ApiBase + "/providers/proxies/" + Uri.EscapeDataString(providerName), null, ct).ConfigureAwait(false))
                {
                    return resp.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Жив ли узел: задержка через него меряется сразу до всех адресов проверки, достаточно одного
        /// успешного ответа — остальные проверки тогда отменяются.
        /// </summary>
        public async Task<bool> IsNodeUpAsync(string proxyName, CancellationToken ct = default(CancellationToken))
        {
            // A blank name is reported as down without any request.
            if (string.IsNullOrWhiteSpace(proxyName)) return false;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Probes to every address start at once on a linked token, so either the caller or
                // the first success can stop them.
                var pending = NodeProbeUrls.Select(u => ProbeNodeOnceAsync(proxyName, u, linked.Token)).ToList();
                while (pending.Count > 0)
                {
                    var done = await Task.WhenAny(pending).ConfigureAwait(false);
                    pending.Remove(done);
                    bool ok;
                    // A probe that throws counts as a failure, and the remaining probes are still
                    // awaited.
                    try { ok = await done.ConfigureAwait(false); } catch { ok = false; }
                    // The first success cancels the other probes through the linked source and
                    // returns at once.
                    if (ok) { try { linked.Cancel(); } catch { } return true; }
                    // Once the caller has cancelled, the method stops waiting for the remaining
                    // probes and reports the node as down.
                    if (ct.IsCancellationRequested) return false;
                }
            }
            return false;
        }

        private async Task<bool> ProbeNodeOnceAsync(string proxyName, string probeUrl, CancellationToken ct)
        {
            try
            {
                string url = ApiBase + "/proxies/" + Uri.EscapeDataString(proxyName) + "/delay?timeout=" + NodeProbeTimeoutMs + "&url=" + Uri.EscapeDataString(probeUrl);
                using (var http = NewClient(20))
                using (var resp = await http.GetAsync(url, ct).ConfigureAwait(false))
                {
                    // Only the status is used. A success means the engine reached the address
                    // through the node within its 15 s limit.
                    return resp.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Задержка до узла в миллисекундах так, как её меряет сам Mihomo — через узел, до адреса проверки
        /// работоспособности (<c>NodeProbeUrls[0]</c>). null — ответа нет: узел недоступен или тайм-аут.
        /// </summary>
        public async Task<int?> MeasureDelayAsync(string proxyName, CancellationToken ct = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(proxyName)) return null;
            // The engine gets 5000 ms and the client 5000/1000 + 5 = 10 s, so the engine's timeout
            // arrives first as a non-success status.
            const int timeoutMs = 5000;
            try
            {
                string url = ApiBase + "/proxies/" + Uri.EscapeDataString(proxyName) + "/delay?timeout=" + timeoutMs + "&url=" + Uri.EscapeDataString(NodeProbeUrls[0]);
                using (var http = NewClient(timeoutMs / 1000 + 5))
                using (var resp = await http.GetAsync(url, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false) ?? "";
                    var m = Regex.Match(body, "\"delay\"\\s*:\\s*(\\d+)");
                    int delay;
                    // A missing, unparsable or zero delay all give null, the same as no answer.
                    return m.Success && int.TryParse(m.Groups[1].Value, out delay) && delay > 0 ? (int?)delay : null;
                }

            }
            catch { return null; }
        }

        /// <summary>
        /// Проверяет узлы по отдельности, все одновременно, и возвращает по каждому имени, жив ли он.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<string, bool>> CheckNodesAsync(
            System.Collections.Generic.IEnumerable<string> proxyNames, CancellationToken ct = default(CancellationToken))
        {
            var result = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.Ordinal);
            if (proxyNames == null) return result;
            // Blank names are dropped and duplicates collapse, compared by ordinal rules, so each
            // node is probed once.
            var names = proxyNames.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal).ToList();
            if (names.Count == 0) return result;

            // All nodes are checked at once, and each starts one request per probe address; 10
            // names start 40 delay requests to the API.
            var tasks = names.Select(n => IsNodeUpAsync(n, ct)).ToList();
            // Exceptions are swallowed here, and each task's own status decides its entry below.
            try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
            for (int i = 0; i < names.Count; i++)
                result[names[i]] = tasks[i].Status == TaskStatus.RanToCompletion && tasks[i].Result;
            return result;
        }
    }
}
