/*
 * Shows one of two editable tables over a shared AppConfig: rule entries from Apps, or VPN
 * variants from VpnSlots, chosen by Mode in the constructor. Row objects are snapshots, so after
 * every change the table is rebuilt from the config instead of being edited in place. Each
 * mutation is passed to CommitAsync, which hands it to the caller's commit delegate (or a default
 * that applies it and saves) and shows an error overlay if it throws. The add, edit and delete
 * handlers first pass LockPrompt, and the slot table stays hidden under a placeholder until access
 * is open. Checkbox state lives on the rows, and the header tri-state values are recomputed after
 * each toggle or rebuild.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MihomoLauncher.Models;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    public partial class ListsWindow : Wpf.Ui.Controls.FluentWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Base for both row kinds. It holds the checkbox state and raises PropertyChanged only
        /// when the value really changes, so a header toggle that sets an already-checked row to
        /// true raises nothing for that row.
        /// </summary>
        public abstract class CheckRow : INotifyPropertyChanged
        {
            private bool _checked;
            public bool IsChecked
            {
                get => _checked;
                set { if (_checked != value) { _checked = value; OnPropertyChanged(nameof(IsChecked)); } }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? n = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        /// <summary>
        /// Snapshot of one AppEntry. The name, path and labels are computed once in the
        /// constructor, so later edits to the entry show only after RefreshAppRows builds new rows.
        /// </summary>
        public class AppRow : CheckRow
        {
            public AppEntry Entry { get; }
            public string Name { get; }
            public string DisplayPath { get; }
            public string VpnLabel { get; }
            public string KillSwitchLabel { get; }
            public AppRow(AppEntry e)
            {
                Entry = e;
                Name = e.Name;
                DisplayPath = PathSummary(e);
                VpnLabel = e.RequiresVpn ? Loc.T("Set_Yes") : Loc.T("Set_No");
                KillSwitchLabel = e.KillSwitch ? Loc.T("Set_On") : Loc.T("Set_Off");
            }

            // Все пути текущих правил: приложения + сайты (файл БК тоже путь или URL)
            private static string PathSummary(AppEntry e)
            {
                // Null programs and programs with neither Path nor Aumid are dropped first, and
                // sites are filtered the same way. A program flagged Launch wins, then a site
                // flagged Launch, then the first program, then the first site. Example: a program
                // without Launch plus a site with Launch sets s0 and leaves p0 null, so the
                // fallback is skipped and the site's Url is shown. With nothing usable the result
                // is "—".
                var progs = (e.Programs ?? new List<RuleProgram>())
                    .Where(p => p != null && (!string.IsNullOrWhiteSpace(p.Path) || !string.IsNullOrWhiteSpace(p.Aumid))).ToList();
                var sites = (e.Sites ?? new List<RuleSite>())
                    .Where(s => s != null && (!string.IsNullOrWhiteSpace(s.Url) || !string.IsNullOrWhiteSpace(s.ClashRuleUrl))).ToList();
                var p0 = progs.FirstOrDefault(p => p.Launch);
                var s0 = sites.FirstOrDefault(s => s.Launch);
                if (p0 == null && s0 == null)
                {
                    if (progs.Count > 0) p0 = progs[0];
                    else if (sites.Count > 0) s0 = sites[0];
                }
                if (p0 != null)
                {
                    // Path is preferred over Aumid, and the trimmed value is returned only when
                    // something is left after trimming.
                    var v = !string.IsNullOrWhiteSpace(p0.Path) ? p0.Path.Trim() : (p0.Aumid ?? "").Trim();
                    if (v.Length > 0) return v;
                }
                if (s0 != null)
                {
                    // For a site, Url is preferred over ClashRuleUrl, following the same trimming
                    // rule as programs.
                    var v = !string.IsNullOrWhiteSpace(s0.Url) ? s0.Url.Trim() : (s0.ClashRuleUrl ?? "").Trim();
                    if (v.Length > 0) return v;
                }
                return "—";
            }
        }

        /// <summary>
        /// Snapshot of one VPN slot. Number is the 1-based position that RefreshSlotRows passes in,
        /// so it changes when slots are reordered or removed.
        /// </summary>
        public class SlotRow : CheckRow
        {
            public VpnSlot Slot { get; }
            public int Number { get; }
            public string Name { get; }
            public string KindLabel { get; }
            public string ValueLabel { get; }
            public string EnabledLabel { get; }
            public string StatusLabel { get; }   // ответ вкладки «Пинг»: «Отвечает»/«Нет ответа»/пусто
            public SlotRow(VpnSlot s, int number)
            {
                Slot = s;
                Number = number;
                Name = s.Name;
                // Any kind not listed here, including values added later to the enum, gets the
                // WireGuard .conf label.
                KindLabel = s.Kind switch
                {
                    VpnSlotKind.Vless => "VLESS",
                    VpnSlotKind.ClashSub => Loc.T("Set_KindClashSub"),
                    VpnSlotKind.Hysteria2 => "Hysteria2",
                    VpnSlotKind.ShareLink => ShareLinks.LabelOf(s.Value),
                    _ => "WireGuard .conf",
                };
                ValueLabel = s.Value ?? "";
                EnabledLabel = s.Enabled ? "✓" : "—";
                // Health is read from SlotHealth only when the row is built. A status that changes
                // later is shown only after RefreshSlotRows recreates the rows.
                StatusLabel = SlotHealth.Get(s.Id) switch
                {
                    SlotState.Alive => Loc.T("Set_SlotAnswers"),
                    SlotState.Dead => Loc.T("Set_SlotNoAnswer"),
                    _ => "",
                };
            }
        }

        private readonly AppConfig _cfg;
        private readonly Mode _mode;
        /// <summary>
        /// Receives the whole change as an async function, so the owner can wrap the write in its
        /// own checks, locking and saving.
        /// </summary>
        private readonly Func<Func<Task>, Task> _commit;
        /// <summary>
        /// Placeholder that covers the slot grid while access is locked. Null means the grid is not
        /// covered.
        /// </summary>
        private Border? _slotsCover;

        public enum Mode { Vpn, Rules }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Tri-state for the apps header: false when no rows are checked, true when all are, null
        /// when only some are. RecomputeAppsAll sets it.
        /// </summary>
        private System.Nullable<bool> _allAppsChecked = false;
        public System.Nullable<bool> AllAppsChecked
        {
            get => _allAppsChecked;
            set { _allAppsChecked = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Same tri-state rule for the slots table, set by RecomputeSlotsAll.
        /// </summary>
        private System.Nullable<bool> _allSlotsChecked = false;
        public System.Nullable<bool> AllSlotsChecked
        {
            get => _allSlotsChecked;
            set { _allSlotsChecked = value; OnPropertyChanged(); }
        }

        private readonly ObservableCollection<AppRow> _appRows = new();
        private readonly ObservableCollection<SlotRow> _slotRows = new();

        /// <summary>
        /// InitializeComponent must run first, because every named control used below comes from
        /// it. Both grids get their ItemsSource before the Refresh calls, so those calls can set
        /// SelectedIndex on filled grids.
        /// </summary>
        public ListsWindow(AppConfig cfg, Mode mode, Func<Func<Task>, Task>? commit = null)
        {
            InitializeComponent();
            _cfg = cfg;
            _mode = mode;
            // Запись списков в конфиг идёт через тот же writer, что и кнопки в окне настроек
            // (проверка файла, WriteLock, WriteAll, обновление правил) — один путь записи на всё.
            _commit = commit ?? (async change => { await change(); AppConfigStore.Save(_cfg); });
            DataContext = this;

            var isVpn = mode == Mode.Vpn;
            CardSlots.Visibility = isVpn ? Visibility.Visible : Visibility.Collapsed;
            CardRules.Visibility = isVpn ? Visibility.Collapsed : Visibility.Visible;
            Title = Loc.T(isVpn ? "Set_VpnVariants" : "Set_Rules");
            // The rules layout gets a fixed height of 640, while the VPN layout keeps the height
            // set in XAML.
            if (!isVpn) Height = 640;

            GridApps.ItemsSource = _appRows;
            GridSlots.ItemsSource = _slotRows;

            RefreshAppRows();
            RefreshSlotRows();
            // Drag is wired after the first fill, and it works on the same collections that the
            // later refreshes clear and refill.
            InitRowDrag();

            // Вкладка VPN без пароля скрыта полностью: не видно ни вариантов, ни «открыть доступ»
            if (isVpn) CoverVpnListIfLocked();
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        // Изменение + запись на диск (обе таблицы); фиксация — кнопками в каждой таблице
        private async Task CommitAsync(Action change)
        {
            // Wraps the synchronous change as a completed Task for the commit delegate. Any
            // exception from the change or from the write is caught and shown as a message, and a
            // failure of that message box is swallowed. Callers carry on after a failure and
            // rebuild their rows from whatever the config holds.
            try
            {
                await _commit(() => { change(); return Task.CompletedTask; });
            }
            catch (Exception ex)
            {
                try { await OverlayDialog.MessageAsync(this, Loc.T("Set_Error"), ex.Message, "OK"); } catch { }
            }
        }

        // Вкладка VPN: пока список вариантов скрыт, показываем затычку с «открыть доступ»
        private void CoverVpnListIfLocked()
        {
            // Nothing is covered when access is already open, or when the grid's parent is not a
            // Grid the cover could be added to.
            if (AccessLock.IsOpen(_cfg)) return;
            if (GridSlots.Parent is not Grid parent) return;

            var open = new Wpf.Ui.Controls.Button
            {
                Content = Loc.T("Lock_BtnShowVpn"),
                Appearance = Wpf.Ui.Controls.ControlAppearance.Primary,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0),
            };
            // The button goes through the same password check as the slot buttons, and it removes
            // the cover when the check passes.
            open.Click += async (s, e) => await RequireVpnListAsync();

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T("Lock_VpnHidden"),
                FontSize = 13,
                Opacity = 0.75,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
            stack.Children.Add(open);

            _slotsCover = new Border
            {
                Child = stack,
                Background = System.Windows.Media.Brushes.Transparent,
                MinHeight = 90,
            };
            // The cover takes the grid's own row in the parent Grid, so it sits in the same place
            // as the hidden table.
            Grid.SetRow(_slotsCover, Grid.GetRow(GridSlots));
            GridSlots.Visibility = Visibility.Hidden; // сохраняет размер карточки, данные не попадают в поток
            parent.Children.Add(_slotsCover);
        }

        // Список вариантов с подписками содержит секреты: без пароля он не открывается
        private async Task<bool> RequireVpnListAsync()
        {
            // Every call goes through LockPrompt.RequireAsync. Only the first call that succeeds
            // removes the cover and shows the grid; later calls just return true.
            if (!await LockPrompt.RequireAsync(this, _cfg)) return false;
            if (_slotsCover != null)
            {
                (GridSlots.Parent as Grid)?.Children.Remove(_slotsCover);
                _slotsCover = null;
                GridSlots.Visibility = Visibility.Visible;
            }
            return true;
        }

        private void RefreshAppRows()
        {
            // The selected index is read before Clear empties the grid, then clamped. Example:
            // index 4 is selected and two rows are deleted, leaving 3 rows; 4 is out of range, so
            // row 0 is selected.
            var keep = GridApps.SelectedIndex;
            _appRows.Clear();
            foreach (var a in _cfg.Apps)
                if (a != null) _appRows.Add(new AppRow(a));
            if (_appRows.Count > 0)
                GridApps.SelectedIndex = keep >= 0 && keep < _appRows.Count ? keep : 0;
            RecomputeAppsAll();
        }

        private async void OnAddApp(object sender, RoutedEventArgs e)
        {
            if (!await LockPrompt.RequireAsync(this, _cfg)) return;
            var dlg = new EditRuleDialog(null, _cfg.VpnSlots) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
            var added = dlg.Result;
            // The new rule is placed in the current tile tab before it is added. Normalize then
            // runs inside the same commit, so the tab data is saved together with the new rule.
            added.TabId = TileTabs.CurrentIdForNew(_cfg);
            await CommitAsync(() => { _cfg.Apps.Add(added); TileTabs.Normalize(_cfg); });
            RefreshAppRows();
            // Rows were recreated, so the new rule's row is found by reference to the added entry,
            // not by index.
            var i = _appRows.ToList().FindIndex(r => ReferenceEquals(r.Entry, added));
            if (i >= 0) GridApps.SelectedIndex = i;
        }

        private async void OnEditApp(object sender, RoutedEventArgs e)
        {
            var entry = (GridApps.SelectedItem as AppRow)?.Entry;
            if (entry == null) return;
            if (!await LockPrompt.RequireAsync(this, _cfg)) return;
            // The entry may have been removed while the lock prompt was open, so editing stops if
            // it is no longer in Apps.
            if (_cfg.Apps.IndexOf(entry) < 0) return;
            var sel = GridApps.SelectedIndex;
            var dlg = new EditRuleDialog(entry, _cfg.VpnSlots) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
            var edited = dlg.Result;
            // The entry's index is looked up again inside the commit, and the edited copy replaces
            // it by reference. If the entry has gone, nothing is changed.
            await CommitAsync(() => { var i = _cfg.Apps.IndexOf(entry); if (i >= 0) _cfg.Apps[i] = edited; });
            RefreshAppRows();
            GridApps.SelectedIndex = sel;
        }

        private async void OnDeleteApp(object sender, RoutedEventArgs e)
        {
            // Checked rows take priority over the selected row. Built-in entries are then left
            // out, so a selection of only built-ins does nothing.
            var targets = CheckedOrSelected(_appRows, GridApps.SelectedItem as AppRow).Where(t => !t.IsBuiltIn).ToList();
            if (targets.Count == 0) return;
            if (!await LockPrompt.RequireAsync(this, _cfg)) return;
            // One target gets a message with its name; several get a message with the count.
            var msg = targets.Count == 1 ? Loc.T("Set_DeleteOneFromList", targets[0].Name)
                                         : Loc.T("Set_DeleteRulesMany", targets.Count);
            if (!await OverlayDialog.ConfirmAsync(this, Loc.T("Set_DeleteRuleTitle"), msg,
                    Loc.T("Set_BtnDelete"), Loc.T("Set_BtnCancel"), Wpf.Ui.Controls.ControlAppearance.Primary)) return;
            await CommitAsync(() => { foreach (var t in targets) _cfg.Apps.Remove(t); });
            RefreshAppRows();
        }

        // Отмеченные строки, а если их нет — выделенная
        private static List<AppEntry> CheckedOrSelected(IEnumerable<AppRow> rows, AppRow? selected)
        {
            var list = rows.Where(r => r.IsChecked).Select(r => r.Entry).ToList();
            if (list.Count > 0) return list;
            if (selected?.Entry == null) return new List<AppEntry>();
            return new List<AppEntry> { selected.Entry };
        }

        // Реальное обновление наборов правил по их ссылкам (загружает списки, фиксирует даты проверки)
        private async void OnRefreshRules(object sender, RoutedEventArgs e)
        {
            // Collects every site in every rule that has a rule-list URL. Sites without one are
            // not refreshed.
            var sites = _cfg.Apps.Where(a => a != null)
                .SelectMany(a => a.Sites ?? new List<RuleSite>())
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.ClashRuleUrl)).ToList();
            if (sites.Count == 0)
            {
                await OverlayDialog.MessageAsync(this, Loc.T("Set_NoLists"), Loc.T("Set_NoListsDesc"), "OK");
                return;
            }
            var sel = GridApps.SelectedIndex;
            // The button stays disabled until the finally block, so the refresh cannot be started
            // twice at once.
            BtnRefreshLink.IsEnabled = false;
            int okCount = 0;
            int total = 0;
            try
            {
                // Загрузка наборов (на потоке), запись даты и строк — на потоке UI, один Save
                var fresh = new List<(RuleSite Target, List<string> Items, string When)>();
                foreach (var s in sites)
                {
                    // Each download fills a copy, so the live config is not changed from the
                    // worker thread. The results are applied later inside one commit on the UI
                    // thread.
                    var copy = new RuleSite { Url = s.Url, ClashRuleUrl = s.ClashRuleUrl, Launch = s.Launch };
                    try
                    {
                        // A link that fails is skipped. okCount counts the links that succeeded
                        // and total adds up their items. Example: three links where one fails and
                        // the others return 10 and 5 items report 2 of 3 and 15 items.
                        await Task.Run(() => ClashRuleService.RefreshAsync(copy));
                        fresh.Add((s, copy.RuleItems, copy.RuleFetchedUtc));
                        okCount++;
                        total += copy.RuleItems?.Count ?? 0;
                    }
                    catch { } // такую ссылку не удалось загрузить — остальные продолжаем
                }
                // If no link succeeded, nothing is committed, but the rows are still rebuilt and
                // the summary is still shown.
                if (fresh.Count > 0)
                    await CommitAsync(() =>
                    {
                        foreach (var (Target, Items, When) in fresh)
                        {
                            Target.RuleItems = Items;
                            Target.RuleFetchedUtc = When;
                        }
                    });
                RefreshAppRows();
                GridApps.SelectedIndex = sel;
                await OverlayDialog.MessageAsync(this, Loc.T("Set_Done"), Loc.T("Set_ListsRefreshed", okCount, sites.Count, total), "OK");
            }
            finally { BtnRefreshLink.IsEnabled = true; }
        }

        // Перетаскивание строк мышью за любое место (курсор перетаскивания); записывается в конфиг
        private void InitRowDrag()
        {
            // The predicate is true for a built-in entry, or for every row while AccessLock is
            // closed. Note that && binds before ||, so the closed lock applies to all rows.
            new GridRowDrag<AppRow>(GridApps, _appRows, r => r.Entry != null && r.Entry.IsBuiltIn || !AccessLock.IsOpen(_cfg),
                OnRulesReordered);
            // Слоты — варианты VPN: список с подписками требует пароля и на перетаскивание
            new GridRowDrag<SlotRow>(GridSlots, _slotRows, _ => !AccessLock.IsOpen(_cfg), OnSlotsReordered);
        }

        private async void OnRulesReordered(List<AppRow> order, AppRow dropped)
        {
            // Rows exist only for entries that are not null, so the new order covers the non-null
            // positions of Apps. Null entries stay where they are.
            var entries = order.Select(r => r.Entry).ToList();
            var stale = false;
            await CommitAsync(() =>
            {
                // Example: Apps [A, null, B, C] dragged into the order [C, A, B] gives positions
                // [0, 2, 3] and writes [C, null, A, B]. A count mismatch means Apps changed since
                // the rows were built, so nothing is written.
                var positions = Enumerable.Range(0, _cfg.Apps.Count).Where(i => _cfg.Apps[i] != null).ToList();
                if (positions.Count != entries.Count)
                {
                    stale = true; // список изменили параллельно — перестроим таблицу
                    return;
                }
                for (int k = 0; k < positions.Count; k++) _cfg.Apps[positions[k]] = entries[k];
            });
            if (stale) { RefreshAppRows(); return; }
            // The rows were not rebuilt, so the dropped row object is still in the grid and can be
            // selected again.
            GridApps.SelectedItem = dropped;
        }

        private async void OnSlotsReordered(List<SlotRow> order, SlotRow dropped)
        {
            // The whole slot list is replaced with the dragged order. The numbers come back
            // through RefreshSlotRows.
            var slots = order.Select(r => r.Slot).ToList();
            await CommitAsync(() =>
            {
                _cfg.VpnSlots.Clear();
                _cfg.VpnSlots.AddRange(slots);
            });
            // The position of the dropped row is taken before the rebuild replaces the row
            // objects, and it becomes the new selection.
            var newIndex = order.IndexOf(dropped);
            RefreshSlotRows();
            GridSlots.SelectedIndex = newIndex;
        }

        private void RefreshSlotRows()
        {
            var keep = GridSlots.SelectedIndex;
            _slotRows.Clear();
            for (int i = 0; i < _cfg.VpnSlots.Count; i++)
                _slotRows.Add(new SlotRow(_cfg.VpnSlots[i], i + 1));
            if (_slotRows.Count > 0)
                GridSlots.SelectedIndex = keep >= 0 && keep < _slotRows.Count ? keep : 0;
            RecomputeSlotsAll();
        }

        // Просмотр / обновление подписки варианта; после обновления — перезагрузка провайдера в ядре, если оно доступно
        private void ShowSubscription(VpnSlot? slot, bool refresh, Window? owner)
        {
            // Only subscription-type slots have a subscription to show, so any other slot, or
            // null, does nothing.
            if (slot == null || slot.Kind != VpnSlotKind.ClashSub) return;
            var idx = _cfg.VpnSlots.IndexOf(slot);
            // The proxy name depends on the slot's 1-based position. If the slot is not in the
            // list, IndexOf gives -1 and 0 is passed.
            string proxyName = ProxyParsers.ProxyNameFor(slot, idx + 1);
            var dlg = new SubscriptionDialog(_cfg, proxyName, slot.Value, slot.Name)
            {
                Owner = owner,
                AutoRefresh = refresh,
                AfterRefresh = async () =>
                {
                    var ctrl = new MihomoController(_cfg);
                    if (await ctrl.IsApiReachableAsync())
                        await ctrl.RefreshProviderAsync(proxyName + "_prov");
                },
            };
            dlg.ShowDialog();
        }

        private async void OnAddSlot(object sender, RoutedEventArgs e)
        {
            if (!await RequireVpnListAsync()) return;
            // The dialog gets the existing names and may return more than one slot. All of them
            // are added in a single commit.
            var dlg = new EditSlotDialog(null, _cfg.VpnSlots.Select(s => s.Name)) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Results.Count == 0) return;
            var added = dlg.Results.ToList();
            await CommitAsync(() =>
            {
                foreach (var slot in added)
                {
                    _cfg.VpnSlots.Add(slot);
                    // Новый вариант по умолчанию выключен во всех правилах
                    foreach (var app in _cfg.Apps ?? new List<AppEntry>())
                    {
                        if (app == null) continue;
                        // Entries with no list get one first, and Contains keeps the same slot id
                        // from being added twice.
                        app.DisabledVpnSlotIds ??= new List<string>();
                        if (!app.DisabledVpnSlotIds.Contains(slot.Id)) app.DisabledVpnSlotIds.Add(slot.Id);
                    }
                }
            });
            RefreshSlotRows();
            // New slots are appended, so the last row is the last slot that was added.
            if (_slotRows.Count > 0) GridSlots.SelectedIndex = _slotRows.Count - 1;
        }

        private async void OnEditSlot(object sender, RoutedEventArgs e)
        {
            if (!await RequireVpnListAsync()) return;
            int idx = GridSlots.SelectedIndex;
            // Grid rows are built in VpnSlots order, so the grid index maps straight to the list.
            // An index out of range does nothing.
            if (idx < 0 || idx >= _cfg.VpnSlots.Count) return;
            var slot = _cfg.VpnSlots[idx];
            // The names of the other slots are passed so the edited slot's own name is left out.
            var others = _cfg.VpnSlots.Where((_, i) => i != idx).Select(s => s.Name);
            var dlg = new EditSlotDialog(slot, others) { Owner = this };
            // The edit dialog owns the subscription dialog, so that dialog opens above it.
            dlg.ShowSubscription = refresh => ShowSubscription(slot, refresh, dlg);
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
            var edited = dlg.Result;
            // The original slot is found by reference inside the commit and replaced with the
            // edited copy.
            await CommitAsync(() => { var i = _cfg.VpnSlots.IndexOf(slot); if (i >= 0) _cfg.VpnSlots[i] = edited; });
            RefreshSlotRows();
            GridSlots.SelectedIndex = idx;
        }

        private async void OnDeleteSlot(object sender, RoutedEventArgs e)
        {
            if (!await RequireVpnListAsync()) return;
            // Checked slots take priority over the selected row. Unlike rules, slots have no
            // built-in exemption.
            var targets = _slotRows.Where(r => r.IsChecked).Select(r => r.Slot).ToList();
            if (targets.Count == 0 && GridSlots.SelectedItem is SlotRow sel) targets.Add(sel.Slot);
            if (targets.Count == 0) return;
            var msg = targets.Count == 1 ? Loc.T("Set_DeleteOneFromList", targets[0].Name)
                                         : Loc.T("Set_DeleteVariantsMany", targets.Count);
            if (!await OverlayDialog.ConfirmAsync(this, Loc.T("Set_DeleteVariantTitle"), msg,
                    Loc.T("Set_BtnDelete"), Loc.T("Set_BtnCancel"), Wpf.Ui.Controls.ControlAppearance.Primary)) return;
            await CommitAsync(() => { foreach (var t in targets) _cfg.VpnSlots.Remove(t); });
            RefreshSlotRows();
        }

        // Галочки: клик по ячейке переключает строку, клик по шапке — все строки таблицы (таблица — в Tag).
        private void CellCheck_Click(object sender, MouseButtonEventArgs e)
        {
            // Toggles only rows whose DataContext is a CheckRow, then refreshes the matching
            // header state. The event is marked handled so it stops routing there.
            if (sender is FrameworkElement el && el.DataContext is CheckRow row)
            {
                row.IsChecked = !row.IsChecked;
                if (row is AppRow) RecomputeAppsAll(); else if (row is SlotRow) RecomputeSlotsAll();
                e.Handled = true;
            }
        }

        private void HeaderCheck_Click(object sender, MouseButtonEventArgs e)
        {
            // The element's Tag, "apps" or "slots", tells which table the header belongs to. Any
            // other Tag changes nothing.
            var grid = (sender as FrameworkElement)?.Tag as string;
            if (grid == "apps")
            {
                // A partial or empty state turns every row on, and only the all-checked state
                // turns every row off. Example: 2 of 5 checked gives null, so all 5 become
                // checked.
                bool on = !(AllAppsChecked ?? false);
                foreach (var r in _appRows) r.IsChecked = on;
                RecomputeAppsAll();
            }
            else if (grid == "slots")
            {
                bool on = !(AllSlotsChecked ?? false);
                foreach (var r in _slotRows) r.IsChecked = on;
                RecomputeSlotsAll();
            }
            e.Handled = true;
        }

        private void RecomputeAppsAll() => AllAppsChecked = TriState(_appRows);
        private void RecomputeSlotsAll() => AllSlotsChecked = TriState(_slotRows);

        private static bool? TriState<T>(ObservableCollection<T> rows) where T : CheckRow
        {
            // An empty table counts as unchecked, not as all checked.
            if (rows.Count == 0) return false;
            var c = rows.Count(r => r.IsChecked);
            return c == 0 ? false : c == rows.Count ? true : (bool?)null;
        }

        // Пустое место окна — снимает выделение строк, чтобы на них не висел интерфейс.
        private void OnBackgroundMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks inside rows, column headers, buttons or text boxes keep the selection. Only
            // clicks elsewhere clear it.
            if (IsWithinInteractive(e.OriginalSource as DependencyObject)) return;
            GridSlots.SelectedIndex = -1;
            GridApps.SelectedIndex = -1;
            // Moving focus to the root takes it away from the grids. Any exception while focusing
            // is ignored.
            try { Keyboard.Focus(RootGrid); } catch { }
        }

        private static bool IsWithinInteractive(DependencyObject? d)
        {
            while (d != null)
            {
                if (d is DataGridRow || d is System.Windows.Controls.Primitives.DataGridColumnHeader
                    || d is System.Windows.Controls.Primitives.ButtonBase || d is System.Windows.Controls.Primitives.TextBoxBase) return true;
                // Walks up the visual tree, and falls back to the logical parent when there is no
                // visual parent. The loop ends at the root.
                d = System.Windows.Media.VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
            }
            return false;
        }
    }
}
