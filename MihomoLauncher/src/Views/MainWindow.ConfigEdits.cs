/*
 * Handles user edits to the launcher's configuration and the engine's repair and reinstall. Before
 * an edit, the code records string signatures of the parts that matter: engine parameters, slots,
 * per-app routing, direct DNS and rule order. After the edit it compares them again and decides
 * how much runtime state to drop. A change to the engine itself, or an edit before any check has
 * run, clears every check result and re-arms the kill switch. Narrower edits drop only the
 * affected entries from _assignment, _workingApps and _proxySlot, then rewrite the final config.
 * Live edits from child windows pass through _liveEditGate, so only one snapshot-change-apply
 * sequence runs at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Wpf.Ui.Controls;
using WpfButton = System.Windows.Controls.Button;

namespace MihomoLauncher.Views
{
    public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>Остановить движок, скачать его заново, настроить автозапуск и поднять снова.</summary>
        private async Task<bool> ReinstallEngineAsync()
        {
            // The flag is tested and set before the first await, on the UI thread, so a second
            // click cannot start a parallel reinstall; the outer finally clears it on every exit
            // path, including early returns.
            if (_updating) return false;
            _updating = true;
            ShowUpdateProgress(Loc.T("Main_ReinstallEngineTitle"), Loc.T("Main_ReinstallStopping"));
            // -1 is passed before any download progress exists; the download callback supplies
            // real percentages, and -1 is set again once the download finishes.
            SetUpdatePercent(-1);
            MihomoLauncher.Services.Log.Info("Переустановка движка: начало.");
            try
            {
                try
                {
                    // Stop runs on the thread pool so the window stays responsive;
                    // ConfigureAwait(true) brings execution back to the UI thread, which the
                    // progress and dialog calls below need.
                    await Task.Run(() => { EngineShutdown.Stop(_config); }).ConfigureAwait(true);
                    // До 10 с ждём, пока процесс движка завершится; с шестой попытки снимаем его принудительно.
                    for (int i = 0; i < 20 && IsMihomoProcessRunning(); i++)
                    {
                        // Each pass waits 500 ms, so at most 20 passes take about 10 s. On pass
                        // index 5 (about 2.5 s in), EndTask is called once. If the process is
                        // still alive after pass 19, the reinstall continues anyway.
                        if (i == 5)
                            await Task.Run(() => { MihomoSetup.EndTask(); }).ConfigureAwait(true);
                        await Task.Delay(500).ConfigureAwait(true);
                    }
                    // An empty or whitespace-only path is replaced with the default target, so the
                    // download below always has a destination.
                    if ((_config.MihomoExePath ?? "").Trim().Length == 0)
                        _config.MihomoExePath = AppConfigStore.DefaultMihomoExeTarget;

                    SetUpdateDetail(Loc.T("Main_ResolvingVersion"));
                    var src = await UpdateService.ResolveMihomoSourceAsync(CancellationToken.None).ConfigureAwait(true);
                    // A null source becomes an exception, which the catch below turns into an
                    // error dialog showing this message.
                    if (src == null)
                        throw new Exception(Loc.T("Main_NoConnectionResolveEngine"));

                    SetUpdateDetail(Loc.T("Main_DownloadingMihomo", src.Label));
                    // The progress callback receives a percentage and updates both the bar and the
                    // detail text, which repeats the source label.
                    await UpdateService.UpdateMihomoAsync(_config, src.Version, src.ZipUrl, p =>
                    {
                        SetUpdatePercent(p);
                        SetUpdateDetail(Loc.T("Main_DownloadingMihomoPct", src.Label, p));
                    }, CancellationToken.None).ConfigureAwait(true);

                    SetUpdatePercent(-1);
                    SetUpdateDetail(Loc.T("Main_SettingUpAutostart"));
                    // The controller is rebuilt from the updated config so that later calls use
                    // the freshly installed binary's settings.
                    _mihomo = new MihomoController(_config);
                    // The secret is ensured before Save, so the saved config and the config
                    // written next both carry it.
                    MihomoSetup.EnsureSecret(_config);
                    AppConfigStore.Save(_config);
                    // A failure to write the armed config is swallowed; the autostart setup still
                    // runs.
                    try { _mihomo.WriteConfig(MihomoConfigBuilder.BuildArmed(_config)); } catch { }

                    // On failure, the progress overlay is hidden before the dialog, the detail is
                    // logged and shown, and false is returned; the finally block still resets
                    // _updating.
                    if (!MihomoSetup.InstallElevated(_config, out string detail))
                    {
                        HideUpdateProgress();
                        MihomoLauncher.Services.Log.Info("Переустановка движка: настройка автозапуска не прошла. " + detail);
                        await ShowDialog(Loc.T("Main_SetupFailTitle"), Loc.T("Main_SetupFailBody", detail)).ConfigureAwait(true);
                        return false;
                    }

                    SetUpdateDetail(Loc.T("Main_ReinstallStarting"));
                    // Counters from the previous engine are reset, so the new engine starts
                    // without inherited port-move and failure-log state.
                    _apiPortMoves = 0;
                    _engineFailLogged.Clear();
                    SetTitleCaption();
                    bool up = await EnsureMihomoRunningAsync(CancellationToken.None).ConfigureAwait(true);
                    // The kill switch is armed only when the engine answered; otherwise the user
                    // gets the no-start dialog below.
                    if (up) await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true);

                    HideUpdateProgress();
                    RefreshEngineState();
                    MihomoLauncher.Services.Log.Info("Переустановка движка: " + (up ? "готово, движок отвечает." : "движок установлен, но не ответил."));
                    StatusFoot.Text = up ? Loc.T("Main_FootEngineReinstalled") : Loc.T("Main_FootEngineLost");
                    if (!up)
                        await ShowDialog(Loc.T("Main_EngineNoStartTitle"), EngineNoStartBody()).ConfigureAwait(true);
                    return up;
                }
                catch (Exception ex)
                {
                    // Any failure in resolve, download or setup lands here: it is logged, the
                    // overlay is hidden, the exception message is shown and false is returned.
                    MihomoLauncher.Services.Log.Error("reinstall-engine", ex);
                    HideUpdateProgress();
                    await ShowDialog(Loc.T("Main_ReinstallFailTitle"), ex.Message).ConfigureAwait(true);
                    return false;
                }
            }
            finally
            {
                _updating = false;
                // The refresh is wrapped because it runs after an arbitrary failure, and an
                // exception here must not escape the finally.
                try { RefreshEngineState(); } catch { }
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Cancelling the token stops a running check. The state returns to Done if a check has
            // completed before, otherwise to Intro.
            try { _checkCts?.Cancel(); } catch { }
            SetState(_hasChecked ? UiState.Done : UiState.Intro);
            StatusFoot.Text = Loc.T("Main_FootStopped");
        }

        private async void OnInstallEngineClick(object sender, RoutedEventArgs e)
        {
            // This is an async void handler, so every await is wrapped in a local try/catch;
            // nothing above it observes its exceptions.
            if (_updating) return;
            // An engine that is ready but marked broken is repaired by a full reinstall; every
            // other case takes the install-if-missing path.
            if (_engineReady && _engineBroken)
            {
                try { await ReinstallEngineAsync().ConfigureAwait(true); } catch (Exception ex) { MihomoLauncher.Services.Log.Error("reinstall-engine-click", ex); }
                return;
            }

            // installed stays false when the install throws, so the success footer is set only
            // after a real install.
            bool installed = false;
            try
            {
                installed = await EnsureEngineInstalledAsync(CancellationToken.None).ConfigureAwait(true);
                if (installed)
                {
                    RefreshEngineState();
                    ShowUpdateProgress(Loc.T("Main_StartingEngineTitle"), Loc.T("Main_AlmostReady"));
                    try
                    {
                        // Starting and arming failures are logged separately so the progress
                        // overlay is still hidden afterwards.
                        bool up = await EnsureMihomoRunningAsync(CancellationToken.None).ConfigureAwait(true);
                        if (up) await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true);
                    }
                    catch (Exception ex) { MihomoLauncher.Services.Log.Error("install-engine-arm", ex); }
                    HideUpdateProgress();
                }
            }
            catch (Exception ex) { MihomoLauncher.Services.Log.Error("install-engine", ex); }
            RefreshEngineState();
            if (installed) StatusFoot.Text = Loc.T("Main_FootEngineInstalled");
        }

        private async void OnOpenVpnMatrix(object sender, RoutedEventArgs e)
        {
            try
            {
                // The lock prompt must pass before the matrix opens; a refusal leaves the config
                // untouched.
                if (!await LockPrompt.RequireAsync(this, _config).ConfigureAwait(true)) { return; }
                // Per-app routing signatures are captured before the dialog edits _config in
                // place, so they can be compared afterwards.
                var before = AppRoutingSignatures(_config);
                var dlg = new VpnMatrixWindow(_config) { Owner = this };
                if (dlg.ShowDialog() != true || dlg.Result == null) { return; }
                // The config is saved on every confirmed dialog, even when no routing signature
                // changed.
                AppConfigStore.Save(_config);
                bool changed = false;
                var after = AppRoutingSignatures(_config);
                // Only apps present before the edit are examined: an app whose signature differs
                // or that disappeared loses its assignment and working flag. Apps that are new
                // after the edit are not visited.
                foreach (var kv in before)
                {
                    if (!after.TryGetValue(kv.Key, out string s) || s != kv.Value)
                    { _assignment.Remove(kv.Key); _workingApps.Remove(kv.Key); changed = true; }
                }
                // When no signature changed, the running config is left as it is and no rewrite
                // happens.
                if (!changed) { return; }
                ApplyFinalConfig(CurrentAssignedProxies());
                RebuildTiles();
                ResolveProxyGeosAsync();
            }
            catch (Exception ex)
            {
                MihomoLauncher.Services.Log.Error("open-vpn-matrix", ex);
            }
        }

        private async void OnOpenSettings(object sender, RoutedEventArgs e)
        {
            try { await OpenSettingsAsync(false).ConfigureAwait(true); } catch (Exception ex) { MihomoLauncher.Services.Log.Error("open-settings", ex); }
        }

        /// <summary>
        /// Both list buttons open the same window and differ only in mode.
        /// </summary>
        private void OnOpenVpnList(object sender, RoutedEventArgs e) => OpenListsWindow(ListsWindow.Mode.Vpn);

        private void OnOpenRulesList(object sender, RoutedEventArgs e) => OpenListsWindow(ListsWindow.Mode.Rules);

        private void OpenListsWindow(ListsWindow.Mode mode)
        {
            try
            {
                // Passing CommitLiveEditAsync lets the lists window apply each edit through the
                // gated snapshot-and-apply path instead of saving on its own.
                var dlg = new ListsWindow(_config, mode, CommitLiveEditAsync) { Owner = this };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                MihomoLauncher.Services.Log.Error("open-lists-" + mode, ex);
            }
        }

        private async void OnOpenDns(object sender, RoutedEventArgs e)
        {
            try { await OpenSettingsAsync(true).ConfigureAwait(true); } catch (Exception ex) { MihomoLauncher.Services.Log.Error("open-settings-dns", ex); }
        }

        private void SyncDnsButton()
        {
            try
            {
                // DirectDns.Active returns the direct-DNS entries in use. Any entry colours the
                // icon green and lists each entry's Engine in the tooltip; with none, a fixed
                // colour and the "none" tooltip are used.
                var on = DirectDns.Active(_config);
                IcoDns.Foreground = on.Count > 0
                    ? Theme.AccentGreen
                    : new SolidColorBrush(Color.FromRgb(0xEA, 0xF1, 0xFF));
                BtnDns.ToolTip = on.Count > 0
                    ? Loc.T("Main_DnsTipOwn", string.Join(", ", on.Select(x => x.Engine)))
                    : Loc.T("Main_DnsTipNone");
            }
            catch (Exception ex) { MihomoLauncher.Services.Log.Error("dns-button", ex); }
        }

        private async Task OpenSettingsAsync(bool dnsOnly = false)
        {
            // The snapshot is taken before the dialog exists, so it reflects the config exactly as
            // it was before the edit.
            var before = TakeConfigSnap();

            var dlg = new SettingsWindow(_config, dnsOnly)
            {
                Owner = this,
                TileIcon = TileIconSmall,
                TileName = TileDisplayName
            };

            // Cancelling or returning a null result leaves _config, the controller and the engine
            // untouched.
            if (dlg.ShowDialog() == true && dlg.Result != null)
            {
                // The dialog's result replaces _config as a whole object, so the controller, log
                // store and version info are rebuilt from it below.
                _config = dlg.Result;
                AppConfigStore.Save(_config);
                _mihomo = new MihomoController(_config);
                Services.EngineLogStore.Instance.Start(_config);
                Services.VersionInfo.EngineExePath = _config.MihomoExePath ?? "";
                // A failure to read the version from the binary is ignored, so it does not block
                // applying the new settings.
                try { Services.VersionInfo.SyncEngineVersionFromBinary(); } catch { }
                SetTitleCaption();
                // The comparison against the snapshot decides whether to restart, rewrite the
                // config or only refresh the DNS.
                await ApplyConfigChangeAsync(before).ConfigureAwait(true);
                RebuildTiles();
            }
        }

        /// <summary>Снимок настроек до изменения — чтобы понять, что менялось, и не трогать лишнего.</summary>
        private ConfigSnap TakeConfigSnap()
        {
            // Slots and Apps are fresh dictionaries built by the methods below, so later edits to
            // _config do not alter the snapshot.
            return new ConfigSnap
            {
                Routing = RoutingSignature(_config),
                Engine = EngineSignature(_config),
                Slots = SlotSignatures(_config),
                Apps = AppRoutingSignatures(_config),
                Dns = DirectDns.Signature(_config),
                Order = RuleOrder(_config)
            };
        }

        internal async Task CommitLiveEditAsync(Func<Task> change)
        {
            // The gate makes concurrent live edits queue. Without it, a second edit could take its
            // snapshot halfway through the first one's change, and a difference would be missed.
            await _liveEditGate.WaitAsync().ConfigureAwait(true);
            try
            {
                // The order matters: snapshot, change, save, then apply. Applying before the
                // change would compare identical states.
                var before = TakeConfigSnap();
                await change().ConfigureAwait(true);
                AppConfigStore.Save(_config);
                await ApplyConfigChangeAsync(before).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MihomoLauncher.Services.Log.Error("live-edit", ex);
                // The exception is rethrown after logging so the calling window can report it; the
                // gate is still released in finally.
                throw;
            }
            finally
            {
                _liveEditGate.Release();
            }
        }

        /// <summary>
        /// Сравнение до/после правки настроек → затронутое применяется без рестарта,
        /// кроме случая, когда менялся сам движок.
        /// </summary>
        private async Task ApplyConfigChangeAsync(ConfigSnap before)
        {
            var beforeEngine = before.Engine;
            var beforeSlots = before.Slots;
            var beforeApps = before.Apps;
            var beforeDns = before.Dns;
            var beforeRouting = before.Routing;
            var beforeOrder = before.Order;

            // When the routing signature is unchanged, only the direct-DNS branch below can act.
            if (RoutingSignature(_config) != beforeRouting)
            {
                // Изменились параметры движка (порт, путь, секрет) или проверок ещё не было
                if (EngineSignature(_config) != beforeEngine || !_hasChecked)
                {
                    // Результаты проверки всех прокси сбрасываются, движок перезапускается.
                    _workingApps.Clear();
                    _assignment.Clear();
                    _proxySlot.Clear();
                    _proxyGeo.Clear();
                    VpnStatus.Clear();
                    // Arming errors are ignored so the UI synchronisation after this branch still
                    // runs.
                    try { await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true); } catch { }
                }
                else
                {
                    // Только Ids действительно добавленных/удалённых слотов (не размер списка):
                    // иначе любая другая правка слотов насильно сбрасывала все выборы в ALL.
                    var afterSlots = SlotSignatures(_config);
                    // Added slots are Ids that exist now and did not before. They are passed as
                    // ignoreSlots so that merely adding a slot does not change app signatures.
                    // Example: slots {a,b} grow to {a,b,c}, and an app's order goes from a,b to
                    // a,b,c; with c ignored, both signatures read "a,b,", so the app keeps its
                    // assignment.
                    var addedSlots = new HashSet<string>(
                        afterSlots.Keys.Where(k => !beforeSlots.ContainsKey(k)), StringComparer.Ordinal);
                    var afterApps = AppRoutingSignatures(_config, addedSlots);

                    // Apps whose signature changed or that were removed lose their assignment and
                    // working flag. Apps added since the snapshot have no before entry and are
                    // skipped.
                    foreach (var kv in beforeApps)
                    {
                        if (!afterApps.TryGetValue(kv.Key, out string s) || s != kv.Value)
                        { _assignment.Remove(kv.Key); _workingApps.Remove(kv.Key); }
                    }

                    // Слот изменился или удалён — его выбранный прокси проверяется заново,
                    // иначе приложение висело дальше с устаревшим выбором.
                    var changedSlots = ChangedSlotIds(beforeSlots, SlotSignatures(_config));
                    // A removed slot also counts as changed, so proxies from removed slots are
                    // purged here as well.
                    if (changedSlots.Count > 0)
                    {
                        // _assignment maps an app Id to a proxy name, and _proxySlot maps that
                        // name to its slot info. The ToList copy allows removing entries during
                        // the loop.
                        foreach (var kv in _assignment.ToList())
                            if (_proxySlot.TryGetValue(kv.Value, out var pinfo) && pinfo != null && pinfo.Id != null && changedSlots.Contains(pinfo.Id)) { _assignment.Remove(kv.Key); _workingApps.Remove(kv.Key); }
                        // Proxy names from changed slots are collected into a list first, then
                        // removed from the slot, parsed-proxy and geo caches, so they are parsed
                        // and located again later.
                        foreach (var name in _proxySlot.Where(kv => kv.Value?.Id != null && changedSlots.Contains(kv.Value.Id)).Select(kv => kv.Key).ToList()) { _proxySlot.Remove(name); _parsedProxy.Remove(name); _proxyGeo.Remove(name); }
                    }

                    // Имена и номера слотов у прокси обновляются по текущему списку слотов.
                    var slots = _config.VpnSlots ?? new List<VpnSlot>();
                    // Number is the slot's 1-based position in VpnSlots: a slot at index 0 gets
                    // Number 1. Proxies whose slot Id is not found keep their old values.
                    foreach (var info in _proxySlot.Values)
                    {
                        if (info?.Id == null) continue;
                        var slot = slots.FirstOrDefault(x => x != null && x.Id == info.Id);
                        if (slot != null) { info.Name = slot.Name; info.Number = slots.IndexOf(slot) + 1; }
                    }

                    // The final config is rebuilt from the assignments that survived the removals
                    // above.
                    ApplyFinalConfig(CurrentAssignedProxies());
                }
            }
            else
            {
                // Изменился только DNS для прямого трафика — применяется к работающему движку.
                if (DirectDns.Signature(_config) != beforeDns) ReapplyLiveConfig("DNS для прямого трафика");
            }

            // These refreshes run after either branch. The state stays Checking while a check
            // runs, otherwise it becomes Done if a check has completed and Idle if not.
            SyncDnsButton();
            SetState(_state == UiState.Checking ? UiState.Checking : _hasChecked ? UiState.Done : UiState.Idle);
            SyncFirewallSoon();
            MihomoLauncher.Services.EngineLogStore.Instance.RefreshRules(_config);
            RefreshEngineState();

            // Изменился порядок правил — конфиг переписывается отдельно.
            if (RuleOrder(_config) != beforeOrder) ApplyRuleOrder();
        }

        /// <summary>Порядок правил с VPN: Id приложений через «|».</summary>
        private static string RuleOrder(AppConfig cfg)
            => string.Join("|", (cfg?.Apps ?? new List<AppEntry>()).Where(a => a != null && a.RequiresVpn).Select(a => a.Id));

        /// <summary>
        /// An async void method called without await, so its exceptions are logged here.
        /// </summary>
        private async void ApplyRuleOrder()
        {
            try
            {
                // During a check or a reconnect, the reorder is skipped here; the config those
                // processes write later reflects the current order.
                if (_state == UiState.Checking || _reconnectingId != null) return;
                MihomoLauncher.Services.Log.Info("Порядок правил изменён — конфиг переписан.");
                // Before any check there are no assignments to keep, so arming the kill switch
                // replaces rewriting the final config.
                if (!_hasChecked)
                {
                    await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true);
                    return;
                }
                ApplyFinalConfig(CurrentAssignedProxies());
            }
            catch (Exception ex) { MihomoLauncher.Services.Log.Error("apply-rule-order", ex); }
        }
        /// <summary>
        /// Freeze makes the brush unmodifiable, which WPF requires before a brush can be shared
        /// across threads and which lets it skip change tracking.
        /// </summary>
        private static SolidColorBrush FrozenBrush(byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromRgb(r, g, b));
            br.Freeze();
            return br;
        }

        private async void DeleteTile(Models.AppEntry entry)
        {
            try
            {
                // Built-in tiles and entries already gone from the list are ignored without a
                // prompt.
                if (entry == null || entry.IsBuiltIn || !_config.Apps.Contains(entry)) return;
                bool yes = await OverlayDialog.ConfirmAsync(this,
                    Loc.T("Main_DelTileTitle", entry.Name), Loc.T("Main_DelTileBody"),
                    Loc.T("Set_BtnDelete"), Loc.T("Set_BtnCancel"),
                    ControlAppearance.Danger).ConfigureAwait(true);
                if (!yes) return;
                if (!await LockPrompt.RequireAsync(this, _config).ConfigureAwait(true)) return;
                // The list is checked again because the confirmation and the lock prompt are
                // awaits, during which the entry may have been removed.
                if (!_config.Apps.Contains(entry)) return;

                // Removal goes through CommitLiveEditAsync, so change detection drops the deleted
                // app's state and the engine config is rewritten.
                await CommitLiveEditAsync(() =>
                {
                    _config.Apps.Remove(entry);
                    return Task.CompletedTask;
                }).ConfigureAwait(true);
                // The tile's pick entry is removed by Id after the commit; this only runs when the
                // commit did not throw.
                _platePick.Remove(entry.Id);

                MihomoLauncher.Services.Log.Info("Плитка «" + entry.Name + "» удалена вместе с правилом (корзина на плитке).");
                RebuildTiles();
            }
            catch (Exception ex)
            {
                MihomoLauncher.Services.Log.Error("tile-delete", ex);
                try { await OverlayDialog.MessageAsync(this, Loc.T("Set_Error"), ex.Message, "OK").ConfigureAwait(true); } catch { }
            }
        }

        private async void OpenRuleEditor(Models.AppEntry entry)
        {
            try
            {
                if (entry == null) { return; }
                if (!await LockPrompt.RequireAsync(this, _config).ConfigureAwait(true)) { return; }
                // The index is captured before the dialog, because the dialog returns a new object
                // that replaces the entry at that position.
                int idx = _config.Apps.IndexOf(entry);
                if (idx < 0) { return; }
                // Two signatures are taken: the full routing one decides whether anything needs
                // applying, and the global one decides between a full reset and a per-app reset.
                string before = RoutingSignature(_config);
                string beforeGlobal = GlobalRoutingSignature(_config);

                var dlg = new EditRuleDialog(entry, _config.VpnSlots) { Owner = this };
                if (dlg.ShowDialog() != true || dlg.Result == null) { return; }
                _config.Apps[idx] = dlg.Result;
                AppConfigStore.Save(_config);
                MihomoLauncher.Services.EngineLogStore.Instance.RefreshRules(_config);
                SyncFirewallSoon();
                // Three outcomes: no check yet means the kill switch is armed; a global change
                // means everything is reset and re-armed; otherwise only this app's check result
                // is dropped.
                if (RoutingSignature(_config) != before) // CheckUrl / P / S / слоты приложения — среди сигнатуры
                {
                    if (!_hasChecked)
                    { try { await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true); } catch { } }
                    else if (GlobalRoutingSignature(_config) != beforeGlobal)
                    {
                        // Глобальные параметры (исполняемый Mihomo, API, секрет, слоты) — сбросить и перезапустить.
                        _workingApps.Clear();
                        _assignment.Clear();
                        _proxySlot.Clear();
                        _proxyGeo.Clear();
                        VpnStatus.Clear();
                        try { await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true); } catch { }
                    }
                    else
                    {
                        // Только эта правка: сбросить её проверку и переписать конфиг. Остальные приложения не трогаем.
                        _assignment.Remove(entry.Id);
                        _workingApps.Remove(entry.Id);
                        ApplyFinalConfig(CurrentAssignedProxies());
                    }
                }
                // Tiles are rebuilt even when routing did not change, because the name or display
                // fields may have been edited.
                RebuildTiles();
            }
            catch (Exception ex)
            {
                MihomoLauncher.Services.Log.Error("rule-editor", ex);
            }
        }

        private void StartBlock(Models.AppEntry entry)
        {
            // Only rules in no-node mode can be switched to blocking; other entries return without
            // changes.
            if (entry == null || !entry.IsNoNodeMode) return;
            _assignment.Remove(entry.Id);
            _workingApps.Remove(entry.Id);
            // Auto-connect is turned on with reason "block", so the rule is marked to stay
            // applied, and its assignment is dropped first so the rebuilt config places it without
            // a proxy.
            SetAutoConnect(entry, true, "block");
            MihomoLauncher.Services.Log.Info("Плитка «" + entry.Name + "»: «Блокировать» включено.");
            try
            {
                ApplyFinalConfig(CurrentAssignedProxies());
                // Existing connections of the app are closed, so the block also affects
                // connections opened earlier.
                CloseConnectionsFor(new[] { entry });
            }
            catch (Exception ex) { MihomoLauncher.Services.Log.Error("start-block", ex); }
            RebuildTiles();
            StatusFoot.Text = "";
        }

        private void DisconnectOneRule(Models.AppEntry entry)
        {
            if (entry == null || !entry.RequiresVpn) return;
            // Auto-connect is turned off first, so the rule stays disconnected even if the return
            // below is taken.
            SetAutoConnect(entry, false, "disconnect-one");
            // A reconnect in progress for this rule is stopped by cancelling its check; the rest
            // is left to that check's cancellation handling.
            if (_reconnectingId == entry.Id)
            {
                try { _checkCts?.Cancel(); } catch { }
                StatusFoot.Text = "";
                return;
            }

            // A rule counts as connected when it has an assigned proxy, is marked working, or runs
            // in no-node mode.
            bool connected = _assignment.ContainsKey(entry.Id) || _workingApps.Contains(entry.Id) || entry.IsNoNodeMode;
            // While a check runs, or when the rule is not connected, only the tiles and banner are
            // refreshed; the engine config is not rewritten.
            if (_reconnectingId == entry.Id || _state == UiState.Checking || !connected)
            {
                RebuildTiles();
                if (_state == UiState.Done) UpdateDoneBanner();
                StatusFoot.Text = "";
                return;
            }

            _assignment.Remove(entry.Id);
            _workingApps.Remove(entry.Id);
            // The config is rewritten without this app, and its open connections are closed, so
            // traffic stops at once.
            ApplyFinalConfig(CurrentAssignedProxies());
            CloseConnectionsFor(new[] { entry });
            RebuildTiles();
            if (_state == UiState.Done) UpdateDoneBanner();
            StatusFoot.Text = "";
            ResolveProxyGeosAsync();
        }

        /// <summary>Подпись параметров движка: исполняемый Mihomo, рабочая папка, API, секрет, порт.</summary>
        private static string EngineSignature(AppConfig c)
        {
            if (c == null) return "";
            return string.Join("|", c.MihomoExePath, c.MihomoWorkDir, c.MihomoApiAddr, c.MihomoSecret, c.MixedPort.ToString());
        }

        private static Dictionary<string, string> SlotSignatures(AppConfig c)
        {
            // Keyed by slot Id with value "Kind:Value:Enabled", for example "1:abc:True". Null
            // slots and slots without an Id are skipped, and with duplicate Ids the last slot
            // wins.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var s in c?.VpnSlots ?? new List<VpnSlot>())
                if (s != null && s.Id != null)
                    d[s.Id] = ((int)s.Kind) + ":" + s.Value + ":" + s.Enabled.ToString();
            return d;
        }

        /// <summary>Id слотов, чьё содержимое поменялось или которые исчезли между снимками.</summary>
        private static HashSet<string> ChangedSlotIds(Dictionary<string, string> before, Dictionary<string, string> after)
        {
            // Only Ids from before are checked. Example: before {a:"0:x:True", b:"0:y:True"},
            // after {a:"0:z:True"} gives {a, b}; an Id that is new after is never reported.
            var changed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var kv in before)
                if (!after.TryGetValue(kv.Key, out string v) || v != kv.Value) changed.Add(kv.Key);
            return changed;
        }

        private static string GlobalRoutingSignature(AppConfig c)
        {
            // Engine fields come first, then "||", then every slot sorted by Id with ordinal
            // comparison, so reordering slots alone does not change this signature.
            if (c == null) return "";
            var sb = new System.Text.StringBuilder();
            sb.Append(c.MihomoExePath).Append('|').Append(c.MihomoWorkDir).Append('|')
              .Append(c.MihomoApiAddr).Append('|').Append(c.MihomoSecret).Append('|').Append(c.MixedPort).Append("||");
            foreach (var s in (c.VpnSlots ?? new List<VpnSlot>()).OrderBy(x => x.Id, StringComparer.Ordinal))
                sb.Append(s.Id).Append(':').Append((int)s.Kind).Append(':').Append(s.Value).Append(':').Append(s.Enabled).Append(';');
            return sb.ToString();
        }

        private static void AppendAppRouting(System.Text.StringBuilder sb, AppEntry a,
                                             HashSet<string> ignoreSlots = null)
        {
            // Each field is followed by ':'. Programs contribute path and AUMID, while sites
            // contribute only their URL and the number of rule items, so both list order and
            // content count.
            sb.Append(a.RequiresVpn).Append(':').Append(a.CheckUrl).Append(':')
              .Append(a.KillSwitch).Append(':').Append(a.SkipCheck).Append(':')
              .Append(a.Block).Append(':');
            // Null program and site lists are treated as empty, so a null list and an empty list
            // produce the same signature.
            foreach (var p in a.Programs ?? new List<RuleProgram>())
                sb.Append('P').Append(p.Path).Append('/').Append(p.Aumid).Append(',');
            foreach (var s in a.Sites ?? new List<RuleSite>())
                sb.Append('S').Append(s.Url).Append('/').Append(s.RuleItems?.Count ?? 0).Append(',');
            sb.Append(':');
            // Disabled slot Ids are sorted, so their order does not matter; Ids in ignoreSlots are
            // left out so that newly added slots do not alter the result.
            foreach (var d in (a.DisabledVpnSlotIds ?? new List<string>()).OrderBy(x => x, StringComparer.Ordinal))
                if (ignoreSlots == null || !ignoreSlots.Contains(d))
                    sb.Append(d).Append(',');
            // Порядок слотов.
            sb.Append(':');
            // The slot order is appended unsorted, because here the order itself is part of the
            // routing.
            foreach (var s in a.VpnSlotOrder ?? new List<string>())
                if (ignoreSlots == null || !ignoreSlots.Contains(s))
                    sb.Append(s).Append(',');
            // Привязка к сетевым картам.
            sb.Append(':').Append(a.LockNic).Append(':');
            // Interfaces are passed through NetCards.Clean before being appended, so the signature
            // reflects the cleaned list.
            foreach (string nic in NetCards.Clean(a.Interfaces)) sb.Append(nic).Append(',');
        }

        private static Dictionary<string, string> AppRoutingSignatures(AppConfig c,
                                                                         HashSet<string> ignoreSlots = null)
        {
            // Keyed by app Id; with duplicate Ids the later app overwrites the earlier one's
            // signature.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var a in c?.Apps ?? new List<AppEntry>())
            {
                var sb = new System.Text.StringBuilder();
                AppendAppRouting(sb, a, ignoreSlots);
                d[a.Id] = sb.ToString();
            }
            return d;
        }
    }
}
