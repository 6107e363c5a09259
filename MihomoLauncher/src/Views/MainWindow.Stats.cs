/*
 * Declares state shared by the stats, DNS, network-card, connection, speed, retry and
 * slot-assignment code of the main window. Host and card maps ignore case, connection and speed
 * maps compare ordinally, and maps built without a comparer use the default case-sensitive string
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfWindow = System.Windows.Window;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using DnsMode = MihomoLauncher.Services.DnsStats.Kind;
using DnsOutcome = MihomoLauncher.Services.DnsVerdict.Result;

namespace MihomoLauncher.Views
{
    public partial class MainWindow
    {
        readonly Dictionary<string, string> _statsHostIp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, StatsVerdict> _statsVerdicts = new Dictionary<string, StatsVerdict>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Callbacks are queued per key as lists, each taking a DnsStats.Kind, so several callers
        /// can wait on the same key.
        /// </summary>
        readonly Dictionary<string, List<Action<DnsStats.Kind>>> _statsPending = new Dictionary<string, List<Action<DnsStats.Kind>>>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _statsReclassified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, NicIpLookup.Result> _nicIp = new Dictionary<string, NicIpLookup.Result>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, int> _nicIpFails = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        List<NetCard> _nicIpCards = new List<NetCard>();
        /// <summary>
        /// Both times start at DateTime.MinValue, earlier than any real time, so a first comparison
        /// with the current time finds them already passed.
        /// </summary>
        DateTime _nicIpDue = DateTime.MinValue;
        DateTime _nicIpCardsCheckedAt = DateTime.MinValue;
        readonly Dictionary<string, Dictionary<string, WhoConn>> _whoRecent = new Dictionary<string, Dictionary<string, WhoConn>>(StringComparer.Ordinal);
        Dictionary<string, List<WhoConn>> _whoNow = new Dictionary<string, List<WhoConn>>(StringComparer.Ordinal);
        readonly Dictionary<string, WhoSeen> _whoLast = new Dictionary<string, WhoSeen>(StringComparer.Ordinal);
        string _statsPingSet = "";
        readonly Dictionary<string, int?> _proxyDelay = new Dictionary<string, int?>(StringComparer.Ordinal);
        readonly HashSet<string> _launchingIds = new HashSet<string>();
        readonly Dictionary<string, SpeedView> _speedViews = new Dictionary<string, SpeedView>(StringComparer.Ordinal);
        readonly Dictionary<string, double[]> _speedNow = new Dictionary<string, double[]>(StringComparer.Ordinal);
        /// <summary>
        /// Starts true, so the speed map is treated as stale until it is first built.
        /// </summary>
        bool _speedMapDirty = true;
        int _tileCols = 6;
        readonly Dictionary<string, DateTime> _retryNextAt = new Dictionary<string, DateTime>();
        readonly Dictionary<string, int> _retryFails = new Dictionary<string, int>();
        string _tunDevice = "";
        readonly HashSet<string> _engineFailLogged = new HashSet<string>();
        readonly HashSet<string> _workingApps = new HashSet<string>();
        /// <summary>
        /// _assignment and _appliedAssignment are separate maps keyed by id, and neither ignores
        /// case.
        /// </summary>
        readonly Dictionary<string, string> _assignment = new Dictionary<string, string>();
        readonly Dictionary<string, string> _appliedAssignment = new Dictionary<string, string>();
        readonly Dictionary<string, ProxySlotInfo> _proxySlot = new Dictionary<string, ProxySlotInfo>();
        readonly Dictionary<string, string> _platePick = new Dictionary<string, string>();
        readonly Dictionary<string, string> _proxyGeo = new Dictionary<string, string>();
        readonly Dictionary<string, ParsedProxy> _parsedProxy = new Dictionary<string, ParsedProxy>();
        DateTime _pathScanAtUtc = DateTime.MinValue;
        string _captionFull = "";
        readonly HashSet<string> _waitingReconnect = new HashSet<string>();
        readonly HashSet<string> _loggedSlotErrors = new HashSet<string>();
        /// <summary>
        /// A single-slot semaphore: at most one holder passes it at a time until Release is called.
        /// </summary>
        readonly SemaphoreSlim _liveEditGate = new SemaphoreSlim(1, 1);
    }
}
