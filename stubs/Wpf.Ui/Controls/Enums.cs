// Stand-in for the WPF-UI library (not served by any registry here): only what MihomoLauncher uses.
namespace Wpf.Ui.Controls
{
    /// <summary>Each value is the code point of its glyph in Segoe Fluent Icons / Segoe MDL2 Assets.</summary>
    public enum SymbolRegular
    {
        Wifi116_20 = 0xE701,
        ChevronDown12 = 0xE70D,
        ChevronDown24 = 0xE70D,
        ArrowRight24 = 0xE72A,
        ReadingMode24 = 0xE736,
        ArrowUp24 = 0xE74A,
        Delete24 = 0xE74D,
        Info24 = 0xE946,
        TopSpeed24 = 0xEC4A,
    }

    /// <summary>0 (no name) is the plain look, so setting Primary is always a change.</summary>
    public enum ControlAppearance
    {
        Primary = 1,
        Danger = 2,
        Transparent = 3,
    }

    /// <summary>Stored only; the stand-in draws no backdrop. 0 (no name) means none.</summary>
    public enum WindowBackdropType
    {
        Mica = 1,
    }
}
