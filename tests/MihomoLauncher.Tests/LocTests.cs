using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class LocTests
    {
        [Fact]
        public void TextsComeInEachLanguageWithArgumentsPlaced()
        {
            int changed = 0;
            void OnChanged() => changed++;
            Loc.LanguageChanged += OnChanged;
            try
            {
                Loc.Apply(AppLang.En);
                string en = Loc.T("Main_SpeedTitle", "Browser");
                Loc.Apply(AppLang.Ru);
                string ru = Loc.T("Main_SpeedTitle", "Browser");

                Assert.Contains("Browser", en);
                Assert.Contains("Browser", ru);
                Assert.NotEqual(en, ru);
                Assert.Equal("ru", Loc.Code);
                Assert.Equal(2, changed);
                Assert.Equal("No_Such_Key", Loc.T("No_Such_Key", 1));
            }
            finally
            {
                Loc.LanguageChanged -= OnChanged;
                Loc.Apply(AppLang.En);
            }
        }
    }
}
