/*
 * Stops the engine in a fixed order: turn TUN off through the controller, flush the Windows DNS
 * cache, end the engine task, then poll until no engine process remains. A failed wait leads to
 * one more end request and wait, then a forced stop of the process listening on the API port. TUN
 * is switched back on only if the engine is still running and TUN had been turned off. The DNS
 * cache is flushed again at the end. Each step catches and logs its own exceptions so later steps
 * still run.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
    // === Останов движка: сначала снимаем TUN, затем завершаем процесс;
    //     если движок не остановился — TUN возвращаем ===
    public static class EngineShutdown
    {
        /// <summary>
        /// The API call gets 2 seconds and the task wait one second more, so each TUN switch blocks
        /// for at most about 3 seconds.
        /// </summary>
        private const int TunPatchTimeoutSeconds = 2;
        /// <summary>
        /// Each WaitGone polls every 150 ms for up to 2 seconds.
        /// </summary>
        private const int GoneWaitMs = 2000;

        public static void Stop(AppConfig cfg = null)
        {
            MihomoController ctl = null;
            try
            {
                // A passed config is used as is; otherwise it is loaded, and any failure leaves
                // ctl null, so TUN is never touched.
                var config = cfg ?? AppConfigStore.Load();
                if (config != null) ctl = new MihomoController(config);
            }
            catch (Exception ex) { Log.Error("shutdown-config", ex); }

            bool tunOff = ctl != null && SetTun(ctl, false);

            FlushDns();

            // Without a passed config it is loaded again after the TUN patch; a failed load gives
            // null, and WaitGone then reports the engine as gone.
            var afterPatch = cfg ?? SafeConfig();

            End();
            bool gone = WaitGone(afterPatch);
            if (!gone)
            {
                End();
                gone = WaitGone(afterPatch);
            }
            if (!gone)
            {
                try
                {
                    var addr = (afterPatch != null ? afterPatch.MihomoApiAddr : null) ?? "127.0.0.1:9090";
                    string host;
                    int port;
                    // If the address does not parse, pid is 0 and ForceStopEngine gets no listener
                    // pid.
                    int pid = PortGuard.SplitAddr(addr, out host, out port)
                        ? PortGuard.ListenerPid(port) : 0;
                    if (MihomoSetup.ForceStopEngine(afterPatch, pid)) gone = true;
                }
                catch (Exception ex) { Log.Error("shutdown-kill-leftover", ex); }
            }

            // === Не остановился — вернуть TUN, иначе машина осталась бы без выхода,
            //     пока движок не закроется; DNS и kill-switch не тронуты ===
            if (!gone && tunOff)
            {
                if (SetTun(ctl, true))
                    Log.Info("Движок не остановился — TUN возвращён, DNS и kill-switch на месте.");
                else if (!WaitGone(afterPatch))
                    Log.Info("Движок не остановился и не принимает команды — TUN мог остаться снятым.");
            }
            FlushDns();
        }

        private static void End()
        {
            try { MihomoSetup.EndTask(); }
            catch (Exception ex) { Log.Error("shutdown-endtask", ex); }
        }

        private static bool SetTun(MihomoController ctl, bool on)
        {
            try
            {
                var task = Task.Run(() => ctl.SetTunAsync(on, TunPatchTimeoutSeconds));
                // Returns false on timeout; the && reads task.Result only after Wait has
                // succeeded.
                return task.Wait(TimeSpan.FromSeconds(TunPatchTimeoutSeconds + 1)) && task.Result;
            }
            catch (Exception ex) { Log.Error(on ? "shutdown-tun-on" : "shutdown-tun-off", ex); return false; }
        }

        private static AppConfig SafeConfig()
        {
            try { return AppConfigStore.Load(); } catch (Exception ex) { Log.Error("shutdown-config-reload", ex); return null; }
        }

        // === Движок мертв, когда его процессов не осталось ===
        private static bool WaitGone(AppConfig cfg)
        {
            string exe = (cfg == null ? null : cfg.MihomoExePath) ?? "";
            if (exe.Trim().Length == 0) return true;

            try
            {
                DateTime end = DateTime.UtcNow.AddMilliseconds(GoneWaitMs);
                while (true)
                {
                    if (MihomoSetup.CountEngines(cfg) == 0) return true;
                    if (DateTime.UtcNow >= end) return false;
                    Thread.Sleep(150);
                }
            }
            catch (Exception ex) { Log.Error("shutdown-probe", ex); return false; }
        }

        [DllImport("dnsapi.dll", SetLastError = true)]
        private static extern bool DnsFlushResolverCache();

        public static void FlushDns()
        {
            try { DnsFlushResolverCache(); }
            catch (Exception ex) { Log.Error("shutdown-dns-flush", ex); }
        }
    }
}
