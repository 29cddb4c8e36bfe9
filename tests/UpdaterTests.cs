/*
 * Checks Updater against the website server in three steps. CheckAsync must report the installer's
 * version, size and SHA-256. DownloadAsync must keep only a file that matches them and comes from
 * the expected site. RunInstaller must start the file with silent-install switches. The expected
 * bytes are read once from the copy in the test output folder and hashed with the local Sha256
 * helper.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using FrameLift.Core;
using Xunit;

namespace FrameLift.Tests
{
    /// <summary>The updater against the website stand-in, which offers FrameLift-Setup-1.3.0.exe.</summary>
    [Collection("website")]
    public class UpdaterTests
    {
        static readonly byte[] Installer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "website", "framelift", "FrameLift-Setup-1.3.0.exe"));

        static string Sha256(byte[] data)
        {
            // Lowercase hex, two digits per byte, the form the update info must match.
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        [Fact]
        public async Task CheckFindsTheNewerInstaller()
        {
            var u = await Updater.CheckAsync();
            Assert.Equal("1.3.0", u.Version);
            Assert.Equal(Installer.Length, u.Size);
            Assert.Equal(Sha256(Installer), u.Sha256);
        }

        [Fact]
        public async Task DownloadKeepsOnlyAnInstallerThatPassesItsChecks()
        {
            var u = await Updater.CheckAsync();
            var path = await Updater.DownloadAsync(u, null);
            Assert.Equal(Sha256(Installer), Sha256(File.ReadAllBytes(path)));

            // Any hash other than the installer's must make the download throw.
            u.Sha256 = new string('0', 64);
            var bad = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.DownloadAsync(u, null));
            Assert.Contains("safety check", bad.Message);

            // With the host also changed, the error must be about the host.
            u.Url = "http://downloads.example/FrameLift-Setup-1.3.0.exe";
            var elsewhere = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.DownloadAsync(u, null));
            Assert.Contains("isn't on the Solbenor Tools website", elsewhere.Message);
        }

        [Fact]
        public async Task RunInstallerStartsItSilently()
        {
            var path = await Updater.DownloadAsync(await Updater.CheckAsync(), null);
            // The served installer is made executable so it can be started here.
            Assert.True(Shell.Run("chmod", "+x \"" + path + "\"").Ok);
            // An old args file would end the wait below at once.
            File.Delete(path + ".args");
            Updater.RunInstaller(path);
            // Polls up to 100 times, 100 ms apart, for the installer to write the arguments it got
            // to path plus .args.
            for (var i = 0; i < 100 && !File.Exists(path + ".args"); i++) await Task.Delay(100);
            // A further pause before reading, since the file can exist before its writing ends.
            await Task.Delay(100);
            // The switches must arrive in this order, one per line.
            Assert.Equal(new[] { "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CLOSEAPPLICATIONS", "/RESTARTAPPLICATIONS" },
                File.ReadAllLines(path + ".args"));
        }
    }
}
