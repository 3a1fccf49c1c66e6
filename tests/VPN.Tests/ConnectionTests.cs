/*
 * Tests ConnectionManager and its LocalServiceManager against a LocalServiceStub on a free
 * loopback port. They check the proxy fields the service receives, how SOCKS ports are applied and
 * saved, that each HTTP call closes its socket, that the node and routing choices persist, and how
 * the manager behaves when the service is down. xUnit builds a new instance for each test, so
 * every test gets its own service, freshly reset settings and a new manager, and Dispose tears
 * them down afterwards.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Stubs;
using VPN.API;
using VPN.Core;
using Xunit;

namespace VPN.Tests
{
    /// <summary>
    /// Against the local service's stand-in, on the port handed to the app as its default (there
    /// is no registry here, so that port is used).
    /// </summary>
    public class ConnectionTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the port is chosen before the
        /// service is started.
        /// </summary>
        private readonly LocalServiceStub service = new LocalServiceStub(TestSetup.FreePort());
        /// <summary>
        /// Resets the shared settings file so values written by an earlier test cannot leak into
        /// this one.
        /// </summary>
        private readonly SettingsManager settings = TestSetup.FreshSettings();
        private readonly ConnectionManager manager;

        public ConnectionTests()
        {
            // The service is started first; the manager is then given the port part of
            // service.Url.
            service.Start();
            manager = new ConnectionManager(settings, "DalrotiaVPNService", "DalrotiaVPNService.exe",
                new Uri(service.Url).Port, @"Dalrotia\VPN");
        }

        public void Dispose()
        {
            // Ends the manager's stats checks before the service goes away; this runs after every
            // test.
            manager.StopConnectionStatsChecks();
            service.Dispose();
        }

        [Fact]
        public async Task ConnectEnablesTheProxyAndDisconnectEndsIt()
        {
            var node = new VpnNode { Id = "nl-ams", Host = "ams.example", Port = 443, Protocol = "https" };
            var account = new Account { Id = 7, Email = "ann@mail.example" };
            // Before any connect, the service reports no start date.
            Assert.Null(await manager.LocalServiceManager.GetConnectionStartDate());

            Assert.True(await manager.StartConnection(node, account, "proxy-token", true));
            Assert.Equal("https://ams.example:443", (string)service.Proxy["proxy_hostname"]);
            Assert.Equal("7", (string)service.Proxy["proxy_username"]);
            Assert.Equal("proxy-token", (string)service.Proxy["proxy_password"]);
            Assert.True((bool)service.Proxy["use_smart_route"]);
            var started = await manager.LocalServiceManager.GetConnectionStartDate();
            // The range runs from -1 to 5 seconds, so a start date slightly ahead of DateTime.Now
            // still passes.
            Assert.InRange(DateTime.Now - started.Value, TimeSpan.FromSeconds(-1), TimeSpan.FromSeconds(5));

            await manager.StopConnection();
            Assert.Null(await manager.LocalServiceManager.GetConnectionStartDate());
        }

        [Fact]
        public async Task SocksPortsAreSavedOnlyWhenTheServiceTakesThem()
        {
            int port5 = TestSetup.FreePort(), port4 = TestSetup.FreePort();
            // A successful call must update both the saved settings and the service.
            Assert.True(await manager.SetSOCKSPorts(port5, port4));
            Assert.Equal((port5, port4), (settings.LocalSOCKS5Port, settings.LocalSOCKS4Port));
            Assert.Equal((port5, port4), (service.Socks5Port, service.Socks4Port));

            // Port 0 lets the OS choose a port; the listener keeps holding it, so the port counts
            // as busy.
            var busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            try
            {
                var busyPort = ((IPEndPoint)busy.LocalEndpoint).Port;
                Assert.False(await manager.LocalServiceManager.IsPortAvailable(busyPort));
                Assert.True(await manager.LocalServiceManager.IsPortAvailable(TestSetup.FreePort()));
                Assert.False(await manager.SetSOCKSPorts(busyPort, TestSetup.FreePort()));
                Assert.Equal((port5, port4), (settings.LocalSOCKS5Port, settings.LocalSOCKS4Port));
            }
            finally { busy.Stop(); }
        }

        [Fact]
        public async Task EachCallToTheServiceClosesItsConnection()
        {
            // A raw listener stands in for the service here, so the test can watch the socket
            // itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var local = new LocalServiceManager("DalrotiaVPNService", "DalrotiaVPNService.exe",
                    ((IPEndPoint)listener.LocalEndpoint).Port, @"Dalrotia\VPN");
                // Not awaited yet, so the test can first accept the connection and answer it.
                var call = local.GetConnectionStartDate();
                using var socket = await listener.AcceptSocketAsync();
                var buffer = new byte[4096];
                await socket.ReceiveAsync(buffer, SocketFlags.None);
                // The body "false" is 5 bytes, matching Content-Length, and the call must turn it
                // into a null start date.
                await socket.SendAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nfalse"), SocketFlags.None);
                Assert.Null(await call);

                // A client left open would hold the connection until its idle timeout.
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // ReceiveAsync returns 0 once the client closes its side. If it never closes, the
                // token cancels after 5 s and the test fails with a cancellation exception.
                while (await socket.ReceiveAsync(buffer, SocketFlags.None, wait.Token) > 0) { }
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void TheSelectedNodeAndRoutingAreKept()
        {
            manager.SelectNode(new VpnNode { Id = "de-fra" });
            manager.EnableGlobalRouting(true);

            // A separate manager loading from the file shows the values were persisted, not just
            // held in memory.
            var read = new SettingsManager();
            Assert.True(read.LoadSettings());
            Assert.Equal("de-fra", read.SelectedNode.IDName);
            Assert.True(read.IsGlobalRoutingEnabled);
            // A second manager built on the loaded settings must expose the same node and routing.
            var next = new ConnectionManager(read, "DalrotiaVPNService", "DalrotiaVPNService.exe", 1, @"Dalrotia\VPN");
            next.StopConnectionStatsChecks();
            Assert.Equal("de-fra", next.SelectedNode.IDName);
            Assert.True(next.IsGlobalRoutingEnabled);
        }

        [Fact]
        public async Task DisconnectWithTheServiceDownStillSucceedsAndConnectFails()
        {
            // Disposing the service mid-test leaves nothing listening on the port, while the
            // manager still targets it.
            service.Dispose();
            Assert.True(await manager.LocalServiceManager.StopConnection());
            Assert.False(await manager.StartConnection(new VpnNode(), new Account(), "proxy-token", false));
        }
    }
}
