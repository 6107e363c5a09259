// Stand-in for the WPF-UI library (not served by any registry here): only what MihomoLauncher uses.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Wpf.Ui.Controls
{
    /// <summary>A three-quarter ring that turns while IsIndeterminate is true.</summary>
    public class ProgressRing : FrameworkElement
    {
        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
            nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(false, (d, e) => ((ProgressRing)d).Spin((bool)e.NewValue)));

        private readonly RotateTransform _rotation = new RotateTransform();

        public ProgressRing()
        {
            RenderTransform = _rotation;
            RenderTransformOrigin = new Point(0.5, 0.5);
        }

        public bool IsIndeterminate { get => (bool)GetValue(IsIndeterminateProperty); set => SetValue(IsIndeterminateProperty, value); }

        private void Spin(bool on)
        {
            var turn = on ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever } : null;
            _rotation.BeginAnimation(RotateTransform.AngleProperty, turn);
        }

        protected override Size MeasureOverride(Size availableSize) =>
            new Size(Math.Min(availableSize.Width, 32), Math.Min(availableSize.Height, 32));

        protected override void OnRender(DrawingContext drawingContext)
        {
            double size = Math.Min(ActualWidth, ActualHeight);
            if (size <= 0) return;
            double thickness = Math.Max(2, size / 10), r = (size - thickness) / 2;
            var c = new Point(ActualWidth / 2, ActualHeight / 2);
            var arc = new StreamGeometry();
            using (var g = arc.Open())
            {
                g.BeginFigure(new Point(c.X, c.Y - r), false, false);
                g.ArcTo(new Point(c.X - r, c.Y), new Size(r, r), 0, true, SweepDirection.Clockwise, true, false);
            }
            var pen = new Pen(SystemColors.HighlightBrush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            drawingContext.DrawGeometry(null, pen, arc);
        }
    }
}
