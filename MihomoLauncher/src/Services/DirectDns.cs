/*
 * Turns resolver strings, typed by the user or taken from a subscription's cached config, into
 * DnsEntry records, labels them, decides which list direct traffic really uses, and probes one
 * resolver on demand. Parse sends each token through Recognise, which picks SetAddress, HostOnly,
 * DoH or FromStamp by scheme or by the shape of a bare value. Each of these either fills Ok,
 * Proto, Host and the Engine URI handed to the engine, or calls Fail. Active draws its pool from
 * the user's list or from the chosen subscription's dns: block (ReadSubDns) and removes duplicates
 * by Engine. QueryAsync starts a separate copy of the engine with a one-resolver config and
 * queries its local HTTP API. A static semaphore serialises these probes because every probe
 * shares one directory and one executable name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// The resolvers used for `DIRECT` traffic, outside the tunnel.
    ///
    /// The list comes either from what the user types into the "DNS servers" boxes
    /// (<see cref="AppConfig.DirectDns"/>) or, when <see cref="AppConfig.DirectDnsSource"/> names a
    /// subscription, from that subscription's own `dns:` block.
    /// <see cref="AppConfig.DirectDnsEnabled"/> turns the whole list off.
    /// </summary>
    public static class DirectDns
    {
        /// <summary>
        /// Both the copied probe binary and KillStrayProbes use this name, so any running process
        /// with the same base name is treated as a leftover probe and killed before each probe
        /// starts.
        /// </summary>
        private const string ProbeExeName = "mihomo-dnscheck.exe";

        // ---------- parsing ----------

        /// <summary>
        /// Read a user's "DNS servers" box. Accepts one per line or comma separated; `223.5.5.5`;
        /// `223.5.5.5:53`; `[2406:4700:4700::1111]:53`; `https://host/q`; `doh://host/q`;
        /// `doh3://host/q`; `dot://host:853`; `tls://host`; `quic://host:853`; `tcp://host`;
        /// `udp://host`; a bare hostname; and `sdns://…` stamps, which decode in-process.
        /// </summary>
        public static List<DnsEntry> ParseMany(string text)
        {
            var list = new List<DnsEntry>();
            // Splitting on spaces, tabs, newlines, commas and semicolons lets one box mix styles;
            // empty pieces are dropped, so ",,\n" yields an empty list.
            foreach (string token in (text ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',', ';' },
                                                       StringSplitOptions.RemoveEmptyEntries))
            {
                DnsEntry e = Parse(token);
                // Parse returns null only for blank tokens; entries that failed to parse are kept
                // with Ok false so the caller can show their Error.
                if (e != null) list.Add(e);
            }
            return list;
        }

        public static DnsEntry Parse(string token)
        {
            string t = (token ?? "").Trim().Trim('"', '\'', '<', '>');
            if (t.Length == 0) return null;

            var e = new DnsEntry { Raw = t };
            // Depth 0 marks a top-level token, and FromStamp refuses stamps below it. Any
            // exception from the helpers becomes the generic failure instead of escaping to the
            // caller.
            try { Recognise(e, t, 0); }
            catch { Fail(e, Loc.T("Dns_ErrUnknown")); }

            // Labels and warnings are computed only for accepted entries, since Label reads Host
            // and Engine, which a failed entry may never have set.
            if (e.Ok) Label(e);
            return e;
        }

        /// <summary>
        /// Fail leaves Host, Engine and the other fields as they were, so callers must check Ok
        /// before trusting them.
        /// </summary>
        private static void Fail(DnsEntry e, string why) { e.Ok = false; e.Error = why; }

        private static void Recognise(DnsEntry e, string t, int depth)
        {
            string lower = t.ToLowerInvariant();
            // The stamp test is case-insensitive, but the payload is cut from the original string
            // because base64 is case-sensitive.
            if (lower.StartsWith("sdns://")) { FromStamp(e, t.Substring(7), depth); return; }

            string scheme = null;
            string rest = t;
            // A scheme is recognised only when "://" appears after at least one character;
            // otherwise scheme stays null and the bare-value checks below run.
            int sep = t.IndexOf("://", StringComparison.Ordinal);
            if (sep > 0) { scheme = lower.Substring(0, sep); rest = t.Substring(sep + 3); }

            switch (scheme)
            {
                case "https": case "doh":
                    // For https and doh, "h3=true" anywhere after a '#' (any case) selects DoH3;
                    // DoH drops the fragment and writes h3=true back into the engine URI.
                    DoH(e, rest, h3: Regex.IsMatch(rest, "#.*h3=true", RegexOptions.IgnoreCase));
                    return;
                case "h3": case "doh3": DoH(e, rest, true); return;
                case "dot": case "tls": HostOnly(e, rest, DnsProto.DoT, "tls://"); return;
                case "doq": case "quic": HostOnly(e, rest, DnsProto.DoQ, "quic://"); return;
                case "udp": case "dns": HostOnly(e, rest, DnsProto.Plain, ""); return;
                case "tcp": HostOnly(e, rest, DnsProto.Tcp, "tcp://"); return;
                case null: break;
                // Any other scheme is rejected rather than guessed.
                default: Fail(e, Loc.T("Dns_ErrScheme", scheme)); return;
            }

            // Bare value. An address, with or without a port.
            if (TrySplitAddress(t, out IPAddress ip, out int port))
            {
                SetAddress(e, ip, port, DnsProto.Plain, "");
                return;
            }

            // A bare NextDNS profile id.
            if (Regex.IsMatch(t, "^[0-9a-f]{6}$", RegexOptions.IgnoreCase))
            { DoH(e, "dns.nextdns.io/" + t.ToLowerInvariant(), false); return; }

            // A hostname with a path is a DoH endpoint.
            if (t.IndexOf('/') > 0) { DoH(e, t, false); return; }

            // A hostname, optionally with a port: :53 is plain DNS, :443 is DoH, anything else DoT.
            string host = t;
            // TrySplitAddress can leave port set when it read a numeric tail but the rest was not
            // an IPv4 address, so it is reset before the hostname port is read.
            port = 0;
            // Only the final colon can split off a port; if the tail is not a number, int.TryParse
            // writes 0 and host remains the whole token.
            int colon = t.LastIndexOf(':');
            if (colon > 0 && int.TryParse(t.Substring(colon + 1), out port))
                host = t.Substring(0, colon);

            if (port == 53) { HostOnly(e, t, DnsProto.Plain, "udp://"); return; }
            if (port == 443) { DoH(e, host + "/dns-query", false); return; }

            HostOnly(e, t, DnsProto.DoT, "tls://");
        }

        private static bool TrySplitAddress(string s, out IPAddress ip, out int port)
        {
            ip = null; port = 0;
            s = (s ?? "").Trim();
            // A bracketed value must hold an IPv6 literal. An optional :port may follow the
            // bracket, and a non-numeric port rejects the whole value.
            if (s.StartsWith("["))
            {
                int close = s.IndexOf(']');
                if (close < 0) return false;
                string rest = s.Substring(close + 1);
                if (rest.StartsWith(":") && !int.TryParse(rest.Substring(1), out port)) return false;
                return IPAddress.TryParse(s.Substring(1, close - 1), out ip)
                       && ip.AddressFamily == AddressFamily.InterNetworkV6;
            }

            // Without brackets, two or more colons can only be a bare IPv6 address, and that form
            // carries no port.
            int colons = s.Count(c => c == ':');
            if (colons >= 2)
                return IPAddress.TryParse(s, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6;

            string addr = s;
            if (colons == 1)
            {
                int c = s.IndexOf(':');
                // One colon means address:port; a non-numeric tail means this is not an address at
                // all, so the caller goes on to the hostname paths.
                if (!int.TryParse(s.Substring(c + 1), out port)) return false;
                addr = s.Substring(0, c);
            }
            // Exactly three dots are required because IPAddress.TryParse also accepts short forms
            // such as "10" or "10.1", which would otherwise turn a bare number into an address.
            return addr.Count(ch => ch == '.') == 3
                   && IPAddress.TryParse(addr, out ip)
                   && ip.AddressFamily == AddressFamily.InterNetwork;
        }

        private static void SetAddress(DnsEntry e, IPAddress ip, int port, DnsProto proto, string prefix)
        {
            if (port < 0 || port > 65535) { Fail(e, Loc.T("Dns_ErrPort")); return; }

            // Anything inside 198.18.0.0/16 is this application's own tunnel address; handing DNS
            // to it would loop back into the tunnel.
            byte[] b = ip.GetAddressBytes();
            if (b.Length == 4 && b[0] == 198 && b[1] == 18)
            { Fail(e, Loc.T("Dns_ErrOwnTunnel")); return; }
            // IPv4 addresses whose first octet is 0 are refused with the generic error.
            if (b.Length == 4 && b[0] == 0) { Fail(e, Loc.T("Dns_ErrUnknown")); return; }

            e.Ok = true;
            e.Proto = proto;
            e.IsIp = true;
            e.IsIPv6 = ip.AddressFamily == AddressFamily.InterNetworkV6;
            e.Host = ip.ToString();
            string shown = e.IsIPv6 ? (port > 0 || prefix.Length > 0 ? "[" + e.Host + "]" : e.Host) : e.Host;
            e.Engine = prefix + shown + (port > 0 ? ":" + port : "");
        }

        private static void HostOnly(DnsEntry e, string rest, DnsProto proto, string prefix)
        {
            // udp://host:53/ and tls://host:853 are how some clients write it.
            string hostPort = rest;
            { int s = hostPort.IndexOfAny(new[] { '/', '#', '?' }); if (s >= 0) hostPort = hostPort.Substring(0, s); }

            // A literal IP written with its scheme must take the address path, otherwise
            // "tls://185.228.168.10:853" would be accepted as a hostname.
            if (TrySplitAddress(hostPort, out IPAddress ip, out int aport))
            { SetAddress(e, ip, aport, proto, prefix); return; }

            string host = hostPort;
            int port = 0;
            int c = hostPort.LastIndexOf(':');
            if (c > 0)
            {
                if (!int.TryParse(hostPort.Substring(c + 1), out port) || port <= 0 || port > 65535)
                    { Fail(e, Loc.T("Dns_ErrPort")); return; }
                host = hostPort.Substring(0, c);
            }
            // ValidHostName needs at least one dot, so single-label names such as localhost are
            // refused.
            if (!ValidHostName(host)) { Fail(e, Loc.T("Dns_ErrHost", host)); return; }

            e.Ok = true;
            e.Proto = proto;
            e.Host = host.ToLowerInvariant();
            // An empty prefix means plain UDP, so a hostname engine always carries a scheme, and
            // only literal IPs may appear bare.
            e.Engine = (prefix.Length == 0 ? "udp://" : prefix) + e.Host + (port > 0 ? ":" + port : "");
        }

        private static void DoH(DnsEntry e, string rest, bool h3)
        {
            string frag = rest;
            { int h = frag.IndexOf('#'); if (h >= 0) frag = frag.Substring(0, h); }   // mihomo ignores fragments

            int slash = frag.IndexOf('/');
            string authority = slash >= 0 ? frag.Substring(0, slash) : frag;
            string path = slash >= 0 ? frag.Substring(slash) : "/dns-query";
            if (path == "/") path = "/dns-query";

            // Validation goes through System.Uri with a forced https scheme, so an authority such
            // as host:port is checked the same way whatever scheme was typed.
            if (!Uri.TryCreate("https://" + authority + path, UriKind.Absolute, out Uri uri) ||
                string.IsNullOrEmpty(uri.Host))
                { Fail(e, Loc.T("Dns_ErrHost", authority)); return; }

            IPAddress ip;
            // Uri.Host keeps brackets around IPv6 literals; they are trimmed before
            // IPAddress.TryParse and before the value is stored as Host.
            string host = uri.Host.Trim('[', ']');
            e.IsIp = IPAddress.TryParse(host, out ip);
            if (!e.IsIp && !ValidHostName(host)) { Fail(e, Loc.T("Dns_ErrHost", host)); return; }

            e.Ok = true;
            e.Proto = h3 ? DnsProto.DoH3 : DnsProto.DoH;
            e.IsIPv6 = e.IsIp && ip.AddressFamily == AddressFamily.InterNetworkV6;
            e.Host = host.ToLowerInvariant();

            // The engine URI is rebuilt from Uri parts. Authority keeps a non-default port and
            // drops :443, and AbsolutePath is the escaped path. h3=true is the only fragment ever
            // written back.
            e.Engine = "https://" + uri.Authority.ToLowerInvariant() + uri.AbsolutePath +
                       (h3 ? "#h3=true" : "");
        }

        private static bool ValidHostName(string host)
        {
            // The dot test comes before Uri.CheckHostName, which would otherwise accept any single
            // label.
            if (string.IsNullOrWhiteSpace(host) || host.IndexOf('.') < 0) return false;
            return Uri.CheckHostName(host) == UriHostNameType.Dns;
        }

        // ---------- DNS stamps ----------

        private static void FromStamp(DnsEntry e, string b64, int depth)
        {
            if (depth > 0) { Fail(e, Loc.T("Dns_ErrUnknown")); return; }

            // Stamps are unpadded base64url. Its characters are mapped to standard base64 and
            // padding is restored, because Convert.FromBase64String accepts neither.
            string p = b64.Replace('-', '+').Replace('_', '/');
            while (p.Length % 4 != 0) p += "=";
            byte[] b;
            try { b = Convert.FromBase64String(p); }
            catch { Fail(e, Loc.T("Dns_ErrStamp")); return; }
            // Ten bytes is the least that holds the protocol byte, the 8 property bytes and one
            // length byte.
            if (b.Length < 10) { Fail(e, Loc.T("Dns_ErrStamp")); return; }

            // Layout: proto(1) props(8) addrLen(1) addr pad hostLen(1) host [provider vlp] path.
            int pos = 9;
            // Lp reads one length-prefixed string at pos and advances past it. Past the end it
            // yields "", and a length running beyond the buffer is clamped, so a truncated stamp
            // gives short strings rather than exceptions.
            string Lp()
            {
                if (pos >= b.Length) return "";
                int n = b[pos++];
                if (pos + n > b.Length) n = b.Length - pos;
                string v = Encoding.UTF8.GetString(b, pos, n);
                pos += n;
                return v;
            }
            // SkipVlp passes over a variable-length set: each length byte's low 7 bits give the
            // item size, and a set high bit means another item follows.
            void SkipVlp()
            {
                while (pos < b.Length) { int v = b[pos++]; pos += (v & 0x7F); if ((v & 0x80) == 0) break; }
            }

            // b[0] is the protocol byte, and pos already stands past the 8 property bytes.
            switch (b[0])
            {
                case 0x00:                                             // plain DNS
                {
                    string addr = Lp();
                    Recognise(e, addr, depth + 1);
                    return;
                }
                case 0x01: Fail(e, Loc.T("Dns_ErrDnsCrypt")); return;   // DNSCrypt, nothing speaks it here
                case 0x02:                                             // DNS-over-HTTPS
                {
                    string addr = Lp(); SkipVlp(); string hash = Lp(); string path = Lp();
                    // The string read after the skipped set is preferred over addr when it is
                    // non-empty, and path is appended directly: a host of dns.example with path /q
                    // reaches DoH as dns.example/q.
                    DoH(e, (hash.Length > 0 ? hash : addr) + path, false);
                    return;
                }
                case 0x03:                                             // DNS-over-TLS
                {
                    string addr = Lp(); SkipVlp(); string hash = Lp();
                    // DoT and DoQ stamps carry no path. The same preference hands HostOnly a host
                    // or host:port with the matching prefix.
                    HostOnly(e, hash.Length > 0 ? hash : addr, DnsProto.DoT, "tls://");
                    return;
                }
                case 0x04:                                             // DNS-over-QUIC
                {
                    string addr = Lp(); SkipVlp(); string hash = Lp();
                    HostOnly(e, hash.Length > 0 ? hash : addr, DnsProto.DoQ, "quic://");
                    return;
                }
                default:
                    // Unknown protocol bytes fail with the stamp error.
                    Fail(e, Loc.T("Dns_ErrStamp"));
                    return;
            }
        }

        // ---------- labels ----------

        /// <summary>Name the operators people recognise, from their resolver's address.</summary>
        private static void Label(DnsEntry e)
        {
            // Every match below tests Host. Prefix tests on address strings cover whole ranges,
            // and the first branch that matches returns.
            string h = e.Host ?? "";

            // The first path segment of a DoH URL.
            string Seg0()
            {
                // Seg0 returns the first path segment of an https engine URI, stopping at a slash,
                // fragment or query, or "" when the engine is not of that form.
                var m0 = Regex.Match(e.Engine, @"^https://[^/]+/([^/#?]+)");
                return m0.Success ? m0.Groups[1].Value : "";
            }

            // The first operator is matched by its domain suffix or its IPv4 and IPv6 prefixes,
            // and it is the only one whose label can carry a profile id.
            if (h.EndsWith("nextdns.io") || h.StartsWith("45.90.28.") || h.StartsWith("45.90.30.") ||
                h.StartsWith("2a07:a8c0:") || h.StartsWith("2a07:a8c1:"))
            {
                string profile = "";
                // A profile id is sought in this order: the leading label of a hostname under the
                // operator's domain, the first DoH path segment, or for IPv6 the last two groups
                // joined and left-padded to six characters, so groups a and bcde give 0abcde.
                var m = Regex.Match(h, @"^([0-9a-z]+)\.dns\d?\.nextdns\.io$");
                if (m.Success) profile = m.Groups[1].Value;
                else if (e.Proto == DnsProto.DoH || e.Proto == DnsProto.DoH3) profile = Seg0();
                else if (e.IsIPv6)
                {
                    // The last two groups of a linked IPv6 address carry the profile id.
                    var parts = h.Split(':');
                    if (parts.Length >= 2) profile = (parts[parts.Length - 2] + parts[parts.Length - 1]).PadLeft(6, '0');
                }
                // The default DoH path is not a profile, so a URL ending in /dns-query keeps the
                // plain operator name.
                if (profile == "dns-query") profile = "";

                e.Provider = profile.Length > 0 ? Loc.T("Dns_ProviderNextDns", profile) : "NextDNS";

                // An IPv4 address for this operator identifies no profile by itself, so the entry
                // gets a warning; IPv6 and hostname forms without a profile get none.
                if (profile.Length == 0 && e.IsIp && !e.IsIPv6)
                {
                    e.Warning = Loc.T("Dns_WarnNextDnsLinkedIp");
                }
                return;
            }

            // The remaining operators are matched by substring or address prefix in a fixed order.
            if (h.Contains("adguard-dns.com") || h.Contains("adguard.com") ||
                h.StartsWith("94.140.14.") || h.StartsWith("94.140.15.") || h.StartsWith("2a10:50c0:"))
                { e.Provider = "AdGuard DNS"; return; }

            if (h.Contains("cloudflare") || h == "one.one.one.one" ||
                h.StartsWith("1.1.1.") || h.StartsWith("1.0.0.") || h.StartsWith("2606:4700:4700:"))
                { e.Provider = "Cloudflare"; return; }

            if (h == "dns.google" || h == "8.8.8.8" || h == "8.8.4.4" || h.StartsWith("2001:4860:4860:"))
                { e.Provider = "Google"; return; }

            if (h.Contains("quad9.net") || h == "9.9.9.9" || h == "149.112.112.112" || h.StartsWith("2620:fe:"))
                { e.Provider = "Quad9"; return; }

            if (h.Contains("yandex") || h.StartsWith("77.88.8.")) { e.Provider = Loc.T("Dns_ProviderYandex"); return; }
            if (h.Contains("controld.com") || h.StartsWith("76.76.2.") || h.StartsWith("76.76.10.")) { e.Provider = "Control D"; return; }
            if (h.Contains("mullvad.net")) { e.Provider = "Mullvad"; return; }

            if (h == "127.0.0.1" || h == "::1") { e.Provider = Loc.T("Dns_ProviderLocal"); return; }

            string[] q = h.Split('.');
            if (q.Length == 4 &&
                (q[0] == "192" && q[1] == "168" || q[0] == "10" || q[0] == "172" && int.TryParse(q[1], out int b) && b >= 16 && b <= 31))
                e.Provider = Loc.T("Dns_ProviderLan");
        }

        public static string ProtoText(DnsProto p)
        {
            // Plain is the default case, so DnsProto.Plain and any unlisted value share one text.
            switch (p)
            {
                case DnsProto.Tcp: return Loc.T("Dns_ProtoTcp");
                case DnsProto.DoT: return Loc.T("Dns_ProtoDoT");
                case DnsProto.DoH: return Loc.T("Dns_ProtoDoH");
                case DnsProto.DoH3: return Loc.T("Dns_ProtoDoH3");
                case DnsProto.DoQ: return Loc.T("Dns_ProtoDoQ");
                default: return Loc.T("Dns_ProtoPlain");
            }
        }

        /// <summary>
        /// Produces, for example, "&lt;protocol&gt; · &lt;provider&gt; · IPv6" and skips absent
        /// parts; a failed entry shows its error instead.
        /// </summary>
        public static string Describe(DnsEntry e)
        {
            if (e == null) return "";
            if (!e.Ok) return e.Error ?? "";
            var parts = new List<string> { ProtoText(e.Proto) };
            if (!string.IsNullOrEmpty(e.Provider)) parts.Add(e.Provider);
            if (e.IsIPv6) parts.Add("IPv6");
            return string.Join(" · ", parts);
        }

        // ---------- what is actually in force ----------

        /// <summary>
        /// The resolvers direct traffic will really use, after the subscription-DNS decision is
        /// applied. Parsed and de-duplicated by engine URI.
        /// </summary>
        public static List<DnsEntry> Active(AppConfig cfg)
        {
            // Disabled or missing config means no direct resolvers at all, not a fallback to the
            // user's list.
            if (cfg == null || !cfg.DirectDnsEnabled) return new List<DnsEntry>();

            SubDnsOffer chosen = ChosenOffer(cfg);

            // When the chosen subscription no longer offers servers, ChosenOffer returns null and
            // the user's own box is used.
            List<string> pool = chosen != null ? chosen.Servers : (cfg.DirectDns ?? new List<string>());

            return pool.SelectMany(ParseMany)
                       .Where(e => e.Ok).GroupBy(e => e.Engine, StringComparer.OrdinalIgnoreCase)
                       .Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Client subscriptions that carry their own resolvers, parsed from the cache left by the last
        /// refresh. A profile nobody has imported yet has nothing to offer and simply does not appear.
        /// </summary>
        public static List<SubDnsOffer> Offered(AppConfig cfg)
        {
            var list = new List<SubDnsOffer>();
            // No slots means no offers; the method returns an empty list, never null.
            if (cfg?.VpnSlots == null) return list;

            for (int i = 0; i < cfg.VpnSlots.Count; i++)
            {
                VpnSlot s = cfg.VpnSlots[i];
                // Only ClashSub slots are examined; null slots and other kinds are skipped.
                if (s == null || s.Kind != VpnSlotKind.ClashSub) continue;

                try
                {
                    // The slot's 1-based position goes to ProxyNameFor, whose result locates the
                    // cache file.
                    string path = SubscriptionPolicy.CachePath(cfg, ProxyParsers.ProxyNameFor(s, i + 1));
                    List<string> servers = ReadSubDns(path);
                    // A profile with a missing cache, no nameservers or a disabled dns: block is
                    // left out.
                    if (servers.Count > 0) list.Add(new SubDnsOffer { Slot = s, Servers = servers });
                }
                catch
                {
                    // One unreadable cache must not hide the other profiles.
                }
            }
            return list;
        }

        /// <summary>The one profile whose resolvers are in force, or null when the pool is the user's own box.</summary>
        public static SubDnsOffer ChosenOffer(AppConfig cfg)
        {
            // An empty source means the user's own box. Otherwise the id is matched against the
            // current offers on each call, which rereads every cache file.
            if (cfg == null || string.IsNullOrEmpty(cfg.DirectDnsSource)) return null;
            // The first offer whose slot Id equals the source exactly wins.
            return Offered(cfg).FirstOrDefault(o => o.Slot.Id == cfg.DirectDnsSource);
        }

        // ---------- reading a subscription's own dns: block ----------

        /// <summary>
        /// Pull the `dns:` nameservers out of a cached subscription config with a simple line scan
        /// instead of a YAML parser. The scan stops at the next unindented key after `dns:`, and
        /// returns nothing unless the block says `enable: true`.
        /// </summary>
        private static List<string> ReadSubDns(string path)
        {
            var servers = new List<string>();
            // A cache that does not exist yet yields no servers rather than an error.
            if (!File.Exists(path)) return servers;

            // inDns marks lines inside the top-level dns: block, itemList marks that following
            // dash lines are nameserver entries, and enabled holds the block's enable value.
            bool inDns = false, itemList = false, enabled = false;

            foreach (string raw in File.ReadLines(path))
            {
                // Blank and comment lines are skipped before the column test, so a comment in
                // column 0 cannot end the block.
                if (raw.Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                // A line starting in column 0 is a top-level key unless it begins with a dash,
                // since YAML lists may sit at their parent's indent.
                bool isTop = raw[0] != ' ' && raw[0] != '\t' && raw[0] != '-';

                if (isTop)
                {
                    // The first top-level key after dns: ends the scan. Before that, only a line
                    // that is exactly dns: enters the block.
                    if (inDns) break;                       // past the dns: block
                    inDns = raw.TrimEnd() == "dns:";
                    continue;
                }
                if (!inDns) continue;

                string line = raw.Trim();
                int indent = raw.Length - raw.TrimStart().Length;

                // Dash lines are taken before the indent check, so items written at two spaces or
                // fewer still belong to the list.
                if (itemList && line.StartsWith("-")) { Add(servers, line.Substring(1)); continue; }
                // Any other line indented two spaces or less is a sibling key, which ends a
                // block-style nameserver list.
                if (indent <= 2) itemList = false;

                // enable: may appear anywhere in the block; the last one read wins.
                if (line.StartsWith("enable:"))
                {
                    enabled = Value(line) == "true";
                    continue;
                }
                // Only the nameserver key itself matches; default-nameserver, fallback and
                // nameserver-policy lines do not start with nameserver: and are ignored.
                if (line.StartsWith("nameserver:"))
                {
                    string v = Value(line);
                    if (v.StartsWith("["))
                        foreach (string one in v.Trim('[', ']').Split(','))
                            Add(servers, one);
                    else if (v.Length == 0)
                        itemList = true;
                    else
                        Add(servers, v);
                }
            }
            // Collected servers are discarded unless enable: true was seen.
            return enabled ? servers : new List<string>();
        }

        private static string Value(string line)
        {
            int c = line.IndexOf(':');
            string v = c < 0 ? "" : line.Substring(c + 1).Trim();
            int k = v.IndexOf(" #", StringComparison.Ordinal);
            return (k >= 0 ? v.Substring(0, k) : v).Trim().Trim('"', '\'');
        }

        private static void Add(List<string> to, string s)
        {
            // Each item is trimmed, unquoted and cut at a " #" comment; an empty result is not
            // added.
            s = (s ?? "").Trim().Trim('"', '\'');
            int k = s.IndexOf(" #", StringComparison.Ordinal);
            if (k >= 0) s = s.Substring(0, k).Trim();
            if (s.Length > 0) to.Add(s);
        }

        /// <summary>The active resolvers as one string, for telling whether they changed.</summary>
        public static string Signature(AppConfig cfg) => string.Join("|", Active(cfg).Select(e => e.Engine));

        // ---------- capability ----------

        /// <summary>
        /// Whether this machine can reach the public internet over IPv6: an up, non-loopback
        /// adapter with an IPv6 gateway and a global IPv6 address.
        ///
        /// Ignores link-local, site-local, unique-local and Teredo addresses — those exist on a
        /// great many machines with no IPv6 Internet behind them.
        /// </summary>
        public static bool MachineHasIPv6()
        {
            try
            {
                // An adapter counts only if it is up, is not loopback, has an IPv6 gateway other
                // than ::, and holds a global IPv6 unicast address; the first such address returns
                // true.
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                    IPInterfaceProperties p;
                    try { p = ni.GetIPProperties(); } catch { continue; }
                    if (!p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetworkV6 &&
                                                     !g.Address.Equals(IPAddress.IPv6Any))) continue;

                    foreach (UnicastIPAddressInformation ua in p.UnicastAddresses)
                    {
                        IPAddress a = ua.Address;
                        if (a.AddressFamily != AddressFamily.InterNetworkV6) continue;
                        if (a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6Teredo) continue;
                        byte hi = a.GetAddressBytes()[0];
                        // The mask keeps the top seven bits, so first bytes 0xFC and 0xFD both
                        // count as unique-local.
                        if ((hi & 0xFE) == 0xFC) continue;    // fc00::/7 unique-local
                        return true;
                    }
                }
            }
            catch { }
            // Any failure while enumerating adapters is treated as no IPv6.
            return false;
        }

        // ---------- probing one server (the Test button) ----------

        /// <summary>Whether an engine URI is plain DNS on port 53 (explicitly or by default).</summary>
        public static bool IsPort53(string engine)
        {
            string e = (engine ?? "").Trim().ToLowerInvariant();
            if (e.StartsWith("udp://")) e = e.Substring(6);
            else if (e.StartsWith("tcp://")) e = e.Substring(6);
            else if (e.Contains("://")) return false;
            int colons;
            // Bracketed IPv6 is port 53 with no tail or a :53 tail, so [2001:db8::1]:5353 is
            // false.
            if (e.StartsWith("["))
            {
                int close = e.IndexOf(']');
                string tail = close < 0 ? "" : e.Substring(close + 1);
                return tail.Length == 0 || tail == ":53";
            }
            colons = e.Count(c => c == ':');
            // Unbracketed values with two or more colons are bare IPv6 on the default port.
            if (colons >= 2) return true;                       // bare IPv6
            return colons != 1 || e.EndsWith(":53");
        }

        /// <summary>
        /// True when any up adapter holds an IPv4 address starting 198.18., the application's own
        /// tunnel range.
        /// </summary>
        private static bool EngineTunnelUp()
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    IPInterfaceProperties p;
                    try { p = ni.GetIPProperties(); } catch { continue; }
                    if (p.UnicastAddresses.Any(a =>
                            a.Address.AddressFamily == AddressFamily.InterNetwork &&
                            a.Address.ToString().StartsWith("198.18.")))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Bootstrap resolvers for the probe profile only: the production bootstrap list plus a few
        /// public DoH endpoints. Distinct from <see cref="BootstrapServers"/>.
        /// </summary>
        private static List<string> ProbeBootstrapServers()
        {
            // BootstrapServers builds a new list on each call, so appending here leaves it
            // unaffected; Contains skips exact duplicates.
            var list = BootstrapServers();
            foreach (string b in new[] { "https://1.1.1.1/dns-query", "https://8.8.8.8/dns-query",
                                         "https://9.9.9.9/dns-query" })
            {
                if (!list.Contains(b)) list.Add(b);
            }
            return list;
        }

        /// <summary>
        /// Resolve each name through <paramref name="server"/> by starting a private copy of the
        /// engine with a minimal config and asking its API.
        /// </summary>
        public static async Task<List<Answer>> QueryAsync(AppConfig cfg, string server,
            IList<string> names, CancellationToken ct)
        {
            var results = new List<Answer>();

            // The engine path is checked before taking the gate, so a missing executable fails
            // without waiting for another probe.
            string exe = cfg?.MihomoExePath?.Trim() ?? "";
            if (exe.Length == 0 || !File.Exists(exe))
                throw new InvalidOperationException(
                    Loc.T("Dns_ErrNoEngine"));

            // One probe at a time.
            await _probeGate.WaitAsync(ct).ConfigureAwait(false);
            // The gate is taken before the try, so a cancellation while waiting throws without
            // releasing a slot it never held.
            Process p = null;
            try
            {
                // Run from a copy in its own directory; a previous crash can leave one running.
                string dir = Path.Combine(VersionInfo.DataUserDir, "dnscheck");
                Directory.CreateDirectory(dir);
                // Leftover probes are killed before the copy, since a running copy would keep the
                // file in use.
                KillStrayProbes();

                string probeExe = Path.Combine(dir, ProbeExeName);
                var src = new FileInfo(exe);
                var dst = new FileInfo(probeExe);
                // The copy is refreshed only when size or modification time differ; stamping it
                // with the source's time makes the next comparison match.
                if (!dst.Exists || dst.Length != src.Length || dst.LastWriteTimeUtc != src.LastWriteTimeUtc)
                {
                    File.Copy(exe, probeExe, true);
                    File.SetLastWriteTimeUtc(probeExe, src.LastWriteTimeUtc);
                }

                // The controller port comes from FreePort, and the secret is a fresh 32-hex-digit
                // GUID, so the API answers only this call's bearer token.
                int port = FreePort();
                string secret = Guid.NewGuid().ToString("N");

                var sb = new StringBuilder();
                sb.AppendLine("mode: rule");
                sb.AppendLine("log-level: warning");
                sb.AppendLine("external-controller: 127.0.0.1:" + port);
                sb.AppendLine("secret: \"" + secret + "\"");

                // Pin the probe to the machine's own interface, not the tunnel.
                string nic = PhysicalInterfaceName();
                // With no usable physical adapter, no interface-name line is written and the
                // engine picks its own route. Quotes are stripped so the name cannot break the
                // YAML string.
                if (!string.IsNullOrEmpty(nic)) sb.AppendLine("interface-name: \"" + nic.Replace("\"", "") + "\"");

                sb.AppendLine("dns:");
                sb.AppendLine("  enable: true");
                sb.AppendLine("  ipv6: true");

                sb.AppendLine("  enhanced-mode: redir-host");
                // Needed to resolve the candidate's own hostname.
                sb.AppendLine("  default-nameserver:");
                // The bootstrap resolvers resolve the hostname of the server under test; each
                // becomes a quoted YAML list item.
                foreach (string b in ProbeBootstrapServers()) sb.AppendLine("    - \"" + b + "\"");

                sb.AppendLine("  nameserver:");
                // The server under test is the only nameserver, so each answer comes from it.
                // Quotes are removed for the same YAML reason.
                sb.AppendLine("    - \"" + server.Replace("\"", "") + "\"");

                sb.AppendLine("rules:");
                // A single MATCH,DIRECT rule sends all traffic direct.
                sb.AppendLine("  - MATCH,DIRECT");

                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(Path.Combine(dir, "config.yaml"), sb.ToString(), new UTF8Encoding(false));

                // -d points the engine at the directory holding config.yaml.
                var psi = new ProcessStartInfo(probeExe, "-d \"" + dir + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = dir
                };
                p = Process.Start(psi);
                // Output must be drained, not discarded, or a full pipe buffer blocks the engine.
                p.OutputDataReceived += (s, e) => { };
                p.ErrorDataReceived += (s, e) => { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                using (var hc = new HttpClient())
                {
                    hc.Timeout = TimeSpan.FromSeconds(9);
                    hc.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret);
                    string baseUrl = "http://127.0.0.1:" + port;

                    // Wait for the API to come up rather than sleeping a guessed duration.
                    bool up = false;
                    // The API is polled every 150 ms for up to 6 seconds. The loop stops early if
                    // the process exits or cancellation is requested, and a cancelled Task.Delay
                    // throws.
                    DateTime until = DateTime.UtcNow.AddSeconds(6);
                    while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
                    {
                        if (p.HasExited) break;
                        try
                        {
                            using (HttpResponseMessage r = await hc.GetAsync(baseUrl + "/version", ct).ConfigureAwait(false))
                                if (r.IsSuccessStatusCode) { up = true; break; }
                        }
                        catch { }
                        await Task.Delay(150, ct).ConfigureAwait(false);
                    }
                    // No /version answer within the window is reported as refused, and finally
                    // still kills the process.
                    if (!up) throw new InvalidOperationException(Loc.T("Dns_ErrRefused"));

                    foreach (string name in names)
                    {
                        // Cancellation is checked between names, so a stop request does not start
                        // another query.
                        ct.ThrowIfCancellationRequested();
                        var a = new Answer { Name = name };
                        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                        try
                        {
                            // Each name is queried for type A through the engine's /dns/query
                            // endpoint, with the name URL-escaped.
                            using (var resp = await hc.GetAsync(
                                baseUrl + "/dns/query?name=" + Uri.EscapeDataString(name) + "&type=A", ct).ConfigureAwait(false))
                            {
                                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                                // Ms spans the request and reading the body, timed from just
                                // before the request.
                                a.Ms = sw.ElapsedMilliseconds;
                                a.Raw = body ?? "";
                                ParseAnswer(body, a);
                                // When the body held neither an API message nor a Status field,
                                // the HTTP status code becomes the error, for example HTTP 401.
                                if (!a.Ok && a.Error.Length == 0) a.Error = "HTTP " + (int)resp.StatusCode;
                            }
                        }
                        catch (Exception ex)
                        {
                            a.Ms = sw.ElapsedMilliseconds;
                            // Timeouts and transport errors become the answer's error text, which
                            // Shorten may map to the timeout message.
                            a.Error = ex.Message;
                        }
                        results.Add(a);
                        // The first failed answer ends the loop, so results can be shorter than
                        // names.
                        if (!a.Ok) break;   // no point hammering the rest
                    }
                }

                // A failed plain port-53 probe while the tunnel is up cannot be judged honestly.
                if (results.Count > 0 && !results[0].Ok && IsPort53(server) && EngineTunnelUp())
                    throw new ProbeBlockedException(Loc.T("Dns_ProbePlainBlocked"));
            }
            finally
            {
                // The process is killed and given two seconds to exit whatever happened; errors
                // here are swallowed so cleanup cannot replace the original exception.
                try { if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(2000); } } catch { }
                try { p?.Dispose(); } catch { }
                // Released in finally so a failed or cancelled probe never blocks the next one.
                _probeGate.Release();
            }
            return results;
        }

        /// <summary>
        /// One slot: QueryAsync calls run one at a time across all threads.
        /// </summary>
        private static readonly SemaphoreSlim _probeGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Servers holds the raw strings from the subscription's dns: block; they are parsed only
        /// when Active uses them.
        /// </summary>
        public sealed class SubDnsOffer
        {
            public VpnSlot Slot;
            public List<string> Servers = new List<string>();
        }

        /// <summary>
        /// Ok means the API returned a DNS reply with a Status, not that the name resolved; Stub
        /// and NxDomain describe what that reply said.
        /// </summary>
        public sealed class Answer
        {
            public bool Ok; public long Ms; public bool Stub, NxDomain;
            public string Name = ""; public List<string> Addresses = new List<string>();
            public string Error = "";
            public string Raw = "";
        }

        /// <summary>A probe this application could not honestly run — said to the user, not filed as a report.</summary>
        public class ProbeBlockedException : InvalidOperationException
        {
            public ProbeBlockedException(string message) : base(message) { }
        }

        private static void ParseAnswer(string json, Answer a)
        {
            // { "Status": 0, "Question": [...], "Answer": [ {name,type,TTL,data}, ...] }
            var m = Regex.Match(json ?? "", "\"message\"\\s*:\\s*\"([^\"]*)\"");
            // An API "message" field means the engine reported an error; its text is taken
            // verbatim and Ok stays false.
            if (m.Success) { a.Error = m.Groups[1].Value; return; }
            // A body without Status is not a DNS reply, so Ok stays false and QueryAsync fills in
            // the HTTP status.
            if ((json ?? "").IndexOf("\"Status\"", StringComparison.Ordinal) < 0) return;

            a.Ok = true;
            var st = Regex.Match(json, "\"Status\"\\s*:\\s*(\\d+)");
            // Status 3 is the DNS NXDOMAIN code, and such a reply still counts as Ok.
            if (st.Success && st.Groups[1].Value == "3") a.NxDomain = true;

            // Each record is matched as consecutive data, name and type fields; group 1 is the
            // data value and group 2 the numeric type.
            foreach (Match am in Regex.Matches(json, "\"data\"\\s*:\\s*\"([^\"]*)\"\\s*,\\s*\"name\"\\s*:\\s*\"[^\"]*\"\\s*,\\s*\"type\"\\s*:\\s*(\\d+)"))
            {
                // type 1 = A, 28 = AAAA, CNAME rows carry other types.
                if (am.Groups[2].Value == "1" || am.Groups[2].Value == "28")
                    a.Addresses.Add(am.Groups[1].Value);
            }

            // An ad blocker's own answer is recognisable: it is the difference between
            // "filtered" and "broken".
            a.Stub = a.Addresses.Count > 0 && a.Addresses.All(x => x == "0.0.0.0" || x == "::" || x == "127.0.0.1");
        }

        public static string Summarize(List<Answer> answers)
        {
            // The first answer is the reachability check; the second, if any, is the one examined
            // for blocking.
            Answer first = answers.FirstOrDefault();
            if (first == null) return "";
            if (!first.Ok) return Loc.T("Dns_TestFail", Shorten(first.Error));
            // A reply with no A or AAAA records is reported as empty, with its time.
            if (first.Addresses.Count == 0) return Loc.T("Dns_TestEmpty", first.Ms);

            string s = Loc.T("Dns_TestOk", first.Ms);
            Answer adAnswer = answers.Skip(1).FirstOrDefault();
            if (adAnswer != null && adAnswer.Ok && (adAnswer.Stub || adAnswer.NxDomain))
                s += " · " + Loc.T("Dns_TestBlocksAds");
            return s;
        }

        public static string Shorten(string error)
        {
            string e = (error ?? "").Trim();
            // Messages containing deadline, timeout or canceled, in any case, collapse to one
            // localized timeout text; others are clipped to 140 characters plus an ellipsis.
            if (e.IndexOf("deadline", StringComparison.OrdinalIgnoreCase) >= 0 ||
                e.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                e.IndexOf("canceled", StringComparison.OrdinalIgnoreCase) >= 0)
                return Loc.T("Dns_ErrTimeout");
            return e.Length > 140 ? e.Substring(0, 140) + "…" : e;
        }

        public static List<string> BootstrapServers()
        {
            // "system" must never be a bootstrap: it would resolve through this application's
            // own tunnel.
            var list = MihomoConfigBuilder.CurrentMachineUpstream()
                .Where(s => s != "system").ToList();
            // When nothing is left after removing "system", two public resolvers are used so the
            // engine can still resolve hostnames.
            if (list.Count == 0)
            {
                list.Add("1.1.1.1");
                list.Add("8.8.8.8");
            }
            return list;
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free loopback port; the listener is stopped
            // at once so the engine can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string PhysicalInterfaceName()
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    IPInterfaceProperties p;
                    try { p = ni.GetIPProperties(); } catch { continue; }
                    if (p.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork &&
                                                    a.Address.ToString().StartsWith("198.18.")))
                        continue;   // that is the self-tunnel, not the machine
                    // Only adapters that carry traffic count.
                    if (!p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork &&
                                                  !g.Address.Equals(IPAddress.Any))) continue;
                    return ni.Name;
                }
            }
            catch { }
            return null;
        }

        private static void KillStrayProbes()
        {
            try
            {
                // Processes are matched by name without the .exe extension. Each Process is
                // disposed, and failing to kill one does not stop the others.
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ProbeExeName)))
                    using (p)
                        try { p.Kill(); p.WaitForExit(2000); } catch { }
            }
            catch { }
        }
    }
}
