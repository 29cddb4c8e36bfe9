/*
 * Checks helpers that need no server: option lookup, quality words, the S settings readers,
 * JsonFile in Paths.Folder, Shell.Run, MachineId, and the naming and sizing rules of BeforeAfter.
 * The Shell tests start sh and sleep. The JsonFile tests write files under fresh GUID names and
 * delete them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using FrameLift.Core;
using FrameLift.Licensing;
using Xunit;

namespace FrameLift.Tests
{
    /// <summary>The rules the jobs rest on that need no stand-in.</summary>
    public class RulesTests
    {
        [Fact]
        public void FindMatchesTheValueIgnoringCaseElseTakesTheFirstChoice()
        {
            // "X264" matches "x264" whatever the case; 120 matches an Fps choice by value.
            Assert.Equal("x264", Options.Find(Options.Encoders, "X264").Value);
            Assert.Equal(120, Options.Find(Options.Fps, 120).Value);
            // An unknown or null value falls back to the list's first choice, auto for Framing.
            Assert.Equal("auto", Options.Find(Options.Framing, "sideways").Value);
            Assert.Equal("auto", Options.Find(Options.Framing, null).Value);
        }

        [Fact]
        public void QualityWordBands()
        {
            // Each band is checked at both edges: 14 is max, 15 to 18 visually lossless, 19 to 22
            // high, 23 to 28 the standard word, 29 small.
            Assert.Equal("max", Options.QualityWord(14));
            Assert.Equal("visually lossless", Options.QualityWord(15));
            Assert.Equal("visually lossless", Options.QualityWord(18));
            Assert.Equal("high", Options.QualityWord(19));
            Assert.Equal("high", Options.QualityWord(22));
            Assert.Equal("TikTok standard", Options.QualityWord(23));
            Assert.Equal("TikTok standard", Options.QualityWord(28));
            Assert.Equal("small", Options.QualityWord(29));
        }

        [Fact]
        public void SettingsReadersTakeEveryTypeJsonGivesAndFallBackToTheDefault()
        {
            // JavaScriptSerializer yields int for 3, long for 12345678901 (too big for int),
            // decimal for 2.75, string for "1.5", then bool and null, so every reader meets each
            // type it can get.
            var s = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                "{\"int\":3,\"long\":12345678901,\"decimal\":2.75,\"text\":\"1.5\",\"on\":true,\"none\":null}");
            Assert.Equal(3d, S.D(s, "int"));
            Assert.Equal(12345678901d, S.D(s, "long"));
            Assert.Equal(2.75, S.D(s, "decimal"));
            Assert.Equal(1.5, S.D(s, "text"));
            // S.I rounds: 2.75 becomes 3, where truncation would give 2.
            Assert.Equal(3, S.I(s, "decimal"));
            Assert.True(S.B(s, "on"));
            Assert.Equal("3", S.T(s, "int"));
            // A null value, a missing key and a null dictionary all fall back to the given
            // default.
            Assert.Equal(7, S.I(s, "none", 7));
            Assert.Equal(4.5, S.D(s, "missing", 4.5));
            Assert.True(S.B(null, "on", true));
            Assert.Equal("x", S.T(null, "text", "x"));
        }

        [Fact]
        public void JsonFileSavesOverAnOldFileAndLoadsItBack()
        {
            var name = "test-" + Guid.NewGuid().ToString("N") + ".json";
            try
            {
                // The first save makes sure the second one writes over an existing file.
                JsonFile.Save(name, new AppSettings { Preset = "Real footage" });
                JsonFile.Save(name, new AppSettings
                {
                    Preset = "Gameplay",
                    OutputFolder = "/clips",
                    OpenFolderWhenDone = false,
                    Defaults = new Dictionary<string, object> { ["fps"] = 60 },
                });
                var back = JsonFile.Load<AppSettings>(name);
                Assert.Equal("Gameplay", back.Preset);
                Assert.Equal("/clips", back.OutputFolder);
                Assert.False(back.OpenFolderWhenDone);
                // fps is read back with S.I, whatever numeric type the JSON round trip gave it.
                Assert.Equal(60, S.I(back.Defaults, "fps"));
            }
            finally { File.Delete(Path.Combine(Paths.Folder, name)); }
        }

        [Fact]
        public void JsonFileGivesTheDefaultsForAMissingOrBrokenFile()
        {
            var name = "test-" + Guid.NewGuid().ToString("N") + ".json";
            // A file that doesn't exist loads as settings with default values.
            Assert.Equal("Solbenor style", JsonFile.Load<AppSettings>(name).Preset);
            try
            {
                // Broken JSON must also give the defaults instead of throwing.
                File.WriteAllText(Path.Combine(Paths.Folder, name), "{ not json");
                var broken = JsonFile.Load<AppSettings>(name);
                Assert.Equal("Solbenor style", broken.Preset);
                Assert.True(broken.OpenFolderWhenDone);
            }
            finally { File.Delete(Path.Combine(Paths.Folder, name)); }
        }

        [Fact]
        public void ShellRunGivesOutputAndExitCode()
        {
            // sh writes one line to standard output and one to standard error, then exits with 3.
            var r = Shell.Run("sh", "-c \"echo out; echo err >&2; exit 3\"");
            Assert.Equal(3, r.Code);
            Assert.False(r.Ok);
            Assert.Contains("out", r.Output);
            // Output carries both streams.
            Assert.Contains("err", r.Output);
        }

        [Fact]
        public void ShellRunReportsAMissingProgramAndATimeout()
        {
            // A program that can't be started gives code -2.
            Assert.Equal(-2, Shell.Run("framelift-no-such-program", "").Code);
            // The third argument is a limit the ten-second sleep exceeds; a timed-out run gives
            // code -1 and the text timed out.
            var slow = Shell.Run("sleep", "10", 300);
            Assert.Equal(-1, slow.Code);
            Assert.Equal("timed out", slow.Output);
        }

        [Fact]
        public void MachineIdIs32HexDigitsAndTheSameEachTime()
        {
            var id = MachineId.Compute();
            // Lowercase hex only, exactly 32 digits.
            Assert.Matches(new Regex("^[0-9a-f]{32}$"), id);
            Assert.Equal(id, MachineId.Compute());
        }

        [Fact]
        public void CanvasCapsTheShortSideAt1080AndNeverEnlarges()
        {
            // The short side is brought to 1080 and the long side scaled with it, so 3840x2160
            // halves to 1920x1080; portrait sizes mirror this.
            Assert.Equal((1920, 1080), BeforeAfter.Canvas(3840, 2160));
            Assert.Equal((1080, 1920), BeforeAfter.Canvas(2160, 3840));
            // A short side of 720 is under the cap, so the size stays.
            Assert.Equal((720, 1280), BeforeAfter.Canvas(720, 1280));
            var (w, h) = BeforeAfter.Canvas(1001, 1501);
            // From 1001x1501 both sides come out even.
            Assert.Equal(0, w % 2);
            Assert.Equal(0, h % 2);
        }

        [Fact]
        public void AutoFramingFillsTheSameShapeAndPadsAnother()
        {
            // Two sizes of the same 16:9 shape give fill; landscape against portrait gives
            // fit_blur, with null acting as auto; an explicit framing is kept.
            Assert.Equal("fill", BeforeAfter.ResolveFraming("auto", 1920, 1080, 1280, 720));
            Assert.Equal("fit_blur", BeforeAfter.ResolveFraming(null, 1920, 1080, 1080, 1920));
            Assert.Equal("crop", BeforeAfter.ResolveFraming("crop", 1920, 1080, 1920, 1080));
        }

        [Fact]
        public void OutputForSitsBesideTheFinalClipNamedAfterIt()
        {
            // The _final suffix is dropped in any case and the extension becomes .mp4; a name
            // without the suffix just gains _BEFORE_AFTER.
            Assert.Equal(Path.Combine("v", "clip_BEFORE_AFTER.mp4"), BeforeAfter.OutputFor(Path.Combine("v", "clip_final.mp4")));
            Assert.Equal(Path.Combine("v", "clip_BEFORE_AFTER.mp4"), BeforeAfter.OutputFor(Path.Combine("v", "clip_FINAL.mov")));
            Assert.Equal(Path.Combine("v", "take_BEFORE_AFTER.mp4"), BeforeAfter.OutputFor(Path.Combine("v", "take.mp4")));
        }
    }
}
