using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class LaunchModeTests
    {
        [Fact]
        public void TheArgumentsChooseTheModeAndOnlyTheLauncherRunsOnce()
        {
            Assert.Equal(LaunchMode.Main, LaunchModes.Of(new string[0]));
            Assert.Equal(LaunchMode.Main, LaunchModes.Of(null));
            Assert.Equal(LaunchMode.Autostart, LaunchModes.Of(new[] { "/AUTOSTART" }));
            Assert.Equal(LaunchMode.ApplyUpdate, LaunchModes.Of(new[] { "--apply-update", "42", "root", "src" }));
            Assert.Equal(LaunchMode.Uninstall, LaunchModes.Of(new[] { "--uninstall" }));
            Assert.Equal(LaunchMode.FirewallSync, LaunchModes.Of(new[] { "--firewall-sync" }));
            Assert.Equal(LaunchMode.FirewallClear, LaunchModes.Of(new[] { "--Firewall-Clear" }));

            Assert.True(LaunchModes.IsSingleInstance(LaunchMode.Main));
            Assert.True(LaunchModes.IsSingleInstance(LaunchMode.Autostart));
            Assert.False(LaunchModes.IsSingleInstance(LaunchMode.ApplyUpdate));
            Assert.False(LaunchModes.IsSingleInstance(LaunchMode.Uninstall));
            Assert.False(LaunchModes.IsSingleInstance(LaunchMode.FirewallSync));
        }
    }
}
