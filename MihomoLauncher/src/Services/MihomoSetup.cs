/*
 * Manages how the launcher starts, stops and checks the mihomo engine on Windows. It prefers a
 * LocalSystem service and falls back to three Task Scheduler tasks: the engine, a forced stop and
 * a firewall sync. Nearly every public entry first calls IsServiceInstalled, then uses either
 * ServiceController custom commands or schtasks.exe and the late-bound Schedule.Service COM
 * object. InstallElevated writes the task XML files and a batch script into a fresh temp folder
 * and runs them once with elevation; the tasks are registered only when the service could not be.
 * Stopping escalates step by step and polls the process list between steps. The shared state is a
 * one-shot flag for rescuing a hung service and a ShuttingDown flag that is set elsewhere.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Автозапуск движка mihomo. Основной способ — встроенный сервис
    /// «MihomoLauncherEngine» (одна команда БЕЗ запроса прав на каждое
    /// действие). Если сервис не поставлен — старый путь через задачу
    /// планировщика с запросом прав.
    /// </summary>
    public static class MihomoSetup
    {
        /// <summary>
        /// The schtasks argument strings below repeat these task names as literals, so renaming a
        /// task means changing both the constant and every literal.
        /// </summary>
        public const string TaskName = "MihomoLauncher_mihomo";
        public const string StopTaskName = "MihomoLauncher_stop";
        public const string FirewallTaskName = "MihomoLauncher_fw";
        /// <summary>
        /// Passed as the only argument of the firewall task, so the launcher run by that task can
        /// tell it was started for a firewall sync.
        /// </summary>
        public const string FirewallSyncArg = "--firewall-sync";

        // Системная служба движка.
        public const string ServiceName = "MihomoLauncherEngine";
        public const string ServiceExeName = "service.exe";
        /// <summary>
        /// Custom codes sent through ServiceController.ExecuteCommand; they must stay in the
        /// 128–255 range that Windows allows for user-defined service controls.
        /// </summary>
        private const int SvcCmdStartEngine = 130;
        private const int SvcCmdKillEngines = 132;
        private const int SvcCmdFirewallSync = 133;
        private const int SvcCmdKillEnginesAnyPath = 134;
        /// <summary>
        /// Applied both by NativeService.Create during migration and by sc sdset in the install
        /// batch, so both ways of creating the service end with the same permissions.
        /// </summary>
        private const string ServiceSddl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPWPLOCRRC;;;AU)";

        /// <summary>
        /// Set once by EnsureNotHung and never reset, so the elevated kill of a hung service is
        /// offered at most once per launcher process; later waits for StopPending also shrink to
        /// zero seconds.
        /// </summary>
        private static bool _rescueTried;
        /// <summary>
        /// Read by EnsureNotHung so that no elevation prompt appears while the launcher is exiting;
        /// volatile so a write from another thread is seen without locking.
        /// </summary>
        public static volatile bool ShuttingDown;

        /// Секрет REST-API движка (Authorization: Bearer). Создаётся один раз и
        /// хранится с остальными настройками: так переустановка/восстановление
        /// задачи не рвёт связь панели с движком.
        public static bool EnsureSecret(AppConfig cfg)
        {
            // Returns true only when a new secret was generated, which tells the caller the config
            // must be saved; an existing secret is always kept.
            if (cfg == null) return false;
            if (!string.IsNullOrEmpty(cfg.MihomoSecret)) return false;
            // 24 random bytes encode to exactly 32 Base64 characters with no padding. Removing '+'
            // and '/' leaves only letters and digits, so the secret can be shorter: two '+'
            // characters give 30.
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            cfg.MihomoSecret = Convert.ToBase64String(bytes)
                .Replace("+", "").Replace("/", "").Replace("=", "");
            return true;
        }

        /// <summary>
        /// schtasks writes console text in the OEM code page, so decoding with it keeps localized
        /// messages readable; if the code page cannot be loaded, Encoding.Default is used.
        /// </summary>
        private static Encoding OemEncoding()
        {
            try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch { return Encoding.Default; }
        }

        /// Запуск schtasks.exe: вывод и код завершения, при зависании — -1.
        private static int RunSchtasks(string args, out string output, bool unicode = false)
        {
            output = "";
            try
            {
                // Shell execution is off because output redirection requires it; no window is
                // shown.
                var psi = new ProcessStartInfo("schtasks.exe", args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                // Standard output is read as UTF-16 only when the caller asks for it; standard
                // error always uses the OEM code page.
                psi.StandardOutputEncoding = unicode ? Encoding.Unicode : OemEncoding();
                psi.StandardErrorEncoding = OemEncoding();
                using (var p = Process.Start(psi))
                {
                    if (p == null) return -1;
                    // ReadToEnd returns only when schtasks closes its streams, so the 8-second
                    // wait covers just the time after that.
                    string so = p.StandardOutput.ReadToEnd(), se = p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(8000))
                    {
                        try { p.Kill(); } catch { }
                        return -1;
                    }
                    // Standard output is preferred, and standard error is used only when it is
                    // empty, so a failure that writes only to stderr still gives the caller a
                    // message.
                    output = (so ?? "").Trim();
                    if (output.Length == 0) output = (se ?? "").Trim();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as schtasks failing to start, is reported as -1 with its
                // message, the same code a timeout gives.
                output = ex.Message;
                return -1;
            }
        }

        /// Запустить движок: через службу, иначе — задачей планировщика.
        public static bool RunTask()
        {
            // With the service present, the scheduler is never touched, even if old tasks are
            // still registered.
            if (IsServiceInstalled()) return SendServiceCommand(SvcCmdStartEngine, "запуск движка");
            string o;
            int code = RunSchtasks("/Run /TN \"MihomoLauncher_mihomo\"", out o);
            // Only exit code 0 counts as success. The log call is wrapped so that a logging
            // failure cannot change the result.
            if (code != 0) { try { Log.Info("schtasks /Run → код " + code + (o.Length > 0 ? ": " + o : "")); } catch { } }
            return code == 0;
        }

        /// Короткое состояние задачи/службы для диагностики: состояние и код
        /// последнего завершения.
        public static string TaskState()
        {
            // With the service installed, its status replaces the task details.
            if (IsServiceInstalled()) return ServiceState();
            object svc = null, folder = null, td = null;
            try
            {
                // Schedule.Service is used through late binding and reflection, so no interop
                // assembly is needed; a null type means the scheduler COM class is not registered.
                var t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) return "задача: планировщик недоступен";
                svc = Activator.CreateInstance(t);
                // Connect with four missing arguments connects to the local machine as the current
                // user.
                t.InvokeMember("Connect", System.Reflection.BindingFlags.InvokeMethod, null, svc,
                    new object[] { Type.Missing, Type.Missing, Type.Missing, Type.Missing });
                // "\\" is the root task folder, where all three tasks of this class are
                // registered.
                folder = t.InvokeMember("GetFolder", System.Reflection.BindingFlags.InvokeMethod, null, svc, new object[] { "\\" });
                td = folder.GetType().InvokeMember("GetTask", System.Reflection.BindingFlags.InvokeMethod, null, folder, new object[] { TaskName });
                int state = Convert.ToInt32(td.GetType().InvokeMember("State", System.Reflection.BindingFlags.GetProperty, null, td, null));
                long res = Convert.ToInt64(td.GetType().InvokeMember("LastTaskResult", System.Reflection.BindingFlags.GetProperty, null, td, null));
                DateTime lastRun = Convert.ToDateTime(td.GetType().InvokeMember("LastRunTime", System.Reflection.BindingFlags.GetProperty, null, td, null));
                // LastTaskResult is masked to 32 bits so a negative HRESULT prints as unsigned
                // hex: -2147024891 becomes 0x80070005.
                return "задача: состояние=" + StateName(state) + ", последний результат=0x" + (res & 0xFFFFFFFFL).ToString("X") +
                       ", последний запуск=" + lastRun.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception ex) { return "задача: состояние прочитать не удалось (" + ex.Message + ")"; }
            finally
            {
                // The three COM objects are released in reverse order of creation, each guarded so
                // that one failure does not skip the others.
                try { if (td != null) Marshal.FinalReleaseComObject(td); } catch { }
                try { if (folder != null) Marshal.FinalReleaseComObject(folder); } catch { }
                try { if (svc != null) Marshal.FinalReleaseComObject(svc); } catch { }
            }
        }
        private static string StateName(int s)
        {
            // Maps Task Scheduler state values 0–4 to text. LegacyTaskQueued searches for the "в
            // очереди" string, so that text must not change. Other values are printed as plain
            // numbers.
            switch (s) { case 0: return "неизвестно"; case 1: return "отключена"; case 2: return "в очереди";
                         case 3: return "готова"; case 4: return "выполняется"; default: return s.ToString(); }
        }

        /// <summary>
        /// Quotes are left alone because every value escaped here goes into element text and never
        /// into an attribute.
        /// </summary>
        private static string XmlEscape(string s)
        {
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Doubling % stops cmd from expanding environment variables inside paths written into the
        /// batch file; other cmd special characters pass through unchanged.
        /// </summary>
        private static string BatchEscape(string s)
        {
            return (s ?? "").Replace("%", "%%");
        }

        /// Остановить движок: через службу, иначе — schtasks /End.
        public static void EndTask()
        {
            // StopService stops the service and, if needed, the engine, so schtasks /End is
            // skipped on this path.
            if (IsServiceInstalled())
            {
                StopService();
                return;
            }
            string o;
            // The exit code is ignored; ForceStopEngine checks the process list afterwards to
            // decide whether to escalate.
            RunSchtasks("/End /TN \"MihomoLauncher_mihomo\"", out o);
        }

        /// Убить движки, оставшиеся от прошлого запуска (тот же exe, а если путь
        /// процесса не прочитать — процесс blockerPid).
        public static int KillLeftoverEngines(AppConfig cfg, int blockerPid = 0)
        {
            // Without a configured engine path, or when no file name can be taken from it, nothing
            // is killed and 0 is returned.
            string exe = (cfg?.MihomoExePath ?? "").Trim();
            if (exe.Length == 0) return 0;
            string procName;
            try { procName = Path.GetFileNameWithoutExtension(exe); } catch { return 0; }
            if (string.IsNullOrEmpty(procName)) return 0;

            Process[] found;
            // Matching by file name also finds copies started from other folders; the loop below
            // filters them.
            try { found = Process.GetProcessesByName(procName); }
            catch { return 0; }

            int killed = 0;
            foreach (var p in found)
            {
                try
                {
                    var img = PortGuard.ImagePath(p.Id);
                    // A readable image path must equal the configured exe, ignoring case. When the
                    // path cannot be read, the process counts only if it is blockerPid, so foreign
                    // processes with the same name survive.
                    bool mine = img.Length > 0
                        ? string.Equals(img, exe, StringComparison.OrdinalIgnoreCase)
                        : (blockerPid > 0 && p.Id == blockerPid); // чужой процесс по тому же порту
                    // HasExited skips a process that ended between enumeration and this check, so
                    // it is neither killed nor counted.
                    if (!mine || p.HasExited) continue;
                    p.Kill();
                    // Waits at most 3 s per process, and the kill is counted even if that wait
                    // times out.
                    p.WaitForExit(3000);
                    killed++;
                    Log.Info("Остановлен движок, оставшийся от прошлого запуска: PID " + p.Id + ".");
                }
                catch (Exception ex)
                {
                    // Any failure for one process is logged and the loop moves on to the next.
                    Log.Info("Движок от прошлого запуска (PID " + p.Id + ") остановить не удалось — он запущен с правами администратора: " + ex.Message);
                }
                finally
                {
                    // Every Process object from GetProcessesByName is disposed, including the
                    // skipped ones.
                    try { p.Dispose(); } catch { }
                }
            }
            return killed;
        }

        /// <summary>Из установленной задачи MihomoLauncher_mihomo: исполняемый файл и аргументы.</summary>
        public static bool InstalledTaskCommand(out string exe, out string arguments)
        {
            return TaskCommand(TaskName, out exe, out arguments);
        }

        /// <summary>
        /// Reads the registered XML of any task in the root folder and extracts the first Command
        /// and Arguments. It returns true only for a non-empty Command; a missing scheduler, a
        /// missing task (GetTask throws) or empty XML all give false.
        /// </summary>
        public static bool TaskCommand(string taskName, out string exe, out string arguments)
        {
            exe = "";
            arguments = "";
            object svc = null, folder = null, td = null;
            try
            {
                var t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) return false;
                svc = Activator.CreateInstance(t);
                t.InvokeMember("Connect", System.Reflection.BindingFlags.InvokeMethod, null, svc,
                    new object[] { Type.Missing, Type.Missing, Type.Missing, Type.Missing });
                folder = t.InvokeMember("GetFolder", System.Reflection.BindingFlags.InvokeMethod, null,
                    svc, new object[] { "\\" });
                td = folder.GetType().InvokeMember("GetTask", System.Reflection.BindingFlags.InvokeMethod, null,
                    folder, new object[] { taskName });
                // The definition's XmlText is parsed with FirstTag regexes rather than with an XML
                // parser.
                var def = td.GetType().InvokeMember("Definition", System.Reflection.BindingFlags.GetProperty, null, td, null);
                string xml = (Convert.ToString(def.GetType().InvokeMember("XmlText", System.Reflection.BindingFlags.GetProperty, null, def, null))) ?? "";
                if (xml.Length == 0) return false;
                exe = FirstTag(xml, "Command");
                arguments = FirstTag(xml, "Arguments");
                return exe.Length > 0;
            }
            catch (Exception ex)
            {
                try { Log.Error("InstalledTaskCommand", ex); } catch { }
                return false;
            }
            finally
            {
                if (td != null) Marshal.ReleaseComObject(td);
                if (folder != null) Marshal.ReleaseComObject(folder);
                if (svc != null) Marshal.ReleaseComObject(svc);
            }
        }

        /// Рабочая папка из установленной задачи (-d "..."), или null.
        public static string InstalledTaskWorkDir()
        {
            string exe, args;
            if (!InstalledTaskCommand(out exe, out args)) return null;
            // Matches only the quoted form -d "..." that InstallElevated writes; an unquoted -d,
            // or none at all, gives null.
            var m = System.Text.RegularExpressions.Regex.Match(args, "-d\\s+\"([^\"]+)\"");
            if (!m.Success) return null;
            return m.Groups[1].Value;
        }

        /// True, если установленная задача запускает тот же файл и папку, что
        /// сейчас в конфиге.
        public static bool TaskMatchesConfig(AppConfig cfg, out string reason)
        {
            reason = "";
            // With the service installed, the check is made against the service's ImagePath
            // instead of the task.
            if (IsServiceInstalled()) return
                ServiceMatchesConfig(cfg, out reason);
            string exe, args;
            // A task that cannot be read counts as matching, so a missing task is never reported
            // as a mismatch.
            if (!InstalledTaskCommand(out exe, out args)) return true;
            string wantExe = (cfg?.MihomoExePath ?? "").Trim();
            string wantDir = AppConfigStore.ResolveMihomoWorkDir(cfg);
            var m = System.Text.RegularExpressions.Regex.Match(args, "-d\\s+\"([^\"]+)\"");
            string haveDir = m.Success ? m.Groups[1].Value : "";
            // An empty configured exe skips the exe check, and the folder is compared only when
            // the task has a -d argument. For example, a task folder "C:\m\" and a configured
            // "c:\M" match.
            if (wantExe.Length > 0 && !SamePath(exe, wantExe)) { reason = "exe задачи=" + exe + " ожидается=" + wantExe; return false; }
            if (haveDir.Length > 0 && !SamePath(haveDir, wantDir)) { reason = "workdir задачи=" + haveDir + " ожидается=" + wantDir; return false; }
            return true;
        }

        private static string FirstTag(string xml, string tag)
        {
            // Non-greedy, Singleline matching returns the first element's text even when it spans
            // lines; the entities are then decoded in the order below.
            var m = System.Text.RegularExpressions.Regex.Match(xml, "<" + tag + ">(.*?)</" + tag + ">",
                System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!m.Success) return "";
            // "&amp;" is replaced last, so "&amp;lt;" becomes "&lt;" and not "<".
            return m.Groups[1].Value.Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&lt;", "<")
                .Replace("&gt;", ">").Replace("&amp;", "&").Trim();
        }

        private static bool SamePath(string a, string b)
        {
            // Only surrounding whitespace and trailing backslashes are removed before a
            // case-insensitive compare, so "C:\x\" equals "c:\X"; forward slashes, relative parts
            // and short names are not normalized.
            return string.Equals((a ?? "").Trim().TrimEnd('\\'), (b ?? "").Trim().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsTaskInstalled()
        {
            // An installed service counts as an installed engine task, so callers do not reinstall
            // the tasks.
            if (IsServiceInstalled()) return true;
            string o;
            return RunSchtasks("/Query /TN \"MihomoLauncher_mihomo\"", out o) == 0;
        }

        /// <summary>
        /// The stop task runs taskkill /F /IM as the LocalSystem SID. It kills every process with
        /// the engine's image name, in any folder. Parallel instances are allowed, and each run is
        /// limited to one minute.
        /// </summary>
        public static string BuildStopTaskXml(string engineExeName)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
"<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
"  <RegistrationInfo><SecurityDescriptor>D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)</SecurityDescriptor></RegistrationInfo>\r\n" +
"  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n" +
"  <Settings>\r\n" +
"    <MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy>\r\n" +
"    <AllowHardTerminate>true</AllowHardTerminate>\r\n" +
"    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n" +
"    <Enabled>true</Enabled>\r\n" +
"    <Hidden>false</Hidden>\r\n" +
"    <ExecutionTimeLimit>PT1M</ExecutionTimeLimit>\r\n" +
"    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
"    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
"  </Settings>\r\n" +
"  <Actions Context=\"Author\"><Exec><Command>" + XmlEscape(Path.Combine(Environment.SystemDirectory, "taskkill.exe")) + "</Command><Arguments>/F /IM \"" + XmlEscape(engineExeName ?? "") + "\"</Arguments></Exec></Actions>\r\n" +
"</Task>\r\n";
        }

        public static bool IsStopTaskInstalled()
        {
            // An installed service also counts here, because ForceStopEngine uses the service's
            // kill commands instead of this task.
            if (IsServiceInstalled()) return true;
            string o;
            return RunSchtasks("/Query /TN \"MihomoLauncher_stop\"", out o) == 0;
        }

        /// <summary>
        /// The firewall task runs the given launcher with FirewallSyncArg as LocalSystem. The Queue
        /// policy runs overlapping requests one after another, and each run is limited to two
        /// minutes.
        /// </summary>
        public static string BuildFirewallTaskXml(string launcherExe)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
"<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
"  <RegistrationInfo><SecurityDescriptor>D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)</SecurityDescriptor></RegistrationInfo>\r\n" +
"  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n" +
"  <Settings>\r\n" +
"    <MultipleInstancesPolicy>Queue</MultipleInstancesPolicy>\r\n" +
"    <AllowHardTerminate>true</AllowHardTerminate>\r\n" +
"    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n" +
"    <Enabled>true</Enabled>\r\n" +
"    <Hidden>false</Hidden>\r\n" +
"    <ExecutionTimeLimit>PT2M</ExecutionTimeLimit>\r\n" +
"    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
"    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
"  </Settings>\r\n" +
"  <Actions Context=\"Author\"><Exec><Command>" + XmlEscape(launcherExe ?? "") + "</Command><Arguments>" + FirewallSyncArg + "</Arguments></Exec></Actions>\r\n" +
"</Task>\r\n";
        }

        public static bool IsFirewallTaskInstalled()
        {
            // The service handles firewall sync through SvcCmdFirewallSync, so it counts as the
            // installed helper.
            if (IsServiceInstalled()) return true;
            string o;
            return RunSchtasks("/Query /TN \"MihomoLauncher_fw\"", out o) == 0;
        }

        /// Синхронизация брандмауэра: через службу, иначе — задачей планировщика.
        public static bool RunFirewallTask()
        {
            // The result means only that the command was delivered or the task was started; the
            // sync result is not observed here.
            if (IsServiceInstalled()) return SendServiceCommand(SvcCmdFirewallSync, "синхронизация брандмауэра");
            string o;
            int code = RunSchtasks("/Run /TN \"MihomoLauncher_fw\"", out o);
            if (code != 0) { try { Log.Info("Брандмауэр: задача не запустилась, код " + code + (o.Length > 0 ? ": " + o : "")); } catch { } }
            return code == 0;
        }

        public static string LauncherExePath()
        {
            try
            {
                // MainModule can throw or return null for some process states; in that case the
                // path is built from the install root.
                var p = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(p)) return p;
            }
            catch { }
            return VersionInfo.LauncherExeIn(VersionInfo.InstallRoot);
        }

        /// True, если помощник брандмауэра (служба или задача) запускает этот же лончер.
        public static bool FirewallTaskMatchesExe()
        {
            string exe, args;
            if (IsServiceInstalled())
            {
                // The service is compared through its --launcher argument; a missing argument
                // counts as a match.
                string svcArg = ImageArg(ServiceImagePath(), "launcher");
                return svcArg.Length == 0 || VersionInfo.SameLauncher(svcArg, LauncherExePath());
            }
            // No firewall task gives false, but a task that exists and cannot be read gives true,
            // the same lenient rule as TaskMatchesConfig.
            if (!IsFirewallTaskInstalled()) return false;
            if (!TaskCommand(FirewallTaskName, out exe, out args)) return true;
            return VersionInfo.SameLauncher(exe, LauncherExePath());
        }

        /// Начать движок с чистого листа: остановить задачу и оставшийся процесс, потом
        /// запустить заново.
        public static void StartEngineAlone(AppConfig cfg)
        {
            // The result of ForceStopEngine is ignored, so RunTask runs even if an old engine
            // survived.
            ForceStopEngine(cfg);
            RunTask();
        }

        /// Сколько процессов движка сейчас запущено (для статуса и смены режима).
        public static int CountEngines(AppConfig cfg)
        {
            // Counts every process with the engine's file name from any folder, unlike
            // KillLeftoverEngines; any failure gives 0.
            string exe = (cfg?.MihomoExePath ?? "").Trim();
            if (exe.Length == 0) return 0;
            try
            {
                string procName = Path.GetFileNameWithoutExtension(exe);
                if (string.IsNullOrEmpty(procName)) return 0;
                var arr = Process.GetProcessesByName(procName);
                foreach (var p in arr) try { p.Dispose(); } catch { }
                return arr.Length;
            }
            catch { return 0; }
        }

        /// Остановить движок принудительно и убедиться, что его нет.
        public static bool ForceStopEngine(AppConfig cfg, int blockerPid = 0)
        {
            // Escalates until no process with the engine's name is left. The steps are a normal
            // stop (wait 2.5 s), killing own leftovers (1 s), then the service's two kill commands
            // (5 s each) or the stop task (5 s). It returns true as soon as the name disappears.
            string exe = (cfg?.MihomoExePath ?? "").Trim();
            if (exe.Length == 0) return false;
            string procName;
            try { procName = Path.GetFileNameWithoutExtension(exe); } catch { return false; }
            if (string.IsNullOrEmpty(procName)) return false;
            EndTask();
            if (WaitEngineGone(procName, 2500)) return true;
            // This kill runs with the launcher's own rights, so an engine started by SYSTEM
            // usually survives it and falls through to the steps below.
            KillLeftoverEngines(cfg, blockerPid);
            if (WaitEngineGone(procName, 1000)) return true;
            // Command 132 is sent first; command 134 follows only if a same-named process is still
            // alive after 5 s.
            if (IsServiceInstalled())
            {
                SendServiceCommand(SvcCmdKillEngines, "принудительная остановка движка");
                if (WaitEngineGone(procName, 5000)) { Log.Info("Движок остановлен принудительно (служба " + ServiceName + ")."); return true; }
                SendServiceCommand(SvcCmdKillEnginesAnyPath, "остановка копий движка из других папок");
                if (WaitEngineGone(procName, 5000)) { Log.Info("Движок остановлен принудительно: мешала копия " + procName + " из другой папки (служба " + ServiceName + ")."); return true; }
                Log.Info("Движок не остановился даже принудительно — процесс " + procName + " ещё жив.");
                return false;
            }
            // Without the service or the stop task, no step with administrator rights is left.
            if (!IsStopTaskInstalled())
            {
                Log.Info("Движок не остановить: задача принудительной остановки не установлена (нужна переустановка движка — она регистрируется в ней).");
                return false;
            }
            string o;
            int code = RunSchtasks("/Run /TN \"MihomoLauncher_stop\"", out o);
            // A failed start is only logged; the wait below still runs because the engine may exit
            // anyway.
            if (code != 0) Log.Info("Задача принудительной остановки не запустилась: код " + code + (o.Length > 0 ? " " + o : ""));
            if (WaitEngineGone(procName, 5000)) { Log.Info("Движок остановлен принудительно (задача MihomoLauncher_stop)."); return true; }
            Log.Info("Движок не остановился даже принудительно — процесс " + procName + " ещё жив.");
            return false;
        }

        /// <summary>
        /// Polls every 200 ms and always checks at least once, even with a zero timeout; an
        /// interrupted sleep ends the wait as a failure.
        /// </summary>
        private static bool WaitEngineGone(string processName, int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                if (EngineGone(processName)) return true;
                if (DateTime.UtcNow >= deadline) return false;
                try { System.Threading.Thread.Sleep(200); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Any process with that name, from any folder, counts as alive; failing to enumerate
        /// processes also counts as alive, so callers keep escalating.
        /// </summary>
        private static bool EngineGone(string processName)
        {
            try
            {
                var arr = Process.GetProcessesByName(processName);
                foreach (var p in arr) try { p.Dispose(); } catch { }
                return arr.Length == 0;
            }
            catch { return false; }
        }

        // ---- установка/перерегистрация задачи ----

        public static bool InstallElevated(AppConfig cfg, out string error)
        {
            error = "";
            try
            {
                // A null cfg throws here and is returned as the exception message by the general
                // catch.
                var exe = (cfg.MihomoExePath ?? "").Trim();
                if (exe.Length == 0 || !File.Exists(exe)) { error = Loc.T("Svc_MihomoExeNotFound"); return false; }
                var workDir = AppConfigStore.ResolveMihomoWorkDir(cfg);

                // The work folder is created before any task or service refers to it.
                Directory.CreateDirectory(workDir);

                var setupDir = NewSetupDir();
                var xmlPath = Path.Combine(setupDir, "mihomolauncher_mihomo_task.xml");
                // IgnoreNew makes a /Run during an active run start nothing new; PT0S removes the
                // time limit, so the engine can run indefinitely under SYSTEM with -d pointing at
                // the work folder.
                string xml =
"<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
"<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
"  <RegistrationInfo><SecurityDescriptor>D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)</SecurityDescriptor></RegistrationInfo>\r\n" +
"  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n" +
"  <Settings>\r\n" +
"    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n" +
"    <AllowHardTerminate>true</AllowHardTerminate>\r\n" +
"    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n" +
"    <Enabled>true</Enabled>\r\n" +
"    <Hidden>false</Hidden>\r\n" +
"    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\r\n" +
"    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
"    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
"  </Settings>\r\n" +
"  <Actions Context=\"Author\"><Exec><Command>" + XmlEscape(exe) + "</Command><Arguments>-d \"" + XmlEscape(workDir) + "\"</Arguments></Exec></Actions>\r\n" +
"</Task>\r\n";
                // Written as UTF-16 to match the encoding declared in the XML header, which
                // schtasks /XML expects.
                File.WriteAllText(xmlPath, xml, Encoding.Unicode);

                string stopXmlPath = Path.Combine(setupDir, "mihomolauncher_stop_task.xml");
                // The stop task receives only the engine's file name, because taskkill /IM matches
                // by image name.
                File.WriteAllText(stopXmlPath, BuildStopTaskXml(Path.GetFileName(exe)), Encoding.Unicode);

                string fwXmlPath = Path.Combine(setupDir, "mihomolauncher_fw_task.xml");
                // The firewall task points at the launcher that is running now, which
                // FirewallTaskMatchesExe later compares against.
                File.WriteAllText(fwXmlPath, BuildFirewallTaskXml(LauncherExePath()), Encoding.Unicode);

                var batPath = Path.Combine(setupDir, "mihomolauncher_mihomo_setup.bat");
                // The script first ends and deletes the old tasks and kills the engine by name.
                // The service fragment then sets SVC_OK. On success it jumps to done; otherwise it
                // creates the stop and firewall tasks quietly, the engine task with visible
                // output, and starts it. The exit code comes from that last /Run.
                string bat =
"@echo off\r\n" +
"chcp 65001 >nul\r\n" +
"schtasks /End /TN \"MihomoLauncher_mihomo\" >nul 2>&1\r\n" +
"schtasks /Delete /TN \"MihomoLauncher_mihomo\" /F >nul 2>&1\r\n" +
"taskkill /F /IM \"" + BatchEscape(Path.GetFileName(exe)) + "\" >nul 2>&1\r\n" +
"schtasks /Delete /TN \"MihomoLauncher_stop\" /F >nul 2>&1\r\n" +
"schtasks /Delete /TN \"MihomoLauncher_fw\" /F >nul 2>&1\r\n" +
ServiceInstallBatch(exe, workDir) +
"if \"%SVC_OK%\"==\"1\" goto done\r\n" +
"schtasks /Create /TN \"MihomoLauncher_stop\" /XML \"" + BatchEscape(stopXmlPath) + "\" /F >nul 2>&1\r\n" +
"schtasks /Create /TN \"MihomoLauncher_fw\" /XML \"" + BatchEscape(fwXmlPath) + "\" /F >nul 2>&1\r\n" +
"schtasks /Create /TN \"MihomoLauncher_mihomo\" /XML \"" + BatchEscape(xmlPath) + "\" /F\r\n" +
"schtasks /Run /TN \"MihomoLauncher_mihomo\"\r\n" +
"exit /b %errorlevel%\r\n" +
":done\r\n" +
"exit /b 0\r\n";
                // UTF-8 without a BOM, together with chcp 65001, lets cmd read non-ASCII paths; a
                // BOM would corrupt the first line the way cmd reads it.
                File.WriteAllText(batPath, bat, new UTF8Encoding(false));

                // The runas verb shows the UAC prompt and works only with UseShellExecute, which
                // also means no output can be redirected.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe", Arguments = "/c \"" + batPath + "\"",
                    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) { error = Loc.T("Svc_SetupStartFailed"); return false; }
                    // Waits at most 20 s, and the exit code is not read; success is judged by
                    // checking what got installed.
                    p.WaitForExit(20000);
                }
                Log.Info("Настройка движка: " + (IsServiceInstalled() ? "служба " + ServiceName + "." : "задачи планировщика (службу зарегистрировать не удалось)."));
                // The batch creates the service but does not start it, so the engine is started
                // here through the service command; on the task path the batch has already run the
                // task.
                if (IsServiceInstalled()) RunTask();
                return IsTaskInstalled();
            }
            catch (Win32Exception wex) when (wex.NativeErrorCode == 1223)
            {
                error = Loc.T("Svc_SetupCancelledNeedAdmin");
                return false;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// Новая папка со случайным именем во временном каталоге для файлов установки.
        private static string NewSetupDir()
        {
            // Dots are removed from the random name; this folder and its files are not deleted
            // here.
            string dir = Path.Combine(Path.GetTempPath(), "mihomolauncher_" + Path.GetRandomFileName().Replace(".", ""));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // ---- системная служба движка ----

        /// service.exe — в папке Data установки или в её корне.
        public static string ServiceExePath()
        {
            // The Data subfolder is checked first, then the install root. If neither file exists
            // the Data path is still returned, so callers' File.Exists checks fail as expected.
            string inData = Path.Combine(VersionInfo.InstallRoot, "Data", ServiceExeName);
            if (File.Exists(inData)) return inData;
            string inRoot = Path.Combine(VersionInfo.InstallRoot, ServiceExeName);
            return File.Exists(inRoot) ? inRoot : inData;
        }

        public static bool IsServiceInstalled()
        {
            // Reading Status throws when the service does not exist; any exception, including a
            // refused access, is treated as not installed.
            try { using (var sc = new ServiceController(ServiceName)) { var s = sc.Status; return true; } }
            catch { return false; }
        }

        private static string ServiceImagePath()
        {
            try
            {
                // The raw registry value is read without expanding environment names, because the
                // quoted --engine/--workdir/--launcher arguments are parsed out of it.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName))
                    return Convert.ToString(k?.GetValue("ImagePath", "",
                        RegistryValueOptions.DoNotExpandEnvironmentNames)) ?? "";
            }
            catch { return ""; }
        }

        private static string ImageArg(string image, string name)
        {
            // Accepts only the quoted form --name "value", and the value may be empty; an unquoted
            // or missing argument gives "".
            var m = System.Text.RegularExpressions.Regex.Match(image ?? "", "--" + name + "\\s+\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        private static string ImageExe(string image)
        {
            // Takes the quoted path at the start of the image as the service executable; an
            // unquoted path gives "".
            var m = System.Text.RegularExpressions.Regex.Match(image ?? "", "^\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        public static bool ServiceMatchesConfig(AppConfig cfg, out string reason)
        {
            reason = "";
            string image = ServiceImagePath();
            // An unreadable or empty ImagePath counts as matching, so it is never treated as a
            // mismatch.
            if (image.Length == 0) return true;
            // Each row is a label, the value from ImagePath and the expected value. A row is
            // skipped when nothing is expected or SamePath agrees. For example,
            // "C:\Mihomo\mihomo.exe" and "c:\mihomo\mihomo.exe\" pass. The launcher row
            // additionally accepts VersionInfo.SameLauncher equivalence.
            foreach (var row in new[] { new[] { ServiceExeName, ImageExe(image), ServiceExePath() },
                                   new[] { "exe", ImageArg(image, "engine"), (cfg?.MihomoExePath ?? "").Trim() },
                                   new[] { "workdir", ImageArg(image, "workdir"), AppConfigStore.ResolveMihomoWorkDir(cfg) },
                                   new[] { "launcher", ImageArg(image, "launcher"), LauncherExePath() } })
            {
                if (row[2].Length == 0 || SamePath(row[1], row[2])) continue;
                if (row[0] == "launcher" && VersionInfo.SameLauncher(row[1], row[2])) continue;
                reason = row[0] + " службы=" + row[1] + " ожидается=" + row[2];
                return false;
            }
            return true;
        }

        /// Выход из лончера: движок остановить через службу.
        public static void StopServiceOnExit()
        {
            // With scheduler tasks only, this does nothing, so an engine started by a task keeps
            // running after the launcher exits.
            if (IsServiceInstalled()) StopService();
        }

        public static bool ServiceRunning()
        {
            // Any failure, including a missing service, counts as not running.
            try { using (var sc = new ServiceController(ServiceName)) return sc.Status == ServiceControllerStatus.Running; }
            catch { return false; }
        }

        public static string ServiceState()
        {
            try { using (var sc = new ServiceController(ServiceName)) return "служба: состояние=" + sc.Status; }
            catch (Exception ex) { return "служба: состояние прочитать не удалось (" + ex.Message + ")"; }
        }

        /// Послать службе пользовательскую команду (при необходимости запустив её);
        /// до двух попыток, неудача — в лог.
        private static bool SendServiceCommand(int command, string what)
        {
            // Two attempts in all, but a service hung in StopPending ends the loop at once without
            // a retry.
            string lastDetail = "";
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    using (var sc = new ServiceController(ServiceName))
                    {
                        if (!EnsureNotHung(sc))
                        {
                            lastDetail = "служба зависла при остановке";
                            break;
                        }
                        // Only Stopped triggers Start. Other states just wait up to 15 s for
                        // Running, and a timeout throws into the catch, which leads to the second
                        // attempt.
                        if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                        // True means the control code was delivered, not that the service finished
                        // the action.
                        sc.ExecuteCommand(command);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // The inner exception is preferred because it usually holds the real Win32
                    // cause.
                    lastDetail = ex.InnerException?.Message ?? ex.Message;
                }
            }
            try { Log.Info("Служба движка: " + what + " не удалось — " + lastDetail); } catch { }
            return false;
        }

        /// Остановить службу; если после этого движок ещё жив — попросить службу его убить.
        private static void StopService(bool rescueHung = true)
        {
            try
            {
                string imageArg;
                using (var sc = new ServiceController(ServiceName))
                {
                    // Refresh is needed because ServiceController caches the status from the
                    // moment it was created.
                    sc.Refresh();
                    // Stop is skipped when the service is already stopped or stopping, since a
                    // second stop request is not needed.
                    if (sc.Status != ServiceControllerStatus.Stopped &&
                        sc.Status != ServiceControllerStatus.StopPending)
                        sc.Stop();
                    if (!EnsureNotHung(sc, rescueHung))
                    {
                        Log.Info("Служба движка: остановить не удалось — служба зависла при остановке.");
                        return;
                    }
                }
                // The engine name comes from the service's --engine argument rather than from the
                // config, so the process the service actually runs is the one checked.
                imageArg = ImageArg(ServiceImagePath(), "engine");
                var procName = imageArg.Length > 0 ? Path.GetFileNameWithoutExtension(imageArg) : "";
                if (procName.Length > 0 && !EngineGone(procName))
                {
                    // SendServiceCommand starts the stopped service to deliver the kill, so on
                    // this path the service can end up running again.
                    SendServiceCommand(SvcCmdKillEngines, "остановка движка");
                    WaitEngineGone(procName, 5000);
                }
            }
            catch (Exception ex)
            {
                try { Log.Info("Служба движка: остановить не удалось — " + (ex.InnerException?.Message ?? ex.Message)); }
                catch { }
            }
        }

        /// Если служба застряла в StopPending — подождать, а затем (один раз)
        /// завершить её процесс с запросом прав администратора.
        private static bool EnsureNotHung(ServiceController sc, bool rescue = true)
        {
            // Only StopPending needs handling; every other state returns true at once.
            sc.Refresh();
            if (sc.Status != ServiceControllerStatus.StopPending) return true;
            // The first time it waits up to 10 s for Stopped; once the rescue has been tried it
            // waits zero seconds.
            if (WaitStopped(sc, _rescueTried ? 0 : 10)) return true;
            // The elevated kill is skipped when the caller disables it, when it was already tried
            // once, or while the launcher is shutting down.
            if (!rescue || _rescueTried || ShuttingDown) return false;
            _rescueTried = true;
            Log.Info("Служба движка зависла при остановке — завершаю её процесс (запрос прав администратора).");
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c taskkill /F /FI \"SERVICES eq " + ServiceName + "\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                // Waits up to 15 s for the elevated cmd; a null process is simply not waited for.
                using (var p = Process.Start(psi)) p?.WaitForExit(15000);
            }
            catch (Win32Exception wex) when (wex.NativeErrorCode == 1223)
            {
                Log.Info("Служба движка: завершить зависший процесс не дали (отказ в запросе прав).");
                return false;
            }
            catch (Exception ex)
            {
                Log.Info("Служба движка: завершить зависший процесс не удалось — " + ex.Message);
                return false;
            }
            // Gives the service manager another 10 s to report Stopped after the hosting process
            // was killed.
            bool stopped = WaitStopped(sc, 10);
            Log.Info("Служба движка после завершения процесса: " + (stopped ? "остановлена." : "всё ещё не остановлена."));
            return stopped;
        }

        private static bool WaitStopped(ServiceController sc, int seconds)
        {
            // Only the timeout is turned into false; other exceptions, such as a service that
            // disappeared, reach the caller's catch.
            try { sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(seconds)); return true; }
            catch (System.ServiceProcess.TimeoutException) { return false; }
        }

        /// Можно ли перевести движок на службу через задачу брандмауэра: службы ещё нет,
        /// service.exe на месте, а задача запускает этот же лончер.
        public static bool CanMigrateViaFirewallTask()
        {
            // Migration needs no service yet, service.exe on disk, and a readable firewall task
            // that runs this same launcher.
            if (IsServiceInstalled() || !File.Exists(ServiceExePath())) return false;
            string exe, args;
            return TaskCommand(FirewallTaskName, out exe, out args) &&
                   VersionInfo.SameLauncher(exe, LauncherExePath());
        }

        public static bool RunLegacyFirewallTask()
        {
            string o;
            // Runs the firewall task without checking for the service, unlike RunFirewallTask.
            return RunSchtasks("/Run /TN \"MihomoLauncher_fw\"", out o) == 0;
        }

        /// Зарегистрировать службу движка и удалить старые задачи планировщика.
        public static void MigrateToServiceAsSystem()
        {
            // Does nothing if the service already exists or service.exe is missing.
            if (IsServiceInstalled()) return;
            string svc = ServiceExePath();
            if (!File.Exists(svc)) return;

            string engineExe = "", workDir = "";
            string t; string a;
            // The engine path and work folder are taken first from the existing engine task, so
            // the service keeps running what the task ran; the config fills in whatever the task
            // lacks.
            if (InstalledTaskCommand(out t, out a))
            {
                engineExe = t;
                var m = System.Text.RegularExpressions.Regex.Match(a, "-d\\s+\"([^\"]+)\"");
                if (m.Success) workDir = m.Groups[1].Value;
            }
            if (engineExe.Length == 0 || workDir.Length == 0)
            {
                var cfg = AppConfigStore.Load();
                if (engineExe.Length == 0) engineExe = (cfg?.MihomoExePath ?? "").Trim();
                if (workDir.Length == 0) workDir = AppConfigStore.ResolveMihomoWorkDir(cfg);
            }
            // Without any engine path the service is not created and the tasks are left in place.
            if (engineExe.Length == 0) return;

            // Same shape as the binPath in ServiceInstallBatch, so ImageExe and ImageArg can parse
            // it later.
            var image = "\"" + svc + "\" --engine \"" + engineExe + "\" --workdir \"" + workDir + "\" --launcher \"" + LauncherExePath() + "\"";
            string error;
            if (!NativeService.Create(ServiceName, "Mihomo Launcher engine",
                    "Runs the mihomo engine for Mihomo Launcher (torvelio.example).", image, ServiceSddl, out error))
            {
                Log.Info("Перевод движка на службу не удался: " + error);
                return;
            }
            // The old tasks are deleted only after the service was created, so a failed creation
            // leaves the task setup working.
            DeleteTaskQuietly(TaskName);
            DeleteTaskQuietly(StopTaskName);
            DeleteTaskQuietly(FirewallTaskName);
            Log.Info("Движок переведён на службу " + ServiceName + " (без запроса прав, через задачу брандмауэра).");
        }

        /// <summary>
        /// Deletes a root-folder task through COM with flags 0. Every error, including a task that
        /// does not exist, is swallowed.
        /// </summary>
        private static void DeleteTaskQuietly(string name)
        {
            object svc = null, folder = null;
            try
            {
                var t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) return;
                svc = Activator.CreateInstance(t);
                t.InvokeMember("Connect", System.Reflection.BindingFlags.InvokeMethod, null, svc,
                    new object[] { Type.Missing, Type.Missing, Type.Missing, Type.Missing });
                folder = t.InvokeMember("GetFolder", System.Reflection.BindingFlags.InvokeMethod, null, svc, new object[] { "\\" });
                folder.GetType().InvokeMember("DeleteTask", System.Reflection.BindingFlags.InvokeMethod, null, folder, new object[] { name, 0 });
            }
            catch { }
            finally
            {
                try { if (folder != null) Marshal.ReleaseComObject(folder); } catch { }
                try { if (svc != null) Marshal.ReleaseComObject(svc); } catch { }
            }
        }

        /// Имя помощника брандмауэра для сообщений: служба или задача.
        public static string FirewallHelperName()
        {
            if (!IsServiceInstalled()) return "задача " + FirewallTaskName;
            return "служба " + ServiceName;
        }

        /// True, если задача движка (без службы) стоит в очереди планировщика.
        public static bool LegacyTaskQueued()
        {
            if (IsServiceInstalled()) return false;
            // Depends on the exact text that TaskState and StateName produce for a queued task.
            return TaskState().Contains("состояние=в очереди");
        }

        private static string ServiceInstallBatch(string engineExe, string workDir)
        {
            string svc = ServiceExePath();
            // Without service.exe the fragment only sets SVC_OK=0, so the batch goes on to create
            // the tasks.
            if (!File.Exists(svc)) return "set SVC_OK=0\r\n";
            // The inner quotes are escaped as \" because the whole binPath= value is passed to sc
            // as one quoted argument; BatchEscape then doubles any % in the paths.
            string binPath = "\\\"" + svc + "\\\" --engine \\\"" + engineExe + "\\\" --workdir \\\"" + workDir + "\\\" --launcher \\\"" + LauncherExePath() + "\\\"";
            // Stops the service, pauses about 2 s (ping -n 3), kills its hosting process and
            // deletes it. After another pause of about 1 s it creates a demand-start LocalSystem
            // service. SVC_OK comes from sc create's errorlevel, and sdset and description run
            // only after success.
            return
"sc stop " + ServiceName + " >nul 2>&1\r\n" +
"ping -n 3 127.0.0.1 >nul\r\n" +
"taskkill /F /FI \"SERVICES eq " + ServiceName + "\" >nul 2>&1\r\n" +
"sc delete " + ServiceName + " >nul 2>&1\r\n" +
"ping -n 2 127.0.0.1 >nul\r\n" +
"sc create " + ServiceName + " binPath= \"" + BatchEscape(binPath) + "\" start= demand obj= LocalSystem DisplayName= \"Mihomo Launcher engine\" >nul\r\n" +
"if errorlevel 1 (set SVC_OK=0) else (set SVC_OK=1)\r\n" +
"if \"%SVC_OK%\"==\"1\" sc sdset " + ServiceName + " " + ServiceSddl + " >nul\r\n" +
"if \"%SVC_OK%\"==\"1\" sc description " + ServiceName + " \"Runs the mihomo engine for Mihomo Launcher (torvelio.example).\" >nul\r\n";
        }
    }
}
