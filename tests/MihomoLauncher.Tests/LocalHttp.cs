using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MihomoLauncher.Tests
{
    /// <summary>A web server on 127.0.0.1 at a free port: Reply answers each request.</summary>
    internal sealed class LocalHttp : IDisposable
    {
        private readonly HttpListener _http = new HttpListener();
        public readonly string Url;
        public Func<HttpListenerRequest, (int Status, string Body)> Reply = request => (404, "");

        public LocalHttp()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _http.Prefixes.Add(Url);
            _http.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await _http.GetContextAsync(); } catch { return; }
                    try
                    {
                        var (status, body) = Reply(c.Request);
                        c.Response.StatusCode = status;
                        if (status / 100 == 3) c.Response.RedirectLocation = Url;
                        var bytes = Encoding.UTF8.GetBytes(body);
                        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        c.Response.Close();
                    }
                    catch { }   // a request the client cancelled
                }
            });
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => _http.Close();
    }
}
