using System.Collections.Generic;

namespace MihomoLauncher.Services
{
    /// <summary>Rule → VPN slot it goes through right now.</summary>
    public class VpnRoute
    {
        public string AppName { get; set; } = "";
        public string ProxyName { get; set; } = "";
        public string SlotName { get; set; } = "";
        public int SlotNumber { get; set; }
        /// <summary>The host the rule's check goes to.</summary>
        public string Target { get; set; } = "";
        public bool NodeUp { get; set; }
    }

    /// <summary>
    /// Текущие маршруты правил через VPN — главное окно публикует, объяснение маршрута читает.
    /// </summary>
    public static class VpnStatus
    {
        private static volatile IReadOnlyList<VpnRoute> _routes = new List<VpnRoute>();

        public static IReadOnlyList<VpnRoute> Routes => _routes;

        public static void SetRoutes(List<VpnRoute> routes) => _routes = (routes ?? new List<VpnRoute>()).AsReadOnly();

        public static void Clear() => _routes = new List<VpnRoute>();
    }
}
