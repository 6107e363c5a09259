/*
 * Gets the mihomo engine running and its API answering, and prepares the checks and rules a
 * connect run uses. PreflightSlotsAsync loads a probe config that holds every slot that parses and
 * stores each node's health in SlotHealth. BuildVpnRules turns app entries and a proxy assignment
 * into rules, and ProbeAppsAsync checks each app's site through a given proxy.
 * EnsureMihomoRunningAsync probes the API, then starts the scheduled task and retries; as a last
 * step TryRelocateApiPortAsync either clears a leftover engine or moves the API to a free port,
 * which saves the config and replaces _mihomo. Failure messages go out once per tag through
 * _engineFailLogged, which is cleared whenever a start attempt brings the API up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Wpf.Ui.Appearance;

namespace MihomoLauncher.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Ranks slots before a connect. It does nothing unless there are at least two slots,
        /// because one slot has no alternative. Each slot is parsed with a 1-based number.
        /// slotByProxy is keyed by proxy name, so a later slot with the same name replaces the
        /// earlier one there, while both stay in proxies.
        /// </summary>
        private async Task PreflightSlotsAsync(List<VpnSlot> slots, CancellationToken ct)
        {
            if (slots == null || slots.Count < 2)
                return;

            var proxies = new List<ParsedProxy>();
            var slotByProxy = new Dictionary<string, VpnSlot>(StringComparer.Ordinal);
            for (int i = 0; i < slots.Count; i++)
            {
                ParsedProxy parsed = ProxyParsers.Parse(slots[i], i + 1);
                if (parsed != null && parsed.Ok)
                {
                    proxies.Add(parsed);
                    slotByProxy[parsed.ProxyName] = slots[i];
                }
            }
            // This counts parsed proxies, not distinct names, so two slots that share a name still
            // pass this gate.
            if (proxies.Count < 2)
                return;

            try
            {
                ConnectingDetail.Text = Loc.T("Main_DetailCheckingVariants");
                // The probe config replaces the engine's config and is then reloaded. If the
                // engine refuses it, the method returns without touching SlotHealth.
                _mihomo.WriteConfig(MihomoConfigBuilder.BuildProbe(_config, proxies));
                if (!await _mihomo.ReloadAsync(ct, null).ConfigureAwait(true))
                {
                    Log.Info("Предварительная проверка вариантов: движок не принял конфиг — иду по вариантам как обычно.");
                    return;
                }

                // Health comes back keyed by proxy name. Only names present in slotByProxy are
                // mapped back to a slot id.
                Dictionary<string, bool> health = await _mihomo.CheckNodesAsync(slotByProxy.Keys, ct).ConfigureAwait(true);
                // After cancellation no health is written, so a partial result never replaces
                // earlier states.
                if (ct.IsCancellationRequested)
                    return;

                foreach (KeyValuePair<string, bool> entry in health)
                {
                    VpnSlot slot;
                    if (slotByProxy.TryGetValue(entry.Key, out slot))
                        SlotHealth.Set(slot.Id, entry.Value);
                }

                // Both lists read SlotHealth rather than the health dictionary. A slot missing
                // from the check result is therefore reported with whatever state it already held.
                List<string> alive = slotByProxy.Values
                    .Where(s => SlotHealth.Get(s.Id) == SlotState.Alive)
                    .Select(s => s.Name)
                    .ToList();
                List<string> dead = slotByProxy.Values
                    .Where(s => SlotHealth.Get(s.Id) == SlotState.Dead)
                    .Select(s => s.Name)
                    .ToList();

                Log.Info("Предварительная проверка вариантов: отвечают — "
                    + (alive.Count > 0 ? string.Join(", ", alive) : "нет")
                    + "; не отвечают — "
                    + (dead.Count > 0 ? string.Join(", ", dead) : "нет")
                    + ".");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other exception inside the try is only logged, so a failed preflight does
                // not propagate.
                Log.Error("PreflightSlots", ex);
            }
        }

        /// <summary>
        /// Covers only apps in _config.Apps that are in vpnApps or have KillSwitch set, in
        /// _config.Apps order. vpnSet matches by AppEntry equality, while trial membership is
        /// matched by Id.
        /// </summary>
        private List<RuleDef> BuildVpnRules(List<AppEntry> vpnApps, Dictionary<string, string> assignment, List<AppEntry> trialApps = null, string trialProxy = null)
        {
            var rules = new List<RuleDef>();
            // A null trialApps gives an empty set, so the trial branch is never taken.
            var trialIds = new HashSet<string>((trialApps ?? Enumerable.Empty<AppEntry>()).Select(a => a.Id));
            var vpnSet = new HashSet<AppEntry>(vpnApps ?? new List<AppEntry>());

            foreach (AppEntry app in (_config.Apps ?? new List<AppEntry>()).Where(a => a != null && (vpnSet.Contains(a) || a.KillSwitch)))
            {
                // A selected app that does not require the VPN has all its traffic rejected.
                if (!app.RequiresVpn)
                {
                    MihomoConfigBuilder.AddAppRules(rules, app, "REJECT");
                }
                else
                {
                    string target;
                    string assigned;
                    // Target priority is: blocking app → REJECT, then an explicit assignment, then
                    // trialProxy for trial apps, then REJECT under KillSwitch, otherwise DIRECT.
                    // For example, a KillSwitch app with no assignment and not in the trial gets
                    // REJECT.
                    if (app.IsBlocking)
                        target = "REJECT";
                    else if (assignment != null && assignment.TryGetValue(app.Id, out assigned))
                        target = assigned;
                    else if (!string.IsNullOrEmpty(trialProxy) && trialIds.Contains(app.Id))
                        target = trialProxy;
                    else
                        target = app.KillSwitch ? "REJECT" : "DIRECT";
                    MihomoConfigBuilder.AddAppRules(rules, app, target);
                }
            }
            return rules;
        }

        /// <summary>
        /// Lookup order: an explicit CheckUrl, then the first site's URL; an empty string means
        /// there is nothing to check.
        /// </summary>
        private static string ResolveCheckUrl(AppEntry app) => MihomoConfigBuilder.ResolveCheckUrl(app);

        private static bool IsUrl(string s)
        {
            return !string.IsNullOrEmpty(s)
                && (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        private static string ExtractUrl(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            foreach (string part in text.Split(new[] { ' ', '\t', '"' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (IsUrl(part))
                    return part;
            }
            return "";
        }

        /// <summary>
        /// Returns "" for blank input or anything the Uri constructor rejects, such as a string
        /// with no scheme.
        /// </summary>
        private static string HostOf(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return "";
            try
            {
                return new Uri(url).Host;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns reachability keyed by app Id. Apps with SkipCheck or no resolvable check URL
        /// count as reachable without a request. The rest are probed concurrently and collected
        /// with Task.WhenAll.
        /// </summary>
        private async Task<Dictionary<string, bool>> ProbeAppsAsync(List<AppEntry> apps, IWebProxy proxy, CancellationToken ct)
        {
            var result = new Dictionary<string, bool>();
            var toCheck = new List<KeyValuePair<AppEntry, string>>();
            foreach (AppEntry app in apps)
            {
                string url = ResolveCheckUrl(app);
                if (app.SkipCheck)
                    result[app.Id] = true;
                else if (string.IsNullOrEmpty(url))
                    result[app.Id] = true;
                else
                    toCheck.Add(new KeyValuePair<AppEntry, string>(app, url));
            }
            // Returns early when every app was settled without a request.
            if (toCheck.Count == 0)
                return result;

            List<Task<KeyValuePair<string, bool>>> probes = toCheck.Select(async t =>
            {
                bool ok = false;
                try
                {
                    SiteProbeResult probe = null;
                    // Makes up to SiteCheckAttempts tries. A success or any nonzero StatusCode
                    // ends the loop. Only a zero status, meaning no HTTP answer, is retried after
                    // a 2 s pause.
                    for (int attempt = 1; attempt <= SiteCheckAttempts && !ct.IsCancellationRequested; attempt++)
                    {
                        // Continuations run off the UI thread; the lambda touches no controls,
                        // only the log.
                        probe = await SiteChecker.ProbeAsync(t.Value, SiteCheckTimeoutSeconds, ct, proxy).ConfigureAwait(false);
                        ok = probe.Available;
                        if (ok || probe.StatusCode != 0)
                            break;
                        Log.Info("Проверка «" + t.Key.Name + "» (" + t.Value + "), попытка " + attempt + " из " + SiteCheckAttempts + ": " + probe.Reason);
                        try
                        {
                            // Cancellation during the pause ends the loop with ok still false.
                            await Task.Delay(2000, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                    // probe stays null when cancellation came before the first try, so nothing is
                    // logged in that case.
                    if (!ok && probe != null)
                        Log.Info("Правило «" + t.Key.Name + "» не подключилось: " + probe.Reason);
                }
                catch
                {
                    // Any exception from a probe, including cancellation, counts as unreachable
                    // instead of failing the whole batch.
                    ok = false;
                }
                return new KeyValuePair<string, bool>(t.Key.Id, ok);
            }).ToList();

            // Resumes on the captured context before filling result. If two apps share an Id, the
            // later one overwrites the earlier.
            foreach (KeyValuePair<string, bool> probed in await Task.WhenAll(probes).ConfigureAwait(true))
                result[probed.Key] = probed.Value;
            return result;
        }

        /// <summary>
        /// Wraps the start logic and keeps _engineBroken in step with it. The refresh runs only
        /// when the state flips: running == _engineBroken means the flag is stale, e.g.
        /// running=true with _engineBroken=true sets the flag to false. Errors from the refresh are
        /// swallowed.
        /// </summary>
        private async Task<bool> EnsureMihomoRunningAsync(CancellationToken ct = default)
        {
            bool running = await EnsureMihomoRunningCoreAsync(ct).ConfigureAwait(true);
            if (running == _engineBroken)
            {
                _engineBroken = !running;
                try
                {
                    RefreshEngineState();
                }
                catch
                {
                }
            }
            return running;
        }

        /// <summary>
        /// An API that is already up returns true at once. A missing or mismatched scheduled task
        /// returns false without trying a start. Otherwise the config on disk is checked first,
        /// then the task is started, waited on, restarted, and finally the port is examined.
        /// </summary>
        private async Task<bool> EnsureMihomoRunningCoreAsync(CancellationToken ct)
        {
            MihomoController.ApiState state = await _mihomo.ProbeApiAsync(ct).ConfigureAwait(true);
            if (state == MihomoController.ApiState.Up)
                return true;

            if (!MihomoSetup.IsTaskInstalled())
            {
                Log.Info("Движок: задача планировщика не установлена — запускать нечего.");
                return false;
            }

            string mismatch;
            if (!MihomoSetup.TaskMatchesConfig(_config, out mismatch))
            {
                Log.Info("Задача планировщика указывает не туда — нужна повторная настройка. " + mismatch);
                return false;
            }

            EnsureConfigOnDisk();

            // The API answers but rejects the key. The config is rewritten from current settings
            // before the restart; if that write fails, it is logged and the start is still tried.
            if (state == MihomoController.ApiState.Unauthorized)
            {
                LogEngineFailureOnce("unauth", "Движок отвечает, но не принимает ключ (старый config.yaml) — перезапускаю с текущим конфигом.");
                try
                {
                    _mihomo.WriteConfig(MihomoConfigBuilder.BuildArmed(_config));
                }
                catch (Exception ex)
                {
                    Log.Error("engine-rewrite-config", ex);
                }
                // Runs on the thread pool to keep the UI responsive. The token only prevents the
                // start if it has not begun yet.
                await Task.Run(() => MihomoSetup.StartEngineAlone(_config), ct).ConfigureAwait(true);
                if (await _mihomo.WaitApiReachableAsync(EngineStartWaitSeconds, ct).ConfigureAwait(true))
                {
                    _engineFailLogged.Clear();
                    return true;
                }
                // Cancellation returns false without writing a failure log.
                if (ct.IsCancellationRequested)
                    return false;
                if (await TryRelocateApiPortAsync(ct).ConfigureAwait(true))
                    return true;
                LogEngineStartFailure();
                return false;
            }

            await Task.Run(() => MihomoSetup.StartEngineAlone(_config), ct).ConfigureAwait(true);
            if (await _mihomo.WaitApiReachableAsync(EngineStartWaitSeconds, ct).ConfigureAwait(true))
            {
                _engineFailLogged.Clear();
                return true;
            }
            if (ct.IsCancellationRequested)
                return false;

            // The second try waits EngineRetryWaitSeconds, and its log carries the task state.
            LogEngineFailureOnce("norun", "Движок не ответил за " + EngineStartWaitSeconds + " с — перезапускаю задачу. " + MihomoSetup.TaskState());
            await Task.Run(() => MihomoSetup.StartEngineAlone(_config), ct).ConfigureAwait(true);
            if (await _mihomo.WaitApiReachableAsync(EngineRetryWaitSeconds, ct).ConfigureAwait(true))
            {
                Log.Info("Движок поднялся со второй попытки.");
                _engineFailLogged.Clear();
                return true;
            }
            if (ct.IsCancellationRequested)
                return false;
            if (await TryRelocateApiPortAsync(ct).ConfigureAwait(true))
                return true;
            LogEngineStartFailure();
            return false;
        }

        private async Task<bool> TryRelocateApiPortAsync(CancellationToken ct)
        {
            try
            {
                string host;
                int port;
                if (!PortGuard.SplitAddr(_config?.MihomoApiAddr ?? "127.0.0.1:9090", out host, out port))
                    return false;

                int ownerPid = PortGuard.ListenerPid(port);
                string listener = PortGuard.DescribeListener(port);
                if (listener.Length == 0)
                    return false;

                string exePath = (_config?.MihomoExePath ?? "").Trim();
                string ourName = "";
                try
                {
                    ourName = Path.GetFileNameWithoutExtension(exePath);
                }
                catch
                {
                }
                string ownerImage = PortGuard.ImagePath(ownerPid);

                // Compares the listener's full image path with the configured exe when the path is
                // readable; otherwise it compares the process name with the exe's base name.
                // Example: exe C:\m\mihomo.exe, image path unreadable, process name mihomo →
                // ownEngine is true.
                bool ownEngine = exePath.Length > 0
                    && (ownerImage.Length > 0
                        ? string.Equals(ownerImage, exePath, StringComparison.OrdinalIgnoreCase)
                        : ourName.Length > 0 && string.Equals(PortGuard.ProcessNameOf(ownerPid), ourName, StringComparison.OrdinalIgnoreCase));

                // A leftover engine of our own is stopped, checked to be gone, and restarted on
                // the same port before any move is considered.
                if (ownEngine || MihomoSetup.CountEngines(_config) > 0)
                {
                    Log.Info("Порт " + port + " держит наш же движок от прошлого запуска (" + listener + ") — убираю его и занимаю порт обратно.");
                    await Task.Run(() => MihomoSetup.ForceStopEngine(_config, ownerPid), ct).ConfigureAwait(true);
                    // If an engine survives the forced stop, no second one is started. The hint
                    // depends on whether the stop task is registered.
                    if (MihomoSetup.CountEngines(_config) > 0)
                    {
                        LogEngineFailureOnce("orphan", "Старый движок остановить не удалось — второй запускать нельзя (у него свой туннель с тем же адресом, и трафик пойдёт мимо правил). "
                            + (MihomoSetup.IsStopTaskInstalled()
                                ? "Нужен перезапуск Windows или ручная остановка."
                                : "Нажмите «Переустановить движок» — регистрируется задача принудительной остановки."));
                        return false;
                    }

                    await Task.Run(() => MihomoSetup.StartEngineAlone(_config), ct).ConfigureAwait(true);
                    if (await _mihomo.WaitApiReachableAsync(EngineRetryWaitSeconds, ct).ConfigureAwait(true))
                    {
                        Log.Info("Движок отвечает на прежнем порту " + port + " — переезд не понадобился.");
                        _engineFailLogged.Clear();
                        return true;
                    }

                    // After the restart still fails, the listener is read again. If nobody
                    // listens, there are several engines, or the holder has our process name, the
                    // method stops here; only a foreign holder falls through to the port move.
                    ownerPid = PortGuard.ListenerPid(port);
                    listener = PortGuard.DescribeListener(port);
                    if (listener.Length == 0)
                        return false;
                    if (MihomoSetup.CountEngines(_config) > 1)
                    {
                        LogEngineFailureOnce("twin", "Движков снова больше одного — порт не переношу.");
                        return false;
                    }
                    if (ourName.Length > 0 && string.Equals(PortGuard.ProcessNameOf(ownerPid), ourName, StringComparison.OrdinalIgnoreCase))
                    {
                        LogEngineFailureOnce("ownsilent", "Порт " + port + " держит наш только что запущенный движок (" + listener + "), но он не отвечает — порт не переношу, второй движок не запускаю.");
                        return false;
                    }
                }

                // _apiPortMoves is never reset here, so at most MaxApiPortMoves moves happen over
                // the lifetime of this field.
                if (_apiPortMoves >= MaxApiPortMoves)
                {
                    LogEngineFailureOnce("moves", "Порт " + port + " занят (" + listener + "), но переносить API больше некуда.");
                    return false;
                }

                // A non-positive result means no free port was found.
                int next = PortGuard.PickFree(port, 0);
                if (next <= 0)
                    return false;

                // The counter rises before the start attempt, so a move that fails still uses up
                // one of the allowed moves.
                _apiPortMoves++;
                Log.Info("Порт управления " + port + " занят чужим процессом: " + listener + ". Перевожу движок на " + next + ".");
                _config.MihomoApiAddr = host + ":" + next;

                // The mixed port defaults to 7890 when unset. It moves only when the same process
                // also holds it and a free port is found; otherwise it is left as is.
                int mixedPort = _config.MixedPort > 0 ? _config.MixedPort : 7890;
                if (ownerPid > 0 && PortGuard.ListenerPid(mixedPort) == ownerPid)
                {
                    int freeMixed = PortGuard.PickFree(mixedPort, next);
                    if (freeMixed > 0)
                    {
                        Log.Info("Порт прокси " + mixedPort + " занят тем же процессом — перевожу на " + freeMixed + ".");
                        _config.MixedPort = freeMixed;
                    }
                }

                // Order matters: the settings are saved, then a new controller is built for the
                // new address, and only then is the config written with the new ports and the
                // engine started.
                AppConfigStore.Save(_config);
                _mihomo = new MihomoController(_config);
                _mihomo.WriteConfig(MihomoConfigBuilder.BuildArmed(_config));
                await Task.Run(() => MihomoSetup.StartEngineAlone(_config), ct).ConfigureAwait(true);
                if (await _mihomo.WaitApiReachableAsync(EngineRetryWaitSeconds, ct).ConfigureAwait(true))
                {
                    Log.Info("Движок отвечает на порту " + next + " — управление восстановлено.");
                    _engineFailLogged.Clear();
                    return true;
                }
                Log.Info("Движок не ответил и на порту " + next + ".");
                return false;
            }
            catch (Exception ex)
            {
                // _config may already hold the new address at this point, since it is changed and
                // saved before the start.
                Log.Error("api-port-relocate", ex);
                return false;
            }
        }

        private void LogEngineFailureOnce(string tag, string message)
        {
            // HashSet.Add returns false for a tag already present, so each message is written once
            // until _engineFailLogged is cleared.
            if (!_engineFailLogged.Add(tag))
                return;
            Log.Info(message);
        }

        /// <summary>
        /// Writes a fresh armed config when the file is missing or ConfigOnDiskAccepted returns
        /// false. A null verdict counts as acceptable and keeps the file. Errors are only logged.
        /// </summary>
        private void EnsureConfigOnDisk()
        {
            try
            {
                string path = _mihomo?.ConfigPath ?? "";
                bool exists = path.Length > 0 && File.Exists(path);
                string verdict = "";
                if (exists)
                {
                    bool? accepted = _mihomo.ConfigOnDiskAccepted(out verdict);
                    if (accepted != false)
                        return;
                }
                _mihomo.WriteConfig(MihomoConfigBuilder.BuildArmed(_config));
                Log.Info(exists
                    ? "config.yaml движок не принял бы (" + verdict + ") — перед запуском записал свежий: " + path
                    : "config.yaml отсутствовал — записал стартовый конфиг: " + path);
            }
            catch (Exception ex)
            {
                Log.Error("ensure-config-on-disk", ex);
            }
        }

        /// <summary>
        /// Builds one diagnostic line covering the task state, whether the exe exists, whether the
        /// process runs, the config file and its verdict, the API listener, safe mode and any other
        /// VPN. It logs under the nostart tag, so the line appears once until a success clears the
        /// tags.
        /// </summary>
        private void LogEngineStartFailure()
        {
            try
            {
                string exePath = (_config?.MihomoExePath ?? "").Trim();
                string configPath = _mihomo?.ConfigPath ?? "";
                string apiAddr = _config?.MihomoApiAddr ?? "";
                string listener = "";
                string host;
                int port;
                if (PortGuard.SplitAddr(apiAddr, out host, out port))
                    listener = PortGuard.DescribeListener(port);

                string message = "Движок не запустился. " + MihomoSetup.TaskState()
                    + "; exe=" + exePath
                    + " (" + (exePath.Length > 0 && File.Exists(exePath) ? "есть" : "НЕТ")
                    + "); процесс " + (IsMihomoProcessRunning() ? "работает" : "не найден")
                    + "; config.yaml=" + configPath
                    + " (" + (configPath.Length > 0 && File.Exists(configPath) ? "есть, " + (_mihomo?.DescribeConfigVerdict() ?? "?") : "НЕТ")
                    + "); API=" + apiAddr
                    + " (" + (listener.Length > 0 ? "занят: " + listener : "никто не слушает")
                    + "); безопасный режим " + ((_config?.RemoteDesktopSafeMode ?? false) ? "ВКЛ" : "выкл")
                    + "; другой VPN: ";
                string otherVpn = OtherVpn.Running();
                message += !string.IsNullOrEmpty(otherVpn) ? otherVpn : "нет";

                LogEngineFailureOnce("nostart", message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Why the engine didn't start, as a dialog; the dialog goes away by itself once the
        /// engine answers again (the health check cancels _engineFailureDismiss).
        /// </summary>
        private async Task ShowEngineFailureAsync(string title)
        {
            // Cancels the previous dialog's token first, so an older failure dialog closes before
            // a new one opens.
            try { _engineFailureDismiss?.Cancel(); } catch { }
            // A hidden window gets a plain dialog with no dismiss token.
            if (_hidden) { await ShowDialog(title, EngineNoStartBody()).ConfigureAwait(true); return; }
            // The new source is stored in the field, where it can be cancelled later to close this
            // dialog.
            _engineFailureDismiss = new CancellationTokenSource();
            await OverlayDialog.MessageAsync(this, title, EngineNoStartBody(), "OK", _engineFailureDismiss.Token).ConfigureAwait(true);
        }

        /// <summary>
        /// Picks the first matching cause in this order: safe mode, a queued legacy task, another
        /// running VPN, the API port held by a process whose listener text begins with our exe name
        /// and a space, the port held by anything else, and finally the generic text.
        /// </summary>
        private string EngineNoStartBody()
        {
            if (_config?.RemoteDesktopSafeMode ?? false)
                return Loc.T("Main_EngineNoStartSafeMode");
            if (MihomoSetup.LegacyTaskQueued())
                return Loc.T("Main_EngineNoStartQueued");

            string otherVpn = OtherVpn.Running();
            if (otherVpn.Length > 0)
                return Loc.T("Main_EngineNoStartOtherVpn", new object[] { otherVpn });

            string host;
            int port;
            if (PortGuard.SplitAddr(_config?.MihomoApiAddr ?? "", out host, out port))
            {
                string listener = PortGuard.DescribeListener(port);
                string ourName = "";
                try
                {
                    ourName = Path.GetFileNameWithoutExtension((_config?.MihomoExePath ?? "").Trim());
                }
                catch
                {
                }
                if (listener.Length > 0 && ourName.Length > 0 && listener.StartsWith(ourName + " ", StringComparison.OrdinalIgnoreCase))
                    return Loc.T("Main_EngineNoStartOldCopy", new object[] { listener });
                if (listener.Length > 0)
                    return Loc.T("Main_EngineNoStartPortBusy", new object[] { port, listener });
            }
            return Loc.T("Main_EngineNoStartBody");
        }

        /// <summary>
        /// Returns false while hidden, because setup needs a confirm dialog. It returns true
        /// without asking when the exe exists and the installed task matches the config.
        /// </summary>
        private async Task<bool> EnsureEngineInstalledAsync(CancellationToken ct)
        {
            if (_hidden)
                return false;

            string exePath = (_config.MihomoExePath ?? "").Trim();
            bool exeOk = exePath.Length > 0 && File.Exists(exePath);
            if (exeOk && MihomoSetup.IsTaskInstalled())
            {
                string mismatch;
                if (MihomoSetup.TaskMatchesConfig(_config, out mismatch))
                    return true;
                Log.Info("Задача планировщика устарела → повторная настройка. " + mismatch);
            }

            string body = exeOk ? Loc.T("Main_EngineNeededBodySetup") : Loc.T("Main_EngineNeededBodyInstall");
            OverlayDialog.ToggleConfirm answer = await OverlayDialog.ConfirmWithToggleAsync(
                this,
                Loc.T("Main_EngineNeededTitle"),
                body,
                exeOk ? Loc.T("Main_EngineNeededSetupBtn") : Loc.T("Main_EngineNeededInstallBtn"),
                Loc.T("Main_Later"),
                Loc.T("Main_KillTimerLabel"),
                _config.RemoteDesktopSafeMode,
                Loc.T("Main_EngineNeededRdpHint")).ConfigureAwait(true);

            // A changed toggle is saved and applied even when the user then picks Later.
            if (answer.Toggle != _config.RemoteDesktopSafeMode)
            {
                _config.RemoteDesktopSafeMode = answer.Toggle;
                try
                {
                    AppConfigStore.Save(_config);
                }
                catch (Exception ex)
                {
                    Log.Error("safemode-save", ex);
                }
                SyncSafeModeUi();
                ApplyRdpModeRouting(answer.Toggle);
            }
            // Declining stops here, after the toggle has already been stored.
            if (!answer.Ok)
                return false;

            ShowUpdateProgress(Loc.T("Main_InstallingEngineTitle"), exeOk ? Loc.T("Main_SettingUpAutostart") : Loc.T("Main_ResolvingVersion"));
            try
            {
                // Downloads only when the exe is missing. An empty target path falls back to the
                // default, and the controller is rebuilt afterwards so it uses the new exe path.
                if (!exeOk)
                {
                    MihomoSource src = await UpdateService.ResolveMihomoSourceAsync(ct).ConfigureAwait(true);
                    if (src == null)
                        throw new Exception(Loc.T("Main_NoConnectionResolveEngine"));

                    string target = (_config.MihomoExePath ?? "").Trim();
                    if (target.Length == 0)
                        target = AppConfigStore.DefaultMihomoExeTarget;
                    _config.MihomoExePath = target;

                    SetUpdateDetail(Loc.T("Main_DownloadingMihomo", new object[] { src.Label }));
                    await UpdateService.UpdateMihomoAsync(_config, src.Version, src.ZipUrl,
                        p => SetUpdateDetail(Loc.T("Main_DownloadingMihomoPct", new object[] { src.Label, p })),
                        ct).ConfigureAwait(true);
                    _mihomo = new MihomoController(_config);
                    SetTitleCaption();
                }

                SetUpdateDetail(Loc.T("Main_SettingUpAutostart"));
                // The secret is ensured and the settings saved before config.yaml is written and
                // the task is registered, so both use the saved values.
                MihomoSetup.EnsureSecret(_config);
                AppConfigStore.Save(_config);
                try
                {
                    // A failed config write is ignored and the install continues.
                    _mihomo.WriteConfig(MihomoConfigBuilder.BuildArmed(_config));
                }
                catch
                {
                }

                string error;
                // Progress is hidden before any dialog. On failure the error text from the
                // elevated install is shown.
                bool installed = MihomoSetup.InstallElevated(_config, out error);
                HideUpdateProgress();
                if (!installed)
                {
                    await ShowDialog(Loc.T("Main_SetupFailTitle"), Loc.T("Main_SetupFailBody", new object[] { error })).ConfigureAwait(true);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including the no-connection one, is logged, the progress is
                // hidden, and its message is shown.
                Log.Error("install-engine", ex);
                HideUpdateProgress();
                await ShowDialog(Loc.T("Main_InstallEngineFailTitle"), ex.Message).ConfigureAwait(true);
                return false;
            }
        }
    }
}
