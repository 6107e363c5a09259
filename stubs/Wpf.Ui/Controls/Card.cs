// Stand-in for the WPF-UI library (not served by any registry here): only what MihomoLauncher uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls
{
    /// <summary>A ContentControl framed as a rounded, lightly filled panel.</summary>
    public class Card : ContentControl
    {
        private static readonly ControlTemplate CardTemplate = BuildTemplate();

        static Card()
        {
            var fill = new SolidColorBrush(Color.FromArgb(0x14, 0x80, 0x80, 0x80));
            var edge = new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80));
            fill.Freeze();
            edge.Freeze();
            BackgroundProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(fill));
            BorderBrushProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(edge));
            BorderThicknessProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(new Thickness(1)));
            PaddingProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(new Thickness(12)));
        }

        public Card()
        {
            Template = CardTemplate;
        }

        private static ControlTemplate BuildTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
            content.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));
            border.AppendChild(content);

            return new ControlTemplate(typeof(Card)) { VisualTree = border };
        }
    }
}
