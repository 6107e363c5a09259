using System.Linq;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class TileTabsTests
    {
        private static AppEntry Rule(string name, string tabId = "")
            => new AppEntry { Name = name, TabId = tabId, Sites = { new RuleSite { Url = "https://" + name + ".example" } } };

        [Fact]
        public void TilesAreAddedMovedAndKeptWhenTheirTabIsDeleted()
        {
            var all = new AppEntry { Name = "All", IsAllTraffic = true };
            var r1 = Rule("r1");
            var cfg = new AppConfig { Apps = { all, r1 } };

            var main = TileTabs.Current(cfg);
            Assert.Equal(TileTabs.MainId, main.Id);
            var t2 = TileTabs.Add(cfg);
            t2.Name = Loc.T("Main_TabNew", 3);                // a name the next new tab would take
            var t3 = TileTabs.Add(cfg);
            Assert.Equal(Loc.T("Main_TabNew", 4), t3.Name);
            Assert.Equal(new[] { main, t2, t3 }, cfg.Tabs);

            // A rule added while a tab is open lands on it; one added on the main tab keeps an empty TabId.
            cfg.CurrentTabId = t3.Id;
            Assert.Same(t3, TileTabs.Current(cfg));
            var r2 = Rule("r2", TileTabs.CurrentIdForNew(cfg));
            cfg.Apps.Add(r2);
            var r3 = Rule("r3", t2.Id);
            cfg.Apps.Add(r3);
            Assert.True(TileTabs.Normalize(cfg));
            Assert.Equal(new[] { all, r1, r3, r2 }, cfg.Apps);
            Assert.False(TileTabs.Normalize(cfg));

            // Dragging a tile to a tab makes it the last tile there.
            TileTabs.MoveTo(cfg, r1, t2);
            Assert.Equal(t2.Id, r1.TabId);
            Assert.Equal(new[] { all, r3, r1, r2 }, cfg.Apps);
            Assert.True(TileTabs.OnTab(cfg, r1, t2));
            Assert.False(TileTabs.OnTab(cfg, r1, main));
            TileTabs.MoveTo(cfg, r2, main);
            Assert.Equal("", r2.TabId);
            Assert.Equal(new[] { all, r2, r3, r1 }, cfg.Apps);

            // Deleting a tab keeps its tiles on the main tab; the open tab falls back to main.
            cfg.CurrentTabId = t2.Id;
            TileTabs.Delete(cfg, t2);
            TileTabs.Delete(cfg, main);
            Assert.Equal(new[] { main, t3 }, cfg.Tabs);
            Assert.Equal("", cfg.CurrentTabId);
            Assert.Same(main, TileTabs.Current(cfg));
            Assert.All(cfg.Apps, a => Assert.True(TileTabs.OnTab(cfg, a, main)));
            Assert.Equal(new[] { all, r2, r3, r1 }, cfg.Apps);
        }

        [Fact]
        public void ALoadedConfigIsRepairedToTheMainTabFirstAndTilesInTabOrder()
        {
            var x = new TileTab { Id = "x", Name = "X" };
            var main = new TileTab { Id = TileTabs.MainId };
            var onX = Rule("onX", "x");
            var lost = Rule("lost", "deleted-tab");           // names no tab: counts as main
            var all = new AppEntry { Name = "All", IsAllTraffic = true, TabId = "x" };
            var cfg = new AppConfig { Tabs = { x, null, new TileTab { Id = "" }, main }, Apps = { onX, lost, all }, CurrentTabId = "gone" };

            Assert.True(TileTabs.Normalize(cfg));

            Assert.Equal(new[] { main, x }, cfg.Tabs);
            Assert.Equal(new[] { lost, all, onX }, cfg.Apps);
            Assert.Same(main, TileTabs.Current(cfg));
            Assert.Equal("", TileTabs.CurrentIdForNew(cfg));
        }
    }
}
