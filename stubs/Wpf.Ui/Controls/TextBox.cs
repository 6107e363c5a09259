// Stand-in for the WPF-UI library (not served by any registry here): only what MihomoLauncher uses.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    /// <summary>A WPF TextBox that shows PlaceholderText while its Text is empty.</summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(null));

        private static readonly ControlTemplate BoxTemplate = BuildTemplate();

        public TextBox()
        {
            Template = BoxTemplate;
        }

        public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }

        // Border > Grid { placeholder TextBlock, PART_ContentHost }; the placeholder shows only while Text is "".
        private static ControlTemplate BuildTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(SnapsToDevicePixelsProperty, true);

            var grid = new FrameworkElementFactory(typeof(Grid));

            var hint = new FrameworkElementFactory(typeof(TextBlock), "Hint");
            hint.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(PlaceholderTextProperty));
            hint.SetValue(TextBlock.ForegroundProperty, new TemplateBindingExtension(ForegroundProperty));
            hint.SetValue(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0));
            hint.SetValue(MarginProperty, new TemplateBindingExtension(PaddingProperty));
            hint.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));
            hint.SetValue(OpacityProperty, 0.5);
            hint.SetValue(IsHitTestVisibleProperty, false);
            hint.SetValue(VisibilityProperty, Visibility.Collapsed);

            var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            host.SetValue(FocusableProperty, false);
            host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);

            grid.AppendChild(hint);
            grid.AppendChild(host);
            border.AppendChild(grid);

            var t = new ControlTemplate(typeof(TextBox)) { VisualTree = border };
            t.Triggers.Add(new Trigger { Property = TextProperty, Value = "", Setters = { new Setter(VisibilityProperty, Visibility.Visible, "Hint") } });
            return t;
        }
    }
}
