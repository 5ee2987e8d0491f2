/*
 * Tests against the licence server stand-in, started from the test output as the README starts
 * it: the licence check is refused, and the connectivity check counts a target that answers with
 * an error status but not one that does not answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CalvoNo.Engine;
using CalvoNo.Licensing;
using Xunit;

namespace CalvoNo.Tests
{
    public sealed class LicenseServerFixture : IDisposable
    {
        public readonly string Url;
        private readonly Process _server;

        public LicenseServerFixture()
        {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            _server = Process.Start(new ProcessStartInfo("dotnet",
                "\"" + Path.Combine(AppContext.BaseDirectory, "LicenseServer.dll") + "\" " + port)
                { RedirectStandardOutput = true });
            // The stand-in prints its line once it listens.
            _server.StandardOutput.ReadLine();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
        }
    }

    public class LicenseServerTests : IClassFixture<LicenseServerFixture>
    {
        private readonly LicenseServerFixture _server;

        public LicenseServerTests(LicenseServerFixture server) => _server = server;

        [Fact]
        public async Task Refresh_AgainstStandIn_IsRefusedWithItsError()
        {
            License.ServerUrl = _server.Url;
            var st = await License.RefreshAsync();
            Assert.Equal(Plan.None, st.Plan);
            Assert.False(st.Active);
            Assert.Contains("устройство " + Hwid.Get() + " не активировано", st.Error);
        }

        [Fact]
        public async Task CountReachable_CountsErrorStatus_NotSilence()
        {
            var saved = (string[])Connectivity.Targets.Clone();
            var closed = "http://127.0.0.1:" + LicenseServerFixture.FreePort();
            for (int i = 0; i < saved.Length; i++) Connectivity.Targets[i] = i == 0 ? _server.Url : closed;
            try
            {
                Assert.Equal(1, await Connectivity.CountReachableAsync(3000));
            }
            finally { Array.Copy(saved, Connectivity.Targets, saved.Length); }
        }
    }
}
