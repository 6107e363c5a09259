/*
 * Starts UpdateApplier once the window loads, routes its status and percent callbacks to the text
 * and progress bar, and shuts the application down when it ends. A blocked update that was rolled
 * back relaunches the launcher from the install folder and explains which file was locked. Any
 * other failure shows its error message. Until one of these outcomes sets _finished, the window
 * refuses to close.
 */
using System;
using System.ComponentModel;
using System.Windows;
using MihomoLauncher.Services;
using IO = System.IO;

namespace MihomoLauncher.Views
{
    /// <summary>
    /// Small window shown while an update is applied.
    /// </summary>
    public partial class UpdaterWindow : Window
    {
        private readonly UpdateApplier.Options _opt;
        private bool _finished;

        public UpdaterWindow(UpdateApplier.Options opt)
        {
            InitializeComponent();
            _opt = opt;
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the handlers below need in
                // order to touch the window and show dialogs.
                await UpdateApplier.RunAsync(_opt, SetStatus, SetPercent,
                    System.Threading.CancellationToken.None).ConfigureAwait(true);

                _finished = true;
                Application.Current.Shutdown();
            }
            catch (UpdateBlockedException bx) when (bx.RolledBack)
            {
                // Reached only when the applier reports a rollback; a blocked update without
                // rollback falls through to the general handler.
                Log.Error("UpdaterWindow", bx);
                _finished = true;
                SetStatus(Loc.T("Upd_BlockedStatus"));
                SetPercent(-1);

                // The old version is already back in place; bring it back up.
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = VersionInfo.LauncherExeIn(_opt.InstallRoot),
                        UseShellExecute = true,
                        WorkingDirectory = _opt.InstallRoot
                    });
                }
                catch (Exception reEx) { Log.Error("UpdaterWindow.relaunch-old", reEx); }

                // Name the locked file and, when known, the program holding it.
                string fileName = string.IsNullOrEmpty(bx.LockedFile)
                    ? "" : IO.Path.GetFileName(bx.LockedFile);
                // The message depends on what is known: no file gives a generic text, a file with
                // a holder names both, and otherwise only the file name is given.
                string what = fileName.Length == 0
                    ? Loc.T("Upd_BlockedSomeFile")
                    : bx.Holder.Length > 0
                        ? Loc.T("Upd_BlockedFileBy", fileName, bx.Holder)
                        : Loc.T("Upd_BlockedFile", fileName);
                try
                {
                    // Topmost keeps the warning above other windows before the application shuts
                    // down.
                    Topmost = true;
                    MessageBox.Show(this, Loc.T("Upd_BlockedDialog", what), Loc.T("Upd_Title"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Log.Error("UpdaterWindow", ex);
                _finished = true;
                // The exception message is shown both in the status line and in the error dialog.
                SetStatus(Loc.T("Upd_InstallFailedStatus", ex.Message));
                SetPercent(-1);
                try
                {
                    MessageBox.Show(this, Loc.T("Upd_InstallFailedDialog", ex.Message), Loc.T("Upd_Title"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
                Application.Current.Shutdown();
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Closing halfway through would abandon the install.
            if (!_finished) e.Cancel = true;
        }

        private void SetStatus(string text)
        {
            // Calls from another thread are posted to the UI thread; calls already on it update
            // the text directly.
            if (Dispatcher.CheckAccess()) StatusText.Text = text;
            else Dispatcher.BeginInvoke(new Action(() => StatusText.Text = text));
        }

        private void SetPercent(int percent)
        {
            Action set = () =>
            {
                // -1: no known progress, so the bar is shown as indeterminate.
                if (percent < 0)
                {
                    Bar.IsIndeterminate = true;
                    PercentText.Text = "";
                    return;
                }
                Bar.IsIndeterminate = false;
                // A value of 42, for example, sets the bar to 42 and shows "42%".
                Bar.Value = percent;
                PercentText.Text = percent + "%";
            };
            if (Dispatcher.CheckAccess()) set();
            else Dispatcher.BeginInvoke(set);
        }
    }
}
