/*
 * Turns a Clash-format subscription into blocks for the engine config. PrepareAsync and
 * RefreshAsync download the subscription file and turn away Surge, Loon and Quantumult X text.
 * They then get a SubPolicy from For, which parses the file and caches the result by the file's
 * write time and size. The policy's rule lists are downloaded up to six at a time and compiled by
 * RuleListCompiler. The engine binary then test-loads the rules, and its verdict is remembered per
 * signature. AppendBlocks later writes the rule-providers and sub-rules sections, and NoteBuilt
 * and ChangedSinceBuilt compare the signatures recorded at build time with the current ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
    // Подписка со своими правилами (формат Clash). Её rule-providers и rules переносятся в
    // конфиг движка как sub-rules: цели, ведущие на серверы подписки, становятся её прокси,
    // встроенные (DIRECT, REJECT, PASS) остаются как есть.
    // Если правил нет, подписка идёт как обычный список серверов.
    public static class SubscriptionPolicy
    {
        /// <summary>
        /// Sent as the User-Agent header by the shared client, so every download in this class
        /// carries it.
        /// </summary>
        private const string ClashUserAgent = "clash.meta";
        /// <summary>
        /// A logical matcher that any TCP or UDP connection satisfies; Validate uses it to send all
        /// test traffic into the subscription's sub-rules.
        /// </summary>
        public const string CatchAllMatcher = "(OR,((NETWORK,TCP),(NETWORK,UDP)))";
        /// <summary>
        /// Targets that MapTarget passes through instead of treating them as subscription servers;
        /// the comparison ignores case, so a subscription writing "direct" still matches.
        /// </summary>
        private static readonly HashSet<string> Builtin = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "DIRECT", "REJECT", "REJECT-DROP", "PASS", "COMPATIBLE" };

        /// <summary>
        /// Policy may be null when the file had no rules, was in a foreign format or failed to
        /// parse, and that null is cached under the stamp as well.
        /// </summary>
        private sealed class Cached { public string Stamp; public SubPolicy Policy; }
        /// <summary>
        /// Keyed by full cache path, ignoring case; guarded by locking the dictionary itself, and
        /// that lock also guards the _built reference.
        /// </summary>
        private static readonly Dictionary<string, Cached> _cache = new Dictionary<string, Cached>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// NoteBuilt replaces this map as a whole and never changes it afterwards, so
        /// ChangedSinceBuilt can take the reference under the lock and iterate it outside.
        /// </summary>
        private static Dictionary<string, string> _built = new Dictionary<string, string>(StringComparer.Ordinal); // подписи подписок на момент сборки конфига

        /// <summary>
        /// Runs once, before the class is first used; the setting applies to the whole process, not
        /// only to these downloads. If the runtime refuses the TLS 1.3 flag, the catch retries with
        /// 1.2 alone.
        /// </summary>
        static SubscriptionPolicy()
        {
            // TLS 1.3, где система его знает, иначе 1.2.
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13; }
            catch { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
        }

        /// <summary>
        /// The proxy name is used verbatim as the file name: a subscription named Sub1 is cached as
        /// &lt;work dir&gt;/providers/Sub1.yaml.
        /// </summary>
        public static string CachePath(AppConfig cfg, string proxyName)
            => Path.Combine(AppConfigStore.ResolveMihomoWorkDir(cfg), "providers", proxyName + ".yaml");

        // Возвращает текст ошибки или null.
        public static async Task<string?> PrepareAsync(AppConfig cfg, ParsedProxy proxy, CancellationToken ct)
        {
            // Entries that are not providers, or have no URL, need no preparation. A cached file
            // is reused whatever its age; only RefreshAsync downloads the subscription again.
            if (proxy == null || !proxy.IsProvider || string.IsNullOrEmpty(proxy.ProviderUrl)) return null;
            string path = CachePath(cfg, proxy.ProxyName);

            if (!File.Exists(path))
            {
                // Cancellation is rethrown so the caller sees its own cancel, not an error text;
                // any other failure becomes the localized download-failed message.
                try { await DownloadToAsync(proxy.ProviderUrl!, path, null, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    Log.Info("Подписка «" + proxy.ProxyName + "»: не скачалась — " + e.Message);
                    return Loc.T("Svc_SubDownloadFailed", e.Message);
                }
            }

            string text;
            // A read failure is reported with the same download-failed message as a failed
            // download.
            try { text = File.ReadAllText(path); } catch (Exception e) { return Loc.T("Svc_SubDownloadFailed", e.Message); }
            // Checked here and not left to For: For also returns null for foreign text, and that
            // null would look like a plain server list and let startup continue.
            string? foreign = ForeignFormat(text);
            if (foreign != null)
            {
                try { File.Delete(path); } catch { }   // иначе сбой не исчезнет и без удаления скачать её заново не выйдет
                Log.Info("Подписка «" + proxy.ProxyName + "»: формат " + foreign + " — движок такой не читает.");
                return Loc.T("Svc_SubFormatUnsupported", foreign);
            }

            // Null here means no rules section or an empty one; the subscription then works as a
            // plain server list and nothing else is prepared.
            SubPolicy policy = For(cfg, proxy.ProxyName);
            if (policy == null) return null;

            // Fetches only the lists missing on disk and reports no progress; failures are just
            // logged, and the engine may fetch those lists itself later.
            await FetchListsAsync(cfg, policy, false, null, ct);
            // Compilation is synchronous file work, so it runs on a pool thread; a failure in one
            // list is logged inside without stopping the others.
            await Task.Run(() => CompileLists(cfg, policy, ct), ct);
            // Not awaited: lists that are already in use but out of date are downloaded again in
            // the background, so this start is not slowed.
            RefreshStaleListsSoon(cfg, policy);

            // Null means accepted, or a check that could not decide; a string is the engine's own
            // complaint, returned as the rules-rejected message.
            string? reject = await Task.Run(() => Validate(cfg, policy), ct);
            if (reject != null)
            {
                Log.Info("Подписка «" + proxy.ProxyName + "»: её правила движок не принимает — " + reject);
                return Loc.T("Svc_SubRulesRejected", reject);
            }
            return null;
        }

        // Качает всё заново: саму подписку и каждый список. Подписка качается в соседний файл и
        // заменяет прежнюю, только если скачалась и читается.
        public static async Task<string?> RefreshAsync(AppConfig cfg, string proxyName, string url,
            IProgress<SubProgress>? progress, CancellationToken ct)
        {
            // The reporter does nothing when progress is null, so every report call below can be
            // made unconditionally.
            var report = new ProgressReporter(progress);
            string path = CachePath(cfg, proxyName);
            // The new copy goes next to the cache file. The current file is only replaced after
            // the new one has downloaded and passed the format check.
            string fresh = path + ".new";
            // Step 0 of 1 is the subscription file itself, which fills the first 5% of the overall
            // bar in Emit.
            report.Begin(0, 1, null);
            // Trim removes stray whitespace around a pasted link before the request is made.
            try { await DownloadToAsync((url ?? "").Trim(), fresh, report, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { return Loc.T("Svc_SubDownloadFailed", e.Message); }

            string? foreign = ForeignFormat(File.ReadAllText(fresh));
            if (foreign != null)
            {
                // A foreign file is thrown away and the previously cached subscription stays as it
                // was.
                try { File.Delete(fresh); } catch { }
                return Loc.T("Svc_SubFormatUnsupported", foreign);
            }
            // Delete then Move because this File.Move overload does not overwrite. During the
            // short gap, For still returns the last cached policy for the missing path.
            if (File.Exists(path)) File.Delete(path);
            File.Move(fresh, path);

            // The moved file has a new write time and size, so For parses it again instead of
            // returning the cached policy.
            SubPolicy policy = For(cfg, proxyName);
            if (policy == null) { report.Finish(); return null; }
            // all=true downloads every list again, each one reported as a step after the
            // subscription file.
            await FetchListsAsync(cfg, policy, true, report, ct);
            // Holds the bar at 98% while compiling and validation run, since neither reports
            // progress of its own.
            report.Checking();
            await Task.Run(() => CompileLists(cfg, policy, ct), ct);
            // Validation is cached by signature, so if the rules did not change the engine is not
            // run again.
            string? reject = await Task.Run(() => Validate(cfg, policy), ct);
            report.Finish();
            if (reject != null)
                return Loc.T("Svc_SubRulesRejected", reject);
            // A rules rejection takes priority; list failures are reported only when the rules
            // were accepted.
            if (report.Failed.Count > 0)
                return Loc.T("Sub_ListsFailed", string.Join(", ", report.Failed));
            return null;
        }

        // Shared client for every download; the per-server connection limit is raised from the
        // desktop default of two so that many lists from one host don't queue up and fail.
        private static readonly Lazy<System.Net.Http.HttpClient> SharedHttp = new Lazy<System.Net.Http.HttpClient>(() =>
        {
            // The factory runs once, on the first download. The process-wide limit is raised to 64
            // if it is lower and is never lowered.
            if (System.Net.ServicePointManager.DefaultConnectionLimit < 64)
                System.Net.ServicePointManager.DefaultConnectionLimit = 64;

            var h = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // Set once on the shared client's default headers, so each request made through it
            // carries the header.
            h.DefaultRequestHeaders.UserAgent.ParseAdd(ClashUserAgent);
            return h;
        });

        /// <summary>
        /// Streams the URL into a uniquely named .part file and moves it over path only after the
        /// body has been read in full, so a failed or cancelled download leaves any earlier file at
        /// path untouched. Throws on a non-success status, a network error or cancellation.
        /// </summary>
        private static async Task DownloadToAsync(string url, string path, ProgressReporter? report, CancellationToken ct)
        {
            // Creates the parent folder when needed, for example providers/rules for the first
            // list of a subscription.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Uniquely named: two slots downloading the same list at once would otherwise queue for
            // the one `.part` path, and the second would be holding a stale handle by the time it arrived.
            string part = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".part";
            try
            {
                // The copy loop runs on a pool thread with ConfigureAwait(false), so none of it
                // resumes on the caller's UI context.
                await Task.Run(async () =>
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body can
                    // be streamed in chunks and progress reported while it is read.
                    using var resp = await SharedHttp.Value.GetAsync(url,
                        System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    // A non-2xx status throws here, before the .part file is created.
                    resp.EnsureSuccessStatusCode();
                    // The total is -1 when the server sends no Content-Length; Emit then shows no
                    // progress within the file.
                    long total = resp.Content.Headers.ContentLength ?? -1;
                    using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    using var dst = File.Create(part);
                    var buf = new byte[64 * 1024];
                    long done = 0;
                    // ReadAsync returns 0 at the end of the stream, which ends the loop.
                    for (int n; (n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0;)
                    {
                        await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                        done += n;
                        // Passes the running byte count; Emit throttles these calls to at most one
                        // update per 100 ms.
                        report?.Bytes(done, total);
                    }
                }, ct).ConfigureAwait(false);
                // By the time this runs, the using in the lambda has closed the .part file, so it
                // can be moved. Delete first, because Move will not overwrite.
                if (File.Exists(path)) File.Delete(path);
                File.Move(part, path);
            }
            finally { try { if (File.Exists(part)) File.Delete(part); } catch { } }
        }

        // Качает списки подписки, до шести сразу: все (all) или только те, которых ещё нет на диске.
        private static async Task FetchListsAsync(AppConfig cfg, SubPolicy policy, bool all, ProgressReporter? report, CancellationToken ct)
        {
            // Resolves each list's file under the work directory and downloads the chosen ones
            // concurrently. Failed titles go to the log and to report.Failed.
            string workDir = AppConfigStore.ResolveMihomoWorkDir(cfg);
            var failed = new List<string>();
            // RelPath has the form ./providers/rules/<key>.<ext>; Substring(2) drops the leading
            // "./" and slashes become the OS separator.
            var todo = policy.Lists
                .Select(l => (List: l, Full: Path.Combine(workDir, l.RelPath.Substring(2).Replace('/', Path.DirectorySeparatorChar))))
                .Where(x => all || !File.Exists(x.Full)).ToList();
            int done = 0;
            // Allows at most six downloads in flight. It is disposed only after WhenAll, when
            // every task has released its slot.
            using var gate = new SemaphoreSlim(6);
            var downloads = todo.Select(async x =>
            {
                // Uses the title of the display row for the same file if there is one, otherwise
                // the provider key from the subscription.
                string title = policy.Rows.FirstOrDefault(r => r.RelPath == x.List.RelPath)?.Title ?? x.List.Key;
                // The wait sits outside the try, so a task cancelled while queued does not release
                // a slot it never took.
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try { await DownloadToAsync(x.List.Url, x.Full, null, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    // Several download tasks may fail at the same moment, so the shared list is
                    // locked while adding.
                    lock (failed) failed.Add(title);
                    Log.Info("Подписка «" + policy.Name + "»: список " + title + " не скачался — " + e.Message);
                }
                finally { gate.Release(); int d = Interlocked.Increment(ref done); report?.Lists(d, todo.Count, title); }
            }).ToList();
            // Announces the batch with zero lists done; when nothing needs fetching, no list step
            // is shown at all.
            if (todo.Count > 0) report?.Lists(0, todo.Count, null);
            await Task.WhenAll(downloads).ConfigureAwait(false);
            // Until the engine manages to fetch a failed list itself, traffic that list would have
            // matched falls through to the subscription's final rule.
            if (failed.Count > 0)
                Log.Info("Подписка «" + policy.Name + "»: пока движок не скачает " + string.Join(", ", failed)
                         + " сам, сайты из них пойдут по концу правил подписки (" + policy.Final + ").");
            // Passes the failed titles to RefreshAsync, which turns them into the lists-failed
            // message.
            report?.Failed.AddRange(failed);
        }

        /// <summary>
        /// 0 or 1, switched with Interlocked so that only one background refresh pass runs at a
        /// time.
        /// </summary>
        private static int _staleRefreshRunning;

        // Lists the engine has open already were fetched once, and nothing makes it fetch them again.
        // Without this they stay hours old for as long as the process runs. Done in the background,
        // once there's anything to do, so as not to slow a start that already has everything it needs.
        private static void RefreshStaleListsSoon(AppConfig cfg, SubPolicy policy)
        {
            // A list counts as stale when RuleListCompiler already has a compiled form of it, its
            // file exists, and its last write is older than its interval but never less than an
            // hour. An interval of 600 gives a 3600 s threshold; 86400 gives a day.
            string workDir = AppConfigStore.ResolveMihomoWorkDir(cfg);
            var stale = policy.Lists.Where(l =>
            {
                string file = Path.Combine(workDir, l.RelPath.Substring(2).Replace('/', Path.DirectorySeparatorChar));
                return RuleListCompiler.Lookup(workDir, l.RelPath) != null
                    && File.Exists(file)
                    && DateTime.UtcNow - File.GetLastWriteTimeUtc(file)
                        > TimeSpan.FromSeconds(Math.Max(3600, l.IntervalSeconds));
            }).ToList();
            if (stale.Count == 0) return;
            // Exchange returns the previous value. If a pass is already running, this call's stale
            // lists are dropped rather than queued.
            if (Interlocked.Exchange(ref _staleRefreshRunning, 1) == 1) return;
            // Not awaited. Each list's failure is caught and logged, and the finally clears the
            // flag even if the loop ends early.
            Task.Run(async () =>
            {
                try
                {
                    foreach (var l in stale)
                    {
                        string full = Path.Combine(workDir, l.RelPath.Substring(2).Replace('/', Path.DirectorySeparatorChar));
                        try
                        {
                            // CancellationToken.None: the refresh is not tied to the caller's
                            // cancellation and runs to the end.
                            await DownloadToAsync(l.Url, full, null, CancellationToken.None).ConfigureAwait(false);
                            // Recompiling lets the next config build, via Lookup, pick up the new
                            // content.
                            RuleListCompiler.Compile(cfg, l.RelPath, l.Behavior, l.Format);
                        }
                        catch (Exception e)
                        {
                            // The earlier file is still there, because DownloadToAsync replaces it
                            // only after a complete download.
                            Log.Info("Подписка «" + policy.Name + "»: список " + l.Key + " не обновился — " + e.Message + " (остаётся прежний).");
                        }
                    }
                }
                finally { Interlocked.Exchange(ref _staleRefreshRunning, 0); }
            });
        }

        // Сжимает каждый список подписки; сбой одного списка только пишется в журнал.
        private static void CompileLists(AppConfig cfg, SubPolicy policy, CancellationToken ct)
        {
            // Compiles one list at a time and checks for cancellation between lists; cancellation
            // stops the loop, while other errors only skip that list.
            foreach (var l in policy.Lists)
            {
                ct.ThrowIfCancellationRequested();
                try { RuleListCompiler.Compile(cfg, l.RelPath, l.Behavior, l.Format, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { Log.Error("rule-list-compile " + l.RelPath, e); }
            }
        }

        // Правила подписки проверяются самим движком, в отдельной папке; ответ запоминается по подписи.
        private static readonly Dictionary<string, string?> _verdicts = new Dictionary<string, string?>(StringComparer.Ordinal);

        /// <summary>
        /// Builds a minimal config: a select group named after the subscription holding just
        /// DIRECT, then the subscription's blocks, then rules that send every connection into its
        /// sub-rules. The group is needed because rules mapped to VPN name the subscription as
        /// their target. AppendBlocks is called without a work directory here, so the raw provider
        /// lines are tested, not the compiled ones. The engine's message, or null, is cached per
        /// signature for the life of the process.
        /// </summary>
        private static string? Validate(AppConfig cfg, SubPolicy policy)
        {
            // The lock covers only the lookup; the engine run below happens outside it.
            lock (_verdicts) if (_verdicts.TryGetValue(policy.Signature, out var known)) return known;

            var sb = new StringBuilder();
            sb.AppendLine("proxy-groups:");
            sb.AppendLine("  - name: " + policy.Name);
            sb.AppendLine("    type: select");
            sb.AppendLine("    proxies: [DIRECT]");
            AppendBlocks(sb, new[] { policy });
            sb.AppendLine("rules:");
            sb.AppendLine("  - SUB-RULE," + CatchAllMatcher + "," + policy.Name);
            // Anything the sub-rules pass on ends at DIRECT.
            sb.AppendLine("  - MATCH,DIRECT");

            string? bad = null;
            try
            {
                // A separate cfgtest folder keeps the test files away from the real configuration.
                string testDir = Path.Combine(AppConfigStore.ResolveMihomoWorkDir(cfg), "cfgtest");
                Directory.CreateDirectory(testDir);
                string testYaml = Path.Combine(testDir, "subscription-check.yaml");
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(testYaml, sb.ToString(), new UTF8Encoding(false));

                // null here is inconclusive rather than accepted, so a check that never ran
                // cannot vote a subscription's rules down.
                if (MihomoBinary.TestConfig(cfg?.MihomoExePath, testYaml, testDir, out string msg) == false)
                    bad = msg;

                // Only the test file is removed; the cfgtest folder is kept for the next check.
                try { File.Delete(testYaml); } catch { }
            }
            // Не должно рушить запуск — иначе одна сбойная вспомогательная проверка не даст
            // подключиться вообще.
            catch (Exception e) { Log.Error("subscription-check", e); }

            // A null left by a caught exception is cached as well, so a failed check is not
            // retried for the same signature.
            lock (_verdicts) _verdicts[policy.Signature] = bad;
            return bad;
        }

        // ----- собирает блоки конфигурации -----

        // Блоки `rule-providers` и `sub-rules`, переключающие трафик в VPN. Несколько подписок —
        // по блоку на каждую.
        public static void AppendBlocks(StringBuilder sb, IEnumerable<SubPolicy> policies, string? workDir = null)
        {
            // Null policies are skipped; if none remain, nothing is written, not even an empty
            // sub-rules key.
            var list = policies.Where(p => p != null).ToList();
            if (list.Count == 0) return;

            // Списки, уже сжатые на диске, подставляются в готовом виде. Нет такого файла
            // (первый запуск, скачать нельзя) — блок списка берётся как есть.
            var compiled = new Dictionary<string, RuleListCompiler.Parts>(StringComparer.Ordinal);
            // Only providers with a file path can have a compiled form. Results are keyed by the
            // unique prefixed key, which is also the name used in rule lines.
            if (workDir != null)
                foreach (var lp in list.SelectMany(p => p.Providers))
                {
                    var parts = lp.RelPath != null ? RuleListCompiler.Lookup(workDir, lp.RelPath) : null;
                    if (parts != null) compiled[lp.Key] = parts;
                }

            // rule-providers is written only if some subscription has providers, whereas sub-rules
            // is written for every policy.
            if (list.Any(p => p.ProviderLines.Count > 0))
            {
                sb.AppendLine("rule-providers:");
                foreach (var p in list)
                    foreach (var lp in p.Providers)
                    {
                        // A compiled list replaces the whole provider block with
                        // RuleListCompiler's lines; otherwise the block from the subscription is
                        // written unchanged.
                        IEnumerable<string> lines = compiled.TryGetValue(lp.Key, out var parts)
                            ? RuleListCompiler.ProviderLines(lp.Key, parts) : lp.Lines;
                        foreach (var line in lines)
                            sb.AppendLine(line);
                    }
                sb.AppendLine();
            }

            sb.AppendLine("sub-rules:");
            foreach (var p in list)
            {
                // Each sub-rule set is named after its subscription, matching the SUB-RULE target
                // used in the top-level rules.
                sb.AppendLine("  " + p.Name + ":");
                foreach (var line in p.RuleLines)
                {
                    // With nothing compiled, the rule lines are written as Parse stored them,
                    // already quoted. Otherwise each line is unquoted, expanded by ExpandRule
                    // (possibly into several lines) and quoted again.
                    if (compiled.Count == 0)
                    {
                        sb.AppendLine("    - " + line);
                        continue;
                    }
                    foreach (var expanded in RuleListCompiler.ExpandRule(Unquote(line), compiled))
                        sb.AppendLine("    - " + Quote(expanded));
                }
            }
            sb.AppendLine();
        }

        // ----- читает текущие сведения о подписке -----

        // Кэшируется по времени записи и размеру файла.
        public static SubPolicy? For(AppConfig cfg, string proxyName)
        {
            // An empty name has no cache file and yields null.
            if (string.IsNullOrEmpty(proxyName)) return null;
            string path = CachePath(cfg, proxyName);

            string stamp;
            FileInfo fi;
            try
            {
                fi = new FileInfo(path);
                // When the file is gone, the last policy cached for that path is returned if there
                // is one; a path never seen gives null.
                if (!fi.Exists)
                {
                    lock (_cache) return _cache.TryGetValue(path, out var gone) ? gone.Policy : null;
                }
                // Write ticks and length joined by a colon; rewriting the file changes at least
                // the ticks, and a cached entry is reused only while both match.
                stamp = fi.LastWriteTimeUtc.Ticks + ":" + fi.Length;
            }
            catch { return null; }

            // Same stamp: the cached policy is returned without reading the file, including a
            // cached null.
            lock (_cache) if (_cache.TryGetValue(path, out var hit) && hit.Stamp == stamp) return hit.Policy;

            SubPolicy? parsed = null;
            try
            {
                string text = File.ReadAllText(path);
                // Foreign-format text leaves parsed null, and that null is cached for this stamp.
                if (ForeignFormat(text) == null) parsed = Parse(proxyName, text);
            }
            catch (Exception e) { Log.Error("subscription-read " + proxyName, e); }

            // Dropped items are logged once per new stamp, because calls with an unchanged stamp
            // return before this point.
            if (parsed != null && parsed.Dropped.Count > 0)
                Log.Info("Подписка «" + proxyName + "»: пропущено то, что движок у себя повторить не может — "
                         + string.Join("; ", parsed.Dropped));

            lock (_cache) _cache[path] = new Cached { Stamp = stamp, Policy = parsed };
            return parsed;
        }

        /// <summary>
        /// Records each provider's signature as the config is built, using an empty string for
        /// names without a policy. The previous map is replaced, not merged.
        /// </summary>
        public static void NoteBuilt(AppConfig cfg, IEnumerable<string> providerNames)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string n in providerNames) map[n] = For(cfg, n)?.Signature ?? "";
            lock (_cache) _built = map;
        }

        /// <summary>
        /// Returns a recorded name whose current signature differs from the one recorded. A
        /// subscription that gained rules goes from an empty string to a hash and is reported; null
        /// means nothing changed. Names not recorded by NoteBuilt are never checked.
        /// </summary>
        public static string? ChangedSinceBuilt(AppConfig cfg)
        {
            Dictionary<string, string> map;
            lock (_cache) map = _built;
            foreach (var kv in map)
                if ((For(cfg, kv.Key)?.Signature ?? "") != kv.Value) return kv.Key;
            return null;
        }

        // Имя чужого формата подписки (Surge, Loon, Quantumult X) или null.
        private static string? ForeignFormat(string text)
        {
            // The first check requires a whole line that is one of these bracketed section
            // headers, which Clash YAML does not have. Loon-specific sections are tested before
            // Quantumult X ones, and anything else falls into the combined label.
            if (string.IsNullOrEmpty(text)) return null;
            if (!Regex.Match(text, @"^\s*\[(General|Proxy|Proxy Group|Rule|Remote Rule|Remote Proxy|server_local|filter_remote|Script)\]\s*$",
                             RegexOptions.Multiline | RegexOptions.IgnoreCase).Success)
                return null;
            if (Regex.IsMatch(text, @"^\s*\[(Remote Rule|Remote Proxy|Plugin)\]", RegexOptions.Multiline | RegexOptions.IgnoreCase)) return "Loon";
            if (Regex.IsMatch(text, @"^\s*\[(server_local|filter_remote)\]", RegexOptions.Multiline | RegexOptions.IgnoreCase)) return "Quantumult X";
            return "Surge/Loon";
        }

        // ----- разбор подписки -----
        // name   — имя прокси подписки
        // Собирает описание правила только из верхнего уровня: чужие отступы внутри не считаются.
        internal static SubPolicy? Parse(string name, string text)
        {
            // Section keys are matched ignoring case; of all the sections, only rules,
            // proxy-groups, proxies and rule-providers are used.
            var sections = TopLevelSections(text);
            // Нет правил — и подписку трогать нечем.
            if (!sections.TryGetValue("rules", out var rulesBody)) return null;
            // Each rule has its trailing comment stripped and its quotes removed; items left empty
            // are discarded.
            var rules = ListItems(rulesBody).Select(i => Unquote(StripComment(i))).Where(i => i.Length > 0).ToList();
            // A rules section that is present but empty is treated like a missing one.
            if (rules.Count == 0) return null;

            var policy = new SubPolicy { Name = name };
            var groups = new Dictionary<string, GroupInfo>(StringComparer.Ordinal);
            // A later group with the same name replaces an earlier one; groups without a name are
            // ignored.
            if (sections.TryGetValue("proxy-groups", out var gb))
                foreach (var g in ReadGroups(gb)) if (!string.IsNullOrEmpty(g.Name)) groups[g.Name] = g;
            // NodeCount is the number of top-level items under proxies.
            if (sections.TryGetValue("proxies", out var pb)) policy.NodeCount = ItemBlocks(pb).Count;
            var sources = new Dictionary<string, SubRow>(StringComparer.Ordinal);
            var renamed = new Dictionary<string, string>(StringComparer.Ordinal); // clash-имя -> имя в yaml подписки
            // Providers are read before the rules so RULE-SET references can be resolved through
            // renamed and sources.
            if (sections.TryGetValue("rule-providers", out var hb))
                foreach (var p in ReadProviders(hb))
                {
                    string type = (p.Get("type") ?? "").ToLowerInvariant();
                    if (type == "file")
                    {
                        // A file-type list is not added to renamed either, so every RULE-SET rule
                        // that refers to it is dropped later.
                        policy.Dropped.Add("список «" + p.Key + "» (лежит на чужом компьютере)");
                        continue;
                    }
                    // Имя списка с префиксом подписки — чтобы списки разных подписок не совпали по имени.
                    string uniq = UniqueKey(name + "__" + SafeKey(p.Key), renamed.Values);
                    // For a subscription "My Sub" with provider "ads", the key becomes My
                    // Sub__ads. A second provider "ads!" cleans to the same text and becomes My
                    // Sub__ads_2.
                    renamed[p.Key] = uniq;
                    string? relPath = null;
                    // A list without a format is taken as YAML.
                    string fmt = (p.Get("format") ?? "yaml").ToLowerInvariant();
                    string? src = p.Get("url");
                    if (type == "http")
                    {
                        // Расширение — как у файла: движок определяет формат по нему.
                        string ext = fmt == "text" ? ".txt" : fmt == "mrs" ? ".mrs" : ".yaml";
                        // For a text-format list the path is ./providers/rules/<uniq>.txt.
                        relPath = "./providers/rules/" + uniq + ext;
                        // An http list without a URL still gets a path but no download. The
                        // interval defaults to 86400 s when missing or not positive, and the
                        // behavior defaults to classical.
                        if (!string.IsNullOrEmpty(src))
                            policy.Lists.Add(new RuleListFile
                            {
                                Key = p.Key,
                                Url = src!,
                                RelPath = relPath!,
                                IntervalSeconds = int.TryParse(p.Get("interval"), out var iv) && iv > 0 ? iv : 86400,
                                Behavior = (p.Get("behavior") ?? "classical").ToLowerInvariant(),
                                Format = fmt,
                            });
                    }
                    // The block loses the subscription's own path and proxy keys and is renamed to
                    // uniq. A list that is not http keeps no path.
                    var block = p.Emit(uniq, relPath).ToList();
                    policy.ProviderLines.AddRange(block);
                    policy.Providers.Add(new ListProvider { Key = uniq, Lines = block, RelPath = relPath });
                    // Inline lists carry their payload items for display; http lists have none,
                    // and ReadEntries reads them from the downloaded file.
                    sources[p.Key] = new SubRow { Title = ListTitle(p.Key, src), RelPath = relPath, Format = fmt,
                                                  Items = relPath == null ? p.InlinePayload() : null };
                }

            bool hadFinal = false;
            foreach (string raw in rules)
            {
                // SplitTop leaves commas inside brackets alone, so
                // AND,((DOMAIN,a),(NETWORK,UDP)),Proxy splits into three parts.
                var parts = SplitTop(raw, ',');
                if (parts.Count == 0) continue;
                string kind = parts[0].Trim().ToUpperInvariant();

                if (kind == "MATCH" || kind == "FINAL")
                {
                    // A MATCH without a target is skipped, and the search for a final rule goes
                    // on.
                    if (parts.Count < 2) continue;
                    policy.Final = MapTarget(parts[1].Trim(), groups, name);
                    policy.RuleLines.Add(Quote("MATCH," + policy.Final));
                    hadFinal = true;
                    break;  // всё, что после общего конца, движок никогда не увидит
                }

                // Rules other than MATCH need at least a type, a payload and a target.
                if (parts.Count < 3) { policy.Dropped.Add(raw); continue; }

                // SUB-RULE и SCRIPT внутрь sub-rules не переносятся
                if (kind == "SUB-RULE" || kind == "SCRIPT")
                { policy.Dropped.Add(raw); continue; }

                string payload = parts[1].Trim();
                string mapped = MapTarget(parts[2].Trim(), groups, name);

                if (kind == "RULE-SET")
                {
                    // A reference to an unknown or file-type list drops the whole rule.
                    if (!renamed.TryGetValue(payload, out var uniq)) { policy.Dropped.Add(raw); continue; }
                    var source = sources[payload];
                    AddRow(policy, new SubRow { Title = source.Title, RelPath = source.RelPath, Format = source.Format, Items = source.Items, Action = ActionFor(mapped, name) });
                    // The rule now names the prefixed key, the same name used in rule-providers.
                    payload = uniq;
                }
                else if (kind == "AND" || kind == "OR" || kind == "NOT")
                {
                    // ссылка на список живёт внутри скобок
                    bool missing = false;
                    // Rewrites each list reference inside a logical rule; for example
                    // (RULE-SET,ads becomes (RULE-SET,My Sub__ads.
                    payload = Regex.Replace(payload, @"\(\s*RULE-SET\s*,\s*([^,)]+)", m =>
                    {
                        if (renamed.TryGetValue(m.Groups[1].Value.Trim(), out var u0)) return "(RULE-SET," + u0;
                        missing = true;
                        return m.Value;
                    });
                    // A single unresolved reference drops the whole logical rule.
                    if (missing) { policy.Dropped.Add(raw); continue; }
                }
                if (kind != "RULE-SET")
                    AddRow(policy, new SubRow { Title = null, Action = ActionFor(mapped, name), Items = new List<string> { parts[0].Trim() + "," + parts[1].Trim() } });
                string line = parts[0].Trim() + "," + payload + "," + mapped;
                // Extra parameters after the target, such as no-resolve, are carried over in
                // order.
                foreach (var extra in parts.Skip(3)) line += "," + extra.Trim();
                policy.RuleLines.Add(Quote(line));
            }
            // A subscription without MATCH or FINAL still ends its sub-rules, at DIRECT.
            if (!hadFinal) policy.RuleLines.Add(Quote("MATCH,DIRECT"));
            policy.FinalAction = ActionFor(policy.Final, name);
            // SHA-1 over both blocks, so any change to a provider or a rule, including renamed
            // keys, changes the signature that Validate and ChangedSinceBuilt compare.
            policy.Signature = Sha(string.Join("\n", policy.ProviderLines) + "\n--\n" + string.Join("\n", policy.RuleLines));
            return policy;
        }

        // direct/vpn/block/pass из имени, в которое мапнули цель
        internal static SubAction ActionFor(string mapped, string policyName)
            => mapped == policyName ? SubAction.Vpn
             : mapped.StartsWith("REJECT", StringComparison.Ordinal) ? SubAction.Block
             : mapped == "PASS" ? SubAction.Pass : SubAction.Direct;

        // Подряд идущие одного действия и без своего списка — одна строка, иначе таблице рисовать нечего.
        internal static void AddRow(SubPolicy p, SubRow row)
        {
            // Two rows merge only when both are inline, both have items and their titles and
            // actions match. DOMAIN,a and DOMAIN,b both going to VPN become one row, while a
            // RULE-SET row between them breaks the run.
            var last = p.Rows.LastOrDefault();
            if (row.RelPath == null && row.Items != null && last is { RelPath: null, Items: not null }
                && last.Title == row.Title && last.Action == row.Action)
                last.Items!.AddRange(row.Items);
            else
                p.Rows.Add(row);
        }

        /// <summary>
        /// Reduces a rule target to a builtin name or to the subscription name, which means VPN. A
        /// select group follows its first member, for example select [DIRECT, Proxy] gives DIRECT.
        /// An url-test group gives VPN, and so does any chain deeper than eight groups, including a
        /// cycle.
        /// </summary>
        private static string MapTarget(string target, Dictionary<string, GroupInfo> groups, string policyName, int depth = 0)
        {
            // COMPATIBLE is treated as DIRECT; the other builtins are returned upper-cased.
            if (Builtin.Contains(target))
                return target.ToUpperInvariant() == "COMPATIBLE" ? "DIRECT" : target.ToUpperInvariant();
            if (depth > 8 || !groups.TryGetValue(target, out var g)) return policyName; // не группа — значит сервер подписки, то есть VPN
            string type = (g.Type ?? "select").ToLowerInvariant();
            // Группа без перечисленных участников или из провайдеров — VPN.
            if (g.Members.Count == 0 || g.UsesProviders) return policyName;
            // select или группа из одних встроенных — по первому участнику; иначе (url-test/fallback) — VPN
            if (type == "select" || g.Members.All(m => Builtin.Contains(m)))
                return MapTarget(g.Members[0], groups, policyName, depth + 1);
            // url-test, fallback and other automatic groups with server members resolve to VPN.
            return policyName;
        }

        // ----- разбор структуры YAML-текста (построчно, без библиотеки) -----

        private static int Indent(string line) { int i = 0; while (i < line.Length && (line[i] == ' ' || line[i] == '\t')) i++; return i; }
        /// <summary>
        /// Comment-only lines count as blank, so they join no section.
        /// </summary>
        private static bool IsBlank(string line) { var t = line.Trim(); return t.Length == 0 || t.StartsWith("#"); }

        // Секции верхнего уровня -> строки, принадлежащие им.
        private static Dictionary<string, List<string>> TopLevelSections(string text)
        {
            // A line with no indent and no leading dash opens a section if it looks like key:
            // value, and indented lines join the current one. A top-level line that does not match
            // closes the section, so the lines after it are ignored. Scalar values on the key line
            // are discarded, but a flow list like rules: [..] is kept as the section's first line.
            // A repeated key replaces the earlier section.
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string>? current = null;
            // Strips a byte-order mark and normalises CRLF before splitting into lines.
            foreach (var raw in (text ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (IsBlank(line)) continue;
                if (Indent(line) == 0 && !line.StartsWith("-"))
                {
                    // The key may be wrapped in double quotes but cannot contain a quote, a colon
                    // or a #.
                    var m = Regex.Match(line, @"^(""?)([^"":#]+)\1\s*:\s*(.*)$");
                    if (!m.Success) { current = null; continue; }
                    current = new List<string>();
                    map[m.Groups[2].Value.Trim()] = current;
                    var rest = m.Groups[3].Value.Trim();
                    if (rest.StartsWith("[")) current.Add(rest);
                }
                else current?.Add(line);
            }
            return map;
        }

        // элементы списка из блочной или flow-записи
        private static List<string> ListItems(List<string> body)
        {
            var items = new List<string>();
            if (body == null || body.Count == 0) return items;
            if (body[0].Trim().StartsWith("["))
            {
                // flow: `rules: [RULE-SET,proxy,Proxy,RULE-SET,direct,DIRECT,MATCH,Direct]` — запятые внутри скобок не разрезаются
                var joined = body[0].Trim(); joined = joined.Substring(1, Math.Max(0, joined.LastIndexOf(']') - 1));
                items.AddRange(SplitTop(joined, ',').Select(s => s.Trim()).Where(s => s.Length > 0));
                return items;
            }
            int ti = -1;
            foreach (var line in body)
            {
                string t = line.TrimStart();
                if (!t.StartsWith("-")) continue;
                // The indent of the first dash defines the item level; deeper dashes, such as
                // nested lists, are not counted as items.
                if (ti < 0) ti = Indent(line);
                if (Indent(line) == ti) items.Add(t.Substring(1).Trim());
            }
            return items;
        }

        /// <summary>
        /// Name, Type and Members come from the group's keys; UsesProviders marks groups filled
        /// from providers or include-all.
        /// </summary>
        private sealed class GroupInfo { public string Name; public string Type; public List<string> Members = new List<string>(); public bool UsesProviders; }

        /// <summary>
        /// Reads each group item in either flow form or block form. Members are the names listed
        /// under proxies.
        /// </summary>
        private static IEnumerable<GroupInfo> ReadGroups(List<string> body)
        {
            foreach (var block in ItemBlocks(body))
            {
                var g = new GroupInfo();
                // The text of the first line after its dash, for example "name: Proxy".
                string first = block[0].TrimStart().Substring(1).Trim(); // после "- "
                if (first.StartsWith("{"))       // flow-запись `- {name: Direct, type: select, proxies: [DIRECT]}`
                {
                    var kv = FlowMap(first);
                    string v;
                    if (kv.TryGetValue("name", out v)) g.Name = Unquote(v);
                    if (kv.TryGetValue("type", out v)) g.Type = Unquote(v);
                    if (kv.TryGetValue("proxies", out v)) g.Members.AddRange(FlowList(v));
                    // Any of these keys means the member list is incomplete, and MapTarget then
                    // treats the group as VPN.
                    g.UsesProviders = kv.ContainsKey("use") || kv.ContainsKey("include-all") || kv.ContainsKey("include-all-proxies") || kv.ContainsKey("include-all-providers");
                    yield return g;
                    continue;
                }
                // Rewrites the first line as if the dash were two spaces: "  - name: X" becomes "
                // name: X", which lines up with the next keys such as "    type: select".
                var fields = new List<string> { new string(' ', Indent(block[0]) + 2) + first };
                fields.AddRange(block.Skip(1));
                int fi = Indent(fields[0]);
                for (int i = 0; i < fields.Count; i++)
                {
                    // Only keys at the field indent are read; nested lines are handled under
                    // proxies.
                    if (Indent(fields[i]) != fi) continue;
                    var m = Regex.Match(fields[i].Trim(), @"^([A-Za-z0-9_-]+)\s*:\s*(.*)$");
                    if (!m.Success) continue;
                    string key = m.Groups[1].Value.ToLowerInvariant();
                    string val = StripComment(m.Groups[2].Value).Trim();
                    if (key == "name") g.Name = Unquote(val);
                    else if (key == "type") g.Type = Unquote(val);
                    else if (key == "use" || key.StartsWith("include-all")) g.UsesProviders = true;
                    else if (key == "proxies")
                    {
                        // Members come either from a flow list on the same line or from the deeper
                        // dash lines that follow.
                        if (val.StartsWith("[")) g.Members.AddRange(FlowList(val));
                        else for (int j = i + 1; j < fields.Count && Indent(fields[j]) > fi; j++)
                        {
                            string it = fields[j].Trim();
                            if (it.StartsWith("-")) g.Members.Add(Unquote(StripComment(it.Substring(1)).Trim()));
                        }
                    }
                }
                yield return g;
            }
        }

        // Элементы списка вместе с их вложенными строками.
        private static List<List<string>> ItemBlocks(List<string> body)
        {
            // Splits a section into items. Each dash at the first dash's indent starts a block,
            // and deeper lines attach to the current block.
            var blocks = new List<List<string>>();
            if (body == null) return blocks;
            int ti = -1; List<string> cur = null;
            foreach (var line in body)
            {
                if (ti < 0 && line.TrimStart().StartsWith("-")) ti = Indent(line);
                if (ti >= 0 && Indent(line) == ti && line.TrimStart().StartsWith("-")) { cur = new List<string> { line }; blocks.Add(cur); }
                else if (cur != null && Indent(line) > ti) cur.Add(line);
            }
            return blocks;
        }

        /// <summary>
        /// Key is the provider name. Fields holds its top-level keys with raw, still-quoted values;
        /// Body keeps the raw lines of the block form, and Flow keeps the one-line form.
        /// </summary>
        private sealed class ProviderDef
        {
            public string Key;
            public Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<string> Body = new List<string>();   // сырые строки блочной записи
            public string Flow;                              // flow-запись

            /// <summary>
            /// Values are unquoted on read; a missing key returns null.
            /// </summary>
            public string Get(string k) => Fields.TryGetValue(k, out string v) ? Unquote(v) : null;

            // Записи встроенного `payload`.
            public List<string> InlinePayload()
            {
                var list = new List<string>();
                // The payload is either a flow list on the key line or dash items nested under
                // payload:.
                if (Fields.TryGetValue("payload", out string v) && v.Trim().StartsWith("["))
                    return FlowList(v);
                bool inPayload = false;
                foreach (var line in Body)
                {
                    string t = line.Trim();
                    // Every line at the body's base indent switches payload mode on or off, so
                    // only dashes nested under payload: are collected.
                    if (Indent(line) == Indent(Body[0])) inPayload = t.StartsWith("payload:");
                    else if (inPayload && t.StartsWith("-")) list.Add(Unquote(StripComment(t.Substring(1))));
                }
                return list;
            }

            // Строки этого провайдера для конфига движка, без его `path` и `proxy`; если `relPath`
            // задан, путь ставится он.
            public IEnumerable<string> Emit(string key, string relPath)
            {
                // The flow form is rebuilt on one line without its path and proxy entries, with
                // the new path appended when given.
                if (Flow != null)
                {
                    string body = Flow.Trim(); body = body.Substring(1, Math.Max(0, body.LastIndexOf('}') - 1));
                    var fields = SplitTop(body, ',').Select(e => e.Trim())
                        .Where(e => e.Length > 0 && !Regex.IsMatch(e, @"^(path|proxy)\s*:", RegexOptions.IgnoreCase)).ToList();
                    if (relPath != null) fields.Add("path: " + relPath);
                    yield return "  " + key + ": {" + string.Join(", ", fields) + "}";
                    yield break;
                }
                yield return "  " + key + ":";
                if (Body.Count == 0) yield break;
                // In the block form, base-indent lines are re-indented to four spaces and nested
                // lines keep their relative indent. A path or proxy key is skipped together with
                // its nested lines until the indent returns to base. For example, "path: ./x.yaml"
                // is replaced by the rules path.
                int baseIndent = Indent(Body[0]);
                bool skipping = false;
                foreach (var line in Body)
                {
                    int ind = Indent(line);
                    if (ind <= baseIndent) skipping = false;
                    if (ind == baseIndent && Regex.IsMatch(line.Trim(), @"^(path|proxy)\s*:", RegexOptions.IgnoreCase))
                    { skipping = true; continue; }   // path и proxy не переносятся
                    if (!skipping) yield return "    " + line.Substring(Math.Min(baseIndent, line.Length));
                }
                if (relPath != null) yield return "    path: " + relPath;
            }
        }

        /// <summary>
        /// The indent of the first line marks provider names. Each name line closes the previous
        /// provider and starts a new one, and the last provider is yielded after the loop.
        /// </summary>
        private static IEnumerable<ProviderDef> ReadProviders(List<string> body)
        {
            if (body == null || body.Count == 0) yield break;
            int keyIndent = Indent(body[0]);
            ProviderDef? cur = null;
            foreach (var line in body)
            {
                if (Indent(line) == keyIndent)
                {
                    if (cur != null) yield return cur;
                    cur = null;
                    // A name line that does not parse as a key ends the current provider, and the
                    // lines under it are ignored.
                    var m = Regex.Match(line.Trim(), @"^(""?)([^"":]+)\1\s*:\s*(.*)$");
                    if (!m.Success) continue;
                    cur = new ProviderDef { Key = m.Groups[2].Value.Trim() };
                    string rest = m.Groups[3].Value.Trim();
                    if (rest.StartsWith("{"))
                    {
                        cur.Flow = rest;
                        foreach (var kv in FlowMap(rest)) cur.Fields[kv.Key] = kv.Value;
                    }
                }
                else if (cur != null && cur.Flow == null)
                {
                    cur.Body.Add(line);
                    var m = Regex.Match(line.Trim(), @"^([A-Za-z0-9_-]+)\s*:\s*(.*)$");
                    // Only keys at the first body line's indent become fields; nested keys stay in
                    // Body only.
                    if (m.Success && Indent(line) == Indent(cur.Body[0]))
                        cur.Fields[m.Groups[1].Value] = StripComment(m.Groups[2].Value).Trim();
                }
            }
            if (cur != null) yield return cur;
        }

        /// <summary>
        /// Splits at the first colon of each top-level part, so colons later in a value stay.
        /// "{type: http, behavior: domain}" gives type → http and behavior → domain.
        /// </summary>
        private static Dictionary<string, string> FlowMap(string flow)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string body = flow.Trim();
            if (body.StartsWith("{")) body = body.Substring(1, Math.Max(0, body.LastIndexOf('}') - 1));
            foreach (var part in SplitTop(body, ','))
            {
                int c = part.IndexOf(':');
                if (c > 0) map[Unquote(part.Substring(0, c).Trim())] = part.Substring(c + 1).Trim();
            }
            return map;
        }

        /// <summary>
        /// "[DIRECT, 'Proxy A']" gives DIRECT and Proxy A; empty entries are dropped.
        /// </summary>
        private static List<string> FlowList(string v)
        {
            v = v.Trim();
            if (v.StartsWith("[")) v = v.Substring(1, Math.Max(0, v.LastIndexOf(']') - 1));
            return SplitTop(v, ',').Select(s => Unquote(s.Trim())).Where(s => s.Length > 0).ToList();
        }

        // Делит по разделителю верхнего уровня; внутри скобок и кавычек не делит.
        private static List<string> SplitTop(string s, char sep)
        {
            // Tracks bracket depth and open quotes. The result has at least one element; an empty
            // input gives one empty string.
            var result = new List<string>();
            int depth = 0; char quote = '\0';
            var cur = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (quote != '\0') { if (c == quote) quote = '\0'; cur.Append(c); continue; }
                if (c == '"' || c == '\'') { quote = c; cur.Append(c); continue; }
                if (c == '[' || c == '(' || c == '{') depth++;
                else if (c == ']' || c == ')' || c == '}') depth--;
                if (c == sep && depth == 0) { result.Add(cur.ToString()); cur.Clear(); continue; }
                cur.Append(c);
            }
            result.Add(cur.ToString());
            return result;
        }

        // Trailing YAML comment — only when # is preceded by line start or a space (а DOMAIN-KEYWORD,#fragment оставляем целым).
        private static string StripComment(string s)
        {
            // A # inside quotes is kept. "DOMAIN,a.com # ads" becomes "DOMAIN,a.com".
            if (string.IsNullOrEmpty(s)) return "";
            char quote = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '"' || c == '\'') { quote = c; continue; }
                if (c == '#' && (i == 0 || s[i - 1] == ' ' || s[i - 1] == '\t')) return s.Substring(0, i).TrimEnd();
            }
            return s;
        }

        /// <summary>
        /// In single quotes, doubled '' becomes one quote; in double quotes only \" and \\ are
        /// unescaped.
        /// </summary>
        private static string Unquote(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length >= 2 && ((s[0] == '"' && s[s.Length - 1] == '"') || (s[0] == '\'' && s[s.Length - 1] == '\'')))
            {
                char q = s[0];
                s = s.Substring(1, s.Length - 2);
                s = q == '\'' ? s.Replace("''", "'") : s.Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            return s;
        }

        /// <summary>
        /// "DOMAIN,a.com,Sub" is written bare; "-x" becomes '-x'. Inner single quotes are doubled,
        /// which Unquote reverses.
        /// </summary>
        private static string Quote(string rule)
        {
            // В кавычки — пустое, начатое с YAML-пунктуации или содержащее `: ` / ` #`.
            return rule.Length > 0 && rule.IndexOf(": ", StringComparison.Ordinal) < 0 &&
                   rule.IndexOf(" #", StringComparison.Ordinal) < 0 && "!&*?|>'\"%@`{[-#".IndexOf(rule[0]) < 0 ? rule
                : "'" + rule.Replace("'", "''") + "'";
        }

        // Название списка для показа: имя файла из ссылки без суффикса вида _Domain/_IP, иначе ключ.
        private static string ListTitle(string key, string? url)
        {
            // A link ending in Ads_Domain.yaml gives the title Ads. A link that cannot be parsed,
            // or a bare suffix that leaves nothing, falls back to the key.
            try
            {
                if (!string.IsNullOrEmpty(url))
                {
                    string fromLink = Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath);
                    fromLink = System.Text.RegularExpressions.Regex.Replace(fromLink, @"_(Domain|No_Resolve|Resolve|IP|Classical)$", "",
                                                                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (fromLink.Length > 0) return fromLink;
                }
            }
            catch { }
            return key;
        }

        // Записи списка для просмотра: встроенные — из подписки, скачанные — из файла.
        public static List<string> ReadEntries(AppConfig cfg, SubRow row)
        {
            // Inline rows return their stored items. Null is returned for a null row, a binary mrs
            // list or a list not yet downloaded.
            if (row == null) return null;
            if (row.RelPath == null) return row.Items ?? new List<string>();
            if (row.Format == "mrs") return null;   // бинарный, такие списки ведёт сам движок
            string path = Path.Combine(AppConfigStore.ResolveMihomoWorkDir(cfg), row.RelPath.Substring(2).Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path)) return null;
            var list = new List<string>();
            // In YAML files, the lines before payload: are skipped and then dash items are read;
            // text files take every non-comment line as an entry.
            bool payloadStyle = row.Format != "text";     // остальное clash понимает как YAML со списком под `payload`
            bool seenPayload = !payloadStyle;
            foreach (var raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (payloadStyle)
                {
                    if (!seenPayload) { seenPayload = line.StartsWith("payload:"); continue; }
                    if (!line.StartsWith("-")) continue;
                    line = Unquote(StripComment(line.Substring(1)));
                }
                if (line.Length > 0) list.Add(line);
            }
            return list;
        }

        // ----- служебное -----

        private static string SafeKey(string key)
        {
            // Keeps ASCII letters, digits, _ and -, and turns anything else into _, then trims
            // underscores from the ends. "ads.list" becomes ads_list, and a name with no usable
            // characters becomes list.
            var sb = new StringBuilder();
            foreach (char c in key ?? "")
                sb.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-') ? c : '_');
            string s = sb.ToString().Trim('_');
            return s.Length == 0 ? "list" : s;
        }

        private static string UniqueKey(string key, IEnumerable<string> taken)
        {
            // Compares ignoring case; the first free numbered key wins, so ads then ads gives ads
            // and ads_2.
            var seen = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
            if (!seen.Contains(key)) return key;
            for (int n = 2; ; n++) if (!seen.Contains(key + "_" + n)) return key + "_" + n;
        }

        /// <summary>
        /// Returns 40 upper-case hex characters with the separators removed.
        /// </summary>
        private static string Sha(string s)
        {
            using (var h = System.Security.Cryptography.SHA1.Create())
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }

        // Doesn't itself touch anything the caller is drawing — _sink is marshalled onto the UI
        // thread by whoever created the Progress.
        private sealed class ProgressReporter
        {
            /// <summary>
            /// _all times the whole operation for throttling and the ETA; _file restarts at each
            /// Begin to measure download speed.
            /// </summary>
            private readonly System.Diagnostics.Stopwatch _all = System.Diagnostics.Stopwatch.StartNew();
            private System.Diagnostics.Stopwatch _file = new System.Diagnostics.Stopwatch();
            private readonly IProgress<SubProgress>? _sink;
            private int _step, _steps = 1;
            private string? _title;
            private long _lastTick;
            /// <summary>
            /// True while lists are being counted; the reported Step then means lists finished
            /// rather than the current step.
            /// </summary>
            private bool _batch;
            /// <summary>
            /// Filled by FetchListsAsync with the titles of lists that did not download.
            /// </summary>
            public readonly List<string> Failed = new List<string>();

            public ProgressReporter(IProgress<SubProgress>? sink) { _sink = sink; }

            public void Begin(int step, int steps, string? title)
            {
                // Steps is clamped to at least one, and the per-file clock restarts.
                _step = step; _steps = Math.Max(1, steps); _title = title;
                _file = System.Diagnostics.Stopwatch.StartNew();
                Emit(SubStage.Downloading, 0, -1, force: true);
            }

            public void Bytes(long done, long total) => Emit(SubStage.Downloading, done, total, force: false);
            public void Checking() { _batch = false; Emit(SubStage.Checking, 0, -1, force: true); }
            public void Finish() { _batch = false; Emit(SubStage.Done, 0, -1, force: true); }
            /// <summary>
            /// Locked because concurrent download tasks call this. The subscription file counts as
            /// one extra step, so 2 of 4 lists done gives step 3 of 5.
            /// </summary>
            public void Lists(int finished, int total, string? lastTitle)
            {
                lock (this)
                {
                    _batch = true;
                    _step = finished + 1; _steps = total + 1; _title = lastTitle;
                    Emit(SubStage.Downloading, 0, -1, force: true);
                }
            }

            private void Emit(SubStage stage, long done, long total, bool force)
            {
                if (_sink == null) return;
                long now = _all.ElapsedMilliseconds;
                // Forced reports always pass; byte reports are limited to one per 100 ms.
                if (!force && now - _lastTick < 100) return;
                _lastTick = now;

                // Overall progress: step 0 fills 0–5%, later steps share 5–97%. With 4 lists and 2
                // done: 0.05 + 0.92 × 2 / 4 = 0.51.
                double within = total > 0 ? Math.Min(1, (double)done / total) : 0;
                // the tail (compile, validate) gets a fixed share just short of done.
                double overall = stage == SubStage.Done ? 1 : stage == SubStage.Checking ? 0.98
                    : _step == 0 ? 0.05 * within
                    : 0.05 + 0.92 * (_step - 1 + within) / Math.Max(1, _steps - 1);

                // Speed is reported only after 0.2 s of the current file, to avoid wild early
                // figures.
                double fileSeconds = _file.Elapsed.TotalSeconds;
                // Remaining time scales elapsed time by what is left: 20 s at 25% gives 60 s. It
                // is shown only while downloading and past 5%.
                double eta = overall > 0.05 && stage == SubStage.Downloading ? _all.Elapsed.TotalSeconds * (1 - overall) / overall : -1;
                // In batch mode Step is the number of lists finished, one less than the internal
                // step.
                _sink.Report(new SubProgress
                {
                    Stage = stage, Batch = _batch,
                    Step = _batch ? _step - 1 : _step, Steps = _steps, Title = _title,
                    Bytes = done, Total = total,
                    BytesPerSecond = fileSeconds > 0.2 ? done / fileSeconds : 0,
                    Overall = overall, EtaSeconds = eta,
                });
            }
        }
    }
}
