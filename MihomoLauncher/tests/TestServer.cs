using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Every test class shares DataUser beside the test assembly: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MihomoLauncher.Tests
{
    /// <summary>An HttpListener on 127.0.0.1 that answers each request with what the test's handler returns and records it.</summary>
    public sealed class TestServer : IDisposable
    {
        public sealed class Request
        {
            public string Method;
            public string Path;
            public string Body;
            public string Authorization;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<Request, (int Status, byte[] Body)> _handle;

        public List<Request> Requests { get; } = new List<Request>();

        /// <summary>"http://127.0.0.1:port/".</summary>
        public string Url { get; }

        public TestServer(Func<Request, (int Status, byte[] Body)> handle)
        {
            _handle = handle;
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

        /// <summary>A port nothing listens on when this returns.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch { return; }
                var req = new Request
                {
                    Method = ctx.Request.HttpMethod,
                    Path = ctx.Request.RawUrl,
                    Body = new StreamReader(ctx.Request.InputStream).ReadToEnd(),
                    Authorization = ctx.Request.Headers["Authorization"],
                };
                lock (Requests) Requests.Add(req);
                try
                {
                    var (status, body) = _handle(req);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentLength64 = body?.Length ?? 0;
                    if (body != null) ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                catch { ctx.Response.StatusCode = 500; }
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch { }
            _listener.Close();
        }
    }
}
