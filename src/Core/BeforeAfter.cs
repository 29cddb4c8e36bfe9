using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FrameLift.Core
{
    /// <summary>Make a before/after clip out of a finished upscale: the original over the boosted clip, split by a seam that sweeps back and forth.</summary>
    public static class BeforeAfter
    {
        /// <summary>One full sweep of the seam, there and back.</summary>
        public const double SweepSeconds = 4.0;

        /// <summary>How far the seam travels to either side of the middle: 0.35 covers 15 to 85 percent.</summary>
        private const double Swing = 0.35;

        /// <summary>
        /// Both tools sit under ffmpeg\bin inside the tools folder. A null folder gives a path
        /// relative to the working directory.
        /// </summary>
        public static string Ffmpeg(string tools) => Path.Combine(tools ?? "", "ffmpeg", "bin", "ffmpeg.exe");
        public static string Ffprobe(string tools) => Path.Combine(tools ?? "", "ffmpeg", "bin", "ffprobe.exe");

        /// <summary>Beside the final clip, named after it.</summary>
        public static string OutputFor(string finalPath)
        {
            var dir = Path.GetDirectoryName(finalPath) ?? "";
            var name = Path.GetFileNameWithoutExtension(finalPath);
            // Only a trailing "_final" is dropped, in any case: "Trip_FINAL.mov" gives
            // "Trip_BEFORE_AFTER.mp4" in the same folder. The output is always .mp4.
            if (name.EndsWith("_final", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - "_final".Length);
            return Path.Combine(dir, name + "_BEFORE_AFTER.mp4");
        }

        /// <summary>
        /// W and H stay 0 until a video stream's size parses, and Fps stays 0 until a rate parses.
        /// Read throws or substitutes before returning.
        /// </summary>
        public sealed class Probe
        {
            public int W, H;
            public double Fps, Duration;
            public bool Audio;
        }

        public static Probe Read(string tools, string file)
        {
            // default=nw=1 prints one key=value per line. One process answers both questions: what the clip is, and whether it has audio.
            var psi = new ProcessStartInfo(Ffprobe(tools), "-v error -show_entries stream=codec_type,width,height,avg_frame_rate,r_frame_rate:format=duration -of default=nw=1 \"" + file + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (var p = Process.Start(psi))
            {
                var text = p.StandardOutput.ReadToEnd();
                p.WaitForExit(20000);
                var info = new Probe();
                // The codec_type of the stream being read. This relies on codec_type being printed
                // ahead of that stream's other fields.
                string type = null;
                foreach (var raw in text.Split('\n'))
                {
                    var line = raw.Trim();
                    var cut = line.IndexOf('=');
                    if (cut < 0) continue;
                    var key = line.Substring(0, cut);
                    var value = line.Substring(cut + 1);
                    if (key == "codec_type") { type = value; if (value == "audio") info.Audio = true; continue; }
                    // Only the first video stream's size counts, because later ones are skipped
                    // once W or H is set.
                    if (type == "video" && key == "width" && info.W == 0) int.TryParse(value, out info.W);
                    else if (type == "video" && key == "height" && info.H == 0) int.TryParse(value, out info.H);
                    else if (type == "video" && (key == "avg_frame_rate" || key == "r_frame_rate") && info.Fps <= 0) info.Fps = Rate(value);
                    else if (key == "duration") double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out info.Duration);
                }
                // Without a size the canvas can't be built, so no video stream is a hard failure.
                if (info.W <= 0 || info.H <= 0) throw new InvalidOperationException("Couldn't read the boosted clip.");
                if (info.Fps <= 0 || info.Fps > 240) info.Fps = 30; // a frame rate that won't parse shouldn't cost us the video.
                return info;
            }
        }

        /// <summary>
        /// "30000/1001" gives 29.97 and "25" gives 25. Text that isn't a number, or a zero
        /// denominator, gives 0, which callers treat as unknown.
        /// </summary>
        static double Rate(string v)
        {
            var parts = v.Split('/');
            double num, den = 1;
            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out num)) return 0;
            if (parts.Length > 1 && (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out den) || den == 0)) return 0;
            return num / den;
        }

        /// <summary>The short side capped at 1080. A clip already at or under 1080 keeps its own size: enlarging it would only make the file bigger.</summary>
        public static (int w, int h) Canvas(int bw, int bh)
        {
            // yuv420p needs even dimensions, so this rounds to the nearest even number, never
            // below 2.
            int Even(double x) => Math.Max(2, (int)Math.Round(x / 2) * 2);
            // 2160x3840 gives s = 0.5, so 1080x1920. 1440x2560 gives 0.75, also 1080x1920.
            // 720x1280 gives s = 1 and stays as it is.
            var s = Math.Min(1.0, 1080.0 / Math.Min(bw, bh));
            return (Even(bw * s), Even(bh * s));
        }

        /// <summary>
        /// Any explicit mode passes through untouched; only null, empty or "auto" are decided here.
        /// </summary>
        public static string ResolveFraming(string mode, int srcW, int srcH, int w, int h)
        {
            if (string.IsNullOrEmpty(mode) || mode == "auto")
            {
                // Same picture or nearly: fill. Different shape: keep all of it and pad, because cutting someone's head off in the middle of a comparison reads as a mistake, not a choice.
                var same = Math.Abs((double)srcW / srcH / ((double)w / h) - 1.0) < 0.02;
                return same ? "fill" : "fit_blur";
            }
            return mode;
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark in filters and arguments, with up to
        /// four places: 29.97002997 becomes "29.97".
        /// </summary>
        static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>Input 0 is the original already trimmed to length, input 1 the boosted clip. Inputs 2 to 5 are the before label, the after label, the seam handle and the mark.</summary>
        public static string Graph(string framing, int w, int h, double fps, double length, CompareArt art)
        {
            // Every framing ends in this, so both sides share rate, square pixels and pixel format
            // before they are overlaid.
            var norm = "fps=" + F(fps) + ",setsar=1,format=yuv420p";
            string pipe;
            switch (framing)
            {
                case "crop":
                    pipe = string.Format(CultureInfo.InvariantCulture, "[0:v]scale={0}:{1}:force_original_aspect_ratio=increase:flags=lanczos,crop={0}:{1},{2}[a]", w, h, norm);
                    break;
                case "fit_black":
                    pipe = string.Format(CultureInfo.InvariantCulture, "[0:v]scale={0}:{1}:force_original_aspect_ratio=decrease:flags=lanczos,pad={0}:{1}:(ow-iw)/2:(oh-ih)/2:black,{2}[a]", w, h, norm);
                    break;
                case "fit_blur":
                    // A small, blurred and darkened copy of the clip fills the frame behind the fitted picture.
                    int bw = Math.Max(2, w / 10), bh = Math.Max(2, h / 10);
                    // A filter output label can be consumed only once, so the original is split
                    // into a foreground and a background copy.
                    pipe = "[0:v]split[af][ag];" +
                        string.Format(CultureInfo.InvariantCulture, "[ag]scale={0}:{1}:force_original_aspect_ratio=increase,crop={0}:{1},gblur=sigma=4,scale={2}:{3}:flags=bilinear,format=rgb24,colorchannelmixer=rr=0.6:gg=0.6:bb=0.6[abg];", bw, bh, w, h) +
                        string.Format(CultureInfo.InvariantCulture, "[af]scale={0}:{1}:force_original_aspect_ratio=decrease:flags=lanczos[afg];", w, h) +
                        "[abg][afg]overlay=(W-w)/2:(H-h)/2," + norm + "[a]";
                    break;
                default: // fill or stretch: scaled straight to the canvas.
                    pipe = string.Format(CultureInfo.InvariantCulture, "[0:v]scale={0}:{1}:flags=lanczos,{2}[a]", w, h, norm);
                    break;
            }
            // The seam's fraction of the width. With a 4 s sweep it is 0.5 at 0 s, 0.85 at 1 s,
            // 0.5 at 2 s and 0.15 at 3 s.
            var x = "(0.5+" + F(Swing) + "*sin(2*PI*t/" + F(SweepSeconds) + "))";
            // A wipe: the boosted clip stays put, and the original is laid over it only to the left of the moving seam.
            var g = new StringBuilder();
            g.Append(pipe).Append(";\n");
            g.Append(string.Format(CultureInfo.InvariantCulture, "[1:v]scale={0}:{1}:flags=lanczos,{2}[b];\n", w, h, norm));
            // The mask: a white canvas sliding over a black one, turned grey and hard-edged, is the original's alpha.
            g.Append("color=c=black:s=" + w + "x" + h + ":r=" + F(fps) + ":d=" + F(length) + "[mb];");
            g.Append("color=c=white:s=" + w + "x" + h + ":r=" + F(fps) + ":d=" + F(length) + "[mw];\n");
            // The white canvas's right edge sits at W*x, so everything left of the seam is 255 and
            // everything right is 0. The lut removes any grey in between.
            g.Append("[mb][mw]overlay=x='W*" + x + "-w':y=0:shortest=1,format=gray,lut=y='if(gt(val,128),255,0)'[mask];\n");
            // alphamerge needs equal sizes; both inputs are w by h.
            g.Append("[a][mask]alphamerge[aa];\n");
            g.Append("[b][aa]overlay=0:0[v0];\n");
            // The seam is centred where the divide sits, not where its left edge does.
            g.Append("[v0][4:v]overlay=x='W*" + x + "-w/2':y=0[v1];\n");
            // BEFORE goes top-left and AFTER top-right, both LabelTop down and LabelPad in from
            // the edge.
            g.Append(string.Format(CultureInfo.InvariantCulture, "[v1][2:v]overlay=x={0}:y={1}[v2];\n", art.LabelPad, art.LabelTop));
            g.Append(string.Format(CultureInfo.InvariantCulture, "[v2][3:v]overlay=x=W-w-{0}:y={1}[v3];\n", art.LabelPad, art.LabelTop));
            // The last format keeps the encoded output 4:2:0 whatever the overlays negotiated.
            g.Append(string.Format(CultureInfo.InvariantCulture, "[v3][5:v]overlay=x={0}:y=H-h-{1},format=yuv420p[v]", art.MarkLeft, art.MarkBottom));
            return g.ToString();
        }

        /// <summary>Renders the comparison video beside the final clip and returns its path.</summary>
        public static async Task<string> MakeAsync(string tools, string original, double trimStart, string framing, int srcW, int srcH, string finalPath, double seconds, Func<int, int, CompareArt> art, IProgress<double> progress, CancellationToken ct)
        {
            if (!File.Exists(Ffmpeg(tools))) throw new InvalidOperationException("FrameLift's ffmpeg is missing. Reinstall FrameLift.");
            // The canvas, rate and audio come from the boosted clip, not the original.
            var info = await Task.Run(() => Read(tools, finalPath));
            var (w, h) = Canvas(info.W, info.H);
            // The clip's own duration from the probe, falling back to the configured seconds.
            var length = info.Duration > 0 ? info.Duration : seconds;
            if (seconds > 0 && seconds < length) length = seconds; // The upscaled output overshoots the source by a frame or two. What you see should be what you chose.
            // A faster boost is rendered at 60 fps at most: 120 becomes 60.
            var fps = Math.Min(60.0, info.Fps);
            // An unknown source size falls back to the canvas, which makes auto pick fill.
            var mode = ResolveFraming(framing, srcW > 0 ? srcW : w, srcH > 0 ? srcH : h, w, h);
            // The stills are drawn at canvas size. Their files are deleted in the finally block
            // whatever happens.
            var pics = art(w, h);
            var output = OutputFor(finalPath);
            var tmp = Path.Combine(Path.GetTempPath(), "FrameLift");
            Directory.CreateDirectory(tmp);
            var script = Path.Combine(tmp, "compare-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(script, Graph(mode, w, h, fps, length, pics), new UTF8Encoding(false));
            try
            {
                // -ss and -t before the first -i trim the original at input, so input 0 starts at
                // trimStart; a negative start becomes 0. The -/ prefix makes ffmpeg read the graph
                // from the script file. Audio comes from the boosted clip.
                var inputs = "-ss " + F(Math.Max(0, trimStart)) + " -t " + F(length) + " -i \"" + original + "\" " +
                             "-t " + F(length) + " -i \"" + finalPath + "\" -i \"" + pics.Before + "\" -i \"" + pics.After + "\" -i \"" + pics.Handle + "\" " +
                             "-i \"" + pics.Mark + "\" -/filter_complex \"" + script + "\" -map \"[v]\" " +
                             (info.Audio ? "-map 1:a:0 -c:a aac -b:a 192k " : "-an ") +
                             "-t " + F(length) + " -movflags +faststart -progress pipe:1 -nostats -y \"" + output + "\"";
                // The encoder is spliced in just before the quoted output path, so both attempts
                // share the same inputs. RunAsync returns null on success and stderr on failure.
                var r = await RunAsync(tools, "-hide_banner " + inputs.Replace("\"" + output + "\"", "-c:v h264_nvenc -preset p5 -cq 20 -b:v 0 -pix_fmt yuv420p \"" + output + "\""), length, progress, ct);
                // The x264 retry starts from scratch, so progress runs from 0 again.
                if (r != null) { Log.Info("NVENC before/after failed, using x264: " + Tail(r)); r = await RunAsync(tools, "-hide_banner " + inputs.Replace("\"" + output + "\"", "-c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p \"" + output + "\""), length, progress, ct); }
                if (r != null) throw new InvalidOperationException("Couldn't make the video: " + Tail(r));
                return output;
            }
            finally
            {
                // Cleanup runs on success, failure and cancellation. Delete errors are swallowed
                // so they can't hide the real exception.
                try { File.Delete(script); } catch { }
                foreach (var p in new[] { pics.Before, pics.After, pics.Handle, pics.Mark })
                    try { File.Delete(p); } catch { }
            }
        }

        /// <summary>
        /// Keeps the last 300 characters of the trimmed text; empty becomes "no output".
        /// </summary>
        static string Tail(string s) => string.IsNullOrEmpty(s) ? "no output" : (s.Trim().Length <= 300 ? s.Trim() : s.Trim().Substring(s.Trim().Length - 300));

        static Task<string> RunAsync(string tools, string args, double length, IProgress<double> progress, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                var psi = new ProcessStartInfo(Ffmpeg(tools), args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
                using (var p = Process.Start(psi))
                {
                    // Setting the priority can fail if ffmpeg has already exited; that is ignored.
                    try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                    // stderr is drained alongside, so a full stderr pipe can't stall ffmpeg while
                    // stdout is read.
                    var errTask = p.StandardError.ReadToEndAsync();
                    // Cancelling kills ffmpeg, which closes stdout and ends the loop. The check
                    // below then turns it into an OperationCanceledException rather than an error
                    // string.
                    using (ct.Register(() => { try { p.Kill(); } catch { } }))
                    {
                        string line;
                        while ((line = p.StandardOutput.ReadLine()) != null)
                        {
                            long us;
                            // out_time_us is in microseconds: 6,000,000 with a length of 12
                            // reports 0.5. Values are clamped to 0..1.
                            if (line.StartsWith("out_time_us=") && long.TryParse(line.Substring(12), out us) && length > 0)
                                progress?.Report(Math.Max(0, Math.Min(1, us / 1000000.0 / length)));
                        }
                        p.WaitForExit();
                    }
                    ct.ThrowIfCancellationRequested();
                    return p.ExitCode == 0 ? null : errTask.Result;
                }
            });
        }
    }
}
