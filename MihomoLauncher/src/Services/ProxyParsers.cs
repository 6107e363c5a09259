/*
 * Turns one node input item (a slot) into mihomo proxy YAML lines or a provider description.
 * Results come back as a ParsedProxy, whose Ok flag and Error report failures instead of
 * exceptions. Parse builds the node name, then ParseCore dispatches on the slot kind to a
 * per-protocol parser, and the result is tagged with the slot id. WireGuard reads a .conf file
 * from disk, while VLESS and Hysteria2 parse share links using the shared host/port and query
 * helpers. Subscriptions and other share links become providers rather than inline proxy lines,
 * and every emitted string value is quoted through Q.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// 把一条「节点输入项」翻译成 mihomo 的 YAML 节点定义。
    /// </summary>
    public static class ProxyParsers
    {
        /// <summary>解析一个节点输入项。失败时 Ok=false 且带原因。</summary>
        public static ParsedProxy Parse(VpnSlot slot, int slotIndex)
        {
            if (slot == null) return Fail(Loc.T("Svc_SlotEmpty"));
            // The name is built before the try block, so even a parse failure path has a
            // deterministic name; ProxyNameFor produces the same value.
            string name = SanitizeName(slot.Name, slotIndex);
            try
            {
                // Any exception thrown while parsing, such as an unreadable conf file, is caught
                // below and turned into a failed result carrying the exception message.
                var result = ParseCore(slot, name, slotIndex);
                // Copies the slot id onto the result so callers can map the parsed node back to
                // its slot.
                if (result != null) result.SlotId = slot.Id;
                return result;
            }
            catch (Exception ex)
            {
                return Fail(Loc.T("Svc_ParseError", ex.Message));
            }
        }

        // ------------------------------------------------------------------
        // 核心：按类型解析
        // ------------------------------------------------------------------

        private static ParsedProxy ParseCore(VpnSlot slot, string name, int slotIndex)
        {
            switch (slot.Kind)
            {
                case VpnSlotKind.WireGuardConf:
                    return ParseWireGuard(slot.Value, name);
                case VpnSlotKind.Vless:
                    return ParseVless(slot.Value, name);
                case VpnSlotKind.Hysteria2:
                    return ParseHysteria2(slot.Value, name);
                case VpnSlotKind.ShareLink:
                    return ParseShareLink(slot.Value, name);
                case VpnSlotKind.ClashSub:
                {
                    var r = ParseClashSub(slot.Value, name);
                    if (r.Ok)
                    {
                        // A non-positive interval falls back to 48 hours; for example 6 hours
                        // gives 21600 seconds, and 0 gives 48 × 3600 = 172800.
                        int hours = slot.UpdateIntervalHours > 0 ? slot.UpdateIntervalHours : 48;
                        r.ProviderIntervalSeconds = hours * 3600;
                    }
                    return r;
                }
                default:
                    return Fail(Loc.T("Svc_UnknownSlotKind"));
            }
        }

        // ------------------------------------------------------------------
        // WireGuard .conf
        // ------------------------------------------------------------------
        private static readonly Regex KvRegex = new Regex(@"^\s*(?<k>[A-Za-z0-9]+)\s*=\s*(?<v>.+?)\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Reads the conf at path line by line, tracking the current [section]; only Interface and
        /// Peer keys are used, and a repeated key keeps its last value.
        /// </summary>
        private static ParsedProxy ParseWireGuard(string path, string name)
        {
            // The value is treated as a file path, so a missing file fails here before any read is
            // attempted.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return Fail(Loc.T("Svc_ConfFileNotFound", path));

            string section = "";
            string privateKey = "", address = "", publicKey = "", presharedKey = "", endpoint = "", dns = "";

            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                // Section headers are lowercased so [Interface] and [interface] match the
                // comparisons below.
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.ToLowerInvariant(); continue; }
                // The value group is lazy but anchored at the end, so trailing base64 padding
                // survives; for example, "PrivateKey = abc=" yields key "PrivateKey" and value
                // "abc=". Lines without '=' are skipped.
                var m = KvRegex.Match(line);
                if (!m.Success) continue;
                string k = m.Groups["k"].Value.ToLowerInvariant();
                string v = m.Groups["v"].Value.Trim();

                if (section == "[interface]")
                {
                    if (k == "privatekey") privateKey = v;
                    else if (k == "address") address = v;
                    else if (k == "dns") dns = v;
                }
                else if (section == "[peer]")
                {
                    if (k == "publickey") publicKey = v;
                    else if (k == "presharedkey") presharedKey = v;
                    else if (k == "endpoint") endpoint = v;
                }
            }

            // Private key, peer public key and endpoint are required; address, DNS and preshared
            // key are optional.
            if (privateKey == "" || publicKey == "" || endpoint == "")
                return Fail(Loc.T("Svc_ConfMissingKeys"));

            // Endpoint must parse as host:port or [v6]:port with a port in 1–65535.
            if (!SplitHostPort(endpoint, out string host, out int port))
                return Fail(Loc.T("Svc_BadEndpoint", endpoint));

            // 可能有多个地址
            string v4 = "", v6 = "";
            foreach (var piece in address.Split(','))
            {
                string p = piece.Trim();
                int slash = p.IndexOf('/');
                if (slash >= 0) p = p.Substring(0, slash);
                if (p.Length == 0) continue;
                if (p.Contains(":")) { if (v6 == "") v6 = p; }
                else { if (v4 == "") v4 = p; }
            }

            // Lines are indented as an item of a YAML proxies list, so they must be inserted under
            // such a key without re-indenting.
            var lines = new List<string>
            {
                "  - name: " + Q(name),
                "    type: wireguard",
                "    server: " + Q(host),
                "    port: " + port,
                "    private-key: " + Q(privateKey),
                "    public-key: " + Q(publicKey),
                "    udp: true",
            };
            if (v4 != "") lines.Add("    ip: " + Q(v4));
            if (v6 != "") lines.Add("    ipv6: " + Q(v6));
            if (presharedKey != "") lines.Add("    pre-shared-key: " + Q(presharedKey));
            // When the conf has no IPv6 address, the node is pinned to IPv4.
            if (v6 == "") lines.Add("    ip-version: ipv4");

            var serverDns = new List<string>();
            foreach (var piece in dns.Split(','))
            {
                string d = piece.Trim();
                // Only literal IP addresses are kept as DNS servers; hostnames in the DNS line are
                // dropped.
                if (d.Length > 0 && LooksLikeIp(d)) serverDns.Add(d);
            }
            // The DNS list is emitted only when at least one IP survived the filter, together with
            // remote-dns-resolve.
            if (serverDns.Count > 0)
            {
                lines.Add("    remote-dns-resolve: true");
                lines.Add("    dns: [ " + string.Join(", ", serverDns.Select(Q)) + " ]");
            }

            return new ParsedProxy
            {
                Ok = true, ProxyName = name, Server = host,
                ProxyYamlLines = lines, ServerDns = serverDns,
            };
        }

        // ------------------------------------------------------------------
        // VLESS 分享链接
        // ------------------------------------------------------------------
        private static ParsedProxy ParseVless(string link, string name)
        {
            if (string.IsNullOrWhiteSpace(link)) return Fail(Loc.T("Svc_VlessEmpty"));
            link = link.Trim();
            if (!link.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
                return Fail(Loc.T("Svc_VlessBadScheme"));

            // The fragment is removed first, then the query, so a '?' inside the fragment is never
            // mistaken for the query start.
            string rest = link.Substring("vless://".Length);
            int hash = rest.IndexOf('#');
            if (hash >= 0) rest = rest.Substring(0, hash);
            string query = "";
            int qi = rest.IndexOf('?');
            if (qi >= 0) { query = rest.Substring(qi + 1); rest = rest.Substring(0, qi); }

            // Everything before the first '@' is taken verbatim as the uuid, without URL decoding.
            int at = rest.IndexOf('@');
            if (at < 0) return Fail(Loc.T("Svc_VlessNoUuid"));
            string uuid = rest.Substring(0, at);
            if (!SplitHostPort(rest.Substring(at + 1), out string host, out int port))
                return Fail(Loc.T("Svc_VlessBadHostPort"));

            var p = ParseQuery(query);
            string Get(string key) => p.TryGetValue(key, out var v) ? v : "";

            string security = Get("security").ToLowerInvariant();     // tls / reality / none
            // Network defaults to tcp when the link has no type parameter.
            string type = Get("type").ToLowerInvariant(); if (type == "") type = "tcp";
            string flow = Get("flow");
            // sni falls back to the peer parameter when absent.
            string sni = Get("sni"); if (sni == "") sni = Get("peer");
            string fp = Get("fp");
            string pbk = Get("pbk");
            string sid = Get("sid");
            string wsPath = Get("path");
            string hostHeader = Get("host");
            string serviceName = Get("serviceName"); if (serviceName == "") serviceName = Get("servicename");

            var lines = new List<string>
            {
                "  - name: " + Q(name),
                "    type: vless",
                "    server: " + Q(host),
                "    port: " + port,
                "    uuid: " + Q(uuid),
                "    network: " + Q(type),
                "    udp: true",
            };
            if (flow != "") lines.Add("    flow: " + Q(flow));
            // Both tls and reality security values turn on tls; any other value leaves it off.
            if (security == "tls" || security == "reality") lines.Add("    tls: true");
            if (sni != "") lines.Add("    servername: " + Q(sni));
            if (fp != "") lines.Add("    client-fingerprint: " + Q(fp));
            // For reality, the reality-opts header is written even if both pbk and sid are empty.
            if (security == "reality")
            {
                lines.Add("    reality-opts:");
                if (pbk != "") lines.Add("      public-key: " + Q(pbk));
                if (sid != "") lines.Add("      short-id: " + Q(sid));
            }
            if (type == "ws")
            {
                lines.Add("    ws-opts:");
                // A websocket path defaults to "/" when the link gives none.
                lines.Add("      path: " + Q(wsPath == "" ? "/" : wsPath));
                if (hostHeader != "")
                {
                    lines.Add("      headers:");
                    lines.Add("        Host: " + Q(hostHeader));
                }
            }
            else if (type == "grpc")
            {
                lines.Add("    grpc-opts:");
                // The gRPC service name is written even when empty.
                lines.Add("      grpc-service-name: " + Q(serviceName));
            }

            return new ParsedProxy
            {
                Ok = true, ProxyName = name, Server = host, ProxyYamlLines = lines,
            };
        }

        // ------------------------------------------------------------------
        // Hysteria2 分享链接
        // ------------------------------------------------------------------
        private static ParsedProxy ParseHysteria2(string link, string name)
        {
            if (string.IsNullOrWhiteSpace(link)) return Fail(Loc.T("Svc_Hy2Empty"));
            link = link.Trim();
            string rest;
            if (link.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase))
                rest = link.Substring("hysteria2://".Length);
            else if (link.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase))
                rest = link.Substring("hy2://".Length);
            else
                return Fail(Loc.T("Svc_Hy2BadScheme"));

            int hash = rest.IndexOf('#');
            if (hash >= 0) rest = rest.Substring(0, hash);
            string query = "";
            int qi = rest.IndexOf('?');
            if (qi >= 0) { query = rest.Substring(qi + 1); rest = rest.Substring(0, qi); }
            // 去掉路径部分
            int slash = rest.IndexOf('/');
            if (slash >= 0) rest = rest.Substring(0, slash);

            // The last '@' separates credentials from the host, and the password is URL-decoded;
            // with no '@', the password stays empty.
            int at = rest.LastIndexOf('@');
            string password = at >= 0 ? Uri.UnescapeDataString(rest.Substring(0, at)) : "";
            // Unlike SplitHostPort, this keeps the raw port text so ranges and lists survive; only
            // an empty host or an unclosed bracket fails.
            if (!SplitHostPortSpec(at >= 0 ? rest.Substring(at + 1) : rest, out string host, out string portSpec) || host.Length == 0)
                return Fail(Loc.T("Svc_Hy2BadHostPort"));

            var p = ParseQuery(query);
            string Get(string key) => p.TryGetValue(key, out var v) ? v.Trim() : "";

            string mport = Get("mport");
            if (mport == "") mport = Get("ports");
            string primarySpec = portSpec;
            // A port spec containing ',' or '-' is a hopping range; it becomes the ports value
            // unless mport or ports already gave one.
            bool specHasHopping = primarySpec.IndexOf(',') >= 0 || primarySpec.IndexOf('-') >= 0;
            if (specHasHopping && mport == "") mport = primarySpec;

            int port;
            // The port is the first number in the spec, then in mport, else 443; for example,
            // "example.com:20000-30000" gives port 20000 and ports "20000-30000".
            if (!FirstPort(primarySpec, out port) && !FirstPort(mport, out port)) port = 443;

            var lines = new List<string>
            {
                "  - name: " + Q(name),
                "    type: hysteria2",
                "    server: " + Q(host),
                "    port: " + port,
            };
            if (mport != "") lines.Add("    ports: " + Q(mport));
            int hopInterval;
            string hopRaw = Get("hopInterval");
            if (hopRaw == "") hopRaw = Get("hop-interval");
            // hop-interval is emitted only for a positive integer; other text is ignored.
            if (int.TryParse(hopRaw, out hopInterval) && hopInterval > 0)
                lines.Add("    hop-interval: " + hopInterval);

            if (password != "") lines.Add("    password: " + Q(password));

            string obfs = Get("obfs");
            if (obfs != "")
            {
                lines.Add("    obfs: " + Q(obfs));
                string obfsPassword = Get("obfs-password");
                if (obfsPassword == "") obfsPassword = Get("obfsParam");
                if (obfsPassword != "") lines.Add("    obfs-password: " + Q(obfsPassword));
            }

            string sni = Get("sni"); if (sni == "") sni = Get("peer");
            if (sni != "") lines.Add("    sni: " + Q(sni));

            string insecure = Get("insecure");
            // Only "1" or a case-insensitive "true" turns off certificate verification.
            if (insecure == "1" || insecure.Equals("true", StringComparison.OrdinalIgnoreCase))
                lines.Add("    skip-cert-verify: true");

            string fingerprint = Get("pinSHA256"); if (fingerprint == "") fingerprint = Get("pinsha256");
            // Colons and spaces are removed and the value lowercased, so "AB:CD:…" and "abcd…"
            // normalise alike; anything that is not then exactly 64 hex characters is dropped.
            fingerprint = fingerprint.Replace(":", "").Replace(" ", "").ToLowerInvariant();
            if (System.Text.RegularExpressions.Regex.IsMatch(fingerprint, "^[0-9a-f]{64}$"))
                lines.Add("    fingerprint: " + Q(fingerprint));

            // The alpn value is split on commas, with blank entries removed.
            var alpn = Get("alpn").Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
            if (alpn.Count > 0) lines.Add("    alpn: [ " + string.Join(", ", alpn.Select(Q)) + " ]");

            string up = Bandwidth(Get("up"), Get("upmbps"));
            string down = Bandwidth(Get("down"), Get("downmbps"));
            if (up != "") lines.Add("    up: " + Q(up));
            if (down != "") lines.Add("    down: " + Q(down));

            return new ParsedProxy { Ok = true, ProxyName = name, Server = host, ProxyYamlLines = lines };
        }

        /// <summary>
        /// Prefers value over the mbps variant; a bare integer gets a " Mbps" suffix ("100" becomes
        /// "100 Mbps"), while text like "1 Gbps" passes through unchanged.
        /// </summary>
        private static string Bandwidth(string value, string mbps)
        {
            string text = (value ?? "").Trim();
            if (text == "") text = (mbps ?? "").Trim();
            if (text == "") return "";
            int n;
            return int.TryParse(text, out n) ? n + " Mbps" : text;
        }

        // ------------------------------------------------------------------
        // 订阅：整段节点列表走 proxy-providers
        // ------------------------------------------------------------------
        private static ParsedProxy ParseClashSub(string url, string name)
        {
            // Only http and https URLs are accepted; the result carries the URL as a provider and
            // has no inline YAML lines.
            if (string.IsNullOrWhiteSpace(url)) return Fail(Loc.T("Svc_SubUrlEmpty"));
            url = url.Trim();
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return Fail(Loc.T("Svc_SubUrlBadScheme"));

            return new ParsedProxy
            {
                Ok = true, ProxyName = name, IsProvider = true, ProviderUrl = url,
            };
        }

        /// <summary>
        /// Delegates recognition to ShareLinks.Detect and fails unless it reports the ShareLink
        /// kind; the detected value becomes the provider file content.
        /// </summary>
        private static ParsedProxy ParseShareLink(string link, string name)
        {
            var detected = ShareLinks.Detect(link);
            if (!detected.Ok || detected.Kind != VpnSlotKind.ShareLink)
                return Fail(Loc.T("Svc_ShareLinkUnknown"));

            return new ParsedProxy
            {
                Ok = true,
                ProxyName = name,
                IsProvider = true,
                ProviderFileContent = detected.Value,
                Server = ShareLinks.HostOf(detected.Value),
            };
        }

        // ------------------------------------------------------------------
        // 小工具
        // ------------------------------------------------------------------

        /// <summary>节点名在槽位列表里的稳定名字。</summary>
        public static string ProxyNameFor(VpnSlot slot, int slotIndex)
            => SanitizeName(slot?.Name, slotIndex);

        /// <summary>
        /// Every failure path builds its result here, with Ok false and the localized reason.
        /// </summary>
        private static ParsedProxy Fail(string err) => new ParsedProxy { Ok = false, Error = err };

        private static bool LooksLikeIp(string s)
            => IPAddress.TryParse((s ?? "").Trim(), out _);

        /// <summary>YAML 双引号包裹。</summary>
        private static string Q(string s)
        {
            // A null input is emitted as an empty quoted string.
            if (s == null) s = "";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20 || ch == 0x7F || ch == '\u0085' || ch == '\u2028' || ch == '\u2029')
                            sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else
                            sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// 节点名只保留字母、数字、下划线和连字符，其余字符替换为下划线。
        /// </summary>
        private static string SanitizeName(string name, int slotIndex)
        {
            // A blank name falls back to "slot" plus the index, so slot 3 becomes "vpn_slot3"
            // after the loop.
            string n = string.IsNullOrWhiteSpace(name) ? ("slot" + slotIndex) : name.Trim();
            var sb = new StringBuilder();
            foreach (char ch in n)
            {
                // char.IsLetterOrDigit also accepts non-ASCII letters, so "My VPN!" becomes
                // "vpn_My_VPN_" while letters such as Chinese characters are kept.
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-') sb.Append(ch);
                else sb.Append('_');
            }
            string s = sb.ToString();
            return s.Length > 0 ? "vpn_" + s : "slot" + slotIndex;
        }

        /// <summary>
        /// 拆 "host:port"，兼容 "[v6addr]:port"。
        /// </summary>
        private static bool SplitHostPort(string s, out string host, out int port)
        {
            host = ""; port = 0;
            s = (s ?? "").Trim();
            if (s.Length == 0) return false;

            int colon;
            // For a bracketed IPv6 host, the port colon is searched from the closing bracket
            // onward; "[2001:db8::1]:51820" gives host 2001:db8::1 and port 51820.
            if (s.StartsWith("["))
            {
                int end = s.IndexOf(']');
                if (end < 0) return false;
                host = s.Substring(1, end - 1);
                colon = s.IndexOf(':', end);
            }
            else
            {
                // 主机名（域名 / IPv4）里不会有冒号
                colon = s.LastIndexOf(':');
                if (colon < 0) return false;
                host = s.Substring(0, colon);
            }
            // A missing colon or a trailing colon with nothing after it fails; the port must be an
            // integer from 1 to 65535.
            if (colon < 0 || colon >= s.Length - 1) return false;
            return int.TryParse(s.Substring(colon + 1), out port) && port > 0 && port <= 65535;
        }

        private static bool SplitHostPortSpec(string s, out string host, out string portSpec)
        {
            host = "";
            portSpec = "";
            s = (s ?? "").Trim();
            if (s.Length == 0) return false;

            int colon;
            if (s.StartsWith("["))
            {
                int end = s.IndexOf(']');
                if (end < 0) return false;
                host = s.Substring(1, end - 1);
                colon = s.IndexOf(':', end);
            }
            else
            {
                colon = s.LastIndexOf(':');
                // With no colon, the whole text is the host and the port spec stays empty, which
                // callers treat as "use a default".
                host = colon < 0 ? s : s.Substring(0, colon);
            }

            if (colon >= 0)
                portSpec = s.Substring(colon + 1).Trim();
            return true;
        }

        private static bool FirstPort(string spec, out int port)
        {
            port = 0;
            // Takes the first run of digits only, so "443,8443" gives 443 and "abc" fails.
            var m = System.Text.RegularExpressions.Regex.Match(spec ?? "", @"\d+");
            return m.Success && int.TryParse(m.Value, out port) && port > 0 && port <= 65535;
        }

        /// <summary>解析 k=v&amp;k=v 查询串，值做 URL 解码。</summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            // Keys are case-insensitive, so different spellings hit the same entry; a later
            // duplicate key overwrites the earlier one.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query)) return dict;
            foreach (var pair in query.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string k, v;
                // A pair without '=' is stored with an empty value.
                if (eq < 0) { k = pair; v = ""; }
                else { k = pair.Substring(0, eq); v = pair.Substring(eq + 1); }
                // Uri.UnescapeDataString decodes percent escapes but leaves '+' as a literal plus
                // sign.
                dict[Uri.UnescapeDataString(k)] = Uri.UnescapeDataString(v);
            }
            return dict;
        }
    }
}
