using System.IO;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class LogMatchTests
    {
        [Fact]
        public void ARoutedLineFromTheLogStreamFindsTheRuleThatOwnsIt()
        {
            var cfg = new AppConfig();
            cfg.Apps.Add(new AppEntry { Name = "Video", RequiresVpn = true,
                Sites = { new RuleSite { Url = "https://www.youtube.com", RuleItems = { "DOMAIN-SUFFIX,googlevideo.com" } } } });
            var index = EngineLog.BuildOwnerIndex(cfg);

            var e = EngineLog.Parse("{\"type\":\"info\",\"payload\":\"[TCP] 192.168.1.10:50000(chrome.exe) --> rr1.googlevideo.com:443 match DomainSuffix(googlevideo.com) using vpn_home\"}");

            Assert.Equal(EngineLogKind.Allowed, e.Kind);
            Assert.Equal("rr1.googlevideo.com", e.Host);
            Assert.Equal("DomainSuffix", e.RuleType);
            Assert.Equal("googlevideo.com", e.RulePayload);
            Assert.Equal("vpn_home", e.Target);
            Assert.Equal("chrome.exe", e.Process);
            Assert.Equal("Video", EngineLog.FindOwner(index, e.RulePayload, e.Host).RuleName);
        }

        [Fact]
        public void RejectedFailedAndDnsLinesBecomeTheirOwnKinds()
        {
            var rej = EngineLog.Parse("[TCP] 192.168.1.10:50001(Mihomo Launcher.exe) --> ads.example.net:443 match ProcessName(game.exe) using REJECT");
            Assert.Equal(EngineLogKind.Blocked, rej.Kind);
            Assert.Equal("Mihomo Launcher.exe", rej.Process);
            Assert.Equal("game.exe", rej.RulePayload);
            Assert.Equal(EngineLogKind.Blocked, EngineLog.Parse("[UDP] 10.0.0.2:5000 --> 1.2.3.4:53 match Match using REJECT-DROP").Kind);

            var fail = EngineLog.Parse("{\"type\":\"warning\",\"payload\":\"[TCP] dial vpn_home (match DomainSuffix/example.com) 192.168.1.10:50002(chrome.exe) --> www.example.com:443 error: connect failed: i/o timeout\"}");
            Assert.Equal(EngineLogKind.Failed, fail.Kind);
            Assert.Equal(("DomainSuffix", "example.com", "vpn_home", "www.example.com", "chrome.exe"),
                (fail.RuleType, fail.RulePayload, fail.Target, fail.Host, fail.Process));
            Assert.Equal("connect failed: i/o timeout", fail.Detail);

            var dns = EngineLog.Parse("{\"type\":\"debug\",\"payload\":\"[DNS] blocked.example. --> [] A from udp://1.1.1.1:53\"}");
            Assert.Equal(EngineLogKind.Dns, dns.Kind);
            Assert.Equal("blocked.example", dns.Host);
            Assert.Equal("udp://1.1.1.1:53", dns.Detail);
            // An empty AAAA answer and an answer with addresses are no entries; the address line is a DNS answer.
            Assert.Null(EngineLog.Parse("[DNS] blocked.example. --> [] AAAA from udp://1.1.1.1:53"));
            var answer = "{\"type\":\"debug\",\"payload\":\"[DNS] cache hit WWW.Example.com. --> [2606:2800::1 93.184.216.34] A from udp://1.1.1.1:53\"}";
            Assert.Null(EngineLog.Parse(answer));
            Assert.Equal(new[] { "www.example.com", "93.184.216.34" }, EngineLog.ParseDnsAnswer(answer));
            Assert.Null(EngineLog.ParseDnsAnswer("[DNS] v6only.example. --> [2606:2800::1] A from udp://1.1.1.1:53"));
            Assert.Null(EngineLog.Parse("{\"type\":\"info\",\"payload\":\"Start initial configuration in progress\"}"));
        }

        [Fact]
        public void OwnersAreFoundByPayloadThenHostThenLongestSuffix()
        {
            var cfg = new AppConfig();
            cfg.Apps.Add(new AppEntry { Name = "Games", KillSwitch = true, Programs = { new RuleProgram { Path = Path.Combine("games", "game.exe") } } });
            cfg.Apps.Add(new AppEntry { Name = "News VPN", RequiresVpn = true, CheckUrl = "https://check.example.org",
                Sites = { new RuleSite { Url = "https://news.example.com" }, new RuleSite { Url = "https://example.com" } } });
            cfg.Apps.Add(new AppEntry { Name = "News plain", Sites = { new RuleSite { Url = "https://news.example.com" } } });
            cfg.Apps.Add(new AppEntry { Name = "Shop", Sites = { new RuleSite { Url = "https://b.example.com", RuleItems = { "DOMAIN-SUFFIX,+.shop.example", "nocomma" } } } });
            var index = EngineLog.BuildOwnerIndex(cfg);

            var prog = EngineLog.FindOwner(index, "GAME.EXE", "www.example.com");
            Assert.Equal(("Games", EngineLog.RuleItemKind.Program, true), (prog.RuleName, prog.Kind, prog.KillSwitch));
            Assert.Equal(EngineLog.RuleItemKind.CheckUrl, EngineLog.FindOwner(index, "", "check.example.org.").Kind);
            // A plain rule's site beats the same site listed in a VPN rule.
            Assert.Equal("News plain", EngineLog.FindOwner(index, null, "news.example.com").RuleName);
            Assert.Equal("Shop", EngineLog.FindOwner(index, "+.shop.example", null).RuleName);
            Assert.Equal("Shop", EngineLog.FindOwner(index, "", "x.a.b.example.com").RuleName);
            Assert.Equal("News VPN", EngineLog.FindOwner(index, "", "x.example.com").RuleName);
            Assert.Null(EngineLog.FindOwner(index, "", "badexample.com"));
            Assert.False(index.ContainsKey("nocomma"));
        }
    }
}
