using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using WpfUi = Wpf.Ui.Controls;

namespace MihomoLauncher.Views;

public partial class MainWindow
{
    /// <summary>Stop every app's VPN link and return to the fresh, disconnected state.</summary>
    public async void DisconnectAllAsync()
    {
        // Cancelling the running check makes any hunt in progress return at its next cancellation
        // check; its finally block then skips the Done state.
        try { _checkCts?.Cancel(); } catch { }
        var changed = false;
        foreach (var a in _config.Apps ?? new List<AppEntry>())
        {
            // Clearing AutoConnect also stops a hunt loop, because it runs only while the app's
            // AutoConnect stays true.
            if (a != null && a.AutoConnect) { a.AutoConnect = false; changed = true; }
        }
        if (changed) { SaveRuleSwitches("disconnect-all"); }
        _workingApps.Clear();
        _assignment.Clear();
        _proxySlot.Clear();
        _proxyGeo.Clear();
        _parsedProxy.Clear();
        VpnStatus.Clear();
        _hasChecked = false;
        // Errors from arming the kill switch are swallowed so the window still returns to Idle.
        try { await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true); } catch { }
        SetState(UiState.Idle);
        StatusFoot.Text = Loc.T("Main_FootVpnOff");
    }

    /// <summary>Connect one app: walk the whole chain of configured VPN variants (primary → variants in
    /// order, wrapping around) until one is really up, leaving apps not under that VPN on direct internet.</summary>
    public async Task ReconnectOneAsync(AppEntry? entry, bool manual = false, string? onlySlotId = null)
    {
        if (entry is null || !entry.RequiresVpn)
        {
            return;
        }

        var unreadable = new Dictionary<string, string>(); // slot id -> display name, for “missing profile” dialog
        if (entry.IsNoNodeMode) { StartBlock(entry); return; }

        // While another check runs, only a manual request waits, and only one waiter per app.
        // HashSet.Add returns false for a duplicate id, so later duplicates return at once.
        if (_state == UiState.Checking)
        {
            if (!manual || !_waitingReconnect.Add(entry.Id))
            {
                return;
            }
            StatusFoot.Text = Loc.T("Main_FootWaitingForConnect", entry.Name);
            var deadline = DateTime.UtcNow.AddMinutes(3);
            try
            {
                // Polls every 300 ms for at most 3 minutes.
                while (_state == UiState.Checking && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(300).ConfigureAwait(true);
                }
            }
            finally
            {
                _waitingReconnect.Remove(entry.Id);
            }
            // Gives up if the check is still running after the wait, or if another app's reconnect
            // claimed the slot first.
            if (_state == UiState.Checking || _reconnectingId != null)
            {
                return;
            }
        }

        // A direct retry resumes from zero — clear the stale "allowed direct" flag before re-arming.
        RestoreKillAfterDirect(entry);

        SetAutoConnect(entry, true, "reconnect-one");
        var all = (_config.VpnSlots ?? new List<VpnSlot>()).Where(s => s != null && s.Enabled).ToList();
        if (all.Count == 0)
        {
            await ShowDialog(Loc.T("Main_NoVariantsTitle"), Loc.T("Main_NoVariantsBody")).ConfigureAwait(true);
            return;
        }

        try { _checkCts?.Cancel(); } catch { }
        _checkCts = new CancellationTokenSource();
        var ct = _checkCts.Token;
        // Setting Checking makes later calls wait or return until this hunt ends.
        _state = UiState.Checking;
        _hasChecked = true;
        _reconnectingId = entry.Id;
        // Drops the app's previous exit and working mark before the hunt starts.
        _assignment.Remove(entry.Id);
        _workingApps.Remove(entry.Id);
        StatusFoot.Text = Loc.T("Main_FootReconnectingApp", entry.Name);
        RebuildTiles();

        var success = false;
        try
        {
            if (!await EnsureMihomoRunningAsync(ct).ConfigureAwait(true))
            {
                await ShowEngineFailureAsync(Loc.T("Main_EngineNotRunningTitle")).ConfigureAwait(true);
                return;
            }
            var vpnApps = _config.Apps.Where(a => a.RequiresVpn).ToList();
            var enabledSlotIds = new HashSet<string>(all.Select(s => s.Id));
            var launcherPname = LauncherProcessName();
            var forcedId = EffectiveForcedSlot(entry, enabledSlotIds);
            // The explicit onlySlotId wins, then the forced slot, then the rule order. If
            // onlySlotId matches no enabled slot, the hunt is empty and only the final layout is
            // applied.
            var hunt = !string.IsNullOrEmpty(onlySlotId) ? all.Where(s => s.Id == onlySlotId).ToList()
                : string.IsNullOrEmpty(forcedId) ? RuleSlotOrder(entry, all) : all.Where(s => IsForcedSlot(s, forcedId)).ToList();
            var nic = MihomoConfigBuilder.NicKey(entry);
            // A variant we just saw drop the link is left out of the hunt rather than being rebuilt, probed and
            // left to fail again. Only applies to an app without a NIC key, and never when it would leave the
            // hunt empty — some variant has to be dialled.
            var fresher = hunt.Where(s => !RecentlyDead(s.Id)).ToList();
            // Narrowed only if at least one variant is left and the app has no NIC key.
            if (fresher.Count > 0 && nic is null) { hunt = fresher; }
            for (var oi = 0; oi < hunt.Count && !success && entry.AutoConnect; oi++)
            {
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                var slot = hunt[oi];
                // A 1-based position in the full slot list, disabled slots included. The third
                // configured slot gives 3. A slot missing from the list gives 0.
                var variantIndex = (_config.VpnSlots?.IndexOf(slot) ?? -1) + 1;
                StatusFoot.Text = Loc.T("Main_FootTryingVariant", entry.Name, variantIndex, slot.Name);

                var parsed = await ParseSlotAsync(slot, variantIndex, ct).ConfigureAwait(true);
                if (!parsed.Ok)
                {
                    StatusFoot.Text = Loc.T("Main_FootVariantSkipped", slot.Name, parsed.Error);
                    NoteUnreadableSlot(unreadable, slot, parsed.Error);
                    continue;
                }
                _proxySlot[parsed.ProxyName] = new ProxySlotInfo { Id = slot.Id, Number = variantIndex, Name = slot.Name, Server = parsed.Server };
                _parsedProxy[parsed.ProxyName] = parsed;

                var proxies = CurrentAssignedProxies();
                // Avoids adding the same proxy twice when it is already assigned to another app.
                if (!proxies.Any(q => SameProxy(q, parsed))) { proxies.Add(parsed); }
                var rules = BuildVpnRules(vpnApps, _assignment, new List<AppEntry> { entry }, parsed.ProxyName);
                // Scope this probe to the target app so unrelated devices don't influence selection —
                // exactly like the automatic cycle does.
                rules.Insert(0, new RuleDef("PROCESS-NAME", launcherPname, parsed.ProxyName)
                {
                    Raw = true,
                    Probe = true,
                    Nic = nic
                });
                // The probe rule was put at index 0, so it is matched before the other rules.
                _mihomo.WriteConfig(MihomoConfigBuilder.Build(_config, proxies, rules));
                if (!await _mihomo.ReloadAsync(ct).ConfigureAwait(true))
                {
                    StatusFoot.Text = Loc.T("Main_FootApplyFail", slot.Name);
                    continue;
                }

                // Confirm the link is really up (poll; tolerates slow VPN bring-up) rather than trust one shot.
                // A nic-scoped slot is matched by its suffixed name.
                var testName = MihomoConfigBuilder.ViaName(parsed.ProxyName, nic);
                // Each variant gets up to 20 s, polled every 500 ms, which allows roughly 40
                // checks.
                var slotDeadline = DateTime.UtcNow.AddSeconds(NodeUpWaitSeconds);
                var up = false;
                while (DateTime.UtcNow < slotDeadline && !ct.IsCancellationRequested && entry.AutoConnect)
                {
                    if (await _mihomo.IsNodeUpAsync(testName, ct).ConfigureAwait(true)) { up = true; break; }
                    try { await Task.Delay(500, ct).ConfigureAwait(true); } catch (OperationCanceledException) { return; }
                }
                // The user switched the app off mid-hunt. The loop stops without recording health.
                if (!entry.AutoConnect)
                {
                    break;
                }
                // Health is recorded for every slot without a NIC key; a nic-scoped slot only when it came up.
                if (nic is null || up)
                {
                    SlotHealth.Set(slot.Id, up);
                }
                if (!up)
                {
                    StatusFoot.Text = Loc.T("Main_FootVariantNotUp", slot.Name);
                    continue;
                }

                // A variant the user pinned for a force-connect app is taken as the answer without probing the app.
                bool works;
                // Only the pinned slot counts, and only while ForceVpn is on. Any other slot
                // is probed.
                if (forcedId == slot.Id && entry.ForceVpn)
                {
                    works = true;
                }
                else
                {
                    StatusFoot.Text = Loc.T("Main_FootProbingApp", entry.Name, slot.Name);
                    works = (await ProbeAppsAsync(new List<AppEntry> { entry }, null, ct).ConfigureAwait(true)).TryGetValue(entry.Id, out var yes) && yes;
                }
                if (ct.IsCancellationRequested) { return; }
                if (works && entry.AutoConnect)
                {
                    _assignment[entry.Id] = parsed.ProxyName;   // pin it so the final layout reflects it
                    _workingApps.Add(entry.Id);
                    success = true;
                }
            }
            // Runs once after the hunt, whether or not a variant worked.
            ApplyFinalConfig(CurrentAssignedProxies());
        }
        catch (OperationCanceledException) { }
        finally
        {
            _reconnectingId = null;
            // An app switched off while the hunt was cancelled gets the final layout applied and its open
            // connections closed, unless disconnect-all has reset the check.
            var switchedOffWhileCancelled = !entry.AutoConnect && ct.IsCancellationRequested && _hasChecked;
            if (switchedOffWhileCancelled)
            {
                try { ApplyFinalConfig(CurrentAssignedProxies()); }
                catch (Exception ex) { Log.Error("reconnect-stopped", ex); }
                CloseConnectionsFor(new[] { entry });
            }
            // A cancelled hunt leaves the state to whoever cancelled it, unless the app was
            // switched off.
            if (!ct.IsCancellationRequested || switchedOffWhileCancelled)
            {
                SetState(UiState.Done);
                // The footer is blank on success or when the app was switched off.
                StatusFoot.Text = !entry.AutoConnect || success ? "" : entry.IsAllTraffic ? Loc.T("Main_FootAllTrafficFailed") : Loc.T("Main_FootReconnectFailed", entry.Name);
                _ = ResolveProxyGeosAsync();   // Fill exit info on tiles once the dust settles.
            }
        }
        // The dialog appears only for a failed manual connect that hit unreadable profiles.
        if (manual && !success && !ct.IsCancellationRequested && unreadable.Count > 0)
        {
            await ShowUnreadableSlotsAsync(Loc.T("Main_ConnectFailedTitle", entry.Name), unreadable).ConfigureAwait(true);
        }
    }

    /// <summary>The slot a rule is pinned to: the hunt then tries that slot alone.</summary>
    private static bool IsForcedSlot(VpnSlot s, string forcedId) => s != null && s.Id == forcedId;

    /// <summary>Two parsed slots are one engine proxy when they carry the same proxy name.</summary>
    private static bool SameProxy(ParsedProxy a, ParsedProxy b) => a != null && b != null && a.ProxyName == b.ProxyName;
}
