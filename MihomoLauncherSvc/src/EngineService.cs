/*
 * Runs as a Windows service that starts and stops one engine process on request through custom
 * control codes, and runs the launcher with a firewall-sync switch on a pool thread. Each command,
 * each engine exit and each finished sync rearms a one-shot five-second timer. When the timer
 * fires, the service stops itself if no engine is alive and _fwBusy counts no sync. _gate guards
 * _proc across commands, the timer and the stop handlers, while _fwGate lets only one sync run at
 * a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace MihomoLauncherSvc
{
    // StopIfIdle skips a stop while a firewall sync is running; emptiness is not enough.
    public class EngineService : ServiceBase
    {
        public const string Name = "MihomoLauncherEngine";

        /// <summary>
        /// ServiceBase accepts custom command codes only in the range 128 to 255. These five are
        /// the codes dispatched in OnCustomCommand.
        /// </summary>
        public const int CmdStartEngine = 130;
        public const int CmdStopEngine = 131;
        public const int CmdKillEngines = 132;
        public const int CmdFirewallSync = 133;
        public const int CmdKillEnginesAnyPath = 134;

        private readonly string _engine;
        private readonly string _workDir;
        private readonly string _launcher;
        private readonly object _gate = new object();
        private readonly object _fwGate = new object();
        private readonly Timer _idle;
        private Process _proc;
        /// <summary>
        /// Number of syncs in progress. StopIfIdle reads it together with _proc, so writes go
        /// through Interlocked and the read through Volatile.
        /// </summary>
        private int _fwBusy;

        public EngineService(string engine, string workDir, string launcher)
        {
            ServiceName = Name;
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
            _engine = engine ?? "";
            _workDir = workDir ?? "";
            _launcher = launcher ?? "";
            // The timer is created disarmed. ArmIdleStop gives it a single five-second shot, and
            // each rearm replaces the pending due time.
            _idle = new Timer(_ => StopIfIdle(), null, Timeout.Infinite, Timeout.Infinite);
        }

        protected override void OnStart(string[] args)
        {
            // Arming at start means a service that receives no command after starting stops itself
            // after five seconds.
            ArmIdleStop();
        }

        protected override void OnStop()
        {
            StopEngine();
        }

        protected override void OnShutdown()
        {
            StopEngine();
        }

        protected override void OnCustomCommand(int command)
        {
            try
            {
                switch (command)
                {
                    case CmdStartEngine: StartEngine(); break;
                    case CmdStopEngine: StopEngine(); break;
                    case CmdKillEngines: KillEngines(false); break;
                    case CmdKillEnginesAnyPath: KillEngines(true); break;
                    case CmdFirewallSync:
                        // Queued on the pool so the sync's wait of up to two minutes does not
                        // block the control handler.
                        ThreadPool.QueueUserWorkItem(_ => FirewallSync());
                        break;
                }
            }
            catch (Exception ex) { Note("command " + command + ": " + ex.Message); }
            // Runs after unknown codes and failed commands too, so the idle stop always lands five
            // seconds after the latest command.
            ArmIdleStop();
        }

        private void StartEngine()
        {
            lock (_gate)
            {
                // A repeat start while the engine is alive does nothing. Otherwise stray copies at
                // the same path are killed first, so one engine runs.
                if (_proc != null && !_proc.HasExited) return;
                KillEngines(false);
                if (!File.Exists(_engine)) { Note("engine not found: " + _engine); return; }
                var psi = new ProcessStartInfo
                {
                    FileName = _engine,
                    Arguments = "-d " + QuoteArg(_workDir),
                    WorkingDirectory = Path.GetDirectoryName(_engine),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                var p = Process.Start(psi);
                if (p == null) return;
                p.EnableRaisingEvents = true;
                // When the engine exits, the timer is rearmed, so the service stops about five
                // seconds later unless a sync is running.
                p.Exited += (s, e) => ArmIdleStop();
                _proc = p;
            }
        }

        private static string QuoteArg(string value)
        {
            // Embedded quotes become \". Backslashes just before the closing quote are doubled so
            // that quote is not read as escaped: C:\dir\ gives trailing 1 and returns "C:\dir\\".
            string v = (value ?? "").Replace("\"", "\\\"");
            int trailing = 0;
            while (trailing < v.Length && v[v.Length - 1 - trailing] == '\\') trailing++;
            return "\"" + v + new string('\\', trailing) + "\"";
        }

        private void StopEngine()
        {
            lock (_gate)
            {
                if (_proc != null)
                {
                    try
                    {
                        // Failures to kill or wait are swallowed so the handle is still disposed
                        // and _proc is cleared.
                        if (!_proc.HasExited) { _proc.Kill(); _proc.WaitForExit(5000); }
                    }
                    catch { }
                    try { _proc.Dispose(); } catch { }
                    _proc = null;
                }
                // Also kills engine copies at the same path that this instance did not start.
                KillEngines(false);
            }
        }

        private void KillEngines(bool anyPath = false)
        {
            string name;
            try { name = Path.GetFileNameWithoutExtension(_engine); }
            catch { return; }
            if (String.IsNullOrEmpty(name)) return;
            // Finds candidates by file name without extension, then narrows them by full path
            // unless anyPath is set.
            Process[] found = Process.GetProcessesByName(name);
            for (int i = 0; i < found.Length; i++)
            {
                Process p = found[i];
                try
                {
                    string path = "";
                    try { path = p.MainModule.FileName; }
                    catch { /* no rights / x86 - name match is enough */ }
                    // If the module path can't be read, path stays empty and the process is killed
                    // on its name alone, even when anyPath is false.
                    if (!anyPath && path.Length > 0 && !String.Equals(path, _engine, StringComparison.OrdinalIgnoreCase)) continue;
                    if (anyPath && path.Length > 0) Note("killing engine from another folder: " + path);
                    p.Kill();
                    p.WaitForExit(3000);
                }
                catch { }
                finally { p.Dispose(); }
            }
        }

        private void FirewallSync()
        {
            lock (_fwGate)
            {
                // The count covers the whole sync. The decrement in finally clears it after
                // failures and early returns too.
                Interlocked.Increment(ref _fwBusy);
                try
                {
                    string l = ResolveLauncher(_launcher);
                    if (!File.Exists(l)) { Note("launcher not found: " + _launcher); return; }
                    var psi = new ProcessStartInfo
                    {
                        FileName = l,
                        Arguments = "--firewall-sync",
                        WorkingDirectory = Path.GetDirectoryName(l),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (var p = Process.Start(psi))
                    {
                        if (p == null) return;
                        // The launcher gets two minutes. If it is still running it is killed, and
                        // the sync still counts as finished.
                        if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } }
                    }
                }
                catch (Exception ex) { Note("firewall sync: " + ex.Message); }
                finally { Interlocked.Decrement(ref _fwBusy); ArmIdleStop(); }
            }
        }

        // For "MihomoLauncher.exe", prefer "Mihomo Launcher.exe" in the same folder when it exists.
        private static string ResolveLauncher(string launcher)
        {
            try
            {
                if (String.Equals(Path.GetFileName(launcher), "MihomoLauncher.exe", StringComparison.OrdinalIgnoreCase))
                {
                    string win = Path.Combine(Path.GetDirectoryName(launcher), "Mihomo Launcher.exe");
                    if (File.Exists(win)) return win;
                }
            }
            catch { }
            // Any path error, or a missing alternate file, falls back to the given launcher path.
            return launcher;
        }

        private void ArmIdleStop()
        {
            // Once the service is torn down the timer may be disposed, and Change would throw
            // ObjectDisposedException, which is ignored.
            try { _idle.Change(5000, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }

        private void StopIfIdle()
        {
            bool idle;
            // Taking _gate means a StartEngine already in progress finishes before the idle check
            // reads _proc.
            lock (_gate) { idle = (_proc == null || _proc.HasExited) && Volatile.Read(ref _fwBusy) == 0; }
            if (!idle) return;
            // Stop leads to OnStop, which kills the engine and any copies at the same path.
            try { Stop(); } catch { }
        }

        private static void Note(string msg)
        {
            // The message is written as a warning under source Name. Any failure to write is
            // ignored.
            try { EventLog.WriteEntry(Name, msg, EventLogEntryType.Warning); } catch { }
        }

        public static void Main(string[] args)
        {
            string engine = "", workDir = "", launcher = "";
            // Reads flag and value pairs. A flag in the last position has no value and is ignored,
            // unknown tokens are skipped, and a repeated flag keeps its last value.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--engine") engine = args[++i];
                else if (args[i] == "--workdir") workDir = args[++i];
                else if (args[i] == "--launcher") launcher = args[++i];
            }
            ServiceBase.Run(new EngineService(engine, workDir, launcher));
        }
    }
}
