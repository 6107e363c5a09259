using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Когда что последний раз проверялось на сервере обновлений: DataUser\update-state.txt,
    /// строки «ключ=время UTC».
    /// </summary>
    public static class UpdateStateStore
    {
        public sealed class Snapshot
        {
            public DateTime AppLastCheck;
            public DateTime EngineLastCheck;
            public DateTime TemplatesLastCheck;
        }

        public const int AppPeriodDays = 1;
        public const int EnginePeriodDays = 1;
        public const int TemplatesPeriodDays = 1;
        /// <summary>Age of the local GeoLite database after which the server is asked for a newer one.</summary>
        public const int GeoPeriodDays = 7;

        private static readonly object Gate = new object();
        private static string FilePath => Path.Combine(VersionInfo.DataUserDir, "update-state.txt");

        public static Snapshot State
        {
            get
            {
                var map = Read();
                return new Snapshot
                {
                    AppLastCheck = TimeOf(map, "app"),
                    EngineLastCheck = TimeOf(map, "engine"),
                    TemplatesLastCheck = TimeOf(map, "templates"),
                };
            }
        }

        /// <summary>Never checked, or checked at least `days` days ago.</summary>
        public static bool DueForCheck(DateTime last, int days) =>
            last == DateTime.MinValue || (DateTime.UtcNow - last).TotalDays >= days;

        public static void MarkAppChecked() => Mark("app");
        public static void MarkEngineChecked() => Mark("engine");
        public static void MarkTemplatesChecked() => Mark("templates");
        public static void MarkGeoChecked() => Mark("geo");

        private static DateTime TimeOf(Dictionary<string, string> map, string key) =>
            map.TryGetValue(key, out var v) && DateTime.TryParse(v, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.MinValue;

        private static Dictionary<string, string> Read()
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            lock (Gate)
            {
                try
                {
                    if (!File.Exists(FilePath)) return map;
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) map[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                }
                catch (Exception ex) { Log.Error("update-state-read", ex); }
            }
            return map;
        }

        private static void Mark(string key)
        {
            var map = Read();
            map[key] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(VersionInfo.DataUserDir);
                    var lines = new List<string>();
                    foreach (var pair in map) lines.Add(pair.Key + "=" + pair.Value);
                    File.WriteAllLines(FilePath, lines);
                }
                catch (Exception ex) { Log.Error("update-state-write", ex); }
            }
        }
    }
}
