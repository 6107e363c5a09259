using System;
using System.Collections.Generic;
using System.IO;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Где стоит программа и какие версии у неё и её данных. Папка установки — папка exe,
    /// данные пользователя — DataUser в ней (и под SYSTEM тоже). Локальные версии движка,
    /// каталога и GeoIP хранятся в DataUser\versions.txt.
    /// </summary>
    public static class VersionInfo
    {
        private const string LauncherExe = "Mihomo Launcher.exe";
        private const string LauncherExeAlt = "MihomoLauncher.exe";
        private static readonly object Gate = new object();

        /// <summary>The exe's folder without a trailing separator, so a quoted "root" stays one argument.</summary>
        public static string InstallRoot => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        public static string DataUserDir => Path.Combine(InstallRoot, "DataUser");

        public static string AppVersion => typeof(VersionInfo).Assembly.GetName().Version?.ToString(3) ?? "";

        /// <summary>The engine exe whose version SyncEngineVersionFromBinary reads.</summary>
        public static string EngineExePath { get; set; } = "";

        public static string MihomoVersion => Read("mihomo");
        /// <summary>dd.MM.yyyy</summary>
        public static string CatalogDate => Read("catalog");
        /// <summary>yyyyMMdd</summary>
        public static string GeoDate => Read("geo");

        public static string TitleCaption
        {
            get
            {
                string engine = MihomoVersion;
                return "Mihomo Launcher " + AppVersion + (engine.Length > 0 ? " · mihomo " + engine : "");
            }
        }

        /// <summary>Launcher process names, as Process.GetProcessesByName takes them.</summary>
        public static IEnumerable<string> ProcessNames =>
            new[] { Path.GetFileNameWithoutExtension(LauncherExe), Path.GetFileNameWithoutExtension(LauncherExeAlt) };

        public static bool IsLauncherFileName(string name) =>
            string.Equals(name, LauncherExe, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, LauncherExeAlt, StringComparison.OrdinalIgnoreCase);

        /// <summary>The launcher exe in a folder: "Mihomo Launcher.exe" when it is there, else "MihomoLauncher.exe".</summary>
        public static string LauncherExeIn(string root)
        {
            string named = Path.Combine(root ?? "", LauncherExe);
            return File.Exists(named) ? named : Path.Combine(root ?? "", LauncherExeAlt);
        }

        /// <summary>
        /// Same exe, or the two launcher names in one folder: the service starts whichever of the
        /// two is there.
        /// </summary>
        public static bool SameLauncher(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            string pa = a.Trim().Trim('"'), pb = b.Trim().Trim('"');
            if (string.Equals(pa, pb, StringComparison.OrdinalIgnoreCase)) return true;
            return IsLauncherFileName(Path.GetFileName(pa)) && IsLauncherFileName(Path.GetFileName(pb)) &&
                   string.Equals((Path.GetDirectoryName(pa) ?? "").TrimEnd('\\'), (Path.GetDirectoryName(pb) ?? "").TrimEnd('\\'),
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares dotted versions number by number ("v1.19.25" is 1.19.25); an empty local
        /// version is older than any remote one.
        /// </summary>
        public static bool IsNewer(string remote, string local)
        {
            var r = Numbers(remote);
            var l = Numbers(local);
            if (r.Count == 0) return false;
            for (int i = 0; i < Math.Max(r.Count, l.Count); i++)
            {
                long x = i < r.Count ? r[i] : 0, y = i < l.Count ? l[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        private static List<long> Numbers(string v)
        {
            var list = new List<long>();
            foreach (var part in (v ?? "").Trim().TrimStart('v', 'V').Split('.', '-', '+'))
            {
                if (!long.TryParse(part, out long n)) break;
                list.Add(n);
            }
            return list;
        }

        /// <summary>manifest.json of a launcher update: {"version": "1.2.3", ...}; null when it has no version.</summary>
        public static UpdateManifest ParseManifest(string json)
        {
            string v = TorvelioApi.Str(TorvelioApi.ParseJson(json), "version").Trim();
            return v.Length == 0 ? null : new UpdateManifest { AppVersion = v };
        }

        public static void SyncEngineVersionFromBinary()
        {
            if (string.IsNullOrWhiteSpace(EngineExePath) || !File.Exists(EngineExePath)) return;
            string v = MihomoBinary.VersionOf(EngineExePath);
            if (v.Length > 0 && v != MihomoVersion) UpdateLocalMihomoVersion(v);
        }

        public static void UpdateLocalMihomoVersion(string version) => Write("mihomo", version);
        public static void UpdateLocalCatalogDate(string date) => Write("catalog", date);
        public static void UpdateLocalGeoDate(string date) => Write("geo", date);

        private static string VersionsPath => Path.Combine(DataUserDir, "versions.txt");

        private static Dictionary<string, string> ReadAll()
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(VersionsPath)) return map;
            foreach (var line in File.ReadAllLines(VersionsPath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) map[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return map;
        }

        private static string Read(string key)
        {
            lock (Gate)
            {
                try { return ReadAll().TryGetValue(key, out var v) ? v : ""; }
                catch { return ""; }
            }
        }

        private static void Write(string key, string value)
        {
            lock (Gate)
            {
                var map = ReadAll();
                map[key] = (value ?? "").Trim();
                Directory.CreateDirectory(DataUserDir);
                var lines = new List<string>();
                foreach (var pair in map) lines.Add(pair.Key + "=" + pair.Value);
                File.WriteAllLines(VersionsPath, lines);
            }
        }
    }
}
