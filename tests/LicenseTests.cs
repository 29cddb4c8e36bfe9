/*
 * Checks licence activation and cached-licence loading through LicenseClient. The class sits in
 * the website collection, so the server and FRAMELIFT_API stay fixed while each test runs. Results
 * carry Ok, an Error code and Definitive, which tells an answer from the server apart from a
 * failure to reach it. Tests that change the environment or the licence file in Paths.Folder
 * restore them in finally blocks.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FrameLift.Core;
using FrameLift.Licensing;
using Xunit;

namespace FrameLift.Tests
{
    /// <summary>The licence check against the licence server stand-in, which refuses every key.</summary>
    [Collection("website")]
    public class LicenseTests
    {
        /// <summary>
        /// The cached licence lives in the app folder; tests check it isn't written and remove what
        /// they write.
        /// </summary>
        static readonly string LicenseFile = Path.Combine(Paths.Folder, "license.dat");

        [Fact]
        public async Task AKeyTheServerRefusesActivatesNothing()
        {
            var license = new LicenseClient();
            var r = await license.ActivateAsync("ct-abcde-fghij");
            Assert.False(r.Ok);
            Assert.Equal("invalid_key", r.Error);
            // Definitive because the server answered.
            Assert.True(r.Definitive);
            Assert.False(license.IsValid);
            // A refused key leaves no licence file behind.
            Assert.False(File.Exists(LicenseFile));
        }

        [Fact]
        public async Task AnEmptyKeyAsksNothing()
        {
            // A key of only spaces fails with the empty code.
            var r = await new LicenseClient().ActivateAsync("  ");
            Assert.Equal("empty", r.Error);
            Assert.False(r.Ok);
        }

        [Fact]
        public async Task AServerThatDoesNotAnswerIsANetworkError()
        {
            // Binding port 0 gets a free port from the OS; stopping the listener leaves it closed,
            // so a connection there fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Kept so the finally block can point later tests back at the server.
            var website = AppConfig.Website;
            Environment.SetEnvironmentVariable("FRAMELIFT_API", "http://127.0.0.1:" + port);
            try
            {
                var r = await new LicenseClient().ActivateAsync("CT-ABCDE");
                Assert.Equal("network", r.Error);
                // Not definitive, since no answer came.
                Assert.False(r.Definitive);
            }
            finally { Environment.SetEnvironmentVariable("FRAMELIFT_API", website); }
        }

        [Fact]
        public async Task WithoutAValidLicenceNothingOpens()
        {
            Directory.CreateDirectory(Paths.Folder);
            File.WriteAllText(LicenseFile, "not a token");
            var license = new LicenseClient();
            // The file is removed even if LoadCached throws, so no broken licence is left for
            // other tests.
            try { license.LoadCached(); }
            finally { File.Delete(LicenseFile); }
            Assert.False(license.IsValid);
            Assert.Null(license.Token);
            // With no valid token, refresh returns false and the portal URL request throws.
            Assert.False(await license.RefreshAsync());
            await Assert.ThrowsAsync<InvalidOperationException>(() => license.GetPortalUrlAsync());
        }
    }
}
