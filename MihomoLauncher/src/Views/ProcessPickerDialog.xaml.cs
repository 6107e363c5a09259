/*
 * Lists the running processes as one row per executable path and lets the user filter them by text
 * and by whether they have a main window. It returns the chosen path and display name through
 * SelectedPath and SelectedName. LoadProcesses runs when the window loads and on reload, building
 * the sorted snapshot in _all. ApplyFilter then copies the matching rows into _rows, which the
 * list displays. Paths in ExcludePaths are marked Added and refused on pick, so that set must be
 * filled before the window loads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using MihomoLauncher.Services;
using Wpf.Ui.Controls;

namespace MihomoLauncher.Views {
    public partial class ProcessPickerDialog : FluentWindow {

        public string SelectedPath { get; private set; }

        public string SelectedName { get; private set; }

        /// <summary>
        /// _rows is the list's ItemsSource and is rebuilt on every filter change, while _all keeps
        /// the full unfiltered snapshot.
        /// </summary>
        readonly ObservableCollection<ProcRow> _rows = new ObservableCollection<ProcRow>();
        List<ProcRow> _all = new List<ProcRow>();

        public HashSet<string> ExcludePaths { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ProcessPickerDialog() {
            InitializeComponent();
            LstProcs.ItemsSource = _rows;
            UiHelpers.FillLastGridColumn(LstProcs);
            // Loading waits for Loaded, so an ExcludePaths set assigned after construction but
            // before showing is still honoured.
            Loaded += (s, e) => LoadProcesses();
        }

        void LoadProcesses() {
            Dictionary<string, ProcRow> byPath = new Dictionary<string, ProcRow>(StringComparer.OrdinalIgnoreCase);
            foreach (Process p in Process.GetProcesses()) {
                string exe = null;
                // Reading MainModule can throw for processes this one cannot inspect; those, and
                // any whose file is missing, get no row.
                try { exe = p.MainModule?.FileName; } catch { }
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) { continue; }
                bool hasWin = false;
                string title = "";
                try { hasWin = p.MainWindowHandle != IntPtr.Zero; title = p.MainWindowTitle ?? ""; } catch { }
                // Paths compare case-insensitively, so several instances of one executable share a
                // row named from the first one seen; a later instance with a window sets HasWindow
                // and, if titled, replaces the display text.
                if (!byPath.TryGetValue(exe, out ProcRow row)) {
                    row = new ProcRow {
                        ProcessName = SafeName(p),
                        Path = exe,
                        Display = !string.IsNullOrWhiteSpace(title) ? title : SafeName(p),
                        HasWindow = hasWin,
                        Added = ExcludePaths.Contains(exe)
                    };
                    byPath[exe] = row;
                }
                else if (hasWin && !row.HasWindow) {
                    row.HasWindow = true;
                    if (!string.IsNullOrWhiteSpace(title)) { row.Display = title; }
                }
            }
            // Windowed rows come first, then rows by display text ignoring case, so a titled
            // window "Alpha" sorts ahead of a windowless "alpha".
            _all = byPath.Values
                .OrderByDescending(r => r.HasWindow)
                .ThenBy(r => r.Display, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            ApplyFilter();
        }

        static string SafeName(Process p) {
            try { return p.ProcessName; } catch { return "?"; }
        }

        void ApplyFilter() {
            // Returns early while any named control is still null, which guards handlers that fire
            // before every control exists.
            if (TxtSearch == null || ChkWindowedOnly == null || LstProcs == null || LblHint == null) { return; }
            string q = (TxtSearch.Text ?? "").Trim();
            bool winOnly = ChkWindowedOnly.IsChecked == true;
            IEnumerable<ProcRow> f = _all;
            if (winOnly) { f = f.Where(r => r.HasWindow); }
            // A query such as "chrome" keeps a row if its title, process name or full path
            // contains it in any case.
            if (q.Length > 0) {
                f = f.Where(r =>
                    (r.Display ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || (r.ProcessName ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || (r.Path ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            _rows.Clear();
            foreach (ProcRow r in f) { _rows.Add(r); }
            // Preselecting the first row gives OnPick an item without an extra click.
            if (_rows.Count > 0) { LstProcs.SelectedIndex = 0; }
            LblHint.Text = Loc.T("Dlg_ProcessCountFound", _rows.Count);
        }

        void OnSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { ApplyFilter(); }
        void OnFilterToggled(object sender, RoutedEventArgs e) { ApplyFilter(); }
        void OnReload(object sender, RoutedEventArgs e) { LoadProcesses(); }

        void OnPick(object sender, RoutedEventArgs e) {
            // Rows already marked Added leave the dialog open and show a duplicate hint instead of
            // returning.
            if (!(LstProcs.SelectedItem is ProcRow r)) { return; }
            if (r.Added) {
                LblHint.Text = Loc.T("Rule_DupProgram", string.IsNullOrWhiteSpace(r.Display) ? r.ProcessName : r.Display);
                return;
            }
            SelectedPath = r.Path;
            SelectedName = string.IsNullOrWhiteSpace(r.Display) ? r.ProcessName : r.Display;
            DialogResult = true;
            Close();
        }

        void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        public class ProcRow {
            public string Display { get; set; }
            public string ProcessName { get; set; }
            public string Path { get; set; }
            public bool HasWindow { get; set; }
            public bool Added { get; set; }
            /// <summary>
            /// Mark shows a check mark for rows whose path was in ExcludePaths when the list was
            /// built.
            /// </summary>
            public string Mark => Added ? "✓" : "";
        }
    }
}
