using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Сжимает classical-список подписки: домены и подсети уходят в списки behavior domain и
    /// ipcidr (движок ищет по ним деревом, а не перебором), остальное остаётся classical.
    /// Части лежат рядом со списком (имя.domain.txt, имя.ipcidr.txt, имя.classical.txt) и
    /// подставляются в конфиг вместо самого списка; имя.parts перечисляет их.
    /// </summary>
    public static class RuleListCompiler
    {
        /// <summary>A compiled list: the behaviours that have a file, in rule order.</summary>
        public sealed class Parts
        {
            public string RelPath = "";
            public List<string> Behaviors = new List<string>();
        }

        private static readonly string[] Order = { "domain", "ipcidr", "classical" };

        /// <summary>
        /// Compiles the downloaded list at relPath ("./providers/rules/…") under the work dir.
        /// Only classical lists in yaml or text gain anything; for the others any old compiled
        /// form is removed, so the list is used as it is.
        /// </summary>
        public static void Compile(AppConfig cfg, string relPath, string behavior, string format, CancellationToken ct = default)
        {
            string workDir = AppConfigStore.ResolveMihomoWorkDir(cfg);
            string full = FullPath(workDir, relPath);
            string index = Stem(full) + ".parts";
            if (behavior != "classical" || (format != "yaml" && format != "text"))
            {
                if (File.Exists(index)) File.Delete(index);
                return;
            }

            var parts = Order.ToDictionary(b => b, b => new List<string>());
            foreach (var entry in Entries(File.ReadAllLines(full), format))
            {
                ct.ThrowIfCancellationRequested();
                var f = entry.Split(',').Select(x => x.Trim()).ToArray();
                string type = f[0].ToUpperInvariant();
                // Options such as no-resolve change the matching, so those rules stay classical.
                if (f.Length == 2 && type == "DOMAIN") parts["domain"].Add(f[1]);
                else if (f.Length == 2 && type == "DOMAIN-SUFFIX") parts["domain"].Add("+." + f[1].TrimStart('.'));
                else if (f.Length == 2 && (type == "IP-CIDR" || type == "IP-CIDR6")) parts["ipcidr"].Add(f[1]);
                else parts["classical"].Add(entry);
            }

            var made = new List<string>();
            foreach (var b in Order)
            {
                string file = Stem(full) + "." + b + ".txt";
                if (parts[b].Count == 0) { if (File.Exists(file)) File.Delete(file); continue; }
                File.WriteAllLines(file, parts[b], new UTF8Encoding(false));
                made.Add(b);
            }
            // The index is written last: a list counts as compiled only once all its parts exist.
            File.WriteAllLines(index, made);
        }

        /// <summary>The compiled form of the list at relPath; null when it has none.</summary>
        public static Parts Lookup(string workDir, string relPath)
        {
            try
            {
                string index = Stem(FullPath(workDir, relPath)) + ".parts";
                if (!File.Exists(index)) return null;
                var made = File.ReadAllLines(index).Where(b => Order.Contains(b)).ToList();
                return made.Count == 0 ? null : new Parts { RelPath = relPath, Behaviors = made };
            }
            catch { return null; }
        }

        /// <summary>rule-providers entries of the compiled parts, named key_domain, key_ipcidr, key_classical.</summary>
        public static IEnumerable<string> ProviderLines(string key, Parts parts)
        {
            string stem = StemRel(parts.RelPath);
            foreach (var b in parts.Behaviors)
            {
                yield return "  " + key + "_" + b + ":";
                yield return "    type: file";
                yield return "    behavior: " + b;
                yield return "    format: text";
                yield return "    path: " + stem + "." + b + ".txt";
            }
        }

        /// <summary>
        /// A rule that names a compiled list becomes one rule per part (RULE-SET,key,…), or, inside
        /// a logical rule, an OR of the parts. Other rules come back unchanged.
        /// </summary>
        public static IEnumerable<string> ExpandRule(string rule, Dictionary<string, Parts> compiled)
        {
            var f = rule.Split(',');
            if (f.Length >= 3 && f[0].Trim().Equals("RULE-SET", StringComparison.OrdinalIgnoreCase)
                && compiled.TryGetValue(f[1].Trim(), out var own))
            {
                string tail = string.Join(",", f.Skip(2));
                foreach (var b in own.Behaviors)
                    yield return "RULE-SET," + f[1].Trim() + "_" + b + "," + tail;
                yield break;
            }
            yield return Regex.Replace(rule, @"\(\s*RULE-SET\s*,\s*([^,)]+)\s*\)", m =>
            {
                string key = m.Groups[1].Value.Trim();
                if (!compiled.TryGetValue(key, out var p)) return m.Value;
                var sets = p.Behaviors.Select(b => "(RULE-SET," + key + "_" + b + ")").ToList();
                return sets.Count == 1 ? sets[0] : "(OR,(" + string.Join(",", sets) + "))";
            });
        }

        // Payload entries: "payload:" items of a yaml list, or the lines of a text list.
        private static IEnumerable<string> Entries(string[] lines, string format)
        {
            bool inPayload = format == "text";
            foreach (var raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (format == "yaml")
                {
                    if (!raw.StartsWith(" ") && !raw.StartsWith("-")) { inPayload = line.StartsWith("payload:"); continue; }
                    if (!inPayload || !line.StartsWith("-")) continue;
                    line = line.Substring(1).Trim();
                    if (line.Length >= 2 && (line[0] == '\'' || line[0] == '"') && line[line.Length - 1] == line[0])
                        line = line.Substring(1, line.Length - 2);
                }
                if (line.Length > 0) yield return line;
            }
        }

        private static string FullPath(string workDir, string relPath) =>
            Path.Combine(workDir, relPath.Substring(2).Replace('/', Path.DirectorySeparatorChar));

        private static string Stem(string path) =>
            Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path));

        private static string StemRel(string relPath)
        {
            int dot = relPath.LastIndexOf('.');
            return dot > relPath.LastIndexOf('/') ? relPath.Substring(0, dot) : relPath;
        }
    }
}
