// Stand-in for the WPF-UI library (not served by any registry here): only what MihomoLauncher uses.
// The XAML namespace must be mapped here, in a referenced assembly: the markup compiler ignores
// XmlnsDefinition in the application's own assembly (MC3074).
using System.Windows.Markup;

[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
