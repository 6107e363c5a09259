using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    /// <summary>The engine's REST API played by an HttpListener on 127.0.0.1.</summary>
    public class MihomoControllerTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance, so parallel tests never share a config file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ml-ctl-" + Guid.NewGuid().ToString("N"));
        private readonly LocalHttp _http = new LocalHttp();
        private readonly List<string> _seen = new List<string>();   // "METHOD url body"
        private readonly AppConfig _cfg;
        /// <summary>
        /// Every route answers 404 unless a test scripts it, so a call to an unexpected URL fails
        /// rather than passing by accident.
        /// </summary>
        private Func<string, string, (int, string)> _reply = (method, url) => (404, "");

        public MihomoControllerTests()
        {
            // Authority keeps only host and port of the listener's URL, the form MihomoApiAddr
            // takes.
            _cfg = new AppConfig { MihomoApiAddr = new Uri(_http.Url).Authority, MihomoSecret = "s3cret", MihomoWorkDir = _dir };
            _http.Reply = request =>
            {
                string body = new StreamReader(request.InputStream).ReadToEnd();
                lock (_seen) _seen.Add(request.HttpMethod + " " + request.RawUrl + " " + body);
                // Only the exact bearer secret reaches the scripted reply. Anything else gets 401,
                // which is how the wrong-secret case below is driven.
                return request.Headers["Authorization"] == "Bearer s3cret"
                    ? _reply(request.HttpMethod, request.RawUrl) : (401, "{\"message\":\"Unauthorized\"}");
            };
        }

        public void Dispose()
        {
            _http.Dispose();
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task TheVersionIsReadWithTheSecretSent()
        {
            _reply = (m, u) => u == "/version" ? (200, "{\"meta\":true,\"version\":\"v1.19.25\"}") : (404, "");

            Assert.Equal("v1.19.25", await new MihomoController(_cfg).GetVersionAsync());
            // Each new controller reads the changed secret. A failed read gives an empty string,
            // not null, while the probe reports Unauthorized.
            _cfg.MihomoSecret = "wrong";
            Assert.Equal("", await new MihomoController(_cfg).GetVersionAsync());
            Assert.Equal(MihomoController.ApiState.Unauthorized, await new MihomoController(_cfg).ProbeApiAsync());
        }

        [Fact]
        public async Task AReloadTheEngineRejectsPutsThePreviousConfigBack()
        {
            var ctl = new MihomoController(_cfg);
            _reply = (m, u) => m == "PUT" && u == "/configs?force=true" ? (204, "") : (404, "");

            Assert.True(ctl.WriteConfig("mode: rule\n"));
            // The same text again returns false: WriteConfig reports whether the file changed.
            Assert.False(ctl.WriteConfig("mode: rule\n"));
            Assert.True(await ctl.ReloadAsync());
            // The reload names the written file in a JSON body rather than sending its text.
            Assert.Contains("PUT /configs?force=true {\"path\":\"" + ctl.ConfigPath + "\"}", _seen);

            // Every route now answers 400, so the reload fails and the text written before it must
            // be back on disk.
            _reply = (m, u) => (400, "{\"message\":\"rules[0] [BAD,x] error: unsupported rule type\"}");
            Assert.True(ctl.WriteConfig("mode: rule\nrules:\n  - BAD,x\n"));
            Assert.False(await ctl.ReloadAsync());
            Assert.Equal("mode: rule\n", File.ReadAllText(ctl.ConfigPath));
        }

        [Fact]
        public async Task OpenConnectionsAreListedAndTheChosenOnesClosed()
        {
            string Conn(string id, string host, string process, string rule, string dest) =>
                "{\"id\":\"" + id + "\",\"metadata\":{\"network\":\"tcp\",\"destinationIP\":\"" + dest + "\",\"destinationPort\":\"443\",\"host\":\"" + host +
                "\",\"process\":\"" + process + "\",\"processPath\":\"Apps\\\\" + process + "\",\"remoteDestination\":\"[2001:db8::1]:443\",\"sniffHost\":\"\"}," +
                "\"upload\":120,\"download\":4500,\"chains\":[\"vpn_home\"],\"rule\":\"" + rule + "\",\"rulePayload\":\"example.com\"}";
            // "c/2" has no destinationIP, so its address comes from remoteDestination with
            // brackets and port removed. The slash tests URL escaping of the id.
            string list = "{\"downloadTotal\":1,\"connections\":[" + Conn("c1", "WWW.Example.com", "chrome.exe", "DomainSuffix", "93.184.216.34") + "," +
                Conn("c/2", "", "game.exe", "ProcessName", "") + "," + Conn("c3", "badexample.com", "x.exe", "Match", "1.2.3.4") + "],\"memory\":5}";
            _reply = (m, u) => m == "GET" && u == "/connections" ? (200, list) : m == "DELETE" ? (204, "") : (404, "");
            var ctl = new MihomoController(_cfg);

            var stats = await ctl.GetConnectionStatsAsync();

            Assert.Equal(new[] { "c1", "c/2", "c3" }, stats.Select(s => s.Id));
            var c1 = stats[0];
            // Host is lowercased.
            Assert.Equal(("www.example.com", "chrome.exe", "Apps\\chrome.exe", "93.184.216.34", "443", "tcp", 120L, 4500L),
                (c1.Host, c1.Process, c1.ProcessPath, c1.DestIp, c1.Port, c1.Network, c1.Up, c1.Down));
            Assert.Equal(("DomainSuffix", "example.com"), (c1.Rule, c1.Payload));
            Assert.Equal("2001:db8::1", stats[1].DestIp);

            Assert.Equal(2, await ctl.CloseConnectionsAsync(new[] { ".example.com" }, new[] { "GAME.EXE" }));
            Assert.Contains("DELETE /connections/c1 ", _seen);
            Assert.Contains("DELETE /connections/c%2F2 ", _seen);
            Assert.DoesNotContain(_seen, s => s.StartsWith("DELETE /connections/c3"));
            Assert.Equal(1, await ctl.CloseConnectionsAsync(null, null, catchAll: true));
        }

        [Fact]
        public async Task ANodeIsUpWhenAnyProbeAnswersAndItsDelayIsRead()
        {
            // Only "vpn home", escaped as vpn%20home, ever answers, and only for a gstatic probe
            // or a 5000 ms timeout. Every other probe gets 504.
            _reply = (m, u) => u.StartsWith("/proxies/vpn%20home/delay?timeout=")
                ? (u.Contains("gstatic") || u.Contains("timeout=5000") ? (200, "{\"delay\":123}") : (504, "{\"message\":\"Timeout\"}"))
                : (504, "{\"message\":\"Timeout\"}");
            var ctl = new MihomoController(_cfg);

            Assert.True(await ctl.IsNodeUpAsync("vpn home"));
            Assert.False(await ctl.IsNodeUpAsync("dead"));
            Assert.Equal(123, await ctl.MeasureDelayAsync("vpn home"));
            Assert.Null(await ctl.MeasureDelayAsync("dead"));
            // Delay is measured with a 5000 ms timeout against the URL-encoded cp.cloudflare.com
            // generate_204 address.
            Assert.Contains(_seen, s => s.StartsWith("GET /proxies/vpn%20home/delay?timeout=5000&url=http%3A%2F%2Fcp.cloudflare.com%2Fgenerate_204"));
        }
    }
}
