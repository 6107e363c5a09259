/*
 * Tests RuleConflicts.Find, which compares every pair of entries' sites, extra rule items and
 * programs. It groups the overlaps by a winner and a loser, where the winner is the entry whose
 * rule the engine meets first. Per the test's comment, VPN entries have their rules written first;
 * B, which has only a kill switch, is also expected to beat C, which comes earlier in the list.
 * The all-traffic entry takes part in no pair. Each group lists its items by kind, in a fixed
 * order.
 */
using System.Linq;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class RuleConflictsTests
    {
        [Fact]
        public void OverlappingSitesAndSharedProgramsAreReportedWinnerFirst()
        {
            // C comes first in the list, but rules of VPN entries are written first, so A and B win over it.
            var c = new AppEntry { Name = "C", Sites = { new RuleSite { Url = "https://YouTube.com" } } };
            var a = new AppEntry { Name = "A", RequiresVpn = true, Programs = { new RuleProgram { Path = "Chrome.exe" } },
                Sites = { new RuleSite { Url = "https://youtube.com", RuleItems = { "DOMAIN-KEYWORD,google", "IP-CIDR,10.1.0.0/16", "DOMAIN,cdn.example" } } } };
            var b = new AppEntry { Name = "B", KillSwitch = true, Programs = { new RuleProgram { Path = "chrome.exe" } },
                Sites = { new RuleSite { Url = "https://music.youtube.com",
                    RuleItems = { "DOMAIN,www.google.com", "IP-CIDR,10.1.2.0/24", "DOMAIN,CDN.example", "IP-CIDR6,2001:db8::/32" } } } };
            // Expected in no group although it requires a VPN.
            var all = new AppEntry { Name = "All", IsAllTraffic = true, RequiresVpn = true };
            var cfg = new AppConfig { Apps = { all, c, a, b } };

            var groups = RuleConflicts.Find(cfg);

            // A and B both rank ahead of C; between the two, A wins because it comes first in the
            // list.
            Assert.Equal(new[] { "A>B", "A>C", "B>C" }, groups.Select(g => g.Winner.Name + ">" + g.Loser.Name));
            // Matching ignores case ("Chrome.exe" against "chrome.exe", cdn.example against
            // CDN.example). A keyword catches any domain containing it, a /16 contains the /24
            // inside it, and items are reported in lower case. B's IPv6 range has no counterpart,
            // so it produces no item.
            Assert.Equal(new[]
            {
                (ConflictKind.Priority, "youtube.com", "music.youtube.com"),   // a broader suffix earlier takes the subdomain
                (ConflictKind.Keyword, "google", "www.google.com"),
                (ConflictKind.CidrContains, "10.1.0.0/16", "10.1.2.0/24"),
                (ConflictKind.Same, "cdn.example", "cdn.example"),
                (ConflictKind.Program, "chrome.exe", "chrome.exe"),
            }, groups[0].Items.Select(i => (i.Kind, i.WinnerItem, i.LoserItem)));
            // The two entries' site URLs differ only in case, so the conflict is reported as the
            // same suffix.
            Assert.Equal((ConflictKind.Same, "youtube.com"), (groups[1].Items.Single().Kind, groups[1].Items.Single().LoserItem));
            // B's narrower suffix comes before C's broader one: B keeps its subdomain, C the rest.
            Assert.Equal((ConflictKind.KeywordNested, "music.youtube.com", "youtube.com"),
                         (groups[2].Items.Single().Kind, groups[2].Items.Single().WinnerItem, groups[2].Items.Single().LoserItem));
        }
    }
}
