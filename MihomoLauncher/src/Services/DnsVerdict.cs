using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
    /// <summary>
    /// Вердикт по одному хосту: настоящий ли ответ DNS или заглушка.
    /// Заглушкой (Stub) считаются EDE 15/16/17, адреса 0.0.0.0 / :: / 127.0.0.1 / ::1, REFUSED,
    /// NXDOMAIN или пустой ответ без SOA и негативный SOA AdGuard. Остальное — без вердикта.
    /// </summary>
    public static class DnsVerdict
    {
        // ── ответ DNS в формате JSON ────────────────────────────────
        static readonly Regex StatusRx    = new Regex(@"""Status""\s*:\s*(\d+)", RegexOptions.Compiled);
        /// <summary>
        /// Matches only records whose fields come in the order data, name, type. A record in
        /// another order is not seen and counts as absent.
        /// </summary>
        static readonly Regex RecordRx    = new Regex(@"""data""\s*:\s*""(?<d>[^""]*)""\s*,\s*""name""\s*:\s*""[^""]*""\s*,\s*""type""\s*:\s*(?<t>\d+)", RegexOptions.Compiled);
        static readonly Regex AuthorityRx = new Regex(@"""Authority""\s*:\s*\[(?<a>.*?)\]", RegexOptions.Compiled | RegexOptions.Singleline);
        static readonly Regex EdeRx       = new Regex(@"EDE:\s*(\d+)", RegexOptions.Compiled);

        public sealed class Result
        {
            public bool Known;                        // хоть какой-то ответ получен
            /// <summary>
            /// Kind stays NoAddress for every outcome except Stub. Known only says that a Status
            /// field was found.
            /// </summary>
            public DnsStats.Kind Kind = DnsStats.Kind.NoAddress;
            public string Why = "";                   // в какой он категории и почему (во вкладке)
        }

        public static Result Classify(string json)
        {
            var r = new Result();
            json = json ?? "";

            var m = StatusRx.Match(json);
            if (!m.Success) { r.Why = "нет ответа"; return r; }
            r.Known = true;
            int status = int.Parse(m.Groups[1].Value);

            // ── 1) EDE: сервер сам сообщил о блокировке
            foreach (Match em in EdeRx.Matches(json))
                if (em.Groups[1].Value is "15" or "16" or "17")   // BLOCKED / CENSORED / FILTERED
                { r.Kind = DnsStats.Kind.Stub; r.Why = "EDE " + em.Groups[1].Value; return r; }

            // ── 2) записи берём только до «Authority»
            var ansJson = json;
            // Only records before the "Authority" key count as answers, so an SOA or an address in
            // the authority section never makes a host look resolved. The first occurrence of the
            // key is the cut point.
            var cut = json.IndexOf("\"Authority\"", StringComparison.Ordinal);
            if (cut >= 0) ansJson = json.Substring(0, cut);

            var recs = RecordRx.Matches(ansJson).Cast<Match>()
                               .Where(x => x.Groups["t"].Value is "1" or "28")      // А / AAAA
                               .Select(x => x.Groups["d"].Value).ToList();
            if (recs.Count > 0)
            {
                bool allStub = recs.All(a => a is "0.0.0.0" or "::" or "127.0.0.1" or "::1");
                if (allStub) { r.Kind = DnsStats.Kind.Stub; r.Why = "заглушка " + recs[0]; }
                else      { r.Why = "сейчас адрес есть"; }            // Known, но НЕ решаем
                return r;
            }

            // ── 3) записей нет: отказ, либо «есть домен, нет такой записи», либо SERVFAIL
            if (status == 5) { r.Kind = DnsStats.Kind.Stub; r.Why = "REFUSED"; return r; }

            if (status is 3 or 0)                       // NXDOMAIN / пусто
            {
                var a = AuthorityRx.Match(json);
                bool soaFromServer = a.Success &&
                    Regex.IsMatch(a.Groups["a"].Value, @"""type""\s*:\s*6\b");          // запись SOA

                // An NXDOMAIN or empty NOERROR reply with no SOA record in Authority is treated as
                // a stub.
                if (!soaFromServer)
                { r.Kind = DnsStats.Kind.Stub; r.Why = (status == 3 ? "NXDOMAIN" : "пусто") + " без SOA"; return r; }

                // ── 4) негативный SOA-заглушка AdGuard
                if (a.Groups["a"].Value.IndexOf("fake-for-negative-caching", StringComparison.OrdinalIgnoreCase) >= 0)
                { r.Kind = DnsStats.Kind.Stub; r.Why = "SOA AdGuard"; return r; }

                r.Why = (status == 3 ? "NXDOMAIN" : "нет A") + " + SOA";    // похоже на реальный домен
                return r;
            }
            // Statuses other than 0, 3 and 5 are Known but get no verdict.
            r.Why = "Status " + status;          // SERVFAIL / NOTIMP — провал, НЕ решаем
            return r;
        }

        /// <summary>Вердикт по списку хостов. Если direct-nameserver’ы известны — спрашиваем первый из них
        /// напрямую; если их нет — спрашиваем через сам Mihomo.</summary>
        public static async Task<Dictionary<string, Result>> ProbeAsync(AppConfig cfg, MihomoController? ctl,
                                                                        IList<string> names)
        {
            // Keys ignore case, so names that differ only in case share one entry and the later
            // answer wins.
            var res = new Dictionary<string, Result>(StringComparer.OrdinalIgnoreCase);

            var direct = MihomoConfigBuilder.LastDirectDns;
            if (direct == null || direct.Count == 0)
            {
                if (ctl == null) return res;
                foreach (var n in names)
                    res[n] = Classify(await ctl.DnsQueryRawAsync(n).ConfigureAwait(false));      // через сам Mihomo
                return res;
            }
            try
            {
                // Only the first direct server is asked. An exception is logged, and the
                // dictionary is returned with whatever it holds.
                foreach (var a in await DirectDns.QueryAsync(cfg, direct[0], names, System.Threading.CancellationToken.None).ConfigureAwait(false))
                    res[a.Name] = a.Ok ? Classify(a.Raw) : new Result { Why = a.Error };
            }
            catch (Exception ex) { Log.Info("DNS-статистика: не спросить " + direct[0] + " — " + ex.Message); }
            return res;
        }
    }
}
