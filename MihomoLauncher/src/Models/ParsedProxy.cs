using System.Collections.Generic;

namespace MihomoLauncher.Models
{
    /// <summary>
    /// VPN-слот, разобранный ProxyParsers.Parse: один прокси движка или провайдер (подписка).
    /// </summary>
    public class ParsedProxy
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string SlotId { get; set; } = "";
        public string ProxyName { get; set; } = "";
        public string Server { get; set; } = "";
        /// <summary>DNS servers a WireGuard config names.</summary>
        public List<string> ServerDns { get; set; } = new List<string>();
        /// <summary>The proxy's lines of the engine config; the first is "  - name: …".</summary>
        public List<string> ProxyYamlLines { get; set; } = new List<string>();
        public bool IsProvider { get; set; }
        public string ProviderUrl { get; set; } = "";
        public string ProviderFileContent { get; set; } = "";
        /// <summary>0 or less means 172800.</summary>
        public int ProviderIntervalSeconds { get; set; }
        public string DialerProxy { get; set; } = "";
    }

    /// <summary>
    /// Одно правило движка: TYPE,value,target.
    /// </summary>
    public class RuleDef
    {
        public RuleDef(string type, string value, string target)
        {
            Type = type;
            Value = value;
            Target = target;
        }

        public string Type { get; }
        public string Value { get; }
        public string Target { get; }
        /// <summary>Goes into the engine's rules as is, never into a subscription's SUB-RULE.</summary>
        public bool Raw { get; init; }
        /// <summary>A site rule, as opposed to a program rule.</summary>
        public bool Site { get; init; }
        /// <summary>A probe rule, written before the others.</summary>
        public bool Probe { get; init; }
        /// <summary>Network card key: card names joined by "\n".</summary>
        public string Nic { get; init; }
    }
}
