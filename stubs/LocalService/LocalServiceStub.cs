// Stand-in for the product's own Windows service, which LocalServiceManager drives over HTTP on
// 127.0.0.1. It runs no proxy: it keeps what it is sent and answers as the service does.
// Start: dotnet run --project stubs/LocalService -- [port]   (default 48015, the app's default)
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;

namespace Stubs
{
    public class LocalServiceStub : StubHost
    {
        /// <summary>
        /// What enable_proxy was sent; null while the proxy is off.
        /// </summary>
        public JsonNode Proxy { get; private set; }
        public DateTimeOffset? EnabledAt { get; private set; }
        public int Socks5Port { get; private set; }
        public int Socks4Port { get; private set; }

        public LocalServiceStub(int port) : base($"http://127.0.0.1:{port}/")
        {
        }

        public static void Main(string[] args)
        {
            using (var stub = new LocalServiceStub(args.Length > 0 ? int.Parse(args[0]) : 48015))
            {
                stub.Start();
                Console.WriteLine($"Local service stand-in listening on {stub.Url}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        protected override string Handle(string path, HttpListenerRequest request, string body)
        {
            switch (path)
            {
                case "enable_proxy":
                    Proxy = JsonNode.Parse(body);
                    EnabledAt = DateTimeOffset.UtcNow;
                    Console.WriteLine($"Proxy enabled: {body}");
                    return "true";
                case "disable_proxy":
                    Proxy = null;
                    EnabledAt = null;
                    return "true";
                case "proxy_stats":
                    return EnabledAt == null ? "false" : EnabledAt.Value.ToUnixTimeSeconds().ToString();
                case "isportavailable":
                    return IsPortFree(int.Parse(body)) ? "true" : "false";
                case "setsocksport":
                    var ports = JsonNode.Parse(body);
                    int port5 = int.Parse((string)ports["port5"]), port4 = int.Parse((string)ports["port4"]);
                    if (!IsPortFree(port5) || !IsPortFree(port4)) { return "false"; }
                    Socks5Port = port5;
                    Socks4Port = port4;
                    return "true";
            }
            return null;
        }

        /// <summary>
        /// True when the port can really be bound on 127.0.0.1 now.
        /// </summary>
        private static bool IsPortFree(int port)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
