/*
 * Feeds DNS statistics from engine log events, moves the engine onto a Windows service, and keeps
 * per-card external address checks up to date. StartDnsStats subscribes OnStatsAnswer and
 * OnStatsEntry to the engine log store. OnStatsAnswer remembers the last public address for each
 * host. OnStatsEntry classifies each connection, ties it to a tile, country and company, and
 * either records it at once or queues it for RunStatsProbes, which probes the queued hosts in
 * batches and replays each queued record with the verdict. MaybeRefreshNicIps is a polled gate
 * that starts RefreshNicIps when _nicIpDue passes; address-change events pull that time forward,
 * and busy flags keep the runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MihomoLauncher.Models;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Set while RunStatsProbes is draining the pending queue, so a second call returns at once
        /// instead of starting a parallel loop.
        /// </summary>
        private bool _statsProbing;
        /// <summary>
        /// Blocks a second concurrent MoveEngineToServiceAsync run; its finally block clears it on
        /// every exit path.
        /// </summary>
        private bool _serviceMoveRunning;
        /// <summary>
        /// Number of one-second polls made after the firewall task is launched before falling back
        /// to the elevated install.
        /// </summary>
        private const int SilentMoveWaitSeconds = 60;
        /// <summary>
        /// Delay before the next card check when every card succeeded.
        /// </summary>
        private const int NicIpRefreshMinutes = 10;
        /// <summary>How often an open speed window redraws.</summary>
        private static readonly TimeSpan UiTick = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Delay before the next card check after a failure that has already been shown.
        /// </summary>
        private const int NicIpRetrySeconds = 60;
        /// <summary>
        /// Quick retry delay after a card's first failure, which is not shown yet.
        /// </summary>
        private const int NicIpSoftRetrySeconds = 15;
        /// <summary>
        /// Consecutive failures a card needs before its failure replaces the shown result; with 2,
        /// a single failure only schedules the quick retry.
        /// </summary>
        private const int NicIpFailsToShow = 2;
        /// <summary>
        /// True while RefreshNicIps runs; MaybeRefreshNicIps does nothing during that time.
        /// </summary>
        private bool _nicIpBusy;
        /// <summary>
        /// Ensures the address-change handler is attached only once, no matter how often
        /// MaybeRefreshNicIps runs.
        /// </summary>
        private bool _nicIpHooked;
        /// <summary>
        /// Records an address change that arrived mid-refresh, so the next refresh is due 3 seconds
        /// after the current one ends rather than on the normal schedule.
        /// </summary>
        private bool _nicIpChangedWhileBusy;
        /// <summary>
        /// Last card-state signature; null until the first check, so that check only records a
        /// baseline and does not rebuild tiles.
        /// </summary>
        private string _nicStatesSig;
        internal const double NicPlateHeight = 32d;
        internal const bool NicAsIcon = true;
        internal const double PlateGap = 5d;
        private List<NetCard> _netCardsCache;
        private DateTime _netCardsAt;
        private string _defaultCardName;
        private bool _otherWayOut;
        private bool _whoMeasured;
        private const int WhoRows = 8;
        private const double WhoRowH = 36d;
        private const double BadgeWidth = 26d;
        private const double Gutter = 22d;
        private const int StatsTickSeconds = 5;
        private const int StatsPingEveryTicks = 6;
        private DispatcherTimer _statsTimer;
        private int _statsTick;
        private bool _statsMeasuring;
        private bool _statsRendering;
        private const double TileDragThreshold = 6d;
        private FrameworkElement _dragPending;
        private Point _dragPressPos;
        private FrameworkElement _dragTile;
        private Panel _dragPanel;
        private Vector _dragGrab;
        private TileGhostAdorner _dragGhost;
        private bool _tileRebuildPending;
        private bool _dragSwallowUp;
        internal const double SpeedPlateHeight = 32d;
        private const double LevelBarWidth = 84d;
        private Dictionary<string, long[]> _connPrev;
        private DateTime _connPrevAt;
        private DispatcherTimer _speedTimer;
        private bool _speedBusy;
        private Dictionary<string, string> _speedSiteRules;
        private Dictionary<string, string> _speedOtherRules;
        private string _speedMatchTile;
        private const double TabHeight = 30d;
        private object _tabDrop;
        private Border _tabPressed;
        private Point _tabPressPos;
        private TileTab _tabDragging;
        private TileTab _tabRenaming;
        private System.Windows.Controls.Primitives.Popup _vpnPicker;
        private bool _pickerHooked;
        private bool _pickerSwallowUp;
        private int _pickerDismissPress;
        private bool _pickerRebuildPending;
        /// <summary>
        /// Win32 window message codes in decimal, with SC_MAXIMIZE being the maximize command
        /// carried by WM_SYSCOMMAND.
        /// </summary>
        private const int WM_SIZING = 532;
        private const int WM_ENTERSIZEMOVE = 561;
        private const int WM_EXITSIZEMOVE = 562;
        private const int WM_SYSCOMMAND = 274;
        private const int SC_MAXIMIZE = 61488;
        private const double GridSides = 21d;
        private bool _inSizeMove;
        private bool _sizeColsChanged;
        private double _sizeFixedH;
        // Starts true, so the first fit of a wide window flips it and puts the labels on.
        private bool _topIconsOnly = true;
        private bool _toolsInBody;
        private double _topRowFull;
        private Tuple<System.Windows.Controls.Button, string, string>[] _topLabels;
        private Thickness[] _topMargins;
        private const int SiteCheckTimeoutSeconds = 15;
        private const int SiteCheckAttempts = 3;
        private const int NodeUpWaitSeconds = 20;
        private const int ConnectPasses = 2;
        private const int NodeUpWaitColdSeconds = 40;
        private const int RuleRetryPeriodSeconds = 90;
        private const int RetryFailsBeforeQuiet = 6;
        private DispatcherTimer _retryTimer;
        private bool _retryBusy;
        private const int EngineStartWaitSeconds = 15;
        private const int EngineRetryWaitSeconds = 20;
        private AppConfig _config;
        private MihomoController _mihomo;
        private TrafficLogWindow _logWindow;
        private UiState _state;
        private CancellationTokenSource _checkCts;
        private bool _hasChecked;
        private string _reconnectingId;
        private UpdateCheckResult _update;
        private bool _updating;
        private bool _engineReady;
        private bool _engineBroken;
        private const int KillPeriodSeconds = 60;
        private DispatcherTimer _killTimer;
        private int _killSecondsLeft;
        private bool _killRunning;
        private bool _suppressSafeModeEvent;
        private int _fwSyncing;
        private const int HealthPeriodSeconds = 20;
        private DispatcherTimer _healthTimer;
        private bool _healthBusy;
        private bool _engineLost;
        private const int MaxApiPortMoves = 2;
        private int _apiPortMoves;
        private System.Windows.Forms.NotifyIcon _trayIcon;
        private bool _allowClose;
        private readonly bool _autostart;
        private bool _hidden;
        private string _upstreamPending;
        private bool? _fwCarrying;
        private const double CaptionButtonsWidth = 100d;
        private const double TileOuter = 119d;
        private const double TileSizePx = 112d;
        private const double TileExtraH = 4d;
        private const double TileTitleDrop = 3d;
        private CancellationTokenSource _engineFailureDismiss;

        /// <summary>
        /// Returns the handle of the window that currently has the foreground;
        /// GetWindowThreadProcessId can map that handle to its owning process id.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// Builds the executable name from the current process name and uses a fixed name if the
        /// process query throws.
        /// </summary>
        private static string SafeOwnExe()
        {
            try
            {
                return System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".exe";
            }
            catch
            {
                return "Mihomo Launcher.exe";
            }
        }

        /// <summary>
        /// Attaching to Application.Exit makes DnsStats save and wait before the process ends; any
        /// failure to attach is ignored and the log subscriptions stay in place.
        /// </summary>
        private void StartDnsStats()
        {
            EngineLogStore.Instance.EntrySeen += OnStatsEntry;
            EngineLogStore.Instance.DnsAnswerSeen += OnStatsAnswer;
            try
            {
                Application.Current.Exit += (s, e) => DnsStats.SaveAndWait();
            }
            catch { }
        }

        private void OnStatsAnswer(string host, string ip)
        {
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(ip) || IsPrivate(ip) || ip == "0.0.0.0")
                return;
            // The host map is not trimmed entry by entry: once it holds more than 8192 hosts it is
            // emptied and refills from new answers.
            if (_statsHostIp.Count > 8192)
                _statsHostIp.Clear();
            _statsHostIp[host] = ip;
        }

        /// <summary>
        /// Only allowed, blocked and failed entries count, so other log kinds never reach the
        /// statistics.
        /// </summary>
        private void OnStatsEntry(EngineLogEntry e)
        {
            if (e == null || e.Kind != EngineLogKind.Allowed && e.Kind != EngineLogKind.Blocked && e.Kind != EngineLogKind.Failed)
                return;
            // Normalises the host so that variants count as one, for example " Example.COM. "
            // becomes "example.com".
            string host = (e.Host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            // Skips empty hosts, hosts containing a colon, and literal IP addresses, so only named
            // hosts are counted.
            if (host.Length == 0 || host.Contains(":") || IPAddress.TryParse(host, out _))
                return;
            string process = e.Process ?? "";
            // Connections from this launcher itself or from a process whose name starts with
            // mihomo are not counted.
            if (process.Equals(OwnExe, StringComparison.OrdinalIgnoreCase) || process.StartsWith("mihomo", StringComparison.OrdinalIgnoreCase))
                return;
            string detail = e.Detail ?? "";

            DnsStats.Kind kind;
            if (e.Kind == EngineLogKind.Blocked)
                kind = DnsStats.Kind.Rule;
            else if (e.Kind == EngineLogKind.Failed && (detail.Contains("0.0.0.0") || detail.Contains("[::]")))
                kind = DnsStats.Kind.Stub;
            else if (e.Kind == EngineLogKind.Failed && detail.IndexOf("dns", StringComparison.OrdinalIgnoreCase) >= 0)
                kind = DnsStats.Kind.NoAddress;
            else
                kind = DnsStats.Kind.Allowed;

            // Rebuilds the tile rule map on demand when it is missing or marked dirty, before tile
            // matching uses it.
            if (_speedMapDirty || _speedSiteRules == null)
                BuildSpeedMap();
            // Wraps the log entry in a ConnStat with an empty sniffed host, so tile matching runs
            // through the same code as live connections; no match becomes an empty tile name.
            string tile = TileOfConnection(new MihomoController.ConnStat
            {
                Rule = e.RuleType ?? "",
                Payload = e.RulePayload ?? "",
                Process = process,
                Host = host,
                SniffHost = ""
            }) ?? "";

            string target = (e.Target ?? "").Trim();
            // A connection counts as direct when it goes to DIRECT or straight to a network card
            // target.
            bool direct = target.Equals("DIRECT", StringComparison.OrdinalIgnoreCase) || MihomoConfigBuilder.IsNicTarget(target);
            string ip = null;
            string cc = "";
            string ccName = "";
            // Only direct, allowed connections look up the remembered DNS answer; all others are
            // recorded with an empty country.
            if (direct && kind == DnsStats.Kind.Allowed)
                _statsHostIp.TryGetValue(host, out ip);
            if (!string.IsNullOrEmpty(ip))
            {
                GeoInfo geo = GeoIpService.Lookup(ip);
                if (geo != null && !string.IsNullOrEmpty(geo.IsoCode))
                {
                    cc = geo.IsoCode;
                    ccName = geo.Country ?? geo.IsoCode;
                }
            }
            // The company comes from the host name first and, if that gives nothing and an address
            // is known, from the ASN organisation of that address.
            string company = DnsStats.CompanyOfHost(host);
            if (company == null && !string.IsNullOrEmpty(ip))
                company = DnsStats.CompanyOfAsn(GeoIpService.OrgOf(ip, AsnPath));
            company = company ?? "";

            // Для прямых соединений «нет адреса» уточняется проверкой: настоящий отказ DNS или фильтр-заглушка.
            if (kind == DnsStats.Kind.NoAddress && direct)
            {
                // A missing or expired verdict sends the host to the probe queue instead of
                // recording it now.
                if (!StatsVerdictOf(host, out var verdict))
                {
                    if (!_statsPending.TryGetValue(host, out var waiting))
                    {
                        // The queue holds at most 256 hosts; a new host beyond that is recorded at
                        // once as NoAddress, without a probe.
                        if (_statsPending.Count >= 256)
                        {
                            DnsStats.Record(tile, host, kind, cc, ccName, company);
                            return;
                        }
                        _statsPending[host] = waiting = new List<Action<DnsStats.Kind>>();
                    }
                    // Each host keeps at most 2000 waiting records, and further ones are dropped.
                    // The lambda keeps the tile, country and company, so only the kind comes from
                    // the probe.
                    if (waiting.Count < 2000)
                        waiting.Add(k => DnsStats.Record(tile, host, k, cc, ccName, company));
                    RunStatsProbes();
                    return;
                }
                kind = verdict;
            }
            DnsStats.Record(tile, host, kind, cc, ccName, company);
        }

        /// <summary>
        /// Reports a cached verdict only while its Until time is in the future; otherwise it
        /// returns false with NoAddress as the out value.
        /// </summary>
        private bool StatsVerdictOf(string host, out DnsStats.Kind kind)
        {
            kind = DnsStats.Kind.NoAddress;
            if (!_statsVerdicts.TryGetValue(host, out var verdict) || verdict.Until < DateTime.UtcNow)
                return false;
            kind = verdict.Kind;
            return true;
        }

        /// <summary>
        /// Runs as async void, so every exception is caught and logged here, and the finally block
        /// always clears the busy flag.
        /// </summary>
        private async void RunStatsProbes()
        {
            if (_statsProbing)
                return;
            _statsProbing = true;
            try
            {
                // The short pause lets a burst of failures gather, so the first batch covers more
                // of them.
                await Task.Delay(1500);
                // Loops until the queue is empty, so hosts queued during an await are also probed
                // by this same run.
                while (_statsPending.Count > 0)
                {
                    // Probes at most 16 hosts per round.
                    List<string> names = _statsPending.Keys.Take(16).ToList();
                    Dictionary<string, DnsVerdict.Result> results;
                    try
                    {
                        results = await DnsVerdict.ProbeAsync(_config, _mihomo, names);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("dns-stats-probe", ex);
                        // A failed probe still gives every name in the batch a default result, so
                        // the queue always shrinks and the loop cannot spin on the same names.
                        results = new Dictionary<string, DnsVerdict.Result>();
                    }
                    // Like the host map, the verdict cache is emptied as a whole once it passes
                    // 4096 entries.
                    if (_statsVerdicts.Count > 4096)
                        _statsVerdicts.Clear();
                    foreach (string name in names)
                    {
                        if (!results.TryGetValue(name, out var result))
                            result = new DnsVerdict.Result();
                        // A known result is cached for 6 hours and an unknown one for 10 minutes,
                        // after which the host is probed again when it next fails.
                        _statsVerdicts[name] = new StatsVerdict
                        {
                            Kind = result.Kind,
                            Until = DateTime.UtcNow.Add(result.Known ? TimeSpan.FromHours(6d) : TimeSpan.FromMinutes(10d))
                        };
                        // The set makes the log line appear only once per host, even after the
                        // verdict expires and is probed again.
                        if (_statsReclassified.Add(name))
                            Log.Info("DNS-статистика: " + name + " — " + (result.Kind == DnsStats.Kind.Stub ? "фильтр DNS" : "нет адреса") + " (" + result.Why + ")");
                        // A stub verdict also asks DnsStats to reclassify what was already
                        // recorded for that host.
                        if (result.Kind == DnsStats.Kind.Stub)
                            DnsStats.Reclassify(name);
                        // Removes the host from the queue before replaying its records; each
                        // record runs in its own try block, so one failure does not skip the rest.
                        if (_statsPending.TryGetValue(name, out var waiting))
                        {
                            _statsPending.Remove(name);
                            foreach (Action<DnsStats.Kind> record in waiting)
                            {
                                try
                                {
                                    record(result.Kind);
                                }
                                catch (Exception ex)
                                {
                                    Log.Error("dns-stats-record", ex);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("dns-stats-probes", ex);
            }
            finally
            {
                _statsProbing = false;
            }
        }

        /// <summary>
        /// Loads a 64-pixel icon, with a generated fallback for entries that are not built in, and
        /// drops it if IconLoader does not consider it sharp. If no usable icon remains, it falls
        /// back to a monogram of the display name with its margin set to zero.
        /// </summary>
        internal FrameworkElement TileIconSmall(AppEntry entry, double size)
        {
            ImageSource source = null;
            try
            {
                source = IconLoader.Load(entry.IconPath, null, 64) ?? (entry.IsBuiltIn ? null : IconLoader.Fallback(entry));
                if (source != null && !IconLoader.IsSharp(source))
                    source = null;
            }
            catch
            {
                source = null;
            }
            if (source != null)
            {
                var image = new Image { Width = size, Height = size, Source = source, Stretch = Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                return image;
            }
            FrameworkElement monogram = MakeMonogram(TileDisplayName(entry), size);
            monogram.Margin = new Thickness(0d);
            return monogram;
        }

        /// <summary>
        /// All-traffic entries show a shared name instead of their stored Name.
        /// </summary>
        internal string TileDisplayName(AppEntry entry)
        {
            if (!entry.IsAllTraffic)
                return entry.Name;
            return AllTrafficName();
        }

        /// <summary>
        /// Takes one of two paths. If the service is installed but stopped and at least one engine
        /// exists, it only hands the engine over. Otherwise it goes ahead only when the service is
        /// absent, both executables exist and the scheduled task is installed. It tries the
        /// firewall task without a rights prompt, polls for the service for up to 60 seconds, and
        /// then falls back to an elevated install. System checks run on the thread pool, and
        /// ConfigureAwait(true) brings each await back to the UI thread.
        /// </summary>
        private async Task MoveEngineToServiceAsync()
        {
            if (_serviceMoveRunning)
                return;
            try
            {
                if (await Task.Run(() => MihomoSetup.IsServiceInstalled() && !MihomoSetup.ServiceRunning() && MihomoSetup.CountEngines(_config) > 0).ConfigureAwait(true))
                {
                    _serviceMoveRunning = true;
                    await HandEngineToServiceAsync().ConfigureAwait(true);
                    return;
                }
                if (!await Task.Run(() =>
                        !MihomoSetup.IsServiceInstalled()
                        && File.Exists(MihomoSetup.ServiceExePath())
                        && File.Exists((_config?.MihomoExePath ?? "").Trim())
                        && MihomoSetup.IsTaskInstalled()).ConfigureAwait(true))
                    return;

                _serviceMoveRunning = true;
                if (await Task.Run(() => MihomoSetup.CanMigrateViaFirewallTask()).ConfigureAwait(true))
                {
                    Log.Info("Перевод движка на службу: через задачу брандмауэра, без запроса прав.");
                    await Task.Run(() => MihomoSetup.RunLegacyFirewallTask()).ConfigureAwait(true);
                    for (int i = 0; i < SilentMoveWaitSeconds; i++)
                    {
                        await Task.Delay(1000).ConfigureAwait(true);
                        if (MihomoSetup.IsServiceInstalled())
                        {
                            Log.Info("Перевод движка на службу: готово.");
                            await HandEngineToServiceAsync().ConfigureAwait(true);
                            return;
                        }
                    }
                    Log.Info("Перевод движка на службу: задача брандмауэра не сделала это за " + SilentMoveWaitSeconds + " с — ставлю службу с запросом прав.");
                }

                // Запрос прав показывается только при видимом окне.
                while (_hidden)
                    await Task.Delay(5000).ConfigureAwait(true);
                // Checks again after waiting for the window, since an update may have started or
                // the service may have appeared meanwhile.
                if (_updating || MihomoSetup.IsServiceInstalled())
                    return;

                string err = "";
                // Install counts as failed if it returns false or the service still is not there
                // afterwards; the error text is appended only when it is not empty.
                if (!await Task.Run(() => MihomoSetup.InstallElevated(_config, out err)).ConfigureAwait(true) || !MihomoSetup.IsServiceInstalled())
                {
                    Log.Info("Перевод движка на службу не удался" + (err.Length > 0 ? ": " + err : ".") + " Работаю через задачи, как раньше.");
                    return;
                }
                // The live config is applied again only if the engine actually comes up; the
                // engine state is refreshed either way.
                if (await EnsureMihomoRunningAsync(CancellationToken.None).ConfigureAwait(true))
                    ReapplyLiveConfig(null);
                RefreshEngineState();
            }
            catch (Exception ex)
            {
                Log.Error("move-to-service", ex);
            }
            finally
            {
                _serviceMoveRunning = false;
            }
        }

        /// <summary>
        /// Does nothing during an update. It starts the engine through the service, waits for it,
        /// reapplies the live config on success, and then logs the service state and refreshes the
        /// UI.
        /// </summary>
        private async Task HandEngineToServiceAsync()
        {
            if (_updating)
                return;
            Log.Info("Перевод движка на службу: перезапускаю движок через службу.");
            await Task.Run(() => MihomoSetup.StartEngineAlone(_config)).ConfigureAwait(true);
            if (await EnsureMihomoRunningAsync(CancellationToken.None).ConfigureAwait(true))
                ReapplyLiveConfig(null);
            Log.Info("Перевод движка на службу: " + MihomoSetup.ServiceState() + ".");
            RefreshEngineState();
        }

        private void HookNicIpChanges()
        {
            if (_nicIpHooked)
                return;
            _nicIpHooked = true;
            // The event arrives off the UI thread, so the flag updates are posted to the
            // Dispatcher. Setting the due time 3 seconds ahead merges a burst of changes into one
            // refresh, and any failure to post is ignored.
            NetworkChange.NetworkAddressChanged += (s, e) =>
            {
                try
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _nicIpDue = DateTime.UtcNow.AddSeconds(3d);
                        if (_nicIpBusy)
                            _nicIpChangedWhileBusy = true;
                    }));
                }
                catch { }
            };
        }

        /// <summary>
        /// Every 5 seconds it compares the names of up cards that have an address with the last
        /// checked list. A mismatch, such as a newly plugged-in card, sets the due time to
        /// MinValue, so the refresh runs in this same call.
        /// </summary>
        private void MaybeRefreshNicIps()
        {
            HookNicIpChanges();
            if (!ShowNicPlate || _nicIpBusy)
                return;
            if (DateTime.UtcNow >= _nicIpCardsCheckedAt.AddSeconds(5d))
            {
                _nicIpCardsCheckedAt = DateTime.UtcNow;
                try
                {
                    var upNow = NetCards.List()
                        .Where(c => c.Up && NicIpLookup.CardAddress(c.Name) != null)
                        .Select(c => c.Name);
                    if (!upNow.SequenceEqual(_nicIpCards.Select(c => c.Name), StringComparer.OrdinalIgnoreCase))
                        _nicIpDue = DateTime.MinValue;
                }
                catch { }
                CheckNicStates();
            }
            if (DateTime.UtcNow < _nicIpDue)
                return;
            RefreshNicIps();
        }

        /// <summary>
        /// Once a baseline exists, any change in the card-state signature logs the current card
        /// states and rebuilds the tiles.
        /// </summary>
        private void CheckNicStates()
        {
            try
            {
                string sig = NicStatesSig();
                if (_nicStatesSig != null && sig != _nicStatesSig)
                {
                    Log.Info("Сетевые карты: " + string.Join(", ", CurrentNetCards().Select(c => c.Name + " — " + NetCards.StateText(c))) + ".");
                    RebuildTiles();
                }
                _nicStatesSig = sig;
            }
            catch (Exception ex)
            {
                Log.Error("nic-states", ex);
            }
        }

        /// <summary>
        /// Runs as async void; the finally block always clears the busy flag and sets the next due
        /// time, including when no cards are up.
        /// </summary>
        private async void RefreshNicIps()
        {
            _nicIpBusy = true;
            bool anyFailed = false;
            bool softFailed = false;
            try
            {
                List<NetCard> cards = NetCards.List()
                    .Where(c => c.Up && NicIpLookup.CardAddress(c.Name) != null)
                    .ToList();
                _nicIpCards = cards;
                // Cards that disappeared lose their result and failure count, and their internet
                // flag is set back to true.
                foreach (string gone in _nicIp.Keys
                             .Where(k => !cards.Any(c => string.Equals(c.Name, k, StringComparison.OrdinalIgnoreCase)))
                             .ToList())
                {
                    _nicIp.Remove(gone);
                    _nicIpFails.Remove(gone);
                    NetCards.SetInternet(gone, true);
                }
                // Renders once before the lookups so that plates of removed cards go away at once.
                RenderStats();
                if (cards.Count == 0)
                    return;

                List<IPAddress> servers = await NicIpLookup.ServerAddressesAsync(_mihomo, CancellationToken.None).ConfigureAwait(true);
                // Starts one lookup per card in parallel, all sharing the same resolved server
                // list, and waits for all of them to finish.
                List<Task<NicIpLookup.Result>> tasks = cards
                    .Select(c => NicIpLookup.LookupAsync(c.Name, servers, _mihomo, CancellationToken.None))
                    .ToList();
                await Task.WhenAll(tasks).ConfigureAwait(true);

                foreach (Task<NicIpLookup.Result> task in tasks)
                {
                    NicIpLookup.Result result = task.Result;
                    _nicIp.TryGetValue(result.Card, out var previous);
                    if (result.Ok)
                    {
                        _nicIpFails.Remove(result.Card);
                    }
                    else
                    {
                        // Example: a card's first failure raises its count to 1, which is below 2,
                        // so the previous result stays on screen and a 15-second retry is
                        // scheduled. A second failure in a row replaces the result with the
                        // failure.
                        _nicIpFails.TryGetValue(result.Card, out int fails);
                        _nicIpFails[result.Card] = fails = fails + 1;
                        anyFailed = true;
                        // Одиночный сбой не показываем — сначала быстрый повтор.
                        if (fails < NicIpFailsToShow)
                        {
                            softFailed = true;
                            Log.Info("Сетевая карта «" + result.Card + "» (" + result.LocalIp + "): проверка не прошла, повтор через " + NicIpSoftRetrySeconds + " с — " + result.Error);
                            continue;
                        }
                    }
                    _nicIp[result.Card] = result;
                    NetCards.SetInternet(result.Card, result.Ok);
                    // Logs only when a card's result is new or its status or external address has
                    // changed.
                    if (previous == null || previous.Ok != result.Ok || previous.Ip != result.Ip)
                    {
                        Log.Info("Сетевая карта «" + result.Card + "» (" + result.LocalIp + "): "
                                 + (result.Ok
                                     ? "внешний адрес " + result.Ip + " · " + PlaceOf(result) + (result.Org.Length > 0 ? " · " + result.Org : "")
                                     : "внешний адрес не определён — " + result.Error));
                    }
                }
            }
            catch (Exception ex)
            {
                anyFailed = true;
                Log.Error("nic-ip", ex);
            }
            finally
            {
                _nicIpBusy = false;
                // Priority of the next due time: a change during the run gives 3 seconds, an
                // unshown failure 15, a shown failure 60, and otherwise 10 minutes; a run with
                // both an unshown and a shown failure retries after 15 seconds.
                _nicIpDue = _nicIpChangedWhileBusy ? DateTime.UtcNow.AddSeconds(3d)
                          : softFailed ? DateTime.UtcNow.AddSeconds(NicIpSoftRetrySeconds)
                          : anyFailed ? DateTime.UtcNow.AddSeconds(NicIpRetrySeconds)
                          : DateTime.UtcNow.AddMinutes(NicIpRefreshMinutes);
                _nicIpChangedWhileBusy = false;
                RenderStats();
                CheckNicStates();
            }
        }
    }
}
