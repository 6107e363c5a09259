// Stand-in for the WPF-UI library (not served by any registry here): only what MihomoLauncher uses.
// The app only has "using Wpf.Ui.Appearance;", so the namespace needs one type to exist (CS0234 otherwise).
namespace Wpf.Ui.Appearance
{
    internal static class Placeholder
    {
    }
}
