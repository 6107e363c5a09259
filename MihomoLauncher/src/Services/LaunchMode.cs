using System;
using System.Linq;

namespace MihomoLauncher.Services
{
    /// <summary>What a start of the launcher's exe is for, by its arguments.</summary>
    public enum LaunchMode { Main, Autostart, ApplyUpdate, Uninstall, FirewallSync, FirewallClear }

    public static class LaunchModes
    {
        public const string UninstallArg = "--uninstall";
        public const string FirewallClearArg = "--firewall-clear";

        public static LaunchMode Of(string[] args)
        {
            if (UpdateApplier.IsUpdaterMode(args)) return LaunchMode.ApplyUpdate;
            if (Has(args, UninstallArg)) return LaunchMode.Uninstall;
            if (Has(args, MihomoSetup.FirewallSyncArg)) return LaunchMode.FirewallSync;
            if (Has(args, FirewallClearArg)) return LaunchMode.FirewallClear;
            return Autostart.IsSilentLaunch(args) ? LaunchMode.Autostart : LaunchMode.Main;
        }

        /// <summary>
        /// Only the launcher itself runs once per user. The updater, the uninstaller and the
        /// SYSTEM firewall runs work beside a running launcher (and close or serve it).
        /// </summary>
        public static bool IsSingleInstance(LaunchMode mode) => mode == LaunchMode.Main || mode == LaunchMode.Autostart;

        private static bool Has(string[] args, string flag) =>
            (args ?? new string[0]).Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
    }
}
