/*
 * Finds new locations for rule programs whose rooted exe path no longer exists and rewrites those
 * paths in the config. Missing yields such entries, skipping store apps and empty or relative
 * paths. For each one, FindMoved climbs from the old folder to the nearest existing ancestor,
 * Search looks under it for the same file name, and the match with the newest write time wins.
 * RepairAll returns a Fix for each rewrite and leaves paths with no match unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Программа перенесена или обновилась в новую папку версии (app-1.2 → app-1.3): ищем exe
    /// с тем же именем рядом со старым путём — в ближайшей уцелевшей папке-предке, не глубже
    /// трёх уровней — и берём самый свежий.
    /// </summary>
    public static class ProgramPathRepair
    {
        public sealed class Fix
        {
            public string Rule = "";
            public string OldPath = "";
            public string NewPath = "";
        }

        private const int UpLevels = 3;
        private const int DownLevels = 3;

        public static bool AnyMissing(AppConfig cfg) => Missing(cfg).Any();

        public static List<Fix> RepairAll(AppConfig cfg)
        {
            var fixes = new List<Fix>();
            // The pairs are collected before the loop, so no Path has been rewritten yet while
            // Missing is enumerated.
            foreach (var (entry, prog) in Missing(cfg).ToList())
            {
                string found = FindMoved(prog.Path.Trim());
                if (found == null) continue;
                fixes.Add(new Fix { Rule = entry.Name, OldPath = prog.Path, NewPath = found });
                prog.Path = found;
            }
            return fixes;
        }

        private static IEnumerable<(AppEntry, RuleProgram)> Missing(AppConfig cfg)
        {
            foreach (var a in cfg?.Apps ?? new List<AppEntry>())
                foreach (var p in a?.Programs ?? new List<RuleProgram>())
                    if (p != null && !p.IsStoreApp && !string.IsNullOrWhiteSpace(p.Path) && Path.IsPathRooted(p.Path.Trim()) && !File.Exists(p.Path.Trim()))
                        yield return (a, p);
        }

        private static string FindMoved(string oldPath)
        {
            try
            {
                string name = Path.GetFileName(oldPath);
                string dir = Path.GetDirectoryName(oldPath);
                // Example: for C:\Apps\Foo\app-1.2\foo.exe with app-1.2 gone, dir becomes
                // C:\Apps\Foo, and Search can find app-1.3\foo.exe below it. If no ancestor exists
                // within three steps, the check below returns null.
                for (int up = 0; up < UpLevels && !string.IsNullOrEmpty(dir) && !Directory.Exists(dir); up++)
                    dir = Path.GetDirectoryName(dir);
                // A drive root is too wide to search.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || Path.GetDirectoryName(dir) == null) return null;
                // FirstOrDefault gives null when Search yields nothing.
                return Search(dir, name, DownLevels)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        private static IEnumerable<string> Search(string dir, string name, int depth)
        {
            string here = Path.Combine(dir, name);
            if (File.Exists(here)) yield return here;
            // With depth 3, the file is checked in the start folder and in subfolders down to
            // three levels below it. A folder that can't be listed only ends that branch.
            if (depth == 0) yield break;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); } catch { yield break; }
            foreach (var s in subs)
                foreach (var f in Search(s, name, depth - 1)) yield return f;
        }
    }
}
