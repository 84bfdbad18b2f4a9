using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DeadCenter.Core;
using DeadCenter.Licensing;
using Xunit;

namespace DeadCenter.Tests
{
    /// <summary>
    /// LicenseClient against the license server stand-in, started here on a free port of this
    /// machine, with the app's DEADCENTER_API pointing at it.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        readonly HttpListener _server;

        public LicenseTests()
        {
            // Runs Sandbox's static constructor before anything reads Paths.Folder.
            Sandbox.Use();
            string url = "http://localhost:" + FreePort() + "/";
            _server = Stubs.LicenseServer.Start(url);
            Environment.SetEnvironmentVariable("DEADCENTER_API", url);
        }

        public void Dispose() => _server.Close();

        static int FreePort()
        {
            // Port 0 asks the system for any free port; the listener is stopped at once so the
            // server can bind the port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public async Task KeyIsRefusedAndAccessStaysClosed()
        {
            var client = new LicenseClient();
            var r = await client.ActivateAsync(" ct-abcd 1234 ");
            Assert.False(r.Ok);
            Assert.Equal("invalid_key", r.Error);
            Assert.True(r.Definitive);
            Assert.False(string.IsNullOrEmpty(r.Message));
            Assert.False(client.IsValid);
        }

        [Fact]
        public async Task EmptyKeyIsAnsweredWithoutARequest()
        {
            var r = await new LicenseClient().ActivateAsync("   ");
            Assert.Equal("empty", r.Error);
            Assert.False(r.Definitive);
        }

        [Fact]
        public async Task NothingListeningIsANetworkFailure()
        {
            // A port freed a moment ago with nothing bound to it, so the request can't connect.
            Environment.SetEnvironmentVariable("DEADCENTER_API", "http://localhost:" + FreePort());
            var r = await new LicenseClient().ActivateAsync("CT-ABCD-1234");
            Assert.False(r.Ok);
            Assert.Equal("network", r.Error);
            Assert.False(r.Definitive);
        }

        [Fact]
        public void UnsignedCachedTokenIsNotALicense()
        {
            var client = new LicenseClient();
            string payload = "{\"k\":\"CT-ABCD-1234\",\"m\":\"" + client.MachineIdValue + "\",\"p\":\"lifetime\",\"e\":4102444800,\"i\":1700000000,\"pr\":[\"deadcenter\"]}";
            Directory.CreateDirectory(Paths.Folder);
            // Standard base64 with the padding dropped and + and / swapped for - and _.
            string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // After the dot come 64 zero bytes in place of a signature, so LoadCached must reject
            // the file even though its machine id is this machine's.
            File.WriteAllText(Path.Combine(Paths.Folder, "license.dat"), Base64Url(Encoding.UTF8.GetBytes(payload)) + "." + Base64Url(new byte[64]));
            client.LoadCached();
            Assert.False(client.IsValid);
            Assert.Null(client.Current);
        }
    }
}
