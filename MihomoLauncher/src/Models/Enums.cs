namespace MihomoLauncher.Models
{
    /// <summary>Kind of an entry in settings files before rules had Programs and Sites.</summary>
    public enum AppEntryKind { Program, Link }

    // The numeric values go into routing and firewall signatures: append, never reorder.
    public enum VpnSlotKind { WireGuardConf, Vless, Hysteria2, ShareLink, ClashSub }

    public enum FirewallMode { Off, Programs }

    public enum BlockKind { None, KillSwitch, Dns }

    public enum DnsProto { Plain, Tcp, DoT, DoH, DoH3, DoQ }

    public enum LogCategory { Normal, Problem, Outside, Firewall, Session, AdBlock }

    public enum ConflictKind { Same, Priority, KeywordNested, Keyword, CidrContains, Program }
}
