namespace MihomoLauncher.Models
{
    /// <summary>
    /// Один прямой DNS-сервер, разобранный DirectDns.Parse.
    /// </summary>
    public class DnsEntry
    {
        /// <summary>The token as typed.</summary>
        public string Raw { get; set; } = "";
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string Warning { get; set; } = "";
        public DnsProto Proto { get; set; }
        public bool IsIp { get; set; }
        public bool IsIPv6 { get; set; }
        /// <summary>Lower-case host name or IP text.</summary>
        public string Host { get; set; } = "";
        /// <summary>The server as written into the engine config.</summary>
        public string Engine { get; set; } = "";
        /// <summary>Display label.</summary>
        public string Provider { get; set; } = "";
    }
}
