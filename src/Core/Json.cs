/*
 * Shared helpers rooted in one per-user folder under roaming AppData. Log appends timestamped
 * lines to log.txt there, JsonFile loads and saves named JSON files there, and AppSettings is the
 * shape of one of those files. Shell runs an external program and returns its exit code together
 * with its captured output. Loading and saving catch their failures and log them, while logging
 * drops its own failures.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace FrameLift.Core {
    public static class Paths {
        public static readonly string Folder =
            Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "FrameLift");
    }

    /// <summary>%AppData%\FrameLift\log.txt</summary>
    public static class Log {
        /// <summary>
        /// One process-wide lock, so lines from different threads don't interleave or race the size
        /// check.
        /// </summary>
        static readonly object Gate = new object();

        static string FilePath {
            get { return Path.Combine(Paths.Folder, "log.txt"); }
        }

        public static void Info(string msg) {
            Write("INFO", msg);
        }

        public static void Error(string msg, System.Exception ex = null) {
            // Only the exception's message is kept, not its type or stack trace.
            Write("ERROR", ex == null ? msg : msg + ": " + ex.Message);
        }

        static void Write(string level, string msg) {
            try {
                lock (Gate) {
                    Directory.CreateDirectory(Paths.Folder);
                    // keep it small
                    var fi = new FileInfo(FilePath);
                    // Once the file passes 512 KiB (524,288 bytes) it is deleted and started over.
                    // Older lines are lost, not rotated.
                    if (fi.Exists && fi.Length > 512 * 1024) fi.Delete();
                    File.AppendAllText(FilePath,
                        string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}\r\n",
                            System.DateTime.Now, level, msg));
                }
            } catch {
                // logging must never take the app down
            }
        }
    }

    /// <summary>Run a command, capture its output.</summary>
    public static class Shell {
        public sealed class Result {
            public int Code;
            public string Output;
            public bool Ok { get { return Code == 0; } }
        }

        public static Result Run(string exe, string args, int timeoutMs = 60000) {
            try {
                var psi = new System.Diagnostics.ProcessStartInfo(exe, args) {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                using (var p = System.Diagnostics.Process.Start(psi)) {
                    // Both streams are read asynchronously before the wait, so a full pipe can't
                    // block the child while this thread waits for it to exit.
                    var stdout = p.StandardOutput.ReadToEndAsync();
                    var stderr = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs)) {
                        try { p.Kill(); } catch { }
                        // Code -1 means the timeout passed and the process was killed. Code -2,
                        // below, means the process couldn't start or something else threw. The
                        // output holds stdout followed by stderr, not interleaved.
                        return new Result { Code = -1, Output = "timed out" };
                    }
                    return new Result { Code = p.ExitCode, Output = stdout.Result + stderr.Result };
                }
            } catch (System.Exception ex) {
                return new Result { Code = -2, Output = ex.Message };
            }
        }

        /// <summary>Path to a tool in the system folder.</summary>
        public static string Sys(string exe) {
            return Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.System), exe);
        }
    }

    /// <summary>Tiny JSON helpers over JavaScriptSerializer (no extra dependency).</summary>
    public static class JsonFile {
        static readonly JavaScriptSerializer S =
            new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static T Load<T>(string name) where T : new() {
            try {
                var path = Path.Combine(Paths.Folder, name);
                if (File.Exists(path)) {
                    // A missing file, a null result or an exception all return a new T, so callers
                    // always get an object. Only the exception case is logged.
                    var v = S.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
                    if (v != null) return v;
                }
            } catch (System.Exception ex) {
                Log.Error("Load " + name, ex);
            }
            return new T();
        }

        public static void Save<T>(string name, T value) {
            try {
                Directory.CreateDirectory(Paths.Folder);
                var path = Path.Combine(Paths.Folder, name);
                var tmp = path + ".tmp";
                // Writing to a .tmp sibling and then swapping it in leaves the old file whole if
                // writing fails. File.Replace needs an existing target, so the first save moves
                // the file instead.
                File.WriteAllText(tmp, S.Serialize(value), Encoding.UTF8);
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            } catch (System.Exception ex) {
                // Failures are only logged, so the caller can't tell that the file wasn't written.
                Log.Error("Save " + name, ex);
            }
        }
    }

    /// <summary>settings.json</summary>
    public class AppSettings {
        /// <summary>
        /// JavaScriptSerializer fills these public properties through the parameterless
        /// constructor. A key missing from the file keeps its initializer's value, so
        /// SettingsVersion stays 0 and Defaults stays null.
        /// </summary>
        public string Preset { get; set; } = "Solbenor style";
        public string OutputFolder { get; set; }
        public bool OpenFolderWhenDone { get; set; } = true;
        public int SettingsVersion { get; set; }
        public Dictionary<string, object> Defaults { get; set; }
        public bool AdvancedOpen { get; set; }
        public bool FirstRunDone { get; set; }
    }
}
