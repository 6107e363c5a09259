/*
 * Builds the per-tile dialogs on the main window: the network-card picker, the speed-history
 * window and the live "who" panel inside it, plus the line that says where a tile's traffic
 * leaves. ShowSpeedHistoryAsync lays out the window, fills it once through ApplySpeedView, then
 * puts the panel from BuildSpeedWho into a placeholder slot and starts a timer that calls
 * RedrawSpeedHistory. The window's Closed event stops both that timer and the panel's own timer.
 * WhoKeep and WhoSweep keep _whoRecent, a per-tile map of connections keyed by connection Id, and
 * publish a fresh _whoNow snapshot on each sweep. The who panel is drawn by a WhoView on a
 * two-second timer, and RenderExit writes its top line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Wpf.Ui.Appearance;


using Wpf.Ui.Controls;

using WinForms = System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;


namespace MihomoLauncher.Views
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Freezing makes the brush immutable, so WPF can share it between elements and threads
        /// without tracking changes.
        /// </summary>
        private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        // the routing table's own ASN file, if a build produced one. null until then.
        private string AsnPath
        {
            // The result depends only on _mihomo being set; this getter does not check whether the
            // file exists.
            get { return _mihomo == null ? null : Path.Combine(_mihomo.WorkDir, "ASN.mmdb"); }
        }

        // The list of cards opens in the card picker (OpenTileNicPicker).
        private void ShowNicPicker(AppEntry entry, FrameworkElement anchor)
        {
            // The VPN picker is closed first so the two popups never show at the same time.
            if (_vpnPicker != null) _vpnPicker.IsOpen = false;
            HookPickerDismiss();

            _netCardsCache = null;      // open it on the cards plugged in now, not the last minute's

            // every card there is now, plus the chosen ones that aren't plugged in, so they can still
            // be put back.
            var current = CurrentNetCards();
            // A copy is taken so that adding absent cards leaves the current list untouched for
            // NetCards.Chosen.
            var all = new List<NetCard>(current);
            // Only absent chosen cards are added, because plugged-in ones are already in the list;
            // e.g. current {Wi-Fi, Ethernet} and chosen {Ethernet, USB} with USB unplugged gives
            // {Wi-Fi, Ethernet, USB}.
            foreach (var m in NetCards.Chosen(entry, current).Where(c => !c.Present)) all.Add(m);

            // The rows, the order and saving them live in OpenTileNicPicker.
            OpenTileNicPicker(entry, all);
        }
        private async Task ShowSpeedHistoryAsync(AppEntry entry)
        {
            // A null entry opens nothing.
            if (entry == null) return;

            // The same 24-hour span is passed to every later RedrawSpeedHistory call, from both
            // the Clear button and the timer.
            const int hours = 24;

            var tabs = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10),
            };

            // Five equal columns of figures, filled in by ApplySpeedView and later by
            // RedrawSpeedHistory.
            var stats = new UniformGrid { Columns = 5, Margin = new Thickness(0, 0, 0, 10) };

            // the card over it, so the chart sits in a rounded tile like everything else on the window.
            var chart = new SpeedDayChart { Height = 220 };

            var chartCard = new Border
            {
                Background = Theme.BadgeNeutralBg,
                BorderBrush = Theme.BadgeNeutralBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 6, 6, 2),
                Child = chart,
            };

            var legend = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            // Adds one legend entry, a 10×10 rounded swatch in the given brush followed by its
            // label, to the legend panel.
            Panel AddLegend(Brush dot, string text)
            {
                var item = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 14, 2),
                };
                item.Children.Add(new Border
                {
                    Width = 10,
                    Height = 10,
                    CornerRadius = new CornerRadius(2),
                    Background = dot,
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                item.Children.Add(new TextBlock
                {
                    Text = text,
                    FontSize = 11.5,
                    Foreground = Theme.TextSecondary,
                });
                legend.Children.Add(item);
                return item;
            }

            // The four speed bands are listed red, amber, green, blue, matching the brushes the
            // chart uses for them.
            AddLegend(Theme.SpeedRed, Loc.T("Main_SpeedLegendRed"));
            AddLegend(Theme.SpeedAmber, Loc.T("Main_SpeedLegendAmber"));
            AddLegend(Theme.SpeedGreen, Loc.T("Main_SpeedLegendGreen"));
            AddLegend(Theme.SpeedBlue, Loc.T("Main_SpeedLegendBlue"));

            // the upload line is a thin dash rather than a block.
            var upItem = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 14, 2),
            };
            // A 10×2 border in place of a square, so it reads as a line.
            upItem.Children.Add(new Border
            {
                Width = 10,
                Height = 2,
                Background = Theme.TextSecondary,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            upItem.Children.Add(new TextBlock
            {
                Text = Loc.T("Main_SpeedLegendUp"),
                FontSize = 11.5,
                Foreground = Theme.TextSecondary,
            });
            legend.Children.Add(upItem);

            // total to the left, the Close button to the right edge.
            var bottom = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            // The star column takes whatever width the buttons leave, so a long total is cut with
            // an ellipsis instead of pushing the buttons off.
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var totalText = new TextBlock
            {
                FontSize = 12.5,
                Foreground = Theme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            bottom.Children.Add(totalText);

            // "Clear" is the danger-styled button, Close the plain one next to it.
            var clearHistory = new Wpf.Ui.Controls.Button
            {
                Content = Loc.T("Main_SpeedClear"),
                Appearance = ControlAppearance.Danger,
                FontSize = 14,
                Padding = new Thickness(20, 8, 20, 8),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Clear goes in first and Close is appended later, once win exists, so Close ends up
            // at the right edge.
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            actions.Children.Add(clearHistory);
            Grid.SetColumn(actions, 1);
            bottom.Children.Add(actions);

            // Declared before the lambdas that capture it; it is assigned before the window is
            // shown, so no click sees it null.
            SpeedWindow win = null;
            var content = new StackPanel();
            content.Children.Add(tabs);
            content.Children.Add(stats);
            content.Children.Add(chartCard);

            content.Children.Add(legend);
            // The who panel is put into this slot later by index (Children[4]), so the order of
            // these Adds must not change.
            content.Children.Add(new ContentControl());                     // "who is online" placeholder, filled below
            content.Children.Add(bottom);

            // The chart, legend, stats and total are filled once before the window exists, so it
            // opens already drawn.
            ApplySpeedView(entry, chart, legend, stats, totalText);

            // The title names the whole-traffic view by AllTrafficName() instead of the entry name
            // when IsAllTraffic is set.
            win = new SpeedWindow(Loc.T("Main_SpeedTitle", entry.IsAllTraffic ? AllTrafficName() : entry.Name), content, false) { Owner = this };
            // After clearing, the same redraw the timer uses runs at once, so the emptied history
            // shows without waiting a tick.
            clearHistory.Click += (s, e) => ClearTileSpeedHistory(win, entry, () => RedrawSpeedHistory(entry, chart, hours, stats, totalText, null));
            var whoHost = (ContentControl)content.Children[4];
            // The panel is embedded (detached false) with nothing selected; stopWho is the action
            // that halts its refresh timer.
            whoHost.Content = BuildSpeedWho(entry, win, false, null, out var stopWho);
            // Without this the who panel's two-second timer would keep running after the window is
            // gone.
            win.Closed += (s, e) => stopWho();

            var close = new Wpf.Ui.Controls.Button { Content = Loc.T("Dlg_Close"), FontSize = 14, Padding = new Thickness(20, 8, 20, 8), VerticalAlignment = VerticalAlignment.Center };
            close.Click += (s, e) => win.Close();
            actions.Children.Add(close);

            // Background priority lets the redraw yield to input and layout work; each tick
            // redraws the whole 24-hour view.
            var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher) { Interval = UiTick };
            timer.Tick += (s, e) => RedrawSpeedHistory(entry, chart, hours, stats, totalText, null);
            timer.Start();
            // A second Closed handler; both this one and the stopWho handler run when the window
            // closes.
            win.Closed += (s, e) =>
            {
                timer.Stop();
            };
            win.Show();

            // Awaiting an already completed task means the method finishes synchronously once the
            // window is shown.
            await Task.CompletedTask.ConfigureAwait(true);
        }

        // Records one connection a tile's who panel saw on this refresh, with its current speeds.
        private void WhoKeep(string tile, MihomoController.ConnStat c, double down, double up, DateTime now)
        {
            // The per-tile map is created on first use, with ordinal comparison of connection Ids.
            if (!_whoRecent.TryGetValue(tile, out var per))
                _whoRecent[tile] = per = new Dictionary<string, WhoConn>(StringComparer.Ordinal);

            // An existing record is reused, so a connection that was marked closed and shows up
            // again comes back live.
            if (!per.TryGetValue(c.Id, out var k))
                per[c.Id] = k = new WhoConn();

            k.C = c;
            k.Down = down;
            k.Up = up;
            // The timestamp must be the same now later passed to WhoSweep, which treats Seen >=
            // now as seen on this refresh.
            k.Seen = now;
            k.Closed = false;
        }

        // Marks connections this refresh didn't see as closed, forgets those gone longer than
        // WhoKeepClosed, and rebuilds _whoNow from what is left.
        private void WhoSweep(DateTime now)
        {
            // The new map is built aside and swapped in at the end, so _whoNow is replaced as a
            // whole rather than edited in place.
            var fresh = new Dictionary<string, List<WhoConn>>(StringComparer.Ordinal);
            // Keys are copied with ToList because the loop removes entries; changing a dictionary
            // while enumerating it throws InvalidOperationException.
            foreach (var tile in _whoRecent.Keys.ToList())
            {
                var per = _whoRecent[tile];
                foreach (var id in per.Keys.ToList())
                {
                    var k = per[id];
                    // A record kept with this same timestamp counts as live and is left as it is.
                    if (k.Seen >= now) continue;   // this refresh saw it
                    // If WhoKeepClosed were 10 s, a record last seen 12 s ago is dropped here,
                    // while one seen 3 s ago is only marked closed below.
                    if (now - k.Seen > WhoKeepClosed) { per.Remove(id); continue; }   // been gone too long, forget it

                    // Closed connections stay listed with zero speeds until they age out, so they
                    // do not vanish from the panel at once.
                    k.Closed = true;
                    k.Down = 0;
                    k.Up = 0;
                }
                // A tile with no records left is dropped entirely; otherwise its values are copied
                // into a list after this sweep's removals.
                if (per.Count == 0) _whoRecent.Remove(tile); else fresh[tile] = per.Values.ToList();
            }
            _whoNow = fresh;
            // Marks that at least one sweep has run.
            _whoMeasured = true;
        }

        // The who panel: the exit line on top, programs on the left, remote addresses on the right.
        private UIElement BuildSpeedWho(AppEntry entry, Window win, bool detached, string initialSelected, out Action stop)
        {
            // The panel's logic (rendering, selection, column fitting) lives in WhoView.
            var view = new WhoView { owner = this, win = win, entry = entry, selected = initialSelected };
            // Exit line text; RenderExit fills it with inline runs.
            var exitText = new TextBlock
            {
                FontSize = 12.5,
                Foreground = Theme.TextSecondary,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var exitPane = Pane(exitText, new Thickness(10, 7, 10, 7));
            // The top gap is only used when the panel sits under the chart, not in its own window.
            exitPane.Margin = new Thickness(0, detached ? 0 : 10, 0, 0);
            DockPanel.SetDock(exitPane, Dock.Top);

            var leftHead = PaneTitle();
            DockPanel.SetDock(leftHead, Dock.Top);
            // Program table columns: the name takes the spare width, then a 64-pixel download
            // column and the gutter.
            var progCols = new[] { new GridLength(1, GridUnitType.Star), new GridLength(64), new GridLength(Gutter) };
            var progDock = new DockPanel();
            var progHeader = HeaderRow(progCols, 1, new[] { Loc.T("Main_WhoColProgram"), Loc.T("Main_WhoColDown") });
            DockPanel.SetDock(progHeader, Dock.Top);
            progDock.Children.Add(progHeader);
            var progBody = new StackPanel();
            var progScroll = ScrollBox(progBody, !detached);
            progDock.Children.Add(progScroll);
            // In the detached panel the scroller is wrapped by StripedUnder, and view.progStripes
            // is only set in that case.
            if (detached)
            {
                progDock.Children.Remove(progScroll);
                progDock.Children.Add(StripedUnder(progScroll, out view.progStripes));
            }
            var leftPane = Pane(new DockPanel { Children = { leftHead, progDock } }, new Thickness(6));

            var rightHead = PaneTitle();
            var rightTop = new DockPanel();
            DockPanel.SetDock(rightTop, Dock.Top);
            // The detach button exists only in the embedded panel; clicking it runs
            // view.OnTileWhoClick.
            if (!detached)
            {
                var icon = new SymbolIcon
                {
                    Symbol = (SymbolRegular)0xF583,
                    FontSize = 16,
                    Foreground = Theme.TextSecondary,
                };
                var detach = new Border
                {
                    Width = 28,
                    Height = 24,
                    CornerRadius = new CornerRadius(5),
                    Background = Brushes.Transparent,
                    Margin = new Thickness(4, 0, 2, 4),
                    Cursor = Cursors.Hand,
                    ToolTip = Loc.T("Main_WhoDetachTip"),
                    Child = icon,
                };
                // Hover swaps the background and icon colour, and MouseLeave restores both.
                detach.MouseEnter += (s, e) =>
                {
                    detach.Background = Theme.ChipBgHover;
                    icon.Foreground = Theme.TextPrimary;
                };
                detach.MouseLeave += (s, e) =>
                {
                    detach.Background = Brushes.Transparent;
                    icon.Foreground = Theme.TextSecondary;
                };
                DockPanel.SetDock(detach, Dock.Right);
                detach.MouseLeftButtonUp += view.OnTileWhoClick;
                rightTop.Children.Add(detach);
            }
            rightTop.Children.Add(rightHead);

            // Seven address columns: address, place and network at fixed widths, a star spacer
            // with a blank header, download, upload and the gutter.
            var addrCols = new[]
            {
                new GridLength(160), new GridLength(160), new GridLength(120), new GridLength(1, GridUnitType.Star),
                new GridLength(58), new GridLength(52), new GridLength(Gutter),
            };
            var addrDock = new DockPanel();
            var addrHeader = HeaderRow(addrCols, 4, new[]
            {
                Loc.T("Main_WhoColAddr"), Loc.T("Main_WhoColWhere"), Loc.T("Main_WhoColIsp"), "",
                Loc.T("Main_WhoColDown"), Loc.T("Main_WhoColUp"),
            });
            DockPanel.SetDock(addrHeader, Dock.Top);
            addrDock.Children.Add(addrHeader);
            var addrBody = new StackPanel();
            var addrScroll = ScrollBox(addrBody, !detached);
            addrDock.Children.Add(addrScroll);
            if (detached)
            {
                addrDock.Children.Remove(addrScroll);
                addrDock.Children.Add(StripedUnder(addrScroll, out view.addrStripes));
            }

            // This text shares the Grid cell with addrDock, so it draws over the address table.
            var empty = new TextBlock
            {
                FontSize = 12.5,
                Foreground = Theme.TextSecondary,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20, 0, 20, 0),
                LineHeight = 20,
            };
            var addrArea = new Grid();
            addrArea.Children.Add(addrDock);
            addrArea.Children.Add(empty);
            var rightPane = Pane(new DockPanel { Children = { rightTop, addrArea } }, new Thickness(6));

            var panes = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            // Fixed 250-pixel program pane, a 10-pixel gap, and the address pane taking the rest.
            panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            panes.Children.Add(leftPane);
            Grid.SetColumn(rightPane, 2);
            panes.Children.Add(rightPane);

            // exitPane is docked to the top and panes, as the last child, fills the space left.
            var root = new DockPanel();
            root.Children.Add(exitPane);
            root.Children.Add(panes);

            // The who panel refreshes every two seconds, separately from the chart timer.
            var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(2) };
            // Every control and empty row list is handed to the WhoView, which reuses and grows
            // those lists as rows are rendered.
            view.exitText = exitText; view.leftHead = leftHead; view.rightHead = rightHead; view.empty = empty;
            view.progScroll = progScroll; view.progHeader = progHeader; view.progBody = progBody; view.progCols = progCols;
            view.progRows = new List<Border>(); view.progName = new List<TextBlock>(); view.progSub = new List<TextBlock>(); view.progDown = new List<TextBlock>();
            view.addrScroll = addrScroll; view.addrHeader = addrHeader; view.addrBody = addrBody; view.addrCols = addrCols;
            view.aRows = new List<Border>(); view.aGrids = new List<Grid>(); view.aHost = new List<TextBlock>(); view.aIp = new List<TextBlock>();
            view.aCc = new List<Border>(); view.aCcText = new List<TextBlock>(); view.aPlace = new List<TextBlock>(); view.aIsp = new List<TextBlock>();
            view.aDown = new List<TextBlock>(); view.aUp = new List<TextBlock>();
            // Each text column wants its widest text and never goes below these widths.
            view.want = new double[3]; view.least = new double[] { 110, 90, 70 };
            view.timer = timer;
            // refresh points at the same Render that the initial draw calls.
            view.refresh = view.Render;
            progScroll.ScrollChanged += view.OnProgScrollChanged;
            addrScroll.ScrollChanged += view.OnAddrScrollChanged;
            addrScroll.SizeChanged += view.OnAddrSizeChanged;
            timer.Tick += view.OnTick;
            // Rendering once now keeps the panel from sitting empty for the first two seconds.
            view.Render();
            timer.Start();
            // The caller owns this stop action and must call it when the host window closes.
            stop = view.StopTimer;
            return root;
        }

        // Writes where the tile's traffic leaves: blocked, through a VPN slot, or through a card,
        // with the exit address, its place and its network where they are known.
        private void RenderExit(AppEntry e, TextBlock tb)
        {
            string how;
            string ip = "";
            string place = "";
            string org = "";
            string cc = "";

            // The checks run in order of precedence: blocked, then an assigned VPN slot, then a
            // VPN that is needed but not assigned, then a network card.
            if (e.Block)
            {
                how = Loc.T("Main_WhoBlocked");
            }
            else if (_assignment.TryGetValue(e.Id, out var slot) && slot != null)
            {
                // info may be missing, in which case the label falls back to the slot key and the
                // server stays empty.
                _proxySlot.TryGetValue(slot, out var info);
                how = Loc.T("Main_WhoViaVpn", info?.Name ?? slot);
                var server = info?.Server ?? "";
                ip = server;
                // Only a literal IP is looked up; a hostname shows as the address but leaves the
                // country, place and network empty.
                if (IPAddress.TryParse(server, out _))
                {
                    var geo = GeoIpService.Lookup(ip);
                    cc = geo?.IsoCode ?? "";
                    place = GeoIpService.PlaceOf(geo);
                    org = GeoIpService.OrgOf(ip, AsnPath);
                }
                // If the lookup gave no place, the place stored for the slot in _proxyGeo is used.
                if (place.Length == 0 && _proxyGeo.TryGetValue(slot, out var where)) place = where ?? "";
            }
            else if (e.RequiresVpn)
            {
                how = Loc.T("Main_WhoVpnOff");
            }
            else
            {
                var chosen = NetCards.Chosen(e, CurrentNetCards());
                // A choice counts as pinned only if it is not just the default card; e.g. chosen
                // [Ethernet] where Ethernet is the default is not pinned and reads as via the
                // default card.
                bool pinned = chosen.Count > 0 && !IsJustDefaultCard(chosen.Select(c => c.Name));
                // A pinned tile uses the first chosen card that is both present and up, so the
                // order of the chosen list decides the fallback.
                var card = pinned ? chosen.FirstOrDefault(c => c.Present && c.Up) : DefaultCard();
                if (card == null)
                {
                    // With no usable pinned card, every chosen name is listed, joined by ›, in the
                    // card-down message.
                    how = pinned
                        ? Loc.T("Main_WhoCardDown", string.Join(" › ", chosen.Select(c => c.Name)))
                        : Loc.T("Main_WhoDirect");
                }
                else
                {
                    how = Loc.T(pinned ? "Main_WhoViaCard" : "Main_WhoViaDefault", card.Name);
                    // Address details come only from a cached _nicIp result that succeeded;
                    // otherwise only the card name is shown.
                    if (_nicIp.TryGetValue(card.Name, out var r) && r != null && r.Ok)
                    {
                        ip = r.Ip;
                        cc = GeoIpService.Lookup(ip)?.IsoCode ?? "";
                        place = PlaceOf(r);
                        org = r.Org ?? "";
                        // When the cached result has no network name, the ASN file is asked for
                        // the IP instead.
                        if (org.Length == 0) org = GeoIpService.OrgOf(ip, AsnPath);
                    }
                }
            }

            // The inlines are cleared first because this runs on every refresh of the same
            // TextBlock.
            tb.Inlines.Clear();
            tb.Inlines.Add(new Run(Loc.T("Main_WhoExit") + " "));
            tb.Inlines.Add(new Run(how) { Foreground = Theme.TextPrimary, FontWeight = FontWeights.SemiBold });
            // Each later piece is added only when it has text, with a dot separator before it, so
            // missing data leaves no empty separators.
            if (ip.Length > 0)
            {
                tb.Inlines.Add(new Run("  ·  "));
                tb.Inlines.Add(new Run(ip) { Foreground = Theme.TextPrimary, FontFamily = WhoMono });
            }
            if (place.Length > 0 || cc.Length > 0)
            {
                tb.Inlines.Add(new Run("  ·  "));
                if (cc.Length > 0)
                {
                    // The country badge is a UI element, so it is wrapped in an InlineUIContainer
                    // and centred on the text baseline.
                    var badge = CountryBadge(cc);
                    badge.Margin = new Thickness(0, 0, 5, 0);
                    tb.Inlines.Add(new InlineUIContainer(badge) { BaselineAlignment = BaselineAlignment.Center });
                }
                tb.Inlines.Add(new Run(place));
            }
            if (org.Length > 0)
            {
                tb.Inlines.Add(new Run("  ·  " + org));
            }
        }
    }
}
