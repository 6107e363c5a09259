using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services;

/// <summary>
/// Кил-свитч: разрешить выбранным программам выходить в сеть только через тоннель Mihomo.
///
/// План записывается в текстовый файл состояния и выполняется фоновой задачей установщика.
/// У защиты два состояния: выключена (план пуст, правил нет) и включена (программы выходят
/// только из тоннеля). Поддерживаются IPv4 и IPv6.
/// </summary>
public static class FirewallGuard
{
    public const string Group = "MihomoLauncher";
    private const string SigPrefix = "MihomoLauncher plan=";

    private const string TunnelSpace = "198.18.0.0/16"; /* маршрут тоннеля (fake-ip), никогда не «утечка» */
    private const string V6Global = "2000::/3";          /* всё глобальное адресное пространство IPv6 */
    private const int ReleaseWaitSeconds = 6;

    private static readonly string[] ExemptRemoteBase =
    { /* IPv4-направления, которые кил-свитч не блокирует (локальные и служебные сети) */
        "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16",
        "172.16.0.0/12", "192.168.0.0/16", "198.18.0.0/16", "224.0.0.0/4", "240.0.0.0/4"
    };

    private static readonly object _syncLock = new();
    private static string _lastFailedSig = "";
    private static string? _verifiedSig;
    private static DateTime _verifiedAtUtc = DateTime.MinValue;
    private static DateTime _taskMissingUntilUtc = DateTime.MinValue;
    private static readonly TimeSpan ReverifyAfter = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RecheckTaskAfter = TimeSpan.FromMinutes(10);

    public sealed class ProgramRef
    {
        public string Label = "";
        public string Path = "";
    }

    public sealed class Plan
    {
        public FirewallMode Mode = FirewallMode.Off;
        public bool IsEmpty => Mode == FirewallMode.Off || Programs.Count == 0;

        public string LocalV4 = "";
        public string RemoteV4 = "";
        public string RemoteV6 = "";
        public List<ProgramRef> Programs = new();
        public string Signature = "";
    }

    /* Всегда собирается заново из актуального AppConfig. */
    public static Plan Build(AppConfig cfg, IEnumerable<string>? tunAddresses = null)
    {
        var p = new Plan();
        if (cfg == null) return p;
        p.Mode = cfg.FirewallKillSwitch ? FirewallMode.Programs : FirewallMode.Off;
        if (p.Mode == FirewallMode.Off)
        {
            p.Signature = "";
            return p;
        }

        /* Уникальные программы с включённым KillSwitch/LockNic; сам лаунчер и движок пропускаются. */
        var seenProg = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in (cfg.Apps ?? new List<AppEntry>()).Where(a => a != null && (a.KillSwitch || a.LockNic)))
        {
            foreach (var pr in app.Programs ?? new List<RuleProgram>())
            {
                var path = (pr?.Path ?? "").Trim();
                if (path.Length == 0 || IsOursOrEngine(cfg, path)) continue;
                if (!seenProg.Add(path)) continue;
                p.Programs.Add(new ProgramRef { Label = app.Name + " · " + SafeFileName(path), Path = path });
            }
        }

        if (p.Programs.Count == 0)
        {
            /* Программ для защиты не осталось: план пуст, защита снимается. */
            p.Signature = "";
            return p;
        }

        /* Правило действует для любых локальных IPv4, кроме адресов тоннеля:
         * 198.18.0.0/16 и собственных адресов TUN-интерфейса. */
        var spaceParts = new List<string> { TunnelSpace };
        foreach (var a in tunAddresses ?? Enumerable.Empty<string>())
        {
            if (IPAddress.TryParse((a ?? "").Trim(), out var ip) && ip.AddressFamily == AddressFamily.InterNetwork &&
                !InTunnelSpace(ip))
                spaceParts.Add(ip + "/32");
        }

        p.LocalV4 = ComplementText(spaceParts, AddressFamily.InterNetwork);

