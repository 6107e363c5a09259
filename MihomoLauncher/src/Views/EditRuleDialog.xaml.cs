using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Wpf.Ui.Controls;
using MBox = System.Windows.MessageBox;

namespace MihomoLauncher.Views
{
    // A null entry adds a new rule; otherwise it edits that rule.
    public partial class EditRuleDialog : FluentWindow
    {
        private readonly AppEntry? _editing;
        private readonly SaveGuard _saveGuard;
        public AppEntry? Result { get; private set; }
        // The sites and programs of the rule, as shown in the grid.
        readonly ObservableCollection<ItemRow> _items = new ObservableCollection<ItemRow>();
        ObservableCollection<SlotAllowChoice> _allowChoices = new ObservableCollection<SlotAllowChoice>();
        List<string> _hiddenDisabledIds = new List<string>();
        List<string> _hiddenRankedIds = new List<string>();
        public EditRuleDialog(AppEntry? existing, List<VpnSlot>? slots = null)
        {
            InitializeComponent();
            _editing = existing;
            Title = existing == null ? Loc.T("Rule_TitleAdd") : Loc.T("Rule_TitleEdit");
            Bar.Title = Title;
            ItemsGrid.ItemsSource = _items;
            BuildAllowSlotChoices(slots, existing);
            // A built-in has no name/targets to change, only a netlock to edit; the NIC row stays for both.

            if (existing != null)
            {
                TxtName.Text = existing.Name;
                TxtCheckUrl.Text = existing.CheckUrl ?? "";
                TxtIcon.Text = existing.IconPath ?? "";
                ChkKillSwitch.IsChecked = existing.KillSwitch;
                if (existing.LockNic)
                {
                    _lockCard = NetCards.Clean(existing.Interfaces).FirstOrDefault();
                    // The quiet flag stops OnLockNicChecked from replacing the stored card with
                    // the current one, or switching the lock back off, while loading.
                    _lockQuiet = true;
                    ChkLockNic.IsChecked = true;
                    _lockQuiet = false;
                    TxtLockNic.Text = _lockCard ?? "";
                }
                ChkSkipCheck.IsChecked = existing.SkipCheck;
                ChkAutoIcon.IsChecked = existing.AutoIcon;
                // Programs are loaded before sites, so when both carry a launch flag, AdoptItems
                // keeps the program's flag.
                foreach (var p in existing.Programs ?? new List<RuleProgram>())
                    _items.Add(ItemRow.FromProgram(p));
                foreach (var s in existing.Sites ?? new List<RuleSite>())
                    _items.Add(ItemRow.FromSite(s));
            }
            else
            {
                // New rules start with the kill switch, check skipping and auto icon turned on.
                ChkKillSwitch.IsChecked = true;
                ChkSkipCheck.IsChecked = true;
                ChkAutoIcon.IsChecked = true;
            }
            // AdoptItems runs before the CollectionChanged handler is attached, so it sets Owner
            // on the loaded rows itself; later rows get Owner from that handler.
            AdoptItems();
            _items.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                    foreach (ItemRow row in e.NewItems) row.Owner = this;
                UpdateEmptyHint();
            };
            UpdateEmptyHint();
            UpdateIconMode();
            // Guess a check URL once the name field loses focus.
            TxtName.LostFocus += (_, __) => AutoFillCheckUrl();
            // The key joins every saved field of each row and each slot's rank, so changing any of
            // them changes the key.
            _saveGuard = SaveGuard.Attach(this, BtnSave, () => SaveGuard.Join(_items, o =>
                {
                    var i = (ItemRow)o;
                    return (i.IsSite ? "S|" : "P|") + i.Url + "|" + i.ClashRuleUrl + "|" + i.Name + "|" + i.Path + "|" + i.Arguments + "|" + i.Aumid + "|" + (i.Launch ? "1" : "0");
                })
                + "#" + SaveGuard.Join(_allowChoices, o =>
                {
                    var c = (SlotAllowChoice)o;
                    return c.Id + ":" + c.Rank.ToString();
                }),
                existing == null
                    ? () => !string.IsNullOrWhiteSpace(TxtName.Text) || _items.Count > 0
                    : null);
            // A built-in only shows its network options.
            if (existing != null && existing.IsAllTraffic)
            {
                Title = Bar.Title = existing.Name;
                RowName.Visibility = RowIcon.Visibility = RowItems.Visibility = RowAddButtons.Visibility = Visibility.Collapsed;
                ChkKillSwitch.ToolTip = Loc.T("AllTraffic_KillTip");
                // With the rows above collapsed, the VPN row would stay in row 4 below the empty
                // star row. Row 1 places it straight under the title bar.
                System.Windows.Controls.Grid.SetRow(RowVpn, 1);
                MinHeight = 300;
                Height = 440;
            }
        }
        bool _lockQuiet, _saving;
        string? _lockCard;
        // Locks to the card the rule currently uses; without one the switch goes back off.
        async void OnLockNicChecked(object sender, RoutedEventArgs e)
        {
            if (_lockQuiet) return;
            // A new rule has no entry yet, so the current card is looked up for a blank entry.
            var cur = NetCards.CurrentOf(_editing ?? new AppEntry());
            if (cur == null)
            {
                // Reverting with the quiet flag set keeps OnLockNicUnchecked from running for a
                // change the user never made.
                _lockQuiet = true; ChkLockNic.IsChecked = false; _lockQuiet = false;
                await OverlayDialog.MessageAsync(this, Loc.T("Rule_LockNicNoneTitle"), Loc.T("Rule_LockNicNone"), "OK");
                return;
            }
            _lockCard = cur;
            TxtLockNic.Text = cur;
        }
        void OnLockNicUnchecked(object sender, RoutedEventArgs e)
        {
            if (_lockQuiet) return;
            _lockCard = null;
            TxtLockNic.Text = "";
        }
        // Unlocked keeps whatever interfaces the rule already had.
        List<string> SavedInterfaces() =>
            ChkLockNic.IsChecked == true && !string.IsNullOrEmpty(_lockCard)
                ? new List<string> { _lockCard! }
                : new List<string>(_editing?.Interfaces ?? new List<string>());
        // Only one entry may hold the launch tile.
        internal void ClearSiblingLaunch(ItemRow keep)
        {
            foreach (ItemRow r in _items)
                if (!ReferenceEquals(r, keep) && r.Launch) r.Launch = false;
        }
        // After loading: keep the first launch tile, refuse a second (deliberately not "last wins").
        void AdoptItems()
        {
            foreach (ItemRow r in _items) r.Owner = this;
            bool seen = false;
            foreach (ItemRow r in _items)
            {
                if (!r.Launch) continue;
                if (seen) r.Launch = false;
                else seen = true;
            }
        }
        // Removing the entry that held the tile hands it to the best-ranked survivor.
        void GiveTileToBest()
        {
            // OrderByDescending is stable, so among equal ranks the earliest row wins. A program
            // (3) beats a site (2), which beats a rule list (1). An empty list leaves best null.
            ItemRow? best = _items.OrderByDescending(i => i.TileRank).FirstOrDefault();
            if (best != null) best.Launch = true;
        }
        // Click the empty space of the dialog only -- not a DataGridRow / column header / control -- to
        // deselect the row.
        void OnBackgroundClick(object sender, MouseButtonEventArgs e)
        {
            if (IsWithinInteractive(e.OriginalSource as DependencyObject)) return;
            ItemsGrid.SelectedItem = null;
            Keyboard.ClearFocus();
            FocusManager.SetFocusedElement(this, this);
        }
        static bool IsWithinInteractive(DependencyObject? d)
        {
            while (d != null)
            {
                if (d is DataGridRow || d is System.Windows.Controls.Primitives.DataGridColumnHeader || d is System.Windows.Controls.Primitives.ButtonBase
                    || d is System.Windows.Controls.Primitives.TextBoxBase) return true;
                // Falls back to the logical parent where the visual tree gives none, so the walk
                // can continue to the window.
                d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
            }
            return false;
        }
        /// <summary>
        /// Builds the per-rule slot choices from the slot list.
        /// </summary>
        void BuildAllowSlotChoices(List<VpnSlot>? slots, AppEntry? existing)
        {
            _allowChoices = new ObservableCollection<SlotAllowChoice>();
            _hiddenDisabledIds = new List<string>();
            _hiddenRankedIds = new List<string>();
            var disabled = new HashSet<string>(existing?.DisabledVpnSlotIds ?? new List<string>());
            var savedOrder = existing?.VpnSlotOrder ?? new List<string>();
            if (slots != null)
                foreach (var slot in slots)
                {
                    if (slot == null) continue;
                    if (!slot.Enabled)
                    {
                        // A centrally paused ring is not an app choice. Preserve any old
                        // per-site exclusions or inactive ranks without displaying (or letting the user add) them.
                        if (disabled.Contains(slot.Id)) _hiddenDisabledIds.Add(slot.Id);
                        // Paused slots are never shown, so whatever they held is kept as it was
                        // and appended on save.
                        if (savedOrder.Contains(slot.Id)) _hiddenRankedIds.Add(slot.Id);
                        continue;
                    }
                    string label = string.IsNullOrWhiteSpace(slot.Name) ? Loc.T("Rule_NoName") : slot.Name;
                    _allowChoices.Add(new SlotAllowChoice { Id = slot.Id, Label = label });
                }
            // Existing ranks are authoritative; any ring without one gets the next visible number,
            // which also gives all "all rings on" rules an immediate visible access order.
            var used = savedOrder
                .Where(id => !disabled.Contains(id) && _allowChoices.Any(c => c.Id == id))
                .ToList();
            foreach (var choice in _allowChoices)
                if (!disabled.Contains(choice.Id) && !used.Contains(choice.Id))
                    used.Add(choice.Id);
            Renumber(used);
            AllowSlots.ItemsSource = _allowChoices;
            LblNoAllowSlots.Visibility = _allowChoices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        void OnSlotToggle(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The Tag holds the slot Id; a click without one changes nothing.
            if ((sender as FrameworkElement)?.Tag is not string slotId || slotId.Length == 0) return;
            var ordered = _allowChoices
                .Where(c => c.Rank > 0)
                .OrderBy(c => c.Rank)
                .Select(c => c.Id)
                .ToList();
            // Toggle appends at the END of proxy-use priority. No click can
            // jump a later ring ahead of an earlier one.
            if (!ordered.Remove(slotId)) ordered.Add(slotId);
            Renumber(ordered);
        }
        void Renumber(List<string> used)
        {
            foreach (var choice in _allowChoices)
            {
                int priority = used.IndexOf(choice.Id);
                // Ranks are 1-based; a slot missing from the list (index -1) gets 0, which means
                // unranked and disabled.
                choice.Rank = priority < 0 ? 0 : priority + 1;
            }
        }
        // A new row takes the tile only if nothing holds it yet or it outranks the holder.
        bool TakesTile(ItemRow row)
        {
            var held = _items.FirstOrDefault(i => i.Launch);
            // The comparison is strict, so an equal rank never takes the tile. A second site does
            // not take it from the first.
            return held == null || row.TileRank > held.TileRank;
        }
        void UpdateEmptyHint()
        {
            // Also tolerates a call before LblItemsEmpty is assigned.
            if (LblItemsEmpty != null)
                LblItemsEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        void OnRemoveItem(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ItemRow row) return;
            _items.Remove(row);
            // This is checked after removal. Only one row ever holds the tile, so it is handed on
            // only when the removed row was that one.
            if (row.Launch && !_items.Any(i => i.Launch)) GiveTileToBest();
        }
        // The kind/icon is a button: network -> default browser on `<host>`, program -> Explorer reveal.
        // Click just opens -- never enters edit mode (row double-click handles edit).
        void OnTypeClick(object sender, MouseButtonEventArgs e)
        {
            // The click is marked handled before any check, so it never reaches the DataGrid even
            // when the row is skipped.
            e.Handled = true;
            if ((sender as FrameworkElement)?.DataContext is not ItemRow r) return;
            try
            {
                if (r.IsTemplate)
                {
                    if (!string.IsNullOrWhiteSpace(r.ClashRuleUrl))
                        OpenInBrowser(r.ClashRuleUrl);
                }
                else if (r.IsSite)
                {
                    var url = NormalizeUrl(r.Url);
                    if (!string.IsNullOrWhiteSpace(url)) OpenInBrowser(url);
                }
                else
                {
                    RevealInExplorer(r.Path);
                }
            }
            catch { /* opening is best-effort: never crash the dialog */ }
        }
        // UseShellExecute is what makes the shell answer for the scheme instead of CreateProcess(url).
        static void OpenInBrowser(string url)
        {
            string u = (url ?? "").Trim();
            if (u.Length == 0) return;
            if (!u.Contains("://")) u = "https://" + u;
            Process.Start(new ProcessStartInfo(u) { UseShellExecute = true });
        }
        // Selects a program file in Explorer, or opens a folder.
        static void RevealInExplorer(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            else if (Directory.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        // Drops whitespace and a leading '@', and adds https:// when no scheme is given.
        static string NormalizeUrl(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var u = new string((raw ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).Trim().TrimStart('@');
            if (u.Length == 0) return "";
            if (!u.Contains("://")) u = "https://" + u;
            return u;
        }
        // An absolute http(s) URL whose host has at least one dot.
        static bool LooksLikeUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
            return uri.Host.Contains(".");
        }
        // Adds an empty site row to type a URL into.
        void OnAddSiteUrl(object sender, RoutedEventArgs e) =>
            AddRow(new ItemRow { IsSite = true, Url = "" });
        // Add from the BlackMatrix catalogue instead -- the network by the service it belongs to.
        async void OnAddSiteTemplate(object sender, RoutedEventArgs e)
        {
            // Rule-list URLs are compared case-insensitively, both in the picker and in the check
            // below.
            var dup = new HashSet<string>(_items.Where(i => i.IsTemplate).Select(i => i.ClashRuleUrl ?? ""), StringComparer.OrdinalIgnoreCase);
            var dlg = new LinkTemplatePickerDialog { Owner = this, ExcludeClashUrls = dup };
            if (dlg.ShowDialog() != true || dlg.Selected is not BlackMatrixService svc) return;
            if (dup.Contains(svc.ClashUrl ?? "")) return; // already in the list
            // The name is filled only while it is blank; the service's check URL replaces the current one.
            if (string.IsNullOrWhiteSpace(TxtName.Text) && !string.IsNullOrWhiteSpace(svc.Name))
                TxtName.Text = svc.Name;
            if (!string.IsNullOrWhiteSpace(svc.CheckUrl)) TxtCheckUrl.Text = svc.CheckUrl;
            // The row is added before the fetch so the loading label shows at once. If the fetch
            // fails, the row stays with an empty RuleItems list.
            var row = new ItemRow { IsSite = true, Url = "", ClashRuleUrl = svc.ClashUrl ?? "", TemplateName = svc.Name ?? "",
                TemplateLabel = Loc.T("Rule_TplLoading", svc.Name) };
            AddRow(row);
            try
            {
                var url = svc.ClashUrl!;
                // The fetch runs off the UI thread. The await resumes on the dispatcher, so the
                // row is updated on the UI thread.
                var items = await Task.Run(() => ClashRuleService.FetchRuleItemsAsync(url));
                row.RuleItems = items;
                // "o" is the round-trip format, so the stored time parses back exactly.
                row.RuleFetchedUtc = DateTime.UtcNow.ToString("o");
                // Only the TemplateLabel setter raises change notification, so setting it last
                // refreshes the visible row.
                row.TemplateLabel = Loc.T("Rule_TplRanges", svc.Name, items.Count);
            }
            catch (Exception ex)
            {
                row.TemplateLabel = Loc.T("Rule_TplLoadError", ex.Message);
            }
        }
        // Paths or AUMIDs already listed, so the pickers can leave them out.
        HashSet<string> ProgramSet(Func<ItemRow, string> pick) =>
            new HashSet<string>(_items.Where(i => !i.IsSite)
                .Select(i => (pick(i) ?? "").Trim())
                .Where(v => v.Length > 0), StringComparer.OrdinalIgnoreCase);
        // Running -- pick a live process, store its path.
        void OnAddProgRunning(object sender, RoutedEventArgs e)
        {
            var dlg = new ProcessPickerDialog { Owner = this, ExcludePaths = ProgramSet(i => i.Path) };
            // The picker hides paths already listed. AddProgram still checks for duplicates by
            // path.
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedPath))
            {
                // The exe name is the fallback when the picker has no name.
                var stem = !string.IsNullOrWhiteSpace(dlg.SelectedName) ? dlg.SelectedName
                    : Path.GetFileNameWithoutExtension(dlg.SelectedPath);
                AddProgram(stem, dlg.SelectedPath, "");
            }
        }
        // Microsoft Store -- pick an installed UWP app (stores its AUMID).
        void OnAddProgStore(object sender, RoutedEventArgs e)
        {
            var dlg = new StoreAppPickerDialog { Owner = this,
                ExcludeAumids = ProgramSet(i => i.Aumid),
                ExcludePaths = ProgramSet(i => i.Path) };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedAumid))
            {
                var fromAppx = !string.IsNullOrWhiteSpace(dlg.SelectedName) ? dlg.SelectedName
                    : Path.GetFileNameWithoutExtension(dlg.SelectedExe ?? "");
                AddProgram(fromAppx, dlg.SelectedExe ?? "", dlg.SelectedAumid);
            }
        }
        // Browse for a program file.
        void OnAddProgPath(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Loc.T("Rule_PickProgramTitle"),
                Filter = Loc.T("Rule_PickProgramFilter")
            };
            if (dlg.ShowDialog(this) == true)
                AddProgram(Path.GetFileNameWithoutExtension(dlg.FileName), dlg.FileName, "");
        }
        // The name field is the rule's name and also drives the check-URL guess when the URL field is blank.
        async void AddProgram(string name, string path, string aumid)
        {
            // Dup by AUMID or path, never by displayed name: two Store apps can share a cached description,
            // and two installs can share a name -- identity is the AUMID, or failing that the path.
            var dup = _items.FirstOrDefault(i => !i.IsSite
                && ((!string.IsNullOrWhiteSpace(aumid) && string.Equals((i.Aumid ?? "").Trim(), aumid.Trim(), StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(path) && string.Equals((i.Path ?? "").Trim(), path.Trim(), StringComparison.OrdinalIgnoreCase))));
            if (dup != null)
            {
                ItemsGrid.ScrollIntoView(dup);
                ItemsGrid.SelectedItem = dup;
                // The message names the program by its given name, else by the file name.
                var show = !string.IsNullOrWhiteSpace(name) ? name.Trim() : Path.GetFileName(path ?? "");
                await OverlayDialog.MessageAsync(this, Loc.T("Rule_DupTitle"), Loc.T("Rule_DupProgram", show), "OK");
                return;
            }
            // AddRow, not _items.Add: the launch tile needs arbitrating against the rows already listed.
            AddRow(new ItemRow { IsSite = false, Name = name, Path = path, Aumid = aumid });
            // The file stem names the rule when the name is blank; the given name is the fallback.
            var stem = "";
            // On .NET Framework, GetFileNameWithoutExtension throws on invalid path characters;
            // the stem then stays empty and the given name is used.
            try { stem = Path.GetFileNameWithoutExtension(path ?? ""); } catch { }
            var forCheckUrl = !string.IsNullOrWhiteSpace(stem) ? stem : (name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(TxtName.Text) && forCheckUrl.Length > 0)
                TxtName.Text = forCheckUrl;
            AutoFillCheckUrl(path);
        }
        void AddRow(ItemRow row)
        {
            // TakesTile must read the list before the row joins it, since a row that already holds
            // the tile would be compared against itself.
            bool takes = TakesTile(row); // against the rows already listed -- not 'row' -- before the switch can fire
            row.Owner = this;
            _items.Add(row);
            if (takes) row.Launch = true;
            // UpdateLayout creates the container for the new row, so ScrollIntoView can find it.
            ItemsGrid.UpdateLayout();
            ItemsGrid.ScrollIntoView(row);
        }
        void OnAutoIconToggled(object sender, RoutedEventArgs e) => UpdateIconMode();
        void UpdateIconMode()
        {
            bool auto = ChkAutoIcon.IsChecked == true;
            // The null checks let this run before the named elements have been assigned.
            if (IconManualPanel != null)
            {
                IconManualPanel.IsEnabled = !auto;
                IconManualPanel.Opacity = auto ? 0.4 : 1.0;
            }
            if (LblAutoIcon != null)
                LblAutoIcon.Opacity = auto ? 1.0 : 0.4;
        }
        void OnBrowseIcon(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Loc.T("Rule_PickIconTitle"),
                Filter = Loc.T("Rule_PickIconFilter")
            };
            if (dlg.ShowDialog(this) == true)
                TxtIcon.Text = dlg.FileName;
        }
        void AutoFillCheckUrl(string? pathHint = null)
        {
            // A typed check URL is never overwritten; only a blank one is guessed.
            if (!string.IsNullOrWhiteSpace(TxtCheckUrl.Text)) return;
            string? g = KnownServices.GuessCheckUrl(TxtName.Text, pathHint ?? "");
            if (!string.IsNullOrEmpty(g)) TxtCheckUrl.Text = g;
        }
        async void OnSave(object sender, RoutedEventArgs e)
        {
            // The awaits below yield to the UI, so a second click could start a second save; the
            // flag and the disabled button stop that.
            if (_saving) return;
            _saving = true;
            _saveGuard.Suspended = true;
            BtnSave.IsEnabled = false;
            try
            {
            // A built-in has no rule list, so only its network options are saved.
            if (_editing != null && _editing.IsAllTraffic)
            {
                Result = new AppEntry
                {
                    Id = _editing.Id, Name = _editing.Name, IsAllTraffic = true,
                    RequiresVpn = _editing.RequiresVpn,
                    KillSwitchBeforeDirect = _editing.KillSwitchBeforeDirect,
                    AutoConnect = _editing.AutoConnect, SkipCheck = _editing.SkipCheck,
                    AutoIcon = false, Block = _editing.Block,
                    IconPath = _editing.IconPath, KillSwitch = ChkKillSwitch.IsChecked == true,
                    LockNic = ChkLockNic.IsChecked == true && !string.IsNullOrEmpty(_lockCard),
                    Interfaces = SavedInterfaces(),
                    // Unranked visible slots count as disabled; hidden ones keep what they had.
                    DisabledVpnSlotIds = _allowChoices.Where(c => c.Rank <= 0).Select(c => c.Id).Concat(_hiddenDisabledIds).ToList(),
                    VpnSlotOrder = _allowChoices.Where(c => c.Rank > 0).OrderBy(c => c.Rank).Select(c => c.Id)
                        .Concat(_hiddenRankedIds).ToList()
                };
                // Setting DialogResult throws when the window was not opened with ShowDialog;
                // catching it still lets Close run.
                try { DialogResult = true; } catch (InvalidOperationException) { }
                Close();
                return;
            }

            // A blank check URL gets its guess from the name before the check URL is read and
            // validated below.
            AutoFillCheckUrl();
            string name = (TxtName.Text ?? "").Trim();
            if (name.Length == 0) { await OverlayDialog.MessageAsync(this, Loc.T("Rule_NotFilled"), Loc.T("Rule_NeedName"), "OK"); TxtName.Focus(); return; }

            var sites = new List<RuleSite>();
            var bad = new List<string>();
            foreach (var row in _items.Where(i => i.IsSite))
            {
                var site = row.ToSite();
                // A rule-list row has no URL of its own; it is kept as it is.
                if (row.IsTemplate) { sites.Add(site); continue; }
                // Store the normalized URL; empty rows are skipped.
                var norm = NormalizeUrl(site.Url);
                // Blank URL rows are dropped without a message; only malformed ones are reported.
                if (norm.Length == 0) continue;
                if (!LooksLikeUrl(norm)) { bad.Add(site.Url); continue; }
                site.Url = norm;
                sites.Add(site);
            }
            // A typo'd URL is reported instead of being silently dropped.
            if (bad.Count > 0)
            {
                // Each bad URL goes on its own line, separated by the bullet prefix.
                await OverlayDialog.MessageAsync(this, Loc.T("Rule_BadUrlTitle"), Loc.T("Rule_BadUrlList", string.Join("\n• ", bad)), "OK");
                return;
            }
            var programs = _items.Where(i => !i.IsSite).Select(i => i.ToProgram())
                .Where(p => !string.IsNullOrWhiteSpace(p.Path) || !string.IsNullOrWhiteSpace(p.Aumid)).ToList();
            if (sites.Count == 0 && programs.Count == 0) { await OverlayDialog.MessageAsync(this, Loc.T("Rule_EmptyTitle"), Loc.T("Rule_NeedOneItem"), "OK"); return; }

            var checkUrl = NormalizeUrl(TxtCheckUrl.Text);
            if (checkUrl.Length > 0 && !LooksLikeUrl(checkUrl))
            { await OverlayDialog.MessageAsync(this, Loc.T("Rule_BadUrlTitle"), Loc.T("Rule_BadCheckUrl"), "OK"); TxtCheckUrl.Focus(); return; }
            if (sites.Any(s => s.Launch && s.HasRuleList && string.IsNullOrWhiteSpace(s.Url)) && checkUrl.Length == 0)
            {
                // A launching rule-list row has no URL of its own, so it needs the check URL.
                await OverlayDialog.MessageAsync(this, Loc.T("Rule_NotFilled"), Loc.T("Rule_TplNeedCheckUrl"), "OK");
                TxtCheckUrl.Focus();
                return;
            }

            // Editing keeps the rule's Id; a new entry keeps whatever Id AppEntry gives it.
            var entry = _editing == null
                ? new AppEntry()
                : new AppEntry { Id = _editing.Id };
            entry.TabId = _editing?.TabId ?? "";
            entry.Name = name;
            entry.Sites = sites;
            entry.Programs = programs;
            entry.CheckUrl = checkUrl;
            // New rules require the VPN; an edited rule keeps its value.
            entry.RequiresVpn = _editing == null || _editing.RequiresVpn;
            entry.LockNic = ChkLockNic.IsChecked == true && !string.IsNullOrEmpty(_lockCard);
            entry.Interfaces = SavedInterfaces();
            entry.KillSwitchBeforeDirect = _editing != null && _editing.KillSwitchBeforeDirect;
            entry.Block = _editing != null && _editing.Block;
            entry.AutoConnect = _editing != null && _editing.AutoConnect;
            entry.KillSwitch = ChkKillSwitch.IsChecked == true;
            entry.SkipCheck = ChkSkipCheck.IsChecked == true;
            entry.AutoIcon = ChkAutoIcon.IsChecked == true;
            // Visible slots with rank 0 become disabled. With A=1, C=2 and B=0, this gives
            // disabled [B] plus hidden ids, and the order [A, C] plus hidden ranked ids.
            entry.DisabledVpnSlotIds = _allowChoices.Where(c => c.Rank <= 0).Select(c => c.Id).Concat(_hiddenDisabledIds).ToList();
            entry.VpnSlotOrder = _allowChoices.Where(c => c.Rank > 0).OrderBy(c => c.Rank).Select(c => c.Id)
                .Concat(_hiddenRankedIds).ToList();
            ApplyIcon(entry);
            // Closed meanwhile: nothing to hand back.
            if (!IsLoaded) return;
            Result = entry;
            try { DialogResult = true; } catch (InvalidOperationException) { }
            Close();
            }
            finally
            {
                _saving = false;
                _saveGuard.Suspended = false;
                // Once the dialog has closed, the button is left as it is.
                if (IsLoaded) BtnSave.IsEnabled = true;
            }
        }
        // Manual picks are copied into the icon store so a rename/DB swap doesn't break the reference.
        void ApplyIcon(AppEntry entry)
        {
            if (entry.AutoIcon)
            {
                // Preserve the existing file iff the effective source is unchanged
                // and still exists.
                if (_editing != null && _editing.AutoIcon
                    && string.Equals(IconFetcher.SlugFor(_editing), IconFetcher.SlugFor(entry), StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(_editing.IconPath) || File.Exists(_editing.IconPath)))
                {
                    entry.IconPath = _editing.IconPath ?? "";
                    return;
                }
                // Use a cached icon if there is one; otherwise fetch it in the background.
                entry.IconPath = IconFetcher.CachedFor(entry);
                // An empty cached path starts a background fetch; the rule is saved with no icon
                // path meanwhile.
                if (entry.IconPath.Length == 0)
                    IconFetcher.FetchInBackground(entry);
                return;
            }
            string chosen = (TxtIcon.Text ?? "").Trim();
            string prev = _editing?.IconPath ?? "";
            if (chosen.Length == 0) { entry.IconPath = ""; return; }
            // An unchanged path already points at the stored file; don't copy it onto itself.
            if (_editing != null && string.Equals(chosen, prev, StringComparison.OrdinalIgnoreCase))
            {
                entry.IconPath = prev;
                return;
            }
            var stored = AppConfigStore.CopyIconToStore(chosen);
            // If the copy gives no stored path, the picked file is referenced directly.
            entry.IconPath = string.IsNullOrEmpty(stored) ? chosen : stored;
        }
        void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        /// <summary>
        /// One VPN slot prepared for the per-rule pick. Ranked rows get a small priority number;
        /// unranked rows are disabled. Paused slots never enter this form but survive on Save
        /// (appended via <see cref="_hiddenDisabledIds"/>).
        /// </summary>
        public class SlotAllowChoice : INotifyPropertyChanged
        {
            /// <summary>
            /// Frozen brushes are immutable, so one static instance can be shared by every slot
            /// box.
            /// </summary>
            static readonly Brush OnFill = Freeze(60, 97, 73);
            static readonly Brush OnEdge = Freeze(88, 138, 105);
            static readonly Brush OffEdge = Freeze(85, 95, 119);
            static Brush Freeze(byte r, byte g, byte b)
            {
                var br = new SolidColorBrush(Color.FromRgb(r, g, b));
                br.Freeze();
                return br;
            }

            public string Id { get; set; }
            public string Label { get; set; }
            int _rank;
            public int Rank
            {
                get => _rank;
                set
                {
                    // Setting the same rank is a no-op. Otherwise every display property derived
                    // from the rank is refreshed.
                    if (_rank == value) return;
                    _rank = value;
                    Raise("Rank");
                    Raise("RankText");
                    Raise("BoxFill");
                    Raise("BoxEdge");
                    Raise("BoxTip");
                }
            }
            public string RankText => _rank <= 0 ? "" : _rank.ToString();
            public Brush BoxFill => _rank <= 0 ? Brushes.Transparent : OnFill;
            public Brush BoxEdge => _rank <= 0 ? OffEdge : OnEdge;
            public string BoxTip => Loc.T(_rank > 0 ? "Vpn_CellOnTip" : "Vpn_CellOffTip");
            public event PropertyChangedEventHandler? PropertyChanged;
            void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        // One editable row for either kind; INPC so the bound fields follow changes.
        public class ItemRow : INotifyPropertyChanged
        {
            internal EditRuleDialog? Owner;
            public bool IsSite { get; set; }
            bool _launch;
            // The launch tile; setting it clears it on the other rows.
            public bool Launch
            {
                get => _launch;
                set
                {
                    // The equality guard keeps ClearSiblingLaunch from raising a notification on
                    // rows that are already off.
                    if (_launch == value) return;
                    _launch = value;
                    OnPropertyChanged();
                    // Owner is still null inside the object initializers of FromSite and
                    // FromProgram, so loaded Launch flags are not cleared here; AdoptItems settles
                    // them once Owner is set.
                    if (value) Owner?.ClearSiblingLaunch(this);
                }
            }
            string _url = "";
            /// <summary>
            /// DisplayName derives from Url, so both are announced.
            /// </summary>
            public string Url { get => _url; set { _url = value ?? ""; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayName)); } }
            // The BlackMatrix link this row was picked from. Empty for a hand-typed URL.
            public string ClashRuleUrl { get; set; } = "";
            // The service's own name and the rule lines fetched at add time; the label shows both.
            public string TemplateName { get; set; } = "";
            public List<string> RuleItems { get; set; } = new List<string>();
            public string RuleFetchedUtc { get; set; } = "";
            string _templateLabel = "";
            public string TemplateLabel
            {
                get => _templateLabel;
                set { _templateLabel = value; OnPropertyChanged(); OnPropertyChanged(nameof(TemplateVisibility)); }
            }

            /// <summary>
            /// A rule-list row is a site row with a rule URL; a hand-typed site has none.
            /// </summary>
            public bool IsTemplate => IsSite && !string.IsNullOrWhiteSpace(ClashRuleUrl);

            public Visibility LaunchVisibility => Visibility.Visible;
            // Tile priority: program over site over rule list.
            internal int TileRank => IsSite ? (IsTemplate ? 1 : 2) : 3;
            public Visibility SiteVisibility => IsSite && !IsTemplate ? Visibility.Visible : Visibility.Collapsed;
            public Visibility TemplatePathVisibility => IsTemplate ? Visibility.Visible : Visibility.Collapsed;
            public Visibility ProgVisibility => IsSite ? Visibility.Collapsed : Visibility.Visible;
            public Visibility TemplateVisibility => string.IsNullOrEmpty(TemplateLabel) ? Visibility.Collapsed : Visibility.Visible;
            public string TypeLabel => IsTemplate ? Loc.T("Rule_TypeTemplate")
                : (IsSite ? Loc.T("Rule_TypeSite") : (!string.IsNullOrEmpty(Aumid) ? "Store" : Loc.T("Rule_TypeProg")));
            public Brush TypeChipBg => !IsSite
                ? (!string.IsNullOrEmpty(Aumid) ? Theme.BannerWarnBg : Theme.BannerOkBg)
                : Theme.BannerInfoBg;
            public string Name { get; set; } = "";
            public string Path { get; set; } = "";
            public string Arguments { get; set; } = "";
            public string Aumid { get; set; } = "";
            public string ProgTitle => !string.IsNullOrWhiteSpace(Name) ? Name : System.IO.Path.GetFileNameWithoutExtension(Path ?? "");
            public string ProgOneLine => !string.IsNullOrEmpty(Path) ? Path : Aumid;
            // The row's readable line: a hand-typed network's host, a rule list's service name,
            // or a program's file name.
            public string DisplayName
            {
                get
                {
                    if (IsTemplate) return TemplateName ?? "";
                    string u;
                    if (IsSite)
                    {
                        u = (Url ?? "").Trim();
                        if (u.Length == 0) return "";
                        if (Uri.TryCreate(u.Contains("://") ? u : "https://" + u, UriKind.Absolute, out var uri))
                            return uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host.Substring(4) : uri.Host;
                        // Text that does not parse as a URL is shown as typed.
                        return u;
                    }
                    // Store: the friendly name, else the title.
                    if (!string.IsNullOrEmpty(Aumid))
                    {
                        if (!string.IsNullOrWhiteSpace(Name)) return Name;
                        return ProgTitle;
                    }
                    var file = System.IO.Path.GetFileName(Path ?? "");
                    return !string.IsNullOrEmpty(file) ? file : ProgTitle;
                }
            }

            public static ItemRow FromSite(RuleSite s)
            {
                var n = s.RuleItems?.Count ?? 0;
                bool isTemplate = !string.IsNullOrWhiteSpace(s.ClashRuleUrl);
                // Name only for the label -- a manually entered block (empty ClashRuleUrl) has no catalog id.
                var tplName = isTemplate ? BlackMatrixCatalog.NameForUrl(s.ClashRuleUrl, "") : "";
                return new ItemRow
                {
                    IsSite = true, Launch = s.Launch,
                    Url = s.Url ?? "", ClashRuleUrl = s.ClashRuleUrl ?? "",
                    TemplateName = tplName, RuleItems = s.RuleItems ?? new List<string>(),
                    RuleFetchedUtc = s.RuleFetchedUtc ?? "",
                    TemplateLabel = isTemplate
                        ? (tplName.Length > 0 ? Loc.T("Rule_TplRanges", tplName, n) : Loc.T("Rule_TplRangesNoName", n))
                        : ""
                };
            }

            public static ItemRow FromProgram(RuleProgram p) => new ItemRow
            {
                IsSite = false, Launch = p.Launch,
                Name = p.Name ?? "", Path = p.Path ?? "", Arguments = p.Arguments ?? "", Aumid = p.Aumid ?? ""
            };

            /// <summary>
            /// URLs are trimmed on the way out; RuleItems is never null.
            /// </summary>
            public RuleSite ToSite() => new RuleSite { Launch = Launch, Url = (Url ?? "").Trim(),
                ClashRuleUrl = (ClashRuleUrl ?? "").Trim(),
                RuleItems = RuleItems ?? new List<string>(), RuleFetchedUtc = RuleFetchedUtc ?? "" };

            public RuleProgram ToProgram() => new RuleProgram
            {
                Launch = Launch, Name = Name ?? "", Path = (Path ?? "").Trim(),
                Arguments = Arguments ?? "", Aumid = Aumid ?? ""
            };

            public event PropertyChangedEventHandler? PropertyChanged;
            void OnPropertyChanged([CallerMemberName] string? n = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
}
