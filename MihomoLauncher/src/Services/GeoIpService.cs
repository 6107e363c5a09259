/*
 * Looks up country, city and ISO code for IP addresses or host names from a GeoLite2 City
 * database, and the owning organization from a separate ASN database. GetReader finds and opens
 * the City reader lazily; Lookup, LookupHostAsync and LocalDate share it, and it stays open until
 * Reset disposes it. Host results and organization results live in their own caches. One lock
 * guards the reader fields and both caches, while DNS resolution runs outside it. LocalDate
 * reports the data's date from the launcher version info, a marker file or, failing both, the
 * database's own build metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MaxMind.GeoIP2;
using MaxMind.GeoIP2.Responses;
using MaxMind.Db;

namespace MihomoLauncher.Services
{
    public class GeoInfo
    {
        public string Country { get; set; } = "";
        public string City { get; set; } = "";
        public string IsoCode { get; set; } = "";
        /// <summary>
        /// For example Country "Germany" and City "Berlin" give "Germany, Berlin"; an empty Country
        /// gives just the city, an empty City just the country.
        /// </summary>
        public string Display => string.IsNullOrEmpty(Country) ? (City ?? "")
            : (string.IsNullOrEmpty(City) ? Country : (Country + ", " + City));
    }

    public static class GeoIpService
    {
        private static readonly object _lock = new object();
        private static DatabaseReader _reader;
        /// <summary>
        /// Set once a search has run, so a missing or unopenable database is not searched for again
        /// until Reset.
        /// </summary>
        private static bool _searched;
        private static string _dbPath;
        /// <summary>
        /// Keys are trimmed host names or IP text compared without case; null results are stored
        /// too, so a failed lookup is not repeated.
        /// </summary>
        private static readonly Dictionary<string, GeoInfo> _hostCache =
            new Dictionary<string, GeoInfo>(StringComparer.OrdinalIgnoreCase);

        // ASN-база — независима от базы городов, открывается лениво, кешируется.
        private static readonly Dictionary<string, string> _orgCache =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static DatabaseReader _asn;
        private static string _asnPath;
        private static DateTime _asnStamp;

        /// <summary>Папка с базой MaxMind в пользовательских данных.</summary>
        public static string MaxmindDir => Path.Combine(VersionInfo.DataUserDir, "maxmind");
        public static string DbPath => Path.Combine(MaxmindDir, "GeoLite2-City.mmdb");
        private static string LegacyDbPath => Path.Combine(AppContext.BaseDirectory, "Data", "maxmind", "GeoLite2-City.mmdb");

        /// <summary>Дата БД: версия лаунчера ИЛИ маркер геообновления.</summary>
        public static DateTime? LocalDate()
        {
            DateTime? core = null;
            try { core = ParseDate(VersionInfo.GeoDate); } catch { }
            // маркер геообновления с датой
            var marker = ShippedMarkerDate();
            // A marker date wins when there is no version date or when it is later; an equal or
            // earlier marker leaves the version date in use.
            if (marker != null && (core == null || marker.Value > core.Value))
            {
                // держим версию лаунчера в синхроне, чтобы следующее обновление это учло
                try { VersionInfo.UpdateLocalGeoDate(marker.Value.ToString("yyyyMMdd")); } catch { }
                return marker;
            }
            if (core != null) return core;
            // последний резерв — дата сборки из метаданных самой БД
            try { var r = GetReader(); if (r != null) return r.Metadata.BuildDate.Date; } catch { }
            return null;
        }
        public static string MarkerPath => Path.Combine(MaxmindDir, "geolite2_data.txt");

        private static DateTime? ShippedMarkerDate()
        {
            try
            {
                if (!File.Exists(MarkerPath)) return null;
                return ParseDate(File.ReadAllText(MarkerPath));
            }
            catch { return null; }
        }

        public static DateTime? ParseDate(string s)
        {
            s = (s ?? "").Trim();
            // Only the first eight characters after trimming are parsed, so text after the date is
            // ignored and a shorter string gives null.
            if (s.Length < 8) return null;
            s = s.Substring(0, 8);
            DateTime d;
            return DateTime.TryParseExact(s, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out d) ? (DateTime?)d : null;
        }

        /// <summary>Reopen the .mmdb (after a geo update) and drop the caches.</summary>
        public static void Reset()
        {
            lock (_lock)
            {
                try { _reader?.Dispose(); } catch { }
                // Clearing _searched lets the next GetReader search the disk again; the ASN reader
                // and organization cache are left alone because they track their own file.
                _reader = null; _searched = false; _dbPath = null;
                _hostCache.Clear();
            }
        }

        /// <summary>Whichever City DB file is present (user/legacy dir or next to the exe).</summary>
        private static string FindDatabase()
        {
            try
            {
                // Candidates are tried in order: user data folder, Data folder beside the exe, a
                // maxmind folder beside the exe, then a GeoLite2-City folder directly or one of
                // its subfolders.
                if (File.Exists(DbPath)) return DbPath;
                if (File.Exists(LegacyDbPath)) return LegacyDbPath;
                string baseDir = AppContext.BaseDirectory;
                string flat = Path.Combine(baseDir, "maxmind", "GeoLite2-City.mmdb");
                if (File.Exists(flat)) return flat;
                string sub = Path.Combine(baseDir, "GeoLite2-City");
                if (Directory.Exists(sub))
                {
                    string direct = Path.Combine(sub, "GeoLite2-City.mmdb");
                    if (File.Exists(direct)) return direct;
                    var dirs = Directory.GetDirectories(sub);
                    // Only the subfolder whose path sorts last, ignoring case, is checked; if it
                    // lacks the file the search ends with null.
                    string versioned = dirs.OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                    if (versioned != null)
                    {
                        string f = Path.Combine(versioned, "GeoLite2-City.mmdb");
                        if (File.Exists(f)) return f;
                    }
                }
            }
            catch { }
            return null;
        }

        private static DatabaseReader GetReader()
        {
            // The fast path reads the field without locking; the lock and the second check matter
            // only for the first open.
            var r = _reader;
            if (r != null) return r;
            lock (_lock)
            {
                if (_reader != null) return _reader;
                // After a search that found nothing or failed to open, callers get null without
                // touching the disk.
                if (_searched && _reader == null) return null;
                _searched = true;
                _dbPath = FindDatabase();
                if (_dbPath == null) return null;
                try { _reader = new DatabaseReader(_dbPath, FileAccessMode.MemoryMapped); }
                catch { _reader = null; }
                return _reader;
            }
        }

        public static GeoInfo Lookup(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return null;
            var reader = GetReader();
            if (reader == null) return null;
            try
            {
                var res = reader.City(ip);
                string lang = Loc.Code;
                // Names come in the interface language, then English, then the reader's default
                // name, through PickName.
                return new GeoInfo
                {
                    Country = PickName(res?.Country?.Names, lang, res?.Country?.Name),
                    City = PickName(res?.City?.Names, lang, res?.City?.Name),
                    IsoCode = res?.Country?.IsoCode ?? ""
                };
            }
            catch { return null; }
        }

        /// <summary>Compact "City, Country" (or fallback) for table hints.</summary>
        public static string PlaceOf(GeoInfo g)
        {
            if (g == null) return "";
            // City comes first here, unlike GeoInfo.Display, giving "Berlin, Germany"; with one
            // part missing the other is returned alone.
            if (!string.IsNullOrEmpty(g.City) && !string.IsNullOrEmpty(g.Country))
                return g.City + ", " + g.Country;
            return string.IsNullOrEmpty(g.City) ? (g.Country ?? "") : g.City;
        }

        /// <summary>ASN organization for an IP (e.g. "JSC ER-Telecom Holding"),
        /// or "" when no ASN database is available / the IP is unknown.
        /// Cached per process, reopened only if the ASN file changed on disk.</summary>
        public static string OrgOf(string ip, string asnPath)
        {
            // Empty input returns "" without reading or filling the cache.
            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(asnPath)) return "";
            lock (_lock)
            {
                string hit;
                // Cache keys are the IP text alone and a hit returns before the file is checked;
                // the cache is emptied only when a reopen happens.
                if (_orgCache.TryGetValue(ip, out hit)) return hit;
                string result = "";
                try
                {
                    if (File.Exists(asnPath))
                    {
                        DateTime stamp = File.GetLastWriteTimeUtc(asnPath);
                        // Reopens when nothing is open, the path differs or the file's write time
                        // changed, disposing the old reader first.
                        if (_asn == null || _asnPath != asnPath || _asnStamp != stamp)
                        {
                            try { _asn?.Dispose(); } catch { }
                            // Memory mode reads the whole file into memory, so the file is not
                            // held open while in use.
                            _asn = new DatabaseReader(asnPath, FileAccessMode.Memory);
                            _asnPath = asnPath;
                            _asnStamp = stamp;
                            _orgCache.Clear();
                        }
                        AsnResponse r;
                        IPAddress parsed;
                        if (IPAddress.TryParse(ip, out parsed) && _asn.TryAsn(parsed, out r))
                            result = r?.AutonomousSystemOrganization ?? "";
                    }
                }
                catch { result = ""; }
                // Past 20000 entries the whole cache is dropped rather than trimmed, which keeps
                // memory bounded.
                if (_orgCache.Count > 20000) _orgCache.Clear();
                _orgCache[ip] = result;
                return result;
            }
        }

        private static string PickName(IReadOnlyDictionary<string, string> names, string lang, string fallback)
        {
            if (names != null)
            {
                string v;
                // An empty name in the wanted language falls through to English, then to the
                // fallback, then to "".
                if (names.TryGetValue(lang, out v) && !string.IsNullOrEmpty(v)) return v;
                if (names.TryGetValue("en", out v) && !string.IsNullOrEmpty(v)) return v;
            }
            return fallback ?? "";
        }

        public static void ClearCache()
        {
            lock (_lock) { _hostCache.Clear(); }
        }

        /// <summary>Geolocate an IP literal or a hostname (A record). Cached per process.</summary>
        public static async Task<GeoInfo> LookupHostAsync(string hostOrIp)
        {
            if (string.IsNullOrWhiteSpace(hostOrIp)) return null;
            hostOrIp = hostOrIp.Trim();
            lock (_lock)
            {
                GeoInfo hit;
                // The lock is released before the DNS await, so two callers for the same new host
                // may both resolve it and the later write wins.
                if (_hostCache.TryGetValue(hostOrIp, out hit)) return hit;
            }
            GeoInfo info = null;
            try
            {
                string ip;
                IPAddress lit;
                if (IPAddress.TryParse(hostOrIp, out lit))
                {
                    ip = lit.ToString();
                }
                else
                {
                    // предпочитаем A-запись (IPv4), иначе берём первый адрес
                    var addrs = await Dns.GetHostAddressesAsync(hostOrIp).ConfigureAwait(false);
                    var a = addrs.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            ?? addrs.FirstOrDefault();
                    ip = a?.ToString();
                }
                if (!string.IsNullOrEmpty(ip)) info = Lookup(ip);
            }
            catch { info = null; }
            // Null results are cached as well, so an unresolvable host is not retried until
            // ClearCache or Reset.
            lock (_lock) { _hostCache[hostOrIp] = info; }
            return info;
        }
    }
}
