/*
 * Shared test fixtures. Clips makes a unique temporary folder, renders the two clips into it with
 * ffmpeg on creation, and deletes the folder with everything in it on disposal. Website starts a
 * local Python server, reads the address it prints, and exposes that address through the
 * FRAMELIFT_API environment variable until it is disposed. WebsiteCollection puts the classes that
 * use the server into one xUnit collection, so they share one server and don't run at the same
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using FrameLift.Core;
using Xunit;

namespace FrameLift.Tests
{
    /// <summary>A two-second test picture with a sine tone, clip.mp4, and its 2x upscale, clip_final.mp4.</summary>
    public sealed class Clips : IDisposable
    {
        /// <summary>
        /// A new GUID in N format, 32 hex digits without dashes, gives each fixture its own folder.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "framelift-test-" + Guid.NewGuid().ToString("N"));
        public string Original => Path.Combine(Folder, "clip.mp4");
        public string Final => Path.Combine(Folder, "clip_final.mp4");
        /// <summary>
        /// A client whose token provider returns null, built only to learn its tools folder.
        /// </summary>
        public string Tools { get; } = new EngineClient(() => null).ToolsDir;

        public Clips()
        {
            Directory.CreateDirectory(Folder);
            // testsrc and sine both last two seconds; -shortest ends the file with the shorter
            // stream.
            Ffmpeg("-f lavfi -i testsrc=size=160x120:rate=15:duration=2 -f lavfi -i sine=frequency=440:duration=2 -shortest -pix_fmt yuv420p \"" + Original + "\"");
            Ffmpeg("-i \"" + Original + "\" -vf scale=320:240 -pix_fmt yuv420p \"" + Final + "\"");
        }

        public void Ffmpeg(string args)
        {
            // -v error limits ffmpeg's log to errors and -y lets it overwrite existing files; on
            // failure the assert message carries ffmpeg's output.
            var r = Shell.Run("ffmpeg", "-v error -y " + args);
            Assert.True(r.Ok, r.Output);
        }

        public void Dispose() { Directory.Delete(Folder, true); }
    }

    /// <summary>Runs stubs/website.py on a free port and points FRAMELIFT_API at it.</summary>
    public sealed class Website : IDisposable
    {
        readonly Process _server;
        public string Address { get; }

        public Website()
        {
            // Runs the script from the test output folder with argument 0; standard output is
            // redirected so its first line can be read.
            _server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "website.py") + "\" 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Blocks until the server prints its address, so the variable is set only after the
            // server has said where it listens.
            Address = _server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("FRAMELIFT_API", Address);
        }

        public void Dispose()
        {
            // The variable is cleared before the server process is killed.
            Environment.SetEnvironmentVariable("FRAMELIFT_API", null);
            _server.Kill();
            _server.Dispose();
        }
    }

    /// <summary>The tests that change FRAMELIFT_API, one at a time.</summary>
    [CollectionDefinition("website")]
    public sealed class WebsiteCollection : ICollectionFixture<Website> { }
}
