/*
 * Builds and runs the row of tile tabs in the main window: one chip per tab, an inline rename box,
 * the "+" chip, and the "Add rule" tile. The mouse handlers on the chips share the fields
 * _tabPressed, _tabPressPos, _tabDragging, _tabDrop and _tabRenaming. A press records a candidate
 * chip, and a move beyond 6 px starts a drag, but only while the access lock is open. The release
 * then either reorders _config.Tabs or switches the current tab. Most tab edits end in SaveTabs,
 * which saves the config, logs a line, reapplies the rule order when needed and rebuilds the
 * tiles. Rule additions and rule deletions go through the lock prompt and CommitLiveEditAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace MihomoLauncher.Views
{
    public partial class MainWindow : FluentWindow
    {
        /* ==========================  ВКЛАДКИ ПЛИТОК  ==========================

           Чип вкладки — Border с Tag = TileTab, «+» — Border с Tag = PlusTabTag.
           Порядок вкладок меняется перетаскиванием чипа вдоль ряда (порог 6 px);
           цель подсвечивается, состояние — _tabDrop. «Основные» всегда первая.
           Плитку можно перенести на вкладку или на «+» (новая вкладка). */

        /// <summary>Плитка «Добавить правило»: пунктирная рамка, пунктирное
        /// кольцо с плюсом и подпись; подложка проявляется по наведению.</summary>
        private FrameworkElement AddRuleTile()
        {
            double height = TileHeight;
            // The dashed frame (dash 5, gap 4, radius 9) starts in the idle border colour. The
            // MouseEnter handler swaps its brush, and MouseLeave restores this same value, so the
            // two must stay in sync.
            var frame = new Rectangle
            {
                Stroke = Theme.TileBorder,
                StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 5, 4 }, RadiusX = 9, RadiusY = 9,
                Fill = Brushes.Transparent,
            };
            var ring = new Ellipse
            {
                Width = 40, Height = 40,
                Stroke = Theme.TileBorder,
                StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 3, 3 },
            };
            var plus = new TextBlock
            {
                Text = "+", FontSize = 24, FontWeight = FontWeights.Light,
                Foreground = Theme.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -3, 0, 0),
            };
            // The dashed ring and the plus share one 40×40 Grid cell. This centres the plus inside
            // the ring, and the -3 top margin lifts the glyph to the optical centre.
            var badge = new Grid { Width = 40, Height = 40, HorizontalAlignment = HorizontalAlignment.Center };
            badge.Children.Add(ring);
            badge.Children.Add(plus);
            var label = new TextBlock
            {
                Text = Loc.T("Main_AddTile"), FontSize = 13,
                Foreground = Theme.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(badge);
            stack.Children.Add(label);
            // AddTileTag in Tag marks this tile as the add tile, apart from rule tiles, for code
            // that inspects tile tags.
            var tile = new Grid
            {
                Width = TileSizePx, Height = height,
                Margin = new Thickness(3.5),
                Cursor = Cursors.Hand,
                Tag = AddTileTag,
                ToolTip = Loc.T("Main_AddTileTip"),
                Background = Brushes.Transparent,
            };
            // The fill is added first so it draws beneath the frame and the content. It starts at
            // opacity 0 and only appears on hover.
            var fill = new Border { CornerRadius = new CornerRadius(9), Background = Theme.TileBg, Opacity = 0 };
            tile.Children.Add(fill);
            tile.Children.Add(frame);
            tile.Children.Add(stack);
            // On hover, the fill becomes 55% visible, both dashed strokes take the hover border,
            // the plus turns green and the label brightens. MouseLeave puts back exactly the
            // initial values.
            tile.MouseEnter += (s, e) =>
            {
                fill.Opacity = 0.55;
                frame.Stroke = Theme.TileBorderHover;
                ring.Stroke = Theme.TileBorderHover;
                plus.Foreground = Theme.AccentGreen;
                label.Foreground = Theme.TextSecondary;
            };
            tile.MouseLeave += (s, e) =>
            {
                fill.Opacity = 0;
                frame.Stroke = Theme.TileBorder;
                ring.Stroke = Theme.TileBorder;
                plus.Foreground = Theme.TextMuted;
                label.Foreground = Theme.TextMuted;
            };
            // Marking the press handled keeps it from reaching ancestor handlers, so a click on
            // this tile is not treated as the start of a tile gesture. The action runs on button
            // release.
            tile.MouseLeftButtonDown += (s, e) => e.Handled = true;
            tile.MouseLeftButtonUp += (s, e) => { e.Handled = true; AddRuleFromTile(); };
            return tile;
        }

        /// <summary>Новое правило с плитки: замок, диалог правила, запись
        /// на текущую вкладку через живую правку конфигурации.</summary>
        private async void AddRuleFromTile()
        {
            // Because the method is async void, this catch is the only place its failures are
            // handled. The message is shown in an overlay, and a failure to show it is swallowed.
            try
            {
                // The lock check comes first, so a refused unlock leaves everything unchanged.
                // ConfigureAwait(true) keeps each continuation on the UI thread, which the dialog
                // and tile code below need.
                if (!await LockPrompt.RequireAsync(this, _config).ConfigureAwait(true)) return;
                // Passing null asks the dialog for a new rule, with the current VPN slots offered
                // as choices.
                var dlg = new EditRuleDialog(null, _config.VpnSlots) { Owner = this };
                // Cancelling, or a null Result, ends the method with no change to the config.
                if (dlg.ShowDialog() != true || dlg.Result == null) return;
                var added = dlg.Result;
                // The tab is assigned before the commit, so the rule is already on the chosen tab
                // when Normalize runs.
                added.TabId = TileTabs.CurrentIdForNew(_config);
                // The add and the normalisation run inside the live-edit delegate as one change.
                // The tiles are rebuilt only after the commit has finished.
                await CommitLiveEditAsync(() =>
                {
                    _config.Apps.Add(added);
                    TileTabs.Normalize(_config);
                    return Task.CompletedTask;
                }).ConfigureAwait(true);
                Log.Info("Правило «" + added.Name + "» добавлено с плитки «Новое правило».");
                RebuildTiles();
            }
            catch (Exception ex)
            {
                try { await OverlayDialog.MessageAsync(this, Loc.T("Set_Error"), ex.Message, "OK").ConfigureAwait(true); } catch { }
            }
        }

        private void RenderTabs()
        {
            // Ensure runs before Tabs is read, so the loop and Current see a prepared tab list.
            TileTabs.Ensure(_config);
            TabsPanel.Children.Clear();
            var cur = TileTabs.Current(_config);
            int n = _config.Tabs.Count;
            // This is true when the tabs fill whole rows. For example, with _tileCols = 4 and 8
            // tabs, 8 % 4 == 0, so the last chip shrinks to 75 px. Math.Max avoids a modulo by
            // zero when _tileCols is 0, and with no tabs the value is false.
            bool perfectFit = n > 0 && n % Math.Max(1, _tileCols) == 0;
            for (int i = 0; i < n; i++)
            {
                var t = _config.Tabs[i];
                // Идеальное заполнение ряда => последняя капсула ужимается,
                // чтобы «+» уместился в тот же ряд; иначе — каждая = плитка.
                double w = perfectFit && i == n - 1 ? 75 : TileSizePx;
                // The tab named in _tabRenaming is drawn as a text box of the same width, so the
                // row layout does not shift during an edit.
                TabsPanel.Children.Add(t == _tabRenaming ? RenameBox(t, w) : TabChip(t, t == cur, w));
            }
            // «+» — капсула без сплошной подложки: тонкая пунктирная рамка
            // + светлый плюс.
            TabsPanel.Children.Add(PlusChip());
        }

        /// <summary>Чип вкладки: подпись (активная — полужирная), ✕ удаления
        /// для всех вкладок, кроме «Основных»; крестик виден по наведению.</summary>
        private Border TabChip(TileTab t, bool on, double width)
        {
            // The active tab is shown in SemiBold with the primary colour, and the others in
            // Normal with the secondary colour. Long names end in an ellipsis.
            var text = new TextBlock
            {
                Text = TileTabs.NameOf(t), FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = on ? Theme.TextPrimary : Theme.TextSecondary,
                FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            };
            var grid = new Grid();
            grid.Children.Add(text);
            // The TileTab in Tag is how the drag handlers, PaintTab and TabUnder recognise a tab
            // chip.
            var chip = new Border
            {
                Tag = t,
                Width = width, Height = TabHeight,
                Margin = new Thickness(3.5),
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 0, 8, 0),
                Cursor = Cursors.Hand,
                Child = grid,
                ToolTip = Loc.T("Main_TabTip"),
            };
            Border close = null;
            // Only the tab with Id "main" gets no close button, so it cannot be deleted from its
            // chip.
            if (t.Id != "main")
            {
                close = TabCloseButton(t);
                grid.Children.Add(close);
            }
            PaintTab(chip, false);
            chip.MouseEnter += (s, e) =>
            {
                // While a drop target is highlighted, hover leaves the border alone so the green
                // highlight is not overwritten.
                if (_tabDrop == null) chip.BorderBrush = Theme.TileBorderHover;
                // The close button appears on hover only while no tab or tile is being dragged.
                if (close != null && _tabDragging == null && !TileDragActive) close.Visibility = Visibility.Visible;
            };
            chip.MouseLeave += (s, e) =>
            {
                // On leave, the chip is repainted in full, and it keeps the green highlight if it
                // is still the current drop target.
                PaintTab(chip, _tabDrop == t);
                if (close != null) close.Visibility = Visibility.Collapsed;
            };
            chip.MouseLeftButtonDown += OnTabDown;
            chip.MouseMove += OnTabMove;
            chip.MouseLeftButtonUp += OnTabUp;
            return chip;
        }

        /// <summary>✕ удаления в правом верхнем углу чипа: белый крестик,
        /// по наведению — тёмная подложка (TileBinHotBg). Скрыт до наведения
        /// на чип.</summary>
        private Border TabCloseButton(TileTab t)
        {
            // The X is drawn as two 7×7 diagonal strokes with round caps.
            var mark = new Path
            {
                Data = Geometry.Parse("M0,0 L7,7 M7,0 L0,7"),
                Stroke = Brushes.White, StrokeThickness = 1.3,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            var bins = new Border
            {
                Width = 16, Height = 16,
                CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, -5, 0),
                Child = mark, Visibility = Visibility.Collapsed,
                ToolTip = Loc.T("Main_TabDeleteTip"),
            };
            bins.MouseEnter += (s, e) => bins.Background = TileBinHotBg;
            bins.MouseLeave += (s, e) => bins.Background = Brushes.Transparent;
            // Handling both button events keeps them from bubbling to the chip's OnTabDown and
            // OnTabUp. A click on the X therefore neither selects the tab nor starts a drag.
            bins.MouseLeftButtonDown += (s, e) => e.Handled = true;
            bins.MouseLeftButtonUp += (s, e) => { e.Handled = true; DeleteTab(t); };
            return bins;
        }

        /// <summary>Удаление вкладки. Если на ней есть правила с целью —
        /// выбор: перенести их на первую вкладку / удалить вместе с вкладкой /
        /// отмена. При наличии правил нужен открытый замок; встроенные правила
        /// не удаляются. Повторная проверка IndexOf — на случай, если вкладку
        /// удалили, пока шёл диалог.</summary>
        private async void DeleteTab(TileTab t)
        {
            try
            {
                string name = TileTabs.NameOf(t);
                // Tabs[0] is named in the dialog as the tab that receives the moved rules.
                string mainName = TileTabs.NameOf(_config.Tabs[0]);
                var rules = _config.Apps.Where(a => a != null && TileTabs.OnTab(_config, a, t)).ToList();
                // Only rules with a tile target trigger the choice dialog. A tab holding only
                // other rules is deleted without asking.
                int custom = rules.Count(a => a.HasTileTarget);
                bool dropRules = false;
                if (custom > 0)
                {
                    // A result of 0 aborts the delete, 2 deletes the rules along with the tab, and
                    // any other value keeps the rules and deletes only the tab.
                    int ch = await OverlayDialog.ChoiceAsync(this, Loc.T("Main_TabDelTitle", name), Loc.T("Main_TabDelBody", custom, mainName), Loc.T("Main_TabDelMove"), Loc.T("Main_TabDelAll"), Loc.T("Dlg_Cancel")).ConfigureAwait(true);
                    if (ch == 0) return;
                    dropRules = ch == 2;
                }
                // The lock is needed whenever the tab has any rules, even when no dialog was
                // shown. An empty tab is deleted without unlocking.
                if (rules.Count > 0 && !await LockPrompt.RequireAsync(this, _config).ConfigureAwait(true)) return;
                // The awaits above can take a while, so this re-check stops the delete if the tab
                // has already left the list.
                if (_config.Tabs.IndexOf(t) < 0) return;
                if (dropRules)
                {
                    // Built-in rules are never removed here. The list is taken before the commit
                    // so the same rules can be logged and cleared from _platePick afterwards.
                    var doomed = rules.Where(a => !a.IsBuiltIn).ToList();
                    await CommitLiveEditAsync(() =>
                    {
                        foreach (var a in doomed) _config.Apps.Remove(a);
                        return Task.CompletedTask;
                    }).ConfigureAwait(true);
                    // After the rules are removed, their entries in _platePick are dropped by rule
                    // Id.
                    foreach (var a in doomed) _platePick.Remove(a.Id);
                    TileTabs.Delete(_config, t);
                    // orderChanged is true, so ApplyRuleOrder runs on the reduced rule list.
                    SaveTabs("Вкладки: удалена «" + name + "» вместе с правилами: " + string.Join(", ", doomed.Select(a => a.Name)) + ".", true);
                }
                else
                {
                    TileTabs.Delete(_config, t);
                    // The rule order is reapplied only when rules were on the tab. Deleting an
                    // empty tab just saves and rebuilds.
                    SaveTabs(rules.Count > 0
                        ? "Вкладки: удалена «" + name + "», её правила (" + rules.Count + ") — в «" + mainName + "»."
                        : "Вкладки: удалена пустая «" + name + "».", rules.Count > 0);
                }
            }
            catch (Exception ex)
            {
                Log.Error("tab-delete", ex);
                try { await OverlayDialog.MessageAsync(this, Loc.T("Set_Error"), ex.Message, "OK").ConfigureAwait(true); } catch { }
            }
        }

        /// <summary>Чип «+» как плитка «Добавить правило»: тонкая
        /// пунктирная рамка (4/3) + светлый плюс, без сплошной подложки
        /// (подложка проявляется по наведению). Тег PlusTabTag — цель
        /// бросания; клик добавляет пустую вкладку.</summary>
        private Border PlusChip()
        {
            // The children are added in the order fill, frame, plus. PaintPlus reads them by index
            // 0, 1 and 2, so this order must not change.
            var fill = new Border { CornerRadius = new CornerRadius(7), Background = Theme.TileBg, Opacity = 0 };
            var frame = new Rectangle
            {
                Stroke = Theme.TileBorder,
                StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 4, 3 }, RadiusX = 7, RadiusY = 7,
                Fill = Brushes.Transparent,
            };
            var plus = new TextBlock
            {
                Text = "+", FontSize = 18, FontWeight = FontWeights.Light,
                Foreground = Theme.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -2, 0, 0),
            };
            var stack = new Grid();
            stack.Children.Add(fill);
            stack.Children.Add(frame);
            stack.Children.Add(plus);
            // The chip is square, TabHeight on each side. PlusTabTag in Tag lets TabUnder and
            // PaintTab tell it apart from tab chips.
            var chip = new Border
            {
                Tag = PlusTabTag,
                Width = TabHeight, Height = TabHeight,
                Margin = new Thickness(3.5),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand, ToolTip = Loc.T("Main_TabAddTip"),
                Child = stack,
            };
            // PaintTab sees PlusTabTag and hands off to PaintPlus, so the chip starts in its idle
            // state.
            PaintTab(chip, false);
            // Hover styling is skipped while any drop target is highlighted.
            chip.MouseEnter += (s, e) => { if (_tabDrop == null) PaintPlus(chip, false, true); };
            chip.MouseLeave += (s, e) => PaintTab(chip, _tabDrop == PlusTabTag);
            chip.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                // A click creates a tab through TileTabs.Add and saves it. orderChanged is false
                // because the existing rule order does not change.
                var nt = TileTabs.Add(_config);
                SaveTabs("Вкладки: добавлена «" + TileTabs.NameOf(nt) + "».", false);
            };
            return chip;
        }

        /// <summary>Окраска чипа вкладки по состоянию: активная — заметнее,
        /// прочие — нейтральные, цель бросания — зелёная подсветка, как у
        /// плиток.</summary>
        private void PaintTab(Border chip, bool drop)
        {
            if (ReferenceEquals(chip.Tag, PlusTabTag)) { PaintPlus(chip, drop, false); return; }
            var t = chip.Tag as TileTab;
            // The active tab is found by reference against TileTabs.Current. A chip whose Tag is
            // not a TileTab is never treated as active.
            bool on = t != null && ReferenceEquals(t, TileTabs.Current(_config));
            // The drop highlight takes precedence over the active state, and the active state over
            // the neutral state, for both the background and the border.
            chip.Background = drop ? Theme.PlateGreenBgHover : on ? Theme.ChipBgHover : Theme.PlateNeutralBg;
            chip.BorderBrush = drop ? Theme.PlateGreenBorderHover : on ? Theme.TileBorderHover : Theme.CardBorder;
        }

        /// <summary>Плюс в лёгком стиле плитки «Добавить правило».
        /// Дети Grid чипа: Children[0] — подложка (наведение .55 / drop 1),
        /// [1] — пунктирная рамка, [2] — плюс (зелёный при наведении и
        /// бросании).</summary>
        private static void PaintPlus(Border chip, bool drop, bool hot)
        {
            // If the chip does not have the expected Grid with three children, the method returns
            // without repainting.
            if (!(chip.Child is Grid g) || g.Children.Count < 3) return;
            var fill = (Border)g.Children[0];
            var frame = (Rectangle)g.Children[1];
            var plus = (TextBlock)g.Children[2];
            fill.Background = drop ? Theme.PlateGreenBgHover : Theme.TileBg;
            // The fill's opacity is 1 while the chip is a drop target, 0.55 on hover, and 0
            // otherwise.
            fill.Opacity = drop ? 1 : (hot ? 0.55 : 0);
            frame.Stroke = drop ? Theme.PlateGreenBorderHover : (hot ? Theme.TileBorderHover : Theme.TileBorder);
            plus.Foreground = drop || hot ? Theme.AccentGreen : Theme.TextMuted;
        }

        /// <summary>TextBox вместо подписи вкладки: текст выделен, поле сразу
        /// в фокусе. Enter / клик вне поля / потеря фокуса — коммит, Esc — без
        /// изменений; пустое имя не принимается.</summary>
        private FrameworkElement RenameBox(TileTab t, double width)
        {
            // The box takes the chip's width and height, so it sits exactly in the chip's place.
            // MaxLength limits names to 40 characters.
            var box = new TextBox
            {
                Text = TileTabs.NameOf(t),
                FontSize = 12.5, MinHeight = 0, Height = TabHeight, Width = width,
                Margin = new Thickness(3.5), Padding = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 40,
            };
            // Several triggers can fire for one edit, such as Enter followed by the loss of focus
            // when the row is redrawn. done makes every call after the first do nothing.
            bool done = false;
            // The handler is declared before it is assigned so that Clear can refer to it when
            // unsubscribing.
            MouseButtonEventHandler outside = null;

            void Clear()
            {
                // Removes the window-level click handler, so a finished box does not keep
                // listening to window clicks.
                if (outside != null) PreviewMouseDown -= outside;
            }

            void Commit()
            {
                if (done) return;
                done = true;
                // _tabRenaming is cleared before any redraw, so the next render shows a normal
                // chip instead of the box.
                _tabRenaming = null;
                string name = (box.Text ?? "").Trim();
                // The name is trimmed. An empty or unchanged name saves nothing and only redraws
                // the row, which brings the chip back.
                if (name.Length > 0 && name != TileTabs.NameOf(t))
                {
                    t.Name = name;
                    SaveTabs("Вкладки: переименована в «" + name + "».", false);
                }
                else RenderTabs();
            }

            // Loaded — выделение текста + фокус + подписка «клик вне поля =
            // коммит» на PreviewMouseDown окна.
            outside = (s, e) =>
            {
                if (IsInside(e.OriginalSource as DependencyObject, box)) return;
                Clear();
                Commit();
            };
            box.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) { e.Handled = true; Clear(); Commit(); }
                else if (e.Key == Key.Escape) { e.Handled = true; Clear(); done = true; _tabRenaming = null; RenderTabs(); }
            };
            box.LostKeyboardFocus += (s, e) => { Clear(); Commit(); };
            // The box is selected and focused only after it is loaded. The window handler is also
            // attached at this point.
            box.Loaded += (s, e) => { box.SelectAll(); box.Focus(); Keyboard.Focus(box); PreviewMouseDown += outside; };
            return box;
        }

        /// <summary>Лежит ли элемент внутри root: подъём по визуальному
        /// дереву, для не-визуальных элементов — по логическому.</summary>
        private static bool IsInside(DependencyObject d, DependencyObject root)
        {
            // The walk uses the visual parent for Visual and Visual3D nodes and the logical parent
            // for anything else. A content element such as a Run inside a text block has no visual
            // parent, so it is traced through its logical owner.
            for (; d != null; d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (ReferenceEquals(d, root)) return true;
            }
            return false;
        }

        // --- drag вкладок ---

        private void OnTabDown(object sender, MouseButtonEventArgs e)
        {
            var chip = sender as Border;
            // Only chips tagged with a TileTab take part. The "+" chip and the rename box do not
            // use this handler.
            if (!(chip?.Tag is TileTab t)) return;
            e.Handled = true;                      // не баблить в окно (жест плитки)
            // Двойной клик по вкладке — переименование (TextBox на месте капсулы).
            if (e.ClickCount >= 2)
            {
                _tabPressed = null;
                _tabRenaming = t;
                RenderTabs();
                return;
            }
            // Иначе — кандидат на перетаскивание вдоль ряда.
            _tabPressed = chip;
            // The press point is stored relative to TabsPanel, and OnTabMove measures the drag
            // threshold from it.
            _tabPressPos = e.GetPosition(TabsPanel);
        }

        private void OnTabMove(object sender, MouseEventArgs e)
        {
            // Once a drag is under way, each move only updates the drop target. The dragged tab is
            // passed as except, so neither itself nor "+" can become a target.
            if (_tabDragging != null) { SetTabDrop(TabUnder(e, _tabDragging)); return; }
            if (_tabPressed == null || e.LeftButton != MouseButtonState.Pressed) return;
            var t = _tabPressed.Tag as TileTab;
            var p = e.GetPosition(TabsPanel);
            // Both axes must stay under 6 px for the movement to count as a click. Moving 4 px
            // right and 5 px down is still a click, while moving 7 px right starts a drag.
            if (Math.Abs(p.X - _tabPressPos.X) < 6 && Math.Abs(p.Y - _tabPressPos.Y) < 6) return;   // дрожь руки
            // The "main" tab is never dragged. _tabPressed is kept, so releasing the button still
            // selects that tab.
            if (t == null || t.Id == "main") return;                             // «Основные» на месте
            // With the lock closed, the press is dropped and the unlock prompt is started without
            // waiting for it. The gesture then ends without a drag.
            if (!AccessLock.IsOpen(_config)) { _tabPressed = null; LockPrompt.RequireAsync(this, _config); return; }
            AccessLock.Touch();
            _tabDragging = t;
            _tabPressed.Opacity = 0.5;             // тянем сам чип, как плитку
            // Capturing the mouse on the chip sends later Move and Up events to it even when the
            // pointer leaves it.
            Mouse.Capture(_tabPressed);            // дальше Move/Up придут в этот чип
        }

        /// <summary>Отпускание: после перетаскивания — вставка на место цели
        /// (не перед «Основными»); без перетаскивания — выбор вкладки.</summary>
        private void OnTabUp(object sender, MouseButtonEventArgs e)
        {
            var chip = sender as Border;
            var t = chip?.Tag as TileTab;
            e.Handled = true;
            if (_tabDragging != null)
            {
                var dragged = _tabDragging;
                // A drop on "+" is not a TileTab, so target becomes null and the drag only
                // reverts.
                var target = _tabDrop as TileTab;
                // The drag state and the capture are cleared before any redraw, so no chip stays
                // half-transparent or highlighted.
                _tabDragging = null;
                Mouse.Capture(null);
                SetTabDrop(null);
                int ti = target == null ? -1 : _config.Tabs.IndexOf(target);
                // ti > 0 keeps index 0 for the first tab and also rejects a missing target. With
                // tabs [Main, A, B, C], dropping C on A gives ti = 1 and the order [Main, C, A,
                // B]. Dropping A on C gives ti = 3, and after the removal A goes to the end:
                // [Main, B, C, A].
                if (ti > 0 && !ReferenceEquals(target, dragged))        // «Основные» — фиксировано спереди
                {
                    _config.Tabs.Remove(dragged);
                    _config.Tabs.Insert(ti, dragged);
                    TileTabs.Normalize(_config);
                    SaveTabs("Вкладки: новый порядок — " + string.Join(", ", _config.Tabs.Select(TileTabs.NameOf)), true);
                }
                else RenderTabs();                      // откат прозрачности чипа
                return;
            }
            // A release without a matching press on this same chip, for example one that started
            // elsewhere, only clears the pending press.
            if (!ReferenceEquals(_tabPressed, chip) || t == null) { _tabPressed = null; return; }
            _tabPressed = null;
            // Selecting the tab that is already current does nothing. For "main" this also holds
            // when Current resolves to it but CurrentTabId does not match.
            if (_config.CurrentTabId == t.Id || (t.Id == "main" && ReferenceEquals(TileTabs.Current(_config), t))) return;
            _config.CurrentTabId = t.Id;
            // A failed save is only logged, and the tiles are still rebuilt for the new tab.
            try { AppConfigStore.Save(_config); } catch (Exception ex) { Log.Error("tab-switch", ex); }
            RebuildTiles();
        }

        /// <summary>Цель под курсором: чип вкладки, «+» (только для плитки)
        /// либо null — вне ряда, на самого себя, на поле переименования или
        /// на активную вкладку при переносе плитки.</summary>
        private object TabUnder(MouseEventArgs e, TileTab except = null)
        {
            var cur = TileTabs.Current(_config);
            foreach (var ch in TabsPanel.Children.OfType<FrameworkElement>())
            {
                // The hit test converts the pointer into each child's own coordinates and checks
                // it against that child's size.
                var q = e.GetPosition(ch);
                if (q.X < 0 || q.Y < 0 || q.X > ch.ActualWidth || q.Y > ch.ActualHeight) continue;
                // except is null only while a tile is being dragged. Only then does "+" count as a
                // target, and for a tab drag it yields null.
                if (ReferenceEquals(ch.Tag, PlusTabTag)) return except == null ? (object)PlusTabTag : null;   // «+» — цель только для плитки
                var t2 = ch.Tag as TileTab;
                if (t2 == null || ReferenceEquals(t2, except)) return null;   // капсула RenameBox — не цель
                // When a tile is dragged, the active tab is not a target, because the tile already
                // lives there.
                return except == null && ReferenceEquals(t2, cur) ? null : t2; // бросание плитки в активную = NOOP
            }
            return null;
        }

        private void SetTabDrop(object target)
        {
            // Move events arrive often, so the row is repainted only when the target actually
            // changes.
            if (ReferenceEquals(target, _tabDrop)) return;
            _tabDrop = target;
            // Every Border is repainted, and only the one whose Tag is the target gets the drop
            // colours. The rename TextBox is not a Border, so it is skipped.
            foreach (var b in TabsPanel.Children.OfType<Border>()) PaintTab(b, b.Tag != null && ReferenceEquals(b.Tag, target));
        }

        /// <summary>Перенос плитки на вкладку (или на «+» — в новую вкладку).
        /// Встроенные правила не переносятся.</summary>
        private void MoveTileToTab(AppEntry entry, object target)
        {
            try
            {
                // A null entry or a built-in rule leaves everything as it was.
                if (entry == null || entry.IsBuiltIn) return;
                // Any target that is not a TileTab, null included, creates a new tab, which then
                // receives the tile.
                bool added = !(target is TileTab);
                if (added) target = TileTabs.Add(_config);
                TileTabs.MoveTo(_config, entry, (TileTab)target);
                SaveTabs("Плитка «" + entry.Name + "» → вкладка «" + TileTabs.NameOf((TileTab)target) + "»" + (added ? " (новая)" : "") + ".", true);
            } catch (Exception ex) { Log.Error("tile-to-tab", ex); }
        }

        /// <summary>Единая запись: конфиг + строчка лога + (при смене
        /// порядка) ApplyRuleOrder + перерисовка.</summary>
        private void SaveTabs(string log, bool orderChanged)
        {
            // A failed save is only logged. The log line, the reorder and the rebuild still go
            // ahead.
            try { AppConfigStore.Save(_config); } catch (Exception ex) { Log.Error("tabs-save", ex); }
            if (!string.IsNullOrEmpty(log)) Log.Info(log);
            // Rules are reordered only when the caller reports an order change.
            if (orderChanged) ApplyRuleOrder();                                       // порядок плиток — в Apps
            RebuildTiles();
        }

        private FrameworkElement MakeCornerChip(SymbolRegular symbol, double iconSize, Thickness margin, HorizontalAlignment side, string tip, bool busy, Action onClick, Brush iconBrush = null, bool guard = false)
        {
            var icon = new SymbolIcon
            {
                Symbol = symbol,
                FontSize = iconSize,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            // Forwards to the overload that takes a ready element, passing a setter so that
            // overload can recolour this SymbolIcon through its Foreground.
            return MakeCornerChip(icon, new Action<Brush>(b => icon.Foreground = b), margin, side, tip, busy, onClick, iconBrush, guard);
        }
    }
}
