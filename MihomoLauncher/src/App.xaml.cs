using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using MihomoLauncher.Services;
using MihomoLauncher.Views;

namespace MihomoLauncher
{
    /// <summary>
    /// Старт лаунчера: режим по аргументам (главное окно, автозапуск в трей, установка
    /// обновления, удаление, синхронизация и очистка брандмауэра), один экземпляр на
    /// пользователя и действия при выходе. Выход всегда через Shutdown, чтобы сработали
    /// обработчики Exit (статистика DNS, история скорости).
    /// </summary>
    public partial class App : Application
    {
        private const string InstanceName = @"Local\MihomoLauncher";

        /// <summary>A second plain start asked the running launcher to show itself; raised on the UI thread.</summary>
        public static event Action ShowRequested;

        private LaunchMode _mode;
        private Mutex _instance;
        private EventWaitHandle _showSignal;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _mode = LaunchModes.Of(e.Args);
            try
            {
                switch (_mode)
                {
                    case LaunchMode.FirewallSync:
                        // Run as SYSTEM by the service or the firewall task; the waiting launcher
                        // gives it 20 s, so the plan goes first and the service move after it.
                        FirewallGuard.ApplyFromState();
                        MihomoSetup.MigrateToServiceAsSystem();
                        Shutdown();
                        return;
                    case LaunchMode.FirewallClear:
                        FirewallGuard.ClearAll();
                        Shutdown();
                        return;
                }
                if (LaunchModes.IsSingleInstance(_mode) && !BecomeTheInstance())
                {
                    Shutdown();
                    return;
                }
                var cfg = File.Exists(AppConfigStore.ConfigPath) || LaunchModes.IsSingleInstance(_mode) ? AppConfigStore.Load() : new AppConfig();
                Loc.Apply(cfg.Language == "ru" ? AppLang.Ru : cfg.Language == "en" ? AppLang.En
                    : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? AppLang.Ru : AppLang.En);
                switch (_mode)
                {
                    case LaunchMode.ApplyUpdate:
                        ShowAlone(new UpdaterWindow(UpdateApplier.Parse(e.Args)));
                        break;
                    case LaunchMode.Uninstall:
                        // Uninstalling is as protected as any other change of the rules.
                        if (AccessLock.HasPassword(cfg))
                        {
                            var unlock = new UnlockWindow(cfg, Loc.T("Lock_Ask"));
                            unlock.ShowDialog();
                            if (!unlock.Opened) { Shutdown(); return; }
                        }
                        ShowAlone(new UninstallWindow());
                        break;
                    default:
                        // The Run entry follows the exe if the folder moved; only the launcher in
                        // its own folder does this, never the update runner in %TEMP%.
                        Autostart.SyncIfEnabled();
                        UpdateApplier.CleanAside(VersionInfo.InstallRoot);
                        IconBundle.EnsureExtracted();
                        var main = new MainWindow(_mode == LaunchMode.Autostart);
                        if (_mode == LaunchMode.Autostart) main.StartHiddenInTray(); else main.Show();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("app-start " + _mode, ex);
                Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (LaunchModes.IsSingleInstance(_mode) && _instance != null)
            {
                // Leaving the launcher: no elevation prompts from now on, the kill-switch rules
                // come off and the engine stops through the service.
                MihomoSetup.ShuttingDown = true;
                try { FirewallGuard.ReleaseOnExit(); } catch (Exception ex) { Log.Error("exit-firewall", ex); }
                try { MihomoSetup.StopServiceOnExit(); } catch (Exception ex) { Log.Error("exit-service", ex); }
                try { _showSignal?.Dispose(); _instance.Dispose(); } catch { }
            }
            base.OnExit(e);
        }

        // The updater and the uninstaller are the whole app: closing the window ends it.
        private void ShowAlone(Window w)
        {
            w.Closed += (s, e) => Shutdown();
            w.Show();
        }

        // The first launcher owns the name; a later one wakes it to show its window and leaves.
        private bool BecomeTheInstance()
        {
            _instance = new Mutex(true, InstanceName, out bool first);
            if (!first)
            {
                _instance.Dispose();
                _instance = null;
                if (_mode == LaunchMode.Main && EventWaitHandle.TryOpenExisting(InstanceName + ".Show", out var other))
                    using (other) other.Set();
                return false;
            }
            _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".Show");
            var waiter = new Thread(() =>
            {
                while (true)
                {
                    try { _showSignal.WaitOne(); } catch (ObjectDisposedException) { return; }
                    Dispatcher.BeginInvoke(new Action(() => ShowRequested?.Invoke()));
                }
            }) { IsBackground = true, Name = "show-request" };
            waiter.Start();
            return true;
        }
    }
}
