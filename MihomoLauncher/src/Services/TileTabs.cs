/*
 * Keeps a config's tile tabs in a fixed shape and keeps its apps grouped by tab. Ensure guarantees
 * a non-null tab list with no null or id-less tabs and the main tab at index 0; most other methods
 * call it first and then rely on Tabs[0] being main. An app records its tab in TabId, where an
 * empty value means main, and IndexOf maps that to a tab position with 0 as the fallback.
 * Normalize stable-sorts Apps by that position so each tab's apps form one contiguous run, which
 * MoveTo and Delete depend on.
 */
namespace MihomoLauncher.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MihomoLauncher.Models;

    public static class TileTabs
    {
        /// <summary>
        /// Id of the main tab; apps on the main tab store an empty TabId rather than this value.
        /// </summary>
        public const string MainId = "main";

        public static void Ensure(AppConfig cfg)
        {
            if (cfg == null)
            {
                return;
            }

            if (cfg.Tabs == null)
            {
                cfg.Tabs = new List<TileTab>();
            }

            // Removing these first means the lookups below never dereference a null tab, and every
            // remaining tab has an id to match on.
            cfg.Tabs.RemoveAll(t => t == null || string.IsNullOrEmpty(t.Id));
            var main = cfg.Tabs.FirstOrDefault(t => t.Id == MainId);
            if (main == null)
            {
                // The main tab is created without a Name, so NameOf supplies its localized label.
                cfg.Tabs.Insert(0, new TileTab
                {
                    Id = MainId,
                });
            }
            else if (!ReferenceEquals(cfg.Tabs[0], main))
            {
                // The existing main object is moved to the front rather than recreated, so it
                // keeps its name and any other settings.
                cfg.Tabs.Remove(main);
                cfg.Tabs.Insert(0, main);
            }
        }

        public static string NameOf(TileTab t)
        {
            if (t == null)
            {
                return "";
            }
            if (string.IsNullOrWhiteSpace(t.Name))
            {
                // Unnamed tabs other than main are shown as a dash.
                return t.Id == MainId ? Loc.T("Main_TabMain") : "—";
            }
            return t.Name;
        }

        public static int IndexOf(AppConfig cfg, AppEntry a)
        {
            // All-traffic entries always count as tab 0, whatever their TabId.
            if (cfg == null || cfg.Tabs == null || a == null || a.IsAllTraffic)
            {
                return 0;
            }
            if (string.IsNullOrEmpty(a.TabId))
            {
                return 0;
            }
            int i = cfg.Tabs.FindIndex(t => t.Id == a.TabId);
            // A TabId that matches no tab also falls back to 0, so such an app is treated as being
            // on main.
            return i >= 0 ? i : 0;
        }

        public static TileTab Current(AppConfig cfg)
        {
            Ensure(cfg);
            // Falls back to main when CurrentTabId is empty or names a tab that no longer exists,
            // as after Delete clears it.
            return cfg.Tabs.FirstOrDefault(t => t.Id == cfg.CurrentTabId)
                   ?? cfg.Tabs[0];
        }

        public static string CurrentIdForNew(AppConfig cfg)
        {
            var t = Current(cfg);
            // Returns the empty string for main, the same convention MoveTo writes into TabId.
            return t.Id == MainId ? "" : t.Id;
        }

        public static bool OnTab(AppConfig cfg, AppEntry a, TileTab tab)
        {
            // Compares positions, so an app whose TabId matches no tab is on the main tab; a tab
            // not in the list (IndexOf -1) matches no app.
            return cfg.Tabs.IndexOf(tab) == IndexOf(cfg, a);
        }

        public static bool Normalize(AppConfig cfg)
        {
            if (cfg == null || cfg.Apps == null)
            {
                return false;
            }
            Ensure(cfg);
            // Sorts by tab position, then by original index, so order within a tab is kept: tabs
            // [2, main, 2] for apps A, B, C give B, A, C.
            var ordered = cfg.Apps
                .Select((a, i) => new { a, i, t = IndexOf(cfg, a) })
                .OrderBy(x => x.t)
                .ThenBy(x => x.i)
                .Select(x => x.a)
                .ToList();
            // The result tells whether Apps changed; when the order is already right the list is
            // left untouched.
            if (ordered.SequenceEqual(cfg.Apps))
            {
                return false;
            }
            cfg.Apps.Clear();
            cfg.Apps.AddRange(ordered);
            return true;
        }

        public static void MoveTo(AppConfig cfg, AppEntry a, TileTab tab)
        {
            Ensure(cfg);
            // A tab missing from the list gives -1, which is clamped to 0, the main position.
            int ti = Math.Max(0, cfg.Tabs.IndexOf(tab));
            a.TabId = tab.Id == MainId ? "" : tab.Id;
            cfg.Apps.Remove(a);
            // Finds the slot after the last app whose tab position is at or before the target, so
            // the app lands at the end of its tab's run: positions [0, 0, 1, 2] moving to tab 1
            // give to = 3.
            int to = 0;
            for (int i = 0; i < cfg.Apps.Count; i++)
            {
                if (IndexOf(cfg, cfg.Apps[i]) <= ti)
                {
                    to = i + 1;
                }
            }
            cfg.Apps.Insert(to, a);
            Normalize(cfg);
        }

        public static TileTab Add(AppConfig cfg)
        {
            Ensure(cfg);
            // Starts at count + 1 and counts up until no tab shows that name, e.g. three tabs try
            // "New 4" first.
            int n = cfg.Tabs.Count + 1;
            while (cfg.Tabs.Any(t => NameOf(t) == Loc.T("Main_TabNew", n)))
            {
                n++;
            }
            TileTab tab = new TileTab()
            {
                Name = Loc.T("Main_TabNew", n),
            };
            cfg.Tabs.Add(tab);
            return tab;
        }

        public static void Delete(AppConfig cfg, TileTab tab)
        {
            Ensure(cfg);
            if (tab == null || tab.Id == MainId)
            {
                return;
            }
            // Tabs[0] is main because Ensure ran above.
            var main = cfg.Tabs[0];
            // The list is copied first because MoveTo removes and reinserts entries in cfg.Apps.
            foreach (var a in cfg.Apps.Where(x => x != null && x.TabId == tab.Id).ToList())
            {
                MoveTo(cfg, a, main);
            }
            cfg.Tabs.Remove(tab);
            // Clearing the current id makes Current fall back to main.
            if (cfg.CurrentTabId == tab.Id)
            {
                cfg.CurrentTabId = "";
            }
            Normalize(cfg);
        }
    }
}
