using System;
using System.Collections.Generic;

namespace MihomoLauncher.Models
{
    /// <summary>
    /// Правило (плитка): программы и сайты, которые идут через VPN, напрямую или блокируются.
    /// </summary>
    public class AppEntry
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        /// <summary>"" is the main tab.</summary>
        public string TabId { get; set; } = "";

        public bool AutoConnect { get; set; }
        public bool AutoIcon { get; set; }
        /// <summary>The tile's «Блокировать» mode.</summary>
        public bool Block { get; set; }
        public bool IsAllTraffic { get; set; }
        public bool KillSwitch { get; set; }
        public bool KillSwitchBeforeDirect { get; set; }
        public bool LockNic { get; set; }
        public bool RequiresVpn { get; set; }
        public bool SkipCheck { get; set; }
        public bool ForceVpn { get; set; }

        public string CheckUrl { get; set; } = "";
        /// <summary>Absolute, or relative to the install root (Data/ico/...).</summary>
        public string IconPath { get; set; } = "";
        public string ForcedVpnSlotId { get; set; } = "";

        public List<string> DisabledVpnSlotIds { get; set; } = new List<string>();
        public List<string> VpnSlotOrder { get; set; } = new List<string>();
        /// <summary>Network card names, in order of preference.</summary>
        public List<string> Interfaces { get; set; } = new List<string>();
        public List<RuleProgram> Programs { get; set; } = new List<RuleProgram>();
        public List<RuleSite> Sites { get; set; } = new List<RuleSite>();

        // Поля старых версий: читаются только при переносе в Programs/Sites.
        public string Path { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string Aumid { get; set; } = "";
        public string ClashRuleUrl { get; set; } = "";
        public List<string> RuleItems { get; set; } = new List<string>();
        public string RuleFetchedUtc { get; set; } = "";
        public AppEntryKind Kind { get; set; }
        public bool LegacyIsUrl { get; set; }
        public bool IsGlobal { get; set; }

        /// <summary>The catch-all entry is built in: it can't be deleted and stays first.</summary>
        public bool IsBuiltIn => IsAllTraffic;
        public bool HasInterfaces => Interfaces != null && Interfaces.Count > 0;
        /// <summary>A tile is shown for the catch-all entry and for every rule with a program or a site.</summary>
        public bool HasTileTarget => IsAllTraffic || (Programs?.Count ?? 0) > 0 || (Sites?.Count ?? 0) > 0;
        /// <summary>Block mode needs no VPN node: the rule is rejected instead of routed.</summary>
        public bool IsBlockMode => Block;
        public bool IsNoNodeMode => IsBlockMode;
        /// <summary>Block mode switched on (AutoConnect) — its traffic is rejected now.</summary>
        public bool IsBlocking => IsBlockMode && AutoConnect;
    }

    public class RuleProgram
    {
        public string Path { get; set; } = "";
        /// <summary>Set for a Store app, which starts by its AUMID.</summary>
        public string Aumid { get; set; } = "";
        public string Name { get; set; } = "";
        public string Arguments { get; set; } = "";
        public bool Launch { get; set; }
        public bool IsStoreApp => !string.IsNullOrWhiteSpace(Aumid);
    }

    public class RuleSite
    {
        public string Url { get; set; } = "";
        public string ClashRuleUrl { get; set; } = "";
        /// <summary>"TYPE,value" lines of the rule list.</summary>
        public List<string> RuleItems { get; set; } = new List<string>();
        public string RuleFetchedUtc { get; set; } = "";
        public bool Launch { get; set; }
        public bool HasRuleList => !string.IsNullOrWhiteSpace(ClashRuleUrl) || (RuleItems?.Count ?? 0) > 0;
    }
}
