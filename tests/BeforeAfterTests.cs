/*
 * Builds before/after comparison videos from the shared two-second clip and its 320x240 upscale.
 * The tests check the output's name, size, length and audio, the progress reports, and that the
 * stills are cleaned up. Each run goes through Make, which hands MakeAsync the fixture's clips and
 * the Art method, so MakeAsync can ask for stills at the height it needs. Art renders each still
 * as a one-frame PNG in the fixture folder with ffmpeg. The theory runs the four explicit
 * framings, and a tools folder without ffmpeg must fail with a readable message.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FrameLift.Core;
using Xunit;

namespace FrameLift.Tests
{
    /// <summary>Before/after videos through the ffmpeg stand-in, with test stills in place of CompareArtMaker's.</summary>
    public class BeforeAfterTests : IClassFixture<Clips>
    {
        readonly Clips _clips;
        public BeforeAfterTests(Clips clips) { _clips = clips; }

        /// <summary>
        /// Keeps the largest value reported, so a late or repeated lower report can't hide that
        /// progress reached 1.0.
        /// </summary>
        sealed class Highest : IProgress<double>
        {
            public double Value;
            public void Report(double v) { Value = Math.Max(Value, v); }
        }

        CompareArt Art(int w, int h)
        {
            // Renders one solid-colour frame of sw by sh pixels through ffmpeg's lavfi colour
            // source and returns the PNG's path.
            string Still(string name, string colour, int sw, int sh)
            {
                var path = Path.Combine(_clips.Folder, name + ".png");
                _clips.Ffmpeg("-f lavfi -i color=c=" + colour + ":s=" + sw + "x" + sh + " -frames:v 1 \"" + path + "\"");
                return path;
            }
            // Only the handle depends on the requested height h, so it spans that height; the
            // other stills and offsets are fixed.
            return new CompareArt
            {
                Before = Still("before", "black", 40, 16),
                After = Still("after", "red", 40, 16),
                Handle = Still("handle", "white", 8, h),
                Mark = Still("mark", "gray", 60, 12),
                HandleWidth = 8, LabelPad = 4, LabelTop = 10, MarkLeft = 4, MarkBottom = 20,
            };
        }

        Task<string> Make(string tools, string framing, double seconds, IProgress<double> progress)
        {
            // 160 and 120 are the original clip's size as Clips makes it; Art goes in as a
            // delegate for MakeAsync to call.
            return BeforeAfter.MakeAsync(tools, _clips.Original, 0, framing, 160, 120, _clips.Final, seconds, Art, progress, CancellationToken.None);
        }

        [Fact]
        public async Task MakeWritesTheComparisonBesideTheFinalClip()
        {
            var progress = new Highest();
            var output = await Make(_clips.Tools, "auto", 1.5, progress);
            Assert.Equal(Path.Combine(_clips.Folder, "clip_BEFORE_AFTER.mp4"), output);
            var info = BeforeAfter.Read(_clips.Tools, output);
            // Canvas(320, 240) stays 320x240, since the short side is under the 1080 cap.
            Assert.Equal(BeforeAfter.Canvas(320, 240), (info.W, info.H));
            Assert.InRange(info.Duration, 1.4, 1.6);
            Assert.True(info.Audio);
            Assert.Equal(1.0, progress.Value);
            // Every still Art wrote must be gone once MakeAsync returns.
            Assert.Empty(Directory.GetFiles(_clips.Folder, "*.png"));
        }

        [Theory]
        [InlineData("crop")]
        [InlineData("fit_black")]
        [InlineData("fit_blur")]
        [InlineData("fill")]
        public async Task EachFramingGivesAVideo(string framing)
        {
            var output = await Make(_clips.Tools, framing, 1, null);
            Assert.Equal(320, BeforeAfter.Read(_clips.Tools, output).W);
            // Deleting keeps each case's video out of the folder the whole class shares.
            File.Delete(output);
        }

        [Fact]
        public async Task AToolsFolderWithoutFfmpegIsAnError()
        {
            // The clip folder holds clips but no ffmpeg, so it serves as a tools folder that lacks
            // it.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Make(_clips.Folder, "auto", 1, null));
            Assert.Contains("FrameLift's ffmpeg is missing", ex.Message);
        }
    }
}
