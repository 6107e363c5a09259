/*
 * Puts a config file into the default engine work folder and checks that Scan lists that folder
 * among the data folders and sees neither the app nor the engine running. It then deletes the
 * folder and checks that Scan no longer lists it.
 */
using System.IO;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class UninstallScanTests
    {
        [Fact]
        public void TheScanListsTheEngineDataWhileItIsThere()
        {
            string work = AppConfigStore.DefaultMihomoWorkDir;
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(work).FullName, "config.yaml"), "mode: rule\n");

            var found = UninstallService.Scan();
            Assert.Contains(@"DataUser\mihomo", found.DataDirs);
            Assert.Equal((false, false), (found.AppRunning, found.EngineRunning));

            Directory.Delete(work, true);
            Assert.DoesNotContain(@"DataUser\mihomo", UninstallService.Scan().DataDirs);
        }
    }
}
