/*
 * Starts the engine executable as a child process for each job and talks to it over its standard
 * streams. Arguments and a settings file go in, JSON lines come out on stdout, and stderr is kept
 * only for error text. The constructor picks the executable and the tools folder once. StartInfo
 * gives every launch the same environment and reads the license fresh each time. RunAsync handles
 * one-shot commands that end in a single answer, and RenderAsync handles a long job whose lines
 * are streamed to a callback and which can be stopped through stdin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FrameLift.Core
{
    /// <summary>
    /// Drives engine/framelift-engine.exe. The engine needs ffmpeg and Real-ESRGAN,
    /// which it finds through FRAMELIFT_TOOLS.
    /// </summary>
    public sealed class EngineClient
    {
        /// <summary>
        /// The length limit is raised to its maximum so that large engine answers and settings
        /// still parse and serialize.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Called on every launch, so a license that changes while the app runs reaches the next
        /// engine process.
        /// </summary>
        readonly Func<string> _license;

        public string EngineExe { get; }
        public string ToolsDir { get; }
        public bool Found { get { return File.Exists(EngineExe); } }

        public EngineClient(Func<string> license)
        {
            _license = license;
            var app = AppDomain.CurrentDomain.BaseDirectory;
            // The path beside the app comes first, then a build output three folders up. If
            // neither exists, the first path is returned anyway, and Found then reads false.
            EngineExe = FirstExisting(
                Path.Combine(app, "engine", "framelift-engine.exe"),
                Path.GetFullPath(Path.Combine(app, "..\\..\\..\\engine\\dist\\framelift-engine\\framelift-engine.exe")));
            // A tools folder counts only once it actually has Real-ESRGAN in it; if none
            // does, the first candidate is used.
            ToolsDir = FirstWithRealEsrgan(
                Path.Combine(app, "tools"),
                Environment.GetEnvironmentVariable("FRAMELIFT_TOOLS") ?? "",
                Path.GetFullPath(Path.Combine(app, "..\\..\\..\\installer\\payload\\tools")),
                @"C:\Users\zenlaza\Documents\TikTok Upscaler\tools");
        }

        static string FirstExisting(params string[] paths)
        {
            foreach (var p in paths) if (!string.IsNullOrEmpty(p) && (File.Exists(p) || Directory.Exists(p))) return p;
            return paths[0];
        }

        /// <summary>First directory that has Real-ESRGAN in it, else the first candidate.</summary>
        static string FirstWithRealEsrgan(params string[] paths)
        {
            foreach (var p in paths) if (!string.IsNullOrEmpty(p) && Directory.Exists(Path.Combine(p, "realesrgan"))) return p;
            return paths[0];
        }

        /// <summary>
        /// Stdin is redirected so that RenderAsync can write a stop command. PYTHONIOENCODING asks
        /// a Python runtime for UTF-8, which matches the encoding stdout is read with. A null
        /// license is passed as an empty variable.
        /// </summary>
        ProcessStartInfo StartInfo(string args)
        {
            return new ProcessStartInfo(EngineExe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(EngineExe) ?? "",
                EnvironmentVariables =
                {
                    ["FRAMELIFT_TOOLS"] = ToolsDir,
                    ["FRAMELIFT_API"] = FrameLift.Licensing.AppConfig.Website,
                    ["FRAMELIFT_LICENSE"] = _license() ?? "",
                    ["PYTHONIOENCODING"] = "utf-8",
                },
            };
        }

        /// <summary>
        /// Wraps the text in double quotes and escapes inner quotes with a backslash: a"b becomes
        /// "a\"b", and null becomes an empty pair of quotes.
        /// </summary>
        public static string Quote(string s) { return "\"" + (s ?? "").Replace("\"", "\\\"") + "\""; }

        // One-shot JSON commands (probe/sample). Reads the LAST JSON line on stdout.
        public Task<Dictionary<string, object>> RunAsync(string args, int timeoutMs = 120000)
        {
            return Task.Run(() =>
            {
                using (var p = Process.Start(StartInfo(args)))
                {
                    p.StandardInput.Close();
                    // Stderr drains on its own task while stdout is read to the end, so neither
                    // pipe can fill up and stall the engine.
                    var err = p.StandardError.ReadToEndAsync();
                    var output = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        throw new TimeoutException("The engine didn't answer.");
                    }
                    Dictionary<string, object> last = null;
                    foreach (var line in output.Split('\n'))
                    {
                        var t = line.Trim();
                        // Every line that starts with a brace is tried, and lines that fail to
                        // parse are skipped. A later good line replaces an earlier one, so the
                        // last valid object becomes the answer.
                        if (t.StartsWith("{")) { try { last = Json.Deserialize<Dictionary<string, object>>(t); } catch { } }
                    }
                    if (last == null) throw new InvalidOperationException("The engine failed: " + Tail(err.Result));
                    object e;
                    // An answer whose error field is not null is turned into an exception carrying
                    // that field's text.
                    if (last.TryGetValue("error", out e) && e != null) throw new InvalidOperationException(e.ToString());
                    return last;
                }
            });
        }

        /// <summary>
        /// Keeps the last 300 characters: from a 1000-character stderr, characters 700 to 999
        /// remain.
        /// </summary>
        static string Tail(string s) { return string.IsNullOrEmpty(s) ? "no output" : (s.Length > 300 ? s.Substring(s.Length - 300) : s); }

        // Long render with streamed progress. onEvent gets each JSON line. ct cancels.
        public Task<Dictionary<string, object>> RenderAsync(string file, Dictionary<string, object> settings, string outDir,
            Action<Dictionary<string, object>> onEvent, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // The settings go to the engine as a temporary JSON file named on the command
                // line. The finally block deletes that file whether the run succeeds, fails or
                // throws.
                var settingsFile = WriteSettings(settings);
                try
                {
                    Directory.CreateDirectory(outDir);
                    var psi = StartInfo("render " + Quote(file) + " --settings " + Quote(settingsFile) + " --out " + Quote(outDir));
                    using (var p = Process.Start(psi))
                    {
                        try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                        var err = p.StandardError.ReadToEndAsync();
                        // Cancelling writes stop to the engine's stdin instead of killing it, so
                        // the engine can finish and report cancelled. Write errors after the
                        // engine has exited are ignored.
                        using (ct.Register(() => { try { p.StandardInput.WriteLine("stop"); p.StandardInput.Flush(); } catch { } }))
                        {
                            Dictionary<string, object> result = null;
                            string line;
                            while ((line = p.StandardOutput.ReadLine()) != null)
                            {
                                line = line.Trim();
                                if (!line.StartsWith("{")) continue;
                                Dictionary<string, object> ev;
                                try { ev = Json.Deserialize<Dictionary<string, object>>(line); } catch { continue; }
                                object t;
                                var type = ev.TryGetValue("t", out t) ? t as string : null;
                                // Result, error and cancelled lines end the job and are kept, with
                                // the last one winning. Every other JSON line goes to onEvent,
                                // which runs on this worker thread.
                                if (type == "result" || type == "error" || type == "cancelled") result = ev;
                                else onEvent?.Invoke(ev);
                            }
                            // The loop ends when stdout closes. The engine then has 30 seconds to
                            // exit before it is killed.
                            if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } }
                            // If no final line arrived, a synthesized event is returned instead:
                            // cancelled if cancellation was requested, otherwise error, with the
                            // stderr tail in m. Nothing throws on cancellation here.
                            if (result == null)
                                result = new Dictionary<string, object> { ["t"] = ct.IsCancellationRequested ? "cancelled" : "error", ["m"] = "The engine stopped: " + Tail(err.Result) };
                            return result;
                        }
                    }
                }
                finally { try { File.Delete(settingsFile); } catch { } }
            });
        }

        public static string WriteSettings(Dictionary<string, object> settings)
        {
            var dir = Path.Combine(Path.GetTempPath(), "FrameLift");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "settings-" + Guid.NewGuid().ToString("N") + ".json");
            // Written without a byte-order mark, so the first character the engine reads is the
            // brace.
            File.WriteAllText(path, Json.Serialize(settings), new UTF8Encoding(false));
            return path;
        }
    }
}
