using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    public static class UpdateApplier
    {
        /// <summary>Является ли запуск режимом установки обновления: --apply-update ...</summary>
        public static bool IsUpdaterMode(string[] args) =>
            args != null && args.Length >= 1 &&
            string.Equals(args[0], "--apply-update", StringComparison.OrdinalIgnoreCase);

        public class Options
        {
            public int    OldPid;       // пид старой программы (ждём закрытия, 0 = не ждать)
            public string InstallRoot;  // рабочая папка (куда ставится)
            public string SrcRoot;      // источник новой версии (по умолчанию — папка текущего exe)
        }

        /// <summary>Аргументы: --apply-update pid installRoot [srcDir] (без srcDir источник = папка текущего exe).</summary>
        public static Options Parse(string[] args)
        {
            // SrcRoot defaults to the folder of the running exe, with any trailing backslash
            // trimmed so that CopyTreeWithProgress can cut exactly src.Length characters off each
            // file path.
            var o = new Options { SrcRoot = AppContext.BaseDirectory.TrimEnd('\\') };
            if (args != null)
            {
                // A missing or non-numeric pid leaves OldPid at 0, which makes WaitForExitAsync
                // return at once.
                if (args.Length >= 2) int.TryParse(args[1], out o.OldPid);
                if (args.Length >= 3) o.InstallRoot = (args[2] ?? "").Trim().TrimEnd('\\');
                if (args.Length >= 4 && !string.IsNullOrWhiteSpace(args[3]))
                    o.SrcRoot = args[3].Trim().TrimEnd('\\');
            }
            return o;
        }

        /// <summary>Полный лог установки обновления.
        /// Пишем в DataUser/logs/update.log, чтобы было чем разбирать сбои на пользовательской машине.</summary>
        private static void UpLog(Options opt, string msg)
        {
            // Logging must never break the install, so every failure here is swallowed.
            try
            {
                var dir = Path.Combine(opt.InstallRoot ?? "", "DataUser", "logs");
                Directory.CreateDirectory(dir);
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + "\r\n";
                // UTF-8 without a BOM keeps appended runs from writing byte-order marks into the
                // middle of the log.
                File.AppendAllText(Path.Combine(dir, "update.log"), line, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>Установка обновления: ждём выхода старой программы, останавливаем процессы,
        /// переносим пользовательские данные, откладываем старую версию в сторону и кладём новую (SwapIn),
        /// обновляем иконки папок и запускаем новый exe.</summary>
        public static async Task RunAsync(Options opt, Action<string> onStatus, Action<int> onPercent, CancellationToken ct)
        {
            var root = opt.InstallRoot;
            var src  = opt.SrcRoot;
            UpLog(opt, "=== Установка обновления: installRoot=" + root + " src=" + src + " oldPid=" + opt.OldPid);

            // 1) ждём, пока старая программа полностью закроется
            onStatus?.Invoke(Loc.T("Upd_ClosingApp"));
            onPercent?.Invoke(-1);
            // After 60 seconds this returns without an error and the install goes on; step 2 then
            // kills whatever is still running.
            await WaitForExitAsync(opt.OldPid, TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
            UpLog(opt, "1/5 старая программа закрыта");

            // 2) гасим Mihomo и наши процессы (они держат файлы)
            onStatus?.Invoke(Loc.T("Upd_CheckingProcesses"));
            await EnsureProcessesGoneAsync(root, ct).ConfigureAwait(false);
            UpLog(opt, "2/5 процессы остановлены");

            // 2.5) перенос пользовательских данных из Data в DataUser — ДО замены Data новой версией
            onStatus?.Invoke(Loc.T("Upd_SavingUserData"));
            // This must run before SwapIn, because SwapIn moves Data aside and CleanAside deletes
            // it. A failed migration is logged but does not stop the update.
            try { MigrateLegacyDataToDataUser(root); } catch (Exception e) { Log.Error("update.migrate", e); UpLog(opt, "migrate err: " + e.Message); }

            // 3) откладываем старую версию в сторону и кладём новую
            onStatus?.Invoke(Loc.T("Upd_RemovingOld"));
            // SwapIn throws UpdateBlockedException on failure, so the relaunch below is skipped
            // and the caller sees the error.
            SwapIn(opt, () => onStatus?.Invoke(Loc.T("Upd_InstallingNew")), onPercent, ct);

            // 4) иконки папок
            try { FolderIcons.Apply(root); } catch (Exception e) { Log.Error("update.icons", e); }

            // 5) запускаем новую версию и выходим
            onStatus?.Invoke(Loc.T("Upd_RelaunchingApp"));
            onPercent?.Invoke(100);
            var exe = VersionInfo.LauncherExeIn(root);
            try { Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true, WorkingDirectory = root }); UpLog(opt, "5/5 запущена новая версия: " + exe); }
            catch (Exception e) { Log.Error("update.relaunch", e); UpLog(opt, "relaunch err: " + e.Message); throw; }
        }

        /// <summary>Подмена папки: Data и exe лаунчера переименовываются в сторону (сорвался шаг → возврат назад),
        /// затем копируется новая версия; отложенное убирает CleanAside.
        /// При неудаче — UpdateBlockedException с занятым файлом и его держателями.</summary>
        public static void SwapIn(Options opt, Action onCopying, Action<int> onPercent, CancellationToken ct)
        {
            var root = opt.InstallRoot;
            var data = Path.Combine(root, "Data");
            var exe  = VersionInfo.LauncherExeIn(root);

            // Старое (если вдруг лежит) — в мусор: чтоб не мешало одноимённому rename-у.
            var dataOld = FreeAside(data + ".old", dir: true);
            var exeOld  = FreeAside(exe + ".old", dir: false);

            // These flags record what has already been moved, so rollback restores only those
            // items. Data is always moved before the exe.
            bool dataMoved = false, exeMoved = false;
            try
            {
                if (Directory.Exists(data)) { WithRetry(() => Directory.Move(data, dataOld)); dataMoved = true; }
                if (File.Exists(exe))       { WithRetry(() => File.Move(exe, exeOld));        exeMoved  = true; }
            }
            catch (Exception ex)
            {
                // Data и/или exe заняты. Откат — вернуть то, что уже успели отложить.
                string locked = FindLocked(dataMoved ? null : data, exeMoved ? null : exe);
                // Назвать сразу, кто держит файл.
                string who = locked != null ? FileHolders.Describe(locked) : "";
                bool back = PutBack(data, dataOld, dataMoved, exe, exeOld, exeMoved);
                UpLog(opt, "3/5 ОТМЕНА: старую версию не отложить (" + ex.Message + ")" + (locked != null ? "; занят " + locked + (who.Length > 0 ? " — " + who : "") : "") + (back ? "; всё возвращено как было" : "; ВЕРНУТЬ НЕ УДАЛОСЬ"));
                throw new UpdateBlockedException(ex.Message, locked, who, back, ex);
            }
            UpLog(opt, "3/5 старая версия отложена: " + Path.GetFileName(dataOld) + ", " + Path.GetFileName(exeOld));

            // Теперь Data и exe лаунчера отложены — кладём новую версию.
            onCopying?.Invoke();
            try
            {
                CopyTreeWithProgress(opt.SrcRoot, root, onPercent, ct);
            }
            catch (Exception ex)
            {
                // Only IOException messages are searched for a quoted path under root.
                string locked = ex is IOException ? LockedIn(ex.Message, root) : null;
                string who = locked != null ? FileHolders.Describe(locked) : "";
                // Копирование не удалось — убираем частично скопированное.
                try { if (Directory.Exists(data)) ForceDeleteDir(data); } catch { }
                try { if (File.Exists(exe)) { File.SetAttributes(exe, FileAttributes.Normal); File.Delete(exe); } } catch { }
                // Exe под другим именем тоже мог успеть скопироваться — убираем, если остался.
                string stray = Path.Combine(root, "Mihomo Launcher.exe");
                if (!string.Equals(exe, stray, StringComparison.OrdinalIgnoreCase))
                    try { if (File.Exists(stray)) { File.SetAttributes(stray, FileAttributes.Normal); File.Delete(stray); } } catch { }
                bool back = PutBack(data, dataOld, dataMoved, exe, exeOld, exeMoved);
                UpLog(opt, "4/5 ОТМЕНА: новая версия не скопировалась (" + ex.Message + ")" + (back ? "; прежняя возвращена" : "; ВЕРНУТЬ НЕ УДАЛОСЬ"));
                throw new UpdateBlockedException(ex.Message, locked, who, back, ex);
            }
            UpLog(opt, "4/5 новая версия установлена");

            // Runs only after a successful copy. Anything it cannot delete stays behind and is
            // tried again by the next CleanAside.
            CleanAside(root);
        }

        /// <summary>Вернуть отложенное на место: новое exe выбрасывается, старая версия возвращается.</summary>
        private static bool PutBack(string data, string dataOld, bool dataMoved, string exe, string exeOld, bool exeMoved)
        {
            bool ok = true;
            // The exe is restored before Data. A failure in either sets ok to false but does not
            // stop the other restore.
            if (exeMoved)
                try { if (File.Exists(exe)) { File.SetAttributes(exe, FileAttributes.Normal); File.Delete(exe); } WithRetry(() => File.Move(exeOld, exe)); }
                catch { ok = false; }
            if (dataMoved)
                try { if (Directory.Exists(data)) ForceDeleteDir(data); WithRetry(() => Directory.Move(dataOld, data)); }
                catch { ok = false; }
            return ok;
        }

        /// <summary>Путь в сторону освободить: старый уже лежащий мусор сносим, свой путь занят — суффикс.</summary>
        private static string FreeAside(string path, bool dir)
        {
            try
            {
                if (dir && Directory.Exists(path)) ForceDeleteDir(path);
                else if (!dir && File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
            }
            catch { }
            if (!Directory.Exists(path) && !File.Exists(path)) return path;
            // If the leftover could not be deleted, a tick suffix gives a fresh name, for example
            // "Data.old-638000000000000000". It still matches the "Data.old*" pattern in
            // CleanAside.
            return path + "-" + DateTime.Now.Ticks;
        }

        /// <summary>Убрать Data.old* и exe .old* (остаются, когда отложенное было занято процессом в момент подмены).</summary>
        public static void CleanAside(string root)
        {
            try
            {
                foreach (var d in Directory.GetDirectories(root, "Data.old*"))
                    try { ForceDeleteDir(d); } catch { }
                foreach (var baseName in new[] { "Mihomo Launcher.exe", "MihomoLauncher.exe" })
                    foreach (var f in Directory.GetFiles(root, baseName + ".old*"))
                        try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { }
            }
            catch { }
        }

        /// <summary>Первый путь (Data целиком + exe), занятый другим процессом, или null.</summary>
        private static string FindLocked(string dir, string exe)
        {
            var files = new List<string>();
            try { if (dir != null && Directory.Exists(dir)) files.AddRange(Directory.GetFiles(dir, "*", SearchOption.AllDirectories)); } catch { }
            if (exe != null && File.Exists(exe)) files.Add(exe);
            foreach (var f in files)
                try
                {
                    // Opening with FileShare.None fails while any other handle is open, so the
                    // first file that fails here is reported as the locked one.
                    using (new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                }
                catch (IOException) { return f; }
                catch (UnauthorizedAccessException) { return f; }
                catch { }
            return null;
        }

        /// <summary>Путь в тексте исключения, если он в кавычках и лежит под root.</summary>
        private static string LockedIn(string message, string root)
        {
            // This matches a drive-letter path in straight, guillemet or single quotes. For
            // example, '"C:\App\Data\x.dll"' with root "C:\App" gives C:\App\Data\x.dll.
            var m = Regex.Match(message ?? "", "[\"«']([A-Za-z]:\\\\[^\"»']+)[\"»']");
            if (m.Success && m.Groups[1].Value.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return m.Groups[1].Value;
            return null;
        }

        private static void WithRetry(Action act)
        {
            // Ten tries 300 ms apart (about 3 s), then an eleventh unguarded try whose exception
            // reaches the caller.
            for (int i = 0; i < 10; i++)
            {
                try { act(); return; }
                catch { Thread.Sleep(300); }
            }
            act(); // последняя попытка — пусть уходит с исключением, которое поймает общий блок
        }

        private static async Task WaitForExitAsync(int pid, TimeSpan timeout, CancellationToken ct)
        {
            // A pid of 0 or less means there is nothing to wait for.
            if (pid <= 0) return;
            var deadline = Environment.TickCount + (int)timeout.TotalMilliseconds;
            while (Environment.TickCount < deadline)
            {
                ct.ThrowIfCancellationRequested();
                // GetProcessById throws once no process has this id, which ends the wait.
                try { Process.GetProcessById(pid); }
                catch { break; } // уже нет
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
        }

        private static async Task EnsureProcessesGoneAsync(string root, CancellationToken ct)
        {
            // наш собственный процесс не трогаем
            try { MihomoSetup.EndTask(); } catch { }
            int me = Process.GetCurrentProcess().Id;
            // Up to 15 rounds 300 ms apart. It returns as soon as a round finds nothing, and after
            // the last round it gives up without an error.
            for (int attempt = 0; attempt < 15; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                bool found = false;
                foreach (var n in VersionInfo.ProcessNames)
                    foreach (var p in SafeGetProcesses(n))
                    {
                        // The updater may run under one of the launcher's own process names, so
                        // its own process is skipped.
                        if (p.Id == me) { p.Dispose(); continue; }
                        found = true;
                        try { p.Kill(); } catch { }
                        p.Dispose();
                    }
                foreach (var n in new[] { "mihomo-windows-amd64", "mihomo" })
                    foreach (var p in SafeGetProcesses(n))
                    {
                        // The core process names get no self-check, because the updater never runs
                        // under them.
                        found = true;
                        try { p.Kill(); } catch { }
                        p.Dispose();
                    }
                if (!found) return;
                await Task.Delay(300, ct).ConfigureAwait(false);
            }
        }

        private static Process[] SafeGetProcesses(string name)
        {
            try { return Process.GetProcessesByName(name); }
            catch { return Array.Empty<Process>(); }
        }

        /// <summary>Перенос пользовательских данных из Data в DataUser:
        /// - Data/maxmind/GeoLite2-City.mmdb → DataUser/maxmind/GeoLite2-City.mmdb (если ещё нет);
        /// - Data/blackmatrix7+www.txt → DataUser/blackmatrix7+www.txt (если ещё нет);
        /// - иконки Data/ico/*.png → DataUser/ico/ (если в DataUser их ещё нет).
        /// Вызывается до копирования новой версии — пока Data ещё старая.</summary>
        private static void MigrateLegacyDataToDataUser(string root)
        {
            // 1) geo-база
            var oldGeo = Path.Combine(root, "Data", "maxmind", "GeoLite2-City.mmdb");
            var newGeo = Path.Combine(root, "DataUser", "maxmind", "GeoLite2-City.mmdb");
            // The copy happens only when DataUser has no file yet, so a copy the user already has
            // is never overwritten.
            if (File.Exists(oldGeo) && !File.Exists(newGeo))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newGeo));
                try { File.Copy(oldGeo, newGeo, overwrite: false); } catch { }
            }

            // 2) txt-список сайтов
            var oldTxt = Path.Combine(root, "Data", "blackmatrix7+www.txt");
            var newTxt = Path.Combine(root, "DataUser", "blackmatrix7+www.txt");
            if (File.Exists(oldTxt) && !File.Exists(newTxt))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newTxt));
                try { File.Copy(oldTxt, newTxt, overwrite: false); } catch { }
            }

            // 3) иконки папок (png в Data/ico/ → DataUser/ico/)
            var srcIco  = Path.Combine(root, "Data", "ico");
            var dstIco  = Path.Combine(root, "DataUser", "ico");
            if (Directory.Exists(srcIco))
            {
                try
                {
                    Directory.CreateDirectory(dstIco);
                    foreach (var f in Directory.GetFiles(srcIco, "*.png"))
                    {
                        var dst = Path.Combine(dstIco, Path.GetFileName(f));
                        // Existing icons in DataUser are kept, and a failed copy of one icon does
                        // not stop the others.
                        if (!File.Exists(dst)) { try { File.Copy(f, dst); } catch { } }
                    }
                }
                catch { }
            }
        }

        /// <summary>Рекурсивное удаление, снимающее ReadOnly/Hidden атрибуты.</summary>
        private static void ForceDeleteDir(string dir)
        {
            if (!Directory.Exists(dir)) return;
            try
            {
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                }
                // Only file attributes and the top folder's attributes are reset; subfolders keep
                // theirs.
                try { new DirectoryInfo(dir).Attributes = FileAttributes.Directory; } catch { }
            }
            catch { }
            // This call is outside the try, so a failed delete reaches the caller.
            Directory.Delete(dir, true);
        }

        private static void CopyTreeWithProgress(string src, string dst, Action<int> onPercent, CancellationToken ct)
        {
            var files = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
            int total = files.Length, done = 0, lastPct = -1;

            Directory.CreateDirectory(dst);
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                // For example, with src "C:\U\new" and f "C:\U\new\Data\a.dll", rel is
                // "Data\a.dll".
                var rel = f.Substring(src.Length).TrimStart('\\', '/');
                var to = Path.Combine(dst, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                CopyFileWithRetry(f, to);

                done++;
                if (total > 0 && onPercent != null)
                {
                    // The long cast keeps done * 100 from overflowing. With 250 files, the third
                    // file gives 1, and each value is reported only once.
                    int pct = (int)((long)done * 100 / total);
                    if (pct != lastPct) { lastPct = pct; onPercent(pct); }
                }
            }
        }

        private static void CopyFileWithRetry(string from, string to)
        {
            // Ten tries 200 ms apart, then a final try that throws.
            for (int i = 0; i < 10; i++)
            {
                try { CopyOverwrite(from, to); return; }
                catch { Thread.Sleep(200); }
            }
            CopyOverwrite(from, to); // последняя попытка — пусть уходит с исключением
        }

        private static void CopyOverwrite(string from, string to)
        {
            if (File.Exists(to))
            {
                // File.Copy refuses to overwrite a read-only destination, so ReadOnly is cleared
                // first.
                try { File.SetAttributes(to, FileAttributes.Normal); } catch { }
            }
            File.Copy(from, to, overwrite: true);
        }
    }
}
