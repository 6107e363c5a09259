/*
 * Keeps the proxy engine running and the main window's tray presence in sync.
 * CheckEngineHealthAsync probes the engine API and picks a repair for what it finds: extra engine
 * copies, a missing TUN interface, traffic bypassing the tunnel, or an API that does not answer.
 * Each repair ends in ReapplyLiveConfig, which rebuilds the live config or only arms the kill
 * switch. RetryTick reconnects auto-connect rules one at a time, with backoff kept per rule in
 * _retryFails and _retryNextAt. The tray section builds the NotifyIcon, refreshes its text from
 * _engineReady, _state and _assignment, and moves the window back on screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfApp = System.Windows.Application;
using System.Windows.Media.Imaging;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using IconBrush = System.Windows.Media.Brush;
using FluentIcon = Wpf.Ui.Controls.SymbolRegular;

namespace MihomoLauncher.Views;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Health pass. When the API is Up and several engines are found, it restarts one engine and
    /// returns early, so the TUN checks and the _engineLost reset wait for the next pass. When the
    /// API is down, it tries EnsureMihomoRunningAsync and clears connection state if that fails.
    /// </summary>
    private async Task CheckEngineHealthAsync()
    {
        // ConfigureAwait(true) keeps the code after each await on the UI thread, because
        // StatusFoot and the tray text are updated afterwards.
        var up = await _mihomo.ProbeApiAsync().ConfigureAwait(true);
        if (up == MihomoController.ApiState.Up)
        {
            if (MihomoSetup.CountEngines(_config) > 1)
            {
                Log.Info("Найдено больше одного движка — оставляю один и перезапускаю начисто.");
                // StartEngineAlone blocks, so it runs on the thread pool. The config is reapplied
                // only if the API becomes reachable within EngineStartWaitSeconds.
                await Task.Run(() => MihomoSetup.StartEngineAlone(_config)).ConfigureAwait(true);
                if (await _mihomo.WaitApiReachableAsync(EngineStartWaitSeconds).ConfigureAwait(true))
                {
                    ReapplyLiveConfig(null);
                    Log.Info("Лишние движки убраны, маршруты перезаписаны.");
                    StatusFoot.Text = Loc.T("Main_FootEngineRestored");
                    UpdateTrayText();
                }
                return;
            }
            // The result is a nullable bool: false means TUN is off, true means it is on, and null
            // means it could not be found out; each value takes a separate branch below.
            var tun = await _mihomo.IsTunEnabledAsync();
            if (tun == false)
            {
                // Движок жив, а TUN-интерфейса нет — маршрутам некуда вешаться, и трафик идёт мимо туннеля.
                // Заливаем текущий конфиг заново; если и после этого интерфейса нет — перезапускаем движок начисто.
                Log.Info("Движок работает, но TUN снят — маршрутов нет. Перезаливаю конфиг.");
                ReapplyLiveConfig(null);
                // Gives the engine time to bring the interface up before TUN is checked a second
                // time.
                await Task.Delay(1500).ConfigureAwait(true);
                tun = await _mihomo.IsTunEnabledAsync();
                if (tun == false)
                {
                    Log.Info("TUN не поднялся после перезаливки — перезапускаю движок начисто.");
                    // The second failure escalates to a full restart, using the same steps as the
                    // duplicate-engine branch.
                    await Task.Run(() => MihomoSetup.StartEngineAlone(_config)).ConfigureAwait(true);
                    if (await _mihomo.WaitApiReachableAsync(EngineStartWaitSeconds).ConfigureAwait(true))
                    {
                        ReapplyLiveConfig(null);
                        Log.Info("Движок перезапущен, маршруты перезаписаны.");
                        StatusFoot.Text = Loc.T("Main_FootEngineRestored");
                        UpdateTrayText();
                    }
                }
            }
            else if (tun == true)
            {
                var dev = await _mihomo.GetTunDeviceAsync();
                // The device name is cached only when it is non-empty, so a known name survives a
                // blank answer; SyncFirewallSoon reads _tunDevice.
                if (!string.IsNullOrEmpty(dev)) _tunDevice = dev;
                var verdict = RouteGuard.Check(dev);
                // Any verdict other than Bypassing counts as traffic carried, so the firewall note
                // flips only on a real bypass.
                NoteFirewallState(verdict != RouteGuard.Verdict.Bypassing);
                if (verdict == RouteGuard.Verdict.Bypassing)
                {
                    // TUN включён, а трафик идёт мимо него — чиним маршруты.
                    await RepairTunRoutingAsync(dev);
                }
                else
                {
                    // DNS and subscription drift is checked only when routing is healthy, so a
                    // config rebuild never overlaps a route repair.
                    EnsureUpstreamCurrent();
                    EnsureSubscriptionsCurrent();
                }
            }
            // null: узнать не удалось — ничего не трогаем.
            if (_engineLost)
            {
                // Clearing the flag lets the next outage log its "stopped responding" line again.
                _engineLost = false;
                Log.Info("Движок снова отвечает.");
            }
            _engineFailureDismiss?.Cancel();
            return;
        }

        // An unreachable API means nothing is carried through the tunnel, so the kill-switch note
        // switches to blocking.
        NoteFirewallState(false);
        if (!_engineLost)
        {
            // The flag stays set until recovery, so a long outage logs its diagnostics once rather
            // than on every pass.
            _engineLost = true;
            Log.Info("Движок перестал отвечать (" + up + ") — восстанавливаю. "
                + (IsMihomoProcessRunning() ? "процесс работает" : "процесса нет")
                + "; " + MihomoSetup.TaskState());
        }
        // The new engine's TUN adapter has no routes yet, hence the reapply that follows.
        if (await EnsureMihomoRunningAsync(CancellationToken.None).ConfigureAwait(true))
        {
            // После рестарта движка TUN-адаптер пересоздаётся — маршруты перезаписываем заново.
            ReapplyLiveConfig(null);
            _engineLost = false;
            Log.Info("Движок поднят заново, маршруты перезаписаны.");
            StatusFoot.Text = Loc.T("Main_FootEngineRestored");
            UpdateTrayText();
        }
        else
        {
            // Движок не поднялся — сбрасываем состояние «подключено», чтобы не врать, что всё работает.
            if (_workingApps.Count > 0 || _assignment.Count > 0)
            {
                Log.Info("Движок поднять не удалось — сбрасываю состояние подключения.");
                // Rules no longer count as working and no proxies stay assigned. The UI returns to
                // SomeFailing after an earlier check, otherwise to NotChecked.
                _workingApps.Clear(); _assignment.Clear(); VpnStatus.Clear();
                SetState(_hasChecked ? UiState.SomeFailing : UiState.NotChecked);
            }
            StatusFoot.Text = Loc.T("Main_FootEngineLost");
            UpdateTrayText();
        }
    }

    /// <summary>
    /// Saves the whole _config. A failure is only logged, tagged with the caller's where label, so
    /// the toggle stays changed in memory.
    /// </summary>
    private void SaveRuleSwitches(string where)
    {
        try { AppConfigStore.Save(_config); }
        catch (Exception ex) { Log.Error("rule-switch-save:" + where, ex); }
    }

    private void SetAutoConnect(AppEntry entry, bool on, string where)
    {
        // Null entries and unchanged values return early, which avoids a disk write for a no-op
        // toggle.
        if (entry == null || entry.AutoConnect == on) return;
        entry.AutoConnect = on;
        SaveRuleSwitches(where);
    }

    /// <summary>
    /// Timer handler. _retryBusy blocks a new tick while a reconnect is still being awaited, and
    /// the remaining guards skip ticks during checks, reconnects, updates, before the first check
    /// and in remote-desktop safe mode.
    /// </summary>
    private async void RetryTick(object sender, EventArgs e)
    {
        if (_retryBusy || _healthBusy || _updating) return;
        if (_state == UiState.Checking || _reconnectingId != null) return;      // идёт проверка или переподключение
        if (!_engineReady || !_hasChecked) return;                              // нечего «переподключать», пока ни разу не проверено
        if (_config?.RemoteDesktopSafeMode == true) return;                     // в режиме удалённого рабочего стола дёргания запрещены

        var now = DateTime.UtcNow;
        // Picks the rules that need a VPN, have a node mode, are not working and have auto-connect
        // on. A rule with no allowed VPN variant must have its own tile slot, and any backoff time
        // must have passed.
        var due = (_config.Apps ?? new())
            .Where(a => a != null && a.RequiresVpn && !a.IsNoNodeMode && !_workingApps.Contains(a.Id))
            .Where(a => a.AutoConnect)
            .Where(a => !HasNoAllowedVpnVariant(a) || TileOwnSlotId(a) != null)
            .Where(a => !_retryNextAt.TryGetValue(a.Id, out var at) || now >= at)
            .ToList();
        if (due.Count == 0) return;

        _retryBusy = true;
        try
        {
            // Одно правило за раз.
            var it = due[0];
            Log.Info("Автоповтор: пробую подключить «" + it.Name + "» ещё раз.");
            // The tile's own slot is passed only when the rule has no allowed VPN variant.
            // Otherwise null lets ReconnectOneAsync choose.
            await ReconnectOneAsync(it, false, HasNoAllowedVpnVariant(it) ? TileOwnSlotId(it) : null).ConfigureAwait(true);
            if (_workingApps.Contains(it.Id))
            {
                // On success, the backoff entries are removed, so a later failure starts again
                // from one period.
                _retryFails.Remove(it.Id);
                _retryNextAt.Remove(it.Id);
                Log.Info("Автоповтор: «" + it.Name + "» подключено.");
            }
            else
            {
                // Пауза растёт вдвое с каждой неудачей, но не больше часа.
                _retryFails.TryGetValue(it.Id, out var fails);
                fails++;
                _retryFails[it.Id] = fails;
                // The multiplier doubles with each failure: fails 1→1, 2→2, 3→4, 4→8, 5→16, 6→32,
                // and from 7 on it is capped at 40. The inner Math.Min(fails - 1, 10) keeps the
                // shift small however large fails grows.
                var scale = Math.Min(1 << Math.Min(fails - 1, 10), 40);
                _retryNextAt[it.Id] = DateTime.UtcNow.AddSeconds(RuleRetryPeriodSeconds * scale);
                // Подсказка — один раз на правило, на шестой неудаче подряд.
                if (fails == RetryFailsBeforeQuiet)
                    Log.Info("Правило «" + it.Name + "» не подключается " + fails + " раз подряд — перехожу на редкие попытки (раз в час). "
                           + "Похоже, дело не в лаунчере: проверьте адрес проверки у этого правила.");
            }
        }
        catch (Exception ex) { Log.Error("rule-retry", ex); }
        finally { _retryBusy = false; }
    }

    /// <summary>
    /// Rebuilds the config when the machine's DNS servers differ from the ones used at the last
    /// build. A change must be seen in two polls in a row: seeing B instead of A once only stores B
    /// as pending, and seeing B again rebuilds.
    /// </summary>
    private void EnsureUpstreamCurrent()
    {
        try
        {
            var built = MihomoConfigBuilder.LastUpstream;
            // Null means no upstream list has been recorded yet, so there is nothing to compare.
            if (built == null) return;
            // The joined strings are compared in order, so the same servers in a different order
            // also count as a change.
            var now  = string.Join(", ", MihomoConfigBuilder.CurrentMachineUpstream());
            var was  = string.Join(", ", built);
            if (now == was) { _upstreamPending = null; return; }
            // A pending value that differs from the current one is replaced, not confirmed, so DNS
            // that keeps changing never triggers a rebuild.
            if (_upstreamPending != now) { _upstreamPending = now; return; }   // меняем, только если тот же DNS увиден и в следующем опросе
            _upstreamPending = null;
            Log.Info("Сменился DNS сети: у машины теперь " + now + ", а движок спрашивал " + was + " — пересобираю конфиг.");
            ReapplyLiveConfig("смена DNS сети");
        }
        catch (Exception ex) { Log.Error("upstream-check", ex); }
    }

    private void EnsureSubscriptionsCurrent()
    {
        try
        {
            // Returns the name of a subscription whose rules changed since the build, or null.
            // Only that one name is logged.
            var changed = SubscriptionPolicy.ChangedSinceBuilt(_config);
            if (changed == null) return;
            Log.Info("Подписка «" + changed + "» обновилась, правила в ней другие — пересобираю конфиг.");
            ReapplyLiveConfig("правила подписки обновились");
        }
        catch (Exception ex) { Log.Error("subscription-current", ex); }
    }

    /// <summary>
    /// Only peers not yet excluded trigger a rebuild. A peer that has gone away, or an empty peer
    /// list, leaves the routes as they are.
    /// </summary>
    private void EnsureRdpPeersExcluded()
    {
        try
        {
            var applied = MihomoConfigBuilder.LastRdpExcludes;
            if (applied == null) return;                               // слой не действовал — менять нечего
            var now = RdpClients.ActivePeerCidrs();
            if (now == null || now.Count == 0) return;                 // узнать не вышло — трогать незачем
            // The comparison ignores case, so the same address written in different letter case is
            // not counted as new.
            var fresh = now.Where(p => !applied.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
            if (fresh.Count == 0) return;
            Log.Info("Подключился удалённый рабочий стол с адреса " + string.Join(", ", fresh)
                   + " — он не был исключён из туннеля, перезаписываю маршруты.");
            ReapplyLiveConfig("новый адрес удалённого рабочего стола");
        }
        catch (Exception ex) { Log.Error("rdp-exclude", ex); }
    }

    // Хосты, сети и процессы правила — по ним закрываются его соединения.
    private static void RuleTargets(AppEntry app, List<string> hosts, List<string> procs, List<string> nets)
    {
        // Appends to the caller's lists and never clears them, so targets from several rules
        // accumulate in one set of lists.
        if (app == null) return;
        foreach (var st in app.Sites ?? new List<RuleSite>())
        {
            if (st == null) continue;
            var h = MihomoConfigBuilder.HostOf(st.Url);
            if (!string.IsNullOrEmpty(h)) hosts.Add(h);
            foreach (var item in st.RuleItems ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(item)) continue;
                // Второй столбец — хост или, у IP-правил, сеть; хвост после него отбрасываем.
                int comma = item.IndexOf(',');
                // Needs text on both sides of the first comma. "DOMAIN,x" passes, while ",x" and
                // "DOMAIN," are skipped.
                if (comma <= 0 || comma >= item.Length - 1) continue;
                var type = item.Substring(0, comma).Trim();
                var rest = item.Substring(comma + 1).Trim();
                int comma2 = rest.IndexOf(',');
                if (comma2 > 0) rest = rest.Substring(0, comma2).Trim();
                if (type.StartsWith("IP", StringComparison.OrdinalIgnoreCase)) nets.Add(rest);
                else hosts.Add(rest);
            }
        }
        // The rule's check address is added as well, so its probe connections are closed too.
        var ck = MihomoConfigBuilder.HostOf(MihomoConfigBuilder.ResolveCheckUrl(app));
        if (!string.IsNullOrEmpty(ck)) hosts.Add(ck);
        foreach (var p in app.Programs ?? new List<RuleProgram>())
        {
            if (p == null || string.IsNullOrEmpty(p.Path)) continue;
            // Only the file name is kept, because processes are matched by name. A path that
            // GetFileName rejects is skipped.
            try { procs.Add(Path.GetFileName(p.Path)); } catch { }
        }
    }

    /// <summary>
    /// Collects targets from the given rules and asks the engine to close matching connections. An
    /// all-traffic rule adds no targets but sets catchAll.
    /// </summary>
    private void CloseConnectionsFor(IEnumerable<AppEntry> apps)
    {
        var hosts = new List<string>();
        var procs = new List<string>();
        var nets = new List<string>();
        bool catchAll = false;
        foreach (var app in apps ?? Enumerable.Empty<AppEntry>())
        {
            if (app == null) continue;
            if (app.IsAllTraffic) { catchAll = true; continue; }
            RuleTargets(app, hosts, procs, nets);
        }
        if (hosts.Count == 0 && procs.Count == 0 && nets.Count == 0 && !catchAll) return;
        // _mihomo is copied into a local before the background task starts, so the task keeps
        // using this controller.
        var ctl = _mihomo;
        _ = Task.Run(async () =>
        {
            // Fire-and-forget: the caller does not wait, and failures only reach the log.
            try { await ctl.CloseConnectionsAsync(hosts, procs, nets, catchAll).ConfigureAwait(false); }
            catch (Exception ex) { Log.Error("close-rule-connections", ex); }
        });
    }

    // Каждое изменение — одна строка в журнале, а не сотни в минуту.
    private void NoteFirewallState(bool carrying)
    {
        try
        {
            // Notes only when the kill switch is on, firewall rules are actually applied and the
            // state really changed.
            if (_config?.FirewallKillSwitch != true) return;
            if (FirewallGuard.AppliedRuleCount() <= 0) return;
            if (_fwCarrying == carrying) return;
            _fwCarrying = carrying;
            EngineLogStore.Instance.Note(carrying ? LogCategory.Session : LogCategory.Firewall,
                Loc.T(carrying ? "Log_VerdictFirewallOpen" : "Log_VerdictFirewall"),
                Loc.T(carrying ? "Log_WhyFirewallLifted" : "Log_WhyFirewallBlocking"));
        }
        catch (Exception ex) { Log.Error("firewall-note", ex); }
    }

    // Один проход за раз, в фоне.
    private void SyncFirewallSoon()
    {
        // If a sync is already running, this call is dropped rather than queued, and the flag is
        // reset in finally.
        if (Interlocked.Exchange(ref _fwSyncing, 1) == 1) return;
        // The TUN name and config are read on the calling thread before the background task
        // starts.
        var tun = _tunDevice;
        var cfg = _config;
        _ = Task.Run(() =>
        {
            try { FirewallGuard.SyncIfNeeded(cfg, tun); }
            catch (Exception ex) { Log.Error("firewall-sync-call", ex); }
            finally { Interlocked.Exchange(ref _fwSyncing, 0); }
        });
    }

    // Программа перенесена или сменила версию — путь, сохранённый при настройке, устарел.
    // Чиним тихо: обновляем путь и пересобираем то, что на него ссылается.
    private void RepairProgramPaths(string where, bool force = false)
    {
        try
        {
            // Обход каталогов дорогой: не чаще раза в минуту, а если пропавших путей нет — раз в 10 минут; force — сразу.
            var scan = DateTime.UtcNow - _pathScanAtUtc;
            // Example: last scan 5 minutes ago with no missing paths, skip; 5 minutes with a
            // missing path, scan; 12 minutes, scan anyway. The timestamp changes only when a scan
            // runs.
            if (!force && scan < TimeSpan.FromMinutes(1)) return;
            if (!force && scan < TimeSpan.FromMinutes(10) && !ProgramPathRepair.AnyMissing(_config)) return;
            _pathScanAtUtc = DateTime.UtcNow;
            var fixes = ProgramPathRepair.RepairAll(_config);
            if (fixes.Count == 0) return;
            foreach (var f in fixes) Log.Info("Путь программы обновлён (" + where + "): «" + f.Rule + "» " + f.OldPath + " → " + f.NewPath);
            // Fixed paths are saved before any rebuild, so a reapply works from the stored paths.
            AppConfigStore.Save(_config);
            // Правила движка ссылаются на имя файла программы — сменилось имя, пересобираем конфиг.
            if (fixes.Any(f => !string.Equals(Path.GetFileName(f.OldPath), Path.GetFileName(f.NewPath), StringComparison.OrdinalIgnoreCase)))
                ReapplyLiveConfig("путь программы изменился");
            // Firewall rules and tiles are refreshed for every fix, even when the file name stayed
            // the same.
            SyncFirewallSoon();
            RebuildTiles();
        }
        catch (Exception ex) { Log.Error("path-repair", ex); }
    }

    // Есть назначенные прокси — применяем итоговый конфиг заново, иначе только взводим защиту от утечек.
    private void ReapplyLiveConfig(string reason = null)
    {
        // With checked, assigned proxies it reapplies the final config and passes reason through.
        // Otherwise it starts ArmKillSwitchAsync without awaiting it.
        try
        {
            if (_hasChecked && _assignment.Count > 0)
                ApplyFinalConfig(CurrentAssignedProxies(), reason, true, null);
            else
                _ = ArmKillSwitchAsync(CancellationToken.None);
        }
        catch (Exception ex) { Log.Error("engine-reapply", ex); }
    }

    // Движок жив и TUN включён, но трафик идёт мимо туннеля. Сначала переключаем TUN, не помогло — перезапускаем движок начисто.
    private async Task<bool> RepairTunRoutingAsync(string device)
    {
        Log.Info("Движок работает и TUN включён, но трафик идёт МИМО туннеля — маршруты пропали. Пересобираю интерфейс.");
        StatusFoot.Text = Loc.T("Main_FootRoutesLost");
        // TUN is switched off, then on again after 600 ms, and given 1500 ms to settle before
        // routes are checked.
        await _mihomo.SetTunAsync(false, 3).ConfigureAwait(true);
        await Task.Delay(600).ConfigureAwait(true);
        await _mihomo.SetTunAsync(true, 3).ConfigureAwait(true);
        await Task.Delay(1500).ConfigureAwait(true);
        // The first attempt counts only an exact ThroughTun verdict as success. After a restart,
        // anything but Bypassing counts.
        if (RouteGuard.Check(device) == RouteGuard.Verdict.ThroughTun)
        {
            Log.Info("Маршруты туннеля восстановлены."); StatusFoot.Text = Loc.T("Main_FootRoutesRestored"); return true;
        }
        Log.Info("Маршруты не вернулись — перезапускаю движок начисто.");
        await Task.Run(() => MihomoSetup.StartEngineAlone(_config)).ConfigureAwait(true);
        // If the API does not come back, the footer keeps the "routes lost" text set above.
        // CheckEngineHealthAsync ignores the returned bool.
        if (!await _mihomo.WaitApiReachableAsync(EngineStartWaitSeconds).ConfigureAwait(true)) return false;
        ReapplyLiveConfig();
        await Task.Delay(1500).ConfigureAwait(true);
        var ok = RouteGuard.Check(device) != RouteGuard.Verdict.Bypassing;
        Log.Info(ok ? "Движок перезапущен, маршруты на месте." : "Движок перезапущен, но трафик всё ещё идёт мимо туннеля.");
        StatusFoot.Text = Loc.T(ok ? "Main_FootRoutesRestored" : "Main_FootRoutesLost");
        UpdateTrayText();
        return ok;
    }

    private bool IsMihomoProcessRunning()
    {
        try
        {
            // Пользователь мог указать «своего» экзешника — тогда ищем его процесс, а не дефолтные имена.
            var custom = (_config?.MihomoExePath ?? "").Trim();
            // GetProcessesByName takes a name without extension, so the custom path is reduced to
            // that.
            var exeName = custom.Length > 0 ? Path.GetFileNameWithoutExtension(custom) : "";
            if (!string.IsNullOrEmpty(exeName))
                return Process.GetProcessesByName(exeName).Length > 0;
            // Without a custom exe, any process whose name contains "mihomo" in any case counts.
            // Processes that throw while being read are skipped.
            foreach (var p in Process.GetProcesses())
            {
                try { if (p.ProcessName.IndexOf("mihomo", StringComparison.OrdinalIgnoreCase) >= 0) return true; }
                catch { /* процесс ушёл или нет прав — пропускаем */ }
            }
            return false;
        }
        catch { return false; }
    }

    private void KillMihomoNow()
    {
        try
        {
            // EngineShutdown.Stop runs on the thread pool, so the log line and footer below are
            // updated before the stop finishes.
            _ = Task.Run(() =>
            {
                try { EngineShutdown.Stop(_config); }
                catch (Exception ex) { Log.Error("safemode-end", ex); }
            });
            Log.Info("Безопасный режим: движок остановлен по таймеру (" + KillPeriodSeconds + " с).");
            StatusFoot.Text = Loc.T("Main_KillTimerKilled");
        }
        catch (Exception ex) { Log.Error("safemode-kill", ex); }
    }

    private async void OnKillTimerHelp(object sender, MouseButtonEventArgs e)
    {
        // Marks the click handled so it does not bubble to parent elements.
        e.Handled = true;
        await ShowDialog(Loc.T("Main_KillTimerHelpTitle"), Loc.T("Main_KillTimerHelpBody"));
    }

    private void UpdateKillTimerUi()
    {
        try
        {
            KillCountdown.Text = FormatMmSs(_killSecondsLeft);
            KillLabel.Text = Loc.T("Main_KillTimerLabel");
            var safeMode = _config?.RemoteDesktopSafeMode == true;
            var vis = safeMode ? Visibility.Visible : Visibility.Collapsed;
            // The countdown shows only in remote-desktop safe mode. The label is hidden in safe
            // mode or icons-only mode. Height is recalculated only when visibility really changes.
            if (KillCountdown.Visibility != vis)
            {
                KillCountdown.Visibility = vis;
                KillLabel.Visibility = (safeMode || _topIconsOnly) ? Visibility.Collapsed : Visibility.Visible;
                RecalcHeight();
            }
        }
        catch { }
    }

    private static string FormatMmSs(int s)
    {
        if (s < 0) s = 0;
        // Example: 125 becomes "2:05". A negative value shows "0:00". Minutes are not capped, so
        // 3600 shows "60:00".
        return (s / 60) + ":" + (s % 60).ToString("00");
    }

    // ── Трей ─────────────────────────────────────────────────────────────────
    private void InitTrayIcon()
    {
        // A WinForms NotifyIcon with the window title as its starting text.
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = Loc.T("Main_WindowTitle"),
            Visible = true
        };
        // A single left click opens the window; right clicks are left to the context menu.
        _trayIcon.MouseClick += (s, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowFromTray(); };
        _trayIcon.DoubleClick += (s, e) => ShowFromTray();

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(Loc.T("Main_TrayOpen"), null, (s, e) => ShowFromTray());
        // Runs the same handler as the window's check button, with null event args.
        menu.Items.Add(Loc.T("Main_TrayConnectAll"), null, (s, e) => OnCheck(s, null));
        menu.Items.Add("-");
        menu.Items.Add(Loc.T("Main_TrayExit"), null, (s, e) => RealExit());
        _trayIcon.ContextMenuStrip = menu;
        UpdateTrayText();
    }

    private void UpdateTrayText()
    {
        try
        {
            if (_trayIcon == null) return;
            string s;
            // Precedence: no engine, then checking, then never checked, then connected with the
            // count of assigned proxies.
            if (!_engineReady)                       s = Loc.T("Tray_NoEngine");
            else if (_state == UiState.Checking)     s = Loc.T("Tray_Connecting");
            else if (!_hasChecked)                   s = Loc.T("Tray_Idle");
            else                                     s = _assignment.Count > 0 ? Loc.T("Tray_Connected", _assignment.Count) : Loc.T("Tray_NotConnected");
            var text = Loc.T("Main_WindowTitle") + " — " + s;
            // The text is cut to 62 characters to stay within the NotifyIcon text limit.
            if (text.Length > 62) text = text.Substring(0, 62);
            _trayIcon.Text = text;
        }
        catch { /* длина NotifyIcon.Text ограничена */ }
    }

    public void StartHiddenInTray()
    {
        try
        {
            // Show followed by Hide creates the window once without leaving it on screen.
            ShowInTaskbar = false;                            // из autostart окно не выскакивает — сразу в трей
            WindowState = WindowState.Minimized;
            Show();
            Hide();
        }
        catch (Exception ex) { Log.Error("start-hidden", ex); }
        finally { WindowState = WindowState.Normal; ShowInTaskbar = true; }
    }

    /// <summary>
    /// fox.ico is read from the Data folder under the app's base directory.
    /// </summary>
    private static string FoxIcoPath => Path.Combine(AppContext.BaseDirectory, "Data", "fox.ico");

    private void ApplyAppIcon()
    {
        try
        {
            // Нет fox.ico — остаётся иконка по умолчанию.
            if (!File.Exists(FoxIcoPath)) return;
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(FoxIcoPath, UriKind.Absolute);
            // OnLoad reads the file fully during EndInit, and Freeze makes the image immutable so
            // both the window and the caption can share it.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            Icon = img;                          // панель задач — иконка окна
            ImgCaptionIcon.Source = img;         // заголовок окна
        }
        catch { }
    }

    private System.Drawing.Icon LoadTrayIcon()
    {
        // A missing or unreadable file falls back to the standard application icon.
        try { if (File.Exists(FoxIcoPath)) return new System.Drawing.Icon(FoxIcoPath); } catch { }
        return System.Drawing.SystemIcons.Application;
    }

    // Из трея: показать окно и вернуть его на экран, если оно оказалось за его пределами.
    private void ShowFromTray()
    {
        try
        {
            _hidden = false; ShowInTaskbar = true;
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            BringOnScreen();
            // Setting Topmost on and then off raises the window above others without pinning it
            // there.
            Activate(); Topmost = true; Topmost = false; Focus();
            RecalcHeight();
        }
        catch (Exception ex) { Log.Error("show-from-tray", ex); }
    }

    // Окно могло оказаться за пределами экрана (например, отключили второй монитор). Достаточно,
    // чтобы по каждой оси было видно хотя бы 80 пикселей; иначе — в центр рабочей области.
    private void BringOnScreen()
    {
        // The virtual screen spans all monitors, so a window on any connected monitor counts as
        // visible.
        double vx = SystemParameters.VirtualScreenLeft, vy = SystemParameters.VirtualScreenTop;
        double vr = vx + SystemParameters.VirtualScreenWidth, vb = vy + SystemParameters.VirtualScreenHeight;
        // ActualWidth and ActualHeight are 0 before layout, so the set size is used instead.
        var ww = ActualWidth > 0 ? ActualWidth : Width;
        var wh = ActualHeight > 0 ? ActualHeight : Height;
        var visible = Math.Min(Left + ww, vr) - Math.Max(Left, vx);
        var visibleV = Math.Min(Top + wh, vb) - Math.Max(Top, vy);
        // Example: a window 400 wide with Left = -1000, on a virtual screen starting at 0, has
        // -600 - 0 = -600 px visible and is recentered. A NaN Left or Top is recentered too.
        if (!double.IsNaN(Left) && !double.IsNaN(Top) && visible >= 80 && visibleV >= 80) return;
        var wa = SystemParameters.WorkArea;                              // основной экран, без панели задач
        Log.Info("Окно было за пределами экрана (" + (int)Left + ", " + (int)Top + ") — вернул в центр.");
        // Math.Max(0, ...) keeps the left and top edges inside the work area when the window is
        // larger than it.
        Left = wa.Left + Math.Max(0, (wa.Width - ww) / 2);
        Top = wa.Top + Math.Max(0, (wa.Height - wh) / 2);
    }

    /// <summary>Настоящий выход: флаг выхода взводится до закрытия окна, иначе Closing свернёт его в трей.</summary>
    public void RealExit()
    {
        // Each timer and service is then stopped in its own try, so one failure does not skip the
        // rest.
        _allowClose = true;
        try { _healthTimer?.Stop(); } catch { }
        try { _retryTimer?.Stop(); } catch { }
        try { _checkCts?.Cancel(); } catch { }
        try { EngineLogStore.Instance.Stop(); } catch { }
        Close();
        try { WpfApp.Current.Shutdown(); } catch { }
    }

    /// <summary>Выход для установки обновления: как <see cref="RealExit"/>, но без остановки журнала движка и без закрытия окна.</summary>
    public void ShutdownForUpdate()
    {
        // Unlike RealExit, it never calls Close. Application.Shutdown ends the app with the engine
        // log still running.
        _allowClose = true;
        try { _healthTimer?.Stop(); } catch { }
        try { _retryTimer?.Stop(); } catch { }
        try { _checkCts?.Cancel(); } catch { }
        try { WpfApp.Current.Shutdown(); } catch { }
    }
}
