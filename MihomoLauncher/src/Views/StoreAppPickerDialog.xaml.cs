/*
 * Lets the user pick one installed Store app from a searchable list and returns its name, AUMID
 * and executable through the Selected properties, with DialogResult true. The list is queried off
 * the UI thread on load or reload and kept in _all, and ApplyFilter rebuilds the bound _rows from
 * it on each search edit. Exclusion sets must be filled before loading, because rows are marked as
 * added only while _all is built; such rows show a tick and are refused on pick.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    public partial class StoreAppPickerDialog : Wpf.Ui.Controls.FluentWindow
    {
        public string? SelectedName { get; private set; }
        public string? SelectedAumid { get; private set; }
        public string? SelectedExe { get; private set; }

        // 已加的项：列表里打勾标记，选中时拒绝（避免同一个应用加两次）
        public HashSet<string> ExcludeAumids { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> ExcludePaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public class StoreRow      // 列表行
        {
            public string? Name { get; set; }
            public string? Aumid { get; set; }
            public string? Exe { get; set; }
            public bool Added { get; set; }
            public string Mark => Added ? "✓" : "";   // 已加的项显示打勾
        }

        readonly ObservableCollection<StoreRow> _rows = new();
        List<StoreRow> _all = [];

        public StoreAppPickerDialog()
        {
            InitializeComponent();
            LstApps.ItemsSource = _rows;
            UiHelpers.FillLastGridColumn(LstApps);      // 滚动条向右延伸到窗口右边缘
            Loaded += async (_, _) => await LoadAppsAsync();
        }

        async Task LoadAppsAsync()
        {
            LoadingPanel.Visibility = Visibility.Visible;
            try
            {
                var list = await Task.Run(() => StoreApps.Query());
                // A null AUMID or path is looked up as an empty string, so it counts as added only
                // if an exclusion set contains an empty entry.
                _all = list.Select(a => new StoreRow
                {
                    Name = a.Name,
                    Aumid = a.Aumid,
                    Exe = a.Exe,
                    Added = ExcludeAumids.Contains(a.Aumid ?? "")   // 已加的项 → 打勾标记
                        || ExcludePaths.Contains(a.Exe ?? "")
                }).OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            catch
            {
                // Any failure of the query leaves an empty list, so the dialog shows zero results
                // instead of throwing from the async Loaded handler.
                _all = [];
            }
            LoadingPanel.Visibility = Visibility.Collapsed;
            ApplyFilter();
        }

        void ApplyFilter()
        {
            // TextChanged can fire during InitializeComponent before later named elements are
            // assigned, so nothing runs until all three exist.
            if (TxtSearch is null || LstApps is null || LblHint is null) return;

            var q = (TxtSearch.Text ?? "").Trim();
            IEnumerable<StoreRow> showing = _all;
            if (q.Length > 0)
            {
                // The search is a case-insensitive substring match on name or AUMID; for example,
                // typing "calc" keeps a row named "Calculator".
                showing = showing.Where(r =>
                    (r.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (r.Aumid ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            _rows.Clear();
            foreach (var r in showing) _rows.Add(r);
            // Preselecting the first match lets Pick work without a click; an empty result leaves
            // no selection, so OnPick then returns without doing anything.
            if (_rows.Count > 0) LstApps.SelectedIndex = 0;

            LblHint.Text = Loc.T("Dlg_StoreCountFound", _rows.Count);
        }

        void OnSearchChanged(object? sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();

        async void OnReload(object? sender, RoutedEventArgs e) => await LoadAppsAsync();

        void OnPick(object? sender, RoutedEventArgs e)
        {
            if (LstApps.SelectedItem is not StoreRow r) return;
            if (r.Added) { LblHint.Text = Loc.T("Rule_DupProgram", r.Name); return; }  // 已加 → 不能选
            SelectedName = r.Name;
            SelectedAumid = r.Aumid;
            SelectedExe = r.Exe;
            DialogResult = true;
            Close();
        }

        void OnCancel(object? sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
