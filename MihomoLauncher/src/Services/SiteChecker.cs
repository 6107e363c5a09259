/*
 * Checks whether a URL answers over HTTP, optionally through a given proxy, and reports the
 * outcome as a SiteProbeResult. Each call builds its own handler, client and request, sends one
 * GET and reads only the status code. Exceptions never escape: any failure leaves Available false
 * and StatusCode 0, with a reason text.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MihomoLauncher.Services
{
    public class SiteProbeResult
    {
        public bool Available { get; set; }
        /// <summary>0 when no HTTP answer came.</summary>
        public int StatusCode { get; set; }
        public string Reason { get; set; } = "";
    }

    /// <summary>
    /// Открывается ли сайт (через указанный прокси — так проверяется VPN-вариант).
    /// </summary>
    public static class SiteChecker
    {
        /// <summary>Available on a 2xx or 3xx answer; 4xx and 5xx (a block page, a region wall) are not.</summary>
        public static async Task<SiteProbeResult> ProbeAsync(string url, int timeoutSeconds, CancellationToken ct, IWebProxy proxy)
        {
            var r = new SiteProbeResult();
            try
            {
                // Redirects are not followed, so a 3xx answer is itself the result rather than the
                // page it points to.
                using (var handler = new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null, AllowAutoRedirect = false })
                using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) })
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    req.Headers.UserAgent.TryParseAdd(TorvelioApi.UserAgent);
                    // Completes once headers arrive, so the body is never downloaded.
                    using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        r.StatusCode = (int)resp.StatusCode;
                        // For example, 302 counts as available and 403 does not.
                        r.Available = r.StatusCode >= 200 && r.StatusCode < 400;
                        r.Reason = "HTTP " + r.StatusCode;
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { r.Reason = "timeout " + timeoutSeconds + " s"; }
            catch (Exception ex) { r.Reason = (ex.InnerException ?? ex).Message; }
            // After a failure, StatusCode is still 0 and only Reason is set.
            return r;
        }
    }
}
