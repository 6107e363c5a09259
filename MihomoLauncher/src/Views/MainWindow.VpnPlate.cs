using MihomoLauncher.Models;
using MihomoLauncher.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using Grid = System.Windows.Controls.Grid;
using TextBlock = System.Windows.Controls.TextBlock;

namespace MihomoLauncher.Views;

public partial class MainWindow : FluentWindow
{
    // Each corner chip is its own rounded square, 22 px wide, with its icon centred on it.
    private FrameworkElement MakeCornerChip(FrameworkElement icon, Action<Brush> paint,
        Thickness margin, HorizontalAlignment side, string tip, bool busy, Action onClick,
        Brush iconBrush = null, bool guard = false)
    {
        // Kept so MouseLeave can restore the icon to exactly this brush.
        var rest = iconBrush ?? Theme.AccentGrey;   // the chip's own icon colour
        paint(rest);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        // Guard chips carry the guard-coloured border even at rest.
        var restBorder = guard ? Theme.GuardBorder : Theme.ChipBorder;
        var chip = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
            Background = Theme.ChipBg, BorderBrush = restBorder, BorderThickness = new Thickness(1),
            HorizontalAlignment = side, VerticalAlignment = VerticalAlignment.Top, Margin = margin,
            Cursor = busy ? Cursors.Arrow : Cursors.Hand, ToolTip = tip, Opacity = busy ? 0.3 : 1,
            Child = icon
        };
        if (!busy)
        {
            chip.MouseEnter += (_, _) =>
            {
                chip.Background = Theme.ChipBgHover;
                // A guard chip keeps its guard-coloured border on hover.
                if (!guard) chip.BorderBrush = Theme.TileBorderHover;
                // An icon with its own colour keeps it on hover. Only the default grey icon
                // brightens.
                if (iconBrush == null) paint(Theme.TextPrimary);
            };
            chip.MouseLeave += (_, _) => { chip.Background = Theme.ChipBg; chip.BorderBrush = restBorder; paint(rest); };
            // Marked handled so the click acts on the chip only, not the tile under it.
            chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        }
        else
            // Swallow the press while busy so it can't reach the host strip behind the chip.
            chip.MouseLeftButtonUp += (_, e) => e.Handled = true;
        return chip;
    }

    // The longest label variant that fits the room; the last (shortest) one when none does.
    private string FitPlateText(double room, double size, string[] variants)
    {
        // Null and empty variants are dropped. An all-empty list gives "" and the plate line stays
        // blank.
        var cands = (variants ?? Array.Empty<string>()).Where(v => !string.IsNullOrEmpty(v)).ToList();
        if (cands.Count == 0) return "";
        foreach (var v in cands)
            if (TextWidth(v, size, FontWeights.Normal) <= room - 2) return v;   // longest that fits
        return cands[cands.Count - 1];                                   // none fit — the shortest variant, trimmed
    }

    // Rendered width of a single-line string in the window's UI font, measured offscreen (no layout pass involved).
    internal double TextWidth(string s, double size, FontWeight weight)
    {
        try
        {
            var typeface = new Typeface(FontFamily, FontStyles.Normal, weight, FontStretches.Normal);
            // If measuring throws, the width counts as 0, so the first variant is always chosen.
            return new FormattedText(s ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size,
                Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
        }
        catch { return 0; }
    }

    // The label variants for a tile whose VPN is on: the assigned node's name, with its number in front when it has one
    // (long, short), or just the name.
    private string[] PlateVpnLabels(AppEntry e)
    {
        // An entry with no assigned node gets a single empty label rather than an empty array. The
        // caller reads vpnLabel[0] without a length check.
        if (e == null || !_assignment.TryGetValue(e.Id, out var proxyName)) return new[] { "" };
        _proxySlot.TryGetValue(proxyName, out var slotInfo);
        // When the node has no name, the assignment id is shown instead.
        var full = slotInfo is { Name: { Length: > 0 } } n ? n.Name : proxyName;
        // The number prefix appears only for a positive number. Without one there is a single
        // variant, so no long-form tooltip.
        var number = slotInfo is { Number: > 0 } n2 ? "№" + n2.Number + " " : "";   // its number, read off the proxy-slot node
        if (number.Length <= 0) return new[] { full };
        return new[] { number + full, full };
    }

    // The VPN plate at the bottom of a tile: one line for the VPN state and an optional second one for the network
    // or country, tinted by state. An active plate opens the VPN picker (after the lock prompt) when clicked.
    private FrameworkElement MakeVpnPlate(AppEntry entry, bool enabled, bool reconnecting, bool notChecked, out bool blocks)
    {
        string[] vpnLabel;
        string[] netLabel = null;
        Brush vpnColor;
        PlateTint plateTint;
        NetCard plateNet = null;
        string plateErr = null;
        // Kill-switch labels never replace the blocking or reconnecting states.
        var killOnRuleAbandon = entry.KillSwitch && !entry.IsBlocking && !reconnecting;
        // The condition parses as (IsBlocking || reconnecting) ? false : check. A blocking or
        // reconnecting tile never runs the network check, so plateNet and plateErr stay null for
        // it.
        if (entry.IsBlocking || reconnecting ? false : TileHasNoNetwork(entry, out plateNet, out plateErr))
        {
            vpnLabel = [Loc.T("Main_TileNoNet")];
            netLabel = NoNetWhy(plateNet);               // the reason, shown on the second line
            vpnColor = Theme.AccentAmber; plateTint = PlateTint.Amber;
        }
        else if (entry.IsBlockMode)
        {
            vpnLabel = entry.AutoConnect ? [Loc.T("Main_TileBlocking")] : [Loc.T("Main_TileBlock")];
            vpnColor = entry.AutoConnect ? Theme.AccentRed : Theme.TextMuted;
            plateTint = entry.AutoConnect ? PlateTint.Red : PlateTint.Neutral;
            if (!entry.AutoConnect && killOnRuleAbandon)
            {
                vpnLabel = [Loc.T("Main_TileKillBlocked")];
                netLabel = ["kill-switch"];
                vpnColor = Theme.AccentRed; plateTint = PlateTint.Red;
            }
        }
        else if (reconnecting)
        {
            vpnLabel = [Loc.T("Main_TileReconnecting")];                    // the VPN is waiting to reconnect
            vpnColor = Theme.AccentGreen; plateTint = PlateTint.Neutral;
        }
        else if (!entry.RequiresVpn)
        {
            if (killOnRuleAbandon)
            {
                vpnLabel = [Loc.T("Main_TileKillBlocked")];
                netLabel = ["kill-switch"];
                vpnColor = Theme.AccentRed; plateTint = PlateTint.Red;
            }
            else
            {
                vpnLabel = [Loc.T("Main_TileDirect")];
                vpnColor = Theme.AccentGrey; plateTint = PlateTint.Neutral;
            }
        }
        else if (!enabled || IsVpnTileGoingDirect(entry))
        {
            // A VPN tile going direct: the plate names the first rule slot, says no VPN is picked, or reports a failed check.
            var firstRuleVpn = FirstRuleSlot(entry);
            var abandonRule = HasNoAllowedVpnVariant(entry) || firstRuleVpn is null;
            var manualDirect = !notChecked && !abandonRule && !entry.AutoConnect;
            // This works out to AutoConnect && checked && a rule slot exists. The tile was meant
            // to connect on its own, was checked, and is still going direct, so the check failed.
            var tileDirect = !abandonRule && !notChecked && !manualDirect;
            // Kill-switch takes over in every other direct case: no usable slot, not yet checked,
            // or manually direct.
            if (killOnRuleAbandon && !tileDirect)
            {
                vpnLabel = [Loc.T("Main_TileKillBlocked")];
                netLabel = abandonRule ? ["kill-switch · " + Loc.T("Main_TileNoVpnSelected"), "kill-switch"] : ["kill-switch"];
                vpnColor = Theme.AccentRed; plateTint = PlateTint.Red;
            }
            else if (tileDirect)
            {
                vpnLabel = [Loc.T("Main_TileNotWorking")];
                vpnColor = Theme.AccentRed; plateTint = PlateTint.Red;
                if (killOnRuleAbandon)
                    netLabel = [Loc.T("Main_TileKillBlocked") + " · kill-switch", "kill-switch"];
            }
            else if (abandonRule)
            {
                vpnLabel = [Loc.T("Main_TileDirect")];
                vpnColor = Theme.AccentGrey; plateTint = PlateTint.Neutral;
            }
            else
            {
                var name = SlotLabel(firstRuleVpn!);
                // A second, unnumbered variant is offered only when SlotLabel actually added a
                // number.
                vpnLabel = name != firstRuleVpn!.Name ? [name, firstRuleVpn.Name] : [firstRuleVpn.Name];
                var geo = SlotGeo(firstRuleVpn!.Id);
                // The second variant keeps only the text before the first comma, so "A, B" falls
                // back to "A".
                if (!string.IsNullOrEmpty(geo)) netLabel = [geo, geo.Split(',')[0].Trim()];
                vpnColor = Theme.TextSecondary; plateTint = PlateTint.Neutral;           // not the "on" green — the VPN isn't on
            }
        }
        else
        {
            vpnLabel = PlateVpnLabels(entry);
            vpnColor = Theme.AccentGreen; plateTint = PlateTint.Green;
            // The country of the assigned node, when it's known.
            if (_assignment.TryGetValue(entry.Id, out var proxyName) && _proxyGeo.TryGetValue(proxyName, out var geo) && !string.IsNullOrEmpty(geo))
                netLabel = [geo, geo.Split(',')[0].Trim()];
        }
        var blockingLabel = Loc.T("Main_TileBlocking");
        var killLabel = Loc.T("Main_TileKillBlocked");
        // Blocking is read back from the label text. That is why the kill-switch paths put the
        // kill label first on a line. A failed auto-connect with kill-switch shows "not working"
        // on top, but its second line starts with the kill label, so it still counts as blocking.
        blocks = vpnLabel.Length > 0 && vpnLabel[0] is var tl && (tl == blockingLabel || tl == killLabel)
            || netLabel is { Length: > 0 } && netLabel[0] is { } nl && nl.StartsWith(killLabel, StringComparison.Ordinal);
        // While any tile is reconnecting, every plate goes inactive: no picker, no hover, no
        // chevron.
        var plateActive = !reconnecting && _reconnectingId == null;
        // An active plate has less room for text because the chevron column and the wider left
        // padding take up space.
        var nameRoom = plateActive ? 73.0 : 90.0;

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        labels.Children.Add(new TextBlock
        {
            Text = FitPlateText(nameRoom, 10, vpnLabel), FontSize = 10, Foreground = vpnColor,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (netLabel is { Length: > 0 } && !string.IsNullOrEmpty(netLabel[0]))
        {
            labels.Children.Add(new TextBlock
            {
                Text = FitPlateText(nameRoom, 9.5, netLabel),
                FontSize = 9.5, Foreground = Theme.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        var labelHost = new Grid();
        labelHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        labelHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        labelHost.Children.Add(labels);
        // An active plate shows a small picker mark on its right.
        if (plateActive)
        {
            var chevron = new SymbolIcon { Symbol = SymbolRegular.ChevronDown24, FontSize = 10, Foreground = Theme.AccentGrey, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(chevron, 1);
            labelHost.Children.Add(chevron);
        }
        // The bottom margin lifts the plate clear of the NIC and speed strips drawn beneath it.
        var plate = new Border
        {
            Height = 32, Margin = new Thickness(5, 5, 5, 5 + NicStrip + SpeedStrip), Padding = new Thickness(plateActive ? 9 : 4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Bottom, CornerRadius = new CornerRadius(7),
            Background = plateTint switch { PlateTint.Green => Theme.PlateGreenBg, PlateTint.Amber => Theme.PlateAmberBg, PlateTint.Red => Theme.PlateRedBg, _ => Theme.PlateNeutralBg },
            BorderBrush = plateTint switch { PlateTint.Green => Theme.PlateGreenBorder, PlateTint.Amber => Theme.PlateAmberBorder, PlateTint.Red => Theme.PlateRedBorder, _ => Theme.PlateNeutralBorder },
            BorderThickness = new Thickness(1),
            Cursor = plateActive ? Cursors.Hand : Cursors.Arrow,
            Child = labelHost
        };
        if (netLabel is { Length: > 0 } && !string.IsNullOrEmpty(netLabel[0])) plate.ToolTip = $"{vpnLabel[0]} — {netLabel[0]}";   // both lines in full, on hover
        else if (vpnLabel.Length > 1) plate.ToolTip = vpnLabel[0];   // the long variant of the label
        // A network-check error replaces any label tooltip. The pick hint below fills in only when
        // nothing else set one.
        if (plateErr != null) plate.ToolTip = plateErr;                 // the network check's own error text
        // Hover lights the plate in its tint; a click opens the VPN picker.
        if (plateActive)
        {
            plate.ToolTip ??= Loc.T("Main_TipPickVpn");
            plate.MouseEnter += (_, _) =>
            {
                // Neutral plates have no hover brushes of their own and borrow the chip and tile
                // hover brushes.
                plate.Background = plateTint switch { PlateTint.Green => Theme.PlateGreenBgHover, PlateTint.Amber => Theme.PlateAmberBgHover, PlateTint.Red => Theme.PlateRedBgHover, _ => Theme.ChipBgHover };
                plate.BorderBrush = plateTint switch { PlateTint.Green => Theme.PlateGreenBorderHover, PlateTint.Amber => Theme.PlateAmberBorderHover, PlateTint.Red => Theme.PlateRedBorderHover, _ => Theme.TileBorderHover };
            };
            plate.MouseLeave += (_, _) =>
            {
                plate.Background = plateTint switch { PlateTint.Green => Theme.PlateGreenBg, PlateTint.Amber => Theme.PlateAmberBg, PlateTint.Red => Theme.PlateRedBg, _ => Theme.PlateNeutralBg };
                plate.BorderBrush = plateTint switch { PlateTint.Green => Theme.PlateGreenBorder, PlateTint.Amber => Theme.PlateAmberBorder, PlateTint.Red => Theme.PlateRedBorder, _ => Theme.PlateNeutralBorder };
            };
            plate.MouseLeftButtonUp += async (_, e) =>
            {
                // The click is marked handled before the lock prompt is awaited, so it never
                // reaches the tile behind the plate.
                e.Handled = true;
                if (!await LockPrompt.RequireAsync(this, _config)) return;
                ShowVpnPicker(entry, plate);                          // anchored to the plate
            };
        }
        return plate;
    }

    // The profile's first enabled slot in the saved order, skipping the ones disabled for this entry; null when there is none.
    private VpnSlot? FirstRuleSlot(AppEntry e)
    {
        if (e == null) return null;
        var order = e.VpnSlotOrder ?? [];
        var disabled = new HashSet<string>(e.DisabledVpnSlotIds ?? []);
        return (_config.VpnSlots ?? [])
            .Where(s => s is { Enabled: true } && !disabled.Contains(s.Id))
            .OrderBy(s => { var i = order.IndexOf(s.Id); return i >= 0 ? i : int.MaxValue; })
            .FirstOrDefault();
    }

    // A slot's name with its position in the slot list in front.
    private string SlotLabel(VpnSlot slot)
    {
        // A slot not found in the list gives 0 here, and the name is shown without a number.
        var number = (_config.VpnSlots?.IndexOf(slot) ?? -1) + 1;
        return (number > 0 ? "№" + number + " " : "") + slot.Name;
    }

    // The country of the proxy group the slot is assigned to, or "" when unknown.
    private string SlotGeo(string slotId)
    {
        foreach (var pair in _proxySlot)
            if (pair.Value?.Id == slotId && _proxyGeo.TryGetValue(pair.Key, out var geo) && !string.IsNullOrEmpty(geo)) return geo;
        return "";
    }
}
