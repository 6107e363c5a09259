/*
 * Manages starting the app at user sign-in through a value in the current user's Run registry key.
 * Enable writes the quoted exe path plus the silent flag, Disable deletes the value, and
 * SyncIfEnabled rewrites it only when the stored command differs from the current one. Each of
 * these also sweeps Run values and Startup-folder shortcuts whose name or path IsOurs matches by
 * substring. The sweep keeps only the ValueName entry that points at the current exe. Failures are
 * swallowed or logged, never thrown to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MihomoLauncher.Services
{
    // Автозапуск: ключ реестра
    // HKCU\Software\Microsoft\Windows\CurrentVersion\Run (per-user, прав администратора не нужно).
    public static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "MihomoLauncher";
        /// <summary>
        /// IsSilentLaunch accepts this flag with any leading dashes or slashes.
        /// </summary>
        public const string SilentArg = "--autostart";

        private static string Command()
        {
            // The path is quoted so spaces survive, giving for example "C:\Tools\app.exe"
            // --autostart.
            return "\"" + CurrentExePath() + "\" " + SilentArg;
        }

        public static bool IsSilentLaunch(string[] args)
        {
            if (args == null) return false;
            foreach (var a in args)
            {
                // "--autostart", "-autostart" and "/AUTOSTART" all match. A null argument is
                // treated as empty.
                var t = (a ?? "").TrimStart('-', '/');
                if (string.Equals(t, "autostart", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static string CurrentExePath()
        {
            try
            {
                // If reading the main module throws or yields nothing, the entry assembly location
                // is used instead, and "" if that fails too.
                string p = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(p)) return p;
            }
            catch { }
            try { return Assembly.GetEntryAssembly()?.Location ?? ""; } catch { return ""; }
        }

        public static bool IsEnabled()
        {
            try
            {
                // The key is opened read-only. If the key is missing, k is null and the result is
                // false.
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    var val = k?.GetValue(ValueName) as string;
                    // Only the path part is compared, so the arguments are ignored here.
                    // SyncIfEnabled compares the whole command instead.
                    if (string.IsNullOrEmpty(val)) return false;
                    // Согласованность: запись должна указывать ровно на текущий exe (а не на другой клон/старый путь).
                    return PathsEqual(StripQuotes(val), CurrentExePath());
                }
            }
            catch { return false; }
        }

        public static void Enable()
        {
            // The sweep runs before the write. It deletes a ValueName entry pointing at an old
            // path, and SetValue then recreates it with the current command.
            RemoveStaleRunEntries();
            try
            {
                // CreateSubKey opens the key writable, creating it if needed. A failure is only
                // logged, and the shortcut cleanup still runs.
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                    k?.SetValue(ValueName, Command());
            }
            catch (Exception e)
            {
                Log.Info("Автозапуск: не удалось прописать запуск при входе в систему — " + e.Message);
            }
            CleanStartupShortcuts();
        }

        public static void Disable()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (k != null && k.GetValue(ValueName) != null)
                        k.DeleteValue(ValueName, throwOnMissingValue: false);
                }
            }
            catch (Exception e)
            {
                Log.Info("Автозапуск: не удалось убрать запуск при входе в систему — " + e.Message);
            }
            // After the value is removed, the sweep also deletes other Run values whose path looks
            // like this app's.
            RemoveStaleRunEntries();
            CleanStartupShortcuts();
        }

        // При каждом старте: если автозапуск включён, но запись «смотрит» не туда (переехала папка / это клон) — чинит.
        public static void SyncIfEnabled()
        {
            try
            {
                string val;
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                    val = k?.GetValue(ValueName) as string;
                // A missing value means autostart is off, so sync never turns it on.
                if (string.IsNullOrEmpty(val)) return;
                // The whole trimmed command is compared ignoring case. A moved folder or a changed
                // argument therefore triggers a full rewrite.
                if (!string.Equals(val.Trim(), Command(), StringComparison.OrdinalIgnoreCase))
                    Enable(); // перезапишет на актуальный путь + заметёт старые записи и ярлыки
                else
                    // Запись на месте — но могли остаться от прежних версий другие записи. Заметём их по-тихому
                    // (только «свои»: по имени или пути → MihomoLauncher; чужие программы не трогаем).
                    { RemoveStaleRunEntries(); CleanStartupShortcuts(); }
            }
            catch { }
        }

        // Удаляет «чужие/устаревшие» записи HKCU\..\Run, указывающие на наш exe (старый путь, другое имя),
        // а также всегда — запись с именем «MihomoLauncher», если она не наша (защита от сюрпризов и совместимость).
        private static void RemoveStaleRunEntries()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (k == null) return;
                    string cur = CurrentExePath();
                    foreach (var name in k.GetValueNames())
                    {
                        string v = k.GetValue(name) as string;
                        if (string.IsNullOrEmpty(v)) continue;
                        // Only a quoted path is separated from its arguments. An unquoted value
                        // with arguments will not end in ".exe" and is skipped.
                        string exe = StripQuotes(v);
                        // «Про наше»: содержит MihomoLauncher / Mihomo Launcher и указывает на .exe
                        bool ourish = IsOurs(exe) && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                        if (!ourish) continue;
                        // Only the entry named ValueName that resolves to the current exe
                        // survives. Any other name with a matching path, or ValueName pointing
                        // elsewhere, is deleted, and each delete failure is ignored.
                        bool isOurCurrent = string.Equals(name, ValueName, StringComparison.OrdinalIgnoreCase) && PathsEqual(exe, cur);
                        if (!isOurCurrent)
                        {
                            try { k.DeleteValue(name, throwOnMissingValue: false); } catch { }
                        }
                    }
                }
            }
            catch { }
        }

        // Снести наши ярлыки в папку «Автозагрузка» (процесс на пользовательском слое запускается через Run-ключ).
        private static void CleanStartupShortcuts()
        {
            try
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                if (!Directory.Exists(dir)) return;
                foreach (var lnk in Directory.GetFiles(dir, "*.lnk"))
                {
                    // A shortcut is deleted when its target contains the name and ends in ".exe",
                    // or when its own file name contains the name. If the target can't be
                    // resolved, only the name check remains.
                    string targetExe = ResolveShortcutTarget(lnk);   // пусто, если разрешить не удалось
                    bool hasTarget = !string.IsNullOrEmpty(targetExe);
                    bool targetOurs = hasTarget && IsOurs(targetExe) &&
                                      targetExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                    bool nameOurs = IsOurs(Path.GetFileNameWithoutExtension(lnk));
                    // подчищаем только наши: по цели или по имени ярлыка
                    if (targetOurs || nameOurs)
                    {
                        try { File.Delete(lnk); } catch { }
                    }
                }
            }
            catch { }
        }

        private static string ResolveShortcutTarget(string lnkPath)
        {
            // The shortcut is read by late binding on the WScript.Shell COM object. CreateShortcut
            // on an existing .lnk loads it, and TargetPath is then read from it.
            object shell = null; object sc = null;
            try
            {
                var t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return "";
                shell = Activator.CreateInstance(t);
                sc = t.InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                if (sc == null) return "";
                return sc.GetType().InvokeMember("TargetPath",
                    System.Reflection.BindingFlags.GetProperty, null, sc, null) as string ?? "";
            }
            catch { return ""; }
            finally
            {
                // Both COM objects are released on every path, and each release is guarded on its
                // own.
                try { if (sc != null) Marshal.FinalReleaseComObject(sc); } catch { }
                try { if (shell != null) Marshal.FinalReleaseComObject(shell); } catch { }
            }
        }

        private static bool IsOurs(string s)
        {
            // This is a case-insensitive substring test for either spelling, so a null string
            // gives false. For example, "D:\MihomoLauncher-old\x.exe" matches.
            return (s ?? "").IndexOf(ValueName, StringComparison.OrdinalIgnoreCase) >= 0
                || (s ?? "").IndexOf("Mihomo Launcher", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string StripQuotes(string s)
        {
            s = (s ?? "").Trim();
            // For example, "C:\A B\app.exe" --autostart becomes C:\A B\app.exe. An opening quote
            // with no closing quote leaves the trimmed string unchanged.
            if (s.StartsWith("\"")) { int e = s.IndexOf('"', 1); if (e > 0) return s.Substring(1, e - 1); }
            return s;
        }

        private static bool PathsEqual(string a, string b)
        {
            // An empty side never equals anything, even another empty one.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // GetFullPath resolves relative parts, and the trailing backslash is removed. If
            // either path is invalid and throws, a plain case-insensitive comparison is used
            // instead.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }
    }
}
