using System.Collections.Generic;

namespace MihomoLauncher.Models
{
    /// <summary>What a subscription's rule does with the traffic it matches.</summary>
    public enum SubAction { Direct, Vpn, Block, Pass }

    public enum SubStage { Downloading, Checking, Done }

    /// <summary>
    /// Правила подписки (формат Clash), как их читает SubscriptionPolicy.Parse.
    /// </summary>
    public class SubPolicy
    {
        public string Name { get; set; } = "";
        public int NodeCount { get; set; }
        /// <summary>Target of the final MATCH rule; without one the block ends in DIRECT.</summary>
        public string Final { get; set; } = "DIRECT";
        public SubAction FinalAction { get; set; }
        /// <summary>SHA-1 of the provider and rule lines.</summary>
        public string Signature { get; set; } = "";
        public List<RuleListFile> Lists { get; } = new List<RuleListFile>();
        public List<SubRow> Rows { get; } = new List<SubRow>();
        public List<ListProvider> Providers { get; } = new List<ListProvider>();
        public List<string> ProviderLines { get; } = new List<string>();
        public List<string> RuleLines { get; } = new List<string>();
        /// <summary>Rules and lists that can't be carried over, as shown to the user.</summary>
        public List<string> Dropped { get; } = new List<string>();
    }

    /// <summary>A row of the subscription's rule table.</summary>
    public class SubRow
    {
        /// <summary>null for individual rules.</summary>
        public string Title { get; set; }
        /// <summary>null for inline items.</summary>
        public string RelPath { get; set; }
        /// <summary>"yaml", "text" or "mrs".</summary>
        public string Format { get; set; }
        public List<string> Items { get; set; }
        public SubAction Action { get; set; }
    }

    /// <summary>A rule list the subscription downloads over http.</summary>
    public class RuleListFile
    {
        public string Key { get; set; } = "";
        public string Url { get; set; } = "";
        /// <summary>"./providers/rules/…"</summary>
        public string RelPath { get; set; } = "";
        public string Behavior { get; set; } = "";
        public string Format { get; set; } = "";
        public int IntervalSeconds { get; set; }
    }

    /// <summary>A rule-providers block of the subscription, under its unique key.</summary>
    public class ListProvider
    {
        public string Key { get; set; } = "";
        public List<string> Lines { get; set; } = new List<string>();
        /// <summary>null for an inline list.</summary>
        public string RelPath { get; set; }
    }

    public class SubProgress
    {
        public SubStage Stage { get; set; }
        /// <summary>The rule lists are being downloaded.</summary>
        public bool Batch { get; set; }
        public int Step { get; set; }
        public int Steps { get; set; }
        public string Title { get; set; }
        public long Bytes { get; set; }
        /// <summary>-1 when unknown.</summary>
        public long Total { get; set; }
        public double BytesPerSecond { get; set; }
        /// <summary>0..1</summary>
        public double Overall { get; set; }
        /// <summary>-1 when there is no estimate.</summary>
        public double EtaSeconds { get; set; }
    }
}
