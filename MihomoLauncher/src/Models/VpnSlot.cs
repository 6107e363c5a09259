using System;

namespace MihomoLauncher.Models
{
    /// <summary>
    /// VPN-слот: WireGuard-конфиг, ссылка или подписка.
    /// </summary>
    public class VpnSlot
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public VpnSlotKind Kind { get; set; }
        /// <summary>A file path, a link or a subscription URL, by Kind.</summary>
        public string Value { get; set; } = "";
        public bool Enabled { get; set; } = true;
        /// <summary>0 or less means 48.</summary>
        public int UpdateIntervalHours { get; set; }
    }
}
