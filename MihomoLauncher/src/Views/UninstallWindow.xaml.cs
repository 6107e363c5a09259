/*
 * Runs the uninstall flow as a five-row checklist. When the window loads, a background scan marks
 * what each row found; the Run button then performs the removals in a fixed order, updating each
 * row's glyph, colors and detail text and advancing the bar. Rows are StepVM objects bound through
 * an observable collection, so their property changes redraw the list. The _running and _done
 * flags stop a late scan from overwriting progress and block closing mid-run, and the window
 * height is refitted whenever content changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MihomoLauncher.Services;
using IO = System.IO;

namespace MihomoLauncher.Views
{
    public partial class UninstallWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Row model for one step. Every setter except Title raises PropertyChanged, so the bound
        /// row redraws as the step moves from scanned to running to done or failed; Title is set
        /// once when the row is created.
        /// </summary>
        public class StepVM : INotifyPropertyChanged
        {
            public string Title { get; set; }
            private string _glyph = "•";
            public string Glyph { get { return _glyph; } set { _glyph = value; OnChanged("Glyph"); } }
            private string _detail = "";
            public string Detail { get { return _detail; } set { _detail = value; OnChanged("Detail"); } }
            private Brush _brush = Theme.TextMuted;
            public Brush GlyphBrush { get { return _brush; } set { _brush = value; OnChanged("GlyphBrush"); } }
            private Brush _detailBrush = Theme.TextMuted;
            public Brush DetailBrush { get { return _detailBrush; } set { _detailBrush = value; OnChanged("DetailBrush"); } }
            public event PropertyChangedEventHandler PropertyChanged;
            private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
            /// <summary>
            /// Shows the scan result: a blue bullet with normal text when something was found, or a
            /// muted dash with muted text when nothing was.
            /// </summary>
            public void Found(bool present, string detail)
            {
                Glyph = present ? "•" : "–";
                GlyphBrush = present ? Theme.AccentBlue : Theme.TextMuted;
                DetailBrush = present ? Theme.TextPrimary : Theme.TextMuted;
                Detail = detail;
            }
            public void Running() { Glyph = "…"; GlyphBrush = Theme.AccentBlue; }
            /// <summary>
            /// Done keeps the detail muted, while Fail colors both glyph and detail red so failed
            /// rows stand out.
            /// </summary>
            public void Done(string detail) { Glyph = "✓"; GlyphBrush = Theme.AccentGreen; DetailBrush = Theme.TextMuted; Detail = detail; }
            public void Fail(string detail) { Glyph = "✕"; GlyphBrush = Theme.AccentRed; DetailBrush = Theme.AccentRed; Detail = detail; }
        }

        private readonly ObservableCollection<StepVM> _steps = new ObservableCollection<StepVM>();
        /// <summary>
        /// Direct references to the five rows in display order, so scan and run code can reach each
        /// step without searching the collection.
        /// </summary>
        private readonly StepVM _sApp, _sEngine, _sAuto, _sService, _sData;
        /// <summary>
        /// _running is set when removal starts and is never cleared; _done marks that removal
        /// ended.
        /// </summary>
        private bool _running, _done;

        public UninstallWindow()
        {
            InitializeComponent();
            StepsList.ItemsSource = _steps;
            _sApp = Add(Loc.T("Uni_ItemApp"));
            _sEngine = Add(Loc.T("Uni_ItemEngine"));
            _sAuto = Add(Loc.T("Uni_ItemAutostart"));
            _sService = Add(Loc.T("Uni_ItemService"));
            _sData = Add(Loc.T("Uni_ItemData"));
            foreach (StepVM sv in _steps) sv.Detail = Loc.T("Uni_Scanning");
            TxtFolder.Text = VersionInfo.InstallRoot;

            // Sizing runs first so the window fits its rows before the possibly slow scan fills
            // them in.
            Loaded += async (s, e) =>
            {
                FitToContent();
                await ScanAsync();
            };
        }

        private async Task ScanAsync()
        {
            UninstallService.Inventory inv;
            // The scan runs on a worker thread to keep the window responsive; if it throws, an
            // empty Inventory is used instead.
            try { inv = await Task.Run(() => UninstallService.Scan()); }
            catch (Exception ex) { Log.Error("UninstallWindow.scan", ex); inv = new UninstallService.Inventory(); }
            // Once removal has begun, scan results are dropped so they cannot overwrite step
            // progress.
            if (_running) return;

            _sApp.Found(inv.AppRunning, Loc.T(inv.AppRunning ? "Uni_FoundAppRunning" : "Uni_FoundAppNot"));
            _sEngine.Found(inv.EngineRunning, Loc.T(inv.EngineRunning ? "Uni_FoundEngineRunning" : "Uni_FoundEngineNot"));
            _sAuto.Found(inv.Autostart, Loc.T(inv.Autostart ? "Uni_FoundOn" : "Uni_FoundNone"));
            // The service row merges up to three findings; a service plus 2 tasks and no firewall
            // rules gives two parts joined by a middle dot, and with none the not-found text is
            // shown.
            var set = new List<string>();
            if (inv.Service) set.Add(Loc.T("Uni_FoundService"));
            if (inv.Tasks > 0) set.Add(Loc.T("Uni_FoundTasks", inv.Tasks));
            if (inv.FirewallRules > 0) set.Add(Loc.T("Uni_FoundFw", inv.FirewallRules));
            _sService.Found(set.Count > 0, set.Count > 0 ? string.Join(" · ", set) : Loc.T("Uni_FoundNone"));
            _sData.Found(inv.DataDirs.Count > 0, inv.DataDirs.Count > 0 ? string.Join(", ", inv.DataDirs) : Loc.T("Uni_FoundNone"));

            BtnRun.IsEnabled = true;
            Refit();
        }

        private async void OnRun(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            _running = true;
            BtnRun.IsEnabled = false;
            BtnClose.IsEnabled = false;
            Bar2.Visibility = Visibility.Visible;
            Refit();

            // Each finished step adds an equal share: with five rows the bar reads 20, 40, 60, 80,
            // then 100.
            int total = _steps.Count;
            int done = 0;
            // If any call throws, the remaining steps are skipped and the error is logged, but the
            // window still moves to the finished state below.
            try
            {
                // The launcher is closed and the engine stopped before autostart, tasks and data
                // are removed; both of these rows are marked done, with the returned text as
                // detail.
                _sApp.Running(); _sApp.Done(await UninstallService.CloseLauncherAsync(System.Threading.CancellationToken.None)); Bar2.Value = (++done) / (double)total * 100;
                _sEngine.Running(); _sEngine.Done(await UninstallService.StopMihomoAsync(System.Threading.CancellationToken.None)); Bar2.Value = (++done) / (double)total * 100;
                _sAuto.Running();
                string autostartResult = UninstallService.RemoveAutostart();
                // The outcome is read from the result text: a result that begins with the
                // localized error prefix marks the row failed.
                if (autostartResult.StartsWith(Loc.T("Uni_ErrorPrefix"))) _sAuto.Fail(autostartResult); else _sAuto.Done(autostartResult);
                Bar2.Value = (++done) / (double)total * 100;
                _sService.Running();
                string taskResult = await UninstallService.DeleteTaskAsync(System.Threading.CancellationToken.None);
                if (taskResult.StartsWith(Loc.T("Uni_TaskFailPrefix"))) _sService.Fail(taskResult); else _sService.Done(taskResult);
                Bar2.Value = (++done) / (double)total * 100;
                _sData.Running();
                string dataResult = UninstallService.CleanServiceData();
                if (dataResult.StartsWith(Loc.T("Uni_ErrorPrefix"))) _sData.Fail(dataResult); else _sData.Done(dataResult);
                Bar2.Value = (++done) / (double)total * 100;
            }
            catch (Exception ex) { Log.Error("UninstallWindow", ex); }

            // Forced full even when a step threw partway through.
            Bar2.Value = 100;
            _done = true;
            DonePanel.Visibility = Visibility.Visible;
            BtnClose.IsEnabled = true;
            BtnClose.Content = Loc.T("Uni_BtnDoneClose");
            Refit();
        }

        /// <summary>
        /// Queued at Loaded priority so the measurement runs after layout has applied newly shown
        /// or changed content.
        /// </summary>
        private void Refit() { Dispatcher.BeginInvoke(new Action(FitToContent), System.Windows.Threading.DispatcherPriority.Loaded); }

        private void FitToContent()
        {
            try
            {
                var content = Content as FrameworkElement;
                if (content == null) return;
                // Before the first layout the content width is zero, so the window's actual or set
                // width is used; height is unlimited to get the natural height.
                double w = content.ActualWidth > 0 ? content.ActualWidth : (ActualWidth > 0 ? ActualWidth : Width);
                content.Measure(new Size(w, double.PositiveInfinity));
                // Adds a 12-pixel margin, capped at the work area: content wanting 500 gives 512,
                // but on a 400-high work area it becomes 400.
                double want = content.DesiredSize.Height + 12;
                double max = SystemParameters.WorkArea.Height;
                double h = Math.Min(want, max);
                // A result of 120 or less is taken as layout not ready yet, and the height is left
                // unchanged.
                if (h <= 120) return;
                SizeToContent = SizeToContent.Manual;
                Height = h;
            }
            catch { }
        }

        private StepVM Add(string title)
        {
            var vm = new StepVM { Title = title };
            _steps.Add(vm);
            return vm;
        }

        private void OnClose(object sender, RoutedEventArgs e) { Application.Current.Shutdown(); }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is refused only while removal is under way; before Run and after it
            // finishes, the window can close.
            if (_running && !_done) e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
