using System;
using System.Collections.Generic;
using System.Management;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Метрики IPv4 сетевых карт: Windows ведёт трафик через карту с наименьшей суммой
    /// метрики интерфейса и метрики маршрута по умолчанию (MSFT_NetIPInterface, MSFT_NetRoute).
    /// </summary>
    public static class NicMetrics
    {
        public sealed class Current
        {
            /// <summary>The card has an IPv4 default route.</summary>
            public bool Has4;
            /// <summary>
            /// Starts at long.MaxValue so that the first route's total always replaces it in
            /// Math.Min.
            /// </summary>
            public long Total4 = long.MaxValue;
        }

        /// <summary>Keyed by card name (the interface alias).</summary>
        public static Dictionary<string, Current> Read()
        {
            var ifMetric = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in Query("SELECT InterfaceAlias, InterfaceMetric FROM MSFT_NetIPInterface WHERE AddressFamily = 2"))
                ifMetric[o["InterfaceAlias"] as string ?? ""] = Convert.ToInt64(o["InterfaceMetric"] ?? 0L);

            var result = new Dictionary<string, Current>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in Query("SELECT InterfaceAlias, RouteMetric FROM MSFT_NetRoute WHERE DestinationPrefix = '0.0.0.0/0'"))
            {
                string alias = o["InterfaceAlias"] as string ?? "";
                // A route whose alias has no interface metric adds 0. Route metric 0 plus
                // interface metric 25 gives 25.
                long total = Convert.ToInt64(o["RouteMetric"] ?? 0L) + (ifMetric.TryGetValue(alias, out var m) ? m : 0);
                if (!result.TryGetValue(alias, out var cur)) result[alias] = cur = new Current();
                cur.Has4 = true;
                // A card with several default routes keeps the smallest total: totals 281 and 25
                // keep 25.
                cur.Total4 = Math.Min(cur.Total4, total);
            }
            return result;
        }

        private static List<ManagementBaseObject> Query(string wql)
        {
            var list = new List<ManagementBaseObject>();
            using (var s = new ManagementObjectSearcher(@"\\.\root\StandardCimv2", wql))
            using (var r = s.Get())
                foreach (ManagementBaseObject o in r) list.Add(o);
            return list;
        }
    }
}
