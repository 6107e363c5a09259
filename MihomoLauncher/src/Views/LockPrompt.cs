/*
 * Blocks a risky action until the access lock is open. If the lock is already open, it refreshes
 * the session and passes straight away. Otherwise it keeps showing an overlay dialog with a
 * password box until the password opens the lock or the user cancels. Pressing Enter finds the
 * dialog's card and clicks its confirm button, so Enter takes the same path as clicking it.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    /// <summary>
    /// 统一的「高危操作要求输入开启密码」提示。调用方在动作之前 `await RequireAsync(...)`，
    /// 返回 true 才继续。已解锁时直接放行并刷新会话；密码错误会重试直到对/取消。
    /// </summary>
    public static class LockPrompt
    {
        public static async Task<bool> RequireAsync(Window owner, AppConfig cfg)
        {
            // An already-open lock only needs its session refreshed via Touch, so no dialog is
            // shown.
            if (AccessLock.IsOpen(cfg)) { AccessLock.Touch(); return true; }
            bool wrong = false;
            while (true)
            {
                // Controls are rebuilt on every attempt, so the password box starts empty and the
                // error line appears only after a failed try.
                var pb = new PasswordBox { FontSize = 14, Padding = new Thickness(8, 6, 8, 6) };
                var content = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
                content.Children.Add(new TextBlock
                {
                    Text = Loc.T("Lock_Ask"), FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
                    Foreground = Theme.OverlayBody, Margin = new Thickness(0, 0, 0, 10)
                });
                content.Children.Add(pb);
                if (wrong) content.Children.Add(new TextBlock
                {
                    Text = Loc.T("Lock_Wrong"), FontSize = 12.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)), Margin = new Thickness(0, 6, 0, 0)
                });

                string okText = Loc.T("Lock_BtnOpen");
                // Loaded：对话框渲染完成、可见后把焦点放到密码框。
                pb.Loaded += (s, e) => pb.Focus();
                // 回车提交：标记已处理，并触发框内的确认按钮。
                pb.KeyDown += (s, e) =>
                {
                    if (e.Key != Key.Return) return;
                    e.Handled = true;
                    // The match needs the button's Content to be exactly the okText string; if
                    // nothing matches, the null-conditional makes Enter do nothing.
                    FindButton(CardOf(pb), okText)?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                };

                // Cancel ends the whole prompt with false; confirm falls through to the password
                // check.
                if (!await OverlayDialog.ConfirmContentAsync(owner, Loc.T("Lock_Title"), content,
                    okText, Loc.T("Set_BtnCancel"), 380, null)) return false;
                // A wrong password sets the flag and loops, reopening the dialog with the error
                // line.
                if (AccessLock.TryOpen(cfg, pb.Password)) return true;
                wrong = true;
            }
        }

        /// 取对话框的 Border：沿父链上溯时遇到它就记下，遇到 Window 或父级为 Window 的 Grid 即停。
        private static DependencyObject CardOf(DependencyObject d)
        {
            DependencyObject card = null;
            while (d is not null)
            {
                // Each Border passed overwrites the last, so the outermost Border seen before
                // stopping is returned.
                if (d is Border) card = d;
                if (d is Window) break;
                // The logical parent is used when there is no visual parent.
                d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
                // A Grid placed directly in a Window counts as the window's root layer, so the
                // walk stops below it.
                if (d is Grid { Parent: Window }) break;
            }
            return card;
        }

        /// 在框内按文本（内容）找按钮（确认按钮的文本是 `Loc.T("Lock_BtnOpen")`）。
        private static Button FindButton(DependencyObject root, string content)
        {
            if (root is null) return null;
            // Non-string content never matches; the search is depth-first and returns the first
            // hit.
            if (root is Button b && Equals(b.Content as string, content)) return b;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var r = FindButton(VisualTreeHelper.GetChild(root, i), content);
                if (r is not null) return r;
            }
            return null;
        }
    }
}
