/*
 * Asks for a password and sets Opened when AccessLock accepts it; a wrong entry keeps the window
 * open with an error, while success or cancel closes it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    /// <summary>
    /// Password prompt that opens the access lock.
    /// </summary>
    public partial class UnlockWindow : Wpf.Ui.Controls.FluentWindow
    {
        private readonly AppConfig _cfg;

        /// <summary>
        /// Readable whether or not the window was shown modally, unlike DialogResult.
        /// </summary>
        public bool Opened { get; private set; }

        public UnlockWindow(AppConfig cfg, string reason, string cancelText = null)
        {
            InitializeComponent();
            _cfg = cfg;
            LblReason.Text = reason ?? "";
            if (!string.IsNullOrEmpty(cancelText)) BtnCancel.Content = cancelText;

            Loaded += (s, e) =>
            {
                UiHelpers.FitHeightToContent(this);
                TxtPassword.Focus();
                // Bring the prompt to the front so it gets the keyboard.
                try { Activate(); } catch { }
            };
        }

        /// <summary>
        /// Any keypress hides a stale error; Enter and Escape act as the OK and Cancel buttons.
        /// </summary>
        private void OnPasswordKey(object sender, KeyEventArgs e)
        {
            LblError.Visibility = Visibility.Collapsed;
            if (e.Key == Key.Return) { e.Handled = true; OnOk(sender, null); }
            else if (e.Key == Key.Escape) { e.Handled = true; OnCancel(sender, null); }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            if (!AccessLock.TryOpen(_cfg, TxtPassword.Password))
            {
                LblError.Visibility = Visibility.Visible;
                // A wrong password is cleared and refocused, and the height is refit so the
                // now-visible error fits.
                TxtPassword.Clear();
                TxtPassword.Focus();
                UiHelpers.FitHeightToContent(this);
                return;
            }
            Opened = true;
            // DialogResult only works when shown with ShowDialog.
            try { DialogResult = true; } catch (InvalidOperationException) { }
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // As in OnOk, the result is set only when the window is shown modally; Close runs
            // either way.
            try { DialogResult = false; } catch (InvalidOperationException) { }
            Close();
        }
    }
}
