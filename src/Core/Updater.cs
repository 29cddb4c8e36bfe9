using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using FrameLift.Licensing;

namespace FrameLift.Core
{
    /// <summary>What version.json describes about the latest release.</summary>
    public sealed class UpdateInfo { public string Version, Url, Sha256, Notes; public long Size; }

    /// <summary>
    /// The whole updater: ask version.json what is current, and if a newer installer exists
    /// download it, check its size and SHA-256, and run it.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// One client is shared for all calls. Its 30-minute timeout has to cover the whole
        /// installer download, not just the version check.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        /// <summary>Besides links on the website itself, an https link is followed only on one of
        /// these hosts; a relative link is joined onto the website first.</summary>
        private static readonly string[] AllowedHosts = { "solbenor.example", "www.solbenor.example", "dl.solbenor.example" };

        static Updater()
        {
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("FrameLift/" + AppConfig.Version);
        }

        /// <summary>The installed executable's real path, for relaunching after an update.</summary>
        public static string CurrentExe
        {
            get { return Process.GetCurrentProcess().MainModule.FileName; }
        }

        /// <summary>null when already on the latest version (or when the check can't be made).</summary>
        public static async Task<UpdateInfo> CheckAsync()
        {
            try
            {
                // The tick count makes each request URL unique so a cached copy of version.json
                // isn't served.
                string json = await Http.GetStringAsync(AppConfig.Website + "/framelift/version.json?t=" + DateTime.UtcNow.Ticks);
                var ser = new JavaScriptSerializer();
                var d = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                var info = new UpdateInfo
                {
                    Version = d["version"] as string,
                    Url = d["url"] as string,
                    Sha256 = (d["sha256"] as string ?? "").ToLowerInvariant(),
                    Size = Convert.ToInt64(d["size"]),
                    Notes = d.ContainsKey("notes") ? d["notes"] as string : "",
                };
                Version remote, local;
                // Version compares component by component, so "1.10" counts as newer than "1.9".
                // If either side can't be parsed, no update is offered.
                if (Version.TryParse(info.Version, out remote) && Version.TryParse(AppConfig.Version, out local) && remote > local) return info;
            }
            catch (Exception ex) { Log.Error("Update check failed", ex); }
            return null;
        }

        public static async Task<string> DownloadAsync(UpdateInfo u, IProgress<double> progress)
        {
            // A link starting with "/" is taken as relative to the website.
            string url = u.Url.StartsWith("/") ? AppConfig.Website + u.Url : u.Url;
            var uri = new Uri(url);
            bool allowed = url.StartsWith(AppConfig.Website + "/", StringComparison.OrdinalIgnoreCase)
                || (uri.Scheme == "https" && Array.IndexOf(AllowedHosts, uri.Host.ToLowerInvariant()) >= 0);
            if (!allowed) throw new InvalidOperationException("The update link isn't on the Solbenor Tools website.");

            string path = Path.Combine(Path.GetTempPath(), "FrameLift-Setup-" + u.Version + ".exe");
            // ResponseHeadersRead streams the body instead of buffering the whole installer in
            // memory.
            using (var res = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                // The progress total comes from Content-Length, or else from the advertised size.
                // With neither, no progress is reported.
                long total = res.Content.Headers.ContentLength ?? u.Size;
                using (var src = await res.Content.ReadAsStreamAsync())
                using (var dst = File.Create(path))
                using (var sha = SHA256.Create())
                {
                    var buf = new byte[1024 * 1024];
                    long done = 0; int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, n);
                        // Hashing the bytes as they are written avoids reading the file back. No
                        // output buffer is needed.
                        sha.TransformBlock(buf, 0, n, null, 0);
                        done += n;
                        if (total > 0 && progress != null) progress.Report((double)done / total);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    string hash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                    // The size check is skipped when version.json gives no positive size. The hash
                    // comparison always runs.
                    if (u.Size > 0 && done != u.Size) throw new InvalidOperationException("The download was incomplete. Try again.");
                    if (hash != u.Sha256) throw new InvalidOperationException("The download didn't pass its safety check. Try again.");
                }
            }
            return path;
        }

        /// <summary>Starts the silent installer; the caller then closes so its files are free.</summary>
        public static void RunInstaller(string installer)
        {
            // UseShellExecute lets Windows show an elevation prompt if the installer asks for one.
            Process.Start(new ProcessStartInfo(installer,
                "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS")
            { UseShellExecute = true });
        }
    }
}
