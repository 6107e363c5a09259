/*
 * Checks whether the system's IPv4 routes to public probe addresses leave through the TUN
 * interface. Check first finds the TUN interface index with TunInterfaceIndex, by adapter name or
 * by the TUN address. It then asks the Windows routing table, through BestRouteInterface and
 * GetBestRoute, which interface each probe target would use, and compares the two. Every failure
 * is logged and turned into index 0, which Check reports as Unknown rather than as a bypass.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace MihomoLauncher.Services
{
    public static class RouteGuard
    {
        // 上游探测目标：任意两个就够（1.1.1.1 / 8.8.8.8）
        private static readonly string[] ProbeTargets = { "1.1.1.1", "8.8.8.8" };

        public enum Verdict
        {
            Unknown = 0,     // 拿不到 TUN 接口或探测失败：调用方按"不知道"处理，别误报
            ThroughTun = 1,  // 本机 IP 上游流量确实落到 TUN 了
            Bypassing = 2    // TUN 在线，但流量没走 TUN
        }

        // TUN 接口上的 IPv4 地址，用来在没有指定接口名时认出 TUN 接口
        private const string TunAddress = "198.18.0.1";

        /// <summary>
        /// GetBestRoute returns zero on success and fills in the row for the route the system would
        /// choose; only dwForwardIfIndex is read from it.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetBestRoute(uint dwDestAddr, uint dwSourceAddr, out MibIpForwardRow pBestRoute);

        // 返回 TUN 接口的 IPv4 索引，0 = 没找到。优先按接口名匹配，否则按 TunAddress 匹配。
        public static int TunInterfaceIndex(string device = null)
        {
            try
            {
                // Holds the first up interface whose IPv4 addresses include TunAddress. The loop
                // goes on after a hit because a later name match still takes precedence.
                int byAddress = 0;
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    IPInterfaceProperties props;
                    try { props = ni.GetIPProperties(); } catch { continue; }
                    int idx;
                    // Interfaces whose IPv4 properties can't be read are skipped, so the result is
                    // always an IPv4 interface index.
                    try { idx = props.GetIPv4Properties().Index; } catch { continue; }

                    // The name comparison ignores case. With a null or empty device only the
                    // address match is used, and it is also the fallback when no name matches.
                    if (!string.IsNullOrEmpty(device) &&
                        string.Equals(ni.Name, device, StringComparison.OrdinalIgnoreCase))
                        return idx;   // 指定接口名的匹配最可靠

                    if (byAddress == 0)
                        foreach (var ua in props.UnicastAddresses)
                            if (ua.Address.AddressFamily == AddressFamily.InterNetwork &&
                                ua.Address.ToString().Equals(TunAddress, StringComparison.Ordinal))
                            { byAddress = idx; break; }
                }
                return byAddress;
            }
            catch (Exception ex)
            {
                try { Log.Error("routeguard-tun-index", ex); } catch { }
            }
            return 0;
        }

        // 对每个探测目标问系统的最佳路由接口，和 TUN 接口比较。
        public static Verdict Check(string device = null)
        {
            int tun = TunInterfaceIndex(device);
            if (tun == 0) return Verdict.Unknown;

            // A probe counts only if its route lookup succeeded. One probe routed elsewhere is
            // enough for Bypassing, while ThroughTun needs every successful probe on the TUN
            // index. For example, with TUN index 12, routes 12 and 0 give ThroughTun, routes 12
            // and 7 give Bypassing, and two failed lookups give Unknown.
            bool anyDetermined = false;
            foreach (var target in ProbeTargets)
            {
                int via = BestRouteInterface(target);
                if (via == 0) continue;   // 这一条探测失败，换下一条
                anyDetermined = true;
                if (via != tun) return Verdict.Bypassing;
            }
            return anyDetermined ? Verdict.ThroughTun : Verdict.Unknown;
        }

        /// <summary>
        /// Mirrors the native forward-row layout as fourteen 32-bit fields in sequential order.
        /// Changing their order or count would make dwForwardIfIndex be read from the wrong offset.
        /// </summary>
        private struct MibIpForwardRow
        {
            public uint dwForwardDest;
            public uint dwForwardMask;
            public uint dwForwardPolicy;
            public uint dwForwardNextHop;
            public uint dwForwardIfIndex;
            public uint dwForwardType;
            public uint dwForwardProto;
            public uint dwForwardAge;
            public uint dwForwardNextHopAS;
            public uint dwForwardMetric1;
            public uint dwForwardMetric2;
            public uint dwForwardMetric3;
            public uint dwForwardMetric4;
            public uint dwForwardMetric5;
        }

        // 返回 GetBestRoute 决定的出口接口索引，0 = 失败。指定目的，源地址让系统选。
        private static int BestRouteInterface(string destination)
        {
            try
            {
                // Only IPv4 literals are accepted; hostnames and IPv6 addresses give 0.
                if (!IPAddress.TryParse(destination, out IPAddress ip) ||
                    ip.AddressFamily != AddressFamily.InterNetwork)
                    return 0;
                // network byte order → uint（GetBestRoute expects in_addr straight, no swap）
                uint dest = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
                MibIpForwardRow row;
                // A nonzero return code, such as no route found, maps to 0, which Check treats as
                // an inconclusive probe.
                if (GetBestRoute(dest, 0, out row) != 0) return 0;
                return (int)row.dwForwardIfIndex;
            }
            catch (Exception ex)
            {
                try { Log.Error("routeguard-best-route", ex); } catch { }
            }
            return 0;
        }
    }
}
