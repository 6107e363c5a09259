using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Кто держит TCP-порт: адрес API движка, PID слушателя (netstat -ano), его exe и имя,
    /// свободный порт для переезда.
    /// </summary>
    public static class PortGuard
    {
        /// <summary>"127.0.0.1:9090", "[::1]:9090" or "localhost:9090" into host and port.</summary>
        public static bool SplitAddr(string addr, out string host, out int port)
        {
            host = ""; port = 0;
            var a = (addr ?? "").Trim();
            int colon = a.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(a.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || port <= 0 || port > 65535)
            {
                port = 0;
                return false;
            }
            host = a.Substring(0, colon).Trim();
            return host.Length > 0;
        }

        /// <summary>PID of the process listening on the TCP port; 0 when none or unknown.</summary>
        public static int ListenerPid(int port)
        {
            try
            {
                var psi = new ProcessStartInfo("netstat", "-ano -p TCP")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
                };
                string text;
                using (var p = Process.Start(psi))
                {
                    text = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                }
                foreach (var line in text.Split('\n'))
                {
                    // Proto, local address, foreign address, state, PID. The state word is
                    // localised on some systems; a listener is told by its empty foreign address.
                    var c = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    if (c.Length < 4 || !c[0].StartsWith("TCP", StringComparison.OrdinalIgnoreCase)) continue;
                    if (c[2] != "0.0.0.0:0" && c[2] != "[::]:0") continue;
                    if (!c[1].EndsWith(":" + port.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)) continue;
                    if (int.TryParse(c[c.Length - 1], out int pid) && pid > 0) return pid;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>Full path of the process's exe; "" when it can't be read.</summary>
        public static string ImagePath(int pid)
        {
            if (pid <= 0) return "";
            try { using (var p = Process.GetProcessById(pid)) return p.MainModule?.FileName ?? ""; }
            catch { return ""; }
        }

        public static string ProcessNameOf(int pid)
        {
            if (pid <= 0) return "";
            try { using (var p = Process.GetProcessById(pid)) return p.ProcessName; }
            catch { return ""; }
        }

        /// <summary>"name (PID n)" of whoever listens on the port; "" when nobody does.</summary>
        public static string DescribeListener(int port)
        {
            int pid = ListenerPid(port);
            if (pid > 0)
            {
                string name = ProcessNameOf(pid);
                return (name.Length > 0 ? name : "?") + " (PID " + pid + ")";
            }
            return IsListening(port) ? "PID ?" : "";
        }

        /// <summary>
        /// The first port above `port` that nobody listens on, skipping `other` (a port just
        /// picked for something else); 0 when none is free in the next hundred.
        /// </summary>
        public static int PickFree(int port, int other)
        {
            for (int p = port + 1; p <= Math.Min(65535, port + 100); p++)
                if (p != other && !IsListening(p)) return p;
            return 0;
        }

        private static bool IsListening(int port)
        {
            try { return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port); }
            catch { return false; }
        }
    }
}
