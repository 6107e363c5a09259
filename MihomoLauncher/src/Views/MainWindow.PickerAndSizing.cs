/*
 * Builds the per-tile popup for choosing how an app rule is routed: one of the enabled VPN slots,
 * Direct, or Block. It also keeps the window sized to a whole number of tile columns.
 * ShowVpnPicker builds the rows, and each row's click closes the popup and hands off to
 * PickVpnForRuleAsync, PickDirectForRuleAsync or PickBlockForRule, which change the AppEntry, save
 * the config and reapply routing. HookPickerDismiss is installed at most once and shares
 * _vpnPicker, _pickerSwallowUp and _pickerDismissPress with the popup, so an outside press closes
 * it without also clicking what lies beneath. Sizing runs through SizingHook: WM_ENTERSIZEMOVE
 * records the height that does not depend on tiles, each WM_SIZING lets SnapSizingRect pick a
 * column count and rewrite the drag rectangle, and WM_EXITSIZEMOVE saves the count and
 * recalculates height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Wpf.Ui.Controls;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using PresentationFrameworkMessageBox = System.Windows.MessageBox;
using Appearance = Wpf.Ui.Appearance;
using WfDialogResult = System.Windows.Forms.DialogResult;
using TextBlock = System.Windows.Controls.TextBlock;
using MihomoLauncher.Models;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>Выпадающий список у кнопки «⛓» плитки: выбор VPN для правила, «Напрямую» или «Блок».</summary>
        private void ShowVpnPicker(AppEntry entry, FrameworkElement anchor)
        {
            // Only one picker is open at a time; closing the old one runs its Closed handler,
            // which removes its scrim, clears _vpnPicker and flushes any pending tile rebuild.
            if (_vpnPicker != null) _vpnPicker.IsOpen = false;
            // Список закрывается кликом в окне, уходом фокуса и перемещением окна.
            HookPickerDismiss();
            // Включённые VPN-слоты
            var ticked = (_config.VpnSlots ?? new List<VpnSlot>()).Where(s => s != null && s.Enabled).ToList();
            // VPN'ов нет — выпадающее окошко незачем: предлагаем открыть «VPN» и настроить там
            if (ticked.Count == 0 && !entry.IsBuiltIn && !entry.RequiresVpn)
            {
                // With no enabled slots and a rule that is neither built-in nor routed through a
                // VPN, the popup would offer only Direct and Block, so a dialog is shown instead
                // and no popup is built.
                ShowDialog(Loc.T("Main_NoVariantsTitle"), Loc.T("Main_NoVariantsBody"));
                return;
            }
            // Текущий VPN плитки: назначение из _assignment, а строка — по _proxySlot[назначение].Id.
            string curPick = null;
            // curPick stays null when the rule is not routed through a VPN, is in IsNoNodeMode,
            // has no entry in _assignment, or that assignment has no proxy slot; in those cases no
            // slot row is marked current.
            if (entry.RequiresVpn && !entry.IsNoNodeMode
                && _assignment.TryGetValue(entry.Id, out var t)
                && _proxySlot.TryGetValue(t, out var ps)) curPick = ps?.Id;
            // StaysOpen is true, so the popup never closes itself on outside clicks;
            // HookPickerDismiss, the Escape handler and the row clicks close it instead.
            var pop = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = anchor,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                VerticalOffset = 4,
                StaysOpen = true,
                AllowsTransparency = true,
                PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade
            };
            var listPanel = new StackPanel { Margin = new Thickness(4) };
            // Сначала слоты правила в его порядке, отключённые для правила — ниже разделителя.
            var rank = entry.VpnSlotOrder ?? new List<string>();
            // Slot ids this rule has switched off; they are still listed, but after the
            // switched-on ones.
            var off = new HashSet<string>(entry.DisabledVpnSlotIds ?? new List<string>());
            // Slots missing from VpnSlotOrder get int.MaxValue and sort last; OrderBy is stable,
            // so they keep their configuration order. Example: order [b, a] with enabled slots a,
            // b, c gives b, a, c.
            var ticks = ticked
                .Where(s => !off.Contains(s.Id))
                .OrderBy(s => { var i = rank.IndexOf(s.Id); return i >= 0 ? i : int.MaxValue; })
                .ToList();
            var skipped = ticked.Where(s => off.Contains(s.Id)).ToList();
            foreach (var s in ticks.Concat(skipped))
            {
                // The divider is inserted once, just before the first switched-off slot, and only
                // when at least one switched-on slot precedes it.
                if (skipped.Count > 0 && ticks.Count > 0 && ReferenceEquals(s, skipped[0]))
                    listPanel.Children.Add(new Border { Height = 1, Background = Theme.PickerBorder, Margin = new Thickness(6, 4, 6, 4) });
                // A slot is current when its id equals curPick; this drives the bold label, the
                // green marker and the highlighted background, and is passed on as alreadyOnIt.
                var current = s.Id == curPick;
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new TextBlock
                {
                    Text = SlotLabel(s), FontSize = 13,
                    FontWeight = current ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                    Foreground = Theme.TextPrimary,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                // Goes in the second, auto-width column, to the right of the star-sized label
                // column, showing the slot's location text from SlotGeo.
                var geo = new TextBlock
                {
                    Text = SlotGeo(s.Id), FontSize = 12, Foreground = Theme.TextMuted,
                    Margin = new Thickness(16, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                Grid.SetColumn(geo, 1);
                row.Children.Add(geo);
                // Метка текущего VPN плитки
                if (current) row.Children.Add(new Border { Width = 3, CornerRadius = new CornerRadius(2), Background = Theme.AccentGreen,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(-10, 9, 0, 9) });
                var cell = new Border
                {
                    Height = 32, Padding = new Thickness(12, 0, 10, 0), CornerRadius = new CornerRadius(4),
                    Background = current ? Theme.PickerRowCurrent : System.Windows.Media.Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand, Child = row
                };
                // The resting background is captured so MouseLeave restores the current-row
                // highlight instead of clearing it to transparent.
                var rest = cell.Background;
                cell.MouseEnter += (_, __) => cell.Background = Theme.PickerRowHover;
                cell.MouseLeave += (_, __) => cell.Background = rest;
                var picked = s;
                // The popup is closed before the pick is awaited, so the list disappears while the
                // reconnect runs; Handled keeps the release from reaching anything further.
                cell.MouseLeftButtonUp += async (_, me) =>
                {
                    me.Handled = true;
                    pop.IsOpen = false;
                    await PickVpnForRuleAsync(entry, picked, current).ConfigureAwait(true);
                };
                listPanel.Children.Add(cell);
            }
            // Строка «Напрямую»: отмечена, когда плитка не заблокирована и никуда не завёрнута.
            {
                // Direct is marked when the tile is not blocked and either does not require a VPN,
                // or requires one but has no auto-connect, no kill switch, no working connection
                // and no assignment. Example: RequiresVpn true with KillSwitch on leaves Direct
                // unmarked.
                var allDisabled = !entry.IsBlockMode && (!entry.RequiresVpn
                    || !entry.AutoConnect && !entry.KillSwitch && !_workingApps.Contains(entry.Id) && !_assignment.ContainsKey(entry.Id));
                var row = new Grid();
                row.Children.Add(new TextBlock { Text = Loc.T("Main_PickDirect"), FontSize = 13,
                    FontWeight = allDisabled ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                    Foreground = Theme.TextPrimary, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                if (allDisabled) row.Children.Add(new Border { Width = 3, CornerRadius = new CornerRadius(2),
                    Background = Theme.AccentGrey, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(-10, 9, 0, 9) });
                var cell = new Border
                {
                    Height = 32, Padding = new Thickness(12, 0, 10, 0), CornerRadius = new CornerRadius(4),
                    Background = allDisabled ? Theme.PickerRowCurrent : System.Windows.Media.Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand, Child = row
                };
                // The divider above Direct is added only when slot rows exist above it, and before
                // the cell so it sits between the two groups.
                if (ticked.Count > 0) listPanel.Children.Add(new Border { Height = 1, Background = Theme.PickerBorder, Margin = new Thickness(6, 4, 6, 4) });
                var rest = cell.Background;
                cell.MouseEnter += (_, __) => cell.Background = Theme.PickerRowHover;
                cell.MouseLeave += (_, __) => cell.Background = rest;
                cell.MouseLeftButtonUp += async (_, me) =>
                {
                    me.Handled = true;
                    pop.IsOpen = false;
                    await PickDirectForRuleAsync(entry).ConfigureAwait(true);
                };
                listPanel.Children.Add(cell);
            }
            // Строка «⛔ Блок»
            {
                // Marked from IsBlockMode; unlike the other two rows, its click calls
                // PickBlockForRule synchronously.
                var blocked = entry.IsBlockMode;
                var row = new Grid();
                row.Children.Add(new TextBlock { Text = "⛔ " + Loc.T("Main_TileBlock"), FontSize = 13,
                    FontWeight = blocked ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                    Foreground = Theme.AccentRed, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                if (blocked) row.Children.Add(new Border { Width = 3, CornerRadius = new CornerRadius(2),
                    Background = Theme.AccentRed, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(-10, 9, 0, 9) });
                var cell = new Border
                {
                    Height = 32, Padding = new Thickness(12, 0, 10, 0), CornerRadius = new CornerRadius(4),
                    Background = blocked ? Theme.PickerRowCurrent : System.Windows.Media.Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand, Child = row
                };
                if (ticked.Count > 0) listPanel.Children.Add(new Border { Height = 1, Background = Theme.PickerBorder, Margin = new Thickness(6, 4, 6, 4) });
                var rest = cell.Background;
                cell.MouseEnter += (_, __) => cell.Background = Theme.PickerRowHover;
                cell.MouseLeave += (_, __) => cell.Background = rest;
                cell.MouseLeftButtonUp += (_, me) =>
                {
                    me.Handled = true;
                    pop.IsOpen = false;
                    PickBlockForRule(entry);
                };
                listPanel.Children.Add(cell);
            }
            // The outer card is Focusable so it can take keyboard focus once the popup opens and
            // receive the Escape key.
            var box = new Border
            {
                MinWidth = 200, Background = Theme.OverlayCardBg, BorderBrush = Theme.PickerBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 12, 14),
                Focusable = true,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Theme.ShadowColor, BlurRadius = 14, ShadowDepth = 4, Opacity = 0.9 },
                Child = listPanel
            };
            // Escape only closes the popup; the Closed handler then does the same cleanup as any
            // other way of closing.
            box.KeyDown += (_, ke) => { if (ke.Key == System.Windows.Input.Key.Escape) { pop.IsOpen = false; ke.Handled = true; } };
            pop.Child = box;
            // Фокус даём после открытия всплывашки, чтобы работал Escape
            pop.Opened += (_, __) => box.Focus();
            // Прозрачная подложка поверх всего окна, пока список открыт.
            var scrim = new Grid { Background = System.Windows.Media.Brushes.Transparent };
            // The scrim is added only when the window content is a Grid. It spans every row and
            // column at z-index 900, and its Transparent (not null) background makes it
            // hit-testable, so presses land on it rather than on tiles while the list is open.
            var rootGrid = Content as Grid;
            if (rootGrid != null)
            {
                if (rootGrid.RowDefinitions.Count > 1) Grid.SetRowSpan(scrim, rootGrid.RowDefinitions.Count);
                if (rootGrid.ColumnDefinitions.Count > 1) Grid.SetColumnSpan(scrim, rootGrid.ColumnDefinitions.Count);
                Panel.SetZIndex(scrim, 900);
                rootGrid.Children.Add(scrim);
            }
            // Cleanup on every close: the scrim is removed, _vpnPicker is cleared only if it still
            // points at this popup (a newer picker may already have replaced it), then any pending
            // tile rebuild runs.
            pop.Closed += (_, __) =>
            {
                if (rootGrid != null) rootGrid.Children.Remove(scrim);
                if (ReferenceEquals(_vpnPicker, pop)) _vpnPicker = null;
                FlushPickerRebuild();
            };
            // Stored before opening so the dismiss handlers can find and close this popup.
            _vpnPicker = pop;
            pop.IsOpen = true;
        }

        private void FlushPickerRebuild()
        {
            // Does nothing unless _pickerRebuildPending is set; the flag is cleared before
            // RebuildTiles runs, so a pending rebuild happens once.
            if (!_pickerRebuildPending) return;
            _pickerRebuildPending = false;
            RebuildTiles();
        }

        /// <summary>Закрывает список VPN при нажатии мыши в окне, потере активности окна и его перемещении.
        /// Отпускание кнопки после закрывающего нажатия гасится, чтобы клик не дошёл до плиток.</summary>
        private void HookPickerDismiss()
        {
            // Handlers are attached at most once, guarded by _pickerHooked; later pickers are
            // reached through _vpnPicker.
            if (_pickerHooked) return;
            _pickerHooked = true;
            // One press raises several preview down events (general plus left or right button)
            // with the same Timestamp. The first one closes the picker and records the stamp; the
            // later ones match the stamp and are handled too. A press with a different stamp while
            // nothing is open clears _pickerSwallowUp.
            System.Windows.Input.MouseButtonEventHandler down = (_, e) =>
            {
                if (_vpnPicker != null && _vpnPicker.IsOpen)
                {
                    _vpnPicker.IsOpen = false;
                    _pickerSwallowUp = true;
                    // Штамп закрывающего нажатия: его же повтор в других событиях тоже гасим
                    _pickerDismissPress = e.Timestamp;
                    e.Handled = true;
                }
                else if (_pickerSwallowUp && e.Timestamp == _pickerDismissPress)
                {
                    e.Handled = true;
                }
                else _pickerSwallowUp = false;
            };
            // While _pickerSwallowUp is set, every release is marked handled, so the release that
            // follows a dismissing press does not act as a click on a tile.
            System.Windows.Input.MouseButtonEventHandler up = (_, e) => { if (_pickerSwallowUp) e.Handled = true; };
            // handledEventsToo makes these handlers run even when an earlier handler has already
            // marked the event handled.
            AddHandler(PreviewMouseDownEvent, down, handledEventsToo: true);
            AddHandler(PreviewMouseLeftButtonDownEvent, down, handledEventsToo: true);
            AddHandler(PreviewMouseRightButtonDownEvent, down, handledEventsToo: true);
            AddHandler(PreviewMouseUpEvent, up, handledEventsToo: true);
            AddHandler(PreviewMouseLeftButtonUpEvent, up, handledEventsToo: true);
            AddHandler(PreviewMouseRightButtonUpEvent, up, handledEventsToo: true);
            // Окно стало неактивным или сдвинулось — список закрываем.
            Deactivated += (_, __) => { if (_vpnPicker != null) _vpnPicker.IsOpen = false; };
            // Deactivation and window moves close the picker the same way a press does, but leave
            // _pickerSwallowUp untouched.
            LocationChanged += (_, __) => { if (_vpnPicker != null) _vpnPicker.IsOpen = false; };
        }

        /// <summary>Переводит плитку в режим блокировки.</summary>
        private void PickBlockForRule(AppEntry entry)
        {
            if (entry == null) return;
            // Ignored while a reconnect is running or the UI is Checking, and when the entry is
            // already blocking.
            if (_reconnectingId != null || _state == UiState.Checking) return;
            if (entry.IsBlocking) return;
            // Block is set together with RequiresVpn, and a kill switch that Direct had taken off
            // is restored, before the config is saved. A failed save is only logged, and
            // StartBlock still runs.
            entry.Block = true;
            if (!entry.RequiresVpn) entry.RequiresVpn = true;
            RestoreKillAfterDirect(entry);
            try { AppConfigStore.Save(_config); } catch (Exception ex) { Log.Error("tile-pick-block-save", ex); }
            StartBlock(entry);
        }

        /// <summary>Разовый выбор VPN для плитки: снимает блок, включает маршрутизацию через VPN и
        /// переподключает плитку через выбранный слот. AutoConnect не меняется.</summary>
        private async Task PickVpnForRuleAsync(AppEntry entry, VpnSlot slot, bool alreadyOnIt)
        {
            // Unlike the Direct and Block picks, only a running reconnect stops this pick; the
            // Checking state is not tested here.
            if (entry == null || slot == null) return;
            if (_reconnectingId != null) return;
            // changed records whether the stored rule itself was edited, so the config is written
            // only in that case.
            bool changed = false;
            if (entry.Block) { entry.Block = false; changed = true; }
            if (!entry.RequiresVpn) { entry.RequiresVpn = true; changed = true; }
            // Вернуть кил-свитч, снятый выбором «Напрямую» (KillSwitchBeforeDirect)
            if (RestoreKillAfterDirect(entry)) changed = true;
            if (changed) { try { AppConfigStore.Save(_config); } catch (Exception ex) { Log.Error("tile-pick-vpn-save", ex); } }
            Log.Info($"Плитка «{entry.Name}»: выбран VPN «{slot.Name}» (разово, настройки правила не менялись).");
            // The choice goes into _platePick, not into the rule's slot order, and the slot id is
            // passed to ReconnectOneAsync.
            _platePick[entry.Id] = slot.Id;
            await ReconnectOneAsync(entry, true, slot.Id).ConfigureAwait(true);
        }

        /// <summary>Возвращает кил-свитч, который был снят выбором «Напрямую». Результат — был ли
        /// установлен флаг KillSwitchBeforeDirect.</summary>
        private bool RestoreKillAfterDirect(AppEntry entry)
        {
            // Returns false when the entry is null or the flag is not set. The result reports the
            // flag, not whether KillSwitch changed: if KillSwitch is already on, the flag is
            // cleared and true is returned without a firewall sync.
            if (entry == null || !entry.KillSwitchBeforeDirect) return false;
            entry.KillSwitchBeforeDirect = false;
            if (!entry.KillSwitch) { entry.KillSwitch = true; SyncFirewallSoon(); }
            return true;
        }

        /// <summary>Выбор «Напрямую» для плитки: снимает блок и назначение VPN, выключает AutoConnect
        /// и применяет маршрутизацию заново.</summary>
        private async Task PickDirectForRuleAsync(AppEntry entry)
        {
            // Nothing to do when the tile is neither routed through a VPN nor in block mode, since
            // it is already direct.
            if (entry == null || (!entry.RequiresVpn && !entry.IsBlockMode)) return;
            if (_reconnectingId != null || _state == UiState.Checking) return;
            entry.Block = false;
            // A kill switch removed by an earlier Direct pick is put back before RequiresVpn is
            // recomputed.
            RestoreKillAfterDirect(entry);
            // RequiresVpn is recomputed from whether the rule still has a ticked VPN, rather than
            // forced to false.
            entry.RequiresVpn = AppConfigStore.HasTickedVpn(entry, _config.VpnSlots);
            entry.AutoConnect = false; // отменяем «Присоединять при проверке»
            // Dropping the assignment and the working mark is what lets the Direct row show as
            // current next time, provided the kill switch is off.
            _assignment.Remove(entry.Id);
            _workingApps.Remove(entry.Id);
            try { AppConfigStore.Save(_config); } catch (Exception ex) { Log.Error("tile-pick-direct-save", ex); }
            Log.Info($"Плитка «{entry.Name}»: выбрано «Напрямую»{(entry.KillSwitch ? " (кил-свитч остаётся включённым — трафик заблокирован)." : ".")}");
            // The firewall sync is requested first. Then routing is reapplied for this entry,
            // tiles are rebuilt, and the banner is refreshed only in the Done state.
            SyncFirewallSoon();
            await ApplyTileRoutingAsync(entry, "плитка напрямую").ConfigureAwait(true);
            RebuildTiles();
            // В состоянии «Готово» обновляем баннер
            if (_state == UiState.Done) UpdateDoneBanner();
            ResolveProxyGeosAsync();
        }

        /// <summary>Применяет маршрутизацию плитки без полной проверки. Во время проверки или переподключения
        /// ничего не делает; если проверки ещё не было — взводит кил-свитч и закрывает соединения плитки,
        /// иначе применяет итоговую конфигурацию с текущими назначениями.</summary>
        private async Task ApplyTileRoutingAsync(AppEntry entry, string reason)
        {
            try
            {
                // Rules are refreshed in the log store before the state checks, so this happens
                // even when routing is then skipped.
                EngineLogStore.Instance.RefreshRules(_config);
                if (_state == UiState.Checking || _reconnectingId != null) return;
                // Until a check has run, the kill switch is armed and only this tile's connections
                // are closed. Afterwards, ApplyFinalConfig is used with the current assigned
                // proxies, limited to this entry.
                if (!_hasChecked)
                {
                    await ArmKillSwitchAsync(CancellationToken.None).ConfigureAwait(true);
                    CloseConnectionsFor(new[] { entry });
                    return;
                }
                ApplyFinalConfig(CurrentAssignedProxies(), reason, true, new[] { entry });
            }
            catch (Exception ex) { Log.Error("apply-tile-routing", ex); }
        }

        // ---------- Размер окна подстраивается под число столбцов плиток ----------

        /// <summary>Подключает SizingHook к окну (сразу или после SourceInitialized) и не даёт окну развернуться.</summary>
        private void InitWindowSizing()
        {
            // The handle is zero until the window's source exists; in that case the hook is
            // attached on SourceInitialized instead.
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
                HwndSource.FromHwnd(hwnd)?.AddHook(SizingHook);
            else
                SourceInitialized += (_, __) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(SizingHook);
            // Backs up the SC_MAXIMIZE block in SizingHook: any switch to Maximized is turned back
            // to Normal.
            StateChanged += (_, __) =>
            {
                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            };
        }

        /// <summary>Ширина окна для заданного числа столбцов плиток.</summary>
        private static double GridWindowWidth(int cols) => cols * TileOuter + GridSides;

        /// <summary>Наименьшее и наибольшее число столбцов: не шире рабочей области экрана и не больше полезного.</summary>
        private int MinTileCols() => 1;
        /// <summary>
        /// Floor of (work-area width minus GridSides) divided by TileOuter, capped by
        /// UsefulTileCols and never below MinTileCols, so a narrow screen still yields one column.
        /// </summary>
        private int MaxTileCols() => Math.Max(MinTileCols(), Math.Min((int)Math.Floor((SystemParameters.WorkArea.Width - GridSides) / TileOuter), UsefulTileCols()));

        /// <summary>Столбцов больше, чем плиток на самой длинной вкладке плюс один, не нужно (но не меньше двух).</summary>
        private int UsefulTileCols()
        {
            try
            {
                // int.MaxValue means no cap; it is returned when there are no tabs or no app list,
                // or if counting throws.
                var tabs = _config?.Tabs;
                if (tabs == null || tabs.Count == 0 || _config.Apps == null) return int.MaxValue;
                // Counts only apps with a tile target on each tab. Example: a longest tab with 6
                // tiles gives 7, and a longest tab with no tiles gives 2.
                int longest = tabs.Max(t => _config.Apps.Count(a => a != null && a.HasTileTarget && TileTabs.OnTab(_config, a, t)));
                return Math.Max(2, longest + 1);
            }
            catch { return int.MaxValue; }
        }
        /// <summary>
        /// Clamps into [MinTileCols, MaxTileCols]; MaxTileCols is already at least MinTileCols, so
        /// the range is never empty.
        /// </summary>
        private int ClampTileCols(int c) => Math.Max(MinTileCols(), Math.Min(MaxTileCols(), c));
        /// <summary>
        /// A stored TileColumns of zero or less falls back to 5 before clamping.
        /// </summary>
        private int WantedTileCols() => ClampTileCols(_config.TileColumns > 0 ? _config.TileColumns : 5);

        /// <summary>Число строк плиток вкладки при cols столбцах.</summary>
        private int TabTileRows(TileTab tab, int cols)
        {
            // Keeps the later division from dividing by zero.
            cols = Math.Max(1, cols);
            int count = _config.Apps.Count(a => a != null && a.HasTileTarget && TileTabs.OnTab(_config, a, tab));
            // An empty tab still reserves one row, or two rows when there is only one column.
            if (count == 0) return cols == 1 ? 2 : 1;
            // Equals the ceiling of count / cols. Example: 7 tiles at 5 columns gives (7 + 1 + 4)
            // / 5 = 2 rows, and 10 tiles gives (10 + 0 + 4) / 5 = 2.
            return (count + (count % cols != 0 ? 1 : 0) + cols - 1) / cols;
        }
        /// <summary>Высота строки плиток вместе с зазором.</summary>
        private double TileRowHeight => TileHeight + 7;

        /// <summary>Строк плиток под открытую вкладку: не меньше, чем у первой вкладки.</summary>
        private int OpenTabTileRows(int cols)
        {
            // Reads Tabs[0] directly, so at least one tab is required. The first tab sets a floor,
            // so a shorter current tab never makes the predicted height smaller than the first
            // tab's.
            var first = _config.Tabs[0];
            var current = TileTabs.Current(_config);
            int rows = TabTileRows(first, cols);
            if (!ReferenceEquals(current, first)) return Math.Max(rows, TabTileRows(current, cols));
            return rows;
        }

        /// <summary>Число строк панели вкладок при cols столбцах.</summary>
        private int TabRows(int cols) => (Math.Max(1, _config.Tabs.Count) + cols - 1) / Math.Max(1, cols);

        /// <summary>Высота окна для заданного числа столбцов: неизменная часть окна, строки плиток и строки вкладок.</summary>
        private double PredictHeight(int cols) => _sizeFixedH + OpenTabTileRows(cols) * TileRowHeight + TabRows(cols) * 37;

        /// <summary>Хук сообщений окна: запрещает разворачивание, запоминает неизменную часть высоты в начале
        /// перетаскивания, сохраняет число столбцов в конце и подгоняет рамку по сетке плиток во время WM_SIZING.</summary>
        private nint SizingHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            try
            {
                switch (msg)
                {
                    case WM_SYSCOMMAND: // запрещаем SC_MAXIMIZE
                        // The low four bits of wParam are used internally by the system, so they
                        // are masked off before comparing with SC_MAXIMIZE; setting handled drops
                        // the command.
                        if (((int)wParam & 0xFFF0) == SC_MAXIMIZE) { handled = true; }
                        break;
                    case WM_ENTERSIZEMOVE: // высота окна без плиток и вкладок
                        _inSizeMove = true;
                        _sizeColsChanged = false;
                        // The fixed part is measured at drag start from the current layout;
                        // PredictHeight adds tile and tab rows on top of it for the rest of the
                        // drag.
                        _sizeFixedH = ActualHeight - TilesPanel.ActualHeight - TabsPanel.ActualHeight;
                        break;
                    case WM_EXITSIZEMOVE: // сохраняем число столбцов и пересчитываем высоту
                        _inSizeMove = false;
                        // The config is saved once per drag, and only if SnapSizingRect changed
                        // the column count.
                        if (_sizeColsChanged)
                        {
                            _sizeColsChanged = false;
                            try { AppConfigStore.Save(_config); } catch (Exception ex) { Log.Error("tile-cols-save", ex); }
                            Log.Info($"Окно: плиток в ряду — {_config.TileColumns}.");
                        }
                        RecalcHeight();
                        break;
                    case WM_SIZING: // подгоняем рамку по сетке плиток
                        // Returning TRUE with handled set tells Windows the rectangle in lParam
                        // has been adjusted.
                        SnapSizingRect((int)wParam, lParam);
                        handled = true;
                        return (IntPtr)1;
                }
            }
            catch (Exception ex) { Log.Error("window-sizing", ex); }
            return IntPtr.Zero;
        }

        /// <summary>Подгоняет перетаскиваемую рамку окна под целое число столбцов плиток. При перетаскивании
        /// верхней или нижней стороны столбцы подбираются по высоте, иначе — по ширине; высота окна не
        /// превышает рабочую область экрана.</summary>
        private void SnapSizingRect(int edge, nint lParam)
        {
            // lParam points to the proposed window RECT in device pixels; it is edited here and
            // written back at the end.
            var r = (RECT)Marshal.PtrToStructure(lParam, typeof(RECT));
            // Device-pixel scale for each axis, 1 when there is no presentation source; the RECT
            // is in pixels while WPF sizes are in DIPs.
            double dpiX = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            double dpiY = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M22 ?? 1;
            double widthDip, heightDip;
            // When the result view is hidden, the rectangle is set to the window's current size,
            // which holds the size fixed during the drag.
            if (ResultRoot.Visibility != Visibility.Visible)
            {
                widthDip = ActualWidth;
                heightDip = ActualHeight;
            }
            else
            {
                int lo = MinTileCols(), hi = MaxTileCols();
                int c;
                // edge is the WMSZ side code: 1 left, 2 right, 3 top, 4 top-left, 5 top-right, 6
                // bottom, 7 bottom-left, 8 bottom-right.
                if (edge == 3 || edge == 6) // верхняя или нижняя сторона — столбцы по высоте
                {
                    // The whole dragged window height in DIPs.
                    double targetHeight = (r.Bottom - r.Top) / dpiY;
                    // Ближайшая по высоте раскладка; при почти равных выбираем ближе к текущему числу столбцов.
                    int cur = Math.Max(lo, Math.Min(hi, _tileCols));
                    // Starting from the current count, a candidate wins if it is more than 0.5 DIP
                    // closer to the target height, or within 0.5 DIP and closer to the current
                    // count, so near-ties stay near the current count.
                    c = cur;
                    double best = Math.Abs(PredictHeight(cur) - targetHeight);
                    for (int j = lo; j <= hi; j++)
                    {
                        double bestNext = Math.Abs(PredictHeight(j) - targetHeight);
                        if (bestNext < best - 0.5 || (bestNext <= best + 0.5 && Math.Abs(j - cur) < Math.Abs(c - cur)))
                        {
                            best = bestNext; c = j;
                        }
                    }
                }
                else              // остальные стороны — столбцы по ширине
                {
                    double target = (r.Right - r.Left) / dpiX;
                    // Nearest whole column count for the dragged width. Example: a width of
                    // GridSides plus 3.6 × TileOuter rounds to 4.
                    c = (int)Math.Round((target - GridSides) / TileOuter);
                }
                // After clamping, columns are added one at a time while the predicted height is
                // taller than the work area, up to MaxTileCols; if even that is too tall, the
                // height is capped further below.
                c = Math.Max(lo, Math.Min(hi, c));
                // Пока окно не помещается в рабочую область по высоте — добавляем столбцы.
                double workAreaH = SystemParameters.WorkArea.Height;
                while (c < hi && PredictHeight(c) > workAreaH) c++;
                // The count is written to the config at once; _sizeColsChanged makes
                // WM_EXITSIZEMOVE save it.
                if (c != _config.TileColumns)
                {
                    _config.TileColumns = c;
                    _sizeColsChanged = true;
                }
                widthDip = GridWindowWidth(c);
                heightDip = Math.Min(PredictHeight(c), workAreaH);
            }
            // Back to device pixels for the RECT, rounding each axis.
            int w = (int)Math.Round(widthDip * dpiX);
            int h = (int)Math.Round(heightDip * dpiY);
            // Left-side drags (left, top-left, bottom-left) keep the right edge and move the left
            // one; every other edge keeps the left edge.
            switch (edge)
            {
                case 1: case 4: case 7: r.Left = r.Right - w; break; // левая сторона и левые углы
                default: r.Right = r.Left + w; break;
            }
            // Top-side drags (top, top-left, top-right) keep the bottom edge; every other edge
            // keeps the top.
            if (edge == 3 || edge == 4 || edge == 5) r.Top = r.Bottom - h; // верхняя сторона и верхние углы
            else r.Bottom = r.Top + h;
            // fDeleteOld is false because RECT holds only integers, with nothing to release.
            Marshal.StructureToPtr(r, lParam, false);
        }
    }
}
