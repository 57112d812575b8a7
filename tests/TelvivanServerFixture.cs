using System;
using System.Net;
using System.Net.Sockets;
using TelvivanServer;

namespace TelviVanTimeTracker.Tests
{
    /// <summary>
    /// Starts the Telvivan stand-in on a free port and makes it this process's HTTP proxy, before
    /// the first request is sent.
    /// </summary>
    public sealed class TelvivanServerFixture : IDisposable
    {
        public const string User = "ann";
        public const string Password = "secret";

        private readonly Server server;

        public TelvivanServerFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            this.server = new Server(port, User, Password);
            this.server.Start();
            Environment.SetEnvironmentVariable("http_proxy", "http://localhost:" + port);
        }

        public void Dispose()
        {
            this.server.Dispose();
        }
    }
}
