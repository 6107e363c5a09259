/*
 * Checks for and installs updates to the launcher itself, its template catalog, the engine
 * executable and two geo databases, all over one shared HttpClient. CheckAsync is the checking
 * entry point: it reads the stored last-check times from UpdateStateStore, fills an
 * UpdateCheckResult with local and remote versions, and quietly refreshes the template catalog
 * along the way. Installing is a separate call the caller makes afterwards (UpdateMihomoAsync,
 * UpdateGeoAsync, StartAppUpdateAsync, EnsureAsnDbAsync). Downloads go to a temporary ".new" file
 * first and replace the live file only after the size, emptiness or sha256 checks pass. The
 * launcher self-update ends by starting a separate process with --apply-update and does not
 * overwrite the install root itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
    public static class UpdateService
    {
        // Обновления: лаунчер (manifest.json + update.zip), каталог шаблонов,
        // движок mihomo, базы ASN и GeoLite2-City.
        //   • Каталог шаблонов, движок и ASN сверяются по sha256 из манифестов.
        //   • База GeoIP‑City скачивается, когда дата на сервере новее локальной.
        private const string BaseUrl = "https://torvelio.example/data/mihomolauncher/";
        private const string ManifestUrl = BaseUrl + "manifest.json";
        private const string ZipUrl = BaseUrl + "update.zip";
        private const string GeoDateUrl = "https://api.torvelio.example/geo/geolite2_data.txt";
        private const string GeoDbUrl = "https://api.torvelio.example/geo/GeoLite2-City.mmdb";
        private const string ZipName = "update.zip";

        /// <summary>
        /// A single client for every request in the class, built once in static initialization, so
        /// the TLS setting and User-Agent below apply to all calls.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        /// <summary>
        /// Staging root for the self-update, under the user's temp folder. StartAppUpdateAsync
        /// deletes and rebuilds it on every call, so nothing in it outlives one update attempt.
        /// </summary>
        public static string StageDir =>
            Path.Combine(Path.GetTempPath(), "MihomoLauncherUpdate");

        private static HttpClient CreateClient()
        {
            try
            {
                // The OR adds TLS 1.2 and keeps any protocols already enabled. Failures are
                // swallowed so the client is still created.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
            // The long timeout leaves room for large archives such as the launcher update zip.
            var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            c.DefaultRequestHeaders.UserAgent.TryParseAdd("MihomoLauncher/" + VersionInfo.AppVersion);
            return c;
        }

        // Тихая синхронизация каталога. force: false — только при необходимости,
        // true — принудительно.
        private static async Task TryUpdateCatalogSilentlyAsync(bool force, System.Threading.CancellationToken ct)
        {
            // Runs without a progress callback and swallows every exception, so CheckAsync never
            // fails because of the catalog. With force false, UpdateTemplatesAsync already returns
            // -1 on its own errors, and this catch is a second guard.
            try { await UpdateTemplatesAsync(force, null, ct).ConfigureAwait(false); }
            catch { /* оффлайн — тихо */ }
        }

        // Источник движка: только API. Если оно недоступно — движок не предлагаем.
        public static async Task<MihomoSource> ResolveMihomoSourceAsync(System.Threading.CancellationToken ct = default)
        {
            try
            {
                // Any exception is logged and turned into null, so callers never need their own
                // try block around this.
                var root = await TorvelioApi.RootManifestAsync(ct).ConfigureAwait(false);
                if (root.EngineVersion.Length > 0)
                {
                    Log.Info("Источник движка: api.torvelio.example " + root.EngineVersion);
                    // Only the version comes from the manifest; the zip URL is a fixed address,
                    // which UpdateMihomoAsync later checks with IsEngineUrl.
                    return new MihomoSource { Version = root.EngineVersion, ZipUrl = "https://api.torvelio.example/engine/mihomo-windows-amd64.zip" };
                }
                Log.Info("Источник движка: в манифесте api.torvelio.example нет движка.");
            }
            catch (Exception ex) { Log.Error("resolve-engine/api", ex); }
            // Null means "no engine update is offered", whether the manifest has no engine version
            // or the request failed.
            return null;
        }

        // ============================================================
        //  Проверка обновлений.
        // ============================================================
        public static async Task<UpdateCheckResult> CheckAsync(System.Threading.CancellationToken ct = default)
        {
            // Local versions are filled in first. Remote fields keep their defaults when a section
            // is not due or the network fails, so callers must treat empty remote values as
            // "unknown".
            var res = new UpdateCheckResult { LocalApp = VersionInfo.AppVersion, LocalMihomo = VersionInfo.MihomoVersion };

            // The state is read once. A section is skipped entirely when its period since the last
            // check has not passed.
            var st = UpdateStateStore.State;
            // --- Лаунчер ---
            if (UpdateStateStore.DueForCheck(st.AppLastCheck, UpdateStateStore.AppPeriodDays))
            {
                try
                {
                    // A network error or an unparseable manifest (m == null) leaves the app check
                    // unmarked, so the check is tried again on the next run instead of waiting a
                    // full period.
                    var json = await Http.GetStringAsync(ManifestUrl).ConfigureAwait(false);
                    var m = VersionInfo.ParseManifest(json);
                    if (m != null)
                    {
                        res.Remote = m; res.RemoteApp = m.AppVersion;
                        res.AppUpdate = VersionInfo.IsNewer(m.AppVersion, res.LocalApp);
                        // The check is recorded only after a manifest was parsed successfully.
                        UpdateStateStore.MarkAppChecked();
                    }
                }
                catch { /* оффлайн */ }
            }

            // --- Движок ---
            if (UpdateStateStore.DueForCheck(st.EngineLastCheck, UpdateStateStore.EnginePeriodDays))
            {
                // No try here because ResolveMihomoSourceAsync catches its own errors and returns
                // null.
                var src = await ResolveMihomoSourceAsync(ct).ConfigureAwait(false);
                if (src != null)
                {
                    res.RemoteMihomo = src.Version;
                    res.MihomoZipUrl = src.ZipUrl;
                    res.MihomoUpdate = VersionInfo.IsNewer(src.Version, res.LocalMihomo);
                    // As with the launcher, the engine check is marked done only when a source was
                    // actually resolved.
                    UpdateStateStore.MarkEngineChecked();
                }
            }

            // --- GeoIP ---
            await CheckGeoAsync(res, ct).ConfigureAwait(false);

            // Каталог подтягиваем тихо.
            await TryUpdateCatalogSilentlyAsync(force: false, ct).ConfigureAwait(false);

            // Geo and catalog checks run on every call; each one applies its own due logic.
            return res;
        }

        // ============================================================
        //  Шаблоны
        // ============================================================
        //
        // Если force — тянем каждый раз (даже если по манифесту каталог не новее).
        // Иначе — по TemplatesLastCheck и дате каталога в манифесте.
        public static async Task<int> UpdateTemplatesAsync(
            bool force,
            Action<int> onPercent,
            System.Threading.CancellationToken ct)
        {
            // Returns -1 without touching the network when not forced and the templates period has
            // not passed.
            var st = UpdateStateStore.State;
            if (!force && !UpdateStateStore.DueForCheck(st.TemplatesLastCheck, UpdateStateStore.TemplatesPeriodDays))
                return -1; // не пришло время

            // Progress steps are 10 or 0 at the start, then 30, 70 and 100; a forced run never
            // reports 0.
            onPercent?.Invoke(force ? 10 : 0);
            try
            {
                var root = await TorvelioApi.RootManifestAsync(ct).ConfigureAwait(false);
                var localDate = BlackMatrixCatalog.LoadedDate;
                // Dates are compared as ordinal strings. For ISO-style dates of the same length, a
                // later date compares greater character by character. An empty RuleDate never
                // counts as newer.
                bool newer = root.RuleDate.Length > 0
                             && string.CompareOrdinal(root.RuleDate, localDate) > 0;
                if (!force && !newer)
                {
                    // Nothing newer on the server: the check is still recorded and the visible
                    // date is restamped from the local catalog, and the current count is returned.
                    UpdateStateStore.MarkTemplatesChecked();
                    StampCatalogDate(localDate);
                    onPercent?.Invoke(100);
                    return BlackMatrixCatalog.All().Count;
                }

                onPercent?.Invoke(30);
                // The hash list and the compressed catalog are fetched separately. The hash is
                // compared against the decompressed bytes, not the gzip.
                var hashes = await TorvelioApi.RuleFileHashesAsync(ct).ConfigureAwait(false);
                var gz = await TorvelioApi.GetBytesAsync("https://api.torvelio.example/rule/templates.json.gz", 120, ct).ConfigureAwait(false);
                var raw = TorvelioApi.Gunzip(gz);
                // Verification happens only when the manifest lists a non-empty hash for
                // templates.json; otherwise the bytes are accepted unchecked. Hex case is ignored.
                if (hashes.TryGetValue("templates.json", out var sha)
                    && sha.Length > 0 && !string.Equals(TorvelioApi.Sha256(raw), sha, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("templates.json: sha256 не совпал с rule/manifest.json");

                onPercent?.Invoke(70);
                string rawDate;
                // Parsing runs before anything is written, so an unparseable or empty catalog
                // never replaces the file on disk.
                var list = BlackMatrixCatalog.ParseTemplates(System.Text.Encoding.UTF8.GetString(raw), out rawDate);
                if (list == null || list.Count == 0)
                    throw new IOException("templates.json: каталог пуст");

                string dest = BlackMatrixCatalog.TemplatesPath;
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Written to a ".new" file first, so a failed write leaves the old catalog intact.
                // Between the Delete and the Move there is a short moment when no catalog file
                // exists.
                string tmp = dest + ".new";
                File.WriteAllBytes(tmp, raw);
                if (File.Exists(dest))
                    File.Delete(dest);
                File.Move(tmp, dest);
                // Drops the in-memory catalog so the next read loads the file just written.
                BlackMatrixCatalog.Reset();
                // Older catalog locations are removed only after the new file is in place.
                DeleteLegacyCatalogs();
                UpdateStateStore.MarkTemplatesChecked();
                // The visible date comes from the downloaded file (rawDate), not from the
                // manifest's RuleDate.
                StampCatalogDate(rawDate);
                Log.Info("Каталог шаблонов обновлён с api.torvelio.example: " + list.Count + " шт., от " + rawDate + ".");
                onPercent?.Invoke(100);
                return list.Count;
            }
            catch (Exception ex)
            {
                // Forced runs surface the error with a localized prefix. Unforced runs return -1,
                // so -1 means either "not due" or "failed".
                if (force) throw new IOException(Loc.T("Upd_ErrCatalogNotDownloaded") + " " + ex.Message, ex);
                return -1;
            }
        }

        // Видимая дата каталога (dd.MM.yyyy) из ISO-даты манифеста.
        private static void StampCatalogDate(string isoDate)
        {
            // An unparseable date leaves the stored visible date unchanged. The date is written
            // only when the formatted text differs, for example ISO input turns into "dd.MM.yyyy"
            // text.
            var d = BlackMatrixCatalog.ParseDate(isoDate);
            if (d == null) return;
            var txt = d.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            if (!string.Equals(VersionInfo.CatalogDate, txt, StringComparison.Ordinal))
                VersionInfo.UpdateLocalCatalogDate(txt);
        }

        /// <summary>
        /// Removes the listed old catalog files and folders; each deletion fails on its own without
        /// stopping the rest.
        /// </summary>
        private static void DeleteLegacyCatalogs()
        {
            var root = VersionInfo.InstallRoot;
            var paths = new[]
            {
                Path.Combine(VersionInfo.DataUserDir, "rules"),
                Path.Combine(VersionInfo.DataUserDir, "blackmatrix7+www.txt"),
                Path.Combine(root, "Data", "blackmatrix7+www.txt"),
                Path.Combine(root, "blackmatrix7+www.txt"),
            };
            foreach (var p in paths)
            {
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
        }

        // ASN.mmdb — с API, sha256 сверяется по geo/manifest.json.
        public static async Task<bool> EnsureAsnDbAsync(string workDir, System.Threading.CancellationToken ct = default)
        {
            // Returns true only when a new ASN file was actually installed; every other path,
            // including errors, returns false.
            if (string.IsNullOrWhiteSpace(workDir)) return false;
            string target = Path.Combine(workDir, "ASN.mmdb");
            try
            {
                // Обновляем, если старше 90 дней.
                if (File.Exists(target) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(target)).TotalDays < 90)
                    return false;

                // A file written less than 90 days ago has already returned above, so the network
                // is used only for a missing or old file.
                var geoManifest = TorvelioApi.ParseJson(await TorvelioApi.GetStringAsync("https://api.torvelio.example/geo/manifest.json", 30, ct).ConfigureAwait(false));
                // Reads geolite2.files["GeoLite2-ASN.mmdb"].sha256 from the geo manifest. An empty
                // value skips the hash check below.
                string want = TorvelioApi.Str(TorvelioApi.Obj(TorvelioApi.Obj(TorvelioApi.Obj(geoManifest, "geolite2"), "files"), "GeoLite2-ASN.mmdb"), "sha256");
                var bytes = await TorvelioApi.GetBytesAsync("https://api.torvelio.example/geo/GeoLite2-ASN.mmdb", 300, ct).ConfigureAwait(false);
                // On a mismatch the downloaded bytes are dropped and the existing file stays.
                if (want.Length > 0 && !string.Equals(TorvelioApi.Sha256(bytes), want, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Info("ASN.mmdb с api.torvelio.example не совпал по sha256 — оставляю прежний.");
                    return false;
                }

                Directory.CreateDirectory(workDir);
                // Same temp-then-move pattern as the catalog, so the old database is only removed
                // once the new bytes are on disk.
                string tmp = target + ".new";
                File.WriteAllBytes(tmp, bytes);
                try
                {
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(tmp, target);
                }
                catch (Exception ex2)
                {
                    // The move failed, which the log message attributes to the engine holding the
                    // file. The temp copy is deleted so it does not pile up, and the next call
                    // tries again because the old file's age is unchanged.
                    try { File.Delete(tmp); } catch { } // скачанный, но не встал — не копим
                    Log.Info("ASN.mmdb занят движком, обновлю позже: " + ex2.Message);
                    return false;
                }
                // Size is shown in whole kilobytes (integer division), for example 4,200,000 bytes
                // shows as 4101 КБ.
                Log.Info("ASN.mmdb скачан с api.torvelio.example (" + (bytes.Length / 1024) + " КБ).");
                return true;
            }
            catch (Exception ex) { Log.Info("ASN.mmdb скачать не удалось: " + ex.Message); return false; }
        }

        // ============================================================
        //  GeoIP: проверка даты
        // ============================================================
        private static async Task CheckGeoAsync(UpdateCheckResult res, System.Threading.CancellationToken ct)
        {
            try
            {
                DateTime? local = GeoIpService.LocalDate();
                // Local date as yyyyMMdd, or an empty string when there is no local date.
                res.LocalGeo = local?.ToString("yyyyMMdd") ?? "";
                bool dbMissing = !File.Exists(GeoIpService.DbPath);
                // Due when the database file is missing, its date is unknown, or its age is at
                // least GeoPeriodDays. For example, with a period of 30 a local date 30 days back
                // counts as due.
                bool due = dbMissing || !local.HasValue
                           || (DateTime.Today - local.Value).TotalDays >= UpdateStateStore.GeoPeriodDays;
                if (!due) return;

                // A response that does not parse as a date ends the check quietly without marking
                // it done.
                var remote = GeoIpService.ParseDate(await Http.GetStringAsync(GeoDateUrl).ConfigureAwait(false));
                if (!remote.HasValue) return;
                UpdateStateStore.MarkGeoChecked();
                res.RemoteGeo = remote.Value.ToString("yyyyMMdd");
                // The flag is set only for a missing file, an unknown local date or a strictly
                // newer remote date; the same date is not an update.
                if (dbMissing || !local.HasValue || remote.Value > local.Value)
                    res.GeoUpdate = true;
            }
            catch { /* оффлайн */ }
        }

        /// <summary>
        /// Returns null on any failure, including an unparseable manifest.
        /// </summary>
        public static async Task<string> LatestAppVersionAsync(System.Threading.CancellationToken ct = default)
        {
            try
            {
                var json = await Http.GetStringAsync(ManifestUrl).ConfigureAwait(false);
                return VersionInfo.ParseManifest(json)?.AppVersion;
            }
            catch { return null; }
        }

        /// <summary>
        /// Null covers both network errors and a response that is not a date.
        /// </summary>
        public static async Task<DateTime?> LatestGeoDateAsync(System.Threading.CancellationToken ct = default)
        {
            try
            {
                return GeoIpService.ParseDate(await Http.GetStringAsync(GeoDateUrl).ConfigureAwait(false));
            }
            catch { return null; }
        }

        /// <summary>
        /// Streams the response straight to disk in 64 KB chunks, overwriting destPath. Percent is
        /// reported only when Content-Length is known, and only when it changes. For example, with
        /// 1,000,000 bytes the first 65,536-byte chunk reports 6.
        /// </summary>
        private static async Task DownloadAsync(string url, string destPath, Action<int> onPercent, System.Threading.CancellationToken ct)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destPath));
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                // A non-success status throws before the destination file is created.
                resp.EnsureSuccessStatusCode();
                long total = resp.Content.Headers.ContentLength ?? -1;
                using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                {
                    var buf = new byte[65536];
                    long done = 0;
                    int last = -1;
                    int read;
                    while ((read = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, read, ct).ConfigureAwait(false);
                        done += read;
                        if (total > 0 && onPercent != null)
                        {
                            // The 100L keeps the product in long arithmetic so large files cannot
                            // overflow int.
                            int pct = (int)(done * 100L / total);
                            if (pct != last) { last = pct; onPercent(pct); }
                        }
                    }
                }
            }
        }

        // ============================================================
        //  Mihomo
        // ============================================================
        // Движок: только API (engine/manifest.json + zip), sha256 сверяется.
        // НЕ трогаем exe, пока zip не скачан и sha256 не совпал.
        public static async Task<bool> UpdateMihomoAsync(
            AppConfig cfg, string newVersion, string zipUrl,
            Action<int> onPercent, System.Threading.CancellationToken ct = default)
        {
            // A missing or blank exe path returns false instead of throwing.
            string target = (cfg?.MihomoExePath ?? "").Trim();
            if (target.Length == 0) { Log.Info("Установка движка прервана: не задан путь к exe."); return false; }
            Log.Info("Установка движка → " + target + " (" + (string.IsNullOrWhiteSpace(newVersion) ? "версия неизвестна" : "v" + newVersion) + ", api.torvelio.example)");
            string dir = Path.GetDirectoryName(target);
            Directory.CreateDirectory(dir);
            // The temp exe sits next to the target so the final Move stays in the same directory.
            string tmpExe = Path.Combine(dir, "mihomo-windows-amd64.new.exe");

            // Any URL that IsEngineUrl rejects stops the install before anything is downloaded.
            if (!TorvelioApi.IsEngineUrl(zipUrl))
                throw new InvalidOperationException("engine source is not api.torvelio.example: " + (zipUrl ?? "(empty)"));
            if (!await TryEngineZipAsync(zipUrl, dir, tmpExe, onPercent, ct).ConfigureAwait(false))
                throw new IOException(Loc.T("Upd_ErrEngineDownload"));

            // Останавливаем процесс только теперь: zip пришёл и проверен.
            try { MihomoSetup.EndTask(); } catch { }
            // The running engine is stopped only after the zip and exe checks have passed, so a
            // failed download leaves the current engine running untouched.
            Exception lastErr = null;
            // Up to 10 attempts 500 ms apart (about 5 seconds) to replace the exe, covering a file
            // that is still locked right after the process is stopped. Cancellation ends the
            // retries through Task.Delay.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(tmpExe, target);
                    // The version is read from the installed binary. If that returns nothing, the
                    // version passed in by the caller is recorded instead.
                    string ver = MihomoBinary.VersionOf(target);
                    if (ver.Length == 0) ver = (newVersion ?? "").Trim();
                    VersionInfo.UpdateLocalMihomoVersion(ver);
                    Log.Info("Движок установлен: " + (ver.Length > 0 ? "v" + ver : "версия не определена"));
                    return true;
                }
                catch (Exception ex) { lastErr = ex; await Task.Delay(500, ct).ConfigureAwait(false); }
            }
            // After all attempts fail, the temp exe is removed and the last error is logged and
            // rethrown.
            try { if (File.Exists(tmpExe)) File.Delete(tmpExe); } catch { }
            var fail = lastErr ?? new IOException(Loc.T("Upd_ErrMihomoReplaceFailed"));
            Log.Error("engine-swap", fail);
            throw fail;
        }

        /// <summary>
        /// Order of checks: manifest first, then download, the size (only when the manifest gives
        /// one), the zip sha256 (required), extraction, and the exe sha256 (only when given). Any
        /// failure returns false and deletes the temp exe; the zip is always deleted in the finally
        /// block.
        /// </summary>
        private static async Task<bool> TryEngineZipAsync(string zipUrl, string dir, string tmpExe,
            Action<int> onPercent, System.Threading.CancellationToken ct)
        {
            string tmpZip = Path.Combine(dir, "mihomo-windows-amd64.new.zip");
            try
            {
                var info = await TorvelioApi.EngineManifestAsync(ct).ConfigureAwait(false);
                await DownloadAsync(zipUrl, tmpZip, onPercent, ct).ConfigureAwait(false);
                long got = new FileInfo(tmpZip).Length;
                if (info.ZipSize > 0 && got != info.ZipSize)
                    throw new InvalidDataException("размер zip " + got + " ≠ " + info.ZipSize + " по манифесту");
                // A manifest without a zip hash is rejected, unlike the optional size and exe
                // hash.
                if (info.ZipSha256.Length == 0)
                    throw new InvalidDataException("в engine/manifest.json нет sha256 для zip");
                if (TorvelioApi.Sha256File(tmpZip) != info.ZipSha256)
                    throw new InvalidDataException("sha256 zip не совпал с манифестом");

                ExtractMihomoExe(tmpZip, tmpExe);
                if (info.ExeSha256.Length > 0 && TorvelioApi.Sha256File(tmpExe) != info.ExeSha256)
                    throw new InvalidDataException("sha256 exe не совпал с манифестом");
                Log.Info("Движок с api.torvelio.example скачан, sha256 сверен (v" + info.Version + ").");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("engine-download/api-zip", ex);
                try { if (File.Exists(tmpExe)) File.Delete(tmpExe); } catch { }
                return false;
            }
            finally { try { if (File.Exists(tmpZip)) File.Delete(tmpZip); } catch { } }
        }

        // exe внутри zip (обычно mihomo-windows-amd64.exe) — во временный файл.
        private static void ExtractMihomoExe(string zipPath, string destExe)
        {
            // Prefers an entry named exactly mihomo-windows-amd64.exe, otherwise the first .exe in
            // entry order. Name is the file part only, so an exe inside a subfolder of the zip
            // also matches.
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                ZipArchiveEntry pick = null;
                foreach (var e in archive.Entries)
                    if (string.Equals(e.Name, "mihomo-windows-amd64.exe", StringComparison.OrdinalIgnoreCase)) { pick = e; break; }
                if (pick == null)
                    foreach (var e in archive.Entries)
                        if (e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { pick = e; break; }
                // A zip with no .exe at all throws, which TryEngineZipAsync turns into false.
                if (pick == null) throw new IOException(Loc.T("Upd_ErrNoExeInMihomoZip"));
                if (File.Exists(destExe)) File.Delete(destExe);
                pick.ExtractToFile(destExe, overwrite: true);
            }
        }

        // ============================================================
        //  Геоданные (MaxMind GeoLite2-City.mmdb)
        // ============================================================
        // Скачиваем во временный файл, затем заменяем базу и записываем новую дату.
        public static async Task<bool> UpdateGeoAsync(string newDate, Action<int> onPercent,
            System.Threading.CancellationToken ct = default)
        {
            // No hash check here; the only test is that the download produced a non-empty file.
            string dir = GeoIpService.MaxmindDir;
            Directory.CreateDirectory(dir);
            string tmp = Path.Combine(dir, "GeoLite2-City.new.mmdb");
            await DownloadAsync(GeoDbUrl, tmp, onPercent, ct).ConfigureAwait(false);
            if (!File.Exists(tmp) || new FileInfo(tmp).Length == 0)
                throw new IOException(Loc.T("Upd_ErrGeoNotDownloaded"));

            // Reset is called before the swap and again after writing the date, so the service
            // reloads against the new file and marker.
            GeoIpService.Reset();
            string dest = GeoIpService.DbPath;
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);

            // With an empty date the database is still replaced, but neither the stored date nor
            // the marker file changes.
            if (!string.IsNullOrWhiteSpace(newDate))
            {
                VersionInfo.UpdateLocalGeoDate(newDate);
                // Маркер с датой базы; пустую дату не записываем.
                try { File.WriteAllText(GeoIpService.MarkerPath, newDate.Trim()); }
                catch (Exception ex) { Log.Error("geo-marker-write", ex); }
            }
            GeoIpService.Reset();
            return true;
        }

        // ============================================================
        //  App self-update
        // ============================================================
        public static async Task<bool> StartAppUpdateAsync(
            Action<string> onStatus, Action<int> onPercent,
            System.Threading.CancellationToken ct = default)
        {
            // Stage layout: the zip at the root, the unpacked build in "new", and a copy of the
            // running launcher in "runner".
            string root = VersionInfo.InstallRoot;
            string stage = StageDir;
            string newDir = Path.Combine(stage, "new");
            string runnerDir = Path.Combine(stage, "runner");
            string zip = Path.Combine(stage, ZipName);

            // A leftover stage from an earlier attempt is removed first; a failure to remove it is
            // ignored and later steps overwrite files in place.
            try { if (Directory.Exists(stage)) ForceDeleteDir(stage); } catch { }
            Directory.CreateDirectory(stage);

            onStatus?.Invoke(Loc.T("Upd_Downloading"));
            await DownloadAsync(ZipUrl, zip, onPercent, ct).ConfigureAwait(false);
            // A zero-length download is treated as a failure even if the HTTP request succeeded.
            if (!File.Exists(zip) || new FileInfo(zip).Length == 0)
                throw new IOException(Loc.T("Upd_ErrZipNotDownloaded"));

            onStatus?.Invoke(Loc.T("Upd_Extracting"));
            onPercent?.Invoke(0);
            Directory.CreateDirectory(newDir);
            ExtractZipWithProgress(zip, newDir, onPercent, ct);
            try { File.Delete(zip); } catch { }

            // The launcher exe may sit at any depth in the zip; its folder (srcDir) is what gets
            // passed to the runner as the new build.
            var newExe = Directory.GetFiles(newDir, "Mihomo Launcher.exe", SearchOption.AllDirectories).FirstOrDefault()
                         ?? Directory.GetFiles(newDir, "MihomoLauncher.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (newExe == null) throw new IOException(Loc.T("Upd_ErrLauncherNotInZip"));
            string srcDir = Path.GetDirectoryName(newExe);

            // Снимаем пометку «скачано из сети» со всего дерева новой сборки.
            UnblockTree(srcDir);

            onStatus?.Invoke(Loc.T("Upd_PreparingInstaller"));
            // -1 is passed as the percent for this step.
            onPercent?.Invoke(-1);
            Directory.CreateDirectory(runnerDir);
            string currentExe = MihomoSetup.LauncherExePath();
            // The runner is a copy of the running exe plus the install's Data folder, placed
            // outside the install root.
            string runnerExe = Path.Combine(runnerDir, Path.GetFileName(currentExe));
            CopyFileSafe(currentExe, runnerExe);
            CopyDir(Path.Combine(root, "Data"), Path.Combine(runnerDir, "Data"));
            // Copy failures are swallowed by CopyFileSafe and CopyDir, so the result is checked by
            // existence. If the copy is missing, the new build's own exe runs from its own folder.
            if (!File.Exists(runnerExe))
            {
                runnerExe = newExe;
                // Копия себя не встала — запускаем новую сборку из её каталога.
                runnerDir = srcDir;
            }

            onStatus?.Invoke(Loc.T("Upd_StartingInstaller"));
            // The arguments are the current process id, the install root and the new build folder,
            // with paths quoted so spaces survive.
            int pid = Process.GetCurrentProcess().Id;
            var psi = new ProcessStartInfo
            {
                FileName = runnerExe,
                Arguments = "--apply-update " + pid + " \"" + root + "\" \"" + srcDir + "\"",
                UseShellExecute = true,
                WorkingDirectory = runnerDir
            };
            // Returns true as soon as the process starts; files in the install root are not
            // replaced inside this method.
            Process.Start(psi);
            return true;
        }

        // Снять пометку «из сети»: удалить поток Zone.Identifier у каждого файла.
        private static void UnblockTree(string dir)
        {
            try
            {
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { File.Delete(f + ":Zone.Identifier"); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Missing source or copy failure is silent; the caller checks afterwards whether the
        /// destination exists.
        /// </summary>
        private static void CopyFileSafe(string from, string to)
        {
            try { if (File.Exists(from)) { Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(from, to, true); } } catch { }
        }

        /// <summary>
        /// Mirrors every file under from into to, keeping relative paths. Per-file copy errors are
        /// ignored, but errors while creating directories are not.
        /// </summary>
        private static void CopyDir(string from, string to)
        {
            if (!Directory.Exists(from)) return;
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative path is found by cutting off the from prefix and any leading slash,
                // so from must be the exact prefix that GetFiles returns.
                string rel = f.Substring(from.Length).TrimStart('\\', '/');
                string dst = Path.Combine(to, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                try { File.Copy(f, dst, true); } catch { }
            }
        }

        /// <summary>
        /// Attributes are reset to Normal first so read-only files do not block the recursive
        /// delete. The delete itself can still throw, and the caller catches it.
        /// </summary>
        private static void ForceDeleteDir(string dir)
        {
            if (!Directory.Exists(dir)) return;
            try { foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) { try { File.SetAttributes(f, FileAttributes.Normal); } catch { } } } catch { }
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Progress counts entries, not bytes. With 200 entries each one is half a percent, so a
        /// new value is reported every second entry.
        /// </summary>
        private static void ExtractZipWithProgress(string zipPath, string destDir, Action<int> onPercent, System.Threading.CancellationToken ct)
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                var entries = archive.Entries;
                int total = entries.Count, done = 0;
                int lastPct = -1;
                foreach (var entry in entries)
                {
                    // Cancellation is checked before each entry, so a cancelled extraction leaves
                    // the entries already written.
                    ct.ThrowIfCancellationRequested();
                    string target = Path.Combine(destDir, entry.FullName.Replace('/', '\\'));
                    // Entries whose name ends in a slash or that have an empty Name are folders
                    // and only create a directory.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\") || string.IsNullOrEmpty(entry.Name))
                        Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, overwrite: true);
                    }
                    done++;
                    if (total > 0 && onPercent != null)
                    {
                        int pct = (int)(done * 100L / total);
                        if (pct != lastPct) { lastPct = pct; onPercent(pct); }
                    }
                }
            }
        }

    }
}
