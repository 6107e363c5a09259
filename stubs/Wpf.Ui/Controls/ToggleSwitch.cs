// Stand-in for the WPF-UI library (not served by any registry here): only what MihomoLauncher uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Wpf.Ui.Controls
{
    /// <summary>A ToggleButton drawn as a switch (track and thumb) followed by its Content.</summary>
    public class ToggleSwitch : ToggleButton
    {
        private static readonly ControlTemplate SwitchTemplate = BuildTemplate();

        public ToggleSwitch()
        {
            Template = SwitchTemplate;
        }

        private static ControlTemplate BuildTemplate()
        {
            var root = new FrameworkElementFactory(typeof(StackPanel), "Root");
            root.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            root.SetValue(Panel.BackgroundProperty, Brushes.Transparent);

            var track = new FrameworkElementFactory(typeof(Border), "Track");
            track.SetValue(WidthProperty, 40.0);
            track.SetValue(HeightProperty, 20.0);
            track.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            track.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            track.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(ForegroundProperty));
            track.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            var thumb = new FrameworkElementFactory(typeof(Ellipse), "Thumb");
            thumb.SetValue(WidthProperty, 12.0);
            thumb.SetValue(HeightProperty, 12.0);
            thumb.SetValue(MarginProperty, new Thickness(3, 0, 3, 0));
            thumb.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            thumb.SetValue(Shape.FillProperty, new TemplateBindingExtension(ForegroundProperty));
            track.AppendChild(thumb);

            var content = new FrameworkElementFactory(typeof(ContentPresenter), "Text");
            content.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            root.AppendChild(track);
            root.AppendChild(content);

            var on = new Trigger { Property = IsCheckedProperty, Value = true };
            on.Setters.Add(new Setter(Border.BackgroundProperty, SystemColors.HighlightBrush, "Track"));
            on.Setters.Add(new Setter(Border.BorderBrushProperty, SystemColors.HighlightBrush, "Track"));
            on.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right, "Thumb"));
            on.Setters.Add(new Setter(Shape.FillProperty, Brushes.White, "Thumb"));
            var t = new ControlTemplate(typeof(ToggleSwitch)) { VisualTree = root };
            t.Triggers.Add(on);
            t.Triggers.Add(new Trigger { Property = ContentProperty, Value = null, Setters = { new Setter(VisibilityProperty, Visibility.Collapsed, "Text") } });
            t.Triggers.Add(new Trigger { Property = IsEnabledProperty, Value = false, Setters = { new Setter(OpacityProperty, 0.5, "Root") } });
            return t;
        }
    }
}
