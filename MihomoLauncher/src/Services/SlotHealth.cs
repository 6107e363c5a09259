using System;
using System.Collections.Generic;

namespace MihomoLauncher.Services
{
    /// <summary>Unknown: the slot has not been checked since the launcher started.</summary>
    public enum SlotState { Unknown, Alive, Dead }

    /// <summary>
    /// Последний итог проверки каждого VPN-слота (отвечает ли его узел) и когда он получен.
    /// Живёт, пока работает лаунчер.
    /// </summary>
    public static class SlotHealth
    {
        private static readonly Dictionary<string, (bool Up, DateTime At)> States = new Dictionary<string, (bool, DateTime)>(StringComparer.Ordinal);

        public static void Set(string slotId, bool up)
        {
            if (string.IsNullOrEmpty(slotId)) return;
            lock (States) States[slotId] = (up, DateTime.Now);
        }

        public static SlotState Get(string slotId)
        {
            lock (States)
                return slotId != null && States.TryGetValue(slotId, out var s) ? (s.Up ? SlotState.Alive : SlotState.Dead) : SlotState.Unknown;
        }

        /// <summary>Local time of the last check; null when never checked.</summary>
        public static DateTime? CheckedAt(string slotId)
        {
            lock (States)
                return slotId != null && States.TryGetValue(slotId, out var s) ? s.At : (DateTime?)null;
        }
    }
}
