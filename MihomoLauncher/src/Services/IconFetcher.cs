using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Автоматические значки правил: значок из комплекта программы (ico/&lt;имя&gt;.png), иначе
    /// значок сайта (https://&lt;сайт&gt;/favicon.ico), скачанный в DataUser\icons\auto.
    /// </summary>
    public static class IconFetcher
    {
        /// <summary>Raised on a worker thread once a background fetch has saved an icon.</summary>
        public static event Action IconDownloaded;

        public static string AutoDir => Path.Combine(AppConfigStore.IconsDir, "auto");

        /// <summary>The first site's host without "www.", else the first program's file name, lower case.</summary>
        public static string SlugFor(AppEntry entry)
        {
            string host = SiteHostFor(entry);
            if (host.Length > 0) return host;
            var prog = entry?.Programs?.FirstOrDefault(p => p != null && !string.IsNullOrWhiteSpace(p.Path));
            if (prog == null) return "";
            string stem = Path.GetFileNameWithoutExtension(prog.Path.Trim().Replace('\\', '/').Split('/').Last());
            return new string(stem.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.').ToArray());
        }

        /// <summary>Host of the first site, else of the check URL; "" when the rule has none.</summary>
        public static string SiteHostFor(AppEntry entry)
        {
            var urls = (entry?.Sites ?? new List<Models.RuleSite>()).Where(s => s != null).Select(s => s.Url).Append(entry?.CheckUrl);
            foreach (var u in urls)
            {
                if (string.IsNullOrWhiteSpace(u)) continue;
                string t = u.Trim();
                if (!t.Contains("://")) t = "https://" + t;
                if (Uri.TryCreate(t, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
                    return uri.Host.ToLowerInvariant().StartsWith("www.") ? uri.Host.Substring(4).ToLowerInvariant() : uri.Host.ToLowerInvariant();
            }
            return "";
        }

        /// <summary>A bundled or downloaded icon for the rule; "" when there is none yet.</summary>
        public static string CachedFor(AppEntry entry)
        {
            string slug = SlugFor(entry);
            if (slug.Length == 0) return "";
            return IconBundle.ResolveBundled("ico/" + slug + ".png") ?? SiteIconPath(slug) ?? "";
        }

        /// <summary>The downloaded icon of a site host, or null.</summary>
        public static string SiteIconPath(string host)
        {
            if (string.IsNullOrEmpty(host)) return null;
            string p = Path.Combine(AutoDir, host + ".ico");
            return File.Exists(p) ? p : null;
        }

        public static bool AnyMissing(List<AppEntry> apps) =>
            (apps ?? new List<AppEntry>()).Any(a => a != null && a.AutoIcon && (string.IsNullOrEmpty(a.IconPath) || !File.Exists(a.IconPath)));

        /// <summary>
        /// Gives every auto-icon rule without an icon the one that is cached; with checkServer the
        /// missing ones are downloaded first. True when any rule's IconPath changed.
        /// </summary>
        public static async Task<bool> EnsureAsync(List<AppEntry> apps, CancellationToken ct, bool checkServer)
        {
            bool changed = false;
            foreach (var a in (apps ?? new List<AppEntry>()).Where(a => a != null && a.AutoIcon))
            {
                if (!string.IsNullOrEmpty(a.IconPath) && File.Exists(a.IconPath)) continue;
                string cached = CachedFor(a);
                if (cached.Length == 0 && checkServer)
                {
                    try { await FetchSiteIconAsync(SiteHostFor(a)).ConfigureAwait(false); } catch { }
                    cached = CachedFor(a);
                }
                ct.ThrowIfCancellationRequested();
                if (cached.Length > 0 && cached != a.IconPath) { a.IconPath = cached; changed = true; }
            }
            return changed;
        }

        public static void FetchInBackground(AppEntry entry)
        {
            string host = SiteHostFor(entry);
            Task.Run(async () =>
            {
                try { if (await FetchSiteIconAsync(host).ConfigureAwait(false)) IconDownloaded?.Invoke(); }
                catch (Exception ex) { Log.Error("icon-fetch " + host, ex); }
            });
        }

        /// <summary>Downloads the site's favicon; true when a new icon was saved.</summary>
        public static async Task<bool> FetchSiteIconAsync(string host)
        {
            if (string.IsNullOrEmpty(host) || SiteIconPath(host) != null) return false;
            var bytes = await TorvelioApi.GetBytesAsync("https://" + host + "/favicon.ico", 15, CancellationToken.None).ConfigureAwait(false);
            if (bytes.Length == 0) return false;
            Directory.CreateDirectory(AutoDir);
            File.WriteAllBytes(Path.Combine(AutoDir, host + ".ico"), bytes);
            return true;
        }
    }
}
