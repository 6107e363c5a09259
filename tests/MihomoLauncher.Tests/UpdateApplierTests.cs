/*
 * Builds a throwaway install tree in the temp folder and a new build beside it, then tests the
 * updater end to end. The tree holds an old Data folder and exe, leftover .old copies, and user
 * data. The tests cover reading the updater arguments, comparing manifest versions, and a command
 * line that goes through Windows-style splitting and back through Parse. They also run SwapIn once
 * to a clean finish and once into a failed copy that must roll back. Each test instance gets its
 * own folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class UpdateApplierTests : IDisposable
    {
        /// <summary>
        /// The N format gives 32 hex digits with no dashes, so each instance's tree has a name no
        /// other run shares.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ml-upd-" + Guid.NewGuid().ToString("N"));
        private readonly string _root, _src;

        public UpdateApplierTests()
        {
            _root = Path.Combine(_dir, "app");
            _src = Path.Combine(_dir, "new");
            void Put(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }
            Put(Path.Combine(_root, "Data", "old.dll"), "old");
            Put(Path.Combine(_root, "MihomoLauncher.exe"), "old exe");
            // Leftovers set aside by an earlier swap; the success test expects SwapIn to clear
            // them.
            Put(Path.Combine(_root, "Data.old", "stale.dll"), "stale");
            Put(Path.Combine(_root, "MihomoLauncher.exe.old"), "stale exe");
            // User data that a swap must leave untouched.
            Put(Path.Combine(_root, "DataUser", "config.xml"), "user");
            // A nested folder, so a copy that did not recurse would fail the test.
            Put(Path.Combine(_src, "Data", "sub", "new.dll"), "new");
            Put(Path.Combine(_src, "MihomoLauncher.exe"), "new exe");
        }

        public void Dispose() => Directory.Delete(_dir, true);

        private string Read(params string[] parts) => File.ReadAllText(Path.Combine(_root, Path.Combine(parts)));

        [Fact]
        public void TheUpdaterArgumentsAreRecognisedAndRead()
        {
            // The flag is matched without regard to case but only as the first argument, so the
            // second call is false.
            Assert.True(UpdateApplier.IsUpdaterMode(new[] { "--APPLY-UPDATE" }));
            Assert.False(UpdateApplier.IsUpdaterMode(new[] { "--autostart", "--apply-update" }));
            Assert.False(UpdateApplier.IsUpdaterMode(Array.Empty<string>()));
            Assert.False(UpdateApplier.IsUpdaterMode(null));

            // Parse trims the spaces and the trailing separator from both paths.
            var o = UpdateApplier.Parse(new[] { "--apply-update", "4321", " " + _root + "\\ ", _src + "\\" });
            Assert.Equal((4321, _root, _src), (o.OldPid, o.InstallRoot, o.SrcRoot));

            // A non-numeric pid reads as 0, and a blank source falls back to a path under the
            // app's base folder.
            var d = UpdateApplier.Parse(new[] { "--apply-update", "x", _root, " " });
            Assert.Equal(0, d.OldPid);
            Assert.StartsWith(AppContext.BaseDirectory.TrimEnd('\\', '/'), d.SrcRoot);
        }

        [Fact]
        public void AnUpdateIsOfferedOnlyForANewerManifestVersion()
        {
            // The version is trimmed but keeps its leading v.
            var m = VersionInfo.ParseManifest("{\"version\": \" v1.2.10 \", \"notes\": \"x\"}");
            Assert.Equal("v1.2.10", m.AppVersion);
            Assert.Null(VersionInfo.ParseManifest("{\"notes\": \"no version\"}"));
            // The comparison is numeric per part, so 1.2.10 beats 1.2.9 but loses to 1.3, and an
            // empty current version counts as older.
            Assert.True(VersionInfo.IsNewer(m.AppVersion, "1.2.9"));
            Assert.False(VersionInfo.IsNewer(m.AppVersion, "1.2.10"));
            Assert.False(VersionInfo.IsNewer(m.AppVersion, "1.3"));
            Assert.True(VersionInfo.IsNewer("1.0", ""));
        }

        [Fact]
        public void TheRunnerCommandLineParsesBackToTheInstallRootAndTheNewBuild()
        {
            // The arguments as UpdateService.StartAppUpdateAsync writes them for the runner copy.
            string line = "--apply-update " + 77 + " \"" + VersionInfo.InstallRoot + "\" \"" + _src + "\"";

            // Splitting the way Windows builds argv checks that the quotes around both paths
            // survive the round trip.
            var o = UpdateApplier.Parse(SplitLikeWindows(line));

            // InstallRoot resolves to the base folder without its trailing separator.
            Assert.Equal((77, Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), _src), (o.OldPid, o.InstallRoot, o.SrcRoot));
        }

        // Windows' rules: 2n backslashes before a quote give n and the quote toggles quoting;
        // 2n+1 give n and a literal quote; other backslashes stay as they are.
        private static string[] SplitLikeWindows(string line)
        {
            var args = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                int slashes = 0;
                // Counts a run of backslashes and leaves i on the first character after them.
                while (i < line.Length && line[i] == '\\') { slashes++; i++; }
                if (i < line.Length && line[i] == '"')
                {
                    // For example, three backslashes before a quote give one backslash and a
                    // literal quote, and two give one backslash and toggle quoting.
                    cur.Append('\\', slashes / 2);
                    if (slashes % 2 == 1) cur.Append('"'); else quoted = !quoted;
                    // Records that a quote was seen, so a bare "" still yields an empty argument.
                    any = true;
                    continue;
                }
                cur.Append('\\', slashes);
                // Backslashes at the very end are kept as they are, and the loop stops.
                if (i == line.Length) break;
                if (line[i] == ' ' && !quoted)
                {
                    // An unquoted space ends the argument. Repeated spaces add nothing, since cur
                    // is empty and any is false.
                    if (cur.Length > 0 || any) args.Add(cur.ToString());
                    cur.Clear();
                    any = false;
                }
                else cur.Append(line[i]);
            }
            if (cur.Length > 0 || any) args.Add(cur.ToString());
            return args.ToArray();
        }

        [Fact]
        public void SwapInPutsTheNewVersionInPlaceAndClearsWhatWasSetAside()
        {
            var opt = UpdateApplier.Parse(new[] { "--apply-update", "0", _root, _src });
            bool copying = false;
            var pct = new List<int>();

            // The first callback reports that copying has begun; the second collects progress
            // percentages.
            UpdateApplier.SwapIn(opt, () => copying = true, pct.Add, CancellationToken.None);

            Assert.True(copying);
            // Progress must end at 100.
            Assert.Equal(100, pct[pct.Count - 1]);
            Assert.Equal("new", Read("Data", "sub", "new.dll"));
            Assert.False(File.Exists(Path.Combine(_root, "Data", "old.dll")));
            Assert.Equal("new exe", Read("MihomoLauncher.exe"));
            Assert.Equal("user", Read("DataUser", "config.xml"));
            // Both the set-aside folders and the set-aside files must be gone after success.
            Assert.Empty(Directory.GetDirectories(_root, "Data.old*"));
            Assert.Empty(Directory.GetFiles(_root, "*.old*"));
            // The swap writes its log under DataUser\logs.
            Assert.True(File.Exists(Path.Combine(_root, "DataUser", "logs", "update.log")));
        }

        [Fact]
        public void AFailedCopyPutsTheOldVersionBack()
        {
            // The new build's folder does not exist, so the copy step fails.
            var opt = UpdateApplier.Parse(new[] { "--apply-update", "0", _root, Path.Combine(_dir, "missing") });

            // SwapIn accepts null callbacks and signals failure with UpdateBlockedException.
            var ex = Assert.Throws<UpdateBlockedException>(() => UpdateApplier.SwapIn(opt, null, null, CancellationToken.None));

            // RolledBack reports that the old files were restored, which the reads below confirm.
            Assert.True(ex.RolledBack);
            Assert.Equal("old", Read("Data", "old.dll"));
            Assert.Equal("old exe", Read("MihomoLauncher.exe"));
            Assert.Empty(Directory.GetDirectories(_root, "Data.old*"));
        }
    }
}
