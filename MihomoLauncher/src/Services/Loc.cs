using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MihomoLauncher.Services
{
    public enum AppLang { En, Ru }

    /// <summary>
    /// Тексты интерфейса: таблица на язык (Strings\en.txt, Strings\ru.txt, строки «ключ=текст»),
    /// вшитая в сборку. Нет ключа — возвращается сам ключ.
    /// </summary>
    public static class Loc
    {
        private static readonly Dictionary<AppLang, Dictionary<string, string>> Tables = new Dictionary<AppLang, Dictionary<string, string>>();
        private static Dictionary<string, string> _texts;

        public static AppLang Current { get; private set; } = AppLang.En;

        /// <summary>"en" or "ru".</summary>
        public static string Code => Current == AppLang.Ru ? "ru" : "en";

        /// <summary>Raised on the thread that called Apply (the UI thread).</summary>
        public static event Action LanguageChanged;

        public static string T(string key, params object[] args)
        {
            var texts = _texts ?? (_texts = Table(Current));
            if (key == null || !texts.TryGetValue(key, out var text)) return key;
            if (args == null || args.Length == 0) return text;
            return string.Format(text, args);
        }

        public static void Apply(AppLang lang)
        {
            Current = lang;
            _texts = Table(lang);
            // Outside a WPF application (the tests) the resource step can't even be compiled.
            try { PutIntoResources(); } catch { }
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Controls that bind a text with SetResourceReference find it among the application's
        /// resources under the same key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PutIntoResources()
        {
            var res = System.Windows.Application.Current?.Resources;
            if (res == null) return;
            foreach (var pair in _texts) res[pair.Key] = pair.Value;
        }

        private static Dictionary<string, string> Table(AppLang lang)
        {
            lock (Tables)
            {
                if (Tables.TryGetValue(lang, out var known)) return known;
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                string name = "MihomoLauncher.Strings." + (lang == AppLang.Ru ? "ru" : "en") + ".txt";
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                using (var r = new StreamReader(s))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        map[line.Substring(0, eq)] = Unescape(line.Substring(eq + 1));
                    }
                }
                return Tables[lang] = map;
            }
        }

        // \n is a line break and \\ a backslash; nothing else is escaped.
        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length && (text[i + 1] == 'n' || text[i + 1] == '\\'))
                {
                    sb.Append(text[++i] == 'n' ? '\n' : '\\');
                    continue;
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }
}
