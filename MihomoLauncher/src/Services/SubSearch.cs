/*
 * Matches a search string against rule lines, both as plain text and by whether a rule would
 * actually cover the host or address typed. Parse turns the input into a SubQuery once: a wildcard
 * mask, a literal IP, a hostname, or plain text. Find and Matches then run each entry through
 * Split and TextMatch, and also through Catches when the query names a concrete host or IP. Find
 * counts the matches and keeps one sample, preferring the first rule that catches the query over
 * an entry that only matches as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using RouteExplainer = MihomoLauncher.Services.RouteExplainer;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Parse sets at most one of Mask, Ip or Host. Resolved starts empty, so a host query matches
    /// no CIDR rule until addresses are added to it.
    /// </summary>
    public sealed class SubQuery
    {
        public string Text = "";
        public Regex Mask;
        public string Host;
        public IPAddress Ip;
        public List<IPAddress> Resolved = new List<IPAddress>();
        public bool IsEmpty { get { return Text.Length == 0; } }
        /// <summary>
        /// A wildcard query only compares text. Only a concrete host or IP is tested against what
        /// the rule covers.
        /// </summary>
        public bool CanCatch { get { return Mask == null && (Host != null || Ip != null); } }
    }

    public sealed class SubHit
    {
        /// <summary>
        /// Catch is the first entry whose rule covers the query. CatchIp is the resolved address it
        /// matched through, and stays null for domain rules or a literal IP query.
        /// </summary>
        public int Count;
        public string Example;
        public string Catch;
        public IPAddress CatchIp;
    }

    public static class SubSearch
    {
        public static SubQuery Parse(string text)
        {
            var q = new SubQuery { Text = (text ?? "").Trim() };
            var s = q.Text;
            if (s.Length == 0) return q;
            if (s.IndexOf('*') >= 0 || s.IndexOf('?') >= 0)
            {
                // The mask is lowercased and anchored, with * as any run of characters and ? as
                // one character: "*.example.com" becomes ^.*\.example\.com$. The regex has no
                // IgnoreCase, so callers lowercase whatever they test.
                q.Mask = new Regex("^" + Regex.Escape(s.ToLowerInvariant()).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    RegexOptions.CultureInvariant);
                return q;
            }
            Uri uri;
            // A pasted URL is reduced to its host, while Text keeps the full input for substring
            // matching.
            if (s.Contains("://") && Uri.TryCreate(s, UriKind.Absolute, out uri)) s = uri.Host;
            IPAddress ip;
            // Brackets are stripped so that both "[::1]" and the bracketed IPv6 host that Uri
            // returns will parse.
            if (IPAddress.TryParse(s.Trim('[', ']'), out ip)) { q.Ip = ip; return q; }
            // Only dotted names (at least one dot, optional trailing dot) become a Host; a single
            // word stays text-only.
            if (Regex.IsMatch(s, @"^[\w\-]+(\.[\w\-]+)+\.?$"))
                q.Host = s.TrimEnd('.').ToLowerInvariant();
            return q;
        }

        public static SubHit Find(List<string> entries, SubQuery q)
        {
            var hit = new SubHit();
            if (entries == null || q.IsEmpty) return hit;
            foreach (var raw in entries)
            {
                string type, value;
                Split(raw, out type, out value);
                IPAddress via = null;
                // Rule coverage is tested first, so a catching entry counts even if its text does
                // not contain the query.
                bool catches = q.CanCatch && Catches(type, value, NoResolve(raw), q, out via);
                if (!catches && !TextMatch(raw, type, value, q)) continue;
                hit.Count++;
                // The first catching entry replaces any earlier text-only example.
                if (catches && hit.Catch == null)
                {
                    hit.Catch = raw;
                    hit.CatchIp = via;
                    hit.Example = raw;
                }
                if (hit.Example == null) hit.Example = raw;
            }
            return hit;
        }

        // Для счётчика примеров на плитках.
        public static bool Matches(string entry, SubQuery q)
        {
            if (q.IsEmpty) return true;
            string type, value;
            Split(entry, out type, out value);
            IPAddress via;
            // Text is tried first, and Catches runs only when that fails.
            return TextMatch(entry, type, value, q)
                || (q.CanCatch && Catches(type, value, NoResolve(entry), q, out via));
        }

        // "DOMAIN-SUFFIX,foo.com,proxy" -> ("DOMAIN-SUFFIX", "foo.com"); обычная строка -> (null, raw)
        private static void Split(string entry, out string type, out string value)
        {
            // With no recognized type, the whole trimmed line is the value. A leading comma (c ==
            // 0) also leaves the entry untyped.
            type = null; value = (entry ?? "").Trim();
            var c = value.IndexOf(',');
            if (c > 0)
            {
                var t = value.Substring(0, c).Trim();
                // The type must be an uppercase token of at least two characters, so
                // "domain,foo.com" stays untyped. Anything after the second comma, such as the
                // policy, is dropped.
                if (Regex.IsMatch(t, "^[A-Z][A-Z0-9\\-]+$")) { type = t; var rest = value.Substring(c + 1); var c2 = rest.IndexOf(','); value = (c2 >= 0 ? rest.Substring(0, c2) : rest).Trim(); }
            }
        }

        private static bool TextMatch(string entry, string type, string value, SubQuery q)
        {
            if (q.Mask != null)
            {
                var v = value.ToLowerInvariant();
                if (q.Mask.IsMatch(entry.ToLowerInvariant()) || q.Mask.IsMatch(v)) return true;
                // Маска по суффиксу: * / + / голый суффикс. *.example.com и x.example.com
                // содержат example.com, значит ловят скоуп суффикса целиком.
                bool suffix = type == "DOMAIN-SUFFIX" || (type == null && v.StartsWith("+."));
                // Stripping "+." or leading dots turns "+.example.com" and ".example.com" into
                // example.com. Testing the mask against "x.example.com" then lets "*.example.com"
                // hit a suffix rule.
                var bare = v.StartsWith("+.") ? v.Substring(2) : v.TrimStart('.');
                return suffix && (q.Mask.IsMatch("+." + bare) || q.Mask.IsMatch("x." + bare));
            }
            // Plain text is matched as a case-insensitive substring of the whole line, so it can
            // also match the policy column.
            return entry.IndexOf(q.Text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Покрывает ли правило хост из запроса. Mihomo-семантика.
        private static bool Catches(string type, string value, bool noResolve, SubQuery q, out IPAddress via)
        {
            via = null;
            // Types not listed here never catch, and neither do domain types when the query has no
            // Host.
            switch (type)
            {
                case "DOMAIN": return q.Host != null && q.Host == value.ToLowerInvariant();
                case "DOMAIN-SUFFIX": return q.Host != null && RouteExplainer.SuffixMatch(q.Host, value);
                case "DOMAIN-KEYWORD": return q.Host != null && q.Host.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                case "DOMAIN-WILDCARD": return q.Host != null && RouteExplainer.PatternMatch(value, q.Host);
                case "DOMAIN-REGEX":
                    // A pattern that fails to compile counts as no match.
                    try { return q.Host != null && Regex.IsMatch(q.Host, value, RegexOptions.IgnoreCase); }
                    catch { return false; }
                case "IP-CIDR": case "IP-CIDR6":
                    return CidrHit(value, noResolve, q, out via);
                case null:
                    // Голое правило без типа.
                    if (value.IndexOf('/') > 0 || IsIp(value)) return CidrHit(value, noResolve, q, out via);
                    return q.Host != null && RouteExplainer.PatternMatch(value, q.Host);
                default:
                    return false;
            }
        }

        private static bool CidrHit(string cidr, bool noResolve, SubQuery q, out IPAddress via)
        {
            via = null;
            // A literal IP query is tested directly, whatever no-resolve says.
            if (q.Ip != null) return RouteExplainer.CidrContains(cidr, q.Ip);
            // no-resolve: до резолва хоста совпадения нет.
            if (noResolve) return false;
            // The first resolved address inside the range is reported as via.
            foreach (var ip in q.Resolved)
                if (RouteExplainer.CidrContains(cidr, ip)) { via = ip; return true; }
            return false;
        }

        private static bool NoResolve(string entry)
        {
            // The flag is found anywhere in the line, case-insensitively.
            return (entry ?? "").IndexOf("no-resolve", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsIp(string s) { IPAddress ip; return IPAddress.TryParse(s, out ip); }
    }
}
