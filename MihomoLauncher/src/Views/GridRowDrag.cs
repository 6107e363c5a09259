/*
 * Lets the user reorder the rows of a WPF DataGrid by dragging them, moving the item inside the
 * bound ObservableCollection live as the pointer moves. A press records a candidate row. A move
 * beyond a small threshold turns it into a drag, and a release or a loss of capture on the grid
 * ends it. During a drag, a snapshot of the row floats in an adorner under the pointer and the
 * real row is dimmed. Each move shifts the item to the slot nearest the pointer, and the displaced
 * rows slide into place with short translate animations. Pinned rows can't be picked up, and the
 * leading pinned rows are never displaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    sealed class GridRowDrag<T> where T : class
    {
        /// <summary>
        /// Threshold is how far, in device-independent pixels, the pointer must move on either axis
        /// before a press becomes a drag; EdgeScroll is the depth of the bottom band that scrolls.
        /// </summary>
        const double Threshold = 6, EdgeScroll = 22;
        readonly DataGrid _grid;
        readonly System.Collections.ObjectModel.ObservableCollection<T> _rows;
        readonly Func<T, bool> _pinned;
        readonly Action<List<T>, T> _onDrop;
        /// <summary>
        /// _pending holds an item that was pressed but is not yet dragged; _pressPos is the press
        /// point in grid coordinates.
        /// </summary>
        T _pending; Point _pressPos;
        /// <summary>
        /// _item is non-null only while a drag is active; _grabY keeps the ghost held at the same
        /// height within the row where it was grabbed; _rowX fixes the ghost horizontally.
        /// </summary>
        T _item; int _startIndex; double _grabY, _rowX;
        RowGhostAdorner _ghost;

        public GridRowDrag(DataGrid grid, System.Collections.ObjectModel.ObservableCollection<T> rows,
                           Func<T, bool> pinned, Action<List<T>, T> onDrop)
        {
            // A null pinned predicate pins nothing.
            _grid = grid; _rows = rows; _pinned = pinned ?? (x => false); _onDrop = onDrop;
            grid.PreviewMouseLeftButtonDown += OnDown;
            grid.PreviewMouseMove += OnMove;
            grid.PreviewMouseLeftButtonUp += OnUp;
            // Only a capture loss reported by the grid itself ends the drag, so losses raised by
            // other elements are ignored.
            grid.LostMouseCapture += (s, e) =>
            { if (_item != null && e.OriginalSource == _grid) End(); };
        }

        void OnDown(object sender, MouseButtonEventArgs e)
        {
            _pending = null;
            // A press during an active drag is ignored, so no second candidate is recorded.
            if (_item != null) return;
            var row = Ancestor<DataGridRow>(e.OriginalSource as DependencyObject);
            // Ancestor stops at the grid, so a press on headers or empty space records nothing.
            if (row == null) return;
            var cell = Ancestor<DataGridCell>(e.OriginalSource as DependencyObject);
            if (cell?.Column is DataGridTemplateColumn) return;     // 带按钮的列：保持原状
            if (row.Item is not T item || _pinned(item)) return;    // 固定行：禁止
            _pending = item;
            _pressPos = e.GetPosition(_grid);
        }

        void OnMove(object sender, MouseEventArgs e)
        {
            if (_item != null)
            {
                var p = e.GetPosition(_grid);
                _ghost?.MoveTo(new Point(_rowX, p.Y - _grabY));
                AutoScroll(p);
                MoveHoleToward(e);
                // Handling the event keeps the DataGrid's own selection and drag logic from
                // reacting while rows are reordered.
                e.Handled = true;
                return;
            }
            if (_pending == null) return;
            // If the button was released where OnUp never saw it, the candidate is dropped instead
            // of starting a drag.
            if (e.LeftButton != MouseButtonState.Pressed) { _pending = null; return; }
            var pos = e.GetPosition(_grid);
            // The press stays pending only while both axes are under Threshold, so a 6 px move on
            // either axis starts the drag.
            if (Math.Abs(pos.Y - _pressPos.Y) < Threshold &&
                Math.Abs(pos.X - _pressPos.X) < Threshold)
                return;
            Begin(_pending);
            e.Handled = true;
        }

        void OnUp(object sender, MouseButtonEventArgs e)
        {
            _pending = null;
            if (_item == null) return;
            e.Handled = true;
            // Releasing capture can raise LostMouseCapture, which may already call End; the second
            // check keeps End from running twice.
            Mouse.Capture(null);
            if (_item != null) End();
        }

        void Begin(T item)
        {
            _pending = null;
            var row = Row(item);
            // If the row has no realized container, no drag starts; _pending is already cleared.
            if (row == null) return;
            _item = item;
            _startIndex = _rows.IndexOf(item);
            var origin = row.TranslatePoint(new Point(0, 0), _grid);
            // For example, a row whose top is at 120 and a press at 130 give _grabY 10, so with
            // the pointer later at 200 the ghost's top sits at 190.
            _grabY = _pressPos.Y - origin.Y;
            _rowX = origin.X;

            var layer = AdornerLayer.GetAdornerLayer(_grid);
            if (layer != null)
            {
                _ghost = new RowGhostAdorner(_grid, Snapshot(row),
                                             row.ActualWidth, row.ActualHeight);
                layer.Add(_ghost);
                _ghost.MoveTo(new Point(_rowX, _pressPos.Y - _grabY));
            }
            // The dimmed row marks the hole where the item will land.
            row.Opacity = 0.18;
            // Capturing the grid keeps move and release events arriving even when the pointer
            // leaves it.
            Mouse.Capture(_grid, CaptureMode.Element);
        }

        void End()
        {
            var dragged = _item;
            _item = null;
            if (_ghost != null)
            {
                AdornerLayer.GetAdornerLayer(_grid)?.Remove(_ghost);
                _ghost = null;
            }
            // Every realized row is restored, because MoveHoleToward reassigns opacities after
            // each move.
            foreach (var r in RealizedRows()) r.Opacity = 1;
            // The callback receives a copy of the final order plus the dragged item, and only when
            // its index changed.
            if (dragged != null && _rows.IndexOf(dragged) != _startIndex)
                _onDrop?.Invoke(_rows.ToList(), dragged);
        }

        // 连续挪洞。关键：回弹前先测布局位置（FLIP 的 First），挪完再测（Last），把差值
        // 写成 RenderTransform 动画——跳变化为滑动。
        void MoveHoleToward(MouseEventArgs e)
        {
            int from = _rows.IndexOf(_item);
            if (from < 0) return;
            // pin counts the pinned rows at the top; for example, two pinned rows give pin 2, and
            // no target index below 2 is accepted.
            int pin = 0;
            while (pin < _rows.Count && _pinned(_rows[pin])) pin++;

            // The target is the realized row whose layout-slot midpoint is vertically closest to
            // the pointer, measured in the row's parent, the space the slot is expressed in.
            int to = from; double best = double.MaxValue;
            foreach (var r in RealizedRows())
            {
                int idx = r.Item is T t ? _rows.IndexOf(t) : -1;
                if (idx < pin) continue;
                if (!(VisualTreeHelper.GetParent(r) is UIElement host)) continue;
                var slot = System.Windows.Controls.Primitives.LayoutInformation.GetLayoutSlot(r);
                double mid = slot.Y + slot.Height / 2;
                double dist = Math.Abs(e.GetPosition(host).Y - mid);
                if (dist < best) { best = dist; to = idx; }
            }
            if (to == from || to < pin) return;

            // Each row's visible Y includes any running translate, so an interrupted slide
            // restarts from where the row actually appears.
            var before = new Dictionary<object, double>();
            foreach (var r in RealizedRows())
            {
                var tr = r.RenderTransform as TranslateTransform;
                before[r.Item] = System.Windows.Controls.Primitives.LayoutInformation
                                     .GetLayoutSlot(r).Y + (tr?.Y ?? 0);
            }
            _rows.Move(from, to);
            // Forcing layout here lets the new slots be read in the same call.
            _grid.UpdateLayout();
            if (Mouse.Captured != _grid) Mouse.Capture(_grid, CaptureMode.Element);   // 重排后兜底

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            foreach (var r in RealizedRows())
            {
                if (r.Item == _item)
                {
                    r.Opacity = 0.18;
                    r.RenderTransform = null;
                    continue;
                }
                r.Opacity = 1;
                if (!before.TryGetValue(r.Item, out double oldY)) continue;
                double now = System.Windows.Controls.Primitives.LayoutInformation
                                 .GetLayoutSlot(r).Y;
                // Each row starts offset back at its old visible spot and eases to zero; for
                // example, old 60 and new 30 start at +30 and slide up over 160 ms.
                double delta = oldY - now;
                if (Math.Abs(delta) < 0.5) continue;
                var tt = r.RenderTransform as TranslateTransform;
                // A frozen transform can't be animated, so a fresh one replaces it.
                if (tt == null || tt.IsFrozen)
                {
                    tt = new TranslateTransform();
                    r.RenderTransform = tt;
                }
                tt.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(delta, 0, TimeSpan.FromMilliseconds(160))
                    { EasingFunction = ease });
            }
        }

        void AutoScroll(Point p)
        {
            var sv = Descendant<ScrollViewer>(_grid);
            if (sv == null) return;
            var pos = _grid.TranslatePoint(p, sv);
            // One line scrolls per move event while the pointer is within 48 px of the viewer's
            // top or EdgeScroll of its bottom.
            if (pos.Y < 48) sv.LineUp();
            else if (pos.Y > sv.ActualHeight - EdgeScroll) sv.LineDown();
        }

        DataGridRow Row(T item) => _grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
        /// <summary>
        /// Rows without a generated container, such as virtualized ones off screen, are skipped.
        /// </summary>
        IEnumerable<DataGridRow> RealizedRows()
        {
            for (int i = 0; i < _rows.Count; i++)
                if (_grid.ItemContainerGenerator.ContainerFromIndex(i) is DataGridRow r) yield return r;
        }

        TAnc Ancestor<TAnc>(DependencyObject d) where TAnc : DependencyObject
        {
            while (d != null && d != _grid)
            {
                if (d is TAnc hit) return hit;
                // Content elements such as text runs have no visual parent, so the logical tree is
                // followed for them.
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                        ? VisualTreeHelper.GetParent(d)
                        : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first match, or null.
        /// </summary>
        static TD Descendant<TD>(DependencyObject d) where TD : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var c = VisualTreeHelper.GetChild(d, i);
                if (c is TD hit) return hit;
                var deep = Descendant<TD>(c);
                if (deep != null) return deep;
            }
            return null;
        }

        // 取真实行的一帧，作为随鼠标移动的影子。
        // 按设备像素渲染，否则高 DPI 下会发糊。
        static ImageSource Snapshot(FrameworkElement fe)
        {
            // The size is clamped to 1 so the bitmap never has a zero dimension.
            double w = Math.Max(1, fe.ActualWidth), h = Math.Max(1, fe.ActualHeight);
            var dpi = VisualTreeHelper.GetDpi(fe);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
                dc.DrawRectangle(new VisualBrush(fe), null, new Rect(0, 0, w, h));
            // For example, a 300×24 row at 150% scaling renders to 450×36 pixels.
            var bmp = new RenderTargetBitmap(
                (int)Math.Ceiling(w * dpi.DpiScaleX), (int)Math.Ceiling(h * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bmp.Render(dv);
            bmp.Freeze();
            return bmp;
        }

        sealed class RowGhostAdorner : Adorner
        {
            readonly Border _box;
            Point _topLeft;

            public RowGhostAdorner(UIElement adorned, ImageSource snap, double w, double h) : base(adorned)
            {
                // The ghost never takes mouse input meant for the grid beneath it.
                IsHitTestVisible = false;
                _box = new Border
                {
                    Width = w, Height = h, Opacity = 0.95,
                    // 用基色（不透明）：透明底会透出下方的行文字，像是叠了两份。
                    // TryFindResource 而非 FindResource——后者找不到会直接抛异常。
                    Background = Application.Current.TryFindResource("ControlFillColorSecondaryBrush") as Brush
                                 ?? System.Windows.Media.Brushes.Transparent,
                    BorderBrush = Theme.AccentBlue, BorderThickness = new Thickness(1),
                    Child = new System.Windows.Controls.Image { Source = snap, Width = w, Height = h },
                    Effect = new DropShadowEffect { Color = Theme.ShadowColor, BlurRadius = 14,
                                                    ShadowDepth = 3, Opacity = 0.6 },
                };
                // Registering the border as a visual child, together with the two overrides below,
                // is what makes it render.
                AddVisualChild(_box);
            }

            /// <summary>
            /// Only the arrangement changes, since the size stays fixed.
            /// </summary>
            public void MoveTo(Point topLeft) { _topLeft = topLeft; InvalidateArrange(); }

            protected override int VisualChildrenCount => 1;
            protected override Visual GetVisualChild(int index) => _box;

            protected override Size MeasureOverride(Size constraint)
            { _box.Measure(constraint); return _box.DesiredSize; }

            protected override Size ArrangeOverride(Size finalSize)
            {
                // The box is placed at _topLeft in the grid's coordinates, at its own fixed size.
                _box.Arrange(new Rect(_topLeft.X, _topLeft.Y, _box.Width, _box.Height));
                return finalSize;
            }
        }
    }
}
