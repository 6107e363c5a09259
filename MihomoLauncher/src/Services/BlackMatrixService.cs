using System;
using System.Collections.Generic;
using System.Net.Http;

namespace MihomoLauncher.Services
{
    // Сервис из публичного каталога правил (rule/Clash, по одному на каждый поддерживаемый бренд).
    public class BlackMatrixService
    {
        public string Name { get; set; }            // папка == имя файла, напр. "Spotify"
        public string ClashUrl { get; set; }        // raw-ссылка на .list
        public string CheckUrl { get; set; }        // raw-ссылка на .yaml в Clash/Providers — для проверки
        public bool Hidden { get; set; }
        public string Id { get; set; } = "";
        public string Src { get; set; } = "";
        public string TitleRu { get; set; } = "";
        public string TitleEn { get; set; } = "";
        public string DescRu { get; set; } = "";
        public string DescEn { get; set; } = "";
        public string Category { get; set; } = "";
        public List<string> Tags { get; set; } = new List<string>();
        public List<string> Sample { get; set; } = new List<string>();
        public string Updated { get; set; } = "";
        // Полный набор url файла (для ручного каталога обычно 1 элемент; в подсказке — все зеркала).
        public List<string> OtherUrls { get; set; } = new List<string>();

        /// <summary>
        /// Falls back from the current language's title to the Russian one, then the English one,
        /// then Name. For example, an English UI with an empty TitleEn shows TitleRu.
        /// </summary>
        public string Title =>
            (Loc.Current == AppLang.En ? (TitleEn ?? "") : (TitleRu ?? "")) is string t && t.Length > 0
                ? t
                : ((TitleRu ?? "").Length > 0 ? TitleRu : (TitleEn ?? "")) is string u && u.Length > 0 ? u : Name ?? "";
        /// <summary>
        /// Uses the same order as Title but without the Name step, so the result can be empty.
        /// </summary>
        public string Desc =>
            (Loc.Current == AppLang.En ? (DescEn ?? "") : (DescRu ?? "")) is string d && d.Length > 0
                ? d
                : ((DescRu ?? "").Length > 0 ? DescRu : (DescEn ?? ""));

        // Технические количества списка (в подсказку — короткая серая строка)
        public int Domains, Suffixes, Keywords, Cidr, Cidr6, Asn;

        // Если заголовок не содержит имя продукта — подсказка добавляет «(Name)» мелким шрифтом.
        public string NameNote => (Title ?? "").IndexOf(Name ?? "", StringComparison.OrdinalIgnoreCase) >= 0 ? "" : Name;
    }
}
