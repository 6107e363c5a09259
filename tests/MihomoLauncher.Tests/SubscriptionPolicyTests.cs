/*
 * Tests SubscriptionPolicy, which reads a cached Clash subscription, keeps its rules as one named
 * sub-rule block and its remote and inline lists as rule providers. It sorts each kept rule into a
 * VPN, direct or block action, shown as rows. AppendBlocks writes the rule-providers and sub-rules
 * sections. RuleListCompiler can split a downloaded classical list into domain, ipcidr and
 * classical files, which AppendBlocks then uses instead of the original list. ReadEntries and
 * SubSearch find which entry catches a host, address or text. A subscription without usable rules
 * gives no policy, and a foreign format makes PrepareAsync report an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class SubscriptionPolicyTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ml-sub-" + Guid.NewGuid().ToString("N"));
        private readonly AppConfig _cfg;

        public SubscriptionPolicyTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "providers", "rules"));
            _cfg = new AppConfig { MihomoWorkDir = _dir };
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Group chains decide actions: Proxy leads through Auto to the nodes, so it means VPN;
        /// Domestic lists DIRECT first, so it means direct; AdBlock holds only REJECT, so it means
        /// block. The http and inline lists are kept, while the file list with an absolute path is
        /// dropped. The rule after MATCH is never reached.
        /// </summary>
        private const string Body = @"proxies:
  - {name: n1, type: ss, server: 192.0.2.1, port: 8388, cipher: aes-128-gcm, password: p}
  - name: n2
    type: trojan
    server: 192.0.2.2
    port: 443
proxy-groups:
  - name: Proxy
    type: select
    proxies: [Auto, DIRECT]
  - name: Auto
    type: url-test
    proxies:
      - n1
      - n2
  - {name: Domestic, type: select, proxies: [DIRECT, Proxy]}
  - name: AdBlock
    type: select
    proxies: [REJECT]
rule-providers:
  ads:
    type: http
    behavior: classical
    format: text
    url: https://lists.example/rules/Ads_Domain.txt
    path: ./ruleset/ads.txt
    interval: 3600
  mine:
    type: file
    behavior: domain
    path: /home/someone/mine.yaml
  corp:
    type: inline
    behavior: domain
    payload:
      - '+.corp.example'
      - 'intranet.example'
rules:
  - RULE-SET,ads,AdBlock
  - RULE-SET,mine,DIRECT
  - RULE-SET,corp,Domestic
  - DOMAIN-SUFFIX,google.com,Proxy
  - DOMAIN-SUFFIX,example.cn,Domestic # local
  - IP-CIDR,10.0.0.0/8,DIRECT,no-resolve
  - AND,((RULE-SET,ads),(NETWORK,UDP)),REJECT
  - SUB-RULE,(NETWORK,TCP),inner
  - MATCH,Proxy
  - DOMAIN,never.example,DIRECT
";

        /// <summary>
        /// For reads the cache file, so the body has to be written to CachePath before the call.
        /// </summary>
        private SubPolicy Load(string name, string body)
        {
            File.WriteAllText(SubscriptionPolicy.CachePath(_cfg, name), body);
            return SubscriptionPolicy.For(_cfg, name);
        }

        /// <summary>
        /// Normalizes line endings so the comparison holds on every platform.
        /// </summary>
        private static List<string> Lines(StringBuilder sb) => sb.ToString().Replace("\r\n", "\n").Split('\n').ToList();

        [Fact]
        public void SubscriptionRulesBecomeSubRulesWithItsListsAsProviders()
        {
            var p = Load("sub", Body);

            Assert.Equal(2, p.NodeCount);
            // MATCH points at Proxy, which resolves to VPN, so the final target becomes the
            // subscription's own name.
            Assert.Equal("sub", p.Final);
            Assert.Equal(SubAction.Vpn, p.FinalAction);
            Assert.Equal(3, p.Dropped.Count);   // the file list, the rule naming it, the SUB-RULE
            var list = Assert.Single(p.Lists);
            // The list's own path is replaced by one under providers/rules whose file name carries
            // the subscription prefix "sub__".
            Assert.Equal(("ads", "https://lists.example/rules/Ads_Domain.txt", "./providers/rules/sub__ads.txt", "classical", "text", 3600),
                         (list.Key, list.Url, list.RelPath, list.Behavior, list.Format, list.IntervalSeconds));
            // The http list's title comes from its URL's file name, the inline list is titled by
            // its key, and plain rules have no title.
            Assert.Equal(new[] { "Ads", "corp", null, null, null },
                         p.Rows.Select(r => r.Title));
            // One row each for ads, corp, the first domain rule, the merged direct pair and the
            // AND rule; MATCH forms no row.
            Assert.Equal(new[] { SubAction.Block, SubAction.Direct, SubAction.Vpn, SubAction.Direct, SubAction.Block },
                         p.Rows.Select(r => r.Action));
            Assert.Equal(new[] { "+.corp.example", "intranet.example" }, p.Rows[1].Items);
            Assert.Equal(2, p.Rows[3].Items.Count);   // two direct rules in a row share one row

            var sb = new StringBuilder();
            // The null entry in the array is skipped.
            SubscriptionPolicy.AppendBlocks(sb, new[] { p, null });
            // Traced from Body: provider keys get the sub__ prefix, and the http provider's keys
            // come out in a fixed order. Group names resolve to REJECT or DIRECT, Proxy becomes
            // sub, and the inline "# local" comment is stripped. The RULE-SET inside AND is
            // renamed too. Rules after MATCH are cut off, and each section ends with a blank line.
            Assert.Equal(new List<string>
            {
                "rule-providers:",
                "  sub__ads:", "    type: http", "    behavior: classical", "    format: text",
                "    url: https://lists.example/rules/Ads_Domain.txt", "    interval: 3600", "    path: ./providers/rules/sub__ads.txt",
                "  sub__corp:", "    type: inline", "    behavior: domain", "    payload:",
                "      - '+.corp.example'", "      - 'intranet.example'",
                "",
                "sub-rules:",
                "  sub:",
                "    - RULE-SET,sub__ads,REJECT",
                "    - RULE-SET,sub__corp,DIRECT",
                "    - DOMAIN-SUFFIX,google.com,sub",
                "    - DOMAIN-SUFFIX,example.cn,DIRECT",
                "    - IP-CIDR,10.0.0.0/8,DIRECT,no-resolve",
                "    - AND,((RULE-SET,sub__ads),(NETWORK,UDP)),REJECT",
                "    - MATCH,sub",
                "", "",
            }, Lines(sb));
        }

        [Fact]
        public void ACompiledDownloadedListReplacesItsProviderAndExpandsItsRules()
        {
            var p = Load("sub", Body);
            // The downloaded list is placed where the provider's RelPath points.
            File.WriteAllLines(Path.Combine(_dir, "providers", "rules", "sub__ads.txt"), new[]
            {
                "# ads", "DOMAIN,ads.example", "DOMAIN-SUFFIX,.tracker.example", "IP-CIDR,203.0.113.0/24",
                "DOMAIN-KEYWORD,adserv", "IP-CIDR,198.51.100.0/24,no-resolve",
            });

            // Compile sorts the list into three files. The domain file gets plain DOMAIN entries
            // and DOMAIN-SUFFIX entries with a leading '.' turned into "+.". The ipcidr file gets
            // IP-CIDR entries without no-resolve. Everything else stays in the classical file.
            RuleListCompiler.Compile(_cfg, p.Lists[0].RelPath, p.Lists[0].Behavior, p.Lists[0].Format);
            var sb = new StringBuilder();
            // Passing the work directory lets AppendBlocks look up the compiled files; the first
            // test omits it and gets the plain provider.
            SubscriptionPolicy.AppendBlocks(sb, new[] { p }, _dir);

            string rules = Path.Combine(_dir, "providers", "rules");
            Assert.Equal(new[] { "ads.example", "+.tracker.example" }, File.ReadAllLines(Path.Combine(rules, "sub__ads.domain.txt")));
            Assert.Equal(new[] { "203.0.113.0/24" }, File.ReadAllLines(Path.Combine(rules, "sub__ads.ipcidr.txt")));
            Assert.Equal(new[] { "DOMAIN-KEYWORD,adserv", "IP-CIDR,198.51.100.0/24,no-resolve" },
                         File.ReadAllLines(Path.Combine(rules, "sub__ads.classical.txt")));
            var lines = Lines(sb);
            Assert.DoesNotContain("  sub__ads:", lines);
            Assert.Equal(new[] { "  sub__ads_domain:", "    type: file", "    behavior: domain", "    format: text",
                                 "    path: ./providers/rules/sub__ads.domain.txt" },
                         lines.SkipWhile(l => l != "  sub__ads_domain:").Take(5));
            Assert.Contains("    path: ./providers/rules/sub__ads.ipcidr.txt", lines);
            Assert.Contains("    path: ./providers/rules/sub__ads.classical.txt", lines);
            Assert.Contains("  sub__corp:", lines);
            // One RULE-SET is expanded into three in the order domain, ipcidr, classical, and
            // inside AND it becomes an OR of the three.
            Assert.Equal(new[]
            {
                "    - RULE-SET,sub__ads_domain,REJECT",
                "    - RULE-SET,sub__ads_ipcidr,REJECT",
                "    - RULE-SET,sub__ads_classical,REJECT",
                "    - RULE-SET,sub__corp,DIRECT",
                "    - DOMAIN-SUFFIX,google.com,sub",
                "    - DOMAIN-SUFFIX,example.cn,DIRECT",
                "    - IP-CIDR,10.0.0.0/8,DIRECT,no-resolve",
                "    - AND,((OR,((RULE-SET,sub__ads_domain),(RULE-SET,sub__ads_ipcidr),(RULE-SET,sub__ads_classical))),(NETWORK,UDP)),REJECT",
                "    - MATCH,sub",
            }, lines.SkipWhile(l => l != "  sub:").Skip(1).TakeWhile(l => l.Length > 0));

            // A list that is not classical has no compiled form: its provider is used as it is.
            RuleListCompiler.Compile(_cfg, p.Lists[0].RelPath, "domain", "text");
            // After this compile as a domain list, Lookup returns null, so AppendBlocks keeps the
            // provider as it is.
            Assert.Null(RuleListCompiler.Lookup(_dir, p.Lists[0].RelPath));
        }

        [Fact]
        public void FindLooksForAHostAnIpOrTextInTheSubscriptionsLists()
        {
            var p = Load("sub", Body);
            File.WriteAllLines(Path.Combine(_dir, "providers", "rules", "sub__ads.txt"), new[]
                { "# ads", "DOMAIN-SUFFIX,tracker.example", "IP-CIDR,203.0.113.0/24,no-resolve", "DOMAIN-KEYWORD,adserv" });
            // ReadEntries reads the downloaded file for the http row and the inline payload for
            // the corp row.
            var ads = SubscriptionPolicy.ReadEntries(_cfg, p.Rows[0]);
            var corp = SubscriptionPolicy.ReadEntries(_cfg, p.Rows[1]);

            var host = SubSearch.Find(ads, SubSearch.Parse("https://cdn.tracker.example/x.js"));
            // Only the URL's host is matched; the suffix rule catches its subdomain.
            Assert.Equal((1, "DOMAIN-SUFFIX,tracker.example"), (host.Count, host.Catch));
            Assert.Equal("IP-CIDR,203.0.113.0/24,no-resolve", SubSearch.Find(ads, SubSearch.Parse("203.0.113.9")).Catch);
            var text = SubSearch.Find(ads, SubSearch.Parse("adserv"));
            // Text that is neither a host nor an address catches nothing, and Example shows the
            // entry containing it.
            Assert.Equal((1, null, "DOMAIN-KEYWORD,adserv"), (text.Count, text.Catch, text.Example));
            Assert.Equal("+.corp.example", SubSearch.Find(corp, SubSearch.Parse("mail.corp.example")).Catch);
            // A "+." entry matches the domain and its subdomains, never a longer name that merely
            // starts with it.
            Assert.Equal(0, SubSearch.Find(corp, SubSearch.Parse("corp.example.org")).Count);
        }

        [Fact]
        public async Task ASubscriptionWithoutRulesOrInAForeignFormatGivesNoPolicy()
        {
            // Proxies without any rules section give no policy.
            Assert.Null(Load("plain", "proxies:\n  - {name: n1, type: ss, server: 192.0.2.1, port: 1}\n"));
            // A rules list holding only a comment and an empty string counts as empty.
            Assert.Null(Load("empty", "proxies: []\nrules:\n  # nothing yet\n  - ''\n"));
            Assert.Null(Load("flow", "rules: []\n"));
            var plain = new ParsedProxy { Ok = true, IsProvider = true, ProxyName = "plain", ProviderUrl = "http://127.0.0.1:9/sub" };
            // A null return here means there is no error to report for the rule-less "plain"
            // subscription.
            Assert.Null(await SubscriptionPolicy.PrepareAsync(_cfg, plain, CancellationToken.None));

            // A sectioned text format rather than YAML.
            string loon = "[General]\nskip-proxy = 192.168.0.0/16\n[Remote Rule]\nhttps://lists.example/ads.list, policy=REJECT\n";
            Assert.Null(Load("loon", loon));
            var proxy = new ParsedProxy { Ok = true, IsProvider = true, ProxyName = "loon", ProviderUrl = "http://127.0.0.1:9/sub" };
            string error = await SubscriptionPolicy.PrepareAsync(_cfg, proxy, CancellationToken.None);
            // The error has to name the format that was recognized.
            Assert.Contains("Loon", error);
            Assert.False(File.Exists(SubscriptionPolicy.CachePath(_cfg, "loon")));   // so the next start downloads it again
        }
    }
}
