using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Builds a Mihomo (Clash.Meta) YAML config: TUN, DNS, proxies, subscriptions and the per-application rules.
    /// Whatever no rule claims goes to the MATCH target (DIRECT by default).
    /// </summary>
    public static class MihomoConfigBuilder
    {
        private const string HealthCheckUrl = "https://www.gstatic.com/generate_204";
        /// <summary>Domain of the launcher's own server: the launcher's connections to it always go directly
        /// (see <see cref="AppendOwnServer"/>).</summary>
        public const string OwnServerSuffix = "torvelio.dev";

        private static string _loggedDirect;
        private static string _loggedUpstream;

        /// <summary>Routes left out of the tunnel unconditionally: local, link-local and the private IPv6
        /// scopes — plus the active remote-desktop peers when the remote-desktop safe mode is on.</summary>
        private static IEnumerable<string> TunRouteExcludes(AppConfig cfg)
        {
            var list = new List<string> { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16",
                "100.64.0.0/10", "169.254.0.0/16", "fc00::/7", "fe80::/10" };
            if (cfg?.RemoteDesktopSafeMode == true)
            {
                var peers = new List<string>();
                try { peers = RdpClients.ActivePeerCidrs() ?? new List<string>(); } catch { }
                LastRdpExcludes = peers;
                list.AddRange(peers);
            }
            else LastRdpExcludes = null;
            return list.Distinct();
        }

        /// <summary>The RDP peers excluded by the last build (null = protection off) — kept in the launcher log.</summary>
        public static List<string> LastRdpExcludes { get; private set; }

        private static bool IsCidrRule(string type)
            => type.StartsWith("IP-CIDR", StringComparison.OrdinalIgnoreCase);
        private static bool IsAsnRule(string type)
            => type.Equals("IP-ASN", StringComparison.OrdinalIgnoreCase);

        /// <summary>Any IP-based rule — these are the ones that must be told not to fetch a hostname.</summary>
        private static bool IsIpRule(string type) => IsCidrRule(type) || IsAsnRule(type);

        /// <summary>IP-ASN rules are written only when ASN.mmdb is really in the engine's work folder.</summary>
        private static bool AsnDbReady(AppConfig cfg)
        {
            try
            {
                return File.Exists(Path.Combine(AppConfigStore.ResolveMihomoWorkDir(cfg), "ASN.mmdb"));
            }
            catch { return false; }
        }

        /// <summary>A value worth a place in a routing table — an IPv4 with all four parts or a valid IPv6,
        /// with a prefix length in range.</summary>
        internal static bool IsValidPrefix(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string s = value.Trim();
            int slash = s.IndexOf('/');
            if (slash <= 0 || slash != s.LastIndexOf('/')) return false;

            string ip = s.Substring(0, slash);
            if (ip.IndexOf('%') >= 0) return false;             // a zone id is a local detail, not for a table
            if (!System.Net.IPAddress.TryParse(ip, out var addr)) return false;
            if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && ip.Count(c => c == '.') != 3) return false;  // 1.2.3 and 1.2.3.4.5 both parse as v4 on their own

            if (!int.TryParse(s.Substring(slash + 1), out int len)) return false;
            int max = addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32;
            return len >= 0 && len <= max;
        }

        /// <summary>Something unusable in a prefix is left out of the table — the rest of the config still stands.
        /// Logged once: the table is rebuilt on every reload.</summary>
        private static readonly HashSet<string> _droppedLogged = new(StringComparer.Ordinal);

        private static void NoteDroppedPrefix(string where, string value)
        {
            lock (_droppedLogged) { if (!_droppedLogged.Add(where + "|" + value)) return; }
            Log.Info("Конфиг: пропущен неверный адрес «" + value + "» (" + where +
                     ") — с ним движок отказался бы от конфига целиком.");
        }

        /// <summary>Base config without any proxies or app rules.</summary>
        public static string BuildBase(AppConfig cfg)
            => Build(cfg, new List<ParsedProxy>(), new List<RuleDef>());

        /// <summary>
        /// Config for checking that the link works end to end: base + REJECT rules of the blocking and kill-switch apps.
        /// </summary>
        public static string BuildArmed(AppConfig cfg)
            => BuildProbe(cfg, new List<ParsedProxy>());

        /// <summary>
        /// Drops null entries and every proxy whose name was already taken: the engine treats a repeated name
        /// as a broken config and rejects the whole launch.
        /// </summary>
        private static List<ParsedProxy> DistinctByName(List<ParsedProxy> proxies)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<ParsedProxy>();
            foreach (var p in proxies)
            {
                if (p == null) continue;
                if (!string.IsNullOrEmpty(p.ProxyName) && !seen.Add(p.ProxyName)) continue;
                result.Add(p);
            }
            return result;
        }

        public static string BuildProbe(AppConfig cfg, List<ParsedProxy> proxies)
        {
            var rules = new List<RuleDef>();
            foreach (var app in (cfg.Apps ?? new List<AppEntry>()).Where(a => a != null && (a.IsBlocking || a.KillSwitch)))
                AddAppRules(rules, app, "REJECT");
            return Build(cfg, proxies ?? new List<ParsedProxy>(), rules);
        }

        /// <summary>
        /// The whole config: general settings, TUN, DNS, sniffer, proxies (with the per-card clones), subscriptions,
        /// groups and the rules — probe rules first, then sites, then the rest, and the MATCH default last.
        /// </summary>
        public static string Build(AppConfig cfg, List<ParsedProxy> proxies, List<RuleDef> rules)
        {
            if (proxies == null) proxies = new List<ParsedProxy>();
            if (rules == null) rules = new List<RuleDef>();
            proxies = DistinctByName(proxies);
            string api = string.IsNullOrWhiteSpace(cfg.MihomoApiAddr) ? "127.0.0.1:9090" : cfg.MihomoApiAddr.Trim();
            int mixedPort = cfg.MixedPort > 0 ? cfg.MixedPort : 7890;

            var sb = new StringBuilder();
            sb.AppendLine("# Generated by MihomoLauncher — do not edit by hand.");
            sb.AppendLine("mixed-port: " + mixedPort);
            sb.AppendLine("allow-lan: false");
            sb.AppendLine("mode: rule");
            sb.AppendLine("log-level: debug");
            sb.AppendLine("find-process-mode: always");
            sb.AppendLine("external-controller: " + api);
            if (!string.IsNullOrEmpty(cfg.MihomoSecret))
                sb.AppendLine("secret: \"" + cfg.MihomoSecret.Replace("\"", "\\\"") + "\"");
            sb.AppendLine("geox-url:");
            sb.AppendLine("  asn: \"https://api.torvelio.dev/geo/GeoLite2-ASN.mmdb\"");
            sb.AppendLine();

            sb.AppendLine("tun:");
            sb.AppendLine("  enable: true");
            sb.AppendLine("  stack: mixed");
            sb.AppendLine("  auto-route: true");
            sb.AppendLine("  auto-detect-interface: true");
            sb.AppendLine("  strict-route: true");
            sb.AppendLine("  dns-hijack:");
            sb.AppendLine("    - any:53");
            sb.AppendLine("  route-exclude-address:");
            foreach (var route in TunRouteExcludes(cfg))
            {
                if (IsValidPrefix(route)) sb.AppendLine("    - " + route);
                else NoteDroppedPrefix("route-exclude-address", route);
            }
            sb.AppendLine();

            AppendDns(sb, cfg, proxies);

            sb.AppendLine("profile:");
            sb.AppendLine("  store-fake-ip: true");
            sb.AppendLine();
            sb.AppendLine("sniffer:");
            sb.AppendLine("  enable: true");
            sb.AppendLine("  parse-pure-ip: true");
            sb.AppendLine("  force-dns-mapping: true");
            sb.AppendLine("  override-destination: true");
            sb.AppendLine("  sniff:");
            sb.AppendLine("    HTTP:");
            sb.AppendLine("      ports: [80, 8080, 8880]");
            sb.AppendLine("    TLS:");
            sb.AppendLine("      ports: [443, 8443]");
            sb.AppendLine("    QUIC:");
            sb.AppendLine("      ports: [443, 8443]");
            sb.AppendLine();

            var direct = new List<ParsedProxy>();
            var providers = new List<ParsedProxy>();
            foreach (var p in proxies)
            {
                if (p == null || !p.Ok) continue;
                if (p.IsProvider) providers.Add(p);
                else direct.Add(p);
            }

            var nic = new NicPlan(cfg, direct, providers);
            // Rules of apps bound to network cards point at the card outbound or at a proxy clone riding it.
            rules = rules.Where(r => r != null)
                         .Select(r => r.Nic != null
                             ? new RuleDef(r.Type, r.Value, nic.Route(r.Target, r.Nic)) { Raw = r.Raw, Site = r.Site, Probe = r.Probe }
                             : r)
                         .ToList();

            var match = rules.LastOrDefault(r => "MATCH".Equals(r.Type, StringComparison.OrdinalIgnoreCase));
            string mainTarget = match != null && !string.IsNullOrEmpty(match.Target) ? match.Target : "DIRECT";
            var allTrafficApp = (cfg.Apps ?? new List<AppEntry>()).FirstOrDefault(a => a != null && a.IsAllTraffic);
            if (match == null && allTrafficApp != null && allTrafficApp.HasInterfaces)
                mainTarget = nic.Route("DIRECT", NicKey(allTrafficApp));

            // The other apps' own rules as DIRECT: needed where the default is not DIRECT, for card-bound apps
            // and for the user's sites.
            var directRules = new List<RuleDef>();
            bool mainIsDirect = mainTarget.Equals("DIRECT", StringComparison.OrdinalIgnoreCase);
            var taken = new HashSet<string>(rules.Where(r => !string.IsNullOrEmpty(r.Type)).Select(r => r.Type + "|" + r.Value),
                                            StringComparer.OrdinalIgnoreCase);
            foreach (var app in (cfg.Apps ?? new List<AppEntry>()).Where(a => a != null && !a.IsAllTraffic))
            {
                var own = new List<RuleDef>();
                AddAppRules(own, app, "DIRECT");
                foreach (var r in own)
                {
                    if (mainIsDirect && !app.HasInterfaces && !r.Site) continue;
                    if (taken.Add(r.Type + "|" + r.Value))
                        directRules.Add(new RuleDef(r.Type, r.Value, nic.Route("DIRECT", r.Nic)) { Site = r.Site });
                }
            }

            direct.AddRange(nic.DirectClones);
            providers.AddRange(nic.ProviderClones);

            if (direct.Count > 0 || nic.Any)
            {
                sb.AppendLine("proxies:");
                foreach (var p in direct)
                    foreach (var line in p.ProxyYamlLines) sb.AppendLine(line);
                foreach (var card in nic.Cards)
                {
                    sb.AppendLine("  - name: " + YQ(card));
                    sb.AppendLine("    type: direct");
                    sb.AppendLine("    interface-name: " + YQ(nic.CardOf[card]));
                    sb.AppendLine("    udp: true");
                }
                sb.AppendLine();
            }

            if (providers.Count > 0)
            {
                sb.AppendLine("proxy-providers:");
                foreach (var p in providers)
                {
                    sb.AppendLine("  " + p.ProxyName + "_prov:");
                    if (!string.IsNullOrEmpty(p.ProviderFileContent))
                    {
                        WriteProviderFile(cfg, p.ProxyName + ".txt", p.ProviderFileContent);
                        sb.AppendLine("    type: file");
                        sb.AppendLine("    path: ./providers/" + p.ProxyName + ".txt");
                    }
                    else
                    {
                        sb.AppendLine("    type: http");
                        sb.AppendLine("    url: \"" + p.ProviderUrl.Replace("\"", "\\\"") + "\"");
                        sb.AppendLine("    path: ./providers/" + p.ProxyName + ".yaml");
                        sb.AppendLine("    interval: " + (p.ProviderIntervalSeconds > 0 ? p.ProviderIntervalSeconds : 172800));
                    }
                    sb.AppendLine("    health-check:");
                    sb.AppendLine("      enable: true");
                    sb.AppendLine("      url: " + HealthCheckUrl);
                    sb.AppendLine("      interval: 300");
                    if (!string.IsNullOrEmpty(p.DialerProxy))
                    {
                        sb.AppendLine("    override:");
                        sb.AppendLine("      dialer-proxy: " + YQ(p.DialerProxy));
                    }
                }
                sb.AppendLine();
            }

            if (providers.Count > 0 || nic.Groups.Count > 0)
            {
                sb.AppendLine("proxy-groups:");
                foreach (var group in nic.Groups)
                {
                    sb.AppendLine("  - name: " + YQ(group.Key));
                    sb.AppendLine("    type: fallback");
                    sb.AppendLine("    url: " + HealthCheckUrl);
                    sb.AppendLine("    interval: 30");
                    sb.AppendLine("    timeout: 3000");
                    sb.AppendLine("    lazy: false");
                    sb.AppendLine("    proxies: [" + string.Join(", ", group.Value.Select(YQ)) + "]");
                }
                foreach (var p in providers)
                {
                    sb.AppendLine("  - name: " + p.ProxyName);
                    sb.AppendLine("    type: url-test");
                    sb.AppendLine("    url: " + HealthCheckUrl);
                    sb.AppendLine("    interval: 300");
                    sb.AppendLine("    use:");
                    sb.AppendLine("      - " + p.ProxyName + "_prov");
                }
                sb.AppendLine();
            }

            // Downloaded subscriptions that app rules point at keep their own rules (SUB-RULE blocks).
            var policyNames = providers
                .Where(p => string.IsNullOrEmpty(p.ProviderFileContent) && rules.Any(r => r != null && !r.Raw && r.Target == p.ProxyName))
                .Select(p => p.ProxyName)
                .ToList();
            var policies = new Dictionary<string, SubPolicy>(StringComparer.Ordinal);
            foreach (var name in policyNames)
            {
                var policy = SubscriptionPolicy.For(cfg, name);
                if (policy != null) policies[name] = policy;
            }
            SubscriptionPolicy.NoteBuilt(cfg, policyNames);
            SubscriptionPolicy.AppendBlocks(sb, policies.Values, AppConfigStore.ResolveMihomoWorkDir(cfg));

            bool asnReady = AsnDbReady(cfg);
            rules = rules.Where(r => r != null && r.Probe)
                         .Concat(rules.Where(r => r != null && !r.Probe && r.Site))
                         .Concat(directRules.Where(r => r.Site))
                         .Concat(rules.Where(r => r != null && !r.Probe && !r.Site))
                         .Concat(directRules.Where(r => !r.Site))
                         .ToList();

            sb.AppendLine("rules:");
            bool ownServerWritten = false;
            foreach (var r in rules)
            {
                if (r == null || string.IsNullOrEmpty(r.Type) || string.IsNullOrEmpty(r.Target)) continue;
                if (!r.Probe && !ownServerWritten) { AppendOwnServer(sb); ownServerWritten = true; }
                if (r.Type.Equals("MATCH", StringComparison.OrdinalIgnoreCase)) continue;
                if (IsAsnRule(r.Type) && !asnReady) continue;
                bool ipRule = IsIpRule(r.Type);
                if (IsCidrRule(r.Type) && !IsValidPrefix(r.Value)) { NoteDroppedPrefix(r.Type, r.Value); continue; }
                string noResolve = ipRule ? ",no-resolve" : "";
                if (!r.Raw && policies.ContainsKey(r.Target))
                {
                    if (r.Value.IndexOfAny(new[] { '(', ')', ',' }) < 0)
                    {
                        sb.AppendLine("  - SUB-RULE,(" + r.Type + "," + r.Value + noResolve + ")," + r.Target);
                        continue;
                    }
                    lock (_droppedLogged)
                    {
                        if (_droppedLogged.Add("sub|" + r.Value))
                            Log.Info("Конфиг: «" + r.Value + "» не помещается в правило подписки «" + r.Target +
                                     "» (скобки или запятая в имени) — идёт целиком через VPN.");
                    }
                }
                sb.AppendLine("  - " + r.Type + "," + r.Value + "," + r.Target + noResolve);
            }
            if (!ownServerWritten) AppendOwnServer(sb);
            if (policies.ContainsKey(mainTarget))
            {
                sb.AppendLine("  - SUB-RULE,(OR,((NETWORK,TCP),(NETWORK,UDP)))," + mainTarget);
                mainTarget = "DIRECT";
            }
            sb.AppendLine("  - MATCH," + mainTarget);
            return sb.ToString();
        }

        /// <summary>Rules from an app's routing: its sites and their rule items first, then the host of its check URL,
        /// then its programs by process name. An all-traffic app gets a single MATCH rule.</summary>
        public static void AddAppRules(List<RuleDef> rules, AppEntry app, string target)
        {
            if (app == null || string.IsNullOrEmpty(target)) return;
            var nic = NicKey(app);
            if (app.IsAllTraffic) { rules.Add(new RuleDef("MATCH", "", target) { Nic = nic }); return; }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void addRule(string type, string value, bool raw, bool site = false)
            {
                if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(value)) return;
                if (!seen.Add(type + "|" + value)) return;
                rules.Add(new RuleDef(type, value, target) { Raw = raw, Site = site, Nic = nic });
            }
            foreach (var s in app.Sites ?? new List<RuleSite>())
            {
                if (s == null) continue;
                // Site: the user's host named plainly.
                addRule("DOMAIN-SUFFIX", HostOf(s.Url), raw: true, site: true);
                foreach (var item in s.RuleItems ?? new List<string>())
                {
                    if (string.IsNullOrWhiteSpace(item)) continue;
                    int c = item.IndexOf(',');
                    if (c > 0 && c < item.Length - 1)
                        addRule(item.Substring(0, c).Trim(), item.Substring(c + 1).Trim(), raw: true, site: true);
                }
            }
            // The check URL's host gets a rule too, so the application's checks follow the application's route.
            addRule("DOMAIN-SUFFIX", HostOf(ResolveCheckUrl(app)), raw: true, site: false);
            foreach (var prog in app.Programs ?? new List<RuleProgram>())
            {
                string image = ProcessImageName(prog);
                if (!string.IsNullOrEmpty(image)) addRule("PROCESS-NAME", image, raw: false);
            }
        }

        /// <summary>
        /// What counts as this application's server: the user's explicit line, otherwise its first site — so the
        /// application light keeps working for profiles written before the separate field existed.
        /// </summary>
        public static string ResolveCheckUrl(AppEntry app)
        {
            if (app == null) return "";
            if (!string.IsNullOrWhiteSpace(app.CheckUrl)) return app.CheckUrl.Trim();
            var first = (app.Sites ?? new List<RuleSite>()).FirstOrDefault(s => s != null && !string.IsNullOrWhiteSpace(s.Url));
            return first != null ? first.Url.Trim() : "";
        }

        /// <summary>
        /// Human-readable summary of WHERE traffic actually goes with this config: "VPN «B»", "напрямую", "«chrome.exe» — VPN «B»".
        /// Built from the rules that got into the built config (the first rule for a value wins), so the UI shows the truth,
        /// selection included. "" if there are no apps.
        /// </summary>
        public static string DescribeRouting(AppConfig cfg, string yaml)
        {
            var effective = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // "TYPE,value" → A (first = the one that wins)
            string mainTarget = "DIRECT";
            bool matchSeen = false;
            bool inRules = false;
            foreach (var raw in (yaml ?? "").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.StartsWith("rules:")) { inRules = true; continue; }
                if (!inRules) continue;
                string t = line.Trim();
                if (!t.StartsWith("- ")) continue;
                const string prefix = "- SUB-RULE,(";
                const string allTraffic = "(OR,((NETWORK,TCP),(NETWORK,UDP)))";
                if (t.StartsWith(prefix, StringComparison.Ordinal))
                {
                    int close = t.LastIndexOf("),", StringComparison.Ordinal);
                    if (close < 0) continue;
                    string inner = t.Substring(prefix.Length, close - prefix.Length);
                    string after = "SUB:" + t.Substring(close + 2).Trim();
                    if (inner == allTraffic.Substring(1, allTraffic.Length - 2)) mainTarget = after;
                    else
                    {
                        var p = inner.Split(',');
                        if (p.Length >= 2 && !effective.ContainsKey(p[0].Trim() + "," + p[1].Trim()))
                            effective[p[0].Trim() + "," + p[1].Trim()] = after;
                    }
                    continue;
                }
                var parts = t.Substring(2).Split(',');
                if (parts.Length == 2 && parts[0].Trim() == "MATCH")
                {
                    if (!matchSeen && !mainTarget.StartsWith("SUB:", StringComparison.Ordinal)) mainTarget = parts[1].Trim();
                    matchSeen = true;
                }
                else if (parts.Length >= 3)
                {
                    string key = parts[0].Trim() + "," + parts[1].Trim();
                    if (!effective.ContainsKey(key)) effective[key] = parts[2].Trim();
                }
            }

            var bits = new List<string>();
            foreach (var app in (cfg?.Apps ?? new List<AppEntry>()).Where(a => a != null && (a.RequiresVpn || a.KillSwitch || a.HasInterfaces)))
            {
                string Label(string target)
                {
                    if (target.Equals("DIRECT", StringComparison.OrdinalIgnoreCase)) return "напрямую";
                    if (target.StartsWith("REJECT", StringComparison.OrdinalIgnoreCase))
                        return app.IsBlocking ? "заблокировано («Блокировать»)"
                             : app.KillSwitch ? "заблокировано (кил-свитч)"
                             : "ЗАБЛОКИРОВАНО, хотя кил-свитч выключен";
                    bool bySubRules = target.StartsWith("SUB:", StringComparison.Ordinal);
                    string reference = bySubRules ? target.Substring(4) : target;
                    string card = NicLabelOf(reference);
                    string fixedTo = card != null ? " через карту " + card + (app.LockNic ? " (привязка)" : "") : "";
                    if (IsNicTarget(reference))
                        return "напрямую" + fixedTo;
                    return (bySubRules ? "по правилам подписки «" : "VPN «") + BaseProxyName(reference) + "»" + fixedTo;
                }
                if (app.IsAllTraffic)
                {
                    if (!mainTarget.Equals("DIRECT", StringComparison.OrdinalIgnoreCase)) bits.Add(app.Name + " → " + Label(mainTarget));
                    continue;
                }
                var mine = new List<RuleDef>(); AddAppRules(mine, app, "?");
                if (mine.Count == 0) continue;
                var groups = mine.Select(r => effective.TryGetValue(r.Type + "," + r.Value, out var a) ? a : "DIRECT")
                                 .GroupBy(x => x, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).ToList();
                if (groups.Count == 1) bits.Add(app.Name + " → " + Label(groups[0].Key));
                else bits.Add(app.Name + " → " + string.Join(", ", groups.Select(g => Label(g.Key) + " (" + g.Count() + " из " + mine.Count + ")")));
            }
            return bits.Count > 0 ? "Маршруты: " + string.Join("; ", bits) : "";
        }

        /// <summary>Writes a provider file for a subscription given as content into the providers folder of the engine's
        /// work folder. Only when the content has really changed — the launcher rebuilds the config often.</summary>
        private static void WriteProviderFile(AppConfig cfg, string fileName, string content)
        {
            try
            {
                string dir = Path.Combine(AppConfigStore.ResolveMihomoWorkDir(cfg), "providers");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, fileName);
                string normalized = content.Trim() + "\n";
                if (File.Exists(path) && File.ReadAllText(path) == normalized) return;
                File.WriteAllText(path, normalized, new UTF8Encoding(false));
            }
            catch (Exception ex) { Log.Error("provider-file " + fileName, ex); }
        }

        /// <summary>
        /// Process name of the running launcher for the PROCESS-NAME rule — read from the process, not guessed.
        /// </summary>
        private static string LauncherImageName()
        {
            try
            {
                // A name with characters that would break the rule syntax falls back to the generic one.
                var n = System.Diagnostics.Process.GetCurrentProcess().MainModule?.ModuleName;
                if (!string.IsNullOrEmpty(n) && n.IndexOfAny(new[] { ',', '(', ')' }) < 0) return n;
            }
            catch { }
            return "Mihomo Launcher.exe";
        }

        /// <summary>Rule for the launcher's own server (see OwnServerSuffix): the launcher's own connections to it
        /// always go directly.</summary>
        private static void AppendOwnServer(StringBuilder sb)
        {
            sb.AppendLine("  - AND,((PROCESS-NAME," + LauncherImageName() + "),(DOMAIN-SUFFIX,torvelio.dev)),DIRECT");
        }

        public static string HostOf(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            try { return new Uri(url).Host; } catch { return ""; }
        }

        /// <summary>Just the executable file name from Program.Path — program routing is by PROCESS-NAME (without the path).</summary>
        private static string ProcessImageName(RuleProgram prog)
        {
            if (prog == null || string.IsNullOrEmpty(prog.Path)) return "";
            try { return Path.GetFileName(prog.Path); } catch { return ""; }
        }

        /// <summary>Subscription / raw URL? Anything else is treated as "link from the clipboard" / base64.</summary>
        private static bool IsUrl(string s)
            => !string.IsNullOrEmpty(s) && (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                            || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        private static string ExtractUrl(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            foreach (var tok in text.Split(new[] { ' ', '\t', '"' }, StringSplitOptions.RemoveEmptyEntries))
                if (IsUrl(tok)) return tok;
            return "";
        }

        /// <summary>
        /// DNS section: fake-ip for the machine, the machine's own resolvers as nameservers, and — when the user set
        /// one — a separate DNS for direct traffic, also answering the connectivity-check names.
        /// </summary>
        private static void AppendDns(StringBuilder sb, AppConfig cfg, List<ParsedProxy> proxies)
        {
            sb.AppendLine("dns:");
            sb.AppendLine("  enable: true");
            sb.AppendLine("  ipv6: false");
            sb.AppendLine("  enhanced-mode: fake-ip");
            sb.AppendLine("  fake-ip-range: 198.18.0.1/16");
            sb.AppendLine("  fake-ip-filter:");
            foreach (var f in FakeIpFilter) sb.AppendLine("    - \"" + f + "\"");
            var upstream = MachineNameservers();
            LastUpstream = upstream;
            LogUpstreamIfChanged(upstream);
            sb.AppendLine("  nameserver:");
            foreach (var u in upstream) sb.AppendLine("    - \"" + u + "\"");
            sb.AppendLine("  proxy-server-nameserver:");
            foreach (var u in upstream) sb.AppendLine("    - \"" + u + "\"");

            var direct = DirectDns.Active(cfg);
            LastDirectDns = direct.Select(e => e.Engine).ToList();
            LastDirectDnsHosts = direct.Select(e => e.Host).ToList();
            // Only when it changes — the build runs on every pass and the statement would repeat itself.
            LogDirectDnsIfChanged(direct);
            if (direct.Count > 0)
            {
                sb.AppendLine("  direct-nameserver:");
                foreach (var d in direct) sb.AppendLine("    - \"" + d.Engine.Replace("\"", "") + "\"");
                sb.AppendLine("  nameserver-policy:");
                sb.AppendLine("    \"" + string.Join(",", ExternalFilterNames) + "\":");
                foreach (var d in direct) sb.AppendLine("      - \"" + d.Engine.Replace("\"", "") + "\"");
                if (direct.Any(e => !e.IsIp))
                {
                    // DoH by domain needs its own address resolved first.
                    sb.AppendLine("  default-nameserver:");
                    foreach (var b in DirectDns.BootstrapServers()) sb.AppendLine("    - \"" + b + "\"");
                }
            }
            sb.AppendLine();
        }

        private static void LogDirectDnsIfChanged(List<DnsEntry> direct)
        {
            try
            {
                var line = string.Join(", ", direct.Select(e => e.Engine));
                if (line == _loggedDirect) return;
                _loggedDirect = line;
                Log.Info(direct.Count == 0
                    ? "DNS: для прямого трафика — DNS компьютера (своего не задано)."
                    : "DNS: прямой трафик резолвится через " + line + " (только он; VPN и остальные запросы — как прежде).");
            }
            catch { }
        }

        /// <summary>The resolvers the last build handed to the engine.</summary>
        public static List<string> LastUpstream { get; private set; }

        /// <summary>The machine's current resolvers, without logging.</summary>
        public static List<string> CurrentMachineUpstream() => MachineNameservers(quiet: true);

        /// <summary>The IPv4 DNS servers of the connections that are up, without duplicates and without addresses from the
        /// tunnel's own fake-ip range. "system" when none could be read; public fallbacks when only the tunnel itself answered.</summary>
        private static List<string> MachineNameservers(bool quiet = false)
        {
            var list = new List<string>();
            // A resolver inside Mihomo's own fake-ip range is the tunnel itself — asking it would loop back into the engine.
            bool sawFakeIp = false;
            try
            {
                var nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (var nic in nics)
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    System.Net.NetworkInformation.IPInterfaceProperties props;
                    try { props = nic.GetIPProperties(); } catch { continue; }
                    foreach (var dns in props.DnsAddresses)
                    {
                        if (dns.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        if (InFakeIpRange(dns)) { sawFakeIp = true; continue; }
                        string s = dns.ToString();
                        if (!list.Contains(s)) list.Add(s);
                    }
                }
            }
            catch { }
            if (list.Count > 0) return list;
            if (sawFakeIp)
            {
                if (!quiet) Log.Info("DNS: единственным резолвером машины оказался наш же туннель — так браузер не откроет ни одной страницы, пока работает движок. Беру запасные 1.1.1.1 и 8.8.8.8.");
                list.Add("1.1.1.1"); list.Add("8.8.8.8");
            }
            else list.Add("system");
            return list;
        }

        /// <summary>Writes the resolver's statement only when something it says changed — the build runs on every
        /// reload and a quiet machine would otherwise repeat itself on each of them.</summary>
        private static void LogUpstreamIfChanged(List<string> upstream)
        {
            try
            {
                string line = string.Join(", ", upstream);
                if (line == _loggedUpstream) return;
                _loggedUpstream = line;
                Log.Info("DNS: имена для всей машины резолвятся через " + line + (upstream.Contains("system") ? "  (адаптеры прочитать не удалось — отдаю на откуп системе)" : ""));
            }
            catch { }
        }

        private static bool InFakeIpRange(System.Net.IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            // Must be the same 198.18.0.0/16 passed to fake-ip-range above.
            return b.Length == 4 && b[0] == 198 && b[1] == 18;
        }

        // Names that get their real addresses instead of fake-ip ones: local names, the Windows connectivity checks,
        // time servers, proxy auto-discovery and localhost.
        static readonly string[] FakeIpFilter =
        {
            "*.lan", "*.local", "+.local", "+.home.arpa", "+.internal",
            "*.msftconnecttest.com", "*.msftncsi.com",
            "time.windows.com", "time.nist.gov", "wpad.*", "localhost.*",
        };

        /// <summary>Names answered by the direct traffic's own DNS (nameserver-policy).</summary>
        static readonly string[] ExternalFilterNames =
        {
            "+.msftconnecttest.com", "+.msftncsi.com", "time.windows.com", "time.nist.gov",
        };

        /// <summary>The direct-traffic DNS servers of the last build, as written for the engine.</summary>
        public static List<string> LastDirectDns { get; private set; } = new List<string>();

        /// <summary>The hosts of the direct-traffic DNS servers of the last build.</summary>
        public static List<string> LastDirectDnsHosts { get; private set; } = new List<string>();

        // ===================== Application binding =======================

        /// <summary>Whether a target is a per-card outbound: a single card ("nic-…") or a fallback group over several ("nics-…").</summary>
        public static bool IsNicTarget(string target)
        {
            string t = (target ?? "").Trim();
            return t.StartsWith(NicPrefix, StringComparison.Ordinal) || t.StartsWith(NicsPrefix, StringComparison.Ordinal);
        }
        /// <summary>The prefix a per-card proxy is named with — kept so the rules, the banned names and the routing summary can
        /// all tell a card target from an ordinary proxy without guessing.</summary>
        public const string NicPrefix = "nic-";
        public const string NicsPrefix = "nics-";

        /// <summary>Separator between a proxy's own name and the hash of the cards its clone rides.</summary>
        public const string ViaMarker = ".via-";

        /// <summary>The proxy's own name, without the <see cref="ViaMarker"/> suffix of a card-bound clone.</summary>
        public static string BaseProxyName(string target)
        {
            string t = (target ?? "").Trim();
            int at = t.IndexOf(ViaMarker, StringComparison.Ordinal);
            return at > 0 ? t.Substring(0, at) : t;
        }

        /// <summary>rule-target → readable card label, filled while the build runs — the summary shows this, since
        /// the built name is coded and means nothing on its own.</summary>
        private static readonly Dictionary<string, string> _nicLabels = new(StringComparer.Ordinal);

        public static string NicLabelOf(string target)
        {
            string t = (target ?? "").Trim();
            lock (_nicLabels)
                if (_nicLabels.TryGetValue(t, out var v)) return v;
            return null;
        }

        /// <summary>
        /// Name of a proxy's clone bound to a set of cards: the proxy's name, <see cref="ViaMarker"/> and the hash of the
        /// card key. Two apps on the same set share the one definition; the order of the cards matters.
        /// </summary>
        public static string ViaName(string proxyName, string nicKey)
        {
            if (!string.IsNullOrEmpty(nicKey) && !string.IsNullOrEmpty(proxyName))
                return proxyName + ViaMarker + Hash8(nicKey);
            return proxyName;
        }

        /// <summary>The app's network cards joined by line breaks, in order; null when the app is not bound to any.</summary>
        public static string NicKey(AppEntry app)
        {
            if (app == null || !app.HasInterfaces) return null;
            var cards = NetCards.Clean(app.Interfaces);
            return cards.Count != 0 ? string.Join("\n", cards) : null;
        }

        /// <summary>First four bytes of the text's SHA-1 as hex — a short, stable name suffix.</summary>
        private static string Hash8(string s)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                var sb = new StringBuilder();
                for (int i = 0; i < 4; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        private static string YQ(string s)
            => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>Per-application card pinning: a "direct" outbound per card (interface-name) plus one
        /// fallback group over them when the app names several.</summary>
        private sealed class NicPlan
        {
            private readonly AppConfig _cfg;
            private readonly Dictionary<string, ParsedProxy> _direct;
            private readonly Dictionary<string, ParsedProxy> _providers;
            private readonly HashSet<string> _made = new(StringComparer.Ordinal);
            /// <summary>The proxies built for cards: appended to the config so the direct ones exist by id.</summary>
            public readonly List<string> Cards = new();
            public readonly Dictionary<string, string> CardOf = new(StringComparer.Ordinal); // card proxy → card name
            public readonly List<KeyValuePair<string, List<string>>> Groups = new();        // pinned groups, in order

            /// <summary>Proxy clones made for this build.</summary>
            public readonly List<ParsedProxy> DirectClones = new();
            public readonly List<ParsedProxy> ProviderClones = new();

            public NicPlan(AppConfig cfg, List<ParsedProxy> direct, List<ParsedProxy> providers)
            {
                _cfg = cfg;
                _direct = new Dictionary<string, ParsedProxy>(StringComparer.Ordinal);
                foreach (var p in direct) if (!string.IsNullOrEmpty(p.ProxyName)) _direct[p.ProxyName] = p;
                _providers = new Dictionary<string, ParsedProxy>(StringComparer.Ordinal);
                foreach (var p in providers) if (!string.IsNullOrEmpty(p.ProxyName)) _providers[p.ProxyName] = p;
            }

            public bool Any => Cards.Count > 0;

            private static void Label(string name, string text)
            {
                lock (_nicLabels) _nicLabels[name] = text;
            }

            /// <summary>The dialer-proxy for a binding: the card itself, or a fallback group over the ordered cards.</summary>
            private string Outbound(string key)
            {
                var cards = key.Split('\n');
                var names = new List<string>();
                foreach (var card in cards)
                {
                    string binder = NicPrefix + Hash8(card);
                    if (_made.Add(binder)) { Cards.Add(binder); CardOf[binder] = card; Label(binder, "«" + card + "»"); }
                    names.Add(binder);
                }
                // A single card needs no group: the card itself is the outbound.
                if (names.Count == 1) return names[0];
                string group = NicsPrefix + Hash8(key);
                if (_made.Add(group)) { Groups.Add(new KeyValuePair<string, List<string>>(group, names)); Label(group, string.Join(" › ", cards.Select(c => "«" + c + "»"))); }
                return group;
            }

            /// <summary>The target a rule actually points at: the card outbound for DIRECT, otherwise a clone of the proxy
            /// riding the app's cards. REJECT and unknown targets stay as they are.</summary>
            public string Route(string target, string key)
            {
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(target)) return target;
                if (target.StartsWith("REJECT", StringComparison.OrdinalIgnoreCase)) return target;
                string outbound = Outbound(key);
                if (target.Equals("DIRECT", StringComparison.OrdinalIgnoreCase)) return outbound;
                string name = target + ViaMarker + Hash8(key);
                if (_made.Contains(name)) return name; // the same proxy riding the same cards twice shares the definition
                if (_direct.TryGetValue(target, out var d))
                {
                    // The clone reuses the proxy's YAML lines under a new name and dials out through the cards.
                    var lines = new List<string>(d.ProxyYamlLines);
                    if (lines.Count == 0) return target;
                    lines[0] = "  - name: " + YQ(name);
                    lines.Add("    dialer-proxy: " + YQ(outbound));
                    _made.Add(name);
                    DirectClones.Add(new ParsedProxy { Ok = true, ProxyName = name, SlotId = d.SlotId,
                        Server = d.Server, ProxyYamlLines = lines, ServerDns = d.ServerDns });
                    Label(name, NicLabelOf(outbound)); return name;
                }
                if (_providers.TryGetValue(target, out var p))
                {
                    _made.Add(name);
                    if (string.IsNullOrEmpty(p.ProviderFileContent))
                    {
                        // Seed the clone's cache with the subscription the original has already downloaded.
                        try
                        {
                            string from = SubscriptionPolicy.CachePath(_cfg, target), to = SubscriptionPolicy.CachePath(_cfg, name);
                            if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to);
                        }
                        catch (Exception ex) { Log.Error("nic-sub-copy", ex); }
                    }
                    ProviderClones.Add(new ParsedProxy { Ok = true, IsProvider = true, ProxyName = name,
                        SlotId = p.SlotId, ProviderUrl = p.ProviderUrl,
                        ProviderIntervalSeconds = p.ProviderIntervalSeconds, ProviderFileContent = p.ProviderFileContent,
                        DialerProxy = outbound });
                    Label(name, NicLabelOf(outbound)); return name;
                }
                return target;
            }
        }
    }
}
