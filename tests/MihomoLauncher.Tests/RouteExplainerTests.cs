/*
 * Tests RouteExplainer.Explain, which reads config.yaml from the work directory and traces a query
 * through its rules in order. A query can be a URL, an address or a program name. Explain returns
 * readable text built from Loc strings. When a host falls through to the direct catch-all, the
 * result also carries the host and the direct nameservers. The constructor sets up one VPN entry
 * holding a program and another holding a site, so the text can name the entry behind each rule.
 * Expected strings go through Loc.T, so they follow the current language.
 */
using System;
using System.IO;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class RouteExplainerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ml-route-" + Guid.NewGuid().ToString("N"));
        private readonly AppConfig _cfg;

        public RouteExplainerTests()
        {
            Directory.CreateDirectory(_dir);
            _cfg = new AppConfig { MihomoWorkDir = _dir };
            // A relative path: only its file name, app.exe, is compared with PROCESS-NAME rules.
            _cfg.Apps.Add(new AppEntry { Name = "Games", RequiresVpn = true, Programs = { new RuleProgram { Path = Path.Combine("games", "app.exe") } } });
            _cfg.Apps.Add(new AppEntry { Name = "Video", RequiresVpn = true, Sites = { new RuleSite { Url = "https://example.com" } } });
        }

        public void Dispose() => Directory.Delete(_dir, true);

        private void WriteYaml(string text) => File.WriteAllText(Path.Combine(_dir, "config.yaml"), text);

        [Fact]
        public void AHostAnAddressAndAProgramAreTracedThroughTheRules()
        {
            // The rule order matters: the PROCESS-NAME rule comes first, so app.exe reaches
            // vpn_work even for hosts that the DOMAIN-SUFFIX rule would send to vpn_home.
            WriteYaml(@"mixed-port: 7890
dns:
  enable: true
  enhanced-mode: fake-ip
  nameserver:
    - 192.168.1.1
  direct-nameserver:
    - 'tls://1.1.1.1'
proxies:
  - name: vpn_home
    type: vless
  - name: vpn_work
    type: vless
rules:
  - PROCESS-NAME,app.exe,vpn_work
  - DOMAIN-SUFFIX,example.com,vpn_home
  - IP-CIDR,10.0.0.0/8,DIRECT,no-resolve
  - IP-CIDR,203.0.113.0/24,REJECT
  - MATCH,DIRECT
");
            // A host: app.exe has its own branch, every other program takes the site rule.
            var host = RouteExplainer.Explain(_cfg, "https://www.example.com/watch");
            // A URL without an explicit port is shown with the scheme's default port, here 443.
            Assert.Contains("www.example.com:443", host.Text);
            Assert.Contains("app.exe («Games»)", host.Text);
            // Ex_TVpn receives the proxy name without its vpn_ prefix.
            Assert.Contains(Loc.T("Ex_TVpn", "work"), host.Text);
            Assert.Contains(Loc.T("Ex_HowRule", "Video", "DOMAIN-SUFFIX,example.com"), host.Text);
            // Host stays null whenever a rule matches before the catch-all; it is filled only for
            // the fall-through case below.
            Assert.Null(host.Host);

            var ip = RouteExplainer.Explain(_cfg, "203.0.113.5");
            Assert.Contains(Loc.T("Ex_TBlock"), ip.Text);
            Assert.Contains("IP-CIDR,203.0.113.0/24", ip.Text);

            var app = RouteExplainer.Explain(_cfg, "app.exe");
            Assert.Contains(Loc.T("Ex_TVpn", "work"), app.Text);
            // A program name is traced only through rules that can apply to it, so the site's
            // vpn_home branch must not appear.
            Assert.DoesNotContain(Loc.T("Ex_TVpn", "home"), app.Text);

            // A host no rule names: the address rule without no-resolve needs a pre-resolve, the rest goes
            // direct and is handed to the direct-nameserver.
            var other = RouteExplainer.Explain(_cfg, "unknown.org");
            Assert.Contains("IP-CIDR,203.0.113.0/24,REJECT", other.Text);
            Assert.DoesNotContain("10.0.0.0/8", other.Text);
            Assert.Contains(Loc.T("Ex_HowMatchDirect"), other.Text);
            Assert.Equal("unknown.org", other.Host);
            Assert.True(other.DirectIsOwn);
            Assert.Equal(new[] { "tls://1.1.1.1" }, other.DirectServers);
        }

        [Fact]
        public void AMissingOrEmptyConfigAndABadQueryAreSaidSo()
        {
            // Before WriteYaml is called there is no config.yaml at all; an empty file afterwards
            // gives the no-rule answer instead.
            Assert.Equal(Loc.T("Ex_NoConfig"), RouteExplainer.Explain(_cfg, "example.com").Text);
            WriteYaml("");
            Assert.Contains(Loc.T("Ex_HowNoRule"), RouteExplainer.Explain(_cfg, "example.com").Text);
            Assert.Equal(Loc.T("Ex_BadQuery"), RouteExplainer.Explain(_cfg, "  ").Text);
            // localhost is refused just like a blank query.
            Assert.Equal(Loc.T("Ex_BadQuery"), RouteExplainer.Explain(_cfg, "localhost").Text);
        }
    }
}