        /* Удалённые адреса: всё, кроме служебных сетей и живых адресов сессий удалённого
         * рабочего стола; IPv4 и IPv6 считаются раздельно. */
        var exemptV4 = new List<string>(ExemptRemoteBase);
        var peerV6 = new List<string>();
        foreach (var cidr in LivePeers(cfg))
            if (cidr.IndexOf(':') >= 0) peerV6.Add(cidr);
            else exemptV4.Add(cidr);

        p.RemoteV4 = ComplementText(exemptV4, AddressFamily.InterNetwork);
        p.RemoteV6 = V6RemoteText(peerV6);
        p.Signature = Sign(p);
        return p;
    }

    /// <summary>
    /// Живые одноранговые адреса сессий удалённого рабочего стола, только когда включён параметр, чтобы защита кил-свитча не
    /// обрывала управляющее соединение. Возвращается пустой список, когда параметр выключен.
    /// </summary>
    private static List<string> LivePeers(AppConfig cfg)
    {
        if (cfg?.RemoteDesktopSafeMode != true) return new List<string>();
        try
        {
            return (RdpClients.ActivePeerCidrs() ?? new List<string>())
                .Select(p => (p ?? "").Trim())
                .Where(p => p.Length > 0)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch { return new List<string>(); }
    }

    /* Сам лаунчер и движок Mihomo никогда не попадают под правило, иначе кил-свитч
     * перекрыл бы собственный тоннель. */
    private static bool IsOursOrEngine(AppConfig cfg, string path)
    {
        try
        {
            var name = Path.GetFileName(path);
            if (VersionInfo.IsLauncherFileName(name)) return true;

            var exe = (cfg?.MihomoExePath ?? "").Trim();
            if (exe.Length > 0 && string.Equals(Path.GetFileName(exe), name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch { }
        return false;
    }

    private static string SafeFileName(string path)
    {
        try { return Path.GetFileName(path); } catch { return path; }
    }

    private static bool InTunnelSpace(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return b.Length == 4 && b[0] == 198 && b[1] == 18;
    }

    /* ---------- Состояние, на которое смотрит фоновая задача планировщика ---------- */
    public static string StatePath => Path.Combine(VersionInfo.DataUserDir, "firewall.state");

    public static void WriteState(Plan plan)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# MihomoLauncher firewall plan — generated, do not edit");
        sb.AppendLine("v=1");
        sb.AppendLine("mode=" + (plan.Mode == FirewallMode.Programs ? "programs" : "off"));
        sb.AppendLine("sig=" + plan.Signature);
        sb.AppendLine("local4=" + plan.LocalV4);
        sb.AppendLine("remote4=" + plan.RemoteV4);
        sb.AppendLine("remote6=" + plan.RemoteV6);
        foreach (var p in plan.Programs)
            sb.AppendLine("prog=" + p.Label.Replace("|", "/") + "|" + p.Path);

        Directory.CreateDirectory(VersionInfo.DataUserDir);
        var tmp = StatePath + ".tmp";
        File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
        if (File.Exists(StatePath)) File.Delete(StatePath);
        File.Move(tmp, StatePath);
    }

    public static Plan ReadState()
    {
        var plan = new Plan();
        if (!File.Exists(StatePath)) return plan;
        foreach (var raw in File.ReadAllLines(StatePath))
        {
            var line = (raw ?? "").Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line.Substring(0, eq).Trim();
            var val = line.Substring(eq + 1).Trim();
            switch (key)
            {
                case "mode": plan.Mode = val == "programs" ? FirewallMode.Programs : FirewallMode.Off; break;
                case "sig": plan.Signature = val; break;
                case "local4": plan.LocalV4 = val; break;
                case "remote4": plan.RemoteV4 = val; break;
                case "remote6": plan.RemoteV6 = val; break;
                case "prog":
                    var bar = val.IndexOf('|');
                    if (bar > 0)
                        plan.Programs.Add(new ProgramRef { Label = val.Substring(0, bar), Path = val.Substring(bar + 1) });
                    break;
            }
        }
        return plan;
    }

    /* ---------- Сигнатура плана и действующие правила ---------- */
    private static string Sign(Plan plan)
    {
        /* Сигнатура записывается в Description каждого правила, по ней правила и сравнивают с планом. */
        var material = new StringBuilder();
        material.Append((int)plan.Mode).Append('\n').Append(plan.LocalV4).Append('\n')
                .Append(plan.RemoteV4).Append('\n').Append(plan.RemoteV6).Append('\n');
        foreach (var p in plan.Programs.OrderBy(p => p.Path, StringComparer.OrdinalIgnoreCase))
            material.Append(p.Path.ToLowerInvariant()).Append('\n');
        using var sha = SHA1.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(material.ToString()));
        var sb = new StringBuilder(16);
        for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2")); /* первых 8 байт достаточно */
        return sb.ToString();
    }

    /// <summary>
    /// Сигнатура плана, который сейчас записан в брандмауэр. Пустая строка, если правил
    /// группы нет, если их сигнатуры расходятся или если брандмауэр прочитать не удалось.
    /// </summary>
    public static string AppliedSignature()
    {
        string? sig = null;
        int count = 0;
        try
        {
            dynamic policy = NewPolicy();
            if (policy == null) return "";
            foreach (dynamic o in policy.Rules)
            {
                try
                {
                    if ((string)(o.Grouping ?? "") != Group) continue;
                    count++;
                    string s = SigOf((string)(o.Description ?? ""));
                    if (sig == null) sig = s;
                    else if (sig != s) return ""; /* правила разных планов — действующего плана нет */
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            /* Ошибка чтения: пишем в журнал и считаем, что плана нет. */
            try { Log.Error("firewall-read", ex); } catch { }
            return "";
        }
        if (count <= 0) return "";
        return sig ?? "";
    }

    /// <summary>Число правил группы MihomoLauncher в брандмауэре.</summary>
    public static int AppliedRuleCount()
    {
        int n = 0;
        try
        {
            dynamic policy = NewPolicy();
            if (policy == null) return 0;
            foreach (dynamic o in policy.Rules)
            {
                try
                {
                    if ((string)(o.Grouping ?? "") == Group) n++;
                }
                catch { }
            }
        }
        catch { }
        return n;
    }

    /// <summary>
    /// Сигнатура из описания правила: текст после <see cref="SigPrefix"/> до первого пробела.
    /// Пустая строка, если метки нет.
    /// </summary>
    private static string SigOf(string description)
    {
        var text = description ?? "";
        const string mark = SigPrefix;
        var i = text.IndexOf(mark, StringComparison.Ordinal);
        if (i < 0) return "";
        var rest = text.Substring(i + mark.Length);
        var space = rest.IndexOf(' ');
        return (space > 0 ? rest.Substring(0, space) : rest).Trim();
    }

    /* ---------- Установка плана ---------- */
    /// <summary>Применить план из файла состояния.</summary>
    public static int ApplyFromState() => Apply(ReadState());

    /// <summary>
    /// Привести правила брандмауэра к плану: добавить правила плана и удалить правила группы
    /// с другой сигнатурой. Возвращает число созданных правил или -1, если брандмауэр недоступен.
    /// </summary>
    public static int Apply(Plan plan)
    {
        dynamic? policy = NewPolicy();
        if (policy == null)
        {
            Log.Info("Брандмауэр: интерфейс Windows недоступен.");
            return -1;
        }

        var added = new List<string>();
        if (!plan.IsEmpty)
        {
            int idx = 0;
            foreach (var prog in plan.Programs)
            {
                idx++;
                if (!string.IsNullOrEmpty(plan.RemoteV4))
                    added.Add(AddRule(policy, plan, idx, "v4", prog, plan.LocalV4, plan.RemoteV4));
                if (!string.IsNullOrEmpty(plan.RemoteV6))
                    added.Add(AddRule(policy, plan, idx, "v6", prog, "*", plan.RemoteV6));
            }
        }

        var stale = new List<string>();
        try
        {
            foreach (dynamic o in policy.Rules)
            {
                string grouping = "", name = "", description = "";
                try
                {
                    grouping = (string)o.Grouping;
                    name = (string)o.Name;
                    description = (string)o.Description;
                }
                catch
                {
                    continue; /* правило, свойства которого не читаются, пропускаем */
                }
                /* Наши правила узнаём по группе; устаревшие — те, чья сигнатура не совпадает с планом. */
                if (!string.Equals(grouping, Group, StringComparison.Ordinal)) continue;
                if (plan.IsEmpty || SigOf(description) != plan.Signature) stale.Add(name);
            }
        }
        catch (Exception ex) { Log.Error("firewall-scan", ex); }

        foreach (var name in stale)
        {
            try { policy.Rules.Remove(name); }
            catch (Exception ex) { Log.Error("firewall-remove:" + name, ex); }
        }

        /* Неудачные добавления вернули null и не считаются. */
        int mihomoRules = added.Count(n => n != null);
        Log.Info("Брандмауэр: правил создано " + mihomoRules + ", убрано старых " + stale.Count + (plan.IsEmpty ? " (защита выключена)." : " (план " + plan.Signature + ")."));
        return mihomoRules;
    }

    /// <summary>Убрать все правила MihomoLauncher.</summary>
    public static int ClearAll() => Apply(new Plan());

    /// <summary>
    /// Снять защиту при выходе из приложения: записать пустой план, запустить фоновую задачу
    /// и дождаться, пока в брандмауэре не останется правил группы.
    /// Возврат true, когда защиты в брандмауэре не осталось (или когда она не была включена).
    /// </summary>
    public static bool ReleaseOnExit()
    {
        try
        {
            if (AppliedRuleCount() <= 0) return true; /* правил нет — снимать нечего */
            if (!MihomoSetup.IsFirewallTaskInstalled())
            {
                /* Без фоновой задачи снять правила нельзя. */
                return false;
            }

            /* Сначала пустой план, затем запуск задачи. */
            WriteState(new Plan()); /* план = нет MihomoLauncher в брандмауэре */
            if (!MihomoSetup.RunFirewallTask()) return false;
            var until = DateTime.UtcNow.AddSeconds(ReleaseWaitSeconds);
            while (DateTime.UtcNow < until)
            {
                Thread.Sleep(250);
                if (AppliedRuleCount() <= 0)
                {
                    Log.Info("Брандмауэр: защита снята при выходе.");
                    return true;
                }
            }
            Log.Info("Брандмауэр: снять защиту при выходе не удалось — правила останутся до следующего запуска.");
            return false;
        }
        catch (Exception ex) { try { Log.Error("firewall-release", ex); } catch { } return false; }
    }

    /// <summary>Создать одно блокирующее исходящее правило для программы; возвращает его имя или null.</summary>
    private static string? AddRule(dynamic policy, Plan plan, int index, string family, ProgramRef prog, string local, string remote)
    {
        var nameWithSig = "MihomoLauncher #" + index.ToString("00") + " " + family + " " + prog.Label + " [" + plan.Signature + "]";
        try
        {
            dynamic r = NewRule();
            if (r == null) return null;
            r.Name = nameWithSig;
            r.Description = SigPrefix + plan.Signature + "  — блокировка, когда трафик идёт мимо туннеля (кил-свитч MihomoLauncher)";
            r.Grouping = Group;
            r.ApplicationName = prog.Path;
            r.Direction = 2; /* наружу */
            r.Action = 0;    /* блокировать */
            r.Protocol = 256; /* любой протокол */
            r.Profiles = int.MaxValue;
            r.LocalAddresses = local;
            r.RemoteAddresses = remote;
            r.Enabled = true;
            policy.Rules.Add(r);
            return nameWithSig;
        }
        catch (Exception ex)
        {
            Log.Error("firewall-add:" + prog.Path, ex);
            return null;
        }
    }

    private static dynamic? NewPolicy()
    {
        try
        {
            var t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            return t == null ? null : Activator.CreateInstance(t);
        }
        catch (Exception ex) { try { Log.Error("firewall-policy", ex); } catch { } return null; }
    }

    private static dynamic? NewRule()
    {
        try
        {
            var t = Type.GetTypeFromProgID("HNetCfg.FWRule");
            return t == null ? null : Activator.CreateInstance(t);
        }
        catch (Exception ex) { try { Log.Error("firewall-rule", ex); } catch { } return null; }
    }

    /// <summary>IPv4-адреса TUN-интерфейса: по имени устройства или по адресу из 198.18.0.0/16.</summary>
    public static List<string> TunAddresses(string? device)
    {
        var list = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                bool named = !string.IsNullOrEmpty(device) && string.Equals(nic.Name, device, StringComparison.OrdinalIgnoreCase);

                IPInterfaceProperties props;
                try { props = nic.GetIPProperties(); } catch { continue; }
                var addrs = props.UnicastAddresses.Select(u => u.Address)
                                 .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
                bool tun = !named && addrs.Any(InTunnelSpace); /* по адресу, если имя не совпало */
                if (!named && !tun) continue;
                foreach (var a in addrs) list.Add(a.ToString());
            }
        }
        catch (Exception ex) { try { Log.Error("firewall-tun-addrs", ex); } catch { } }
        return list;
    }

    /* ---------- Синхронизация брандмауэра с планом ---------- */

    /// <summary>
    /// Применить план через фоновую задачу, если в брандмауэре записан другой. Подтверждённый
    /// результат кэшируется на ReverifyAfter, отсутствие задачи — на RecheckTaskAfter.
    /// Применение ожидается не дольше 20 секунд.
    /// </summary>
    public static bool SyncIfNeeded(AppConfig cfg, string? tunDevice = null)
    {
        lock (_syncLock)
        try
        {
            var plan = Build(cfg, TunAddresses(tunDevice));
            var sig = plan.IsEmpty ? "" : plan.Signature;

            if (sig == _verifiedSig && DateTime.UtcNow - _verifiedAtUtc < ReverifyAfter)
                return true;

            if (string.Equals(AppliedSignature(), sig, StringComparison.Ordinal))
            {
                _lastFailedSig = "";
                _verifiedSig = sig;
                _verifiedAtUtc = DateTime.UtcNow;
                return true;
            }
            _verifiedSig = null;

            /* Задача не установлена: повторно проверяем её не раньше RecheckTaskAfter. */
            if (DateTime.UtcNow < _taskMissingUntilUtc) return false;
            if (!MihomoSetup.IsFirewallTaskInstalled())
            {
                _taskMissingUntilUtc = DateTime.UtcNow + RecheckTaskAfter;
                if (_lastFailedSig != sig)
                {
                    _lastFailedSig = sig;
                    Log.Info("Брандмауэр: защита не установлена — нужна кнопка «Переустановить движок» (она регистрирует службу MihomoLauncherEngine).");
                }
                return false;
            }

            WriteState(plan);
            if (!MihomoSetup.RunFirewallTask()) return false;

            var wait = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < wait)
            {
                Thread.Sleep(400);
                if (string.Equals(AppliedSignature(), sig, StringComparison.Ordinal))
                {
                    _lastFailedSig = "";
                    _verifiedSig = sig;
                    _verifiedAtUtc = DateTime.UtcNow;
                    _taskMissingUntilUtc = DateTime.MinValue;
                    Log.Info(plan.IsEmpty ? "Брандмауэр: защита снята." : "Брандмауэр: защита включена для " + plan.Programs.Count + " программ.");
                    return true;
                }
            }

            if (_lastFailedSig != sig)
            {
                _lastFailedSig = sig;
                Log.Info("Брандмауэр: правила применить не удалось (" + MihomoSetup.FirewallHelperName() + " не отчиталась).");
            }
            return false;
        }
        catch (Exception ex) { try { Log.Error("firewall-sync", ex); } catch { } return false; }
    }

    /// <summary>Выполнить <see cref="SyncIfNeeded"/> в фоновом потоке.</summary>
    public static Task<bool> SyncAsync(AppConfig cfg, string? tunDevice = null)
        => Task.Run(() => SyncIfNeeded(cfg, tunDevice));

    /* ---------- Арифметика диапазонов адресов ---------- */
    /// <summary>
    /// Текстовый список диапазонов всех адресов семейства, кроме исключённых.
    /// </summary>
    private static string ComplementText(IEnumerable<string> excluded, AddressFamily family)
    {
        int width = family == AddressFamily.InterNetwork ? 32 : 128;
        var universe = new Span(BigInteger.Zero, (BigInteger.One << width) - 1);
        return RangesText(Complement(Parse(excluded, family), universe), family);
    }

    /// <summary>
    /// Удалённые адреса IPv6: глобальное пространство 2000::/3 без адресов сессий удалённого рабочего стола.
    /// </summary>
    private static string V6RemoteText(List<string> exemptPeers)
    {
        var universeList = Parse(new[] { V6Global }, AddressFamily.InterNetworkV6);
        if (universeList.Count == 0) return "";
        var universe = universeList[0];
        var peers = Parse(exemptPeers, AddressFamily.InterNetworkV6)
            .Where(p => p.Hi >= universe.Lo && p.Lo <= universe.Hi).ToList();
        if (peers.Count == 0) return V6Global;
        return RangesText(Complement(peers, universe), AddressFamily.InterNetworkV6);
    }

    private static List<Span> Parse(IEnumerable<string> items, AddressFamily family)
    {
        var list = new List<Span>();
        foreach (var raw in items ?? Enumerable.Empty<string>())
        {
            var item = (raw ?? "").Trim();
            if (item.Length == 0) continue;
            var slash = item.IndexOf('/');
            var ipText = slash > 0 ? item.Substring(0, slash) : item;
            if (!IPAddress.TryParse(ipText, out var ip) || ip.AddressFamily != family) continue;
            int width = family == AddressFamily.InterNetwork ? 32 : 128;
            int prefix = width;
            if (slash > 0 && (!int.TryParse(item.Substring(slash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out prefix) || prefix < 0 || prefix > width)) continue;
            var n = ToNumber(ip);
            BigInteger mask = prefix == 0 ? BigInteger.Zero : ((BigInteger.One << prefix) - 1) << (width - prefix);
            BigInteger lo = n & mask;
            BigInteger hi = lo | (((BigInteger.One << width) - 1) ^ mask);
            list.Add(new Span(lo, hi));
        }
        return list;
    }

    /// <summary>Части диапазона universe, не покрытые ни одним из spans.</summary>
    private static List<Span> Complement(List<Span> spans, Span universe)
    {
        var output = new List<Span>();
        var relevant = spans.Where(s => s.Hi >= universe.Lo && s.Lo <= universe.Hi)
                            .OrderBy(s => s.Lo).ToList();
        var next = universe.Lo;
        foreach (var s in relevant)
        {
            var lo = s.Lo < universe.Lo ? universe.Lo : s.Lo;
            var hi = s.Hi > universe.Hi ? universe.Hi : s.Hi;
            if (lo > next) output.Add(new Span(next, lo - 1));
            if (hi + 1 > next) next = hi + 1;
        }
        if (next <= universe.Hi) output.Add(new Span(next, universe.Hi));
        return output;
    }

    private static string RangesText(List<Span> spans, AddressFamily family)
    {
        var parts = new List<string>();
        foreach (var span in spans)
            parts.Add(span.Lo == span.Hi
                ? ToAddress(span.Lo, family).ToString()
                : ToAddress(span.Lo, family) + "-" + ToAddress(span.Hi, family));
        return string.Join(",", parts);
    }

    private static BigInteger ToNumber(IPAddress ip)
    {
        BigInteger value = BigInteger.Zero;
        foreach (var b in ip.GetAddressBytes()) value = (value << 8) | b;
        return value;
    }

    private static IPAddress ToAddress(BigInteger value, AddressFamily family)
    {
        int size = family == AddressFamily.InterNetwork ? 4 : 16;
        var bytes = new byte[size];
        for (int i = size - 1; i >= 0; i--)
        {
            bytes[i] = (byte)(value & 0xff);
            value >>= 8;
        }
        return new IPAddress(bytes);
    }

    private readonly struct Span
    {
        public readonly BigInteger Lo;
        public readonly BigInteger Hi;

        public Span(BigInteger lo, BigInteger hi)
        {
            Lo = lo;
            Hi = hi;
        }
    }
}
