/*
 * Runs the connect check for apps that need a VPN. It cancels any earlier run, makes sure the
 * engine is installed and running, then walks the enabled VPN slots in up to ConnectPasses passes.
 * For each slot it writes a test config, reloads mihomo, waits for the node and probes the apps.
 * Results go into the shared _assignment, _workingApps, _proxySlot and _parsedProxy maps, so later
 * slots and the final config see them. At the end it applies every assigned proxy and sets the
 * Done state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Wpf.Ui.Controls;

namespace MihomoLauncher.Views;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// nodeWaitSeconds limits how long each slot and interface group waits for its node. manual
    /// only decides whether the unreadable-slots dialog can appear at the end.
    /// </summary>
    private async Task RunCheckFlowAsync(int nodeWaitSeconds, bool manual = false)
    {
        // Cancels the previous run so that two checks never change the shared maps at once. Any
        // exception from cancelling is ignored.
        try { _checkCts?.Cancel(); } catch { }
        _checkCts = new CancellationTokenSource();
        var ct = _checkCts.Token;

        if (!_engineReady)
        {
            var got = await EnsureEngineInstalledAsync(ct).ConfigureAwait(true);
            RefreshEngineState();
            // A failed install returns to Done if a check has run before, and to Idle otherwise.
            if (!got) { SetState(_hasChecked ? UiState.Done : UiState.Idle); return; }
        }
        SetState(UiState.Checking);
        _hasChecked = true;

        var vpnApps = _config.Apps.Where(a => a.RequiresVpn).ToList();
        if (vpnApps.Count == 0) { await ArmKillSwitchAsync(ct).ConfigureAwait(true); SetState(UiState.Done); return; }
        // Here every auto-connect VPN app already works and none forces the VPN. With no
        // assignments the kill switch is armed; otherwise the existing assignments are applied
        // again.
        if (!vpnApps.Any(a => a.AutoConnect && (!_workingApps.Contains(a.Id) || a.ForceVpn)))
        {
            if (_assignment.Count == 0) await ArmKillSwitchAsync(ct).ConfigureAwait(true);
            else ApplyFinalConfig(CurrentAssignedProxies());
            SetState(UiState.Done); return;
        }

        var slots = (_config.VpnSlots ?? new List<VpnSlot>()).Where(s => s != null && s.Enabled).ToList();
        if (slots.Count == 0)
        {
            SetState(UiState.Done);
            await ShowDialog(Loc.T("Main_NoVariantsTitle"), Loc.T("Main_NoVariantsBody")).ConfigureAwait(true);
            return;
        }
        ConnectingDetail.Text = Loc.T("Main_DetailStartingEngine");
        if (!await EnsureMihomoRunningAsync(ct).ConfigureAwait(true))
        {
            SetState(UiState.Done);
            if (!MihomoSetup.IsTaskInstalled())
                await ShowDialog(Loc.T("Main_EngineNotSetUpTitle"),
                    Loc.T("Main_EngineNotSetUpBody")).ConfigureAwait(true);
            else await ShowEngineFailureAsync(Loc.T("Main_EngineNoStartTitle")).ConfigureAwait(true);
            return;
        }
        await PreflightSlotsAsync(slots, ct).ConfigureAwait(true);
        // Cancellation here returns to Idle rather than Done.
        if (ct.IsCancellationRequested) { SetState(UiState.Idle); return; }

        // The slots are tried in the order LiveFirst returns, not in config order.
        slots = LiveFirst(slots);
        var unconnected = vpnApps.Where(a => a.AutoConnect && (!_workingApps.Contains(a.Id) || a.ForceVpn)).ToList();
        var assigned = CurrentAssignedProxies();
        string launcherPname = LauncherProcessName();
        var enabledSlotIds = new HashSet<string>(slots.Select(s => s.Id));
        var unreadable = new Dictionary<string, string>();

        // Maps each app id to the slot ids already tried for it in this pass, so no app tries the
        // same slot twice in one pass.
        var tried = new Dictionary<string, HashSet<string>>();
        HashSet<string> TriedFor(AppEntry app)
        {
            if (!tried.TryGetValue(app.Id, out var set))
            {
                set = new HashSet<string>();
                tried[app.Id] = set;
            }
            return set;
        }
        for (int pass = 1; pass <= ConnectPasses && unconnected.Count > 0; pass++)
        {
            if (pass > 1)
            {
                tried.Clear();
                Log.Info("Не подключились с первого прохода: "
                    + string.Join(", ", unconnected.Select(a => a.Name)) + " — иду по вариантам ещё раз.");
                // Waits 3 seconds between passes. Cancelling during the wait returns to Idle.
                try { await Task.Delay(3000, ct).ConfigureAwait(true); } catch (OperationCanceledException) { SetState(UiState.Idle); return; }
            }

            for (int i = 0; i < slots.Count; i++)
            {
                if (ct.IsCancellationRequested) { SetState(UiState.Idle); return; }
                if (unconnected.Count == 0) break;
                var slot = slots[i];
                ConnectingDetail.Text = Loc.T("Main_DetailConnectingVariant", i + 1, slots.Count, slot.Name);
                var parsed = await ParseSlotAsync(slot, i + 1, ct).ConfigureAwait(true);
                if (!parsed.Ok)
                {
                    StatusFoot.Text = Loc.T("Main_FootVariantSkipped", slot.Name, parsed.Error);
                    NoteUnreadableSlot(unreadable, slot, parsed.Error);
                    continue;
                }
                // This is the 1-based position in the full VpnSlots list, not in the filtered
                // list. A slot at index 2 shows as 3; a missing slot or null list gives 0.
                int variantNumber = (_config.VpnSlots?.IndexOf(slot) ?? -1) + 1;
                _proxySlot[parsed.ProxyName] = new ProxySlotInfo { Id = slot.Id, Number = variantNumber, Name = slot.Name, Server = parsed.Server };
                _parsedProxy[parsed.ProxyName] = parsed;

                var untried = unconnected.Where(a => !(a.DisabledVpnSlotIds?.Contains(slot.Id) ?? false)
                    && (!tried.TryGetValue(a.Id, out var ts) || !ts.Contains(slot.Id))).ToList();
                if (untried.Count == 0) continue;
                // A slot counts as tried before its reload or probe, so a failed attempt is not
                // repeated this pass.
                foreach (var a in untried) TriedFor(a).Add(slot.Id);

                // Apps are grouped by NicKey, and each group gets its own config, reload and
                // probe. An empty key becomes a null nicPref.
                var nicGroups = untried.GroupBy(a => MihomoConfigBuilder.NicKey(a) ?? "").ToList();
                foreach (var g in nicGroups)
                {
                    var apps = g.ToList();
                    var nicPref = g.Key.Length == 0 ? null : g.Key;
                    // Proxies already assigned stay in the test config, so working apps keep their
                    // routes while a new slot is tested.
                    var proxies = new List<ParsedProxy>(assigned);
                    if (!proxies.Any(p => p.ProxyName == parsed.ProxyName)) proxies.Add(parsed);
                    var rules = BuildVpnRules(vpnApps, _assignment, apps, parsed.ProxyName);
                    // Inserted at position 0 so the launcher's own probe traffic matches this
                    // candidate before any other rule.
                    rules.Insert(0, new RuleDef("PROCESS-NAME", launcherPname, parsed.ProxyName) { Raw = true, Probe = true, Nic = nicPref });
                    _mihomo.WriteConfig(MihomoConfigBuilder.Build(_config, proxies, rules));
                    if (!await _mihomo.ReloadAsync(ct).ConfigureAwait(true))
                    {
                        StatusFoot.Text = Loc.T("Main_FootVariantApplyFail", slot.Name);
                        continue;
                    }
                    bool nodeUp = false;
                    string viaGroup = MihomoConfigBuilder.ViaName(parsed.ProxyName, nicPref);
                    var nodeDeadline = DateTime.UtcNow.AddSeconds(nodeWaitSeconds);
                    // Polls every 500 ms until the deadline, so 10 seconds gives about 20 checks.
                    while (DateTime.UtcNow < nodeDeadline && !ct.IsCancellationRequested)
                    {
                        if (await _mihomo.IsNodeUpAsync(viaGroup, ct).ConfigureAwait(true)) { nodeUp = true; break; }
                        try { await Task.Delay(500, ct).ConfigureAwait(true); } catch (OperationCanceledException) { SetState(UiState.Idle); return; }
                    }
                    // Groups with no interface record success or failure. A group bound to an
                    // interface records only success, so its failure does not mark the slot
                    // unhealthy.
                    if (nicPref == null || nodeUp)
                        SlotHealth.Set(slot.Id, nodeUp);
                    if (!nodeUp)
                    {
                        StatusFoot.Text = Loc.T("Main_FootVariantNotUp", slot.Name);
                        continue;
                    }
                    // ForceVpn apps count as working once the node is up. The other apps must pass
                    // the probe.
                    var viaApps = apps.Where(a => !a.ForceVpn).ToList();
                    var forcedWhole = apps.Where(a => a.ForceVpn).ToList();
                    ConnectingDetail.Text = Loc.T("Main_DetailProbingSites", slot.Name);
                    var probe = await ProbeAppsAsync(viaApps, null, ct).ConfigureAwait(true);
                    if (ct.IsCancellationRequested) { SetState(UiState.Idle); return; }
                    var working = new List<AppEntry>(forcedWhole);
                    foreach (var a in viaApps)
                        if (probe.TryGetValue(a.Id, out var ok) && ok) working.Add(a);

                    if (working.Count > 0)
                    {
                        if (!assigned.Any(p => p.ProxyName == parsed.ProxyName)) assigned.Add(parsed);
                        foreach (var a in working) { _assignment[a.Id] = parsed.ProxyName; _workingApps.Add(a.Id); }
                        // Connected apps drop out of unconnected, so later groups and slots skip
                        // them.
                        unconnected = unconnected.Where(a => !_workingApps.Contains(a.Id)).ToList();
                    }
                }
            }
        }
        // Applied even when some apps are still unconnected. It holds only proxies that have at
        // least one working app.
        ApplyFinalConfig(assigned);
        SetState(UiState.Done);
        ResolveProxyGeosAsync();
        // The dialog appears only for a manual run that left apps unconnected while at least one
        // slot could not be read.
        if (manual && unconnected.Count > 0 && unreadable.Count > 0)
        {
            await ShowUnreadableSlotsAsync(Loc.T("Main_ConnectFailedManyTitle",string.Join(", ", unconnected.Select(a => a.Name))), unreadable).ConfigureAwait(true);
        }
    }
}
