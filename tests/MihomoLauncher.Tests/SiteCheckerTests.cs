/*
 * Tests SiteChecker.ProbeAsync against a local server. A 2xx or 3xx answer counts as available,
 * and the 302 status is reported as it was received. A 403 counts as down with the reason "HTTP
 * 403". A port with no listener gives status 0 and a non-empty reason.
 */
using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class SiteCheckerTests
    {
        [Fact]
        public async Task ASiteIsUpOnA2xxOr3xxAnswerAndDownOnAnErrorOrNoAnswer()
        {
            using var http = new LocalHttp { Reply = request => request.RawUrl == "/ok" ? (204, "") : request.RawUrl == "/moved" ? (302, "") : (403, "region wall") };
            Task<SiteProbeResult> Probe(string url) => SiteChecker.ProbeAsync(url, 5, CancellationToken.None, null);

            var ok = await Probe(http.Url + "ok");
            Assert.Equal((true, 204), (ok.Available, ok.StatusCode));
            var moved = await Probe(http.Url + "moved");
            Assert.Equal((true, 302), (moved.Available, moved.StatusCode));
            var wall = await Probe(http.Url + "video");
            Assert.Equal((false, 403, "HTTP 403"), (wall.Available, wall.StatusCode, wall.Reason));
            // FreePort supplies a port that nothing listens on, so the connection itself fails and
            // no status code exists.
            var closed = await Probe("http://127.0.0.1:" + LocalHttp.FreePort() + "/");
            Assert.Equal((false, 0), (closed.Available, closed.StatusCode));
            Assert.NotEmpty(closed.Reason);
        }
    }
}
