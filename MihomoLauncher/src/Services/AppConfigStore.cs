/*
 * Loads, saves and normalizes the launcher's XML settings file and keeps the paths stored in it
 * pointing at the current install. Load first makes sure DataUser exists and copies settings and
 * icons from the per-user LocalApplicationData folder when DataUser has none and no location was
 * chosen. It then creates defaults, rebuilds configs whose Version is below ConfigVersion through
 * MigrateOrReset, or runs a chain of normalizers that each report whether they changed anything,
 * saving once if any did. Save reapplies NormalizeDirectWithTicks, stamps the current version and
 * writes through a temporary file. The config location is read once from a pointer file and cached
 * in _configPathCache, which SetConfigPath replaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Хранилище настроек в папке DataUser (старое место — %LocalAppData%\MihomoLauncher).
    /// </summary>
    public static class AppConfigStore
    {
        /// <summary>
        /// A file whose stored Version is lower than this goes through MigrateOrReset on Load; Save
        /// stamps each written config with it, so a migrated file is not migrated again on the next
        /// start.
        /// </summary>
        private const int ConfigVersion = 13;

        /// <summary>
        /// Per-user LocalApplicationData folder; the store only reads from it, to copy settings and
        /// icons into DataUser and to recognize its work folder.
        /// </summary>
        private static readonly string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"MihomoLauncher");
        private static readonly string LegacyMihomoWorkDir = Path.Combine(ConfigDir, @"mihomo");

        /// <summary>
        /// Стандартная папка конфигурации mihomo (~/.config/mihomo).
        /// Если в наших настройках оказался именно её путь — это инсталляция пользователя,
        /// не наша: возвращаем в «по умолчанию» (DataUser\mihomo).
        /// </summary>
        private static readonly string LegacyStdMihomoWorkDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                         @".config\mihomo");

        /// <summary>
        /// Trailing backslashes are trimmed on both sides and case is ignored, so
        /// "...\MihomoLauncher\mihomo\" and "...\MIHOMOLAUNCHER\mihomo" both match; blank input
        /// never matches.
        /// </summary>
        private static bool IsLegacyWorkDir(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return false;
            string d = dir.TrimEnd('\\');
            return string.Equals(d, LegacyMihomoWorkDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(d, LegacyStdMihomoWorkDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Программа перенесена/переустановлена: абсолютные пути из конфига (движок, иконки)
        /// указывают в старую папку, а той нет — иконка не грузится. Если файл по старому пути
        /// отсутствует, но существует эквивалент в текущей папке программы — подставляем его.
        /// </summary>
        private static bool RebaseMovedInstall(AppConfig cfg)
        {
            bool changed = false;
            // The engine path is rebased only to a file that exists; if the result is still blank
            // or missing, the default executable in DataUser is used when present, otherwise the
            // stored value stays.
            string e = RebaseToThisInstall(cfg.MihomoExePath, true);
            if (string.IsNullOrWhiteSpace(e) || !File.Exists(e))
            {
                if (File.Exists(DefaultMihomoExeTarget)) e = DefaultMihomoExeTarget;
            }
            if (!string.Equals(e, cfg.MihomoExePath, StringComparison.Ordinal)) { cfg.MihomoExePath = e; changed = true; }

            // The work folder is rebased without an existence check; a result equal to the default
            // folder is stored as an empty string, so ResolveMihomoWorkDir keeps supplying the
            // default.
            string w = RebaseToThisInstall(cfg.MihomoWorkDir, false);
            if (!string.Equals(w, cfg.MihomoWorkDir, StringComparison.Ordinal))
            {
                cfg.MihomoWorkDir = string.Equals(w.TrimEnd('\\'), DefaultMihomoWorkDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ? "" : w;
                changed = true;
            }

            // Each icon is rebased separately and only to a file that exists; a null Apps list is
            // treated as empty.
            foreach (var a in cfg.Apps ?? new List<MihomoLauncher.Models.AppEntry>())
            {
                string i = RebaseToThisInstall(a.IconPath, true);
                if (!string.Equals(i, a.IconPath, StringComparison.Ordinal)) { a.IconPath = i; changed = true; }
            }
            // Logging is wrapped so a logging failure cannot stop Load from returning the config.
            if (changed) { try { Log.Info("Папка программы перенесена: пути движка и иконок переведены на " + VersionInfo.InstallRoot); } catch { } }
            return changed;
        }

        /// <summary>
        /// Переводит путь в текущую папку программы, если в нём есть «якорь» инсталляции:
        /// ...\DataUser\... или ...\Data\... Путь, уже лежащий в текущей папке, не меняется.
        /// При mustExist=true новый путь берётся только если файл или папка по нему существуют,
        /// иначе возвращается исходный путь.
        /// </summary>
        private static string RebaseToThisInstall(string path, bool mustExist)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            try
            {
                string a = VersionInfo.InstallRoot.TrimEnd('\\');
                // \DataUser\ is tried before \Data\, and the first marker found decides the
                // result; relative or forward-slash paths such as "Data/ico/..." contain neither
                // marker and come back unchanged.
                foreach (string marker in new[] { "\\DataUser\\", "\\Data\\" })
                {
                    int i = path.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
                    // A marker at index 0 leaves no install prefix to compare, so it is skipped;
                    // LastIndexOf means that with repeated folder names only the last one anchors
                    // the rebase.
                    if (i <= 0) continue;
                    // Example: with InstallRoot D:\Apps\Launcher and path
                    // C:\Old\Launcher\DataUser\icons\a.png, the prefix C:\Old\Launcher differs, so
                    // the candidate becomes D:\Apps\Launcher\DataUser\icons\a.png; a path whose
                    // prefix already equals InstallRoot is returned untouched.
                    if (string.Equals(path.Substring(0, i).TrimEnd('\\'), a, StringComparison.OrdinalIgnoreCase)) return path;
                    string cand = a + path.Substring(i);
                    // With mustExist the candidate is taken only if a file or folder of that name
                    // exists; otherwise the original path is returned.
                    return !mustExist || File.Exists(cand) || Directory.Exists(cand) ? cand : path;
                }
            }
            catch { }
            return path;
        }

        /// <summary>
        /// Deep copy made by serializing to an XML string and reading it back, so the copy shares
        /// no lists with the original; only members XmlSerializer writes survive, and null gives
        /// null.
        /// </summary>
        public static AppConfig Clone(AppConfig c)
        {
            if (c == null) return null;
            var ser = new XmlSerializer(typeof(AppConfig));
            using (var w = new StringWriter()) { ser.Serialize(w, c); using (var r = new StringReader(w.ToString())) return (AppConfig)ser.Deserialize(r); }
        }

        /// <summary>
        /// Рабочая папка mihomo: заданная в настройках, а если она пуста — DataUser\mihomo.
        /// </summary>
        public static string ResolveMihomoWorkDir(AppConfig cfg)
        {
            // Blank or whitespace-only values fall back to DataUser\mihomo, which is why several
            // normalizers store the default folder as an empty string.
            if (cfg != null && !string.IsNullOrWhiteSpace(cfg.MihomoWorkDir)) return cfg.MihomoWorkDir;
            return DefaultMihomoWorkDir;
        }
        public static string DataUserDir { get { return Services.VersionInfo.DataUserDir; } }
        public static string DefaultConfigPath { get { return Path.Combine(DataUserDir, "config.xml"); } }
        /// <summary>
        /// The first access reads the pointer file through ReadConfigPath; later accesses return
        /// the cached value, so the pointer file is not reread until SetConfigPath replaces the
        /// cache or the process restarts.
        /// </summary>
        public static string ConfigPath { get { return _configPathCache = (_configPathCache ?? ReadConfigPath()); } }

        public static void SetConfigPath(string newPath)
        {
            // The current location is captured before the cache is replaced, so its file can be
            // copied to the new location at the end.
            var oldPath = ConfigPath;
            // Failures in any step below are logged and not rethrown.
            try
            {
                Directory.CreateDirectory(DataUserDir);
                newPath = (newPath ?? "").Trim();
                // "" or the default path both mean: back to the default location.
                if (newPath.Length == 0 || string.Equals(newPath, DefaultConfigPath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Deleting the pointer makes ReadConfigPath fall back to DefaultConfigPath.
                    if (File.Exists(ConfigPointerPath)) File.Delete(ConfigPointerPath);
                    _configPathCache = DefaultConfigPath;
                }
                else
                {
                    var dir = Path.GetDirectoryName(newPath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // The pointer file lives in DataUser, so it stays at a fixed place wherever
                    // the config itself is moved.
                    File.WriteAllText(ConfigPointerPath, newPath);
                    _configPathCache = newPath;
                }
                // carry the current settings over, only if the new file doesn't
                // exist yet (never clobber a target that's already in use)
                if (!string.Equals(oldPath, _configPathCache, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(oldPath) && !File.Exists(_configPathCache))
                    File.Copy(oldPath, _configPathCache);
            }
            catch (Exception ex) { Log.Error("config-path-relocate", ex); }
        }

        /// <summary>
        /// Cached location of the main config file.
        /// </summary>
        private static string _configPathCache;

        // Defaults inside Data subfolder
        public static string IconsDir { get { return Path.Combine(DataUserDir, "icons"); } }
        /// <summary>
        /// Default engine executable location; RebaseMovedInstall falls back to it when the
        /// configured engine cannot be found, and CreateDefaults starts from it.
        /// </summary>
        public static string DefaultMihomoExeTarget { get { return Path.Combine(DataUserDir, "mihomo-windows-amd64.exe"); } }
        public static string DefaultMihomoWorkDir { get { return Path.Combine(DataUserDir, "mihomo"); } }

        /// <summary>
        /// Settings file and icon folder in the LocalApplicationData folder, read only by
        /// MigrateLegacyUserDataIfNeeded.
        /// </summary>
        private static readonly string LegacyConfigPath = Path.Combine(ConfigDir, @"config.xml");
        private static readonly string LegacyIconsDir = Path.Combine(ConfigDir, @"icons");

        public static AppConfig Load()
        {
            EnsureDirs();
            // The copy runs before the existence check, so copied settings are loaded rather than
            // replaced by defaults.
            MigrateLegacyUserDataIfNeeded();
            if (!File.Exists(ConfigPath))
            {
                // A missing file yields defaults plus the All-traffic entry, saved at once so the
                // next Load reads a real file.
                var created = CreateDefaults();
                EnsureAllTraffic(created.Apps);
                Save(created);
                return created;
            }
            try
            {
                AppConfig cfg;
                var ser = new XmlSerializer(typeof(AppConfig));
                using (var fs = File.OpenRead(ConfigPath)) cfg = (AppConfig)ser.Deserialize(fs);

                // Older files are rebuilt from defaults keeping only what MigrateOrReset copies;
                // NormalizeDirectWithTicks still runs inside Save.
                if (cfg.Version < ConfigVersion)
                {
                    var migrated = MigrateOrReset(cfg);
                    EnsureAllTraffic(migrated.Apps);
                    Save(migrated);
                    return migrated;
                }

                // Without a list here EnsureAllTraffic would return early on null and no
                // All-traffic entry would be created.
                if (cfg.Apps == null) cfg.Apps = new List<MihomoLauncher.Models.AppEntry>();
                bool changed = false;
                // The work folder is cleared before RebaseMovedInstall, which returns a blank path
                // unchanged, so the cleared value stays empty.
                if (IsLegacyWorkDir(cfg.MihomoWorkDir)) { cfg.MihomoWorkDir = ""; changed = true; }
                if (RebaseMovedInstall(cfg)) changed = true;
                if (NormalizeRules(cfg.Apps)) changed = true;
                if (EnsureAllTraffic(cfg.Apps)) changed = true;
                if (NormalizeDirectWithTicks(cfg)) changed = true;
                // The file is rewritten only when a step reported a change, so an already
                // normalized file is not rewritten on each start.
                if (changed) Save(cfg);
                return cfg;
            }
            catch (Exception ex)
            {
                // Any exception in the block above, including one thrown by Save, ends here;
                // logging is itself guarded.
                try { Log.Error("AppConfigStore.Load", ex); } catch { }
                // keep the unreadable file for the user, start with defaults
                try
                {
                    // The unreadable file is copied, overwriting an earlier copy, and left in
                    // place; the fallback is not saved, so it replaces the file only when
                    // something later calls Save.
                    var bad = ConfigPath + ".unreadable";
                    if (File.Exists(ConfigPath)) File.Copy(ConfigPath, bad, true);
                }
                catch { }
                var fallback = CreateDefaults();
                EnsureAllTraffic(fallback.Apps);
                return fallback;
            }
        }

        /// <summary>
        /// NormalizeDirectWithTicks is applied first and its errors ignored, so a saved file
        /// normally holds no direct entry with a ticked VPN slot.
        /// </summary>
        public static void Save(AppConfig config)
        {
            try { NormalizeDirectWithTicks(config); } catch { }
            EnsureDirs();
            try
            {
                var dir = Path.GetDirectoryName(ConfigPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch { }
            // Stamping the version here means a migrated or default config is not treated as older
            // on the next Load.
            config.Version = ConfigVersion;
            var ser = new XmlSerializer(typeof(AppConfig));
            // Writing to a .tmp file first leaves the existing config intact if serialization
            // fails; File.Move does not overwrite, so the existing file is deleted just before the
            // move.
            var tmp = ConfigPath + ".tmp";
            using (var fs = File.Create(tmp)) ser.Serialize(fs, config);
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            File.Move(tmp, ConfigPath);
        }

        /// <summary>
        /// Записать копию иконки в хранилище (чтобы не зависеть от исходного файла).
        /// Возвращает путь к локальной копии или пустую строку, если исходного файла нет.
        /// </summary>
        public static string CopyIconToStore(string sourcePath)
        {
            // A missing or empty source gives an empty string instead of an exception.
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath)) return "";
            Directory.CreateDirectory(IconsDir);
            var ext = Path.GetExtension(sourcePath);
            // The name is a new GUID in "N" format (32 hex digits) plus the source extension, so
            // C:\pics\app.ico becomes icons\<32 hex digits>.ico and same-named sources do not
            // collide.
            var dest = Path.Combine(IconsDir, Guid.NewGuid().ToString("N") + ext);
            File.Copy(sourcePath, dest, true);
            return dest;
        }

        /// <summary>
        /// Starts from CreateDefaults and copies over only the engine path, work folder, API
        /// address, secret, port, slots and apps; every other setting keeps the value a new
        /// AppConfig has.
        /// </summary>
        private static AppConfig MigrateOrReset(AppConfig old)
        {
            var fresh = CreateDefaults();
            if (old != null)
            {
                if (!string.IsNullOrEmpty(old.MihomoExePath)) fresh.MihomoExePath = old.MihomoExePath;
                // An old-style work folder is dropped, leaving the empty value that resolves to
                // DataUser\mihomo.
                if (!string.IsNullOrEmpty(old.MihomoWorkDir) && !IsLegacyWorkDir(old.MihomoWorkDir))
                    fresh.MihomoWorkDir = old.MihomoWorkDir;
                if (!string.IsNullOrEmpty(old.MihomoApiAddr)) fresh.MihomoApiAddr = old.MihomoApiAddr;
                if (!string.IsNullOrEmpty(old.MihomoSecret)) fresh.MihomoSecret = old.MihomoSecret;
                // Zero or negative ports and empty slot or app lists keep the defaults.
                if (old.MixedPort > 0) fresh.MixedPort = old.MixedPort;
                if (old.VpnSlots != null && old.VpnSlots.Count > 0) fresh.VpnSlots = old.VpnSlots;
                if (old.Apps != null && old.Apps.Count > 0) fresh.Apps = old.Apps;
            }
            // Slot translation needs the final slot list, so it follows the copying above and runs
            // before NormalizeRules.
            TranslateForcedToAllowed(fresh.VpnSlots, fresh.Apps);
            NormalizeRules(fresh.Apps);
            return fresh;
        }

        /// <summary>
        /// Жёсткой привязки к слоту (ForcedVpnSlotId) больше нет. Если запись была привязана
        /// к существующему слоту и у неё ещё нет списка отключённых слотов, отключёнными
        /// становятся все остальные слоты конфига. Поля привязки затем очищаются.
        /// </summary>
        private static void TranslateForcedToAllowed(List<MihomoLauncher.Models.VpnSlot> slots, List<MihomoLauncher.Models.AppEntry> apps)
        {
            if (apps == null) return;
            // Null slots are skipped; the collected ids are the candidates for disabling.
            var allIds = (slots ?? new List<MihomoLauncher.Models.VpnSlot>()).Where(s => s != null).Select(s => s.Id).ToList();
            foreach (var a in apps)
            {
                if (a == null) continue;
                // Example: with slots A, B, C, an entry forced to B and no disabled list gets
                // DisabledVpnSlotIds = [A, C]; an entry that already has a disabled list keeps it.
                if (!string.IsNullOrEmpty(a.ForcedVpnSlotId) && allIds.Contains(a.ForcedVpnSlotId))
                {
                    if (a.DisabledVpnSlotIds == null || a.DisabledVpnSlotIds.Count == 0)
                    {
                        a.DisabledVpnSlotIds = allIds.Where(id => id != a.ForcedVpnSlotId).ToList();
                    }
                }
                // The forced fields are cleared on each non-null entry, including ones whose
                // forced id matched no slot.
                a.ForcedVpnSlotId = "";
                a.ForceVpn = false;
            }
        }

        /// <summary>
        /// Переводит старые записи (один путь/ссылка на запись) в списки правил Programs/Sites.
        /// Возвращает true, если что-то правилось.
        /// </summary>
        private static bool NormalizeRules(List<MihomoLauncher.Models.AppEntry> apps)
        {
            if (apps == null) return false;
            bool changed = false;
            foreach (var a in apps)
            {
                if (a == null) continue;
                // Null rule lists are replaced with empty ones for each non-null entry, the
                // All-traffic one included.
                if (a.Programs == null) a.Programs = new List<RuleProgram>();
                if (a.Sites == null) a.Sites = new List<RuleSite>();

                if (a.IsAllTraffic)
                {
                    // handled by EnsureAllTraffic
                    continue;
                }

                // Entry with Programs/Sites already: only clear the old fields
                if ((a.Programs.Count > 0) || (a.Sites.Count > 0))
                {
                    // Entries that already have rules report a change only if ClearLegacy actually
                    // reset a field.
                    if (ClearLegacy(a)) changed = true;
                    continue;
                }

                // The URL comes from Path when the entry was a link (LegacyIsUrl or Kind Link),
                // otherwise from the first http(s) word in Arguments; so a program started with a
                // URL argument becomes a site rule, not a program rule.
                string url = a.LegacyIsUrl ? a.Path.Trim() : (a.Kind == AppEntryKind.Link ? a.Path.Trim() : ExtractUrl(a.Arguments));
                if (!string.IsNullOrEmpty(url))
                {
                    // The stored rule URL, rule items and fetch time move into the new site rule,
                    // which is marked to launch.
                    a.Sites.Add(new RuleSite
                    {
                        Url = url,
                        ClashRuleUrl = a.ClashRuleUrl ?? "",
                        RuleItems = a.RuleItems ?? new List<string>(),
                        RuleFetchedUtc = a.RuleFetchedUtc ?? "",
                        Launch = true
                    });
                    // CheckUrl is filled only when blank.
                    if (string.IsNullOrWhiteSpace(a.CheckUrl)) a.CheckUrl = url;
                }
                else if (!string.IsNullOrEmpty(a.Path) || !string.IsNullOrEmpty(a.Aumid))
                {
                    // Without a URL, a program rule is built from name, path, arguments and AUMID
                    // with nulls turned into empty strings; an entry with none of these gets no
                    // rule but is still cleared.
                    a.Programs.Add(new RuleProgram
                    {
                        Name = a.Name,
                        Path = a.Path ?? "",
                        Arguments = a.Arguments ?? "",
                        Aumid = a.Aumid ?? "",
                        Launch = true
                    });
                }
                // Reaching this point counts as a change even if no rule was added, because the
                // entry had no rules before.
                ClearLegacy(a);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Есть ли в списке предложения VPN-подключения отмечен (галочкой).
        /// </summary>
        public static bool HasTickedVpn(MihomoLauncher.Models.AppEntry e, System.Collections.Generic.IEnumerable<MihomoLauncher.Models.VpnSlot> slots)
        {
            if (e == null) return false;
            var order = e.VpnSlotOrder ?? new System.Collections.Generic.List<string>();
            var off = new HashSet<string>(e.DisabledVpnSlotIds ?? new List<string>());
            // An entry with neither a slot order nor disabled slots counts as having no tick, even
            // when enabled slots exist; only whether VpnSlotOrder is empty matters, not its
            // contents.
            if (order.Count == 0 && off.Count == 0) return false;
            // Example: disabled [A] with enabled slots A and B gives true because B is not
            // disabled; disabled [A, B] gives false, as does any case where every slot left is
            // switched off.
            return (slots ?? System.Linq.Enumerable.Empty<MihomoLauncher.Models.VpnSlot>()).Any(s =>
                s != null && s.Enabled && !off.Contains(s.Id));
        }

        /// <summary>
        /// Прямая (не VPN и не заблокированная) запись, у которой отмечен VPN-слот,
        /// становится VPN-записью; автоподключение у неё выключается.
        /// Возвращает true, если что-то правилось.
        /// </summary>
        public static bool NormalizeDirectWithTicks(AppConfig cfg)
        {
            bool changed = false;
            // A null cfg gives an empty sequence, so cfg.VpnSlots is not read in that case;
            // blocked entries and entries already needing VPN are left alone.
            foreach (var a in (cfg?.Apps ?? new System.Collections.Generic.List<MihomoLauncher.Models.AppEntry>())
                     .Where(a => a != null && !a.RequiresVpn && !a.Block))
            {
                if (HasTickedVpn(a, cfg.VpnSlots))
                {
                    a.RequiresVpn = true;
                    if (a.AutoConnect)
                        a.AutoConnect = false;
                    changed = true;
                }
            }
            return changed;
        }

        // ---------- неудаляемая запись "Весь трафик" ----------

        /// <summary>
        /// "Весь трафик" нельзя удалить: если записи IsAllTraffic нет — создаём,
        /// если их несколько — оставляем одну. Запись всегда стоит первой,
        /// без правил программ и сайтов. Старые "глобальные" записи удаляются.
        /// </summary>
        public static bool EnsureAllTraffic(List<MihomoLauncher.Models.AppEntry> apps)
        {
            if (apps == null) return false;
            bool changed = false;
            // The first All-traffic entry in list order is kept and every later one is removed.
            var all = apps.Where(a => a != null && a.IsAllTraffic).ToList();
            var primary = all.FirstOrDefault();
            foreach (var dup in all.Skip(1))
            {
                apps.Remove(dup);
                changed = true;
            }
            if (primary == null)
            {
                primary = new MihomoLauncher.Models.AppEntry
                {
                    Id = "all-traffic",
                    Name = "Всё остальное",
                    IsAllTraffic = true,
                    RequiresVpn = true,
                    KillSwitch = false,
                    SkipCheck = true,
                    AutoConnect = false
                };
                // A new entry is built only when none exists and goes straight to index 0.
                apps.Insert(0, primary);
                changed = true;
            }
            else if (apps.IndexOf(primary) != 0)
            {
                // An existing entry found elsewhere is moved to index 0 so it comes first.
                apps.Remove(primary);
                apps.Insert(0, primary);
                changed = true;
            }
            // "Весь трафик" — служебная запись с фиксированным значком
            if (primary.AutoIcon)
            { primary.AutoIcon = false; changed = true; }
            // The icon path is relative with forward slashes, which RebaseToThisInstall leaves
            // unchanged.
            if (primary.IconPath != "Data/ico/all_trafic.png")
            { primary.IconPath = "Data/ico/all_trafic.png"; changed = true; }

            // none Program and none Website rule sections
            if (primary.Programs == null || primary.Programs.Count > 0)
            { primary.Programs = new List<RuleProgram>(); changed = true; }
            // Non-empty rule lists are emptied, not just null ones replaced, so the entry carries
            // no program or site rules; its check URL is cleared as well.
            if (primary.Sites == null || primary.Sites.Count > 0)
            { primary.Sites = new List<RuleSite>(); changed = true; }
            if (!string.IsNullOrEmpty(primary.CheckUrl))
            { primary.CheckUrl = ""; changed = true; }

            // "global" entries left over from old configs are removed
            if (apps.RemoveAll(a => a != null && a.IsGlobal) > 0) changed = true;
            // A true result means the list was altered and the caller should save.
            return changed;
        }

        /// <summary>
        /// Запись с прошлой версии: обнулить сводные поля приложения и сайта
        /// </summary>
        private static bool ClearLegacy(MihomoLauncher.Models.AppEntry a)
        {
            bool ch = false;
            if (!string.IsNullOrEmpty(a.Path)) { a.Path = ""; ch = true; }
            if (!string.IsNullOrEmpty(a.Arguments)) { a.Arguments = ""; ch = true; }
            if (!string.IsNullOrEmpty(a.Aumid)) { a.Aumid = ""; ch = true; }
            if (!string.IsNullOrEmpty(a.ClashRuleUrl)) { a.ClashRuleUrl = ""; ch = true; }
            if (a.RuleItems != null && a.RuleItems.Count > 0) { a.RuleItems = new List<string>(); ch = true; }
            if (!string.IsNullOrEmpty(a.RuleFetchedUtc)) { a.RuleFetchedUtc = ""; ch = true; }
            // Kind is reset to Program so NormalizeRules no longer reads Path as a link.
            if (a.Kind != AppEntryKind.Program) { a.Kind = AppEntryKind.Program; ch = true; }
            return ch;
        }

        /// <summary>
        /// First http(s) URL in the text, or empty.
        /// </summary>
        private static string ExtractUrl(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            foreach (var part in text.Split(new[] { ' ', '\t', '"' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    part.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return part;
            }
            return "";
        }

        private static void EnsureDirs()
        {
            // CreateDirectory does nothing when the folder already exists, so this is called
            // before every read and write.
            Directory.CreateDirectory(DataUserDir);
        }

        private static string ReadConfigPath()
        {
            try
            {
                if (File.Exists(ConfigPointerPath))
                {
                    // The trimmed text is used as the path with no check that the named file
                    // exists; an empty file or a read error falls back to DefaultConfigPath, and
                    // both outcomes are cached.
                    var p = (File.ReadAllText(ConfigPointerPath) ?? "").Trim();
                    if (p.Length > 0)
                        return _configPathCache = p;
                }
            }
            catch { }
            return _configPathCache = DefaultConfigPath;
        }

        /// <summary>
        /// Fixed inside DataUser so it can be found before the config location is known.
        /// </summary>
        private static string ConfigPointerPath { get { return Path.Combine(DataUserDir, "config-location.txt"); } }

        /// <summary>
        /// Однократный перенос настроек и иконок из старой папки %LocalAppData%\MihomoLauncher
        /// в DataUser, если новых настроек ещё нет.
        /// </summary>
        private static void MigrateLegacyUserDataIfNeeded()
        {
            try
            {
                // config location was chosen explicitly: nothing to migrate
                if (File.Exists(ConfigPointerPath)) return;
                // Copying happens only with no pointer file, no config in DataUser and an existing
                // old config, so once DataUser has a config it is not repeated.
                if (File.Exists(DefaultConfigPath)) return;
                if (!File.Exists(LegacyConfigPath)) return;

                Directory.CreateDirectory(DataUserDir);
                // Files are copied, not moved, and nothing is overwritten; the source folder stays
                // as it was.
                File.Copy(LegacyConfigPath, DefaultConfigPath, overwrite: false);

                if (Directory.Exists(LegacyIconsDir))
                {
                    Directory.CreateDirectory(IconsDir);
                    foreach (var file in Directory.GetFiles(LegacyIconsDir))
                    {
                        var dest = Path.Combine(IconsDir, Path.GetFileName(file));
                        // Icons keep their file names and icons already in IconsDir are kept.
                        if (!File.Exists(dest)) File.Copy(file, dest, overwrite: false);
                    }
                }

                try { Log.Info("Перенёс настройки из %LocalAppData%\\MihomoLauncher в DataUser."); } catch { }
            }
            catch (Exception ex)
            {
                // Errors are logged and Load goes on with whatever DataUser holds.
                try { Log.Error("MigrateLegacyUserData", ex); } catch { }
            }
        }

        /// <summary>
        /// An empty MihomoWorkDir resolves to DataUser\mihomo; callers add the All-traffic entry
        /// through EnsureAllTraffic.
        /// </summary>
        private static AppConfig CreateDefaults()
        {
            // "All traffic" auto-created by EnsureAllTraffic without flags IsGlobal and no Programs/Sites.
            return new AppConfig
            {
                MihomoExePath = DefaultMihomoExeTarget,
                MihomoWorkDir = "",
                VpnSlots = new System.Collections.Generic.List<MihomoLauncher.Models.VpnSlot>(),
                Apps = new System.Collections.Generic.List<MihomoLauncher.Models.AppEntry>()
            };
        }
    }
}
