/*
 * Builds the main window's network-adapter visuals: a strip of per-adapter public-IP chips, a
 * corner chip and a bottom plate on each app tile showing which adapters the entry is bound to,
 * and the no-network text for a tile. Every adapter read goes through CurrentNetCards, which
 * caches the list for two seconds and, on each refresh, also recomputes the default adapter name
 * and the other-way-out flag that the chip, plate and no-network checks depend on. NicIpSig and
 * NicStatesSig condense the shown state into strings that change whenever that state changes.
 * Clicking a chip or plate shows a message for locked entries, otherwise asks LockPrompt and then
 * opens the adapter picker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Wpf.Ui.Controls;
using WpfButton = System.Windows.Controls.Button;
using WpfApplication = System.Windows.Application;
using TextBlock = System.Windows.Controls.TextBlock;

namespace MihomoLauncher.Views
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Takes city and country from GeoIpService when it has them, and falls back to the
        /// result's own City and Country for any field that lookup left empty. For example, a
        /// lookup city "" with country "DE" and a result city "Berlin" gives "Berlin, DE". With one
        /// field empty only the other is returned, and with both empty the result is "".
        /// </summary>
        private static string PlaceOf(NicIpLookup.Result r)
        {
            string city = "";
            string country = "";
            try
            {
                var g = GeoIpService.Lookup(r.Ip);
                if (g != null) { city = g.City ?? ""; country = g.Country ?? ""; }
            }
            catch { }
            if (city.Length == 0) city = r.City ?? "";
            if (country.Length == 0) country = r.Country ?? "";
            if (city.Length > 0 && country.Length > 0) return city + ", " + country;
            return city.Length > 0 ? city : country;
        }

        /// <summary>
        /// Because ShowNicPlate is constant true, this depends only on there being at least one
        /// card in _nicIpCards.
        /// </summary>
        private bool ShowNicIps => ShowNicPlate && _nicIpCards.Count > 0;

        /// <summary>
        /// Joins one "name=value" token per card with "|", where the value is the IP on success,
        /// "x" after a failed lookup and "?" while no result is stored. For example, two cards give
        /// "A=x|B=?". It returns "" while the strip is hidden.
        /// </summary>
        private string NicIpSig()
        {
            if (!ShowNicIps) return "";
            return string.Join("|", _nicIpCards.Select(c =>
            {
                NicIpLookup.Result r;
                return c.Name + "=" + (_nicIp.TryGetValue(c.Name, out r) ? (r.Ok ? r.Ip : "x") : "?");
            }));
        }

        private void RenderNicIps()
        {
            // Clearing first makes repeated calls replace the strip instead of appending to it,
            // and leaves it empty when hidden.
            StatsNics.Children.Clear();
            if (!ShowNicIps) return;
            StatsNics.Children.Add(new SymbolIcon
            {
                Symbol = SymbolRegular.Wifi116_20,
                FontSize = 14,
                Foreground = Theme.TextSecondary,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Every chip but the last gets a trailing separator.
            for (int i = 0; i < _nicIpCards.Count; i++)
                StatsNics.Children.Add(NicIpChip(_nicIpCards[i], i < _nicIpCards.Count - 1));
        }

        /// <summary>
        /// Renders one of three states in a single TextBlock. With no stored result it shows muted
        /// measuring text. After a failed lookup it shows red "none" text. On success it shows the
        /// IP in semibold, then the place when PlaceOf finds one. The tooltip grows from the card
        /// name with the local IP, the organisation only on success, and a no-IP note on failure,
        /// then ends with the general hint.
        /// </summary>
        private UIElement NicIpChip(NetCard card, bool separator)
        {
            NicIpLookup.Result r;
            // have also requires a non-null result, and every later use of r is guarded by it.
            bool have = _nicIp.TryGetValue(card.Name, out r) && r != null;
            var text = new TextBlock
            {
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.Inlines.Add(new Run(ShortCardName(card) + " ") { Foreground = Theme.TextSecondary });
            if (!have)
                text.Inlines.Add(new Run(Loc.T("Main_StatsMeasuring")) { Foreground = Theme.TextMuted });
            else if (!r.Ok)
                text.Inlines.Add(new Run(Loc.T("Main_NicIpNone")) { Foreground = Theme.AccentRed });
            else
            {
                text.Inlines.Add(new Run(r.Ip) { Foreground = Theme.TextPrimary, FontWeight = FontWeights.SemiBold });
                string place = PlaceOf(r);
                if (place.Length > 0)
                    text.Inlines.Add(new Run(" " + place) { Foreground = Theme.TextSecondary });
            }
            // The separator is a Run inside the same TextBlock, so it shares the chip's tooltip.
            if (separator)
                text.Inlines.Add(new Run("   ·   ") { Foreground = Theme.TextMuted });
            string tip = card.Name;
            if (have && r.LocalIp.Length > 0) tip += "\n" + Loc.T("Main_NicIpLocal", r.LocalIp);
            if (have && r.Ok && r.Org.Length > 0) tip += "\n" + Loc.T("Main_NicIpOrg", r.Org);
            if (have && !r.Ok) tip += "\n" + Loc.T("Main_NicIpNoneTip");
            tip += "\n\n" + Loc.T("Main_NicIpTip");
            text.ToolTip = tip;
            return text;
        }

        private bool ShowNicPlate => true;

        /// <summary>
        /// Connected picks the Wi-Fi or wired colour. Null, Disabled and Absent share the off
        /// colour. Any other state, such as NoCable, falls through to the trouble colour.
        /// </summary>
        private static Brush NicStateBrush(NetCard c)
        {
            if (c == null) return Theme.NicOff;
            switch (c.State)
            {
                case NicState.Connected:
                    return c.Wireless ? Theme.NicWifiOk : Theme.NicWiredOk;
                case NicState.Disabled:
                case NicState.Absent:
                    return Theme.NicOff;
                default:
                    return Theme.NicTrouble;
            }
        }

        /// <summary>
        /// Dropping the cache forces CurrentNetCards to re-list adapters even within the two-second
        /// window, so each call sees fresh states. The default card name and the other-way-out flag
        /// come from that same refresh and are appended after "#".
        /// </summary>
        private string NicStatesSig()
        {
            _netCardsCache = null;
            return string.Join("|", CurrentNetCards().Select(c => c.Name + "=" + c.State)) +
                   "#" + _defaultCardName + "#" + _otherWayOut;
        }

        /// <summary>
        /// Evaluates to 0 on both branches.
        /// </summary>
        private double NicStrip => ShowNicPlate ? 0 : 0;

        /// <summary>
        /// When the entry is not locked and its only chosen adapter is the current default, the
        /// list is emptied so the chip uses the "default adapter" presentation. Locked entries keep
        /// their explicit choice.
        /// </summary>
        private FrameworkElement MakeNicChip(AppEntry entry, bool reconnecting)
        {
            var want = NetCards.Chosen(entry, CurrentNetCards());
            if (!entry.LockNic &&
                IsJustDefaultCard(want.Select(c => c.Name)))
                want = new List<NetCard>();
            // Clicks are disabled while this tile reconnects and also while any reconnect is in
            // progress.
            bool clickable = !reconnecting && _reconnectingId == null;
            NetCard first;
            string tip;
            if (want.Count == 0)
            {
                // Falls back to the first listed card when no default was determined. first stays
                // null when there are no cards, which selects the off colour and the "none" tip.
                first = DefaultCard() ?? CurrentNetCards().FirstOrDefault();
                tip = (first != null
                        ? first.Name + " — " + NetCards.StateText(first) + " · " + Loc.T("Main_NicDefaultShort")
                        : Loc.T("Main_NicNone")) +
                       "\n\n" + Loc.T("Main_TipPickNic") + "\n" + Loc.T("Main_NicDefaultRow");
            }
            else
            {
                // first is the first connected choice, or else the first choice, and it drives the
                // colour and glyph. The tip adds a dead note when no choice is connected and a
                // backup note when only a lower choice is.
                bool top = want[0].State == NicState.Connected;
                bool anyUp = want.Any(c => c.State == NicState.Connected);
                first = want.FirstOrDefault(c => c.State == NicState.Connected) ?? want[0];
                tip = string.Join("\n", want.Select((c, i) => (i + 1) + ". " + c.Name + " — " + NicStateText(c))) +
                      "\n\n" + Loc.T("Main_TipPickNic");
                if (!anyUp) tip += "\n\n" + Loc.T("Main_TipNicDead");
                else if (!top) tip += "\n\n" + Loc.T("Main_TipNicBackup");
                // For a locked entry the numbered tip is replaced entirely by an unnumbered list
                // and the locked note.
                if (entry.LockNic)
                    tip = string.Join("\n", want.Select(c => c.Name + " — " + NicStateText(c))) +
                          "\n\n" + Loc.T("Main_NicLockedTip");
            }
            Brush color = NicStateBrush(first);
            bool wifi = first != null && first.Wireless;
            Action<Brush> paint;
            var glyph = NicGlyph(wifi, out paint);
            // The variable must be assigned before the lambda captures it. By the time a click
            // runs it holds the real chip, which is passed to the picker as its anchor.
            FrameworkElement chip = null;
            chip = MakeCornerChip(glyph, paint,
                new Thickness(5, 31, 0, 0), HorizontalAlignment.Left,
                tip, !clickable, async () =>
            {
                // Locked entries get a message naming the first cleaned interface instead of the
                // picker.
                if (entry.LockNic)
                {
                    await OverlayDialog.MessageAsync(this, Loc.T("Main_NicLockedTitle"),
                        Loc.T("Main_NicLockedMsg", NetCards.Clean(entry.Interfaces).FirstOrDefault() ?? ""),
                        "OK").ConfigureAwait(true);
                    return;
                }
                // The picker opens only when RequireAsync returns true.
                if (!await LockPrompt.RequireAsync(this, _config).ConfigureAwait(true)) return;
                ShowNicPicker(entry, chip);
            }, color, entry.LockNic);
            return chip;
        }

        /// <summary>
        /// Returns the glyph plus a delegate that recolours it. The Wi-Fi shape needs the arc
        /// stroke and dot fill set together, while the LAN label uses Foreground.
        /// </summary>
        private static FrameworkElement NicGlyph(bool wifi, out Action<Brush> paint)
        {
            if (wifi)
            {
                // Three concentric arcs drawn on a 24×24 canvas, which the Viewbox below scales to
                // 14×14.
                var arcs = new Path
                {
                    Data = Geometry.Parse("M2.5,9 A14,14 0 0 1 21.5,9 M5.5,12.3 A9.5,9.5 0 0 1 18.5,12.3 M8.6,15.5 A5,5 0 0 1 15.4,15.5"),
                    StrokeThickness = 2.3,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                };
                var dot = new Ellipse { Width = 3, Height = 3 };
                // A 3-wide dot at left 10.5 is centred on x = 12, the arcs' shared centre line,
                // and sits just below the smallest arc.
                Canvas.SetLeft(dot, 10.5);
                Canvas.SetTop(dot, 17);
                var sign = new Canvas { Width = 24, Height = 24 };
                sign.Children.Add(arcs);
                sign.Children.Add(dot);
                paint = b => { arcs.Stroke = b; dot.Fill = b; };
                return new Viewbox { Width = 14, Height = 14, Child = sign };
            }
            var text = new TextBlock
            {
                Text = "LAN",
                FontSize = 7,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            paint = b => text.Foreground = b;
            return text;
        }

        /// <summary>
        /// Returns the same cached list instance until it is more than 2 seconds old. Callers get
        /// that shared instance rather than a copy made here.
        /// </summary>
        private List<NetCard> CurrentNetCards()
        {
            if (_netCardsCache == null || (DateTime.UtcNow - _netCardsAt).TotalSeconds > 2.0)
            {
                _netCardsCache = NetCards.List();
                _netCardsAt = DateTime.UtcNow;
                try
                {
                    // Among adapters that are up and have a gateway, the default is the one with
                    // the lowest IPv4 Total4 metric. Adapters without IPv4 metrics sort last via
                    // long.MaxValue but can still win if they are the only candidates. For
                    // example, totals 25 and 35 pick the 25 card. If reading metrics throws, there
                    // is no default.
                    var metrics = NicMetrics.Read();
                    _defaultCardName = _netCardsCache
                        .Where(c => c.Up && c.HasGateway)
                        .OrderBy(c =>
                        {
                            NicMetrics.Current m;
                            return metrics.TryGetValue(c.Name, out m) && m.Has4 ? m.Total4 : long.MaxValue;
                        })
                        .Select(c => c.Name)
                        .FirstOrDefault();
                }
                catch { _defaultCardName = null; }
                // True only when no listed card is usable and NetCards.OtherWayOut() agrees.
                // OtherWayOut is not called at all when some card is usable.
                _otherWayOut = !_netCardsCache.Any(NetCards.Usable) && NetCards.OtherWayOut();
            }
            return _netCardsCache;
        }

        /// <summary>
        /// Returns true, with a tooltip, only when the tile has no usable path. With explicit
        /// choices, one usable choice is enough. Without choices, any usable card or the
        /// other-way-out flag is enough. why names the first choice, or the sole card when exactly
        /// one exists, and otherwise stays null.
        /// </summary>
        private bool TileHasNoNetwork(AppEntry entry, out NetCard why, out string tip)
        {
            why = null;
            tip = null;
            var cards = CurrentNetCards();
            var want = NetCards.Chosen(entry, cards);
            IEnumerable<NetCard> involved;
            if (want.Count > 0)
            {
                if (want.Any(NetCards.Usable)) return false;
                why = want[0];
                involved = want;
            }
            else
            {
                if (cards.Any(NetCards.Usable) || _otherWayOut) return false;
                if (cards.Count == 1) why = cards[0];
                involved = cards;
            }
            // The tip lists each involved card with its state, or the "none" text when the list is
            // empty, and adds the locked note for locked entries.
            tip = Loc.T("Main_TileNoNet") +
                  (involved.Any()
                      ? "\n" + string.Join("\n", involved.Select(c => c.Name + " — " + NicStateText(c)))
                      : "\n" + Loc.T("Main_NicNone")) +
                  (entry.LockNic ? "\n\n" + Loc.T("Main_NicLockedTip") : "");
            return true;
        }
        /// <summary>
        /// Returns alternative wordings for why the card gives no network, starting with one that
        /// names the card fully and followed by shorter forms. It returns null for a null card.
        /// </summary>
        private static string[] NoNetWhy(NetCard c)
        {
            if (c == null) return null;
            switch (c.State)
            {
                case NicState.Absent:
                    return new[]
                    {
                        Loc.T("Main_TileNoCard", c.Name),
                        Loc.T("Main_TileNoCard", ShortCardName(c)),
                        Loc.T("Main_TileNoCardShort"),
                    };
                case NicState.Disabled:
                    return new[]
                    {
                        Loc.T("Main_TileCardOff", c.Name),
                        Loc.T("Main_TileCardOffShort"),
                        Loc.T("Main_TileCardOffTiny"),
                    };
                case NicState.NoCable:
                    return new[]
                    {
                        Loc.T("Main_TileNoCable", c.Name),
                        Loc.T("Main_TileNoCableShort"),
                    };
                // Any other state lands here. A name lacking "wi-fi" or "wifi" (case-insensitive)
                // gets a variant naming it; a name containing either gets only the short text.
                default:
                    if (c.Name.IndexOf("wi-fi", StringComparison.OrdinalIgnoreCase) < 0 &&
                        c.Name.IndexOf("wifi", StringComparison.OrdinalIgnoreCase) < 0)
                        return new[]
                        {
                            Loc.T("Main_TileNoWifi", c.Name),
                            Loc.T("Main_TileNoWifiShort"),
                        };
                    return new[] { Loc.T("Main_TileNoWifiShort") };
            }
        }

        /// <summary>
        /// True only for exactly one name that matches a non-empty default name, ignoring case.
        /// Null input counts as empty and gives false.
        /// </summary>
        private bool IsJustDefaultCard(IEnumerable<string> names)
        {
            var list = (names ?? Enumerable.Empty<string>()).ToList();
            return list.Count == 1 &&
                   !string.IsNullOrEmpty(_defaultCardName) &&
                   string.Equals(list[0], _defaultCardName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds nothing when no default name was determined.
        /// </summary>
        private NetCard DefaultCard() =>
            CurrentNetCards().FirstOrDefault(c =>
                string.Equals(c.Name, _defaultCardName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Appends the name's trailing digits to the localized adapter kind. For example, "Ethernet
        /// 12" reversed takes "21", which reversed back gives kind + " 12". A name without trailing
        /// digits gives the kind alone.
        /// </summary>
        private static string ShortCardName(NetCard c)
        {
            string digits = new string((c?.Name ?? "").Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
            string kind = Loc.T(c != null && c.Wireless ? "Main_NicWifi" : "Main_NicEthernet");
            return digits.Length > 0 ? kind + " " + digits : kind;
        }

        /// <summary>
        /// Absent cards show only the absent text; others show kind · state.
        /// </summary>
        private static string NicStateText(NetCard c) =>
            !c.Present ? Loc.T("Main_NicAbsent")
                : Loc.T(c.Wireless ? "Main_NicWifi" : "Main_NicWired") + " · " + NetCards.StateText(c);

        /// <summary>
        /// Unlike the corner chip, this collapses a default-only choice even for locked entries. It
        /// also judges health by Present and Up rather than by the Connected state.
        /// </summary>
        private FrameworkElement MakeNicPlate(AppEntry entry, bool reconnecting)
        {
            var want = NetCards.Chosen(entry, CurrentNetCards());
            if (IsJustDefaultCard(want.Select(c => c.Name)))
                want = new List<NetCard>();
            bool clickable = !reconnecting && _reconnectingId == null;
            string[] names, desc;
            Brush fg;
            PlateTint tint;
            string tip;
            if (want.Count == 0)
            {
                var dc = DefaultCard();
                names = dc != null ? new[] { dc.Name, ShortCardName(dc) } : new[] { Loc.T("Main_NicDefaultShort") };
                desc = dc != null ? new[] { Loc.T("Main_NicDefaultShort") } : new[] { Loc.T("Main_NicPlateCaption"), Loc.T("Main_NicPlateCaptionShort") };
                fg = Theme.TextSecondary;
                tint = PlateTint.Neutral;
                tip = Loc.T("Main_TipPickNic") + "\n" + Loc.T("Main_NicDefaultRow");
            }
            else
            {
                // Green when the first choice is present and up, amber when only a backup is, and
                // red when none is.
                bool top = want[0].Present && want[0].Up;
                bool anyUp = want.Any(c => c.Present && c.Up);
                fg = !anyUp ? Theme.AccentRed : !top ? Theme.AccentAmber : Theme.AccentGreen;
                tint = !anyUp ? PlateTint.Red : !top ? PlateTint.Amber : PlateTint.Green;
                names = new[] { want[0].Name, ShortCardName(want[0]) };
                // With several choices, the caption names the second as the backup, then its short
                // name, then a count. For example, three choices give "+2" as the shortest option.
                desc = want.Count > 1
                    ? new[] { Loc.T("Main_NicBackupOf", want[1].Name), Loc.T("Main_NicBackupOf", ShortCardName(want[1])), "+" + (want.Count - 1) }
                    : new[] { NicStateText(want[0]), Loc.T(want[0].Wireless ? "Main_NicWifi" : "Main_NicWired") };
                tip = Loc.T("Main_TipPickNic") + "\n" +
                      string.Join("\n", want.Select((c, i) => (i + 1) + ". " + c.Name + " — " + NicStateText(c)));
                if (!anyUp) tip += "\n\n" + Loc.T("Main_TipNicDead");
                else if (!top) tip += "\n\n" + Loc.T("Main_TipNicBackup");
            }

            // The clickable layout keeps 17 units less text width to leave room for the chevron
            // column.
            double textWidth = clickable ? 73 : 90;
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var column = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // FitPlateText receives the names array of alternatives, from fullest to shortest,
            // along with the width and font size.
            column.Children.Add(new TextBlock
            {
                Text = FitPlateText(textWidth, 10, names),
                FontSize = 10,
                Foreground = fg,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            column.Children.Add(new TextBlock
            {
                Text = FitPlateText(textWidth, 9.5, desc),
                FontSize = 9.5,
                Foreground = Theme.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            content.Children.Add(column);
            if (clickable)
            {
                var chevron = new SymbolIcon
                {
                    Symbol = SymbolRegular.ChevronDown12,
                    FontSize = 10,
                    Foreground = Theme.AccentGrey,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(chevron, 1);
                content.Children.Add(chevron);
            }

            Brush bg, bd, bgHover, bdHover;
            switch (tint)
            {
                case PlateTint.Green: bg = Theme.PlateGreenBg; bd = Theme.PlateGreenBorder; bgHover = Theme.PlateGreenBgHover; bdHover = Theme.PlateGreenBorderHover; break;
                case PlateTint.Amber: bg = Theme.PlateAmberBg; bd = Theme.PlateAmberBorder; bgHover = Theme.PlateAmberBgHover; bdHover = Theme.PlateAmberBorderHover; break;
                case PlateTint.Red: bg = Theme.PlateRedBg; bd = Theme.PlateRedBorder; bgHover = Theme.PlateRedBgHover; bdHover = Theme.PlateRedBorderHover; break;
                // The neutral tint reuses the general chip and tile hover brushes.
                default: bg = Theme.PlateNeutralBg; bd = Theme.PlateNeutralBorder; bgHover = Theme.ChipBgHover; bdHover = Theme.TileBorderHover; break;
            }

            var plate = new Border
            {
                Height = NicPlateHeight,
                Margin = new Thickness(5, 0, 5, 5 + SpeedStrip),
                Padding = new Thickness(clickable ? 9 : 4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(7),
                Background = bg,
                BorderBrush = bd,
                BorderThickness = new Thickness(1),
                Cursor = clickable ? Cursors.Hand : Cursors.Arrow,
                ToolTip = tip,
                Child = content,
            };
            // Marking the event handled first stops the click from reaching elements behind the
            // plate, even when the plate is not clickable.
            plate.MouseLeftButtonUp += async (s, e) =>
            {
                e.Handled = true;
                if (!clickable) return;
                if (entry.LockNic)
                {
                    await OverlayDialog.MessageAsync(this, Loc.T("Main_NicLockedTitle"),
                        Loc.T("Main_NicLockedMsg", NetCards.Clean(entry.Interfaces).FirstOrDefault() ?? ""),
                        "OK").ConfigureAwait(true);
                    return;
                }
                if (!await LockPrompt.RequireAsync(this, _config).ConfigureAwait(true)) return;
                ShowNicPicker(entry, plate);
            };
            // Hover brushes are swapped only on clickable plates, and leaving restores the tint
            // brushes.
            if (clickable)
            {
                plate.MouseEnter += (s, e) => { plate.Background = bgHover; plate.BorderBrush = bdHover; };
                plate.MouseLeave += (s, e) => { plate.Background = bg; plate.BorderBrush = bd; };
            }
            return plate;
        }
    }
}
