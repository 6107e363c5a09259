/*
 * Finds the remote addresses of established connections to this machine's RDP listening port and
 * returns them as single-host CIDRs, caching the list for five seconds. ActivePeerCidrs serves the
 * cache or calls Detect. Detect reads the port via RdpListenPort, runs netstat -n, and filters its
 * lines with EndsWithPort and Cidr. Any failure during detection yields an empty or partial list
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace MihomoLauncher.Services
{
    public static class RdpClients
    {
        private static readonly object _lock = new object();
        private static DateTime _cacheAtUtc = DateTime.MinValue;
        private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(5);
        private static List<string> _cache;

        public static List<string> ActivePeerCidrs()
        {
            lock (_lock)
            {
                // The lock is released while Detect runs, so concurrent callers may both run
                // detection; whichever finishes last overwrites the cache.
                if (_cache != null && DateTime.UtcNow - _cacheAtUtc < Ttl)
                    return _cache;
            }
            var detected = Detect();
            lock (_lock)
            {
                _cache = detected;
                _cacheAtUtc = DateTime.UtcNow;
            }
            return detected;
        }

        private static List<string> Detect()
        {
            var result = new List<string>();
            try
            {
                int port = RdpListenPort();
                string portText = port.ToString();
                var psi = new ProcessStartInfo
                {
                    FileName = "netstat",
                    Arguments = "-n",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                using (var proc = Process.Start(psi))
                {
                    string output = proc.StandardOutput.ReadToEnd();
                    // Output is read to the end before waiting, so a full output pipe cannot block
                    // the child process.
                    proc.WaitForExit(3000);
                    foreach (var rawLine in output.Split('\n'))
                    {
                        string line = rawLine.Trim();
                        if (line.IndexOf("ESTABLISHED", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // Expects netstat columns protocol, local, foreign, state; the local
                        // endpoint (parts[1]) must end with the RDP port, and the foreign endpoint
                        // becomes the CIDR.
                        if (parts.Length < 3 || !EndsWithPort(parts[1], portText))
                            continue;
                        string cidr = Cidr(parts[2]);
                        if (cidr != null) result.Add(cidr);
                    }
                }
            }
            catch { }
            // Duplicate peers, such as several sessions from one address, collapse to one entry.
            return result.Distinct().ToList();
        }

        private static int RdpListenPort()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp"))
                {
                    if (key != null)
                    {
                        var raw = key.GetValue("PortNumber");
                        // Only a DWORD value in 1–65535 is used; a missing key, another value type
                        // or a read error falls back to 3389.
                        if (raw is int)
                        {
                            int value = (int)raw;
                            if (value > 0 && value <= 65535) return value;
                        }
                    }
                }
            }
            catch { }
            return 3389;
        }

        private static bool EndsWithPort(string endpoint, string port)
        {
            int i = endpoint.LastIndexOf(':');
            // Compares the text after the last colon exactly, so port "3389" does not match
            // "33890".
            return i > 0 && endpoint.Substring(i + 1) == port;
        }

        private static string Cidr(string endpoint)
        {
            int colon = endpoint.LastIndexOf(':');
            if (colon <= 0) return null;
            // "[fe80::1%12]:51234" becomes fe80::1 after the brackets and zone index are removed,
            // giving fe80::1/128.
            string host = endpoint.Substring(0, colon).Trim('[', ']');
            int zone = host.IndexOf('%');
            if (zone > 0) host = host.Substring(0, zone);
            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip)) return null;
            // IPv4-mapped IPv6 peers are reported as plain IPv4 /32 entries.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (ip.AddressFamily == AddressFamily.InterNetworkV6) ip.ScopeId = 0;
            return ip + (ip.AddressFamily == AddressFamily.InterNetworkV6 ? "/128" : "/32");
        }
    }
}
