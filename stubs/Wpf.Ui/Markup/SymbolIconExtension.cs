// Stand-in for the WPF-UI library (not served by any registry here): only what MihomoLauncher uses.
using System;
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup
{
    /// <summary>XAML <c>{ui:SymbolIcon Delete24}</c>: a new SymbolIcon for the given symbol (e.g. for Button.Icon).</summary>
    [MarkupExtensionReturnType(typeof(SymbolIcon))]
    public class SymbolIconExtension : MarkupExtension
    {
        private readonly SymbolRegular _symbol;

        public SymbolIconExtension(SymbolRegular symbol)
        {
            _symbol = symbol;
        }

        public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon { Symbol = _symbol };
    }
}
