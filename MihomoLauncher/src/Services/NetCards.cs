/*
 * Lists the physical wired and Wi-Fi network cards, works out each card's link and internet state,
 * and gets a card's public IP with an HTTPS request pinned to that card; a small native helper
 * also installs a Windows service with a description and a DACL. List merges NetworkInterface data
 * with an MSFT_NetAdapter query cached for 3 seconds, so disabled physical cards still appear.
 * Chosen and CurrentOf map an entry's configured interface names onto that list. NetCard.State
 * reads the lock-guarded set of failed probes that SetInternet updates. NicIpLookup resolves the
 * server addresses first, then runs the blocking per-card request on a worker thread and follows
 * at most one redirect per lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
    // a servis kurulumu — CreateService, ChangeServiceConfig2 (açıklama)
    // ve SetServiceObjectSecurity (SDDL) — sc.exe/powershell yok.
    internal static class NativeService
    {
        /// <summary>
        /// Win32 access, type and start values passed to OpenSCManager and CreateService. The
        /// manager handle only needs the create right, while the new service handle gets full
        /// access so its description and security can be changed afterwards.
        /// </summary>
        const uint SC_MANAGER_CREATE_SERVICE = 0x0002;
        const uint SERVICE_ALL_ACCESS = 0xF01FF;
        const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        const uint SERVICE_DEMAND_START = 0x00000003;
        const uint SERVICE_ERROR_NORMAL = 0x00000001;
        const uint SERVICE_CONFIG_DESCRIPTION = 1;
        const uint DACL_SECURITY_INFORMATION = 0x00000004;

        /// <summary>
        /// Passed by ref, so the API receives the structure's address with the description
        /// marshalled as a Unicode string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SERVICE_DESCRIPTION { public string lpDescription; }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateService(IntPtr scm, string name, string displayName,
            uint access, uint type, uint start, uint errorControl, string binPath,
            string loadOrderGroup, IntPtr tagId, string dependencies, string account, string password);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref SERVICE_DESCRIPTION info);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl,
            uint revision, out IntPtr sd, out uint size);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool SetServiceObjectSecurity(IntPtr service, uint info, IntPtr sd);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CloseServiceHandle(IntPtr handle);
        /// <summary>
        /// Frees the security descriptor that ConvertStringSecurityDescriptorToSecurityDescriptor
        /// allocates.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr mem);

        /// Servisi kurar, DACL'ını atar. Başarı için true; hata için error doludur.
        public static bool Create(string name, string displayName, string description,
                                  string binPath, string sddl, out string error)
        {
            error = "";
            // Both handles start as zero, so the outer finally closes only the handles that were
            // actually opened, service before manager.
            IntPtr scm = IntPtr.Zero, svc = IntPtr.Zero;
            try
            {
                scm = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);
                // Each failure builds Win32Exception right after the failed call, so the message
                // comes from that call's last error before another API call can overwrite it.
                if (scm == IntPtr.Zero) { error = "OpenSCManager: " + new System.ComponentModel.Win32Exception().Message; return false; }
                // A demand-start, own-process service with no load order group, tag, dependencies,
                // account or password, so it runs under the default account.
                svc = CreateService(scm, name, displayName, SERVICE_ALL_ACCESS,
                    SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL,
                    binPath, null, IntPtr.Zero, null, null, null);
                if (svc == IntPtr.Zero) { error = "CreateService: " + new System.ComponentModel.Win32Exception().Message; return false; }

                var desc = new SERVICE_DESCRIPTION { lpDescription = description };
                // The description is best effort: its return value is not checked, so a failure
                // here does not stop creation from succeeding.
                ChangeServiceConfig2(svc, SERVICE_CONFIG_DESCRIPTION, ref desc);

                IntPtr sd; uint sdSize;
                // Revision 1 is the SDDL revision the API accepts. The descriptor is allocated by
                // the system and is released in the inner finally whether or not applying it
                // works.
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out sd, out sdSize))
                { error = "SDDL: " + new System.ComponentModel.Win32Exception().Message; return false; }
                try
                {
                    // Only the DACL part of the descriptor is applied; any owner, group or SACL in
                    // the SDDL string is left out by this flag.
                    if (!SetServiceObjectSecurity(svc, DACL_SECURITY_INFORMATION, sd))
                    { error = "SetServiceObjectSecurity: " + new System.ComponentModel.Win32Exception().Message; return false; }
                }
                finally { LocalFree(sd); }
                return true;
            }
            finally
            {
                if (svc != IntPtr.Zero) CloseServiceHandle(svc);
                if (scm != IntPtr.Zero) CloseServiceHandle(scm);
            }
        }
    }

    /// NIC state.
    /// Absent — the selected name is not installed; Disabled — disabled;
    /// NoCable/NoNetwork — no link; NoInternet — link is up but
    /// there is no gateway or the internet probe failed; Connected — gateway and probe ok.
    public enum NicState { Absent, Disabled, NoCable, NoNetwork, NoInternet, Connected }

    /// <summary>
    /// A snapshot of one card. State turns the flags into a single status in a fixed priority, so
    /// an absent card reports Absent even when other flags are set.
    /// </summary>
    public sealed class NetCard
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public bool Wireless { get; set; }
        public bool Up { get; set; }
        public bool HasGateway { get; set; }
        public bool Present { get; set; } = true;
        public bool Disabled { get; set; }
        public NicState State
        {
            get
            {
                // Example: a present, enabled wired card that is up and has a gateway, but whose
                // name is in the failed-probe set, gives NoInternet; the same card with Up false
                // gives NoCable.
                if (!Present) return NicState.Absent;
                if (Disabled) return NicState.Disabled;
                if (!Up) return Wireless ? NicState.NoNetwork : NicState.NoCable;
                // The shared probe set is read on every access, so the result can change while the
                // card object stays the same.
                if (!HasGateway || NetCards.InternetFailed(Name)) return NicState.NoInternet;
                return NicState.Connected;
            }
        }
    }

    public static class NetCards
    {
        // NICs whose latest internet probe failed
        static readonly HashSet<string> _noInternet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Records the latest probe outcome by card name. Names compare case-insensitively and null
        /// is stored as the empty string; locking the set itself keeps concurrent updates and reads
        /// consistent.
        /// </summary>
        public static void SetInternet(string card, bool ok)
        {
            lock (_noInternet)
            {
                if (ok) _noInternet.Remove(card ?? "");
                else _noInternet.Add(card ?? "");
            }
        }
        public static bool InternetFailed(string card)
        { lock (_noInternet) return _noInternet.Contains(card ?? ""); }

        // Present, enabled and with a link.
        public static bool Usable(NetCard c) => c != null && c.Present && !c.Disabled && c.Up;

        /// If an up interface with an IPv4 address exists other than the
        /// Wi-Fi/ethernet groups — "other connection" (VPN, WireGuard,
        /// Hyper-V, VirtualBox).
        public static bool OtherWayOut()
        {
            // Only adapters outside the wired and Wi-Fi types are looked at, so physical cards
            // never make this true. Such an adapter counts only when it is up, carries no virtual
            // word and holds an IPv4 address.
            try
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Loopback, tunnels, virtual-marked adapters and APIPA 169.254 addresses
                    // are not taken into account.
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback
                        || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    if (n.NetworkInterfaceType != NetworkInterfaceType.Wireless80211
                        && n.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                        && n.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet
                        && n.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT
                        && n.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx
                        && n.NetworkInterfaceType != NetworkInterfaceType.Ethernet3Megabit
                        && n.OperationalStatus == OperationalStatus.Up)
                    {
                        string txt = n.Description + " " + n.Name;
                        if (VirtualMarks.Any(m => txt.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                        // IPv6-only adapters and adapters with only link-local 169.254 addresses
                        // do not count.
                        if (n.GetIPProperties().UnicastAddresses.Any(a => a?.Address != null
                            && a.Address.AddressFamily == AddressFamily.InterNetwork
                            && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal)))
                            return true;
                    }
                }
            }
            catch { return true; } // Can't read — do not do something dangerous.
            return false;
        }

        /// <summary>
        /// Picks the up card with a gateway whose IPv4 Total4 value from NicMetrics is lowest.
        /// Cards without an IPv4 entry get long.MaxValue and sort last, and ties keep list order.
        /// Example: Ethernet at 25 and Wi-Fi at 35 gives Ethernet; if only Wi-Fi has an entry,
        /// Wi-Fi wins. Returns null when no card qualifies or the metrics cannot be read.
        /// </summary>
        public static string DefaultName(List<NetCard> cards)
        {
            try
            {
                var m = NicMetrics.Read();
                return (cards ?? new List<NetCard>())
                    .Where(c => c.Up && c.HasGateway)
                    .OrderBy(c => m.TryGetValue(c.Name, out var x) && x.Has4 ? x.Total4 : long.MaxValue)
                    .Select(c => c.Name).FirstOrDefault();
            }
            catch { return null; } // unreadable — no default
        }

        /// <summary>
        /// When the entry names cards, the first usable one in the entry's order wins, and none
        /// usable gives null with no fallback to the default route. Otherwise the default-route
        /// card is returned only if it is also usable.
        /// </summary>
        public static string CurrentOf(Models.AppEntry entry)
        {
            // One List call is shared by Chosen and DefaultName so both work from the same
            // snapshot.
            var present = List();
            var chosen = Chosen(entry, present);
            if (chosen.Count > 0) return chosen.FirstOrDefault(Usable)?.Name; // none usable = none
            // No NIC chosen: the default route's NIC (lowest metric), if it is usable.
            var def = DefaultName(present);
            return present.Any(c => Usable(c) && string.Equals(c.Name, def, StringComparison.OrdinalIgnoreCase)) ? def : null;
        }

        /// <summary>
        /// Maps State to a localized label. NoInternet uses the no-gateway text, which also covers
        /// a failed probe.
        /// </summary>
        public static string StateText(NetCard c)
        {
            switch (c.State)
            {
                case NicState.Absent: return Loc.T("Main_NicAbsent");
                case NicState.Disabled: return Loc.T("Main_NicDown");
                case NicState.NoCable: return Loc.T("Main_NicNoCable");
                case NicState.NoNetwork: return Loc.T("Main_NicNoNet");
                case NicState.NoInternet: return Loc.T("Main_NicNoGw");
                default: return Loc.T("Main_NicUp");
            }
        }

        // Virtual/software NICs are not offered as a choice; they are recognised by these words.
        static readonly string[] VirtualMarks = new[]
        {
            "virtual", "hyper-v", "vmware", "virtualbox", "tap-", "tap ", "wintun",
            "wireguard", "meta tunnel", "loopback", "bluetooth", "wan miniport",
            "npcap", "kernel debug", "teredo", "isatap", "zerotier", "tailscale", "openvpn", "vpn",
            // Wi-Fi Direct adapters are not a real radio.
            "pseudo", "wi-fi direct"
        };

        /// <summary>
        /// NetworkInterface supplies the enabled cards with live status. Disabled physical cards
        /// come from the cached adapter query, because NetworkInterface does not list them.
        /// </summary>
        public static List<NetCard> List()
        {
            var result = new List<NetCard>();
            var adapters = Adapters();   // Name, MediaType for disabled ones (MSFT_NetAdapter)
            try
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    bool wireless = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                    bool ethernet = n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                                 || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet
                                 || n.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT
                                 || n.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx
                                 || n.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit;
                    if (!wireless && !ethernet) continue;      // software, cellular, Bluetooth, tunnel
                    string txt = n.Description + " " + n.Name;
                    if (VirtualMarks.Any(m => txt.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    bool up = n.OperationalStatus == OperationalStatus.Up;
                    bool gw = false;
                    try { gw = up && n.GetIPProperties().GatewayAddresses
                        .Any(g => g != null && g.Address != null && !g.Address.ToString().StartsWith("0.")); }
                    catch { }
                    result.Add(new NetCard { Name = n.Name ?? "", Description = n.Description ?? "",
                        Wireless = wireless, Up = up, HasGateway = gw });
                }
            }
            catch (Exception ex) { Log.Error("netcards", ex); }
            // Disabled NICs are not listed by NetworkInterface; physical ones are added
            // from MSFT_NetAdapter so they can still be shown and chosen.
            foreach (var a in adapters)
                if (a.Disabled && a.Physical && !result.Any(c => string.Equals(c.Name, a.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Disabled adapters get the same virtual-word filter, and are only added when
                    // no listed card has the same name, so a card never appears twice.
                    string g = a.Description + " " + a.Name;
                    if (VirtualMarks.Any(m => g.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    // Up and HasGateway stay false; State still reports Disabled because Disabled
                    // is checked before Up.
                    result.Add(new NetCard { Name = a.Name, Description = a.Description, Wireless = a.Wireless, Disabled = true });
                }
            // Nameless entries dropped; wired first, then by name.
            return result.Where(c => c.Name.Length > 0).OrderBy(c => c.Wireless ? 1 : 0).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// One row of the adapter query, reduced to the flags List needs.
        /// </summary>
        sealed class Adapter
        {
            public string Name = "";
            public string Description = "";
            public bool Wireless;
            public bool Disabled;
            public bool Physical;
        }
        /// <summary>
        /// Shared cache of the last adapter query and its UTC time; MinValue forces a query on the
        /// first call.
        /// </summary>
        static List<Adapter> _adapters = new List<Adapter>();
        static DateTime _adaptersAt = DateTime.MinValue;

        // Windows network adapters (MSFT_NetAdapter): description, name, state
        // and whether the adapter is a physical wireless or wired one.
        // The result is cached for 3 seconds.
        static List<Adapter> Adapters()
        {
            // Example: a call 2.5 s after the last query returns the same list instance, while a
            // call at 3 s or later queries again.
            if ((DateTime.UtcNow - _adaptersAt).TotalSeconds < 3) return _adapters;
            var list = new List<Adapter>();
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher(
                    @"\\.\root\StandardCimv2", "SELECT Name, InterfaceDescription, State, InterfaceAdminStatus, NdisPhysicalMedium, HardwareInterface, Virtual FROM MSFT_NetAdapter"))
                using (var r = s.Get())
                    foreach (System.Management.ManagementObject o in r)
                        using (o)
                        {
                            uint state = Convert.ToUInt32(o["State"] ?? 0u);              // 3 = disabled
                            uint admin = Convert.ToUInt32(o["InterfaceAdminStatus"] ?? 0u); // 2 = down
                            uint media = Convert.ToUInt32(o["NdisPhysicalMedium"] ?? 0u);   // 1 = wlan, 9 = native 802.11, 14 = 802.3, 0 = unspecified
                            // Physical needs HardwareInterface true, Virtual not true, and wlan,
                            // 802.11, 802.3 or unspecified media. A missing or non-boolean
                            // HardwareInterface counts as not hardware.
                            list.Add(new Adapter {
                                Name = o["Name"] as string ?? "",
                                Description = o["InterfaceDescription"] as string ?? "",
                                Wireless = media == 1u || media == 9u,
                                Disabled = state == 3u || admin == 2u,
                                Physical = (o["HardwareInterface"] as bool? == true && o["Virtual"] as bool? != true
                                    && (media == 1u || media == 9u || media == 14u || media == 0u))
                            });
                        }
            }
            catch (Exception ex) { Log.Error("netcards-wmi", ex); list = _adapters; }
            // After a failed query the previous list is kept but the timestamp still moves on, so
            // the query is not tried again for another 3 seconds.
            _adapters = list; _adaptersAt = DateTime.UtcNow;
            return list;
        }

        /// <summary>
        /// Returns one card per cleaned entry name, in the entry's order. Names not found become
        /// placeholder cards with Present false, whose State is Absent. A caller can pass an
        /// existing list to avoid a second enumeration.
        /// </summary>
        public static List<NetCard> Chosen(Models.AppEntry entry, List<NetCard> present = null)
        {
            var present2 = present ?? List();
            var result = new List<NetCard>();
            foreach (var name in Clean(entry?.Interfaces))
            {
                var hit = present2.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                result.Add(hit ?? new NetCard { Name = name, Present = false });
            }
            return result;
        }
        /// <summary>
        /// Trims names, strips double quotes, drops empties and removes case-insensitive duplicates
        /// while keeping first occurrences. Example: [" eth0 ", "\"ETH0\"", "", null, "Wi-Fi"]
        /// becomes ["eth0", "Wi-Fi"].
        /// </summary>
        public static List<string> Clean(IEnumerable<string> names)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (var n in names ?? Enumerable.Empty<string>())
            {
                var v = (n ?? "").Trim().Replace("\"", "");
                if (v.Length > 0 && seen.Add(v)) result.Add(v);
            }
            return result;
        }
    }

    /// Public IP of a NIC — an HTTPS request to "/me" sent over that card.
    /// The socket is bound to the card's address and pinned to it with IP_UNICAST_IF,
    /// so the route table does not choose another NIC.
    /// The server address is resolved by the system DNS and, failing that, through mihomo.
    public static partial class NicIpLookup
    {
        /// <summary>
        /// Outcome of one lookup. Ok is true only when an ip came back, and Error holds the last
        /// failure otherwise.
        /// </summary>
        public sealed class Result
        {
            public bool Ok;
            public string Card = "";
            public string LocalIp = "";
            public string Ip = "";
            public string City = "";
            public string Country = "";
            public string CountryCode = "";
            public string Org = "";
            public string Error = "";
            /// <summary>
            /// UTC time at which the result object was created.
            /// </summary>
            public DateTime At = DateTime.UtcNow;
        }

        const string Host = "ip.lookup.example";
        const string Path = "/me";
        /// <summary>
        /// The Win32 IP_UNICAST_IF socket option number; for IPv4 it takes the interface index in
        /// network byte order.
        /// </summary>
        const int IpUnicastIf = 31;

        /// <summary>
        /// Returns the card's first non-link-local IPv4 address with its IPv4 interface index.
        /// Gives null when the card is missing or not up, has no such address, or its properties
        /// cannot be read.
        /// </summary>
        public static Tuple<IPAddress, int> CardAddress(string cardName)
        {
            try
            {
                var n = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(x => string.Equals(x.Name, cardName, StringComparison.OrdinalIgnoreCase));
                if (n == null || n.OperationalStatus != OperationalStatus.Up) return null;
                var p = n.GetIPProperties();
                var ip = p.UnicastAddresses.Select(u => u.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork
                        && !a.ToString().StartsWith("169.254."));
                if (ip == null) return null;
                return Tuple.Create(ip, p.GetIPv4Properties().Index);
            }
            catch { return null; }
        }

        // 198.18.0.0/15 is the fake-IP range handed out by mihomo's DNS;
        // such answers are not real server addresses.
        static bool IsFake(IPAddress a)
        {
            byte[] b = a.GetAddressBytes();
            return b.Length == 4 && b[0] == 198 && (b[1] == 18 || b[1] == 19);
        }

        /// Addresses of the lookup server: system DNS first, then mihomo's resolver;
        /// fake IPs are dropped.
        public static Task<List<IPAddress>> ServerAddressesAsync(MihomoController engine, CancellationToken ct)
        {
            return AddressesOfAsync(Host, engine, ct);
        }

        /// <summary>
        /// System DNS answers are limited to IPv4 because Get always opens an IPv4 socket. The
        /// engine is asked only when system DNS yields nothing usable, including when every answer
        /// was a fake IP. Errors from either source give an empty or partial list instead of an
        /// exception.
        /// </summary>
        static async Task<List<IPAddress>> AddressesOfAsync(string host, MihomoController engine, CancellationToken ct)
        {
            var list = new List<IPAddress>();
            try
            {
                var got = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                list.AddRange(got.Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IsFake(a)));
            }
            catch { }
            if (list.Count == 0 && engine != null)
            {
                try {
                    var r = await engine.ResolveAsync(host, ct).ConfigureAwait(false);
                    list.AddRange(r.Where(a => !IsFake(a)));
                } catch { }
            }
            return list;
        }

        public static Task<Result> LookupAsync(string cardName, IList<IPAddress> servers,
            MihomoController engine, CancellationToken ct)
        {
            // The blocking socket work runs on the thread pool. The token stops the task only if
            // it fires before the task starts; after that, Lookup checks it between server
            // attempts.
            return Task.Run(() => Lookup(cardName, servers, engine, ct), ct);
        }

        /// <summary>
        /// Tries each server address in turn from the card's own address and interface index,
        /// stopping at the first answer with a non-empty ip. r.Error keeps the latest failure, so a
        /// failed result describes the final attempt.
        /// </summary>
        static Result Lookup(string cardName, IList<IPAddress> servers, MihomoController engine, CancellationToken ct)
        {
            var r = new Result { Card = cardName };
            var a = CardAddress(cardName);
            if (a == null) { r.Error = "no address"; return r; }
            r.LocalIp = a.Item1.ToString();
            if (servers == null || servers.Count == 0) { r.Error = "api.lookup.example not resolved"; return r; }
            string host = Host, path = Path;
            // Only one redirect is followed per lookup. A second MovedException is not caught by
            // the filter and is handled like any other error for that server.
            bool moved = false;
            for (int i = 0; i < servers.Count; i++)
            {
                var server = servers[i];
                if (ct.IsCancellationRequested) break;
                try
                {
                    string raw;
                    try { raw = Get(a.Item1, a.Item2, server, host, path); }
                    catch (MovedException ex) when (!moved)
                    {
                        moved = true;
                        r.Error = ex.Message; // in case the second ask fails
                        // A redirect on the same host keeps the current server address and only
                        // changes the path.
                        if (!string.Equals(ex.To.Host, host, StringComparison.OrdinalIgnoreCase))
                        {
                            // Moved to another host: resolve it and start over with its addresses.
                            servers = AddressesOfAsync(ex.To.Host, engine, ct).GetAwaiter().GetResult();
                            if (servers.Count == 0) { r.Error = ex.To.Host + " not resolved"; return r; }
                            // Resetting i moves the loop onto the new host's address list; later
                            // attempts use the new host and path.
                            i = 0;
                            server = servers[0];
                        }
                        host = ex.To.Host; path = ex.To.PathAndQuery;
                        // If the redirected request fails, the outer catch replaces the redirect
                        // message in r.Error.
                        raw = Get(a.Item1, a.Item2, server, host, path);
                    }
                    var json = TorvelioApi.ParseJson(raw);
                    r.Ip = TorvelioApi.Str(json, "ip");
                    r.City = TorvelioApi.Str(json, "city");
                    r.Country = TorvelioApi.Str(json, "country");
                    r.CountryCode = TorvelioApi.Str(json, "country_code");
                    r.Org = TorvelioApi.Str(json, "org");
                    // Success depends only on a non-empty ip; city, country and org may be empty.
                    r.Ok = r.Ip.Length > 0;
                    r.Error = r.Ok ? "" : "empty answer";
                    if (r.Ok) return r;
                }
                catch (Exception ex) { r.Error = ex.Message; }
            }
            return r;
        }

        sealed partial class MovedException : IOException
        {
            public readonly Uri To;
            public MovedException(string message, Uri to) : base(message) { To = to; }
        }

        /// HTTPS GET via a socket bound to the NIC's IP. TLS 1.2 with the usual
        /// certificate validation for the host name. HTTP/1.0 with "Connection: close":
        /// the answer is read until the server closes.
        /// A redirect to an https URL is reported with MovedException.
        static string Get(IPAddress local, int ifIndex, IPAddress server, string host, string path)
        {
            // The socket is pinned to the interface and bound to the card's IPv4 address before
            // connecting, so the route table cannot move the connect to another card. Port 0 lets
            // the system pick the local port.
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                s.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)IpUnicastIf,
                    System.Net.IPAddress.HostToNetworkOrder(ifIndex));
                s.Bind(new IPEndPoint(local, 0));
                // Waiting on BeginConnect gives an 8-second connect limit. On timeout the
                // exception leaves the using block, and disposing the socket ends the pending
                // connect.
                var connecting = s.BeginConnect(server, 443, null, null);
                if (!connecting.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(8)))
                    throw new TimeoutException("connect timeout");
                s.EndConnect(connecting);
                // The 10-second socket and TLS timeouts bound each send and read, not the whole
                // exchange.
                s.ReceiveTimeout = 10000;
                s.SendTimeout = 10000;
                // The NetworkStream does not own the socket, which the outer using closes. The
                // SslStream closes the NetworkStream because leaveInnerStreamOpen is false.
                using (var net = new NetworkStream(s, false))
                using (var tls = new System.Net.Security.SslStream(net, false))
                {
                    tls.ReadTimeout = 10000; tls.WriteTimeout = 10000;
                    // No client certificates, TLS 1.2 only and no revocation check. The host name
                    // is used for SNI and for matching the certificate.
                    tls.AuthenticateAsClient(host, null, System.Security.Authentication.SslProtocols.Tls12, false);
                    string req = "GET " + path + " HTTP/1.0\r\nHost: " + host
                        + "\r\nUser-Agent: " + TorvelioApi.UserAgent + "\r\nAccept: application/json\r\nConnection: close\r\n\r\n";
                    byte[] b = System.Text.Encoding.ASCII.GetBytes(req);
                    tls.Write(b, 0, b.Length);
                    tls.Flush();
                    var ms = new MemoryStream();
                    byte[] buf = new byte[4096]; int n;
                    while ((n = tls.Read(buf, 0, buf.Length)) > 0 && ms.Length < 64 * 1024) ms.Write(buf, 0, n);
                    string raw = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                    int sep = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    // A response without the blank line between headers and body is rejected.
                    if (sep < 0) throw new IOException("bad answer");
                    string statusLine = raw.Substring(0, raw.IndexOf("\r\n", StringComparison.Ordinal));
                    // Status codes are matched as substrings after a space, so "HTTP/1.1 302
                    // Found" counts as a redirect.
                    if (statusLine.IndexOf(" 301", StringComparison.Ordinal) > 0 || statusLine.IndexOf(" 302", StringComparison.Ordinal) > 0
                        || statusLine.IndexOf(" 307", StringComparison.Ordinal) > 0 || statusLine.IndexOf(" 308", StringComparison.Ordinal) > 0)
                    {
                        string loc = raw.Substring(0, sep).Split(new[] { "\r\n" }, StringSplitOptions.None)
                            .FirstOrDefault(h => h.StartsWith("Location:", StringComparison.OrdinalIgnoreCase));
                        Uri target;
                        // Location is resolved against the current https URL, so a relative
                        // "/v2/me" keeps the host and takes that path. A redirect to plain http,
                        // or one with no Location header, falls through to the 200 check and fails
                        // with the status line.
                        if (loc != null && Uri.TryCreate(new Uri("https://" + host + path), loc.Substring(9).Trim(), out target)
                            && target.Scheme == Uri.UriSchemeHttps)
                            throw new MovedException(statusLine.Trim(), target);
                    }
                    // Any status line without " 200" becomes an IOException that carries that
                    // line.
                    if (statusLine.IndexOf(" 200", StringComparison.Ordinal) < 0) throw new IOException(statusLine.Trim());
                    // The body is everything after the header separator, already decoded as UTF-8
                    // together with the headers.
                    return raw.Substring(sep + 4);
                }
            }
        }

    }

}
