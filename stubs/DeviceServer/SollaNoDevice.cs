// Stand-in for the SollaNo pressure controller (Telvanex.Drivers.SollaNo's SollaNoDriver talks to its HTTP API): an HTTP server on 127.0.0.1
// that keeps the mode and the target pressure the driver sets and reports the pressure as reached.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DeviceServer
{
    /// <summary>The SollaNo controller's HTTP API, as far as the driver's jobs use it, on 127.0.0.1.</summary>
    public sealed class SollaNoDevice : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string Mode = "idle";
        public float Target;
        public uint CurState;
        public bool RangeFails;
        public int TargetWrites;
        /// <summary>The new tuples and the lag a pressure pull reports.</summary>
        public uint Count = 1, Lag;

        /// <summary>Port 0: a free one.</summary>
        public SollaNoDevice(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The API's address, for SollaNoDriver.ApiServerUrl.</summary>
        public string Url { get; }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string? reply = Answer(context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath, body);
                context.Response.StatusCode = reply == null ? 500 : 200;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply ?? ""));
                context.Response.Close();
            }
        }

        private string? Answer(string request, string body)
        {
            switch (request)
            {
                case "GET /api/config/version": return "{\"hw\":1,\"v\":3,\"m\":1,\"fw\":\"1.0\"}";
                case "GET /api/mode": return $"{{\"mode\":\"{Mode}\"}}";
                case "POST /api/mode": Mode = JsonDocument.Parse(body).RootElement.GetProperty("mode").GetString()!; return "{}";
                case "POST /api/config/flow": return "{}";
                case "GET /api/config/range": return RangeFails ? null : "{\"min\":-800,\"max\":1000}";
                case "GET /api/config/reservoir": return "{\"rpmin\":0,\"rpmax\":1200,\"rvmin\":-900,\"rvmax\":-100}";
                case "POST /api/pressure/target":
                    TargetWrites++;
                    Target = JsonDocument.Parse(body).RootElement.GetProperty("targetPressure").GetSingle();
                    return "{}";
                case "GET /api/pressure":
                    return string.Create(CultureInfo.InvariantCulture,
                        $"{{\"curState\":{CurState},\"data\":[{{\"state\":0,\"tp\":{Target},\"fp\":{Target},\"flow\":3}}],\"count\":{Count},\"lastId\":0,\"lag\":{Lag}}}");
                case "GET /api/pressure/reservoir": return "{\"rp\":1100,\"rv\":-850}";
                case "GET /api/lasterror": return "{\"type\":1,\"msg\":\"wet\",\"code\":0}";
                default: return null;
            }
        }

        public void Dispose() => listener.Close();
    }
}
