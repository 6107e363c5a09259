/*
 * Maps a program or service name, or the file name in a path hint, to a web address used to check
 * that service. Both texts are reduced to lowercase letters and digits and searched for each key.
 * The name is tried before the path's stem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Адрес проверки для правила по имени программы или сервиса: «Telegram Desktop»,
    /// Discord.exe и т.п. Незнакомое имя — null.
    /// </summary>
    public static class KnownServices
    {
        // A key matches when the name or the program's file name contains it (letters and digits only).
        private static readonly (string Key, string Url)[] Known =
        {
            ("telegram", "https://web.telegram.org/"),
            ("whatsapp", "https://web.whatsapp.com/"),
            ("discord", "https://discord.com/app"),
            ("youtube", "https://www.youtube.com/"),
            ("spotify", "https://open.spotify.com/"),
            ("steam", "https://store.steampowered.com/"),
            ("chatgpt", "https://chatgpt.com/"),
            ("openai", "https://chatgpt.com/"),
            ("claude", "https://claude.ai/"),
            ("instagram", "https://www.instagram.com/"),
            ("twitch", "https://www.twitch.tv/"),
            ("netflix", "https://www.netflix.com/"),
            ("slack", "https://slack.com/"),
            ("zoom", "https://zoom.us/"),
            ("github", "https://github.com/"),
            ("epicgames", "https://store.epicgames.com/"),
            ("battlenet", "https://battle.net/"),
        };

        public static string GuessCheckUrl(string name, string pathHint = "")
        {
            string stem = "";
            // A path that can't be parsed leaves the stem empty, so only the name is checked.
            try { stem = Path.GetFileNameWithoutExtension(pathHint ?? ""); } catch { }
            foreach (var text in new[] { name, stem })
            {
                // Example: "Telegram Desktop" becomes "telegramdesktop" and "Battle.net" becomes
                // "battlenet", so spaces and dots never block a match.
                string t = new string((text ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                if (t.Length == 0) continue;
                // The first key in table order that the text contains wins.
                foreach (var k in Known)
                    if (t.Contains(k.Key, StringComparison.Ordinal)) return k.Url;
            }
            // Reached when neither text contains any key, including when both are null or empty.
            return null;
        }
    }
}
