/*
 * Holds the helper types nested in the main window. The largest is a chart element that draws
 * per-time-slot download and upload rates on a log scale, with a hover marker and tooltip. The
 * rest are a drag ghost adorner, plain record classes for connection, program and address rows,
 * and small holders for speed widgets, proxy slots and config values. The chart draws everything
 * in OnRender from its slot list and hover position, so a change to either needs a new render pass
 * before it shows. The adorner keeps one image child, whose position is set through MoveTo and
 * applied when the adorner is arranged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MihomoLauncher.Services;
using Wpf.Ui.Controls;

namespace MihomoLauncher.Views;

public partial class MainWindow : FluentWindow
{
    internal sealed partial class SpeedDayChart : FrameworkElement
    {
        /// <summary>
        /// Draws in fixed layers: grid lines and their labels, then the download fill, the download
        /// line and the dashed upload line, then time ticks and the no-data message, and last the
        /// hover marker and tooltip on top. Every way out of this method must pop the clip pushed
        /// below.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            // The margins leave room for the y-axis labels on the left, which are right-aligned to
            // x = 32, and for the time labels under the plot.
            const double padLeft = 40, padRight = 6, padTop = 6, padBottom = 18;
            double width = ActualWidth, height = ActualHeight;
            if (width <= 0 || height <= 0) return;

            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            double plotW = width - padLeft - padRight;
            double plotH = height - padTop - padBottom;

            FormattedText Text(string s, double size, Brush brush) =>
                new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush, dpi);

            // Логарифмическая шкала: 0,01…200 Мбит/с.
            double Y(double mbit) =>
                padTop + plotH - (Math.Log10(Math.Max(0.01, Math.Min(200, mbit))) - Lo) / (Hi - Lo) * plotH;

            // Clips all drawing to the element's bounds. This push is matched by the Pop on the
            // early return and the Pop at the end.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));

            // Y clamps its input to 0.01–200 before taking log10, so a zero rate lands on the plot
            // floor instead of at negative infinity. The grid marks are placed through the same
            // mapping.
            foreach (double mark in new[] { 0.1, 1, 10, 50, 100 })
            {
                // Rounding and then adding 0.5 centres the 1-pixel line on a pixel row, so it
                // renders sharp instead of blurred across two rows.
                double y = Math.Round(Y(mark)) + 0.5;
                bool major = mark == 1 || mark == 10 || mark == 50;
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(major ? (byte)34 : (byte)18, 255, 255, 255)), 1),
                    new Point(padLeft, y), new Point(width - padRight, y));
                var label = Text(mark.ToString(CultureInfo.CurrentCulture), 10.5, Theme.TextMuted);
                dc.DrawText(label, new Point(32 - label.Width, y - label.Height / 2));
            }

            int count = _slots.Count;
            if (count == 0)
            {
                // Balances the clip push before leaving early, so nothing past the grid is drawn
                // when there are no slots.
                dc.Pop();
                return;
            }

            // Each slot gets an equal column, and its point sits at the column centre. For
            // example, a width of 440 gives a plot 394 wide; with 60 slots the step is about 6.57,
            // so slot 0 sits at x = 40 + 3.28.
            double step = plotW / count;
            var lineBrush = LevelGradient(Y, 255);
            var fillBrush = LevelGradient(Y, 70);
            // A vertical mask that fades from opaque at the top to alpha 40 at the bottom, applied
            // only to the area fill.
            var fade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0));
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(40, 0, 0, 0), 1));

            var down = new List<Point>(count);
            var up = new List<Point>(count);
            for (int i = 0; i < count; i++)
            {
                var slot = _slots[i];
                double x = padLeft + (i + 0.5) * step;
                // Treats the Down total as bytes and turns it into an average Mbit/s: 1,250,000
                // over 1 second gives 1,250,000 × 8 / 1e6 = 10. A slot with no seconds maps to 0,
                // which is the bottom of the scale.
                down.Add(new Point(x, Y(slot.Secs > 0 ? slot.Down / slot.Secs * 8 / 1e6 : 0)));
                up.Add(new Point(x, Y(slot.Secs > 0 ? slot.Up / slot.Secs * 8 / 1e6 : 0)));
            }

            bool hasData = _slots.Any(s => s.Secs > 0);
            double floor = padTop + plotH;
            // A curve needs at least two points. With one slot, or when every slot is empty, only
            // the grid, the ticks and the message are drawn.
            if (hasData && count > 1)
            {
                var area = Smooth(down, padTop, floor, true, floor);
                dc.PushOpacityMask(fade);
                dc.DrawGeometry(fillBrush, null, area);
                dc.Pop();
                dc.DrawGeometry(null, new Pen(lineBrush, 1.8) { LineJoin = PenLineJoin.Round }, Smooth(down, padTop, floor, false, floor));
                var upPen = new Pen(new SolidColorBrush(Color.FromArgb(150, 218, 218, 224)), 1.1)
                {
                    DashStyle = new DashStyle(new[] { 3, 2.5 }, 0),
                };
                dc.DrawGeometry(null, upPen, Smooth(up, padTop, floor, false, floor));
            }

            var tickPen = new Pen(Theme.TextMuted, 1);
            for (int i = 0; i < count; i++)
            {
                DateTime start = _slots[i].Start;
                // Labels a slot when its start falls within one slot length after a tick boundary.
                // With _tickEvery 60 and _per 5, 10:00 gives 0 < 5 and is labelled, while 10:05
                // gives 5 and is not.
                if ((start.Hour * 60 + start.Minute) % _tickEvery < _per)
                {
                    // Ticks go at the left edge of the slot, not at its centre.
                    double x = padLeft + i * step;
                    dc.DrawLine(tickPen, new Point(x, floor), new Point(x, floor + 3));
                    var label = Text(start.ToString("HH:mm"), 10.5, Theme.TextMuted);
                    // Clamps the label horizontally so it stays inside the plot at both ends.
                    double labelX = Math.Max(padLeft, Math.Min(width - padRight - label.Width, x - label.Width / 2));
                    dc.DrawText(label, new Point(labelX, floor + 3));
                }
            }

            if (!hasData)
            {
                var empty = Text(Loc.T("Main_SpeedNoData"), 12.5, Theme.TextSecondary);
                dc.DrawText(empty, new Point(padLeft + (plotW - empty.Width) / 2, padTop + (plotH - empty.Height) / 2));
            }

            if (_hoverX >= padLeft && _hoverX < width - padRight)
            {
                // Maps the pointer to a slot column. Math.Min keeps the index below count if
                // rounding at the right edge would push it there.
                int idx = Math.Min(count - 1, (int)((_hoverX - padLeft) / step));
                var slot = _slots[idx];
                double x = padLeft + (idx + 0.5) * step;
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)), 1), new Point(x, padTop), new Point(x, floor));
                if (slot.Secs > 0)
                {
                    double downMbit = slot.Down / slot.Secs * 8 / 1e6;
                    dc.DrawEllipse(SpeedBrush(Math.Max(0.006, downMbit)), new Pen(Brushes.White, 1.5), new Point(x, Y(downMbit)), 3.5, 3.5);
                }

                // A multi-minute slot shows a start–end range and a peak value in the tooltip; a
                // one-minute slot shows only its start time.
                string range = slot.Start.ToString("HH:mm") + (_per > 1 ? "–" + slot.Start.AddMinutes(_per).ToString("HH:mm") : "");
                string tip = slot.Secs <= 0
                    ? range + " · " + Loc.T("Main_SpeedNoDataShort")
                    : range + " · ↓ " + Mbit(slot.Down / slot.Secs) + " · ↑ " + Mbit(slot.Up / slot.Secs) + " " + Loc.T("Main_SpeedMbit")
                      + (_per > 1 ? " · " + Loc.T("Main_SpeedPeak").ToLowerInvariant() + " " + Mbit(slot.Peak) : "");
                var tipText = Text(tip, 11.5, Theme.TextPrimary);
                // Places the tooltip 10 px to the right of the marker. It is pushed left when it
                // would overflow the right side, and kept at least 2 px from the left edge.
                double tipX = Math.Max(2, Math.Min(width - tipText.Width - 14, x + 10));
                var box = new Rect(tipX, 8, tipText.Width + 12, tipText.Height + 6);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(235, 21, 21, 24)), new Pen(Theme.PickerBorder, 1), box, 5, 5);
                dc.DrawText(tipText, new Point(tipX + 6, 11));
            }

            dc.Pop();
        }

        /// <summary>
        /// Per-slot accumulator read by the chart. The Down and Up totals are divided by Secs to
        /// give average rates.
        /// </summary>
        private sealed class Slot
        {
            public DateTime Start;
            public double Down;
            public double Up;
            public double Secs;
            public double Peak;
        }
    }

    internal sealed class WhoConn
    {
        public MihomoController.ConnStat C;
        public double Down;
        public double Up;
        public DateTime Seen;
        public bool Closed;
    }

    private sealed class WhoSeen
    {
        public DateTime At;
        public string Process;
    }

    private sealed class WhoProg
    {
        public string Key;
        public string Name;
        public string Path;
        public List<WhoConn> Conns;
        public int Open;
        public double Down;
        public double Up;
        public long Bytes;
    }

    private sealed class WhoAddr
    {
        public string Host;
        public string Ip;
        public string Port;
        public string Network;
        public int Count;
        public int Open;
        public double Down;
        public double Up;
        public long Bytes;
    }

    /// <summary>
    /// A floating snapshot image that follows the pointer while a tile is being dragged.
    /// </summary>
    private sealed class TileGhostAdorner : Adorner
    {
        private readonly System.Windows.Controls.Image _img;
        private Point _topLeft;

        public TileGhostAdorner(UIElement adorned, ImageSource snap, double w, double h) : base(adorned)
        {
            // The ghost is not hit-testable, so it never catches hit tests under the pointer
            // during a drag.
            IsHitTestVisible = false;
            // The image is scaled by 1.06 around its centre and given a drop shadow, so it looks
            // lifted off the page.
            _img = new System.Windows.Controls.Image
            {
                Source = snap,
                Width = w,
                Height = h,
                Opacity = 0.92,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1.06, 1.06),
                Effect = new DropShadowEffect { Color = Theme.ShadowColor, BlurRadius = 18, ShadowDepth = 4, Opacity = 0.6 },
            };
            AddVisualChild(_img);
        }

        /// <summary>
        /// Only stores the position and asks for a new arrange pass; ArrangeOverride is what
        /// actually moves the image.
        /// </summary>
        public void MoveTo(Point topLeft)
        {
            _topLeft = topLeft;
            InvalidateArrange();
        }

        /// <summary>
        /// These two overrides must match the single AddVisualChild call in the constructor, so
        /// that WPF renders and tracks the one image.
        /// </summary>
        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _img;

        protected override Size MeasureOverride(Size constraint)
        {
            _img.Measure(constraint);
            return _img.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Arranges the image at its fixed width and height at the stored offset, and returns
            // finalSize unchanged.
            _img.Arrange(new Rect(_topLeft.X, _topLeft.Y, _img.Width, _img.Height));
            return finalSize;
        }
    }

    private sealed class SpeedView
    {
        public System.Windows.Controls.TextBlock Text;
        public System.Windows.Controls.Border Fill;
    }

    private class ProxySlotInfo
    {
        public string Id;
        public int Number;
        public string Name;
        public string Server;
    }

    private sealed class ConfigSnap
    {
        public string Routing;
        public string Engine;
        public string Dns;
        public string Order;
        public Dictionary<string, string> Slots;
        public Dictionary<string, string> Apps;
    }
}
