using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Списки правил Clash для сайтов правила: скачать, разобрать в строки «ТИП,значение»,
    /// обновлять раз в неделю.
    /// </summary>
    public static class ClashRuleService
    {
        private static readonly TimeSpan RefreshEvery = TimeSpan.FromDays(7);

        /// <summary>
        /// The list's entries as "TYPE,value" lines: classical entries without their options
        /// (no-resolve and the like; a logical rule keeps its whole "((…),(…))"), domain-set
        /// entries ("+.x", ".x", "x") and bare networks turned into DOMAIN-SUFFIX, DOMAIN, IP-CIDR.
        /// </summary>
        public static async Task<List<string>> FetchRuleItemsAsync(string url)
        {
            string text = await TorvelioApi.GetStringAsync(url, 60, CancellationToken.None).ConfigureAwait(false);
            return ParseItems(text);
        }

        private static List<string> ParseItems(string text)
        {
            var items = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.EndsWith(":")) continue;
                if (line.StartsWith("-")) line = line.Substring(1).Trim();
                line = line.Trim('\'', '"');
                if (line.Length == 0) continue;
                string item;
                string[] f = line.Split(',');
                if (line.IndexOf(',') > 0) item = f[1].TrimStart().StartsWith("(") ? line : f[0].Trim() + "," + f[1].Trim();
                else if (line.StartsWith("+.") || line.StartsWith(".")) item = "DOMAIN-SUFFIX," + line.TrimStart('+').TrimStart('.');
                else if (line.IndexOf('/') > 0 && IPAddress.TryParse(line.Substring(0, line.IndexOf('/')), out var ip))
                    item = (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "IP-CIDR6," : "IP-CIDR,") + line;
                else item = "DOMAIN," + line;
                if (seen.Add(item)) items.Add(item);
            }
            return items;
        }

        /// <summary>Downloads the site's list again: RuleItems and RuleFetchedUtc change only on success.</summary>
        public static async Task RefreshAsync(RuleSite site)
        {
            site.RuleItems = await FetchRuleItemsAsync(site.ClashRuleUrl).ConfigureAwait(false);
            site.RuleFetchedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>A site with a list URL that was never fetched, or last fetched a week ago or more.</summary>
        public static bool ShouldRefresh(RuleSite site)
        {
            if (site == null || string.IsNullOrWhiteSpace(site.ClashRuleUrl)) return false;
            if (site.RuleItems == null || site.RuleItems.Count == 0) return true;
            return !DateTime.TryParse(site.RuleFetchedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                   || DateTime.UtcNow - at.ToUniversalTime() >= RefreshEvery;
        }
    }
}
