// Stand-in for the WPF-UI library (not served by any registry here): only what MihomoLauncher uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls
{
    /// <summary>A WPF Button that shows Icon before Content and colours itself by Appearance.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(default(ControlAppearance), OnAppearanceChanged));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(object), typeof(Button), new PropertyMetadata(null));

        private static readonly Brush PrimaryBrush = Frozen(0x00, 0x5F, 0xB8);
        private static readonly Brush DangerBrush = Frozen(0xC4, 0x2B, 0x1C);
        private static readonly ControlTemplate ButtonTemplate = BuildTemplate();

        public Button()
        {
            Template = ButtonTemplate;
        }

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        public object Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var b = (Button)d;
            Brush fill = (ControlAppearance)e.NewValue switch
            {
                ControlAppearance.Primary => PrimaryBrush,
                ControlAppearance.Danger => DangerBrush,
                ControlAppearance.Transparent => Brushes.Transparent,
                _ => null,
            };
            if (fill == null) return;
            b.SetCurrentValue(BackgroundProperty, fill);
            b.SetCurrentValue(BorderBrushProperty, fill);
            if (fill != Brushes.Transparent) b.SetCurrentValue(ForegroundProperty, Brushes.White);
        }

        // Border > StackPanel { Icon, Content }; hover outlines, press dims, disabled fades.
        private static ControlTemplate BuildTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border), "Bd");
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(SnapsToDevicePixelsProperty, true);

            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
            panel.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));

            var icon = new FrameworkElementFactory(typeof(ContentPresenter), "Icon");
            icon.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(IconProperty));
            icon.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            icon.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

            panel.AppendChild(icon);
            panel.AppendChild(content);
            border.AppendChild(panel);

            var t = new ControlTemplate(typeof(Button)) { VisualTree = border };
            t.Triggers.Add(Set(IconProperty, null, "Icon", VisibilityProperty, Visibility.Collapsed));
            t.Triggers.Add(Set(ContentProperty, null, "Icon", MarginProperty, new Thickness(0)));
            t.Triggers.Add(Set(IsMouseOverProperty, true, "Bd", Border.BorderBrushProperty, SystemColors.HighlightBrush));
            t.Triggers.Add(Set(IsPressedProperty, true, "Bd", OpacityProperty, 0.7));
            t.Triggers.Add(Set(IsEnabledProperty, false, "Bd", OpacityProperty, 0.5));
            return t;
        }

        private static Trigger Set(DependencyProperty when, object value, string target, DependencyProperty prop, object to) =>
            new Trigger { Property = when, Value = value, Setters = { new Setter(prop, to, target) } };
    }
}
