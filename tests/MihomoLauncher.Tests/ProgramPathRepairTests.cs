/*
 * Checks that path repair finds a rule's program again after it moved to a sibling version folder,
 * and leaves alone both a path it cannot find and a Store entry. The test builds a temporary tree
 * that holds only the moved file and puts three programs into one rule. It then expects AnyMissing
 * to report a problem and RepairAll to return exactly one fix, which names the rule and the old
 * path and rewrites that program's Path in place.
 */
using System;
using System.IO;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class ProgramPathRepairTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ml-paths-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void AProgramMovedToANewVersionFolderIsFoundAgain()
        {
            // Only the app-1.1 file is ever written, so this stored path points at nothing and is
            // the one to repair.
            string old = Path.Combine(_root, "Tool", "app-1.0", "tool.exe");
            string moved = Path.Combine(_root, "Tool", "app-1.1", "tool.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(moved));
            File.WriteAllText(moved, "");
            var prog = new RuleProgram { Path = old };
            var gone = new RuleProgram { Path = Path.Combine(_root, "Gone", "x", "gone.exe") };
            var store = new RuleProgram { Path = Path.Combine(_root, "Store", "s.exe"), Aumid = "Fam!App" };
            var cfg = new AppConfig();
            cfg.Apps.Add(new AppEntry { Name = "Tool", Programs = { prog, gone, store } });

            Assert.True(ProgramPathRepair.AnyMissing(cfg));
            // Assert.Single requires that neither the unfindable program nor the entry with an
            // AUMID produces a fix.
            var fix = Assert.Single(ProgramPathRepair.RepairAll(cfg));

            Assert.Equal("Tool", fix.Rule);
            Assert.Equal(old, fix.OldPath);
            Assert.Equal(moved, prog.Path);
            // Nothing to be found: the path stays as it was; Store apps start by their AUMID.
            Assert.EndsWith("gone.exe", gone.Path);
            Assert.EndsWith("s.exe", store.Path);
        }
    }
}
