/*
 * Finds which rule templates mention a domain, an IP address or a name prefix, using a remote
 * index split into parts listed in a manifest. The manifest maps each part path to its sha256.
 * HashesAsync keeps it for 24 hours in memory and on disk. PartAsync fetches a part by path,
 * reuses a disk copy named by its hash when that copy still hashes correctly, and memoizes the
 * parsed JSON. The Find methods turn index entries, which are lists of numbers, into template ids
 * through the ids part and then drop duplicate ids. Every part read goes through one semaphore, so
 * the cache fields are not touched by two callers at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RouteExplainer = MihomoLauncher.Services.RouteExplainer;

namespace MihomoLauncher.Services
{
    // Индекс шаблонов torvelio: DOMAIN / DOMAIN-SUFFIX / *ключевое* / CIDR.
    // Части берём по manifest.json, sha256 части есть в нём же, так что кэш
    // точный.
    public static class TemplateIndex
    {
        /// <summary>
        /// Id is a template id from the ids part. Why is the key that matched: a domain, a
        /// *keyword*, a CIDR or a name.
        /// </summary>
        public sealed class Hit { public string Id; public string Why; }

        private static string CacheDir { get { return Path.Combine(VersionInfo.DataUserDir, "rule-index"); } }
        private static string ManifestCache { get { return Path.Combine(CacheDir, "manifest.json"); } }

        /// <summary>
        /// For "a.example.com" the keys are a.example.com, example.com and com, each looked up in
        /// its own shard. Exact entries are checked only for the full host and suffix entries for
        /// every key, and then every keyword contained in the host adds its templates. Distinct
        /// keeps the first hit per id, so Why shows the most specific reason: exact, then the
        /// longer suffix, then keyword.
        /// </summary>
        public static async Task<List<Hit>> FindDomainAsync(string host, CancellationToken ct)
        {
            host = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            var hits = new List<Hit>();
            if (host.Length == 0) return hits;
            var ids = await IdsAsync(ct).ConfigureAwait(false);
            var parts = host.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                var key = string.Join(".", parts, i, parts.Length - i);
                var root = await PartAsync("index/domain/" + Shard(key) + ".json.gz", ct).ConfigureAwait(false);
                // Only the full host can be an exact match.
                if (i == 0) Collect(hits, ids, TorvelioApi.Obj(root, "exact"), key, key);
                Collect(hits, ids, TorvelioApi.Obj(root, "suffix"), key, key);
            }
            var kw = await PartAsync("index/keyword.json.gz", ct).ConfigureAwait(false);
            // The keyword map may sit under a "keyword" key or be the root object itself.
            var map = TorvelioApi.Obj(kw, "keyword") ?? kw as IDictionary<string, object>;
            if (map != null)
                foreach (var k in map)
                    if (k.Key.Length > 0 && host.IndexOf(k.Key, StringComparison.Ordinal) >= 0)
                        AddNums(hits, ids, k.Value, "*" + k.Key + "*");
            return Distinct(hits);
        }

        public static async Task<List<Hit>> FindIpAsync(IPAddress ip, CancellationToken ct)
        {
            var hits = new List<Hit>();
            if (ip == null) return hits;
            var ids = await IdsAsync(ct).ConfigureAwait(false);
            var cidrs = await PartAsync("index/cidr.json.gz", ct).ConfigureAwait(false);
            // IPv6 addresses are tested against the cidr6 list and all other addresses against
            // cidr.
            var key = ip.AddressFamily == AddressFamily.InterNetworkV6 ? "cidr6" : "cidr";
            foreach (var o in TorvelioApi.Arr(cidrs, key))
            {
                var p = o as List<object>;
                // Each entry is a [cidr, numbers] pair; entries that are shorter or not lists are
                // skipped.
                if (p == null || p.Count < 2) continue;
                var c = p[0] as string;
                if (c != null && RouteExplainer.CidrContains(c, ip)) AddNums(hits, ids, p[1], c);
            }
            return Distinct(hits);
        }

        // Домены правил, начинающиеся с этих букв (поиск по словам).
        public static async Task<List<Hit>> FindWordAsync(string word, CancellationToken ct)
        {
            word = (word ?? "").Trim().ToLowerInvariant();
            var hits = new List<Hit>();
            // Words shorter than two characters return no hits.
            if (word.Length < 2) return hits;
            var ids = await IdsAsync(ct).ConfigureAwait(false);
            var names = await PartAsync("index/names.json.gz", ct).ConfigureAwait(false);
            var map = TorvelioApi.Obj(names, "names") ?? names as IDictionary<string, object>;
            if (map != null)
                foreach (var k in map)
                    if (k.Key.StartsWith(word, StringComparison.Ordinal))
                        AddNums(hits, ids, k.Value, k.Key);
            return Distinct(hits);
        }

        /// <summary>
        /// The shard name is the first SHA-1 byte of the key's UTF-8 bytes as two lowercase hex
        /// digits, so keys spread over 256 files named 00 to ff.
        /// </summary>
        public static string Shard(string key)
        {
            using (var s = SHA1.Create())
                return s.ComputeHash(Encoding.UTF8.GetBytes(key))[0].ToString("x2");
        }

        private static void Collect(List<Hit> hits, List<string> ids, IDictionary<string, object> map,
            string key, string why)
        {
            object nums;
            if (map != null && map.TryGetValue(key, out nums)) AddNums(hits, ids, nums, why);
        }

        /// <summary>
        /// nums must be a list of indexes into ids. Values that do not convert to int, or that fall
        /// outside the list, are skipped silently.
        /// </summary>
        private static void AddNums(List<Hit> hits, List<string> ids, object nums, string why)
        {
            var list = nums as List<object>;
            if (list == null) return;
            foreach (var o in list)
            {
                int n;
                try { n = Convert.ToInt32(o, CultureInfo.InvariantCulture); } catch { continue; }
                if (n >= 0 && n < ids.Count) hits.Add(new Hit { Id = ids[n], Why = why });
            }
        }

        private static List<Hit> Distinct(List<Hit> hits)
        {
            // Keeps the first hit per id, compared case-insensitively, so the order in which hits
            // were added decides which Why survives.
            return hits.GroupBy(h => h.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }

        private static async Task<List<string>> IdsAsync(CancellationToken ct)
        {
            var root = await PartAsync("index/ids.json", ct).ConfigureAwait(false);
            // Non-string entries become empty ids so that the indexes stay aligned.
            return TorvelioApi.Arr(root, "ids").Cast<object>().Select(o => o as string ?? "").ToList();
        }

        /// <summary>
        /// Serializes PartAsync, and through it HashesAsync, including the downloads. A slow fetch
        /// therefore holds up every other lookup.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds the parsed JSON for each part path. It is cleared whenever a freshly fetched
        /// manifest differs from the one in memory.
        /// </summary>
        private static readonly Dictionary<string, object> _parsed =
            new Dictionary<string, object>(StringComparer.Ordinal);
        private static Dictionary<string, string> _hashes;
        /// <summary>
        /// Time of the last successful fetch. A manifest loaded from disk leaves it at its default,
        /// so the next call tries the network again.
        /// </summary>
        private static DateTime _hashesAt;

        private static async Task<Dictionary<string, string>> HashesAsync(CancellationToken ct)
        {
            // A manifest fetched less than 24 hours ago is reused without a request.
            if (_hashes != null && (DateTime.UtcNow - _hashesAt).TotalHours < 24) return _hashes;
            try
            {
                var raw = await TorvelioApi.GetStringAsync("https://api.torvelio.example/rule/manifest.json", 30, ct).ConfigureAwait(false);
                var h = TorvelioApi.FileHashes(TorvelioApi.ParseJson(raw));
                // An empty manifest is treated like a failed fetch.
                if (h.Count > 0)
                {
                    // Both manifests are sorted by path before comparing, so key order does not
                    // matter; only a real change drops the parsed parts.
                    bool same = _hashes != null && _hashes.OrderBy(k => k.Key).SequenceEqual(h.OrderBy(k => k.Key));
                    _hashes = h; _hashesAt = DateTime.UtcNow;
                    if (!same) _parsed.Clear();
                    // Failures while writing to disk or pruning are ignored, since the in-memory
                    // manifest is already updated.
                    try { Directory.CreateDirectory(CacheDir); File.WriteAllText(ManifestCache, raw, Encoding.UTF8); Prune(h); } catch { }
                    return _hashes;
                }
            }
            catch { }
            // After a failed fetch, an older in-memory manifest is kept. The disk copy is read
            // only when nothing is in memory.
            if (_hashes == null && File.Exists(ManifestCache))
            {
                try { _hashes = TorvelioApi.FileHashes(TorvelioApi.ParseJson(File.ReadAllText(ManifestCache, Encoding.UTF8))); }
                catch { }
            }
            if (_hashes == null || _hashes.Count == 0)
                throw new IOException(Loc.T("Tpl_IndexOffline"));
            return _hashes;
        }

        private static async Task<object> PartAsync(string path, CancellationToken ct)
        {
            // The wait sits outside the try so that a cancelled wait does not release a slot it
            // never took.
            await Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                Dictionary<string, string> hashes = await HashesAsync(ct).ConfigureAwait(false);
                string sha;
                // A path missing from the manifest fails even if an older parse of it is memoized.
                if (!hashes.TryGetValue(path, out sha) || sha.Length == 0)
                    throw new IOException("rule/manifest.json: нет " + path);
                object parsed;
                if (_parsed.TryGetValue(path, out parsed)) return parsed;

                // Cache files are named by content hash, so a changed part gets a new file and
                // Prune removes the old one later.
                var file = Path.Combine(CacheDir, sha);
                byte[] raw = null;
                try { if (File.Exists(file)) raw = File.ReadAllBytes(file); } catch { }
                // The disk copy is rehashed on every load, so a truncated or altered file is
                // fetched again.
                if (raw == null || !string.Equals(TorvelioApi.Sha256(raw), sha, StringComparison.OrdinalIgnoreCase))
                {
                    raw = await TorvelioApi.GetBytesAsync("https://api.torvelio.example/rule/" + path, 60, ct).ConfigureAwait(false);
                    // A download whose hash does not match the manifest is rejected and never
                    // written to disk.
                    if (!string.Equals(TorvelioApi.Sha256(raw), sha, StringComparison.OrdinalIgnoreCase))
                        throw new IOException(path + ": sha256 не совпал с rule/manifest.json");
                    try { Directory.CreateDirectory(CacheDir); File.WriteAllBytes(file, raw); } catch { }
                }

                // Parts whose path ends in .gz are decompressed before parsing.
                byte[] plain = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? TorvelioApi.Gunzip(raw) : raw;
                var obj = TorvelioApi.ParseJson(Encoding.UTF8.GetString(plain));
                _parsed[path] = obj;
                return obj;
            }
            finally { Gate.Release(); }
        }

        // Файлы кэша, которых больше нет в manifest, удаляем.
        private static void Prune(Dictionary<string, string> hashes)
        {
            // manifest.json and files named by a current hash are kept. Every other file in the
            // directory is deleted, and each failed delete is ignored.
            var keep = new HashSet<string>(hashes.Values, StringComparer.OrdinalIgnoreCase);
            foreach (var f in Directory.GetFiles(CacheDir))
            {
                var name = Path.GetFileName(f);
                if (!name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) && !keep.Contains(name))
                    try { File.Delete(f); } catch { }
            }
        }
    }
}
