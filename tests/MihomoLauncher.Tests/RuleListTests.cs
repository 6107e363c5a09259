/*
 * Tests a site's external rule list end to end. A local HTTP server serves the list, and
 * ClashRuleService.RefreshAsync downloads it, after which ShouldRefresh reports false. AddAppRules
 * then makes rule definitions for the entry from its site and the downloaded entries, and
 * MihomoConfigBuilder.Build writes the engine config. The rules section is cut out of that config
 * and compared line by line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class RuleListTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ml-list-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A local server that answers each request with the status and body chosen by its Reply
        /// delegate; it is disposed before the directory is deleted.
        /// </summary>
        private readonly LocalHttp _http = new LocalHttp();

        public RuleListTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            _http.Dispose();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task ASitesRuleListIsFetchedAndEachEntryRoutedWithTheRule()
        {
            // The payload mixes a bare domain, a '+.' wildcard, a bare CIDR and classical lines
            // with no-resolve; any other path gets a 404.
            _http.Reply = request => request.RawUrl == "/video.yaml"
                ? (200, "payload:\n  - 'cdn.example.net'\n  - '+.example-cdn.org'\n  - '198.51.100.0/24'\n" +
                        "  - IP-CIDR,203.0.113.0/24,no-resolve\n  - IP-CIDR6,2001:db8::/32,no-resolve\n")
                : (404, "");
            var site = new RuleSite { Url = "https://example.org", ClashRuleUrl = _http.Url + "video.yaml" };
            var slot = new VpnSlot { Name = "A", Kind = VpnSlotKind.Vless, Value = "vless://u@a.example:443?security=tls" };
            var video = new AppEntry { Name = "Video", RequiresVpn = true, AutoConnect = true, Sites = { site } };
            var cfg = new AppConfig { MihomoWorkDir = _dir, VpnSlots = { slot }, Apps = { new AppEntry { Name = "All", IsAllTraffic = true }, video } };

            Assert.True(ClashRuleService.ShouldRefresh(site));
            await ClashRuleService.RefreshAsync(site);
            Assert.False(ClashRuleService.ShouldRefresh(site));

            var proxy = ProxyParsers.Parse(slot, 1);
            var rules = new List<RuleDef>();
            MihomoConfigBuilder.AddAppRules(rules, video, proxy.ProxyName);
            // Skip(2) drops the "rules:" header and the line that follows it; TakeWhile stops at
            // the first blank line after the section.
            var ruleLines = MihomoConfigBuilder.Build(cfg, new List<ParsedProxy> { proxy }, rules)
                .Replace("\r\n", "\n").Split('\n').SkipWhile(l => l != "rules:").Skip(2).TakeWhile(l => l.Length > 0);

            // Traced per entry: the site URL gives DOMAIN-SUFFIX, a bare domain gives DOMAIN, and
            // '+.' becomes DOMAIN-SUFFIX without the prefix. A bare CIDR gets IP-CIDR and
            // no-resolve, and classical lines get the proxy inserted before no-resolve. The final
            // line is MATCH,DIRECT, which the all-traffic entry gives because it does not require
            // a VPN.
            Assert.Equal(new[]
            {
                "  - DOMAIN-SUFFIX,example.org,vpn_A",
                "  - DOMAIN,cdn.example.net,vpn_A",
                "  - DOMAIN-SUFFIX,example-cdn.org,vpn_A",
                "  - IP-CIDR,198.51.100.0/24,vpn_A,no-resolve",
                "  - IP-CIDR,203.0.113.0/24,vpn_A,no-resolve",
                "  - IP-CIDR6,2001:db8::/32,vpn_A,no-resolve",
                "  - MATCH,DIRECT",
            }, ruleLines);
        }
    }
}
