using System;
using System.Diagnostics;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Работает ли другой VPN-клиент: он может держать свой туннель и маршруты и мешать движку.
    /// </summary>
    public static class OtherVpn
    {
        private static readonly (string Process, string Name)[] Known =
        {
            ("openvpn", "OpenVPN"), ("openvpn-gui", "OpenVPN"), ("wireguard", "WireGuard"), ("AmneziaVPN", "AmneziaVPN"),
            ("Outline", "Outline"), ("v2rayN", "v2rayN"), ("nekoray", "NekoRay"), ("Hiddify", "Hiddify"),
            ("clash-verge", "Clash Verge"), ("Clash for Windows", "Clash for Windows"), ("ProtonVPN", "Proton VPN"),
            ("NordVPN", "NordVPN"), ("expressvpn", "ExpressVPN"), ("Windscribe", "Windscribe"),
        };

        /// <summary>The name of a VPN client that is running; "" when none is.</summary>
        public static string Running()
        {
            foreach (var k in Known)
            {
                try
                {
                    var found = Process.GetProcessesByName(k.Process);
                    foreach (var p in found) p.Dispose();
                    if (found.Length > 0) return k.Name;
                }
                catch { }
            }
            return "";
        }
    }
}
