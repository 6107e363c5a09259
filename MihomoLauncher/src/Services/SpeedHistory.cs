using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// История скорости плиток по минутам за последние сутки и итог с начала учёта:
    /// DataUser\speed-history.txt, пишется при выходе.
    /// </summary>
    public static class SpeedHistory
    {
        /// <summary>One minute of one tile: bytes down/up, seconds measured, samples, fastest second.</summary>
        public sealed class Bucket
        {
            public long Minute;
            public double Down, Up, Secs, Count, PeakDown;
        }

        /// <summary>All bytes since Since (a minute number).</summary>
        public sealed class Totals
        {
            public long Since;
            public double Down, Up;
        }

        private const int KeepMinutes = 24 * 60;
        private static readonly DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly object Gate = new object();
        private static Dictionary<string, List<Bucket>> _buckets;
        private static Dictionary<string, Totals> _totals;

        private static string FilePath => Path.Combine(VersionInfo.DataUserDir, "speed-history.txt");

        public static long MinuteOf(DateTime utc) => (long)Math.Floor((utc.ToUniversalTime() - Epoch).TotalMinutes);

        public static DateTime TimeOf(long minute) => Epoch.AddMinutes(minute);

        /// <summary>down and up are byte rates measured over secs seconds.</summary>
        public static void Add(string tileId, DateTime now, double down, double up, double secs)
        {
            if (string.IsNullOrEmpty(tileId) || secs <= 0) return;
            long minute = MinuteOf(now);
            lock (Gate)
            {
                EnsureLoaded();
                if (!_buckets.TryGetValue(tileId, out var list)) _buckets[tileId] = list = new List<Bucket>();
                var b = list.Count > 0 && list[list.Count - 1].Minute == minute ? list[list.Count - 1] : null;
                if (b == null) { list.Add(b = new Bucket { Minute = minute }); Trim(list, minute); }
                b.Down += down * secs;
                b.Up += up * secs;
                b.Secs += secs;
                b.Count++;
                b.PeakDown = Math.Max(b.PeakDown, down);
                if (!_totals.TryGetValue(tileId, out var t)) _totals[tileId] = t = new Totals { Since = minute };
                t.Down += down * secs;
                t.Up += up * secs;
            }
        }

        /// <summary>The tile's buckets of the last `minutes` minutes, oldest first (copies).</summary>
        public static List<Bucket> Get(string tileId, int minutes)
        {
            long from = MinuteOf(DateTime.UtcNow) - minutes + 1;
            lock (Gate)
            {
                EnsureLoaded();
                return _buckets.TryGetValue(tileId ?? "", out var list)
                    ? list.Where(b => b.Minute >= from).Select(b => new Bucket { Minute = b.Minute, Down = b.Down, Up = b.Up, Secs = b.Secs, Count = b.Count, PeakDown = b.PeakDown }).ToList()
                    : new List<Bucket>();
            }
        }

        /// <summary>null when nothing was ever measured for the tile.</summary>
        public static Totals GetTotal(string tileId)
        {
            lock (Gate)
            {
                EnsureLoaded();
                return _totals.TryGetValue(tileId ?? "", out var t) ? new Totals { Since = t.Since, Down = t.Down, Up = t.Up } : null;
            }
        }

        public static void Clear(string tileId)
        {
            lock (Gate)
            {
                EnsureLoaded();
                _buckets.Remove(tileId ?? "");
                _totals.Remove(tileId ?? "");
            }
        }

        public static void Save()
        {
            lock (Gate)
            {
                if (_buckets == null) return;
                try
                {
                    var lines = new List<string>();
                    foreach (var t in _totals) lines.Add(Join("T", t.Key, t.Value.Since, t.Value.Down, t.Value.Up));
                    foreach (var pair in _buckets)
                        foreach (var b in pair.Value) lines.Add(Join("B", pair.Key, b.Minute, b.Down, b.Up, b.Secs, b.Count, b.PeakDown));
                    Directory.CreateDirectory(VersionInfo.DataUserDir);
                    File.WriteAllLines(FilePath, lines);
                }
                catch (Exception ex) { Log.Error("speed-history-save", ex); }
            }
        }

        private static string Join(string kind, string id, long minute, params double[] values) =>
            kind + "\t" + id + "\t" + minute.ToString(CultureInfo.InvariantCulture) + "\t"
            + string.Join("\t", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

        private static void EnsureLoaded()
        {
            if (_buckets != null) return;
            _buckets = new Dictionary<string, List<Bucket>>(StringComparer.Ordinal);
            _totals = new Dictionary<string, Totals>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(FilePath)) return;
                long oldest = MinuteOf(DateTime.UtcNow) - KeepMinutes;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var f = line.Split('\t');
                    var n = f.Skip(2).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    if (f[0] == "T" && n.Length == 3)
                        _totals[f[1]] = new Totals { Since = (long)n[0], Down = n[1], Up = n[2] };
                    else if (f[0] == "B" && n.Length == 6 && n[0] > oldest)
                    {
                        if (!_buckets.TryGetValue(f[1], out var list)) _buckets[f[1]] = list = new List<Bucket>();
                        list.Add(new Bucket { Minute = (long)n[0], Down = n[1], Up = n[2], Secs = n[3], Count = n[4], PeakDown = n[5] });
                    }
                }
            }
            catch (Exception ex) { Log.Error("speed-history-load", ex); }
        }

        private static void Trim(List<Bucket> list, long minute)
        {
            int drop = 0;
            while (drop < list.Count && list[drop].Minute <= minute - KeepMinutes) drop++;
            if (drop > 0) list.RemoveRange(0, drop);
        }
    }
}
