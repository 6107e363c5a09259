using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class AppConfigStoreTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ml-cfg-" + Guid.NewGuid().ToString("N"));

        public AppConfigStoreTests()
        {
            Directory.CreateDirectory(_dir);
            AppConfigStore.SetConfigPath(Path.Combine(_dir, "config.xml"));
        }

        public void Dispose()
        {
            AppConfigStore.SetConfigPath("");
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void SavedSettingsLoadBackWithTheCatchAllRuleFirst()
        {
            var cfg = new AppConfig { MixedPort = 7891, Language = "ru" };
            cfg.VpnSlots.Add(new VpnSlot { Id = "s1", Name = "Home", Kind = VpnSlotKind.Vless, Value = "vless://x@h:443" });
            cfg.Apps.Add(new AppEntry { Id = "yt", Name = "YouTube", RequiresVpn = true, AutoConnect = true,
                Sites = { new RuleSite { Url = "https://www.youtube.com", Launch = true } } });
            AppConfigStore.Save(cfg);

            var back = AppConfigStore.Load();

            Assert.Equal(7891, back.MixedPort);
            Assert.Equal("ru", back.Language);
            Assert.Equal(VpnSlotKind.Vless, back.VpnSlots.Single().Kind);
            Assert.True(back.Apps[0].IsAllTraffic);
            var yt = back.Apps.Single(a => a.Id == "yt");
            Assert.True(yt.AutoConnect);
            Assert.Equal("https://www.youtube.com", yt.Sites.Single().Url);
        }

        [Fact]
        public void AnOlderFileMigratesItsLegacyFieldsIntoRules()
        {
            var old = new AppConfig { Version = 5 };
            old.VpnSlots.Add(new VpnSlot { Id = "a", Name = "A" });
            old.VpnSlots.Add(new VpnSlot { Id = "b", Name = "B" });
            old.Apps.Add(new AppEntry { Id = "site", Name = "Site", Kind = AppEntryKind.Link, Path = " https://example.org ", ForcedVpnSlotId = "b" });
            old.Apps.Add(new AppEntry { Id = "prog", Name = "Prog", Path = "prog.exe", Arguments = "--x" });
            using (var fs = File.Create(AppConfigStore.ConfigPath)) new XmlSerializer(typeof(AppConfig)).Serialize(fs, old);

            var cfg = AppConfigStore.Load();

            var site = cfg.Apps.Single(a => a.Id == "site");
            Assert.Equal("https://example.org", site.Sites.Single().Url);
            Assert.Equal("https://example.org", site.CheckUrl);
            Assert.Equal(new List<string> { "a" }, site.DisabledVpnSlotIds);
            Assert.Equal("", site.ForcedVpnSlotId);
            Assert.Equal("", site.Path);
            var prog = cfg.Apps.Single(a => a.Id == "prog");
            Assert.Equal("prog.exe", prog.Programs.Single().Path);
            Assert.Equal("--x", prog.Programs.Single().Arguments);
            Assert.True(cfg.Apps[0].IsAllTraffic);
            // The migrated file is saved at once, stamped with the current version.
            Assert.Contains("<Version>13</Version>", File.ReadAllText(AppConfigStore.ConfigPath));
        }
    }
}
