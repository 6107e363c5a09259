/*
 * Writes a templates JSON file into the user data folder, reloads the static catalogue and checks
 * what it exposes: the loaded date, which entries can be picked, how old rule-list addresses are
 * moved onto the catalogue's base, and how a check URL is found for a name. The constructor makes
 * sure the data folder exists. Dispose deletes the file and resets the catalogue, so the cached
 * entries do not reach later tests, which run one at a time.
 */
using System;
using System.IO;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class TemplateCatalogTests : IDisposable
    {
        public TemplateCatalogTests() => Directory.CreateDirectory(VersionInfo.DataUserDir);

        public void Dispose()
        {
            File.Delete(BlackMatrixCatalog.TemplatesPath);
            BlackMatrixCatalog.Reset();
        }

        [Fact]
        public void TemplatesFillThePickerAndOldListAddressesMoveToThem()
        {
            // Each item after the first tests a filter: a domain set, a hidden entry, and a
            // lowercase duplicate of an existing id with no files. Pickable must return only the
            // first, as the Assert.Single below requires.
            File.WriteAllText(BlackMatrixCatalog.TemplatesPath, @"{""date"": ""2026-12-01"", ""base"": ""rule/bm7"", ""items"": [
                {""id"": ""Telegram"", ""classical"": ""Clash/Telegram/Telegram_Classical.yaml"", ""files"": {""clash"": ""Clash/Telegram/Telegram.yaml""},
                 ""check"": ""https://web.telegram.org/"", ""title"": {""en"": ""Telegram"", ""ru"": ""Телеграм""}},
                {""id"": ""Ads"", ""domain_set"": true, ""files"": {""domain"": ""Ads/ads.txt""}},
                {""id"": ""Old"", ""files"": {""clash"": ""Clash/Old/Old.yaml""}, ""hidden"": true},
                {""id"": ""telegram"", ""name"": ""Twice""}]}");
            // Reset after writing, so the assertions read this file and not a catalogue loaded
            // earlier.
            BlackMatrixCatalog.Reset();

            Assert.Equal("2026-12-01", BlackMatrixCatalog.LoadedDate);
            var tg = Assert.Single(BlackMatrixCatalog.Pickable());
            // ClashUrl is the base plus the classical path, not the files.clash path, and TitleRu
            // comes from title.ru.
            Assert.Equal(("Telegram", BlackMatrixCatalog.Bm7Base + "Clash/Telegram/Telegram_Classical.yaml", "Телеграм"), (tg.Name, tg.ClashUrl, tg.TitleRu));
            // An old address moves to the catalogue entry whose file it names, else to the mirror.
            Assert.Equal(tg.ClashUrl, BlackMatrixCatalog.MigrateUrl(" https://raw.githubusercontent.com/blackmatrix7/ios_rule_script/master/rule/Clash/Telegram/Telegram.yaml"));
            // No catalogue entry names Clash/X/X.yaml, so only the part after rule/ is kept and
            // rebased onto Bm7Base, even over http and a different host.
            Assert.Equal(BlackMatrixCatalog.Bm7Base + "Clash/X/X.yaml",
                BlackMatrixCatalog.MigrateUrl("http://cdn.jsdelivr.net/gh/blackmatrix7/ios_rule_script@master/rule/Clash/X/X.yaml"));

            // The check URL: the map, then the known services, then a guess from the name.
            Assert.Equal("https://web.telegram.org/", BlackMatrixCatalog.CheckUrlFor("telegram"));
            // Not in the map, yet found among the known services although the name carries an
            // extra word.
            Assert.Equal("https://chatgpt.com/", BlackMatrixCatalog.CheckUrlFor("ChatGPT Desktop"));
            Assert.Equal("https://www.example.com/", BlackMatrixCatalog.CheckUrlFor("Example"));
        }
    }
}
