/*
 * Steps of an uninstall flow, most of which return a localized result string for display. Scan
 * fills an Inventory of what is present (other launcher processes, engine processes, the Run-key
 * autostart, service, scheduled tasks, firewall rules, data folders) without changing anything.
 * The action methods close launcher processes, stop the engine, remove autostart, delete tasks and
 * the service through cmd.exe with an elevated retry, and wipe data folders. DataDirs feeds both
 * Scan and CleanServiceData, so the scan reports exactly the folders the wipe targets. Most
 * failures are caught or logged, so one failing check or action does not stop the rest.
 */
namespace MihomoLauncher.Services
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Win32;

    public static class UninstallService
    {
        public static async Task<string> CloseLauncherAsync(CancellationToken ct)
        {
            // The current process is skipped so the caller does not kill itself.
            int me = Process.GetCurrentProcess().Id;
            bool any = false;
            // Up to 10 rounds 250 ms apart, about 2.5 seconds, ending early once a round finds no
            // other process; cancelling the token throws from Task.Delay.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                bool left = false;
                foreach (string name in VersionInfo.ProcessNames)
                {
                    foreach (Process p in Safe(name))
                    {
                        if (p.Id == me)
                        {
                            p.Dispose();
                            continue;
                        }
                        // any means a process was seen at least once, not that it ended.
                        any = true;
                        left = true;
                        try
                        {
                            // Kill failures, such as a process that already exited, are ignored;
                            // the next round tries again.
                            p.Kill();
                        }
                        catch
                        {
                        }
                        p.Dispose();
                    }
                }
                if (!left)
                {
                    break;
                }
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            return any ? Loc.T("Uni_ResClosed") : Loc.T("Uni_ResNotRunningClose");
        }

        public static async Task<string> StopMihomoAsync(CancellationToken ct)
        {
            try
            {
                AppConfig cfg = AppConfigStore.Load();
                if (cfg != null)
                {
                    // TUN is switched off through the controller before the processes are killed;
                    // a failure is logged and the step goes on.
                    await new MihomoController(cfg).SetTunAsync(false, 2, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Error("uninstall.tun-off", ex);
            }
            try
            {
                MihomoSetup.EndTask();
            }
            catch
            {
            }
            bool any = false;
            // Same retry loop as CloseLauncherAsync, here over both engine process names.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                bool left = false;
                foreach (string name in new[] { "mihomo-windows-amd64", "mihomo" })
                {
                    foreach (Process p in Safe(name))
                    {
                        any = true;
                        left = true;
                        try
                        {
                            p.Kill();
                        }
                        catch
                        {
                        }
                        p.Dispose();
                    }
                }
                if (!left)
                {
                    break;
                }
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            // DNS is flushed whether or not an engine process was found.
            EngineShutdown.FlushDns();
            return any ? Loc.T("Uni_ResStopped") : Loc.T("Uni_ResNotRunning");
        }

        /// <summary>
        /// Tasks counts how many of the three named scheduled tasks were found; DataDirs holds
        /// display labels, not paths.
        /// </summary>
        public sealed class Inventory
        {
            public bool AppRunning;
            public bool EngineRunning;
            public bool Autostart;
            public bool Service;
            public int Tasks;
            public int FirewallRules;
            public List<string> DataDirs = new List<string>();
        }

        public static Inventory Scan()
        {
            Inventory s = new Inventory();
            // Other launcher processes set AppRunning, but the current one does not.
            int me = Process.GetCurrentProcess().Id;
            try
            {
                foreach (string name in VersionInfo.ProcessNames)
                {
                    foreach (Process p in Safe(name))
                    {
                        if (p.Id != me)
                        {
                            s.AppRunning = true;
                        }
                        p.Dispose();
                    }
                }
                foreach (string name in new[] { "mihomo-windows-amd64", "mihomo" })
                {
                    foreach (Process p in Safe(name))
                    {
                        s.EngineRunning = true;
                        p.Dispose();
                    }
                }
            }
            catch
            {
            }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // Autostart counts only when a MihomoLauncher value exists under the per-user
                    // Run key.
                    s.Autostart = k != null && k.GetValue("MihomoLauncher") != null;
                }
            }
            catch
            {
            }
            try
            {
                s.Service = MihomoSetup.IsServiceInstalled();
            }
            catch
            {
            }
            // Each task name is checked in its own try, so one failed lookup does not hide the
            // others.
            foreach (string name in new[] { "MihomoLauncher_mihomo", "MihomoLauncher_stop", "MihomoLauncher_fw" })
            {
                try
                {
                    string exe;
                    string args;
                    if (MihomoSetup.TaskCommand(name, out exe, out args))
                    {
                        s.Tasks++;
                    }
                }
                catch
                {
                }
            }
            try
            {
                s.FirewallRules = FirewallGuard.AppliedRuleCount();
            }
            catch
            {
            }
            foreach (var d in DataDirs())
            {
                try
                {
                    if (Directory.Exists(d.Item1))
                    {
                        s.DataDirs.Add(d.Item2);
                    }
                }
                catch
                {
                }
            }
            return s;
        }

        /// <summary>
        /// Item1 is the real path and Item2 the label used in results and log keys.
        /// </summary>
        private static IEnumerable<Tuple<string, string>> DataDirs()
        {
            string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            yield return Tuple.Create(
                Path.Combine(la, "MihomoLauncher"),
                @"%LocalAppData%\MihomoLauncher");
            yield return Tuple.Create(
                AppConfigStore.DefaultMihomoWorkDir,
                @"DataUser\mihomo");
            yield return Tuple.Create(
                Path.Combine(Path.GetTempPath(), "MihomoLauncherUpdate"),
                "Temp");
        }

        public static string RemoveAutostart()
        {
            try
            {
                Autostart.Disable();
                return Loc.T("Uni_ResRemovedM");
            }
            catch (Exception ex)
            {
                Log.Error("uninstall.autostart", ex);
                return Loc.T("Uni_ResError", ex.Message);
            }
        }

        /// <summary>
        /// Tries a normal cmd.exe run first and an elevated one only if a task is still installed
        /// after 400 ms, then rechecks after 600 ms.
        /// </summary>
        public static async Task<string> DeleteTaskAsync(CancellationToken ct)
        {
            if (!AnythingToDelete())
            {
                return Loc.T("Uni_ResNoTask");
            }
            RunSchtasksDelete(false);
            await Task.Delay(400, ct).ConfigureAwait(false);
            if (!AnythingToDelete())
            {
                return Loc.T("Uni_ResDeleted");
            }
            RunSchtasksDelete(true);
            await Task.Delay(600, ct).ConfigureAwait(false);
            return AnythingToDelete() ? Loc.T("Uni_ResTaskFail") : Loc.T("Uni_ResDeleted");
        }

        /// <summary>
        /// Success is judged only by the task check, not by the service or firewall state.
        /// </summary>
        private static bool AnythingToDelete()
        {
            return MihomoSetup.IsTaskInstalled();
        }

        public static string CleanServiceData()
        {
            List<string> removed = new List<string>();
            List<string> failed = new List<string>();
            foreach (var d in DataDirs())
            {
                TryWipe(d.Item1, d.Item2, removed, failed);
            }
            // Any failure takes priority, so a partial wipe reports an error naming the folders
            // that remained.
            if (failed.Count > 0)
            {
                return Loc.T("Uni_ResError", string.Join(", ", failed));
            }
            if (removed.Count == 0)
            {
                return Loc.T("Uni_ResNothing");
            }
            return Loc.T("Uni_ResRemovedP");
        }

        private static void TryWipe(string dir, string label,
            List<string> removed, List<string> failed)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    return;
                }
                // Attributes such as read-only are cleared first so the recursive delete does not
                // stop on them; per-file errors are ignored.
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.SetAttributes(f, FileAttributes.Normal);
                    }
                    catch
                    {
                    }
                }
                Directory.Delete(dir, true);
                // Existence is checked after the delete, so a folder that survives counts as
                // failed.
                if (Directory.Exists(dir))
                {
                    failed.Add(label);
                }
                else
                {
                    removed.Add(label);
                }
            }
            catch (Exception ex)
            {
                Log.Error("uninstall.wipe." + label, ex);
                failed.Add(label);
            }
        }

        private static void RunSchtasksDelete(bool elevated)
        {
            try
            {
                string exe = MihomoSetup.LauncherExePath();
                // With & each command runs whether or not the previous one succeeded: the launcher
                // clears its firewall rules and is waited for, then the three tasks are deleted,
                // the service is stopped and deleted, and the engine is killed.
                string args =
                    "/c start /wait \"\" \"" + exe + "\" --firewall-clear"
                    + " & schtasks /Delete /TN \"MihomoLauncher_mihomo\" /F"
                    + " & schtasks /Delete /TN \"MihomoLauncher_stop\" /F"
                    + " & schtasks /Delete /TN \"MihomoLauncher_fw\" /F"
                    + " & sc stop MihomoLauncherEngine"
                    + " & sc delete MihomoLauncherEngine";
                args += " & taskkill /F /IM mihomo-windows-amd64.exe";
                // The runas verb needs shell execute, so only the elevated run uses it and can
                // bring up a consent prompt; the normal run starts hidden without the shell.
                ProcessStartInfo psi = new ProcessStartInfo()
                {
                    FileName = "cmd.exe",
                    Arguments = args,
                    UseShellExecute = elevated,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                if (elevated)
                {
                    psi.Verb = "runas";
                }
                using (Process p = Process.Start(psi))
                {
                    // Process.Start can return null; the wait lasts at most 8 seconds and then the
                    // method returns.
                    p?.WaitForExit(8000);
                }
            }
            catch (Exception ex)
            {
                Log.Error("uninstall.schtasks", ex);
            }
        }

        /// <summary>
        /// Returns an empty array on failure so callers can loop without their own try.
        /// </summary>
        private static Process[] Safe(string name)
        {
            try
            {
                return Process.GetProcessesByName(name);
            }
            catch
            {
                return Array.Empty<Process>();
            }
        }
    }
}
