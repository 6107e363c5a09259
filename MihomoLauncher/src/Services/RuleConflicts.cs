/*
 * Finds rules from different app entries that shadow or duplicate each other. Find generates each
 * entry's rules with MihomoConfigBuilder.AddAppRules and keeps the site rules and the PROCESS-NAME
 * rules. It puts them in one global order, with entries needing the VPN or a kill switch first and
 * site rules before program rules. It then compares domain, keyword, CIDR and process-name rules
 * and records each conflicting pair once, with the earlier rule as winner. The results are grouped
 * by winner and loser entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    // 一条冲突：胜出方与被覆盖方各自的规则值
    public sealed class RuleConflict
    {
        public ConflictKind Kind;
        public string WinnerItem = "";
        public string LoserItem = "";
    }

    // 同一对条目之间的所有冲突
    public sealed class ConflictGroup
    {
        public AppEntry Winner;       // 规则先生效的条目
        public AppEntry Loser;        // 被覆盖的条目
        /// <summary>
        /// Holds one RuleConflict for each conflicting rule pair between these two entries.
        /// </summary>
        public List<RuleConflict> Items = new List<RuleConflict>();
    }

    public static class RuleConflicts
    {
        // 按生成的规则顺序找出不同条目之间互相覆盖或重叠的规则，按条目对分组返回。
        public static List<ConflictGroup> Find(AppConfig cfg)
        {
            var groups = new List<ConflictGroup>();
            try
            {
                // Null and all-traffic entries are left out, so they never appear in a group; a
                // null cfg gives an empty result.
                var apps = (cfg?.Apps ?? new List<AppEntry>()).Where(a => a != null && !a.IsAllTraffic).ToList();
                // This is a stable split: entries for which Writes is true come first, and each
                // half keeps its configured order, so their rules get lower Order values and win.
                var writers = apps.Where(Writes).Concat(apps.Where(a => !Writes(a))).ToList(); // 决策者先
                var items = new List<Item>();
                int order = 0;
                foreach (var a in writers)
                {
                    var rules = new List<RuleDef>();
                    // Generates this entry's rules through the same builder method that writes the
                    // config.
                    MihomoConfigBuilder.AddAppRules(rules, a, "?");
                    foreach (var r in rules)
                    {
                        if (r == null || string.IsNullOrEmpty(r.Value)) continue;
                        // The type is upper-cased and the value trimmed and lower-cased, so the
                        // ordinal comparisons below ignore case.
                        var t = (r.Type ?? "").Trim().ToUpperInvariant();
                        // 站点规则全部收下；程序规则只看 PROCESS-NAME
                        if (r.Site || t == "PROCESS-NAME")
                            items.Add(new Item { Order = order++, Tile = a, Type = t, Value = r.Value.Trim().ToLowerInvariant(), Site = r.Site });
                    }
                }
                // 站点规则排在程序规则前面，各自保持原顺序
                items = items.OrderBy(i => i.Site ? 0 : 1).ThenBy(i => i.Order).ToList();
                // Order is rewritten to the position after resorting, and every winner choice
                // below compares this value.
                for (int i = 0; i < items.Count; i++) items[i].Order = i;
                var found = new List<Tuple<Item, Item, ConflictKind>>();
                var seenPairs = new HashSet<long>();

                // 记录一对冲突：顺序靠前的为胜出方，同一对只记一次
                void Add(Item a, Item b, ConflictKind kind)
                {
                    if (ReferenceEquals(a.Tile, b.Tile)) return;
                    var first = a.Order < b.Order ? a : b;
                    var second = a.Order < b.Order ? b : a;
                    // Packs both positions into one key; for example, orders 3 and 7 give (3 <<
                    // 32) | 7. Because first always has the lower order, a pair found from either
                    // side gets the same key, and only the first kind recorded for it is kept.
                    long key = (long)first.Order << 32 | (uint)second.Order;
                    if (!seenPairs.Add(key)) return;
                    found.Add(Tuple.Create(first, second, kind));
                }

                // 按值分桶，避免两两比较
                var suffixBuckets = new Dictionary<string, List<Item>>(StringComparer.Ordinal); // DOMAIN-SUFFIX
                var domainBuckets = new Dictionary<string, List<Item>>(StringComparer.Ordinal); // DOMAIN
                foreach (var it in items.Where(i => i.Site))
                {
                    if (it.Type == "DOMAIN-SUFFIX") Bucket(suffixBuckets, it.Value).Add(it);
                    else if (it.Type == "DOMAIN") Bucket(domainBuckets, it.Value).Add(it);
                }
                // Walks each domain rule and its parent domains, so "a.b.com" checks "a.b.com",
                // "b.com" and "com" against suffix rules from other entries.
                foreach (var it in items.Where(i => i.Site && (i.Type == "DOMAIN-SUFFIX" || i.Type == "DOMAIN")))
                {
                    foreach (var node in SelfAndParents(it.Value))
                    {
                        List<Item> hits;
                        if (suffixBuckets.TryGetValue(node, out hits))
                            foreach (var o in hits)
                                if (!ReferenceEquals(o, it) && !ReferenceEquals(o.Tile, it.Tile))
                                {
                                    // Same is used only for two suffix rules with an identical
                                    // value. An earlier suffix covering this domain is Priority
                                    // and a later one is KeywordNested; either way Add records the
                                    // earlier rule as winner.
                                    bool same = node == it.Value && it.Type == o.Type;
                                    Add(it, o, same ? ConflictKind.Same : o.Order < it.Order ? ConflictKind.Priority : ConflictKind.KeywordNested);
                                }
                    }
                    // 完全相同的 DOMAIN
                    List<Item> domHits;
                    // DOMAIN rules only match each other on the whole string; their parent domains
                    // were already checked against suffix rules above.
                    if (it.Type == "DOMAIN" && domainBuckets.TryGetValue(it.Value, out domHits))
                        foreach (var o in domHits)
                            if (!ReferenceEquals(o, it) && !ReferenceEquals(o.Tile, it.Tile))
                                Add(it, o, ConflictKind.Same);
                }

                // DOMAIN-KEYWORD：数量少，直接逐条比较
                var domainItems = items.Where(i => i.Site && (i.Type == "DOMAIN-SUFFIX" || i.Type == "DOMAIN")).ToList();
                // A keyword is reported only against domain or suffix rules ordered after it whose
                // value contains it, for example keyword "goo" before suffix "google.com".
                foreach (var k in items.Where(i => i.Site && i.Type == "DOMAIN-KEYWORD" && i.Value.Length > 0))
                {
                    foreach (var s in domainItems)
                        if (!ReferenceEquals(s.Tile, k.Tile) && k.Order < s.Order && s.Value.Contains(k.Value))
                            Add(k, s, ConflictKind.Keyword);   // 靠前的关键字吃掉包含它的域名规则
                    foreach (var o in items.Where(i => i.Site && i.Type == "DOMAIN-KEYWORD" && !ReferenceEquals(i.Tile, k.Tile) && i.Value == k.Value))
                        Add(k, o, ConflictKind.Same);   // 相同的关键字
                }

                // IP-CIDR：两两比较是 O(n²)，限制数量
                var cidrs = items.Where(i => i.Site && (i.Type == "IP-CIDR" || i.Type == "IP-CIDR6")).Select(i => new { It = i, Net = Cidr.Parse(i.Value) }).Where(n => n.Net != null).Take(4000).ToList();
                for (int i = 0; i < cidrs.Count; i++)
                    for (int j = i + 1; j < cidrs.Count; j++)
                    {
                        if (ReferenceEquals(cidrs[i].It.Tile, cidrs[j].It.Tile)) continue;
                        var ci = cidrs[i].Net; var cj = cidrs[j].Net;
                        if (!ci.Overlaps(cj)) continue;
                        var win = cidrs[i].It.Order < cidrs[j].It.Order ? cidrs[i] : cidrs[j];
                        var lose = ReferenceEquals(win, cidrs[i]) ? cidrs[j] : cidrs[i];
                        Add(win.It, lose.It, win.Net.Contains(lose.Net) ? ConflictKind.CidrContains : ConflictKind.KeywordNested);
                    }

                // 同一进程名出现在多个条目里：第一个胜出
                foreach (var g in items.Where(i => !i.Site && i.Type == "PROCESS-NAME").GroupBy(i => i.Value))
                {
                    var ord = g.OrderBy(i => i.Order).ToList();
                    // Each later occurrence of a process name is paired with the earliest one
                    // only, not with the other occurrences.
                    for (int i = 1; i < ord.Count; i++) Add(ord[0], ord[i], ConflictKind.Program);
                }

                // Pairs are taken in winner-then-loser order, so groups and their items come out
                // in rule order. Each pair of entries gets one group, found by linear search.
                foreach (var f in found.OrderBy(f => f.Item1.Order).ThenBy(f => f.Item2.Order))
                {
                    var g = groups.FirstOrDefault(x => ReferenceEquals(x.Winner, f.Item1.Tile) && ReferenceEquals(x.Loser, f.Item2.Tile));
                    if (g == null) { g = new ConflictGroup { Winner = f.Item1.Tile, Loser = f.Item2.Tile }; groups.Add(g); }
                    g.Items.Add(new RuleConflict { Kind = f.Item3, WinnerItem = f.Item1.Value, LoserItem = f.Item2.Value });
                }
            }
            catch (Exception ex) { Log.Error("rule-conflicts", ex); }
            // After a failure the groups built so far are returned; the list is empty unless the
            // failure came during grouping.
            return groups;
        }

        // 需要走代理或带断网保护的条目，其规则先写
        public static bool Writes(AppEntry a)
        {
            // Find uses this to place these entries' rules ahead of all others.
            return a != null && (a.RequiresVpn || a.KillSwitch);
        }

        /// <summary>
        /// Returns the list for key, creating and storing an empty one on first use.
        /// </summary>
        private static List<Item> Bucket(Dictionary<string, List<Item>> d, string key)
        {
            List<Item> list;
            if (!d.TryGetValue(key, out list))
            {
                list = new List<Item>();
                d[key] = list;
            }
            return list;
        }

        // 依次返回域名本身和各级父域名
        private static IEnumerable<string> SelfAndParents(string host)
        {
            // A null or empty host yields nothing, and a host without a dot yields only itself.
            string h = host;
            while (!string.IsNullOrEmpty(h))
            {
                yield return h;
                int dot = h.IndexOf('.');
                if (dot < 0) yield break;
                h = h.Substring(dot + 1);
            }
        }

        // 一条规则及其来源条目
        private sealed class Item
        {
            /// <summary>
            /// This is the position in the resorted rule list; a lower value means the rule is
            /// matched earlier and wins.
            /// </summary>
            public int Order;
            /// <summary>
            /// Rules with the same Tile are never reported against each other.
            /// </summary>
            public AppEntry Tile;
            public string Type, Value;
            public bool Site;
        }

        // CIDR 的解析与比较
        private sealed class Cidr
        {
            /// <summary>
            /// Holds 4 bytes for IPv4 or 16 for IPv6. Host bits after the prefix are kept, but the
            /// comparisons ignore them.
            /// </summary>
            private byte[] _addr;
            private int _bits;

            public static Cidr Parse(string s)
            {
                try
                {
                    var a = (s ?? "").Split('/');
                    IPAddress ip;
                    if (!IPAddress.TryParse(a[0], out ip)) return null;
                    var bytes = ip.GetAddressBytes();
                    int bits = a.Length > 1 ? int.Parse(a[1]) : bytes.Length * 8;
                    if (bits < 0 || bits > bytes.Length * 8) return null;
                    return new Cidr { _addr = bytes, _bits = bits };
                }
                catch { return null; }
            }

            public bool Overlaps(Cidr o)
            {
                if (o == null || _addr.Length != o._addr.Length) return false; // IPv4 与 IPv6 不比较
                return PrefixEqual(_addr, o._addr, Math.Min(_bits, o._bits));
            }

            public bool Contains(Cidr o)
            {
                if (o == null || _addr.Length != o._addr.Length) return false;
                // This range contains the other only if its prefix is no longer and the first
                // _bits bits agree.
                return _bits <= o._bits && PrefixEqual(_addr, o._addr, _bits);
            }

            private static bool PrefixEqual(byte[] a, byte[] b, int bits)
            {
                // For example, bits 20 gives full 2 and rem 4: two whole bytes are compared, then
                // the top four bits of the third byte through mask 0xF0. When rem is 0 the method
                // returns before indexing past the prefix.
                int full = bits / 8, rem = bits % 8;
                for (int i = 0; i < full; i++) if (a[i] != b[i]) return false;
                if (rem == 0) return true;
                int mask = (0xFF << (8 - rem)) & 0xFF;
                return (a[full] & mask) == (b[full] & mask);
            }
        }
    }
}
