/*
 * Sizing helpers for WPF lists and windows. FillLastGridColumn hooks a ListView's load and resize
 * so its last GridView column takes the leftover width. KeepOnScreen reads the native window
 * rectangle through user32, shrinks and shifts it into the work area of the monitor it is on, and
 * calls SetWindowPos only when something changed. FitHeightToContent sets a fixed window height
 * from the content's measured height, capped at the work area.
 */
namespace MihomoLauncher.Services
{
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Media;

    /// <summary>A window rectangle as user32 reads and writes it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        /// <summary>
        /// Screen coordinates filled by GetWindowRect; width is Right minus Left and height is
        /// Bottom minus Top.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }

    public static class UiHelpers
    {
        public static void FillLastGridColumn(ListView list)
        {
            if (list == null)
            {
                return;
            }
            // Loaded covers the first layout and SizeChanged every later resize; both recompute
            // the same width.
            list.SizeChanged += (s, e) => Stretch(list);
            list.Loaded += (s, e) => Stretch(list);
        }

        private static void Stretch(ListView list)
        {
            GridView gv = list.View as GridView;
            if (gv == null || gv.Columns.Count == 0)
            {
                return;
            }
            double fixedW = 0;
            // Sums every column except the last one.
            for (int i = 0; i < gv.Columns.Count - 1; i++)
            {
                fixedW += gv.Columns[i].ActualWidth;
            }
            // Leaves room for the scrollbar and a 14-unit margin: a 600-wide list with 300 in
            // other columns and a 17 scrollbar gives 269.
            double free = list.ActualWidth - fixedW - SystemParameters.VerticalScrollBarWidth - 14;
            // At 80 or less the last column keeps its current width.
            if (free > 80)
            {
                gv.Columns[gv.Columns.Count - 1].Width = free;
            }
        }

        public static void KeepOnScreen(Window w)
        {
            try
            {
                IntPtr h = new WindowInteropHelper(w).Handle;
                // No handle exists before the window is shown, and maximized or minimized windows
                // are left alone.
                if (h == IntPtr.Zero || w.WindowState != WindowState.Normal)
                {
                    return;
                }
                // The working area excludes the taskbar and belongs to the screen holding the
                // largest part of the window.
                Rectangle area = System.Windows.Forms.Screen.FromHandle(h).WorkingArea;
                RECT r;
                if (!GetWindowRect(h, out r))
                {
                    return;
                }
                // Size is clamped first, then position, so the shrunk size is used for the edge: a
                // 400-wide window at x 1800 on a 1920-wide area moves to 1520.
                int ww = Math.Min(r.Right - r.Left, area.Width);
                int hh = Math.Min(r.Bottom - r.Top, area.Height);
                int x = Math.Max(area.Left, Math.Min(r.Left, area.Right - ww));
                int y = Math.Max(area.Top, Math.Min(r.Top, area.Bottom - hh));
                if (ww == r.Right - r.Left && hh == r.Bottom - r.Top
                    && x == r.Left && y == r.Top)
                {
                    return;
                }
                // The work area is in device pixels while MinWidth and MinHeight are in
                // device-independent units, so it is divided by the DPI scale before comparing.
                DpiScale d = VisualTreeHelper.GetDpi(w);
                double dw = area.Width / d.DpiScaleX;
                double dh = area.Height / d.DpiScaleY;
                // Lowering the minimums keeps them from exceeding the size being set.
                if (w.MinWidth > dw)
                {
                    w.MinWidth = dw;
                }
                if (w.MinHeight > dh)
                {
                    w.MinHeight = dh;
                }
                // When the height is cut, sizing to content is turned off so the window is not
                // grown back to its content.
                if (hh < r.Bottom - r.Top && w.SizeToContent != SizeToContent.Manual)
                {
                    w.SizeToContent = SizeToContent.Manual;
                }
                const uint SWP_NOZORDER = 0x0004;
                const uint SWP_NOACTIVATE = 0x0010;
                // Moves and resizes without changing Z order or activating the window.
                SetWindowPos(h, IntPtr.Zero, x, y, ww, hh,
                    SWP_NOZORDER | SWP_NOACTIVATE);
            }
            catch
            {
            }
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        public static void FitHeightToContent(Window w)
        {
            // DesiredSize comes from the last measure pass, so the content must already have been
            // measured.
            FrameworkElement el = w.Content as FrameworkElement;
            if (el == null)
            {
                return;
            }
            w.SizeToContent = SizeToContent.Manual;
            // Adds 12 to the content height and caps it at the work area; results of 120 or less
            // leave Height unchanged.
            double h = el.DesiredSize.Height + 12;
            double max = SystemParameters.WorkArea.Height;
            if (h > max)
            {
                h = max;
            }
            if (h > 120)
            {
                w.Height = h;
            }
        }
    }
}
