// Stand-in for the WPF-UI library (not served by any registry here): only what MihomoLauncher uses.
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;

namespace Wpf.Ui.Controls
{
    /// <summary>A Window whose client area can take over the system caption (a TitleBar then acts as the caption).</summary>
    public class FluentWindow : Window
    {
        /// <summary>The dark application theme the windows are drawn for.</summary>
        public FluentWindow()
        {
            Background = new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x24));
            Foreground = new SolidColorBrush(Color.FromRgb(0xF1, 0xF1, 0xF4));
        }

        public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
            nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
            new PropertyMetadata(false, OnExtendsContentIntoTitleBarChanged));

        public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
            nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow),
            new PropertyMetadata(default(WindowBackdropType)));

        public bool ExtendsContentIntoTitleBar
        {
            get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
            set => SetValue(ExtendsContentIntoTitleBarProperty, value);
        }

        public WindowBackdropType WindowBackdropType
        {
            get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
            set => SetValue(WindowBackdropTypeProperty, value);
        }

        private static void OnExtendsContentIntoTitleBarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // No system caption: the resize border stays, dragging and caption buttons come from TitleBar.
                WindowChrome.SetWindowChrome((Window)d, new WindowChrome
                {
                    CaptionHeight = 0,
                    GlassFrameThickness = new Thickness(0),
                    UseAeroCaptionButtons = false,
                    ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                });
            }
            else
            {
                d.ClearValue(WindowChrome.WindowChromeProperty);
            }
        }
    }
}
