// Stand-in for the WPF-UI library (not served by any registry here): only what MihomoLauncher uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;

namespace Wpf.Ui.Controls
{
    /// <summary>
    /// Caption row: Title, Header, TrailingContent, then minimize / maximize / close acting on the owning Window.
    /// Header and TrailingContent are shown through ContentPresenters, so setting them to null detaches the element.
    /// </summary>
    public class TitleBar : Control
    {
        public static readonly DependencyProperty TitleProperty = Register(nameof(Title), typeof(string), null);
        public static readonly DependencyProperty HeaderProperty = Register(nameof(Header), typeof(object), null);
        public static readonly DependencyProperty TrailingContentProperty = Register(nameof(TrailingContent), typeof(object), null);
        public static readonly DependencyProperty ShowMaximizeProperty = Register(nameof(ShowMaximize), typeof(bool), true);
        public static readonly DependencyProperty ShowMinimizeProperty = Register(nameof(ShowMinimize), typeof(bool), true);

        private readonly Grid _root = new Grid { Background = Brushes.Transparent, MinHeight = 32 };
        private readonly TextBlock _title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        private readonly ContentPresenter _header = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
        private readonly ContentPresenter _trailing = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
        private readonly TitleBarButton _min = new TitleBarButton("\uE921");
        private readonly TitleBarButton _max = new TitleBarButton("\uE922");
        private readonly TitleBarButton _close = new TitleBarButton("\uE8BB");

        public TitleBar()
        {
            for (int i = 0; i < 4; i++)
                _root.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Children = { _min, _max, _close } };
            Grid.SetColumn(_header, 1);
            Grid.SetColumn(_trailing, 2);
            Grid.SetColumn(buttons, 3);
            _root.Children.Add(_title);
            _root.Children.Add(_header);
            _root.Children.Add(_trailing);
            _root.Children.Add(buttons);
            AddVisualChild(_root);
            Template = null; // the tree above is the only visual child; no theme template may replace it

            _min.Click += (s, e) => { var w = Window.GetWindow(this); if (w != null) w.WindowState = WindowState.Minimized; };
            _max.Click += (s, e) => ToggleMaximize();
            _close.Click += (s, e) => Window.GetWindow(this)?.Close();
            MouseLeftButtonDown += OnCaptionMouseDown;
            Sync();
        }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object TrailingContent { get => GetValue(TrailingContentProperty); set => SetValue(TrailingContentProperty, value); }
        public bool ShowMaximize { get => (bool)GetValue(ShowMaximizeProperty); set => SetValue(ShowMaximizeProperty, value); }
        public bool ShowMinimize { get => (bool)GetValue(ShowMinimizeProperty); set => SetValue(ShowMinimizeProperty, value); }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _root;

        private static DependencyProperty Register(string name, System.Type type, object defaultValue) =>
            DependencyProperty.Register(name, type, typeof(TitleBar),
                new PropertyMetadata(defaultValue, (d, e) => ((TitleBar)d).Sync()));

        private void Sync()
        {
            _title.Text = Title;
            _title.Visibility = string.IsNullOrEmpty(Title) ? Visibility.Collapsed : Visibility.Visible;
            _header.Content = Header;
            _trailing.Content = TrailingContent;
            _min.Visibility = ShowMinimize ? Visibility.Visible : Visibility.Collapsed;
            _max.Visibility = ShowMaximize ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ToggleMaximize()
        {
            var w = Window.GetWindow(this);
            if (w != null)
                w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        // Buttons inside handle their own mouse-down, so this only fires on the bar's free area.
        private void OnCaptionMouseDown(object sender, MouseButtonEventArgs e)
        {
            var w = Window.GetWindow(this);
            if (w == null) return;
            if (e.ClickCount == 2)
            {
                if (ShowMaximize) ToggleMaximize();
            }
            else if (e.ButtonState == MouseButtonState.Pressed)
            {
                w.DragMove();
            }
        }
    }

    /// <summary>A caption button; the app finds these by type name ("TitleBarButton") to measure them.</summary>
    internal class TitleBarButton : WpfButton
    {
        private static readonly FontFamily IconFont = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        public TitleBarButton(string glyph)
        {
            Content = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 10 };
            Width = 46;
            Height = 32;
            Focusable = false;
            Background = Brushes.Transparent;
            BorderThickness = new Thickness(0);
        }
    }
}
