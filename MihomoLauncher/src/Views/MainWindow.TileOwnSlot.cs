/*
 * Finds which enabled VPN slot a tile's app uses: first the slot behind its current proxy
 * assignment, then its plate pick, and otherwise null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MihomoLauncher.Models;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Slot ids are matched here without regard to case, while the lookups in _assignment,
        /// _proxySlot and _platePick are case-sensitive. A null VpnSlots list gives an empty set,
        /// so the result is null. An app whose assigned proxy belongs to a disabled slot falls
        /// through to its plate pick.
        /// </summary>
        private string TileOwnSlotId(AppEntry e)
        {
            var enabled = new HashSet<string>(
                (_config.VpnSlots ?? new List<VpnSlot>())
                .Where(s => s != null && s.Enabled)
                .Select(s => s.Id), StringComparer.OrdinalIgnoreCase);
            string own;
            if (_assignment.TryGetValue(e.Id, out own) && own != null
                && _proxySlot.TryGetValue(own, out var ps) && ps != null
                && enabled.Contains(ps.Id)) return ps.Id;
            string plate;
            if (_platePick.TryGetValue(e.Id, out plate) && enabled.Contains(plate)) return plate;
            return null;
        }
    }
}
