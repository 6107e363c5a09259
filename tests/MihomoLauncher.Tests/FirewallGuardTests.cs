using System;
using System.IO;
using System.Linq;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class FirewallGuardTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ml-fw-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (File.Exists(FirewallGuard.StatePath)) File.Delete(FirewallGuard.StatePath); }

        private AppConfig Config()
        {
            var cfg = new AppConfig { FirewallKillSwitch = true, MihomoExePath = Path.Combine(_dir, "engine", "mihomo.exe") };
            cfg.Apps.Add(new AppEntry { Name = "Web|Mail", KillSwitch = true, Programs = {
                new RuleProgram { Path = Path.Combine(_dir, "chrome.exe") },
                new RuleProgram { Path = Path.Combine(_dir, "Mihomo Launcher.exe") },
                new RuleProgram { Path = Path.Combine(_dir, "other", "mihomo.exe") } } });
            cfg.Apps.Add(new AppEntry { Name = "Games", LockNic = true, Programs = {
                new RuleProgram { Path = Path.Combine(_dir, "game.exe") }, new RuleProgram { Path = Path.Combine(_dir, "chrome.exe") } } });
            cfg.Apps.Add(new AppEntry { Name = "Plain", Programs = { new RuleProgram { Path = Path.Combine(_dir, "plain.exe") } } });
            return cfg;
        }

        [Fact]
        public void TheKillSwitchPlanBlocksChosenProgramsOutsideTheTunnelAndSurvivesItsStateFile()
        {
            var plan = FirewallGuard.Build(Config(), new[] { "198.18.0.1", "10.7.0.2", "bogus" });

            Assert.Equal(new[] { Path.Combine(_dir, "chrome.exe"), Path.Combine(_dir, "game.exe") }, plan.Programs.Select(p => p.Path));
            Assert.Equal("Web|Mail · chrome.exe", plan.Programs[0].Label);
            Assert.Equal("0.0.0.0-10.7.0.1,10.7.0.3-198.17.255.255,198.19.0.0-255.255.255.255", plan.LocalV4);
            Assert.Equal("1.0.0.0-9.255.255.255,11.0.0.0-100.63.255.255,100.128.0.0-126.255.255.255,128.0.0.0-169.253.255.255," +
                "169.255.0.0-172.15.255.255,172.32.0.0-192.167.255.255,192.169.0.0-198.17.255.255,198.19.0.0-223.255.255.255", plan.RemoteV4);
            Assert.Equal("2000::/3", plan.RemoteV6);
            Assert.Matches("^[0-9a-f]{16}$", plan.Signature);
            Assert.Equal(plan.Signature, FirewallGuard.Build(Config(), new[] { "10.7.0.2" }).Signature);
            var more = Config();
            more.Apps[1].Programs.Add(new RuleProgram { Path = Path.Combine(_dir, "new.exe") });
            Assert.NotEqual(plan.Signature, FirewallGuard.Build(more, new[] { "10.7.0.2" }).Signature);

            FirewallGuard.WriteState(plan);
            var back = FirewallGuard.ReadState();

            Assert.Equal(FirewallMode.Programs, back.Mode);
            Assert.Equal((plan.Signature, plan.LocalV4, plan.RemoteV4, plan.RemoteV6), (back.Signature, back.LocalV4, back.RemoteV4, back.RemoteV6));
            Assert.Equal(plan.Programs.Select(p => p.Path), back.Programs.Select(p => p.Path));
            Assert.Equal("Web/Mail · chrome.exe", back.Programs[0].Label);
        }

        [Fact]
        public void NothingToBlockGivesAnEmptyPlan()
        {
            var off = Config();
            off.FirewallKillSwitch = false;
            Assert.True(FirewallGuard.Build(off).IsEmpty);

            var onlyOurs = Config();
            onlyOurs.Apps.RemoveAt(1);
            onlyOurs.Apps[0].Programs.RemoveAt(0);
            var plan = FirewallGuard.Build(onlyOurs);
            Assert.True(plan.IsEmpty);
            Assert.Equal("", plan.Signature);

            Dispose();
            Assert.True(FirewallGuard.ReadState().IsEmpty);
        }
    }
}
