/*
 * Reads the generated mihomo config.yaml and explains where traffic for a domain, URL, IP address
 * or .exe process would go, and which rule decides it. Read builds a Live snapshot from a few
 * top-level sections. Explain turns the query into a Ctx, and Walk scans the rules top to bottom,
 * calling Eval for each condition and descending into RULE-SET lists and SUB-RULE blocks. Each
 * condition becomes a four-valued Cond, so one query can yield several Branch values tagged by
 * process or doubt. Parsed list files and the ASN reader are kept in static fields across calls,
 * behind one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MaxMind.GeoIP2;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    // ── Объяснение маршрута ────────────────────────────────────────────
    // Читаем готовый config.yaml (rules, sub-rules, rule-providers, proxies,
    // dns, tun) и отвечаем на два вопроса: куда пойдёт указанный адрес,
    // домен или процесс и какое правило за это отвечает.
    // Если ответ зависит от того, чего по конфигу не узнать, так и говорим.
    public static class RouteExplainer
    {
        /// <summary>
        /// One rule-providers entry. Behavior and Format default to classical and yaml when the
        /// config gives no such keys, and both are compared in lowercase by EvalRuleSet and
        /// ReadList.
        /// </summary>
        private sealed class Provider
        {
            /// <summary>
            /// Null means the items must be read from Path by ReadList; a non-null list, even an
            /// empty one, means a payload: key was seen and the list is used as is.
            /// </summary>
            public List<string> Inline;
            public string Behavior = "classical";
            public string Format = "yaml";
            public string Path = "";
        }

        /// <summary>
        /// Only the proxy fields DnsText needs: the lowercased type, the DNS servers and the
        /// remote-dns-resolve flag.
        /// </summary>
        private sealed class ProxyInfo
        {
            public string Type = "";
            public List<string> Dns = new List<string>();
            public bool RemoteDns;
        }

        /// <summary>
        /// Everything a route explanation needs from one read of config.yaml. A new instance is
        /// built on every Read, so edits to the file show up on the next query.
        /// </summary>
        private sealed class Live
        {
            public List<string> Rules = new List<string>();
            public Dictionary<string, List<string>> SubRules = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            public Dictionary<string, Provider> Providers = new Dictionary<string, Provider>(StringComparer.Ordinal);
            public Dictionary<string, ProxyInfo> Proxies = new Dictionary<string, ProxyInfo>(StringComparer.Ordinal);
            /// <summary>
            /// Proxy-group names. A name found here but not in Proxies is shown as a group by
            /// TargetText and DnsText.
            /// </summary>
            public HashSet<string> Groups = new HashSet<string>(StringComparer.Ordinal);
            public List<string> Nameserver = new List<string>();
            public List<string> DirectNs = new List<string>();
            public List<string> FakeIpFilter = new List<string>();
            public List<string> RouteExclude = new List<string>();
            /// <summary>
            /// Set from dns enhanced-mode when its line contains fake-ip.
            /// </summary>
            public bool FakeIp;
            /// <summary>
            /// Base folder for relative rule-provider paths and for ASN.mmdb.
            /// </summary>
            public string WorkDir = "";
        }

        private static string ConfigPath(AppConfig cfg)
        {
            return Path.Combine(AppConfigStore.ResolveMihomoWorkDir(cfg), "config.yaml");
        }

        // Разбираем только то, что нужно для этого разговора: вложенные ключи
        // лежат с отступом в два пробела, флоу-значения режем сами
        // с учётом кавычек и скобок.
        private static Live Read(AppConfig cfg)
        {
            // A missing file gives null, which Explain and DirectSummary turn into their own
            // message instead of an empty answer.
            string path = ConfigPath(cfg);
            if (!File.Exists(path)) return null;
            Live live = new Live { WorkDir = AppConfigStore.ResolveMihomoWorkDir(cfg) };
            // Parser state: section is the current top-level key and sub the current sub-rules
            // block. dns holds the current nested key under dns: and is reused for tun:. provider
            // is the entry still taking block fields, and inline tells whether "- " lines belong
            // to its payload.
            string section = null, sub = null, dns = null;
            Provider provider = null;
            ProxyInfo proxy = null;
            bool inline = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                // Indent is the number of leading whitespace characters, so nesting is recognised
                // only in the two-space layout the comment above describes.
                int indent = line.Length - line.TrimStart().Length;
                string t = line.Trim();
                // Any column-0 line starts a new section, e.g. "rules:" gives section "rules". All
                // per-section state is cleared so the last provider or proxy of the previous
                // section cannot take lines from the new one.
                if (indent == 0)
                {
                    int colon = t.IndexOf(':');
                    section = colon > 0 ? t.Substring(0, colon) : t;
                    sub = dns = null;
                    provider = null;
                    proxy = null;
                    inline = false;
                    continue;
                }
                if (section == "rules")
                {
                    // Rules are kept as raw text after unquoting, e.g. -
                    // 'DOMAIN,example.com,DIRECT' becomes DOMAIN,example.com,DIRECT; splitting
                    // into fields happens later in Walk.
                    if (t.StartsWith("- ")) live.Rules.Add(Unquote(t.Substring(2)));
                }
                else if (section == "sub-rules")
                {
                    // An indent-2 line ending in a colon opens a named block. A repeated name
                    // replaces the earlier list, because a new list is assigned.
                    if (indent == 2 && t.EndsWith(":"))
                    {
                        sub = Unquote(t.TrimEnd(':'));
                        live.SubRules[sub] = new List<string>();
                    }
                    else if (sub != null && t.StartsWith("- ")) live.SubRules[sub].Add(Unquote(t.Substring(2)));
                }
                else if (section == "rule-providers")
                {
                    // An indent-2 line names a provider. It is either "name:" with block fields
                    // below, or "name: {behavior: domain, path: ./x.yaml}" with all fields inline.
                    if (indent == 2)
                    {
                        int colon = t.IndexOf(':');
                        if (colon <= 0) continue;
                        string name = Unquote(t.Substring(0, colon));
                        provider = new Provider();
                        live.Providers[name] = provider;
                        inline = false;
                        string rest = t.Substring(colon + 1).Trim();
                        if (rest.StartsWith("{"))
                        {
                            // Trim removes the outer braces and SplitTop cuts only at top-level
                            // commas, so a bracketed value stays in one field.
                            foreach (string kv in SplitTop(rest.Trim('{', '}'), ',')) SetProviderField(provider, kv);
                            provider = null; // все поля во флоу — строчных больше не будет
                        }
                    }
                    else if (provider != null)
                    {
                        // The order of checks matters: while inline is set, a "- " line goes into
                        // the payload even at indent 4. Only a non-list key at indent 4 ends
                        // payload mode and is read as a field.
                        if (t.StartsWith("payload:")) { inline = true; provider.Inline = new List<string>(); }
                        else if (inline && t.StartsWith("- ")) provider.Inline.Add(Unquote(t.Substring(2)));
                        else if (indent == 4) { inline = false; SetProviderField(provider, t); }
                    }
                }
                else if (section == "proxies")
                {
                    // "- name:" is seven characters, so the rest is the proxy name. Later lines
                    // fill this proxy until the next "- name:". A duplicate name replaces the
                    // earlier entry.
                    if (t.StartsWith("- name:")) { proxy = new ProxyInfo(); live.Proxies[Unquote(t.Substring(7))] = proxy; }
                    else if (proxy != null)
                    {
                        if (t.StartsWith("type:")) proxy.Type = Unquote(t.Substring(5)).ToLowerInvariant();
                        else if (t.StartsWith("remote-dns-resolve:")) proxy.RemoteDns = t.EndsWith("true");
                        else if (t.StartsWith("dns:"))
                            proxy.Dns = t.Substring(4).Trim().Trim('[', ']').Split(',').Select(Unquote).Where(x => x.Length > 0).ToList();
                    }
                }
                else if (section == "proxy-groups")
                {
                    // Only the group names are needed; group members and types are ignored.
                    if (t.StartsWith("- name:")) live.Groups.Add(Unquote(t.Substring(7)));
                }
                else if (section == "dns")
                {
                    if (indent == 2)
                    {
                        // A key with a nested list below (nameserver:) becomes the current key. A
                        // key with an inline value resets it to null, so stray "- " lines are not
                        // collected. For example, enhanced-mode: fake-ip sets FakeIp.
                        dns = t.EndsWith(":") ? t.TrimEnd(':') : null;
                        if (t.StartsWith("enhanced-mode:")) live.FakeIp = t.Contains("fake-ip");
                    }
                    else if (dns != null && t.StartsWith("- "))
                    {
                        string v = Unquote(t.Substring(2));
                        if (dns == "nameserver") live.Nameserver.Add(v);
                        else if (dns == "direct-nameserver") live.DirectNs.Add(v);
                        else if (dns == "fake-ip-filter") live.FakeIpFilter.Add(v);
                    }
                }
                else if (section == "tun")
                {
                    // From tun only route-exclude-address items are taken, and Explain checks IP
                    // queries against them.
                    if (indent == 2) dns = t.EndsWith(":") ? t.TrimEnd(':') : null;
                    else if (dns == "route-exclude-address" && t.StartsWith("- ")) live.RouteExclude.Add(Unquote(t.Substring(2)));
                }
            }
            return live;
        }

        /// <summary>
        /// Splits at the first colon, so "path: ./a:b" gives key path and value ./a:b. Keys without
        /// a name and unknown keys are ignored.
        /// </summary>
        private static void SetProviderField(Provider p, string kv)
        {
            int colon = kv.IndexOf(':');
            if (colon <= 0) return;
            string k = kv.Substring(0, colon).Trim(), value = Unquote(kv.Substring(colon + 1));
            if (k == "behavior") p.Behavior = value.ToLowerInvariant();
            else if (k == "format") p.Format = value.ToLowerInvariant();
            else if (k == "path") p.Path = value;
        }

        /// <summary>
        /// Removes one pair of matching outer quotes. Single-quoted text turns '' into ', and
        /// double-quoted text unescapes \" and \\. For example 'it''s' becomes it's. Null becomes
        /// an empty string.
        /// </summary>
        private static string Unquote(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length >= 2 && ((s[0] == '"' && s[s.Length - 1] == '"') ||
                (s[0] == '\'' && s[s.Length - 1] == '\'')))
            {
                char q = s[0];
                s = s.Substring(1, s.Length - 2);
                s = q == '\'' ? s.Replace("''", "'") : s.Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            return s;
        }

        // Режем по разделителю только вне скобок: вложенные условия
        // логических правил содержат свои запятые.
        private static List<string> SplitTop(string s, char sep)
        {
            // Depth rises on any opening bracket and falls on any closing one, without checking
            // that they pair up; quotes do not affect it. "AND,((DOMAIN,a.com),(NETWORK,TCP))"
            // splits into "AND" and the whole bracketed rest. An empty input still gives one empty
            // part, so bits[0] always exists.
            List<string> parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '(' || c == '[' || c == '{') depth++;
                else if (c == ')' || c == ']' || c == '}') depth--;
                else if (c == sep && depth == 0) { parts.Add(s.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(s.Substring(start));
            return parts;
        }

        /// <summary>
        /// Removes only one outer pair: "((A,b))" becomes "(A,b)". It does not check that the first
        /// and last brackets belong to each other.
        /// </summary>
        private static string StripParens(string s)
        {
            s = (s ?? "").Trim();
            if (s.StartsWith("(") && s.EndsWith(")")) s = s.Substring(1, s.Length - 2);
            return s;
        }

        // ── Результат проверки одного условия ──────────────────────────
        private enum CK { Never, Always, Maybe, IfProc }

        /// <summary>
        /// Outcome of one condition. Never: cannot match. Always: matches. Maybe: the config alone
        /// cannot decide, and Why says why. IfProc: matches only when the connection comes from one
        /// of Procs.
        /// </summary>
        private sealed class Cond
        {
            public CK K;
            public string Why = "";
            public HashSet<string> Procs; // IfProc: что нужно, чтобы попало сюда
            public string Hit = "";       // первая строка списка, в которой увидели адрес
            /// <summary>
            /// Set only by NeedsAddress. Walk drops such outcomes for domain queries, because the
            /// pre-resolve note in Explain covers them.
            /// </summary>
            public bool IpOnly;           // Maybe: не хватило адреса, а не данных

            /// <summary>
            /// A property that builds a new object on each call, so a caller that changes Hit (as
            /// EvalRuleSet does) never changes a shared instance.
            /// </summary>
            public static Cond Never { get { return new Cond { K = CK.Never }; } }
            public static Cond Always(string hit) { return new Cond { K = CK.Always, Hit = hit }; }
            public static Cond Maybe(string why, string hit) { return new Cond { K = CK.Maybe, Why = why, Hit = hit }; }
        }

        /// <summary>
        /// One possible outcome of the walk: the target, the rule and list line that decided it,
        /// and, if it is not for everyone, the process and the reason it is uncertain.
        /// </summary>
        public sealed class Branch
        {
            public string Target = "";
            public string Rule = "";    // подходящее правило, «TYPE,payload»
            public string Hit = "";     // совпавшая строка списка (если было не наше правило)
            public string Who;          // процесс, если правило только для него
            public bool Uncertain;      // проверил не каждый адрес из списка
            public string UncertainWhy = "";
            public string Sub;          // имя SUB-RULE, внутри которого найдено правило
        }

        /// <summary>
        /// Query state for one Explain call. Exactly one of Host, Ip or Process is set by
        /// ParseQuery, and the other two may be set inside nested walks.
        /// </summary>
        private sealed class Ctx
        {
            public string Host;     // домен, null для запроса по IP
            public IPAddress Ip;    // адрес, null для запроса по домену
            public int Port;        // порт, если указан (443 по умолчанию в https://)
            public string Process;  // процесс, о котором спрашивают или для которого обходим SUB-RULE
            public Live Live;
            // Имя списка, которому нужен адрес: в сообщение о предварительном
            // резолве попадает оно, а не ссылающееся правило.
            public string ListLabel;
            /// <summary>
            /// Shared by every copy made by With, so rules met inside SUB-RULE walks add to the
            /// same pre-resolve list.
            /// </summary>
            public List<string> ResolveRules = new List<string>();
            /// <summary>
            /// Nesting level of SUB-RULE walks; Walk returns nothing once it passes 4.
            /// </summary>
            public int Depth;

            /// <summary>
            /// Copies the query for a nested SUB-RULE walk with another process. ListLabel is not
            /// copied and starts as null.
            /// </summary>
            public Ctx With(string process)
            {
                return new Ctx
                {
                    Host = Host, Ip = Ip, Port = Port, Process = process,
                    Live = Live, ResolveRules = ResolveRules, Depth = Depth + 1
                };
            }
        }

        /// <summary>
        /// Decides one "TYPE,payload" condition against the query. ruleText is the whole rule and
        /// becomes Cond.Hit, which lets EvalRuleSet and Walk tell whether a list line, not the rule
        /// itself, was what matched.
        /// </summary>
        private static Cond Eval(string type, string payload, bool noResolve, Ctx ctx, string ruleText)
        {
            // Types are compared in uppercase, so rule types are matched without regard to case.
            type = (type ?? "").Trim().ToUpperInvariant();
            payload = (payload ?? "").Trim();
            string host = ctx.Host;
            switch (type)
            {
                case "MATCH": return Cond.Always(ruleText);
                case "DOMAIN":
                    return host != null && host.Equals(payload, StringComparison.OrdinalIgnoreCase) ? Cond.Always(ruleText) : Cond.Never;
                case "DOMAIN-SUFFIX":
                    // Suffix match is per label: DOMAIN-SUFFIX,example.com matches a.example.com
                    // but not badexample.com.
                    return host != null && SuffixMatch(host, payload) ? Cond.Always(ruleText) : Cond.Never;
                case "DOMAIN-KEYWORD":
                    return host != null && host.IndexOf(payload, StringComparison.OrdinalIgnoreCase) >= 0 ? Cond.Always(ruleText) : Cond.Never;
                case "DOMAIN-WILDCARD":
                    return host != null && PatternMatch(payload, host) ? Cond.Always(ruleText) : Cond.Never;
                case "DOMAIN-REGEX":
                {
                    if (host == null) return Cond.Never;
                    // A pattern that Regex cannot parse gives Maybe, not Never.
                    try { return Regex.IsMatch(host, payload, RegexOptions.IgnoreCase) ? Cond.Always(ruleText) : Cond.Never; }
                    catch { return Cond.Maybe(Loc.T("Ex_WhyRegex"), ruleText); }
                }
                case "GEOSITE":
                    // No geosite data is read here, so a domain query can only get Maybe; IP and
                    // process queries get Never.
                    return host != null ? Cond.Maybe(Loc.T("Ex_WhyGeosite", payload), ruleText) : Cond.Never;
                case "IP-CIDR":
                case "IP-CIDR6":
                    // With an address given, the check is exact; with only a domain, the answer
                    // depends on how the domain resolves.
                    if (ctx.Ip != null) return CidrContains(payload, ctx.Ip) ? Cond.Always(ruleText) : Cond.Never;
                    return NeedsAddress(noResolve, ctx, ruleText, Loc.T("Ex_WhyCidr", payload));
                case "IP-ASN":
                {
                    // Без локальной базы ASN ответить нельзя — только «может быть».
                    if (ctx.Ip == null) return NeedsAddress(noResolve, ctx, ruleText, Loc.T("Ex_WhyAsn", payload));
                    // AsnOf returns the number as decimal text. Leading A and S letters are
                    // trimmed from the payload, so AS13335 and 13335 both compare as "13335". On a
                    // match the Hit is the bare condition, not the rule text.
                    string asn = AsnOf(ctx.Live, ctx.Ip);
                    if (asn == null) return Cond.Maybe(Loc.T("Ex_WhyAsn", payload), ruleText);
                    if (asn != payload.TrimStart('A', 'S', 'a', 's')) return Cond.Never;
                    return Cond.Always(type + "," + payload);
                }
                case "IP-SUFFIX":
                    if (ctx.Ip == null) return NeedsAddress(noResolve, ctx, ruleText, Loc.T("Ex_WhyIp", type + "," + payload));
                    // Even with an address, IP-SUFFIX is not computed, so the answer is Maybe.
                    return Cond.Maybe(Loc.T("Ex_WhyIp", type + "," + payload), ruleText);
                case "GEOIP":
                {
                    if (ctx.Ip != null)
                    {
                        // LAN and private are checked against the IsPrivate ranges. For other
                        // codes the lookup result only goes into the reason text, and "?" is shown
                        // when the lookup fails or returns nothing.
                        if (payload.Equals("LAN", StringComparison.OrdinalIgnoreCase) || payload.Equals("private", StringComparison.OrdinalIgnoreCase))
                            return IsPrivate(ctx.Ip) ? Cond.Always(ruleText) : Cond.Never;
                        string where = "";
                        try { where = GeoIpService.Lookup(ctx.Ip.ToString())?.Display ?? ""; } catch { }
                        return Cond.Maybe(Loc.T("Ex_WhyGeoip", payload, where.Length > 0 ? where : "?"), ruleText);
                    }
                    return NeedsAddress(noResolve, ctx, ruleText, Loc.T("Ex_WhyGeoip", payload, "?"));
                }
                case "PROCESS-NAME":
                case "PROCESS-PATH":
                case "PROCESS-NAME-REGEX":
                case "PROCESS-PATH-REGEX":
                {
                    // PROCESS-PATH is compared by file name only: a payload like C:\Apps\x.exe is
                    // compared as x.exe.
                    string want = payload;
                    if (type == "PROCESS-PATH") { try { want = Path.GetFileName(payload); } catch { } }
                    if (type.EndsWith("-REGEX"))
                    {
                        // Regex rules cannot list the processes they would match, so a domain or
                        // IP query gets Maybe here.
                        if (ctx.Process == null) return Cond.Maybe(Loc.T("Ex_WhyProcRegex", payload), ruleText);
                        try { return Regex.IsMatch(ctx.Process, payload, RegexOptions.IgnoreCase) ? Cond.Always(ruleText) : Cond.Never; }
                        catch { return Cond.Maybe(Loc.T("Ex_WhyProcRegex", payload), ruleText); }
                    }
                    if (ctx.Process != null)
                        return ctx.Process.Equals(want, StringComparison.OrdinalIgnoreCase) ? Cond.Always(ruleText) : Cond.Never;
                    // With no process in the query, the rule becomes IfProc for that one name, and
                    // Walk turns it into a branch tagged with that process.
                    return new Cond { K = CK.IfProc, Procs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { want }, Hit = ruleText };
                }
                case "DST-PORT":
                    // Port is 0 when the query gave none, so the port condition stays open.
                    if (ctx.Port <= 0) return Cond.Maybe(Loc.T("Ex_WhyPort", payload), ruleText);
                    return PortMatch(payload, ctx.Port) ? Cond.Always(ruleText) : Cond.Never;
                case "NETWORK":
                    // Запрос проверяем как TCP-соединение.
                    return payload.Equals("TCP", StringComparison.OrdinalIgnoreCase)
                        ? Cond.Always(ruleText) : Cond.Maybe(Loc.T("Ex_WhyUdp"), ruleText);
                case "RULE-SET":
                    return EvalRuleSet(payload, noResolve, ctx, ruleText);
                case "AND":
                case "OR":
                case "NOT":
                {
                    // Example: "((DOMAIN,a.com),(DST-PORT,443))" is stripped to
                    // "(DOMAIN,a.com),(DST-PORT,443)", split at the top level, and each part is
                    // stripped to "DOMAIN,a.com" and so on, then evaluated again by Eval. Each
                    // part reads its own no-resolve from its third field onward.
                    var parts = SplitTop(StripParens(payload), ',').Select(x => StripParens(x)).Where(x => x.Length > 0)
                        .Select(x =>
                        {
                            List<string> bits = SplitTop(x, ',');
                            bool nr = bits.Skip(2).Any(o => o.Trim().Equals("no-resolve", StringComparison.OrdinalIgnoreCase));
                            return Eval(bits[0], bits.Count > 1 ? bits[1] : "", nr, ctx, ruleText);
                        }).ToList();
                    if (type == "OR") return Or(parts, ruleText);
                    if (type == "AND") return And(parts, ruleText);
                    // NOT uses only the first part: Always becomes Never, Never becomes Always,
                    // and anything else, including IfProc, becomes Maybe. With no parts, n is
                    // Never, so the result is Always.
                    Cond n = parts.FirstOrDefault() ?? Cond.Never;
                    if (n.K == CK.Always) return Cond.Never;
                    return n.K == CK.Never ? Cond.Always(ruleText) : Cond.Maybe(n.Why.Length > 0 ? n.Why : Loc.T("Ex_WhyProgram"), ruleText);
                }
                default:
                    // Any type not listed above, such as a source-address or inbound rule, cannot
                    // be judged from the query and is Maybe.
                    return Cond.Maybe(Loc.T("Ex_WhyOther", type), ruleText);
            }
        }

        // Условию нужен адрес, а спрашивают про домен: ответ зависит от
        // предварительного резолва. Запоминаем, какое правило или список его требует.
        private static Cond NeedsAddress(bool noResolve, Ctx ctx, string ruleText, string why)
        {
            // Process queries have no host, and a no-resolve rule does not resolve a domain, so
            // both cases are Never.
            if (ctx.Host == null || noResolve) return Cond.Never;
            // Inside a RULE-SET the list label is recorded instead of the rule. Each label is
            // added once, in the order it is first met.
            string label = ctx.ListLabel ?? ruleText;
            if (!ctx.ResolveRules.Contains(label)) ctx.ResolveRules.Add(label);
            Cond c = Cond.Maybe(why, ruleText);
            c.IpOnly = true;
            return c;
        }

        /// <summary>
        /// Priority: any Always wins and keeps its sub-hit. Next comes a Maybe, preferring one that
        /// lacks data over one that lacks only an address, and its IpOnly flag is kept. Next, every
        /// IfProc set is merged: {a.exe} and {b.exe} give {a.exe, b.exe}. An empty list gives
        /// Never.
        /// </summary>
        private static Cond Or(List<Cond> all, string ruleText)
        {
            Cond yes = all.FirstOrDefault(c => c.K == CK.Always);
            if (yes != null) return Cond.Always(yes.Hit.Length > 0 ? yes.Hit : ruleText);
            var maybe = all.FirstOrDefault(c => c.K == CK.Maybe && !c.IpOnly) ?? all.FirstOrDefault(c => c.K == CK.Maybe);
            if (maybe != null)
            {
                Cond m = Cond.Maybe(maybe.Why, maybe.Hit);
                m.IpOnly = maybe.IpOnly;
                return m;
            }
            var procs = new HashSet<string>(all.Where(c => c.K == CK.IfProc).SelectMany(c => c.Procs), StringComparer.OrdinalIgnoreCase);
            if (procs.Count > 0) return new Cond { K = CK.IfProc, Procs = procs, Hit = ruleText };
            return Cond.Never;
        }

        /// <summary>
        /// Any Never, or no parts at all, gives Never. If all parts are Always the result is
        /// Always. Any Maybe makes the result Maybe, but without IpOnly, so Walk keeps such an AND
        /// as an uncertain branch even for domain queries.
        /// </summary>
        private static Cond And(List<Cond> all, string ruleText)
        {
            if (all.Count == 0 || all.Any(c => c.K == CK.Never)) return Cond.Never;
            if (all.All(c => c.K == CK.Always)) return Cond.Always(ruleText);
            Cond maybe = all.FirstOrDefault(c => c.K == CK.Maybe);
            if (maybe != null) return Cond.Maybe(maybe.Why, ruleText);
            // The remaining parts are Always or IfProc. Always parts add no limit, so the IfProc
            // sets are intersected: {a,b} with {b} gives {b}, and an empty intersection gives
            // Never.
            HashSet<string> procs = null;
            foreach (var c in all.Where(c => c.K == CK.IfProc))
            {
                if (procs == null) procs = new HashSet<string>(c.Procs, StringComparer.OrdinalIgnoreCase);
                else procs.IntersectWith(c.Procs);
            }
            if (procs != null && procs.Count > 0) return new Cond { K = CK.IfProc, Procs = procs, Hit = ruleText };
            return Cond.Never;
        }

        /// <summary>
        /// Unknown provider, binary mrs format or a list file not on disk all give Maybe with their
        /// own reason. Otherwise the result depends on behavior: domain, ipcidr, or classical,
        /// where each line is a rule of its own.
        /// </summary>
        private static Cond EvalRuleSet(string name, bool noResolve, Ctx ctx, string ruleText)
        {
            Provider p;
            if (!ctx.Live.Providers.TryGetValue(name, out p))
                return Cond.Maybe(Loc.T("Ex_WhyNoList", name), ruleText);
            if (p.Format == "mrs") return Cond.Maybe(Loc.T("Ex_WhyMrs", ListTitle(name)), ruleText);
            // An inline payload takes precedence over a file path.
            List<string> items = p.Inline ?? ReadList(ctx.Live, p);
            if (items == null) return Cond.Maybe(Loc.T("Ex_WhyNotDownloaded", ListTitle(name)), ruleText);
            if (p.Behavior == "domain")
            {
                if (ctx.Host == null) return Cond.Never;
                // Domain lists are tested with PatternMatch. The first matching entry becomes the
                // Hit, and an IP query never matches.
                foreach (string raw in items) if (PatternMatch(raw, ctx.Host)) return Cond.Always(raw);
                return Cond.Never;
            }
            if (p.Behavior == "ipcidr")
            {
                if (ctx.Ip == null)
                {
                    // В сообщение о резолве попадёт имя списка, а не ссылающееся правило.
                    string prevLabel = ctx.ListLabel;
                    ctx.ListLabel = Loc.T("Ex_ResolveList", ListTitle(name));
                    try { return NeedsAddress(noResolve, ctx, ruleText, Loc.T("Ex_WhyList", ListTitle(name))); }
                    finally { ctx.ListLabel = prevLabel; }
                }
                foreach (string raw in items) if (CidrContains(raw, ctx.Ip)) return Cond.Always(raw);
                return Cond.Never;
            }
            // classical: строки вида «TYPE,payload»
            List<Cond> subs = new List<Cond>();
            string prev = ctx.ListLabel;
            ctx.ListLabel = Loc.T("Ex_ResolveList", ListTitle(name));
            try
            {
                foreach (string raw in items)
                {
                    List<string> bits = SplitTop(raw, ',');
                    if (bits.Count < 2) continue;
                    // A no-resolve on the RULE-SET rule applies to every line of the list, and a
                    // line can add its own.
                    bool nr = noResolve || bits.Skip(2).Any(o => o.Trim().Equals("no-resolve", StringComparison.OrdinalIgnoreCase));
                    Cond c = Eval(bits[0], bits[1], nr, ctx, ruleText);
                    // The first line that surely matches decides, and its raw text becomes the
                    // Hit.
                    if (c.K == CK.Always) return Cond.Always(raw);
                    // Lines that only might match are kept, with their Hit changed to the list
                    // line, and Or picks the most telling one after the loop.
                    if (c.K != CK.Never) { if (c.Hit == ruleText) c.Hit = raw; subs.Add(c); }
                }
            }
            finally { ctx.ListLabel = prev; }
            return subs.Count > 0 ? Or(subs, ruleText) : Cond.Never;
        }

        /// <summary>
        /// Parsed list files keyed by full path, case-insensitively, together with the file's last
        /// write time. An entry is reused until that time changes. The same object is also the lock
        /// for the ASN reader.
        /// </summary>
        private static readonly Dictionary<string, Tuple<DateTime, List<string>>> _listCache
            = new Dictionary<string, Tuple<DateTime, List<string>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves the provider path against WorkDir, e.g. ./rules/ads.yaml becomes
        /// WorkDir/rules/ads.yaml. It returns null when there is no path or no file, which
        /// EvalRuleSet reports as a list not yet downloaded.
        /// </summary>
        private static List<string> ReadList(Live live, Provider p)
        {
            if (string.IsNullOrEmpty(p.Path)) return null;
            string rel = p.Path.StartsWith("./") ? p.Path.Substring(2) : p.Path;
            string file = Path.Combine(live.WorkDir, rel.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(file)) return null;
            DateTime stamp = File.GetLastWriteTimeUtc(file);
            lock (_listCache)
            {
                Tuple<DateTime, List<string>> hit;
                // A cached list is returned as the same instance to every caller, so callers must
                // only read it.
                if (_listCache.TryGetValue(file, out hit) && hit.Item1 == stamp) return hit.Item2;
            }
            var list = new List<string>();
            // Any format other than text is parsed as YAML: lines are skipped until payload:, then
            // only "-" items are taken, with a trailing " #" comment cut and quotes removed. For
            // example - '+.example.com' # ads gives +.example.com. In text format every
            // non-comment line is an item.
            bool yaml = p.Format != "text";
            bool inPayload = !yaml;
            foreach (string raw in File.ReadLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (yaml)
                {
                    if (!inPayload) { inPayload = line.StartsWith("payload:"); continue; }
                    if (!line.StartsWith("-")) continue;
                    line = line.Substring(1).Trim();
                    int cmt = line.IndexOf(" #", StringComparison.Ordinal);
                    if (cmt >= 0) line = line.Substring(0, cmt).Trim();
                    line = Unquote(line);
                }
                if (line.Length > 0) list.Add(line);
            }
            lock (_listCache) _listCache[file] = Tuple.Create(stamp, list);
            return list;
        }

        /// <summary>
        /// Leading dots on the suffix are dropped. example.com matches example.com and
        /// a.example.com, but not badexample.com.
        /// </summary>
        internal static bool SuffixMatch(string host, string suffix)
        {
            suffix = suffix.TrimStart('.');
            return host.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Follows the mihomo domain-list forms. "+.x" matches x and its subdomains, ".x" matches
        /// subdomains only, and "*" stands for exactly one label, so *.example.com matches
        /// a.example.com but neither example.com nor a.b.example.com. Anything else must be equal.
        /// Both sides are lowercased, and a trailing dot on the host is dropped.
        /// </summary>
        internal static bool PatternMatch(string pattern, string host)
        {
            string p = (pattern ?? "").Trim().ToLowerInvariant(), h = host.ToLowerInvariant().TrimEnd('.');
            if (p.Length == 0) return false;
            if (p.StartsWith("+.")) return SuffixMatch(h, p.Substring(2));
            if (p.StartsWith(".")) return h.EndsWith(p);
            if (p.IndexOf('*') >= 0)
            {
                // Regex.Escape turns * into \*, which is then replaced by one non-dot run.
                string rx = "^" + Regex.Escape(p).Replace("\\*", "[^.]+") + "$";
                return Regex.IsMatch(h, rx);
            }
            return h == p;
        }

        /// <summary>
        /// A bare address counts as /32 or /128. Addresses of different families never match, and
        /// any unparsable input or exception gives false. /0 matches every address of the same
        /// family.
        /// </summary>
        internal static bool CidrContains(string cidr, IPAddress ip)
        {
            try
            {
                string c = (cidr ?? "").Trim();
                IPAddress net;
                int bits;
                int slash = c.IndexOf('/');
                if (slash < 0)
                {
                    if (!IPAddress.TryParse(c, out net)) return false;
                    bits = net.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
                }
                else
                {
                    if (!IPAddress.TryParse(c.Substring(0, slash), out net)) return false;
                    if (!int.TryParse(c.Substring(slash + 1), out bits)) return false;
                }
                if (net.AddressFamily != ip.AddressFamily) return false;
                byte[] a = net.GetAddressBytes(), b = ip.GetAddressBytes();
                for (int i = 0; i < a.Length && bits > 0; i++, bits -= 8)
                {
                    int mask = bits >= 8 ? 0xFF : (0xFF << (8 - bits)) & 0xFF;
                    if ((a[i] & mask) != (b[i] & mask)) return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Well-known private, loopback, link-local, carrier-grade NAT and IPv6 unique-local
        /// ranges; the GEOIP LAN and private payloads are checked against them.
        /// </summary>
        private static bool IsPrivate(IPAddress ip)
        {
            foreach (string c in new[] { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "127.0.0.0/8",
                "169.254.0.0/16", "100.64.0.0/10", "fc00::/7", "fe80::/10", "::1/128" })
                if (CidrContains(c, ip)) return true;
            return false;
        }

        private static bool PortMatch(string spec, int port)
        {
            // Parts are separated by / or , and a part is either one port or a range a-b. For
            // "80/8000-8100", port 8080 falls into the range. Parts that do not parse are skipped.
            foreach (string part in spec.Split(new[] { '/', ',' }))
            {
                string s = part.Trim();
                int dash = s.IndexOf('-');
                int a, b;
                if (dash > 0 && int.TryParse(s.Substring(0, dash), out a) && int.TryParse(s.Substring(dash + 1), out b))
                {
                    if (port >= a && port <= b) return true;
                }
                else if (int.TryParse(s, out a) && a == port) return true;
            }
            return false;
        }

        // ASN берём из локальной базы ASN.mmdb в рабочей папке.
        // Нет базы или адрес не нашёлся — null.
        private static string AsnOf(Live live, IPAddress ip)
        {
            // Any failure, including a database that cannot be opened, gives null, and Eval then
            // answers Maybe.
            try
            {
                string path = Path.Combine(live.WorkDir, "ASN.mmdb");
                if (!File.Exists(path)) return null;
                lock (_listCache)
                {
                    // The reader is opened once per path and kept memory-mapped; it is reopened
                    // only when the work folder changes. The lock it shares with _listCache keeps
                    // concurrent calls from swapping it mid-lookup.
                    if (_asnReader == null || _asnPath != path)
                    {
                        _asnReader?.Dispose();
                        _asnReader = new DatabaseReader(path, MaxMind.Db.FileAccessMode.MemoryMapped);
                        _asnPath = path;
                    }
                    MaxMind.GeoIP2.Responses.AsnResponse resp;
                    return _asnReader.TryAsn(ip, out resp) && resp.AutonomousSystemNumber.HasValue
                        ? resp.AutonomousSystemNumber.Value.ToString() : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Shared ASN reader and the path it was opened from; used only inside AsnOf under the
        /// lock.
        /// </summary>
        private static DatabaseReader _asnReader;
        private static string _asnPath;

        // Все ветви решения, сколько их ни есть. Условие по процессу (IfProc)
        // не отбрасывает правило: для каждого такого процесса обходим его
        // SUB-RULE отдельно и помечаем ветви этим процессом.
        private static List<Branch> Walk(List<string> lines, Ctx ctx, string sub)
        {
            // processed records processes that already got a branch in this list, so a later rule
            // cannot add a second, unreachable branch for the same process.
            List<Branch> result = new List<Branch>();
            HashSet<string> processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A SUB-RULE block that is missing gives null lines and no branches. The depth limit
            // stops SUB-RULE blocks that refer to each other from recursing without end.
            if (lines == null || ctx.Depth > 4) return result;
            foreach (string raw in lines)
            {
                List<string> bits = SplitTop(raw, ',');
                if (bits.Count == 0) continue;
                string type = bits[0].Trim().ToUpperInvariant();
                if (type == "MATCH")
                {
                    // MATCH ends the list for everyone still undecided. With no target given it is
                    // shown as DIRECT.
                    result.Add(new Branch { Target = bits.Count > 1 ? bits[1].Trim() : "DIRECT", Rule = raw, Sub = sub });
                    return result;
                }
                if (type == "SUB-RULE")
                {
                    if (bits.Count < 3) continue;
                    // For SUB-RULE,(DOMAIN-SUFFIX,x.com),blk, bits[1] is "(DOMAIN-SUFFIX,x.com)"
                    // and cond becomes DOMAIN-SUFFIX and x.com; the block name is the third field.
                    List<string> cond = SplitTop(StripParens(bits[1]), ',');
                    bool nr = cond.Skip(2).Any(o => o.Trim().Equals("no-resolve", StringComparison.OrdinalIgnoreCase));
                    Cond c = Eval(cond[0], cond.Count > 1 ? cond[1] : "", nr, ctx, raw);
                    string name = bits[2].Trim();
                    List<string> rules;
                    ctx.Live.SubRules.TryGetValue(name, out rules);
                    if (c.K == CK.Never) continue;
                    if (c.K == CK.IfProc)
                    {
                        // Обходим SUB-RULE для каждого процесса, которого ждёт условие.
                        foreach (string who in c.Procs)
                        {
                            if (!processed.Add(who)) continue;
                            // Each waited-for process walks the block with itself as the known
                            // process, so process rules inside it get a definite answer.
                            foreach (Branch b in Walk(rules, ctx.With(who), name))
                            {
                                b.Who = who;
                                result.Add(b);
                            }
                        }
                        continue;
                    }
                    List<Branch> nested = Walk(rules, ctx.With(ctx.Process), name);
                    // The nested walk has already run, but its branches are dropped when the
                    // condition lacked only the domain's address.
                    if (c.K == CK.Maybe && c.IpOnly && ctx.Host != null) continue; // уже учтено в предварительном резолве
                    if (c.K == CK.Maybe)
                    {
                        // Условие под вопросом — ветви внутри тоже не точные.
                        foreach (Branch b in nested)
                        {
                            b.Uncertain = true;
                            b.UncertainWhy = c.Why;
                            // An inner tag is kept; otherwise the branch is tagged with the
                            // process this walk is for, if any.
                            b.Who = b.Who ?? ctx.Process;
                            result.Add(b);
                        }
                        continue;
                    }
                    foreach (Branch b in nested)
                    {
                        // At the top level an untagged inner branch applies to everyone; inside a
                        // nested walk it belongs to the process that walk is for.
                        b.Who = b.Who ?? (ctx.Depth > 0 ? ctx.Process : null);
                        result.Add(b);
                    }
                    // Есть точное решение для всех — дальше смотреть незачем.
                    if (nested.Any(b => !b.Uncertain && b.Who == null)) return result;
                    continue;
                }
                // An ordinary rule needs a type, a payload and a target.
                if (bits.Count < 3) continue;
                string target = bits[2].Trim();
                // A PASS target decides nothing, so the scan goes on to the next rule.
                if (target.Equals("PASS", StringComparison.OrdinalIgnoreCase)) continue;
                // no-resolve may be any field after the target.
                bool noResolve = bits.Skip(3).Any(o => o.Trim().Equals("no-resolve", StringComparison.OrdinalIgnoreCase));
                Cond hit = Eval(type, bits[1], noResolve, ctx, raw);
                if (hit.K == CK.Never) continue;
                if (hit.K == CK.Maybe)
                {
                    // Если не хватило только адреса домена, это уходит в
                    // предварительный резолв, а не в отдельную ветвь.
                    if (hit.IpOnly && ctx.Host != null) continue;
                    // Hit is left empty when the rule itself matched, so HowText shows the rule
                    // rather than repeating it.
                    result.Add(new Branch { Uncertain = true, UncertainWhy = hit.Why, Target = target, Rule = raw, Hit = hit.Hit == raw ? "" : hit.Hit, Sub = sub });
                    continue;
                }
                if (hit.K == CK.IfProc)
                {
                    foreach (string who in hit.Procs)
                        if (processed.Add(who)) result.Add(new Branch { Who = who, Target = target, Rule = raw, Sub = sub });
                    continue;
                }
                result.Add(new Branch { Target = target, Rule = raw, Hit = hit.Hit == raw ? "" : hit.Hit, Sub = sub });
                return result; // всё, что после совпавшего правила, этому адресу не достанется
            }
            // Список кончился без решения — дальше трафик идёт напрямую.
            result.Add(new Branch { Target = "DIRECT", Rule = "", Sub = sub });
            return result;
        }

        // ── Публичное объяснение ───────────────────────────────────────
        public sealed class Result
        {
            public string Text = "";
            public string Host;                 // домен, если у него есть прямые ветви
            /// <summary>
            /// Servers that resolve names for direct branches: direct-nameserver if the config has
            /// any, otherwise nameserver without the "system" entry. This is the Live list itself,
            /// not a copy.
            /// </summary>
            public List<string> DirectServers = new List<string>();
            public bool DirectIsOwn;            // true, если это direct-nameserver
        }

        /// <summary>
        /// Reads the config, parses the query and walks the rules. It then builds one text row per
        /// distinct outcome, with target, deciding rule and owning app, and DNS servers. Branches
        /// for different processes that produce the same text share one row.
        /// </summary>
        public static Result Explain(AppConfig cfg, string query)
        {
            Result result = new Result();
            Live live = Read(cfg);
            if (live == null)
            {
                result.Text = Loc.T("Ex_NoConfig");
                return result;
            }
            Ctx ctx = new Ctx { Live = live };
            // Fills exactly one of Process, Ip or Host, plus Port when one was given.
            if (!ParseQuery(query, ctx))
            {
                result.Text = Loc.T("Ex_BadQuery");
                return result;
            }
            StringBuilder sb = new StringBuilder();
            string machineSrv = string.Join(", ", live.Nameserver);
            string ownSrv = string.Join(", ", live.DirectNs);

            if (ctx.Ip != null)
            {
                // Addresses excluded from the tun routes are answered at once, without walking any
                // rules.
                if (live.RouteExclude.Any(c => CidrContains(c, ctx.Ip)))
                {
                    result.Text = Loc.T("Ex_IpExcluded", ctx.Ip);
                    return result;
                }
                sb.AppendLine(Loc.T("Ex_HeadIp", ctx.Ip));
                sb.AppendLine("   " + Loc.T("Ex_IpSniff"));
            }
            else if (ctx.Host != null)
            {
                sb.AppendLine(Loc.T("Ex_HeadHost", ctx.Host + (ctx.Port > 0 ? ":" + ctx.Port : "")));
                bool filtered = live.FakeIpFilter.Any(f => PatternMatch(f, ctx.Host));
                // Chooses one DNS note: the name is in fake-ip-filter, fake-ip mode is on, or
                // fake-ip is off.
                sb.AppendLine("   " + (filtered ? Loc.T("Ex_FakeIpFiltered", machineSrv) : live.FakeIp ? Loc.T("Ex_FakeIp") : Loc.T("Ex_NoFakeIp", machineSrv)));
            }
            else
                sb.AppendLine(Loc.T("Ex_HeadProc", ctx.Process));

            List<Branch> decisions = Walk(live.Rules, ctx, null);

            // Владельцев правил (какое приложение их добавило) ищем по индексу из настроек.
            Dictionary<string, EngineLog.RuleHit> owners = EngineLog.BuildOwnerIndex(cfg);
            // When some branches are process-specific, the untagged row is worded as "everyone
            // else" instead of "anyone".
            bool multi = decisions.Any(b => b.Who != null);
            // Display name of the all-traffic app entry, or a localized default when it has none.
            string allName = (cfg.Apps ?? new List<AppEntry>()).FirstOrDefault(a => a != null && a.IsAllTraffic)?.Name;
            if (string.IsNullOrWhiteSpace(allName)) allName = Loc.T("Ex_AllTraffic");

            // Неуверенные ветви одного процесса показываем не больше двух, остальные считаем.
            Dictionary<string, int> branchesWho = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int uncertainExtra = 0;
            var rows = new List<KeyValuePair<string, List<string>>>();
            foreach (Branch b in decisions)
            {
                // Uncertain branches are counted per process, and from the third one on they are
                // hidden and only counted.
                if (b.Uncertain && b.Who != null)
                {
                    int seen; branchesWho.TryGetValue(b.Who, out seen); branchesWho[b.Who] = ++seen;
                    if (seen > 2) { uncertainExtra++; continue; }
                }
                StringBuilder how = new StringBuilder();
                how.Append((b.Uncertain ? Loc.T("Ex_Maybe", b.UncertainWhy) + " " : "") + TargetText(live, b.Target));
                how.Append("\n   " + HowText(live, owners, b, ctx, allName));
                // Process-only queries get no DNS line, since no name is being resolved.
                if (ctx.Process == null || ctx.Host != null)
                {
                    string dns = DnsText(live, b, ctx, machineSrv, ownSrv);
                    if (dns.Length > 0) how.Append("\n   " + dns);
                }
                string key = how.ToString();
                // Rows are keyed by their full text. A process branch joins an existing process
                // row with the same text, while untagged branches always get a row of their own.
                int found = b.Who == null ? -1 : rows.FindIndex(x => x.Key == key && x.Value[0] != null);
                if (found >= 0) rows[found].Value.Add(b.Who);
                else rows.Add(new KeyValuePair<string, List<string>>(key, new List<string> { b.Who }));
            }
            sb.AppendLine();
            foreach (var row in rows)
            {
                string who;
                if (row.Value[0] != null)
                {
                    List<string> procs = row.Value.Select(p => p + " («" + OwnerName(owners, p) + "»)").ToList();
                    // At most six processes are listed, then "…+N" for the rest.
                    who = Loc.T("Ex_WhoProc", procs.Count > 6 ? string.Join(", ", procs.Take(6)) + " …+" + (procs.Count - 6) : string.Join(", ", procs));
                }
                else if (ctx.Process != null) who = Loc.T("Ex_WhoThis", ctx.Process);
                else who = multi ? Loc.T("Ex_WhoOthers") : Loc.T("Ex_WhoAny");
                sb.AppendLine("• " + who + ": " + row.Key.Replace("\n", Environment.NewLine));
            }
            if (uncertainExtra > 0) sb.AppendLine("   " + Loc.T("Ex_MoreMaybe", uncertainExtra));

            // Only domain queries list the rules and lists that would make the name be resolved
            // first.
            if (ctx.ResolveRules.Count > 0 && ctx.Host != null)
            {
                sb.AppendLine();
                sb.AppendLine(Loc.T("Ex_PreResolve", machineSrv,
                    string.Join(", ", ctx.ResolveRules.Take(6)) +
                    (ctx.ResolveRules.Count > 6 ? " …+" + (ctx.ResolveRules.Count - 6) : "")));
            }

            // Host and the direct servers are filled only when at least one branch goes direct.
            if (ctx.Host != null && decisions.Any(b => IsDirect(b.Target)))
            {
                result.Host = ctx.Host;
                result.DirectIsOwn = live.DirectNs.Count > 0;
                result.DirectServers = result.DirectIsOwn ? live.DirectNs
                    : live.Nameserver.Where(n => n != "system").ToList();
            }
            result.Text = sb.ToString().TrimEnd();
            return result;
        }

        private static bool ParseQuery(string query, Ctx ctx)
        {
            // Surrounding quotes are removed. A name ending in .exe with no forward slash is a
            // process query and is reduced with Path.GetFileName, so C:\Tools\app.exe gives
            // app.exe.
            string q = (query ?? "").Trim().Trim('"', '\'');
            if (q.Length == 0) return false;
            if (q.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && q.IndexOf('/') < 0)
            {
                try { ctx.Process = Path.GetFileName(q); } catch { ctx.Process = q; }
                return true;
            }
            if (q.IndexOf("://", StringComparison.Ordinal) < 0) q = "http://" + q;
            Uri uri;
            if (!Uri.TryCreate(q, UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host)) return false;
            // IPv6 brackets and a trailing dot are removed, and the host is lowercased for
            // matching.
            string host = uri.Host.Trim('[', ']').TrimEnd('.').ToLowerInvariant();
            // Порт берём, только если он указан явно или это https.
            if (!uri.IsDefaultPort || q.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) ctx.Port = uri.Port;
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip)) ctx.Ip = ip;
            else if (host.IndexOf('.') > 0) ctx.Host = host;
            else return false;
            return true;
        }

        private static bool IsDirect(string t)
        {
            // A target counts as direct when it is DIRECT or when MihomoConfigBuilder.IsNicTarget
            // accepts it.
            return (t ?? "").Trim().Equals("DIRECT", StringComparison.OrdinalIgnoreCase) ||
                   MihomoConfigBuilder.IsNicTarget(t);
        }
        /// <summary>
        /// Every target starting with REJECT counts as a block.
        /// </summary>
        private static bool IsBlock(string t) { return (t ?? "").Trim().StartsWith("REJECT", StringComparison.OrdinalIgnoreCase); }

        // Имя слота VPN для показа берём из VpnStatus; без данных — по имени прокси.
        private static string SlotName(string proxy)
        {
            // A failed VpnStatus lookup is ignored. The fallback drops a vpn_ prefix, so vpn_home
            // is shown as home.
            proxy = MihomoConfigBuilder.BaseProxyName(proxy);
            try
            {
                VpnRoute r = VpnStatus.Routes.FirstOrDefault(x => x.ProxyName == proxy && !string.IsNullOrEmpty(x.SlotName));
                if (r != null) return r.SlotName;
            }
            catch { }
            return proxy.StartsWith("vpn_") ? proxy.Substring(4) : proxy;
        }

        // Куда уходит трафик: напрямую (с меткой сетевой карты, если есть),
        // блокировка, группа или конкретный VPN.
        private static string TargetText(Live live, string target)
        {
            // The order matters: direct and block are checked before groups. A name is shown as a
            // group only if it is a group and not also a proxy.
            string t = (target ?? "").Trim();
            string nic = MihomoConfigBuilder.NicLabelOf(t);
            string suffix = nic != null ? " · " + nic : "";
            if (IsDirect(t)) return Loc.T("Ex_TDirect") + suffix;
            if (IsBlock(t)) return Loc.T("Ex_TBlock");
            return live.Groups.Contains(t) && !live.Proxies.ContainsKey(t)
                ? Loc.T("Ex_TSub", MihomoConfigBuilder.BaseProxyName(t)) + suffix
                : Loc.T("Ex_TVpn", SlotName(t)) + suffix;
        }

        // Имя правила приложения, которому принадлежит процесс.
        private static string OwnerName(Dictionary<string, EngineLog.RuleHit> owners, string key)
        {
            EngineLog.RuleHit h = EngineLog.FindOwner(owners, key);
            // "?" when no app rule owns the process.
            return h != null ? h.RuleName : "?";
        }

        // «что случится»: какое правило решило и какому приложению оно принадлежит.
        private static string HowText(Live live, Dictionary<string, EngineLog.RuleHit> owners, Branch b, Ctx ctx, string allName)
        {
            // A branch without a rule is where a list ended undecided: either a SUB-RULE block or
            // the main rules.
            if (string.IsNullOrEmpty(b.Rule))
                return b.Sub != null ? Loc.T("Ex_HowSubEnd", b.Sub) : Loc.T("Ex_HowNoRule");
            List<string> bits = SplitTop(b.Rule, ',');
            string type = bits[0].Trim().ToUpperInvariant();
            string payload = bits.Count > 1 ? bits[1].Trim() : "";
            // The text shown is the matched list line when one differs from the rule, otherwise
            // "TYPE,payload", and nothing for MATCH.
            string hit = b.Hit.Length > 0 && b.Hit != b.Rule ? b.Hit : (type == "MATCH" ? "" : type + "," + payload);
            if (b.Sub != null)
            {
                if (type == "MATCH") return Loc.T("Ex_HowSubMatch", b.Sub);
                string list = type == "RULE-SET" ? ListTitle(payload) : null;
                return list == null ? Loc.T("Ex_HowSubRule", b.Sub, hit) : Loc.T("Ex_HowSubList", b.Sub, list, hit);
            }
            if (type == "MATCH")
                return IsDirect(bits.Count > 1 ? bits[1] : "")
                    ? Loc.T("Ex_HowMatchDirect")
                    : Loc.T("Ex_HowMatchAll", allName);
            // Process rules are described only by what their target does: direct, blocked or sent
            // elsewhere.
            if (type.StartsWith("PROCESS-", StringComparison.Ordinal))
            {
                string tgt = bits.Count > 2 ? bits[2] : "";
                return !IsBlock(tgt) ? (IsDirect(tgt) ? Loc.T("Ex_HowProcDirect") : Loc.T("Ex_HowProc")) : Loc.T("Ex_HowProcKill");
            }

            // The owning app is looked up by payload and the queried host; a rule with no owner is
            // shown bare.
            EngineLog.RuleHit own = EngineLog.FindOwner(owners, payload, ctx.Host);
            if (own == null) return Loc.T("Ex_HowBare", hit);
            if (IsBlock(bits.Count > 2 ? bits[2] : "") && own.KillSwitch)
                return Loc.T("Ex_HowKill", own.RuleName, hit);
            // Правило приложения, которому нужен VPN, ведёт напрямую — значит, оно выключено.
            if (IsDirect(bits.Count > 2 ? bits[2] : "") && own.RequiresVpn)
                return Loc.T("Ex_HowRuleOff", own.RuleName, hit);
            return Loc.T("Ex_HowRule", own.RuleName, hit);
        }

        // Какие DNS-серверы разрешат имя для этой ветви.
        private static string DnsText(Live live, Branch b, Ctx ctx, string machine, string own)
        {
            // An IP query needs no name resolution, and a process query gets no DNS line.
            if (ctx.Host == null)
                return ctx.Ip != null ? Loc.T("Ex_DnsNoneIp") : "";
            string target = (b.Target ?? "").Trim();
            if (IsBlock(target)) return Loc.T("Ex_DnsBlock");
            // Direct branches use direct-nameserver when the config has one, otherwise the
            // machine-side nameserver list.
            if (IsDirect(target)) return own.Length > 0 ? Loc.T("Ex_DnsDirectOwn", own) : Loc.T("Ex_DnsDirectMachine", machine);
            ProxyInfo proxy;
            // A WireGuard proxy with remote-dns-resolve and its own servers resolves through
            // those; otherwise names are resolved locally before the tunnel. Other proxies and
            // groups resolve on the remote side.
            if (live.Proxies.TryGetValue(target, out proxy) && proxy.Type == "wireguard")
                return proxy.RemoteDns && proxy.Dns.Count > 0
                    ? Loc.T("Ex_DnsWg", SlotName(target), string.Join(", ", proxy.Dns))
                    : Loc.T("Ex_DnsWgLocal", machine);
            return Loc.T("Ex_DnsRemote", live.Groups.Contains(target) && !live.Proxies.ContainsKey(target) ? target : SlotName(target));
        }

        // Имя набора в правиле — «префикс__название»; в сообщении
        // пользователю оставляем название.
        private static string ListTitle(string key)
        {
            // Only the first "__" counts: p__ads gives ads, and a__b__c gives b__c. A key without
            // "__" is shown unchanged.
            string s = key ?? "";
            int sep = s.IndexOf("__", StringComparison.Ordinal);
            return sep >= 0 ? s.Substring(sep + 2) : s;
        }

        // ── То же самое в общем плане: без вопроса про конкретный адрес ──
        public static string DirectSummary(AppConfig cfg)
        {
            // Builds a summary without a query: where traffic goes once no rule matched, which app
            // tiles go direct, and what each SUB-RULE block sends direct.
            Live live = Read(cfg);
            if (live == null) return Loc.T("Dns_SumNoConfig");
            StringBuilder sb = new StringBuilder();
            // The last rule is taken as the final one; with no rules, MATCH,DIRECT is assumed.
            string final = live.Rules.LastOrDefault() ?? "MATCH,DIRECT";
            // A SUB-RULE whose condition is TCP or UDP catches all traffic, so the rest goes into
            // that block, whose name is the last field.
            string catchAllSubRule = live.Rules.FirstOrDefault(r => r.StartsWith("SUB-RULE,(OR,((NETWORK,TCP),(NETWORK,UDP)))", StringComparison.Ordinal));
            if (catchAllSubRule != null)
                sb.AppendLine("• " + Loc.T("Dns_SumRestSub", SplitTop(catchAllSubRule, ',').Last().Trim()));
            else
                sb.AppendLine("• " + (IsDirect(SplitTop(final, ',').Skip(1).FirstOrDefault()) ? Loc.T("Dns_SumRestDirect") : Loc.T("Dns_SumRestVpn")));

            // Для каждой пары «тип,содержимое» действует первое правило с ней.
            Dictionary<string, string> effective = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Target for app rules that no earlier rule names. Without a catch-all SUB-RULE, each
            // MATCH overwrites it, so the last MATCH wins.
            string catchAll = "DIRECT";
            foreach (string raw in live.Rules)
            {
                List<string> bits = SplitTop(raw, ',');
                if (bits.Count == 0) continue;
                string type = bits[0].Trim().ToUpperInvariant();
                if (type == "MATCH") { if (catchAllSubRule == null && bits.Count > 1) catchAll = bits[1].Trim(); continue; }
                if (type == "SUB-RULE" && bits.Count >= 3)
                {
                    // Условие SUB-RULE уводит подходящий трафик в свой набор правил.
                    List<string> cond = SplitTop(StripParens(bits[1]), ',');
                    // The SUB-RULE's own condition is stored as "SUB:name", which IsDirect does
                    // not treat as direct.
                    if (cond.Count >= 2 && !effective.ContainsKey(cond[0].Trim() + "," + cond[1].Trim()))
                        effective[cond[0].Trim() + "," + cond[1].Trim()] = "SUB:" + bits[2].Trim();
                    continue;
                }
                if (bits.Count < 3) continue;
                string key = bits[0].Trim() + "," + bits[1].Trim();
                // Only the first rule with a given type and payload is kept, as first match would
                // decide; keys compare without regard to case.
                if (!effective.ContainsKey(key)) effective[key] = bits[2].Trim();
            }
            // "SUB" is not direct, so apps that fall to the catch-all block are not listed as
            // direct.
            if (catchAllSubRule != null) catchAll = "SUB";

            List<string> directApps = new List<string>();
            foreach (AppEntry app in cfg?.Apps ?? new List<AppEntry>())
            {
                if (app == null || app.IsAllTraffic) continue;
                List<RuleDef> rs = new List<RuleDef>();
                // The app's rule definitions are built here only to look each one up by its Type
                // and Value.
                MihomoConfigBuilder.AddAppRules(rs, app, "?");
                // An app is listed when any of its rules ends up direct.
                bool direct = rs.Any(r => IsDirect(effective.TryGetValue(r.Type + "," + r.Value, out string t) ? t : catchAll));
                if (direct && !string.IsNullOrWhiteSpace(app.Name)) directApps.Add(app.Name);
            }
            if (directApps.Count > 0) sb.AppendLine("• " + Loc.T("Dns_SumTiles", string.Join(", ", directApps.Distinct())));

            foreach (KeyValuePair<string, List<string>> kv in live.SubRules)
            {
                // Что внутри каждого SUB-RULE идёт напрямую: списки и остаток после MATCH.
                List<string> direct = kv.Value.Select(r => SplitTop(r, ',')).Where(p => p.Count >= 3 && IsDirect(p[2]))
                    .Select(p => p[0].Trim().Equals("RULE-SET", StringComparison.OrdinalIgnoreCase) ? ListTitle(p[1].Trim()) : p[1].Trim())
                    .Distinct().ToList();
                string lastMatch = kv.Value.LastOrDefault(r => r.StartsWith("MATCH,", StringComparison.OrdinalIgnoreCase));
                // The rest of the block is direct only when its last MATCH targets direct.
                bool restDirect = lastMatch != null && IsDirect(SplitTop(lastMatch, ',').Skip(1).FirstOrDefault());
                if (direct.Count == 0 && !restDirect) continue;
                string list = direct.Count == 0 ? "" : string.Join(", ", direct.Take(8)) + (direct.Count > 8 ? " …" : "");
                sb.AppendLine("• " + (!restDirect ? Loc.T("Dns_SumSubLists", kv.Key, list) : (list.Length > 0 ? Loc.T("Dns_SumSubRest", kv.Key, list) : Loc.T("Dns_SumSubRestOnly", kv.Key))));
            }
            return sb.ToString().TrimEnd();
        }
    }
}
