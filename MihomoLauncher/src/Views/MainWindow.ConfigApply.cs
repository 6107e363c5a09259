/*
 * Applies the user's per-app routing rules to the running proxy engine and keeps the saved config
 * consistent around that. The map _assignment (app id to proxy name) is the shared state most
 * methods read. ApplyFinalConfig builds the engine config from it, reloads the engine, and, once
 * the reload succeeds, cuts connections of apps whose proxy differs from _appliedAssignment.
 * Before any check has run, the armed kill-switch config is written instead. Background tasks
 * repair Store-app paths, fetch icons, refresh remote rule lists, migrate rule-list URLs and fetch
 * the ASN database, and each one saves the config or rebuilds tiles only when something actually
 * changed.
 */
using System.Windows;
using System.Collections.Generic;
using MihomoLauncher.Services;
using MihomoLauncher.Models;

namespace MihomoLauncher.Views {
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow {
	private async System.Threading.Tasks.Task AutoConnectAtStartupAsync() {
		// Waits at most 90 seconds for a network, polling every 3 seconds, which is about 30
		// polls. After the deadline it continues anyway.
		System.DateTime deadline = System.DateTime.UtcNow.AddSeconds(90.0);
		while (!NetworkUp() && System.DateTime.UtcNow < deadline) {
			await System.Threading.Tasks.Task.Delay(3000).ConfigureAwait(continueOnCapturedContext: true);
		}
		// Only apps marked both RequiresVpn and AutoConnect count. If there are none, an empty
		// assignment after the first attempt is accepted and the loop stops.
		bool anyVpnRule = System.Linq.Enumerable.Any(_config.Apps ?? new System.Collections.Generic.List<AppEntry>(), (AppEntry a) => a != null && a.RequiresVpn && a.AutoConnect);
		for (int attempt = 1; attempt <= 2; attempt++) {
			// The first attempt waits with NodeUpWaitColdSeconds and the retry waits with
			// NodeUpWaitSeconds.
			await RunCheckFlowAsync(attempt != 1 ? NodeUpWaitSeconds : NodeUpWaitColdSeconds).ConfigureAwait(continueOnCapturedContext: true);
			Log.Info("Автозапуск: подключение (попытка " + attempt + ") — правил через VPN: " + _assignment.Count);
			// Stops as soon as at least one rule got a proxy, or when there is no auto-connect VPN
			// rule to wait for.
			if (_assignment.Count > 0 || !anyVpnRule) {
				break;
			}
			// The retry and its 30-second pause happen only while the window is hidden. A visible
			// window breaks out after the first attempt.
			if (attempt == 1 && _hidden) {
				await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(30.0)).ConfigureAwait(continueOnCapturedContext: true);
			}
			if (!_hidden) {
				break;
			}
		}
	}
	private static bool NetworkUp() {
		try {
			return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
		} catch {
			// A failure to query network interfaces counts as network up, so startup does not sit
			// through the full 90-second wait on that error.
			return true;
		}
	}
	private async void OnCheck(object sender, RoutedEventArgs e) {
		bool changed = false;
		// Becomes true when some VPN rule exists that is not an all-traffic rule.
		bool hasEnabledVpn = System.Linq.Enumerable.Any(_config.Apps ?? new System.Collections.Generic.List<AppEntry>(), (AppEntry a) => a != null && a.RequiresVpn && !a.IsAllTraffic);
		foreach (AppEntry app in _config.Apps ?? new System.Collections.Generic.List<AppEntry>()) {
			// Switches on AutoConnect for each VPN rule that is off and not already working.
			// All-traffic rules are included only when no other VPN rule exists. Example: with
			// rule A (specific sites) and rule B (all traffic), both off, only A is switched on.
			if (app != null && app.RequiresVpn && (!app.IsAllTraffic || !hasEnabledVpn) && !app.AutoConnect && !_workingApps.Contains(app.Id)) {
				app.AutoConnect = true;
				changed = true;
			}
		}
		if (changed) {
			SaveRuleSwitches("connect-all");
		}
		await RunCheckFlowAsync(NodeUpWaitSeconds, true);
	}
	private async System.Threading.Tasks.Task ResolveProxyGeosAsync() {
		try {
			// Collects the distinct assigned proxies whose slot info has a non-blank server, so
			// each proxy is looked up once rather than once per app.
			System.Collections.Generic.List<string> names = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Distinct(_assignment.Values), delegate(string p) {
				ProxySlotInfo value;
				return _proxySlot.TryGetValue(p, out value) && !string.IsNullOrWhiteSpace(value?.Server);
			}));
			bool changed = false;
			foreach (string proxy in names) {
				// Results are cached in _proxyGeo. An empty lookup result is not stored, so that
				// proxy is tried again on the next call.
				if (!_proxyGeo.ContainsKey(proxy)) {
					string text = (await GeoIpService.LookupHostAsync(_proxySlot[proxy].Server).ConfigureAwait(continueOnCapturedContext: true))?.Display;
					if (!string.IsNullOrEmpty(text)) {
						_proxyGeo[proxy] = text;
						changed = true;
					}
				}
			}
			if (changed) {
				RebuildTiles();
			}
		}
		catch {
		}
	}
	private async System.Threading.Tasks.Task AutoHealStoreAppsAsync() {
		try {
			// Candidates are programs under a WindowsApps path that either have no AUMID or whose
			// file no longer exists on disk.
			List<RuleProgram> candidates = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(System.Linq.Enumerable.Where(_config.Apps, (AppEntry a) => a != null), (AppEntry a) => a.Programs ?? new System.Collections.Generic.List<RuleProgram>()), (RuleProgram p) => p != null && !string.IsNullOrEmpty(p.Path) && p.Path.IndexOf("\\WindowsApps\\", System.StringComparison.OrdinalIgnoreCase) >= 0 && (string.IsNullOrEmpty(p.Aumid) || !System.IO.File.Exists(p.Path))));
			if (candidates.Count == 0) {
				return;
			}
			List<StoreApp> installed = await System.Threading.Tasks.Task.Run(() => StoreApps.Query()).ConfigureAwait(continueOnCapturedContext: true);
			if (installed.Count == 0) {
				return;
			}
			// Keys installed apps by package family, ignoring case. When several entries share a
			// family, the first one returned wins.
			Dictionary<string, StoreApp> byFamily = System.Linq.Enumerable.ToDictionary(System.Linq.Enumerable.GroupBy(installed, (StoreApp a) => a.Family, System.StringComparer.OrdinalIgnoreCase), (System.Linq.IGrouping<string, StoreApp> g) => g.Key, (System.Linq.IGrouping<string, StoreApp> g) => System.Linq.Enumerable.First(g), System.StringComparer.OrdinalIgnoreCase);
			bool changed = false;
			foreach (RuleProgram program in candidates) {
				string family = StoreApps.FamilyFromPath(program.Path);
				// Programs whose path yields no family, or whose family is not installed, are left
				// unchanged.
				if (!string.IsNullOrEmpty(family) && byFamily.TryGetValue(family, out var storeApp)) {
					if (program.Aumid != storeApp.Aumid) {
						program.Aumid = storeApp.Aumid;
						changed = true;
					}
					// The path is replaced only when the installed entry reports an executable; an
					// empty Exe keeps the old path.
					if (!string.IsNullOrEmpty(storeApp.Exe) && program.Path != storeApp.Exe) {
						program.Path = storeApp.Exe;
						changed = true;
					}
				}
			}
			if (changed) {
				AppConfigStore.Save(_config);
				RebuildTiles();
			}
		}
		catch {
		}
	}
	private async System.Threading.Tasks.Task EnsureAutoIconsAsync(bool checkServer = true) {
		try {
			List<AppEntry> apps = System.Linq.Enumerable.ToList(_config.Apps);
			// The fetch runs on a thread-pool thread over a copy of the app list. Only a true
			// result leads to a save and a tile rebuild.
			if (await System.Threading.Tasks.Task.Run(() => IconFetcher.EnsureAsync(apps, System.Threading.CancellationToken.None, checkServer)).ConfigureAwait(continueOnCapturedContext: true)) {
				AppConfigStore.Save(_config);
				RebuildTiles();
			}
		}
		catch {
		}
	}
	private async System.Threading.Tasks.Task RefreshLinkRulesAsync() {
		try {
			List<RuleSite> due = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(System.Linq.Enumerable.Where(_config.Apps, (AppEntry a) => a != null), (AppEntry a) => a.Sites ?? new System.Collections.Generic.List<RuleSite>()), (RuleSite s) => ClashRuleService.ShouldRefresh(s)));
			if (due.Count == 0) {
				return;
			}
			bool changed = false;
			foreach (RuleSite site in due) {
				// Each site refreshes on its own, so a failing site is skipped and the rest still
				// run. A single successful refresh is enough to mark the config changed.
				try {
					await System.Threading.Tasks.Task.Run(() => ClashRuleService.RefreshAsync(site)).ConfigureAwait(continueOnCapturedContext: true);
					changed = true;
				}
				catch {
				}
			}
			if (!changed) {
				return;
			}
			AppConfigStore.Save(_config);
			// After saving, pushes the refreshed lists to the engine.
			await ApplyRuleListChangesAsync().ConfigureAwait(continueOnCapturedContext: true);
		}
		catch {
		}
	}
	private async System.Threading.Tasks.Task ApplyRuleListChangesAsync() {
		try {
			// Nothing is applied if the engine cannot be brought up.
			if (!(await EnsureMihomoRunningAsync(System.Threading.CancellationToken.None).ConfigureAwait(continueOnCapturedContext: true))) {
				return;
			}
			// After a check, the full config is built from the current assignment. Before any
			// check, only the armed kill-switch config is written.
			if (_hasChecked) {
				ApplyFinalConfig(CurrentAssignedProxies());
			} else {
				await ArmKillSwitchAsync(System.Threading.CancellationToken.None).ConfigureAwait(continueOnCapturedContext: true);
			}
		}
		catch {
		}
	}
	private void MigrateTemplateUrls() {
		try {
			int switched = 0;
			// Walks every site of every non-null app and rewrites each rule-list URL that
			// BlackMatrixCatalog.MigrateUrl maps to a different string. The ordinal comparison
			// means even a change in letter case counts.
			foreach (RuleSite s in System.Linq.Enumerable.SelectMany(System.Linq.Enumerable.Where(_config.Apps, (AppEntry a) => a != null), (AppEntry a) => a.Sites ?? new System.Collections.Generic.List<RuleSite>())) {
				if (s != null && s.HasRuleList) {
					string migrated = BlackMatrixCatalog.MigrateUrl(s.ClashRuleUrl);
					if (!string.Equals(migrated, s.ClashRuleUrl, System.StringComparison.Ordinal)) {
						Log.Info("Шаблон: " + s.ClashRuleUrl + " → " + migrated);
						s.ClashRuleUrl = migrated;
						// Clears the stored fetch time, since it belonged to the old address.
						s.RuleFetchedUtc = "";
						switched++;
					}
				}
			}
			if (switched != 0) {
				AppConfigStore.Save(_config);
				Log.Info("Шаблоны: " + switched + " адрес(ов) переведено на api.torvelio.dev.");
			}
		}
		catch (System.Exception ex) {
			Log.Error("template-url-migrate", ex);
		}
	}
	private async System.Threading.Tasks.Task EnsureAsnDbAsync() {
		try {
			if (_mihomo == null) {
				return;
			}
			// Set when some site rule contains an item starting with IP-ASN, matched without
			// regard to case.
			bool needed = System.Linq.Enumerable.Any(System.Linq.Enumerable.SelectMany(System.Linq.Enumerable.Where(_config.Apps, (AppEntry a) => a != null), (AppEntry a) => a.Sites ?? new System.Collections.Generic.List<RuleSite>()), (RuleSite s) => s?.RuleItems != null && System.Linq.Enumerable.Any(s.RuleItems, (string i) => (i ?? "").StartsWith("IP-ASN,", System.StringComparison.OrdinalIgnoreCase)));
			// This is read before the ensure call. A reapply happens only when the file was
			// missing, the call returns true, and some rule needs it.
			bool had = System.IO.File.Exists(System.IO.Path.Combine(_mihomo.WorkDir, "ASN.mmdb"));
			if (await System.Threading.Tasks.Task.Run(() => UpdateService.EnsureAsnDbAsync(_mihomo.WorkDir)).ConfigureAwait(continueOnCapturedContext: true) && !had && needed) {
				await ApplyRuleListChangesAsync().ConfigureAwait(continueOnCapturedContext: true);
			}
		}
		catch (System.Exception ex) {
			Log.Error("asn-db", ex);
		}
	}
	private async System.Threading.Tasks.Task<ParsedProxy> ParseSlotAsync(VpnSlot slot, int number, System.Threading.CancellationToken ct) {
		ParsedProxy parsed = ProxyParsers.Parse(slot, number);
		// Only provider results with a URL go through subscription preparation. A non-null error
		// marks the parse as failed with that message, while cancellation leaves the result as it
		// was.
		if (parsed.Ok && parsed.IsProvider && !string.IsNullOrEmpty(parsed.ProviderUrl)) {
			try {
				string error = await SubscriptionPolicy.PrepareAsync(_config, parsed, ct).ConfigureAwait(continueOnCapturedContext: true);
				if (error != null) {
					parsed.Ok = false;
					parsed.Error = error;
				}
			}
			catch (System.OperationCanceledException) {
			}
		}
		return parsed;
	}
	private static string LauncherProcessName() {
		try {
			string name = System.Diagnostics.Process.GetCurrentProcess().MainModule?.ModuleName;
			if (!string.IsNullOrEmpty(name)) {
				return name;
			}
		}
		catch {
		}
		// Falls back to a fixed executable name when the main module name cannot be read or is
		// empty.
		return "Mihomo Launcher.exe";
	}
	private void ApplyFinalConfig(System.Collections.Generic.List<ParsedProxy> usedProxies, string reason = null, bool force = false, System.Collections.Generic.IEnumerable<AppEntry> alsoCut = null) {
		List<AppEntry> vpnApps = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_config.Apps, (AppEntry a) => a.RequiresVpn));
		System.Collections.Generic.HashSet<string> liveProxyNames = new System.Collections.Generic.HashSet<string>(_assignment.Values);
		// Only parsed proxies that some rule is currently assigned to go into the config; the rest
		// of usedProxies is dropped.
		List<ParsedProxy> liveProxies = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(usedProxies, (ParsedProxy p) => liveProxyNames.Contains(p.ProxyName)));
		// Holds the apps whose proxy differs from the last applied state, plus each alsoCut app
		// not already listed.
		List<AppEntry> moved = MovedSinceLastApply();
		foreach (AppEntry extra in alsoCut ?? System.Linq.Enumerable.Empty<AppEntry>()) {
			if (extra != null && !moved.Contains(extra)) {
				moved.Add(extra);
			}
		}
		List<RuleDef> rules = BuildVpnRules(vpnApps, _assignment);
		try {
			bool changed = _mihomo.WriteConfig(MihomoConfigBuilder.Build(_config, liveProxies, rules));
			// The engine reloads when WriteConfig reports a changed file or when force is set.
			if (changed || force) {
				System.Threading.Tasks.Task<bool> applied = _mihomo.ReloadAsync(System.Threading.CancellationToken.None, reason ?? "применение правил");
				if (moved.Count > 0) {
					// This continuation is not awaited. Connections are cut only when the reload
					// completes with true, so apps keep their existing routes if the engine
					// rejects the new config.
					applied.ContinueWith(delegate(System.Threading.Tasks.Task<bool> t) {
						if (t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && t.Result) {
							CloseConnectionsFor(moved);
						} else {
							Log.Info("Соединения не разрывались: движок не принял новый конфиг, правила остались на старом маршруте.");
						}
					});
				}
			}
			// Records the assignment even when no reload happened, and before the reload result is
			// known. If writing throws, this is skipped, so the next apply still sees those apps
			// as moved.
			RememberAppliedAssignment();
		}
		catch (System.Exception ex) {
			Log.Error("apply-final-config", ex);
		}
		// The status is published on every path, including after an exception.
		PublishVpnStatus();
	}
	private System.Collections.Generic.List<AppEntry> MovedSinceLastApply() {
		List<AppEntry> moved = new System.Collections.Generic.List<AppEntry>();
		foreach (AppEntry app in _config.Apps ?? new System.Collections.Generic.List<AppEntry>()) {
			if (app == null || string.IsNullOrEmpty(app.Id)) {
				continue;
			}
			string now = (_assignment.TryGetValue(app.Id, out var nowProxy) ? nowProxy : null);
			string applied = (_appliedAssignment.TryGetValue(app.Id, out var appliedProxy) ? appliedProxy : null);
			// An app counts as moved when it gained, lost or switched a proxy. Example: applied
			// "p1" and now null means moved; null in both means not moved.
			if ((applied != null || now != null) && !string.Equals(applied, now, System.StringComparison.Ordinal)) {
				moved.Add(app);
			}
		}
		return moved;
	}
	private void RememberAppliedAssignment() {
		// Replaces the snapshot completely, so apps dropped from the assignment also disappear
		// from the applied state.
		_appliedAssignment.Clear();
		foreach (System.Collections.Generic.KeyValuePair<string, string> kv in _assignment) {
			_appliedAssignment[kv.Key] = kv.Value;
		}
	}
	private async System.Threading.Tasks.Task ArmKillSwitchAsync(System.Threading.CancellationToken ct = default) {
		try {
			// The armed config is written even when the API is unreachable. Only the reload and
			// the cutting of connections need the API.
			bool changed = _mihomo.WriteConfig(MihomoConfigBuilder.BuildArmed(_config));
			if (!(await _mihomo.IsApiReachableAsync(ct).ConfigureAwait(continueOnCapturedContext: true))) {
				return;
			}
			if (changed) {
				await _mihomo.ReloadAsync(ct, "взвод кил-свитча (не подключено)").ConfigureAwait(continueOnCapturedContext: true);
				// Cuts connections of kill-switch apps that have no assigned proxy.
				CloseConnectionsFor(System.Linq.Enumerable.Where(_config.Apps ?? new System.Collections.Generic.List<AppEntry>(), (AppEntry a) => a != null && a.KillSwitch && !_assignment.ContainsKey(a.Id)));
			}
		}
		catch (System.Exception ex) {
			Log.Error("arm-kill-switch", ex);
		}
	}
	private void PublishVpnStatus() {
		List<VpnRoute> routes = new System.Collections.Generic.List<VpnRoute>();
		foreach (System.Collections.Generic.KeyValuePair<string, string> kv in _assignment) {
			// An assignment entry becomes a route only if its app id still exists. A proxy with no
			// slot info gets slot number 0 and uses the proxy name as its slot name.
			AppEntry app = System.Linq.Enumerable.FirstOrDefault(_config.Apps, (AppEntry a) => a.Id == kv.Key);
			if (app != null) {
				_proxySlot.TryGetValue(kv.Value, out var slot);
				routes.Add(new VpnRoute {
					AppName = app.Name,
					ProxyName = kv.Value,
					SlotNumber = (slot?.Number ?? 0),
					SlotName = (slot?.Name ?? kv.Value),
					Target = HostOf(ResolveCheckUrl(app)),
					NodeUp = true
				});
			}
		}
		VpnStatus.SetRoutes(routes);
	}
	private static string EffectiveForcedSlot(AppEntry a, System.Collections.Generic.HashSet<string> enabledSlotIds) {
		// Returns the forced slot id only if it names an enabled slot. An empty string means no
		// forced slot applies.
		if (string.IsNullOrEmpty(a.ForcedVpnSlotId) || !enabledSlotIds.Contains(a.ForcedVpnSlotId)) {
			return "";
		}
		return a.ForcedVpnSlotId;
	}
	private System.Collections.Generic.List<ParsedProxy> CurrentAssignedProxies() {
		// Maps each distinct assigned proxy name to its parsed proxy and drops names that have no
		// parse result.
		return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(System.Linq.Enumerable.Distinct(_assignment.Values), (string p) => _parsedProxy.TryGetValue(p, out var value) ? value : null), (ParsedProxy p) => p != null));
	}
	private static bool RecentlyDead(string slotId) {
		if (SlotHealth.Get(slotId) != SlotState.Dead) {
			return false;
		}
		System.DateTime? checkedAt = SlotHealth.CheckedAt(slotId);
		if (checkedAt.HasValue) {
			// A dead slot is skipped only within DeadSlotSkipFor of its last check, measured in
			// local time. A dead slot with no recorded check time is not treated as recently dead.
			return System.DateTime.Now - checkedAt.Value < DeadSlotSkipFor;
		}
		return false;
	}
	private void NoteUnreadableSlot(System.Collections.Generic.Dictionary<string, string> unreadable, VpnSlot slot, string error) {
		unreadable[slot.Name] = error;
		// The slot always goes into the dialog map, but the log line is written only once per pair
		// of slot id and error text.
		if (_loggedSlotErrors.Add(slot.Id + "|" + error)) {
			Log.Info("VPN-вариант «" + slot.Name + "» не прочитан: " + error);
		}
	}
	private System.Threading.Tasks.Task ShowUnreadableSlotsAsync(string title, System.Collections.Generic.Dictionary<string, string> unreadable) {
		// Builds one bullet line per unreadable slot in the form "• name — error".
		string body = System.String.Join("\n", System.Linq.Enumerable.Select(unreadable, (System.Collections.Generic.KeyValuePair<string, string> kv) => "• " + kv.Key + " — " + kv.Value));
		return ShowDialog(title, Loc.T("Main_VariantsUnreadableBody", body));
	}
	private static System.Collections.Generic.List<VpnSlot> RuleSlotOrder(AppEntry a, System.Collections.Generic.List<VpnSlot> slots) {
		System.Collections.Generic.List<string> order = a?.VpnSlotOrder ?? new System.Collections.Generic.List<string>();
		// Drops null slots and slots disabled for this rule, then orders them by their position in
		// VpnSlotOrder with unlisted slots last. LiveFirst then moves dead slots behind live ones.
		// Example: with order [b, a] and slots a, b, c where a is dead, the result is b, c, a.
		return LiveFirst(System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(slots ?? new System.Collections.Generic.List<VpnSlot>(), (VpnSlot s) => s != null && !(a?.DisabledVpnSlotIds?.Contains(s.Id)).GetValueOrDefault()), delegate(VpnSlot s) {
			int num = order.IndexOf(s.Id);
			return num < 0 ? int.MaxValue : num;
		})));
	}
	private static System.Collections.Generic.List<VpnSlot> LiveFirst(System.Collections.Generic.List<VpnSlot> slots) {
		// OrderBy is stable, so each group (live and dead) keeps the order it came in with.
		return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(slots ?? new System.Collections.Generic.List<VpnSlot>(), (VpnSlot s) => (SlotHealth.Get(s.Id) == SlotState.Dead) ? 1 : 0));
	}
}
}
