/*
 * Builds several parts of the main window's UI directly in code: an "add rule" tile with a hover
 * highlight, an inline text box for renaming a tab, a progress setter for update downloads, a
 * popup for choosing and ordering a tile's network cards, and the speed statistics views. Each
 * builder creates WPF elements and wires lambdas that capture local state, such as the rename's
 * done flag, the picker's order list or the selected hour range, so that state lives only as long
 * as those elements. The network-card picker edits a copy of entry.Interfaces. It writes the order
 * back, saves the config and reapplies routing only when the popup closes with a changed order.
 * RedrawSpeedHistory is shared by ApplySpeedView and RunSpeedWindow, and RunSpeedWindow calls it
 * again on every DispatcherTimer tick until its window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using WpfUi = Wpf.Ui.Controls;

namespace MihomoLauncher.Views
{
    public partial class MainWindow : WpfUi.FluentWindow
    {
        /// <summary>Плитка «+ Добавить правило»: клик добавляет новое правило; при наведении
        /// проявляется фон, рамка и кольцо вокруг плюса становятся зелёными, надпись — светлее.</summary>
        private Border MakeAddPlus()
        {
            // Hover-only background. It stays invisible at Opacity 0 until SetTileState raises it,
            // and hit testing is off so clicks go through to the grid.
            var fill = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = MihomoLauncher.Services.Theme.ChipBgHover,
                Opacity = 0,
                IsHitTestVisible = false,
            };
            // The rounded outline is a separate shape so its stroke can be recoloured on hover
            // without touching the outer Border.
            var frame = new System.Windows.Shapes.Rectangle
            {
                RadiusX = 8, RadiusY = 8,
                Fill = System.Windows.Media.Brushes.Transparent,
                Stroke = MihomoLauncher.Services.Theme.TileBorder, StrokeThickness = 1,
                IsHitTestVisible = false,
            };
            var ring = new Ellipse
            {
                Width = 24, Height = 24,
                Stroke = MihomoLauncher.Services.Theme.TileBorder, StrokeThickness = 1.5,
                IsHitTestVisible = false,
            };
            var plus = new TextBlock
            {
                Text = "+", FontSize = 16, Foreground = MihomoLauncher.Services.Theme.TextMuted,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            var label = new TextBlock
            {
                Text = MihomoLauncher.Services.Loc.T("Main_TileAddRule"),
                FontSize = 13.5, Foreground = MihomoLauncher.Services.Theme.TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The ring and the plus share one 24x24 cell, which centres the plus inside the ring.
            var mark = new Grid { Width = 24, Height = 24, Children = { ring, plus } };
            var markAndLabel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            markAndLabel.Children.Add(mark);
            // An empty 8-pixel-wide TextBlock works as a spacer between the mark and the label.
            markAndLabel.Children.Add(new TextBlock { Width = 8 });
            markAndLabel.Children.Add(label);
            // A Transparent background, unlike a null one, makes the whole 38-pixel strip
            // hit-testable. MouseDown, MouseEnter and MouseLeave then fire over empty space as
            // well as over the glyphs.
            var grid = new Grid
            {
                Height = 38,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Background = System.Windows.Media.Brushes.Transparent,
                Children = { fill, frame, markAndLabel },
            };
            // With handledEventsToo false, a MouseDown already handled by a child is ignored.
            // Setting Handled here stops the click from bubbling to the tile's parents.
            grid.AddHandler(UIElement.MouseDownEvent,
                new MouseButtonEventHandler((_, e) => { e.Handled = true; AddRuleFromTile(); }),
                handledEventsToo: false);
            // Подсветка при наведении: фон, рамка, кольцо и текст.
            void SetTileState(bool hot)
            {
                // Keeps no state between calls. Every call sets all four elements, so enter and
                // leave cannot drift apart.
                fill.Opacity = hot ? 0.55 : 0;
                var brush = hot ? MihomoLauncher.Services.Theme.TileBorderHover
                                : MihomoLauncher.Services.Theme.TileBorder;
                ring.Stroke  = brush;
                frame.Stroke = brush;
                plus.Foreground  = hot ? MihomoLauncher.Services.Theme.AccentGreen
                                       : MihomoLauncher.Services.Theme.TextMuted;
                label.Foreground = hot ? MihomoLauncher.Services.Theme.TextSecondary
                                       : MihomoLauncher.Services.Theme.TextMuted;
            }
            grid.MouseEnter += (s, e) => SetTileState(true);
            grid.MouseLeave += (s, e) => SetTileState(false);
            // The outer Border fixes the tile at 168x38 and supplies the hand cursor for the whole
            // area.
            return new Border { Width = 168, Height = 38, Cursor = Cursors.Hand, Child = grid };
        }

        /// <summary>Поле переименования вкладки: Enter, потеря фокуса, клик мимо или уход из окна —
        /// сохранить; Esc — отмена.</summary>
        private TextBox BeginTabRename(TileTab t)
        {
            // Starts from the tab's current name as TileTabs.NameOf reports it.
            var box = new TextBox { Text = TileTabs.NameOf(t), MinWidth = 80, FontSize = 13 };
            // Several triggers can fire for one edit, so only the first Commit does anything. For
            // example, Enter commits, and if the box then loses keyboard focus, that second Commit
            // returns early.
            bool done = false;
            // Starts as null because Commit, declared before the assignment, captures this
            // variable to unsubscribe it.
            MouseButtonEventHandler outside = null;

            void Commit(bool keep)
            {
                if (done) return;
                done = true;
                // Removes the window-level handlers so they do not outlive the box. Removing a
                // handler that was never added, because Loaded never ran, has no effect.
                PreviewMouseDown -= outside;
                Deactivated -= OnDeactivated;
                _tabRenaming = null;
                // A null Text counts as empty. Trimming means "  Work  " is compared as "Work".
                string name = (box.Text ?? "").Trim();
                // Saves only when keeping, the name is non-empty and it differs from the current
                // one. An empty or whitespace-only name leaves the old name in place.
                if (keep && name.Length > 0 && name != TileTabs.NameOf(t))
                {
                    string old = TileTabs.NameOf(t);
                    t.Name = name;
                    // SaveTabs gets a log line with the old and new names, and this branch returns
                    // without calling RenderTabs itself.
                    SaveTabs("Вкладки: «" + old + "» → «" + name + "».", false);
                    return;
                }
                // Escape, an empty name or an unchanged name reach this line and redraw the tabs
                // without saving.
                RenderTabs();
            }
            void OnDeactivated(object s, EventArgs e) => Commit(true);

            outside = (s, e) =>
            {
                // Clicks whose source IsInside reports as within the box are ignored, so the user
                // can place the caret without ending the edit.
                if (e.OriginalSource is DependencyObject d && IsInside(d, box)) return;
                Commit(true);
            };
            box.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) { e.Handled = true; Commit(true); return; }
                if (e.Key == Key.Escape) { e.Handled = true; Commit(false); }
            };
            box.LostKeyboardFocus += (s, e) => Commit(true);
            // Window handlers are attached only once the box is loaded. The done check covers an
            // edit already committed before Loaded ran. SelectAll makes typing replace the old
            // name.
            box.Loaded += (s, e) =>
            {
                if (done) return;
                PreviewMouseDown += outside;
                Deactivated += OnDeactivated;
                box.Focus();
                box.SelectAll();
            };
            return box;
        }

        /// <summary>Прогресс загрузки обновления; отрицательное значение — неопределённый прогресс.</summary>
        private void SetUpdateProgress(int percent)
        {
            // BeginInvoke queues the update on the UI thread without waiting, so a background
            // download thread can call this.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Any negative value, such as -1, switches to indeterminate mode and leaves Value
                // untouched.
                if (percent < 0)
                {
                    UpdateBar.IsIndeterminate = true;
                    return;
                }
                UpdateBar.IsIndeterminate = false;
                // Percent is not clamped here. WPF's ProgressBar coerces Value into its
                // Minimum..Maximum range.
                UpdateBar.Value = percent;
            }));
        }

        /// <summary>Выбор сетевых карт плитки: квадрат с номером задаёт очерёдность (клик —
        /// добавить/убрать), клик по строке — только эта карта. Сохранение и применение —
        /// при закрытии списка.</summary>
        private void OpenTileNicPicker(AppEntry entry, List<NetCard> all)
        {
            // A null Interfaces list is treated as empty. original is kept only for comparison on
            // close, and order is the working copy that clicks change.
            var original = new List<string>(entry.Interfaces ?? new List<string>());
            var order = new List<string>(original);
            var list = new StackPanel();
            var shell = new Border
            {
                Background = Theme.CardBg,
                BorderBrush = Theme.PickerBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(6),
                Focusable = true,
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 420, Content = list },
            };
            // The dimming sheet is added only when the window content is a Grid. Math.Max keeps
            // the spans at least 1, because a grid with no explicit row or column definitions
            // reports a count of 0.
            var rootGrid = Content as Grid;
            var sheet = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)) };
            if (rootGrid != null)
            {
                Grid.SetRowSpan(sheet, Math.Max(1, rootGrid.RowDefinitions.Count));
                Grid.SetColumnSpan(sheet, Math.Max(1, rootGrid.ColumnDefinitions.Count));
                rootGrid.Children.Add(sheet);
            }
            // StaysOpen false closes the popup on a click outside it. Every way of closing goes
            // through the Closed handler below.
            var popup = new Popup
            {
                Child = shell,
                PlacementTarget = this,
                Placement = PlacementMode.Center,
                StaysOpen = false,
                AllowsTransparency = true,
            };

            // Rebuild throws away and recreates every row from order, so rank numbers stay
            // consecutive after a card is removed.
            void Rebuild()
            {
                list.Children.Clear();
                if (all.Count == 0)
                    list.Children.Add(new TextBlock
                    {
                        Text = MihomoLauncher.Services.Loc.T("Main_NicNone"),
                        FontSize = 12.5, Foreground = Theme.TextMuted, Margin = new Thickness(10, 6, 10, 6),
                    });
                foreach (var card in all)
                {
                    // rank is the 1-based position in order, matched without regard to case, and 0
                    // means not chosen. For example, with order [Ethernet, Wi-Fi], card "wi-fi"
                    // gets index 1 and rank 2.
                    int rank = order.FindIndex(n => string.Equals(n, card.Name, StringComparison.OrdinalIgnoreCase)) + 1;
                    var row = new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        },
                    };
                    // Квадрат с номером очерёдности карты (пусто — карта не выбрана).
                    var box = new Border
                    {
                        Width = 24, Height = 24, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1),
                        Background = rank > 0 ? Theme.AccentBlue : Brushes.Transparent,
                        BorderBrush  = rank > 0 ? Theme.AccentBlue : Theme.PickerBorder,
                        Margin = new Thickness(0, 0, 10, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = rank > 0 ? rank.ToString() : "",
                            FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                        },
                    };
                    row.Children.Add(box);
                    // Copies the name into a local for the click lambdas below.
                    string name = card.Name;
                    box.Cursor = Cursors.Hand;
                    box.ToolTip = MihomoLauncher.Services.Loc.T("Main_NicBoxTip");
                    // Remembers the brushes so MouseLeave can restore them after the hover tint.
                    var boxBg = box.Background;
                    var boxBd = box.BorderBrush;
                    // Falls back to DodgerBlue when Theme.AccentBlue is null.
                    var blue = Theme.AccentBlue?.Color ?? Colors.DodgerBlue;
                    box.MouseEnter += (s, a) =>
                    {
                        box.BorderBrush = Theme.AccentBlue;
                        box.BorderThickness = new Thickness(2);
                        // The hover tint is strong (alpha 204) on a chosen card and faint (alpha
                        // 64) on an unchosen one.
                        box.Background = new SolidColorBrush(Color.FromArgb(rank > 0 ? (byte)204 : (byte)64, blue.R, blue.G, blue.B));
                    };
                    box.MouseLeave += (s, a) =>
                    {
                        box.BorderBrush = boxBd;
                        box.BorderThickness = new Thickness(1);
                        box.Background = boxBg;
                    };
                    // Toggles the card. A chosen card is removed and later cards move up one rank,
                    // while an unchosen card is appended last. For example, [A, B, C] after a
                    // click on B becomes [A, C], and C is now ranked 2.
                    box.MouseLeftButtonUp += (s, a) =>
                    {
                        a.Handled = true;
                        int at = order.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                        if (at >= 0) order.RemoveAt(at);
                        else order.Add(name);
                        Rebuild();
                    };

                    var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    var head = new StackPanel { Orientation = Orientation.Horizontal };
                    head.Children.Add(new TextBlock
                    {
                        Text = card.Name, FontSize = 13,
                        FontWeight = rank > 0 ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = Theme.TextPrimary, VerticalAlignment = VerticalAlignment.Center,
                    });
                    // The badge is shown beside the card whose name matches _defaultCardName,
                    // ignoring case.
                    if (string.Equals(card.Name, _defaultCardName, StringComparison.OrdinalIgnoreCase))
                        head.Children.Add(new Border
                        {
                            Background = Theme.BadgeNeutralBg, BorderBrush = Theme.BadgeNeutralBorder,
                            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                            Padding = new Thickness(6, 0, 6, 1), Margin = new Thickness(8, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Child = new TextBlock
                            {
                                Text = MihomoLauncher.Services.Loc.T("Main_NicDefaultShort"),
                                FontSize = 10.5, Foreground = Theme.BadgeNeutralText,
                            },
                        });
                    text.Children.Add(head);
                    Brush stateBrush;
                    // Connected uses the muted colour, Disabled and Absent use NicOff, and every
                    // other state uses NicTrouble.
                    switch (card.State)
                    {
                        case NicState.Connected:
                            stateBrush = Theme.TextMuted;
                            break;
                        case NicState.Disabled:
                        case NicState.Absent:
                            stateBrush = Theme.NicOff;
                            break;
                        default:
                            stateBrush = Theme.NicTrouble;
                            break;
                    }
                    text.Children.Add(new TextBlock
                    {
                        Text = NicStateText(card) + (string.IsNullOrEmpty(card.Description) ? "" : " · " + card.Description),
                        FontSize = 11, Foreground = stateBrush,
                        TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300,
                    });
                    Grid.SetColumn(text, 1);
                    row.Children.Add(text);
                    // A click on the row itself replaces the whole order with only this card and
                    // closes the popup, so the Closed handler saves that single choice.
                    var line = NicNameWrap(row, false, () =>
                    {
                        order.Clear();
                        order.Add(name);
                        popup.IsOpen = false;
                    });
                    text.ToolTip = MihomoLauncher.Services.Loc.T("Main_NicRowTip");
                    list.Children.Add(line);
                }
            }

            Rebuild();
            // Escape and Enter both only close the popup. The Closed handler then keeps whatever
            // order is set, so Escape does not undo changes.
            shell.KeyDown += (s, a) =>
            {
                if (a.Key == Key.Escape || a.Key == Key.Return)
                {
                    popup.IsOpen = false;
                    a.Handled = true;
                }
            };
            // The shell is Focusable, and focusing it on open lets its KeyDown receive Escape and
            // Enter.
            popup.Opened += (s, a) => shell.Focus();
            popup.Closed += async (s, a) =>
            {
                if (rootGrid != null) rootGrid.Children.Remove(sheet);
                // Clears _vpnPicker only if it still refers to this popup, so a picker opened
                // later is not forgotten.
                if (_vpnPicker == popup) _vpnPicker = null;
                FlushPickerRebuild();
                // When IsJustDefaultCard accepts the order, it is stored as an empty list, which
                // the log below reports as the default chosen by Windows.
                if (IsJustDefaultCard(order)) order.Clear();
                // The comparison ignores case but not position, so [A, B] against [B, A] still
                // counts as a change and is saved.
                if (order.SequenceEqual(original, StringComparer.OrdinalIgnoreCase)) return;
                entry.Interfaces = new List<string>(order);
                // entry.Interfaces is already updated in memory. A failed save is only logged, and
                // routing is still applied.
                try { AppConfigStore.Save(_config); }
                catch (Exception ex) { Log.Error("tile-pick-nic-save", ex); }
                Log.Info("Плитка «" + entry.Name + "»: сетевые карты — "
                    + (order.Count == 0 ? "по умолчанию (выбирает Windows)." : string.Join(" › ", order) + "."));
                // ConfigureAwait(true) resumes on the dispatcher thread, so RebuildTiles runs
                // where UI elements may be touched.
                await ApplyTileRoutingAsync(entry, "сетевые карты плитки").ConfigureAwait(true);
                RebuildTiles();
            };
            // Registered before opening, so other code can see the picker while it is open.
            _vpnPicker = popup;
            popup.IsOpen = true;
        }

        /// <summary>Окно скорости: график за hours часов, плитки «сейчас · пик · средняя · скачано ·
        /// отдано» и итог за всё время ведения истории. Легенда (если передана) видна, когда есть что
        /// объяснять.</summary>
        private void RedrawSpeedHistory(AppEntry e, SpeedDayChart chart, int hours, System.Windows.Controls.Primitives.UniformGrid stats, TextBlock totalText, Panel legend)
        {
            // Converts the hour range to minutes, the span SpeedHistory.Get and chart.Set take.
            int min = hours * 60;
            var buckets = SpeedHistory.Get(e.Id, min);
            // The two trailing arguments depend on the range: 24 hours gives (5, 180), 6 hours
            // gives (2, 60), and any other value, including 1, gives (1, 10).
            chart.Set(buckets, min, hours == 24 ? 5 : hours == 6 ? 2 : 1, hours == 24 ? 180 : hours == 6 ? 60 : 10);
            // Uses the first element of the entry's _speedNow array, or 0 when the entry has none.
            var speedNow = _speedNow.TryGetValue(e.Id, out var v) ? v[0] : 0;
            // Picks the bucket with the highest PeakDown. With no buckets it is null, and the peak
            // cell shows a dash.
            var peak = buckets.OrderByDescending(b => b.PeakDown).FirstOrDefault();
            // The average divides the summed Down by the summed Count. For example, Down 600 over
            // Count 60 passes 10 to Mbit, and a count of 0 shows a dash.
            double count = buckets.Sum(b => b.Count);
            double totalDown = buckets.Sum(b => b.Down);
            double totalUp = buckets.Sum(b => b.Up);

            stats.Children.Clear();
            // speedNow * 8 / 1,000,000 converts bytes to megabits. Only values of at least 0.005
            // get a speed colour. For example, 625 gives 0.005 and is coloured, while 600 gives
            // 0.0048 and is not.
            stats.Children.Add(NicStatCell(MihomoLauncher.Services.Loc.T("Main_SpeedNow"), Mbit(speedNow), MihomoLauncher.Services.Loc.T("Main_SpeedMbit"),
                speedNow * 8 / 1_000_000.0 >= 0.005 ? SpeedBrush(speedNow * 8 / 1_000_000.0) : null));
            // The peak's time comes from its bucket minute, shown in local time as HH:mm.
            stats.Children.Add(NicStatCell(MihomoLauncher.Services.Loc.T("Main_SpeedPeak"), peak == null ? "—" : Mbit(peak.PeakDown),
                peak == null ? "" : "· " + SpeedHistory.TimeOf(peak.Minute).ToLocalTime().ToString("HH:mm"), null));
            stats.Children.Add(NicStatCell(MihomoLauncher.Services.Loc.T("Main_SpeedAvgLong"), count > 0 ? Mbit(totalDown / count) : "—",
                MihomoLauncher.Services.Loc.T("Main_SpeedMbit"), null));
            stats.Children.Add(NicStatCell(MihomoLauncher.Services.Loc.T("Main_SpeedDown"), FormatBytes(totalDown), "", null));
            stats.Children.Add(NicStatCell(MihomoLauncher.Services.Loc.T("Main_SpeedUp"), FormatBytes(totalUp), "", null));

            // Скачано/отдано — всего за время ведения истории: одна строка под блоком.
            var tot = SpeedHistory.GetTotal(e.Id);
            // Shows the start time and the downloaded and uploaded totals over the whole history,
            // or the "none" text when GetTotal returns null.
            totalText.Text = tot != null
                ? MihomoLauncher.Services.Loc.T("Main_SpeedTotal", SpeedHistory.TimeOf(tot.Since).ToLocalTime().ToString("dd.MM.yyyy HH:mm")) + "\n"
                  + MihomoLauncher.Services.Loc.T("Main_SpeedTotalDown", FormatBytes(tot.Down)) + "\n"
                  + MihomoLauncher.Services.Loc.T("Main_SpeedTotalUp", FormatBytes(tot.Up))
                : MihomoLauncher.Services.Loc.T("Main_SpeedTotalNone");
            // Only ApplySpeedView passes a legend. The legend is hidden while the chosen range has
            // no buckets.
            if (legend != null) legend.Visibility = buckets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Первая отрисовка окна скорости плитки: сутки.</summary>
        private void ApplySpeedView(AppEntry entry, SpeedDayChart chart, WrapPanel legend, System.Windows.Controls.Primitives.UniformGrid stats, TextBlock totalText)
            => RedrawSpeedHistory(entry, chart, 24, stats, totalText, legend);

        /// <summary>Окно «Текущая скорость»: сейчас · пик · средняя · скачано · отдано, график
        /// за 1 / 6 / 24 часа и итог за всё время ведения истории.</summary>
        private void RunSpeedWindow(AppEntry e, Action whoStop = null)
        {
            // The selected range, 1 hour at first. Refresh and the tab clicks share it.
            int hours = 1;
            // Declared before the button so the Click lambda can capture it. It is assigned before
            // the window is shown, so no click can see null.
            SpeedWindow win = null;
            var chart = new SpeedDayChart();

            var stats = new System.Windows.Controls.Primitives.UniformGrid { Columns = 5 };
            var totalText = new TextBlock { FontSize = 11.5, Foreground = Theme.TextMuted, Margin = new Thickness(0, 6, 0, 0) };
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };

            // Rebuilds the tab chips on every call so the highlighted one follows hours.
            void Refresh()
            {
                RedrawSpeedHistory(e, chart, hours, stats, totalText, null);

                tabs.Children.Clear();
                foreach (var (hrs, lbl) in new[] { (1, MihomoLauncher.Services.Loc.T("Main_SpeedTab1")), (6, MihomoLauncher.Services.Loc.T("Main_SpeedTab6")), (24, MihomoLauncher.Services.Loc.T("Main_SpeedTab24")) })
                {
                    // pick holds this chip's hours for its click lambda, and on marks the chip
                    // matching the current range.
                    int pick = hrs;
                    bool on = pick == hours;
                    var brd = new Border
                    {
                        Background = on ? Theme.ChipBgHover : Theme.BadgeNeutralBg,
                        BorderBrush = on ? Theme.TileBorderHover : Theme.BadgeNeutralBorder,
                        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(12, 4, 12, 5), Margin = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand,
                        Child = new TextBlock { Text = lbl, FontSize = 12.5, Foreground = on ? Theme.TextPrimary : Theme.TextSecondary },
                    };
                    // A click applies the new range at once instead of waiting for the next timer
                    // tick.
                    brd.MouseLeftButtonUp += (s, a) => { hours = pick; Refresh(); };
                    tabs.Children.Add(brd);
                }
            }

            Refresh();
            // Every UiTick the stats, chart, total and tabs are all redrawn.
            var timer = new DispatcherTimer { Interval = UiTick };
            timer.Tick += (s, a) => Refresh();
            timer.Start();

            var closeButton = new Button
            {
                Content = MihomoLauncher.Services.Loc.T("Btn_Close"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
            };
            closeButton.Click += (s, a) => win.Close();

            win = new SpeedWindow(MihomoLauncher.Services.Loc.T("Main_SpeedTitle", e.Name),
                new StackPanel
                {
                    Margin = new Thickness(16),
                    Children =
                    {
                        stats,
                        chart,
                        totalText,
                        tabs,
                        closeButton,
                    },
                }) { Owner = this };
            // The optional whoStop callback runs when the window closes. It is subscribed before
            // the timer stop, so it runs first.
            if (whoStop != null) win.Closed += (s, a) => whoStop();
            // A running DispatcherTimer stays alive with its dispatcher. Without this stop it
            // would keep redrawing the detached controls after the window closes.
            win.Closed += (s, a) => timer.Stop();
            // Show is non-modal, so this method returns while the window stays open.
            win.Show();
        }
    }
}
