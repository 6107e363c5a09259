using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class MihomoConfigBuilderTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ml-mcb-" + Guid.NewGuid().ToString("N"));

        public MihomoConfigBuilderTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        // The section of the config that starts at a top-level key, up to the next blank line.
        private static List<string> Section(string yaml, string key)
            => yaml.Replace("\r\n", "\n").Split('\n').SkipWhile(l => l != key).Skip(1).TakeWhile(l => l.Length > 0).ToList();

        [Fact]
        public void ConnectConfigRoutesRulesToTheirSlotsAndTheRestToTheAllTrafficSlot()
        {
            var a = new VpnSlot { Name = "A", Kind = VpnSlotKind.Vless, Value = "vless://u@a.example:443?security=tls" };
            var b = new VpnSlot { Name = "B", Kind = VpnSlotKind.Hysteria2, Value = "hysteria2://pw@b.example:443" };
            var all = new AppEntry { Name = "All", IsAllTraffic = true, RequiresVpn = true };
            var video = new AppEntry { Name = "Video", RequiresVpn = true,
                Programs = { new RuleProgram { Path = Path.Combine(_dir, "chrome.exe") } },
                Sites = { new RuleSite { Url = "https://www.youtube.com/feed",
                                         RuleItems = { "DOMAIN-SUFFIX,googlevideo.com", "IP-CIDR,142.250.0.0/15", "IP-CIDR,1.2.3/8", "bad" } } } };
            var bank = new AppEntry { Name = "Bank", CheckUrl = "https://status.bank.example",
                Programs = { new RuleProgram { Path = Path.Combine(_dir, "bank.exe") } },
                Sites = { new RuleSite { Url = "https://bank.example" } } };
            var cfg = new AppConfig { MihomoWorkDir = _dir, VpnSlots = { a, b }, Apps = { all, video, bank } };
            var proxies = new List<ParsedProxy> { ProxyParsers.Parse(a, 1), ProxyParsers.Parse(b, 2) };
            var assignment = new Dictionary<string, string> { [all.Id] = proxies[0].ProxyName, [video.Id] = proxies[1].ProxyName };

            // As the connect job does: rules only for the apps routed through a VPN, at their assigned slot.
            var rules = new List<RuleDef>();
            foreach (var app in cfg.Apps.Where(x => x.RequiresVpn))
                MihomoConfigBuilder.AddAppRules(rules, app, assignment[app.Id]);
            string yaml = MihomoConfigBuilder.Build(cfg, proxies, rules);

            var proxyLines = Section(yaml, "proxies:");
            Assert.Equal(proxies.SelectMany(p => p.ProxyYamlLines), proxyLines);
            Assert.Contains("  - name: \"vpn_A\"", proxyLines);
            Assert.Contains("  - name: \"vpn_B\"", proxyLines);
            Assert.DoesNotContain("proxy-providers:", yaml);

            var ruleLines = Section(yaml, "rules:");
            Assert.StartsWith("  - AND,((PROCESS-NAME,", ruleLines[0]);
            Assert.EndsWith("),(DOMAIN-SUFFIX,torvelio.dev)),DIRECT", ruleLines[0]);
            Assert.Equal(new List<string>
            {
                // The routed rule's sites, then the direct rule's sites, then programs, then the rest.
                "  - DOMAIN-SUFFIX,www.youtube.com,vpn_B",
                "  - DOMAIN-SUFFIX,googlevideo.com,vpn_B",
                "  - IP-CIDR,142.250.0.0/15,vpn_B,no-resolve",
                "  - DOMAIN-SUFFIX,bank.example,DIRECT",
                "  - PROCESS-NAME,chrome.exe,vpn_B",
                "  - DOMAIN-SUFFIX,status.bank.example,DIRECT",
                "  - PROCESS-NAME,bank.exe,DIRECT",
                "  - MATCH,vpn_A",
            }, ruleLines.Skip(1));
        }

        [Fact]
        public void TheArmedConfigRejectsBlockingAndKillSwitchRulesAndSendsTheRestDirect()
        {
            RuleProgram Exe(string name) => new RuleProgram { Path = Path.Combine(_dir, name) };
            var ads = new AppEntry { Name = "Ads", Block = true, AutoConnect = true, Sites = { new RuleSite { Url = "https://ads.example" } } };
            var paused = new AppEntry { Name = "Paused", Block = true, Programs = { Exe("paused.exe") } };
            var game = new AppEntry { Name = "Game", RequiresVpn = true, KillSwitch = true, Programs = { Exe("game.exe") } };
            var mail = new AppEntry { Name = "Mail", RequiresVpn = true, Sites = { new RuleSite { Url = "https://mail.example" } } };
            var cfg = new AppConfig { MihomoWorkDir = _dir, Apps = { new AppEntry { Name = "All", IsAllTraffic = true }, ads, paused, game, mail } };

            var ruleLines = Section(MihomoConfigBuilder.BuildArmed(cfg), "rules:");

            // A block rule switched off and a rule without a kill switch are not rejected; MATCH comes last.
            Assert.Equal(new List<string>
            {
                "  - DOMAIN-SUFFIX,ads.example,REJECT",
                "  - DOMAIN-SUFFIX,mail.example,DIRECT",
                "  - PROCESS-NAME,game.exe,REJECT",
                "  - MATCH,DIRECT",
            }, ruleLines.Skip(1));
        }
    }
}
