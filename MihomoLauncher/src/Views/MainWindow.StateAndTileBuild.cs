/*
 * Drives the main window's visible state and builds its grid of app tiles. SetState switches
 * between the checking overlay and the result panel and sets the top banner. It always finishes by
 * rebuilding tiles, tray text and stats, so it also serves as a general refresh. RebuildTiles
 * fills TilesPanel from the apps on the current tab, adds a "+" tile, and queues RecalcHeight,
 * which runs later on the dispatcher, fits the width first and re-queues itself when the width
 * changed. CreateTile builds each tile, choosing its icon, caption, plates and corner buttons from
 * the shared fields _config, _assignment, _workingApps, _launchingIds and _reconnectingId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;

namespace MihomoLauncher.Views
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Each state sets the visibility of the overlay, the result panel and the banner. Whatever
        /// the state, the tiles, tray text, stats ping and stats display are refreshed at the end.
        /// </summary>
        private void SetState(UiState s)
        {
            // Stored before anything else, because RefreshEngineState reads _state to choose how
            // to refresh the banner.
            _state = s;
            switch (s)
            {
                // While checking, ResultRoot is collapsed, so any RecalcHeight queued now returns
                // early until Idle or Done shows the panel again.
                case UiState.Checking:
                    ConnectingRing.Visibility = Visibility.Visible;
                    UpdateBar.Visibility = Visibility.Collapsed;
                    ConnectingOverlay.Visibility = Visibility.Visible;
                    ResultRoot.Visibility = Visibility.Collapsed;
                    break;
                case UiState.Idle:
                    ConnectingOverlay.Visibility = Visibility.Collapsed;
                    ResultRoot.Visibility = Visibility.Visible;
                    // The "press connect" prompt only makes sense once the engine is ready.
                    // Without it the banner stays hidden, and RefreshEngineState shows the install
                    // button instead.
                    if (!_engineReady)
                    {
                        TopBanner.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        TopBanner.Visibility = Visibility.Visible;
                        SetBanner(Theme.BannerInfoBg, Theme.BannerInfoBorder, Theme.BannerInfoText, Loc.T("Main_BannerPressConnect"));
                    }
                    // The footer is cleared on Idle and Done, so a message written by OnTileClick
                    // lasts until the next state change.
                    StatusFoot.Text = "";
                    break;
                case UiState.Done:
                    ConnectingOverlay.Visibility = Visibility.Collapsed;
                    ResultRoot.Visibility = Visibility.Visible;
                    StatusFoot.Text = "";
                    UpdateDoneBanner();
                    break;
            }
            // Tiles depend on the engine state and on the _hasChecked flag, so they are rebuilt
            // after every state switch, not only when apps change.
            RebuildTiles();
            UpdateTrayText();
            MeasureStatsPing(false);
            RenderStats();
        }

        /// <summary>
        /// In the Done state the banner appears only when the engine is ready and no apps are
        /// configured; a null list counts as empty. In every other case it is collapsed.
        /// </summary>
        private void UpdateDoneBanner()
        {
            if (_engineReady && (_config.Apps == null || _config.Apps.Count == 0))
            {
                TopBanner.Visibility = Visibility.Visible;
                SetBanner(Theme.BannerInfoBg, Theme.BannerInfoBorder, Theme.BannerInfoText,
                    Loc.T("Main_BannerNoApps"));
                return;
            }
            TopBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Colours and text are set together so the banner never mixes two styles. Stats are
        /// re-rendered after every banner change.
        /// </summary>
        private void SetBanner(Brush bg, Brush border, Brush fg, string text)
        {
            TopBanner.Background = bg;
            TopBanner.BorderBrush = border;
            BannerText.Foreground = fg;
            BannerText.Text = text;
            RenderStats();
        }

        /// <summary>
        /// Recomputes _engineReady and updates the install button, the banner and the window height
        /// to match.
        /// </summary>
        private void RefreshEngineState()
        {
            try
            {
                // A null config or a null path becomes an empty string. Whitespace is trimmed so
                // that a blank path counts as not configured.
                var p = (_config?.MihomoExePath ?? "").Trim();
                // Ready requires all three: a non-empty path, an existing file and an installed
                // task. Any exception from these checks is treated as not ready.
                _engineReady = p.Length > 0 && File.Exists(p) && MihomoSetup.IsTaskInstalled();
            }
            catch
            {
                _engineReady = false;
            }

            // The button is hidden only when the engine is ready and not broken. Ready and broken
            // shows "reinstall"; not ready shows "install", whatever _engineBroken says.
            BtnInstallEngine.Visibility = _engineReady && !_engineBroken ? Visibility.Collapsed : Visibility.Visible;
            BtnInstallEngine.SetResourceReference(ContentProperty,
                _engineReady && _engineBroken ? "Main_ReinstallEngineBtn" : "Main_InstallEngineBtn");

            // Done only needs its banner refreshed. Idle re-enters SetState because its banner
            // depends on _engineReady, which also rebuilds the tiles. Checking is left untouched.
            if (_state == UiState.Done)
                UpdateDoneBanner();
            else if (_state == UiState.Idle)
                SetState(UiState.Idle);

            // The button's visibility changes the width of the top row, so the window size is
            // recomputed.
            RecalcHeight();
        }

        /// <summary>
        /// Rebuilding replaces every tile element. It is postponed while a tile is being dragged or
        /// the VPN picker is open, and a pending flag records that a rebuild was skipped.
        /// </summary>
        private void RebuildTiles()
        {
            // не трогаем плитки пока тянут
            if (TileDragActive)
            {
                _tileRebuildPending = true;
                return;
            }

            if (_vpnPicker != null && _vpnPicker.IsOpen)
            {
                _pickerRebuildPending = true;
                return;
            }
            // Cleared before normalization so that no stale tile survives even when the config
            // changes.
            TilesPanel.Items.Clear();

            // Normalize returns true when it changed the config. The change is saved (a save
            // failure is only logged) and the rule order is reapplied before tiles are read.
            if (TileTabs.Normalize(_config))
            {
                try { AppConfigStore.Save(_config); }
                catch (Exception ex) { Log.Error("tabs-normalize", ex); }
                ApplyRuleOrder();
            }
            var tab = TileTabs.Current(_config);

            // All-traffic entries get their name overwritten from AllTrafficName on each rebuild,
            // so their stored name matches what the tile shows.
            foreach (var a in _config.Apps.Where(a => a != null && a.IsAllTraffic))
                a.Name = AllTrafficName();

            // Only entries with a tile target that belong to the current tab are shown. OrderBy is
            // stable, so all-traffic tiles come first and the rest keep their config order.
            foreach (var entry in _config.Apps
                         .Where(a => a != null && a.HasTileTarget && TileTabs.OnTab(_config, a, tab))
                         .OrderBy(a => a.IsAllTraffic ? 0 : 1))
                TilesPanel.Items.Add(CreateTile(entry));

            var count = TilesPanel.Items.Count;
            // плитка «+» — частью сетки, только если плиток нет
            // или последняя строка не заполнена.
            var empty = count == 0;
            // With _tileCols = 4: zero tiles gives "+" plus the hint; 3 tiles puts "+" in the
            // fourth slot; 4 tiles adds no "+"; 5 tiles adds it. Math.Max keeps a zero column
            // count from dividing by zero.
            if (count == 0 || count % Math.Max(1, _tileCols) != 0)
                TilesPanel.Items.Add(AddRuleTile());
            if (empty)
                TilesPanel.Items.Add(EmptyTabHint());

            // Main — вкладка, от которой выстроена высота окна; остальные
            // вкладки не ниже её.
            TilesPanel.MinHeight = tab.Id == "main" ? 0 : MainTabTilesHeight();
            // Tab headers and grid columns are refreshed after the items exist. RecalcHeight is
            // queued last so it measures the final set.
            RenderTabs();
            SyncTileGrid();

            UpdateConflictIcon();
            RecalcHeight();
        }

        /// <summary>
        /// Treats Tabs[0] as the main tab, so Tabs must be non-empty here. The result is that tab's
        /// row count at the current column count times TileRowHeight.
        /// </summary>
        private double MainTabTilesHeight()
        {
            return TabTileRows(_config.Tabs[0], _tileCols) * TileRowHeight;
        }

        /// <summary>
        /// Runs only for entries that yield a site host. The download happens off the UI thread and
        /// every failure is swallowed. Only a successful fetch posts RebuildTiles back to the
        /// dispatcher, where CreateTile runs again for every tile.
        /// </summary>
        private void FetchSiteIconSoon(AppEntry entry)
        {
            var site = Services.IconFetcher.SiteHostFor(entry);
            if (string.IsNullOrEmpty(site)) return;
            Task.Run(async () =>
            {
                var got = false;
                try { got = await Services.IconFetcher.FetchSiteIconAsync(site).ConfigureAwait(false); }
                catch { }
                if (!got) return;
                Log.Info($"Иконка сайта {site} скачана для плитки «{entry.Name}».");
                try { Dispatcher.BeginInvoke(new Action(RebuildTiles)); } catch { }
            });
        }

        /// <summary>
        /// MinWidth always allows one column. During a user move or resize the current ActualWidth
        /// is kept. Otherwise the width fits the wanted columns, capped at the work-area width, and
        /// the 0.5 tolerance avoids reassigning over rounding. RecalcHeight treats a true result
        /// from ApplyChromeFit as "width changed".
        /// </summary>
        private bool FitWidthToTopBar()
        {
            MinWidth = GridWindowWidth(1);
            double w = ActualWidth;
            if (!_inSizeMove)
            {
                // ширина под видимые плитки сетки; лишние столбцы не тянем
                w = Math.Min(GridWindowWidth(WantedTileCols()), SystemParameters.WorkArea.Width);
                if (Math.Abs(Width - w) > 0.5) Width = w;
            }
            return ApplyChromeFit(w);
        }

        /// <summary>
        /// Sums DesiredSize of the top-row children that are not collapsed. Hidden children still
        /// count because they keep their layout space. The values are only meaningful after a
        /// measure pass.
        /// </summary>
        private double TopRowWidth()
        {
            double w = 0;
            foreach (var ch in TopButtons.Children)
            {
                if (ch is FrameworkElement fe &&
                    fe.Visibility != Visibility.Collapsed)
                    w += fe.DesiredSize.Width;
            }
            return w;
        }

        /// <summary>
        /// The 116 base grows by the NIC and speed strips. With both strips at zero a tile is 116
        /// tall.
        /// </summary>
        private double TileHeight => 116 + NicStrip + SpeedStrip;

        /// <summary>
        /// The text width is capped at the caption's MaxWidth and rounded up, then 8 is added on
        /// the left and optionally 12 on the right. A text measuring 93.2 needs 8 + 94 + 12 = 114.
        /// </summary>
        private double CaptionNeed(string text, bool rightMargin = true)
        {
            double w = Math.Min(TxtCaption.MaxWidth,
                TextWidth(text ?? "", TxtCaption.FontSize, TxtCaption.FontWeight));
            return 8 + Math.Ceiling(w) + (rightMargin ? 12 : 0);
        }

        /// <summary>
        /// Candidates run from longest to shortest: the full caption (_captionFull, else the
        /// current text), then "Mihomo Launcher" with the version. Empty and duplicate entries are
        /// dropped, so the array may hold one item.
        /// </summary>
        private string[] CaptionVariants()
        {
            var full = !string.IsNullOrEmpty(_captionFull) ? _captionFull : TxtCaption.Text ?? "";
            return new[] { full, "Mihomo Launcher " + VersionInfo.AppVersion }
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Walks the visual tree under TitleBarMain depth-first, summing ActualWidth of visible
        /// elements whose type name is TitleBarButton, without descending into them. When the sum
        /// is zero (for example before rendering) or the walk throws, CaptionButtonsWidth is used
        /// instead.
        /// </summary>
        private double CaptionButtonsActual()
        {
            double w = 0;
            try
            {
                var stack = new Stack<DependencyObject>();
                stack.Push(TitleBarMain);
                while (stack.Count > 0)
                {
                    var node = stack.Pop();
                    if (node is FrameworkElement fe && fe.IsVisible && fe.GetType().Name == "TitleBarButton")
                    {
                        w += fe.ActualWidth;
                    }
                    else
                    {
                        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(node); i < n; i++)
                            stack.Push(VisualTreeHelper.GetChild(node, i));
                    }
                }
            }
            catch
            {
                w = 0;
            }
            return w > 0 ? w : CaptionButtonsWidth;
        }

        /// <summary>
        /// Same rule as TopRowWidth, applied to the title-bar tools: collapsed children are skipped
        /// and hidden ones are counted.
        /// </summary>
        private double TitleToolsNeed()
        {
            double w = 0;
            foreach (var ch in TitleTools.Children)
            {
                if (ch is FrameworkElement fe &&
                    fe.Visibility != Visibility.Collapsed)
                    w += fe.DesiredSize.Width;
            }
            return w;
        }

        /// <summary>
        /// When both dimensions change, the width branch already recalculates the height. A
        /// height-only change during a user move or resize is ignored, so the drag is not fought.
        /// </summary>
        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // ширина меняет только число столбцов; высота — от содержимого.
            if (e.WidthChanged)
            {
                SyncTileGrid();
                RecalcHeight();
            }
            else if (e.HeightChanged && !_inSizeMove)
                RecalcHeight();
        }

        /// <summary>
        /// Posted at Loaded priority so the ActualHeight values read below reflect the latest
        /// layout. Several calls may queue several passes; each pass reads the current state.
        /// </summary>
        private void RecalcHeight()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Nothing is measured while the result panel is hidden, for example during
                    // Checking.
                    if (ResultRoot.Visibility != Visibility.Visible) return;
                    // A width change rewraps the tiles, so this pass is abandoned and a fresh one
                    // is queued after the new layout.
                    if (FitWidthToTopBar()) { RecalcHeight(); return; } // ширина изменилась — пересчитать высоту

                    // Example: a title bar of 32 with the stats strip hidden gives 42.5; a visible
                    // child of 300 with 4 + 4 margins brings it to 350.5.
                    double needed = (TitleBarMain?.ActualHeight ?? 0) +
                                    (StatsStrip.Visibility == Visibility.Visible ? 0 : 10.5);

                    foreach (UIElement el in ResultRoot.Children)
                    {
                        if (el.Visibility != Visibility.Visible) continue;
                        if (el is not FrameworkElement fe) continue;
                        needed += fe.ActualHeight + fe.Margin.Top + fe.Margin.Bottom;
                    }

                    // The height never exceeds the work area, even when the content is taller.
                    double screen = SystemParameters.WorkArea.Height;
                    if (needed > screen) needed = screen;

                    // Heights of 120 or less are ignored, and nothing is applied during a user
                    // move or resize. SizeToContent is switched to Manual and the min/max limits
                    // are lifted, so the assignment below is neither overridden nor clamped.
                    if (needed > 120 && !_inSizeMove)
                    {
                        SizeToContent = System.Windows.SizeToContent.Manual;
                        MinHeight = 0;
                        MaxHeight = double.PositiveInfinity;

                        if (Math.Abs(Height - needed) > 0.5)
                            Height = needed;
                    }
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // блок не про «выбор в меню» — просто разрешение. Включён = можно обходить.
        private bool IsAppEnabled(AppEntry e)
        {
            // Checks run in order: null is disabled; a non-VPN tile is always enabled; a blocking
            // tile or one going direct is enabled. Otherwise the tile is enabled only while its id
            // is in _workingApps.
            if (e == null) return false;
            if (!e.RequiresVpn) return true;
            if (e.IsBlocking) return true;
            if (IsVpnTileGoingDirect(e)) return true; // поведёт как «⚡ напрямую», можно тронуть
            return _workingApps.Contains(e.Id);       // запущен mihomo'м — снимай отдельной кнопкой
        }

        /// <summary>
        ///     VPN-плитка без блокировки и kill switch, на которой сняты все
        ///     разрешённые VPN-слоты и нет своего слота: её трафик идёт
        ///     напрямую («⚡»).
        /// </summary>
        private bool IsVpnTileGoingDirect(AppEntry e)
        {
            // TileOwnSlotId returning null means the tile has no slot of its own to fall back on.
            return e != null && e.RequiresVpn && !e.IsBlockMode && !e.KillSwitch &&
                   HasNoAllowedVpnVariant(e) && TileOwnSlotId(e) == null;
        }

        /// <summary>
        ///     На VPN-плитке сняты все включённые VPN-слоты. Если включённых
        ///     слотов нет вовсе — false.
        /// </summary>
        private bool HasNoAllowedVpnVariant(AppEntry e)
        {
            if (e == null || !e.RequiresVpn) return false;

            // Only enabled slots count; a null slot list counts as empty.
            var allowed = (_config.VpnSlots ?? new List<VpnSlot>()).Where(s => s != null && s.Enabled).ToList();
            if (allowed.Count == 0) return false; // слотов нет вовсе

            // A null disabled list counts as empty. Disabled ids that are not in the allowed set
            // are ignored. Example: allowed A and B with {A} disabled gives false; with {A, B, C}
            // disabled it gives true.
            var disabled = new HashSet<string>(e.DisabledVpnSlotIds ?? new List<string>());
            return allowed.All(s => disabled.Contains(s.Id));
        }

        /// <summary>Подпись под кнопкой — текущий выбор: где сейчас трафик плитки идёт.</summary>
        private string TileVpnLabel(AppEntry e)
        {
            // _assignment maps the entry id to a proxy name, and _proxySlot maps that name to slot
            // info. The number prefix appears only when it is above zero, and the name falls back
            // to the proxy name. Number 2 named X gives "🛡 №2 X".
            if (e == null) return "";
            if (e.RequiresVpn && _assignment.TryGetValue(e.Id, out var proxyName))
            {
                _proxySlot.TryGetValue(proxyName, out var info);
                var num = info != null && info.Number > 0 ? $"№{info.Number} " : "";
                var name = info != null && !string.IsNullOrEmpty(info.Name) ? info.Name : proxyName;
                return $"🛡 {num}{name}";
            }
            // A VPN tile with no assignment shows nothing; a non-VPN tile shows the localized
            // "direct" text.
            return e.RequiresVpn ? "" : Loc.T("Main_TileDirect");
        }

        /// <summary>
        ///     Текст подсказки кнопки обхода VPN. Когда на плитке включён
        ///     «Заблокировать», к обычной подсказке добавляется пометка: клик
        ///     сначала снимет блокировку (блокировка сильнее обхода).
        /// </summary>
        private static string KillTip(AppEntry entry, string key)
            => Loc.T(key) + (entry.KillSwitch ? "\n\n" + Loc.T("Main_TipKillOn") : "");

        private System.Windows.FrameworkElement CreateTile(AppEntry entry)
        {
            // Every flag is read once here, so a tile reflects the state at rebuild time and
            // changes only when it is rebuilt again.
            bool active = entry.Id == _reconnectingId;
            bool busy = _launchingIds.Contains(entry.Id);
            bool enabled = IsAppEnabled(entry);
            // Before the first check has finished, VPN tiles are drawn as pending because there is
            // no assignment to show yet.
            bool tileChecking = !_hasChecked && entry.RequiresVpn; // ещё нечего показывать — ждём проверку
            // MakeVpnPlate decides whether the tile is dimmed. That single result drives the
            // background, border, shadow, icon opacity and caption style below.
            var plate = MakeVpnPlate(entry, enabled, active, tileChecking, out var dimmed);
            bool bright = !dimmed;

            // Tag carries the entry, so code holding only the element can find its app. A busy
            // tile shows the app-starting cursor.
            var border = new Border
            {
                Width = TileSizePx,
                Height = TileHeight,
                Margin = new Thickness(3.5),
                CornerRadius = new CornerRadius(9),
                Background = bright ? Theme.TileBg : Theme.TileDisabledBg,
                BorderBrush = bright ? Theme.TileBorder : Theme.TileDisabledBorder,
                BorderThickness = new Thickness(1),
                Effect = bright ? new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Theme.ShadowColor,
                    BlurRadius = 10,
                    ShadowDepth = 1,
                    Opacity = 0.45
                } : null,
                Cursor = busy ? Cursors.AppStarting : Cursors.Arrow,
                Tag = entry
            };

            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0)
            };

            // Built-in entries get no fallback icon. A blurry icon is discarded as well, so the
            // monogram is used instead.
            ImageSource tileIcon = IconLoader.Load(entry.IconPath, null, 40) ??
                                   (entry.IsBuiltIn ? null : IconLoader.Fallback(entry));
            // нерезкую иконку не показываем — лучше монограмма
            if (tileIcon != null && !IconLoader.IsSharp(tileIcon))
                tileIcon = null;
            // Иконка не найдена, но это пользовательская плитка — тянем иконку
            // сайта асинхронно (у встроенных остаётся монограмма)
            if (tileIcon == null && !entry.IsBuiltIn) FetchSiteIconSoon(entry);
            if (tileIcon != null)
            {
                var icon = new Image
                {
                    Width = 40, Height = 40,
                    Source = tileIcon,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 0, 4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Opacity = busy ? .35 : bright ? 1 : .4
                };
                RenderOptions.SetBitmapScalingMode(icon, System.Windows.Media.BitmapScalingMode.HighQuality);
                stack.Children.Add(icon);
            }
            else
            {
                // без иконки — монограмма из имени
                FrameworkElement badge = MakeMonogram(
                    entry.IsAllTraffic ? AllTrafficName() : entry.Name, 40);
                // Busy wins over brightness: the opacity is 0.35 while launching, otherwise 1 when
                // bright and 0.4 when dimmed.
                badge.Opacity = busy ? .35 : bright ? 1 : .4;
                stack.Children.Add(badge);
            }

            var caption = entry.IsAllTraffic ? AllTrafficName() : entry.Name;
            var captionWeight = bright ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
            double captionSize = 13;
            // Shrinks in 0.5 steps from 13 until the caption fits 100 px, stopping at 10.5 at the
            // latest, which is at most five steps.
            while (captionSize > 10.5 && TextWidth(caption, captionSize, captionWeight) > 100)
                captionSize -= .5;
            var tileText = new TextBlock
            {
                Text = caption,
                FontSize = captionSize,
                FontWeight = captionWeight,
                TextAlignment = System.Windows.TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 100,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = bright ? Theme.TextPrimary : Theme.TextDisabled,
                Margin = new Thickness(0, 3, 0, 0)
            };
            // The tooltip is added only when the text still overflows at the final size, which is
            // when it is trimmed with an ellipsis.
            if (TextWidth(caption, captionSize, captionWeight) > 100)
                tileText.ToolTip = caption;
            stack.Children.Add(tileText);

            // оверлей: имя/иконка | плашки-диски по углам
            var overlay = new Grid();

            // Grid children are stacked in the order they are added, so chips and rings added
            // later are drawn above the icon and the plate.
            overlay.Children.Add(stack);
            overlay.Children.Add(plate);
            // Set for every tile that is built, so the speed map is refreshed after any rebuild.
            _speedMapDirty = true; // новый набор плиток — обновить карту замеров
            if (ShowTileSpeed)
                overlay.Children.Add(MakeSpeedPlate(entry));

            // The launch ring sits over the icon area and ignores hit-testing, so clicks still
            // reach the tile.
            if (busy)
            {
                overlay.Children.Add(new ProgressRing
                {
                    IsIndeterminate = true,
                    Width = 34, Height = 34,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 11, 0, 0),
                    IsHitTestVisible = false
                });
            }

            // «Открыть в редакторе» — левый верхний диск
            overlay.Children.Add(MakeCornerChip(SymbolRegular.ReadingMode24, 14,
                new Thickness(5, 5, 0, 0), HorizontalAlignment.Left,
                Loc.T("Main_TipEditRule"), false, () => OpenRuleEditor(entry)));

            // The NIC chip receives the reconnecting flag along with the entry.
            if (ShowNicPlate)
                overlay.Children.Add(MakeNicChip(entry, active));

            // кнопка обхода — диск справа
            if (entry.RequiresVpn)
            {
                // Плитка в работе (назначен слот, запущена или заблокирована),
                // переподключается или подключается сама и ей есть через что —
                // кнопка «отключить».
                bool isWorking = _assignment.ContainsKey(entry.Id) ||
                                 _workingApps.Contains(entry.Id) || entry.IsBlocking;
                // A route exists in block mode, while any allowed VPN slot is still on, or when
                // the tile has its own slot. If no slot is enabled at all, HasNoAllowedVpnVariant
                // is false, so a route counts as existing.
                bool canBypass = entry.IsBlockMode || !HasNoAllowedVpnVariant(entry) || TileOwnSlotId(entry) != null;
                // The disconnect chip shows for a working or reconnecting tile, or an auto-connect
                // tile with a route. Otherwise a connect chip shows only when there is a route;
                // with no route, no chip appears.
                if (isWorking || active || (entry.AutoConnect && canBypass))
                {
                    // Set when a different tile is currently reconnecting.
                    bool busyOther = _reconnectingId != null && _reconnectingId != entry.Id;
                    overlay.Children.Add(MakeCornerChip(SymbolRegular.ArrowRight24, 13,
                        new Thickness(0, 31, 5, 0), HorizontalAlignment.Right,
                        KillTip(entry, "Main_TipDisconnectOne"), busyOther, () => DisconnectOneRule(entry),
                        guard: entry.KillSwitch));
                    // A smaller ring sits over the disconnect chip while this tile is
                    // reconnecting.
                    if (active)
                    {
                        overlay.Children.Add(new ProgressRing
                        {
                            IsIndeterminate = true,
                            Width = 28, Height = 28,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(0, 28, 2, 0),
                            IsHitTestVisible = false
                        });
                    }
                }
                else if (canBypass)
                {
                    // Иначе — кнопка «подключить». Если все VPN-варианты сняты,
                    // подключаем через собственный слот плитки.
                    var viaSlot = !entry.IsBlockMode && HasNoAllowedVpnVariant(entry)
                        ? TileOwnSlotId(entry) : null;
                    // viaSlot is set only outside block mode when every allowed slot is off;
                    // canBypass then guarantees the tile has its own slot. The chip's flag is
                    // raised whenever any tile is reconnecting.
                    overlay.Children.Add(MakeCornerChip(SymbolRegular.ArrowUp24, 14,
                        new Thickness(0, 31, 5, 0), HorizontalAlignment.Right,
                        KillTip(entry, "Main_TipConnectOne"), _reconnectingId != null,
                        async () => await ReconnectOneAsync(entry, true, viaSlot), guard: entry.KillSwitch));
                }
            }

            // Удалить — правый верхний угол, только у пользовательских плиток.
            if (!entry.IsBuiltIn)
            {
                var binChip = MakeCornerChip(
                    SymbolRegular.Delete24, 13, new Thickness(0, 5, 5, 0),
                    HorizontalAlignment.Right,
                    Loc.T("Main_TipDeleteTile"), false, () => DeleteTile(entry));
                // The hot colours are applied only when MakeCornerChip returns a Border.
                if (binChip is Border binBorder)
                {
                    binBorder.MouseEnter += (_, _) =>
                    {
                        binBorder.Background = TileBinHotBg;
                        binBorder.BorderBrush = TileBinHotBorder;
                    };
                }
                overlay.Children.Add(binChip);
            }

            // Встроенная плитка: кнопка справки сверху по центру, видна
            // только при наведении на плитку.
            if (entry.IsBuiltIn)
            {
                // The help chip lives inside helpBox, which supplies the margin and the backing
                // square. The button's own margin is therefore zeroed.
                var openBtn = MakeCornerChip(SymbolRegular.Info24, 14,
                    new Thickness(0, 5, 0, 0), HorizontalAlignment.Center,
                    Loc.T("Main_TipBuiltInHelp"), false, () => _ = ShowBuiltInHelpAsync(entry),
                    iconBrush: Theme.SpeedGreen);
                var helpBox = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 5, 0, 0),
                    Visibility = Visibility.Hidden
                };
                helpBox.Children.Add(new Border
                {
                    Width = 22, Height = 22,
                    CornerRadius = new CornerRadius(6),
                    Background = Theme.OverlayCardBg
                });
                openBtn.Margin = new Thickness(0);
                helpBox.Children.Add(openBtn);
                // These handlers are attached to the whole tile, so the help button appears
                // whenever the pointer is anywhere over it.
                border.MouseEnter += (_, _) => helpBox.Visibility = Visibility.Visible;
                border.MouseLeave += (_, _) => helpBox.Visibility = Visibility.Hidden;
                overlay.Children.Add(helpBox);
            }

            border.Child = overlay;

            // Hover styling is the same for bright and dimmed tiles. On leave, the styling is
            // restored from the bright flag captured when the tile was built.
            border.MouseEnter += (s, ev) =>
            {
                border.Background = Theme.TileBgHover;
                border.BorderBrush = Theme.TileBorderHover;
            };
            border.MouseLeave += (s, ev) =>
            {
                border.Background = bright ? Theme.TileBg : Theme.TileDisabledBg;
                border.BorderBrush = bright ? Theme.TileBorder : Theme.TileDisabledBorder;
            };
            border.MouseLeftButtonUp += (s, ev) => OnTileClick(entry);
            // правый клик по плитке — то же, что левый
            border.MouseRightButtonUp += (s, ev) => { ev.Handled = true; OnTileClick(entry); };
            return border;
        }

        /// <summary>
        ///     Диск с «буквой» программы — для плиток без собственной иконки:
        ///     детерминированный цвет из фирменной гаммы, в середине инициалы.
        ///     Тот же цвет на всех машинах: имя → hash → индекс палитры.
        /// </summary>
        private FrameworkElement MakeMonogram(string name, double size)
        {
            // Hashing is case-insensitive and ignores surrounding spaces, so "Foo " and "foo" get
            // the same colour.
            name = (name ?? "").Trim();
            int h = 17;
            var key = name.ToLowerInvariant();
            // An int hash of 17 then h*31 + char, wrapping on overflow. For "a" (code 97): 17*31 +
            // 97 = 624.
            for (int i = 0; i < key.Length; i++) h = h * 31 + key[i];
            // цвет из палитры по хэшу имени; верх градиента чуть светлее
            var c = MonogramColors[(h & 0x7fffffff) % MonogramColors.Length];
            // The top stop is 24 lighter per channel, capped at 255. A 90-degree angle runs the
            // gradient from top to bottom.
            var brush = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(0xFF,
                    (byte)Math.Min(255, c.R + 24),
                    (byte)Math.Min(255, c.G + 24),
                    (byte)Math.Min(255, c.B + 24)), c, 90);
            // Frozen so the brush is read-only and cheaper to render.
            brush.Freeze();
            return new Border
            {
                Width = size, Height = size,
                CornerRadius = new CornerRadius(size * 0.24),
                Background = brush,
                Margin = new Thickness(0, 0, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Center,
                // чуть приподнимаем буквы, иначе глиф визуально «в полу»
                Child = new TextBlock
                {
                    Text = Initials(name),
                    FontSize = size * 0.42,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, size * 0.03)
                }
            };
        }

        /// <summary>
        ///     1-2 символа из имени программы. Слова делятся пробелом, «-», «_»
        ///     и «.»; слова, начинающиеся не с буквы/цифры, пропускаются.
        ///     Первое слово начинается с цифры — его первые два знака;
        ///     два слова и больше через пробел — первые буквы двух первых слов;
        ///     иначе первая буква.
        /// </summary>
        private static string Initials(string name)
        {
            // A null or blank name yields "?".
            if (string.IsNullOrWhiteSpace(name)) return "?";
            // Examples: "Visual Studio Code" gives VS; "7-Zip" gives 7 because the first word
            // starts with a digit; "my-app" gives M because there is no space; "123abc" gives 12.
            var words = name.Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => char.IsLetterOrDigit(w[0])).ToList();
            // If every word starts with a symbol, such as "(beta)", the first character of the
            // name itself is used.
            if (words.Count == 0) return name.Substring(0, 1).ToUpperInvariant();
            if (char.IsDigit(words[0][0]))
                return new string(words[0].Where(char.IsLetterOrDigit).Take(2).ToArray()).ToUpperInvariant();
            if (words.Count >= 2 && name.Contains(' '))
                return (words[0].Substring(0, 1) + words[1].Substring(0, 1)).ToUpperInvariant();
            return words[0].Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        ///     Плитка «весь трафик» только показывает в подвале, куда идёт её
        ///     трафик (блокировка или VPN); остальные плитки запускаются.
        /// </summary>
        private async void OnTileClick(AppEntry entry)
        {
            // The all-traffic tile only reports where its traffic goes. The shield prefix is
            // stripped from the label so the footer text reads plainly.
            if (entry.IsAllTraffic)
            {
                StatusFoot.Text = entry.IsBlocking
                    ? Loc.T("Main_FootAllTrafficBlock")
                    : Loc.T("Main_FootAllTrafficOn", TileVpnLabel(entry).Replace("🛡 ", ""));
                return;
            }
            // ConfigureAwait(true) keeps the continuation on the UI thread, where the tile and
            // window state live.
            await LaunchFromTileAsync(entry).ConfigureAwait(true);
        }
    }
}
