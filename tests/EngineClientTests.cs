/*
 * Drives EngineClient against the shared clip with four kinds of call: a render trimmed from 0.5 s
 * to 1.5 s, a render with a cancelled token, a render of a missing file, and two probe commands.
 * Render outcomes come back as dictionaries whose "t" entry names them (result, cancelled or
 * error), so render failures are checked by value. RunAsync instead reports a failed probe by
 * throwing InvalidOperationException. Render output goes to an out folder inside the fixture
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FrameLift.Core;
using Xunit;

namespace FrameLift.Tests
{
    /// <summary>EngineClient as the library creates it, driving the engine stand-in.</summary>
    public class EngineClientTests : IClassFixture<Clips>
    {
        readonly Clips _clips;
        /// <summary>
        /// The token provider returns a fixed string; one client serves every test in the class.
        /// </summary>
        readonly EngineClient _engine = new EngineClient(() => "token");
        public EngineClientTests(Clips clips) { _clips = clips; }

        Task<Dictionary<string, object>> Render(string file, Action<Dictionary<string, object>> onEvent, CancellationToken ct)
        {
            // Trimming 0.5 to 1.5 s of the two-second clip leaves about one second, which the
            // duration check allows as 0.9 to 1.2.
            var settings = new Dictionary<string, object> { ["trim_start"] = 0.5, ["trim_end"] = 1.5 };
            return _engine.RenderAsync(file, settings, Path.Combine(_clips.Folder, "out"), onEvent, ct);
        }

        [Fact]
        public async Task RenderGivesTheFinalClipAtTwiceTheSize()
        {
            var events = new List<Dictionary<string, object>>();
            var result = await Render(_clips.Original, events.Add, CancellationToken.None);
            Assert.Equal("result", result["t"]);
            var final = (string)result["final"];
            Assert.Equal(Path.Combine(_clips.Folder, "out", "clip_final.mp4"), final);
            var info = BeforeAfter.Read(_engine.ToolsDir, final);
            // Twice the original 160x120.
            Assert.Equal((320, 240), (info.W, info.H));
            Assert.InRange(info.Duration, 0.9, 1.2);
            // events.Add collected everything passed to onEvent, and at least one of those events
            // must be a progress event.
            Assert.Contains(events, e => (string)e["t"] == "progress");
        }

        [Fact]
        public async Task CancellingTheTokenStopsTheRender()
        {
            // The token is already cancelled, yet the call must finish with a cancelled result
            // instead of throwing.
            var result = await Render(_clips.Original, null, new CancellationToken(true));
            Assert.Equal("cancelled", result["t"]);
        }

        [Fact]
        public async Task RenderOfAMissingClipEndsInAnError()
        {
            var result = await Render(Path.Combine(_clips.Folder, "gone.mp4"), null, CancellationToken.None);
            Assert.Equal("error", result["t"]);
            // The error text, under "m", must name the missing file.
            Assert.Contains("gone.mp4", (string)result["m"]);
        }

        [Fact]
        public async Task ProbeReturnsTheClipsSize()
        {
            // probe answers with a dictionary that S.I reads; the sizes must be the original's
            // 160x120.
            var info = await _engine.RunAsync("probe " + EngineClient.Quote(_clips.Original));
            Assert.Equal(160, S.I(info, "width"));
            Assert.Equal(120, S.I(info, "height"));
        }

        [Fact]
        public async Task ProbeOfAFileThatIsNoVideoThrowsTheEnginesMessage()
        {
            var text = Path.Combine(_clips.Folder, "notes.txt");
            File.WriteAllText(text, "not a video");
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.RunAsync("probe " + EngineClient.Quote(text)));
            // The engine's message, naming the file, must reach the exception.
            Assert.Contains("Couldn't read notes.txt", ex.Message);
        }
    }
}
