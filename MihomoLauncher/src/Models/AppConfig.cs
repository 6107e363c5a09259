using System.Collections.Generic;
using MihomoLauncher.Services;

namespace MihomoLauncher.Models
{
    /// <summary>
    /// Настройки лаунчера; AppConfigStore пишет их в config.xml через XmlSerializer.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// Stamped by AppConfigStore.Save; a file written before versions were stamped reads as 0
        /// and goes through the migration.
        /// </summary>
        public int Version { get; set; }

        public List<AppEntry> Apps { get; set; } = new List<AppEntry>();
        public List<VpnSlot> VpnSlots { get; set; } = new List<VpnSlot>();
        public List<TileTab> Tabs { get; set; } = new List<TileTab>();
        /// <summary>"" is the main tab.</summary>
        public string CurrentTabId { get; set; } = "";

        public string MihomoExePath { get; set; } = "";
        /// <summary>"" means DataUser\mihomo.</summary>
        public string MihomoWorkDir { get; set; } = "";
        /// <summary>Blank means 127.0.0.1:9090.</summary>
        public string MihomoApiAddr { get; set; } = "";
        /// <summary>Empty until MihomoSetup.EnsureSecret generates one.</summary>
        public string MihomoSecret { get; set; } = "";
        /// <summary>0 or less means 7890.</summary>
        public int MixedPort { get; set; }

        public bool RemoteDesktopSafeMode { get; set; }
        public int TileColumns { get; set; }
        /// <summary>"en" or "ru"; "" until the user picks one.</summary>
        public string Language { get; set; } = "";

        /// <summary>The user's own direct DNS servers, one per line as typed.</summary>
        public List<string> DirectDns { get; set; } = new List<string>();
        public bool DirectDnsEnabled { get; set; }
        /// <summary>Id of the ClashSub slot whose DNS servers are used; "" = the user's list.</summary>
        public string DirectDnsSource { get; set; } = "";
        public bool FirewallKillSwitch { get; set; }
        /// <summary>Salted hash of the access password (AccessLock); "" = no password.</summary>
        public string AccessPasswordHash { get; set; } = "";
    }
}
