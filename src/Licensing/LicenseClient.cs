/*
 * Activates, stores and rechecks a signed license bound to this machine. ActivateAsync posts the
 * key and machine id to the server; any returned token goes through Verify, which checks an ECDSA
 * P-256 signature against the embedded public key, then the machine id and the product list. Only
 * after that is the token written to license.dat and made Current. LoadCached runs the same Verify
 * over that file at start-up, and RefreshAsync repeats ActivateAsync with the stored key, clearing
 * the license only on a definitive locking error. Current and Token are set together, and Changed
 * is raised after each successful activation and after each Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using FrameLift.Core;

namespace FrameLift.Licensing
{
    // App configuration: version, product, website and the license server's public key.
    public static class AppConfig
    {
        /// <summary>
        /// Sent both in the User-Agent header and as appVersion in the activation body.
        /// </summary>
        public const string Version = "1.2.0";
        public const string Product = "framelift";

        public const string ReleaseNotes = "• When done: pick Sleep or Shut down next to Boost and walk away (60 seconds to cancel). A sound and a Windows notification tell you when it's finished\n• Make before/after: one click on a boosted clip makes a TikTok-ready video with a line sweeping between your original and the boosted clip";

        public const string DefaultWebsite = "https://solbenor.app";
        /// Where people write to each other (tips, bugs, sharing clips).
        public const string DiscordUrl = "https://discord.gg/example";
        public static string Website
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("FRAMELIFT_API");
                // A non-blank FRAMELIFT_API variable replaces the default server, with its
                // surrounding whitespace trimmed. Trailing slashes are stripped in either case, so
                // callers can append paths that begin with a slash without doubling it.
                return (string.IsNullOrWhiteSpace(env) ? DefaultWebsite : env.Trim()).TrimEnd('/');
            }
        }
        /// <summary>
        /// Built on Website, so overriding the server through the environment variable moves this
        /// link too.
        /// </summary>
        public static string BuyUrl => Website + "/framelift#pricing";

        // PUBLIC key as a JWK (x/y of the P-256 point), base64url exactly as the server sends it.
        public const string PublicKeyX = "H7sCKSHsyb0ydC0bvK9wgW5tXmsVlR1Gnb2kIaB1nB0"; // base64url
        public const string PublicKeyY = "VGWzjIZSQUWgoy3ecpwv1O4F74cd3zL2oh649Hhk-YE"; // base64url
    }

    /// <summary>
    /// Verify fills this from the signed payload's keys k, m, p, e, i, r and pr.
    /// </summary>
    public sealed class LicenseInfo
    {
        public string Key;
        public string MachineId;
        public List<string> Products = new List<string>();      // which tools the license covers
        public string Plan;           // "monthly" or "lifetime"
        public long ExpiresAt;        // unix seconds
        public long IssuedAt;
        public long? RenewsAt;        // monthly only

        public bool IsMonthly => Plan == "monthly";
        /// <summary>
        /// All three product names must be present, in any order; two of them still give false.
        /// </summary>
        public bool IsEverything => Products.Contains("colortuner") && Products.Contains("zerodrag") && Products.Contains("framelift");
        /// <summary>
        /// The bundle check wins over the plan. Otherwise any plan other than "monthly", null
        /// included, reads as Lifetime.
        /// </summary>
        public string PlanText => IsEverything
            ? "Solbenor Everything (Lifetime)"
            : (IsMonthly ? "Monthly" : "Lifetime");
        public string MaskedKey
        {
            get
            {
                // Short keys come back unmasked. For example "ABC" stays "ABC", while a key ending
                // in "12345" shows as the fixed masked prefix followed by "12345".
                if (Key == null || Key.Length <= 6) return Key;
                return "CT-•••••-•••••-•••••-" + Key.Substring(Key.Length - 5);
            }
        }
    }

    public sealed class ActivationResult
    {
        public bool Ok;                 // token saved, license valid
        public string Error;            // machine code: invalid_key / revoked / in_use / network / server
        public string Message;          // human-readable
        public bool Definitive;         // server said no; don't fall back to old cache
    }

    public sealed class LicenseClient
    {
        /// <summary>
        /// Computed once in the constructor and compared with the m field of every token that
        /// Verify reads.
        /// </summary>
        public string MachineIdValue { get; }
        public LicenseInfo Current { get; private set; }   // null when missing, expired or invalid
        public string Token { get; private set; }
        public string LastLockMessage { get; private set; }
        /// <summary>
        /// Current can be set yet expired, because Verify does not look at the expiry. This check
        /// needs ExpiresAt to be strictly later than the current second, so ExpiresAt equal to Now
        /// gives false.
        /// </summary>
        public bool IsValid => Current != null && Current.ExpiresAt > Now;

        /// <summary>
        /// Raised after a successful activation and after Clear; LoadCached does not raise it.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// A request that runs past 15 seconds throws, and ActivateAsync reports that as the
        /// "network" error.
        /// </summary>
        readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        // license.dat in the app's data folder
        static readonly string FilePath = Path.Combine(Paths.Folder, "license.dat");

        public LicenseClient()
        {
            MachineIdValue = MachineId.Compute();
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("FrameLift/" + AppConfig.Version);
        }

        /// <summary>
        /// Whole unix seconds, the same unit as ExpiresAt.
        /// </summary>
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // ---- local file ----

        public void LoadCached()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                var t = File.ReadAllText(FilePath).Trim();
                // The reason is discarded; a token that fails here is ignored but left on disk,
                // and Current stays null.
                var info = Verify(t, out _);
                if (info != null) { Current = info; Token = t; }
            }
            catch (Exception ex) { Log.Error("License load failed", ex); }
        }

        /// <summary>
        /// Failures are only logged, so an activation still succeeds in memory for the running
        /// session even if the file can't be written.
        /// </summary>
        void Save(string token)
        {
            try
            {
                Directory.CreateDirectory(Paths.Folder);
                File.WriteAllText(FilePath, token);
            }
            catch (Exception ex) { Log.Error("License save failed", ex); }
        }

        // ---- verification ----

        LicenseInfo Verify(string token, out string why)
        {
            why = null;
            try
            {
                // A token is a base64url payload, one dot, then a base64url signature; any other
                // number of dots is rejected as "format".
                var parts = token.Split('.');
                if (parts.Length != 2) { why = "format"; return null; }
                var payload = FromBase64Url(parts[0]);
                var signature = FromBase64Url(parts[1]);

                var ecp = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = FromBase64Url(AppConfig.PublicKeyX), Y = FromBase64Url(AppConfig.PublicKeyY) },
                };
                // VerifyData hashes the payload with SHA-256 and expects the signature in the
                // fixed r||s form, 64 bytes for P-256.
                using (var ecdsa = ECDsa.Create(ecp))
                    if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)) { why = "signature"; return null; }

                // The JSON is parsed only after the signature passes, so every field comes from
                // signed bytes.
                var json = _json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
                // A missing k, m, p, e or i throws KeyNotFoundException; the catch below then sets
                // why to that exception's type name.
                var info = new LicenseInfo
                {
                    Key = json["k"] as string,
                    MachineId = json["m"] as string,
                    Plan = json["p"] as string,
                    ExpiresAt = Convert.ToInt64(json["e"]),
                    IssuedAt = Convert.ToInt64(json["i"]),
                    RenewsAt = json.TryGetValue("r", out var r) && r != null ? Convert.ToInt64(r) : (long?)null,
                };
                // Only a non-string sequence is accepted, so a plain string is never split into
                // characters, and null entries are dropped. Without pr, Products stays empty and
                // the product check below rejects the token.
                if (json.TryGetValue("pr", out var pr) && pr is System.Collections.IEnumerable prs && !(pr is string))
                    info.Products = prs.Cast<object>().Select(o => o?.ToString()).Where(s => s != null).ToList();
                // The machine check runs first, so a token that is for another PC and also for
                // another product reports "different PC".
                if (info.MachineId != MachineIdValue) { why = "different PC"; return null; }
              // A key for another app of the family can never open this one.
              if (!info.Products.Contains("framelift")) { why = "wrong product"; return null; }
                // Expiry is not checked here; IsValid compares ExpiresAt with the clock.
                return info;
            }
            catch (Exception ex) { why = ex.GetType().Name; return null; }
        }

        static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // A 22-character value (remainder 2) gets "==" and a 43-character one (remainder 3)
            // gets "=". Remainder 1 gets no padding, and FromBase64String throws.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }

        // ---- server calls ----

        static readonly HashSet<string> LockingErrors = new HashSet<string> { "invalid_key", "revoked", "expired", "in_use", "wrong_product" };

        // POST solbenor.app/api/activate
        public async Task<ActivationResult> ActivateAsync(string key)
        {
            // For example " ab cd " becomes "ABCD", matching how keys are sent on every
            // activation.
            key = (key ?? "").Trim().ToUpperInvariant().Replace(" ", "");
            if (key.Length == 0)
                return new ActivationResult { Error = "empty", Message = "Paste your license key first." };

            var body = _json.Serialize(new Dictionary<string, object>
            {
                ["key"] = key,
                ["machineId"] = MachineIdValue,
                ["machineName"] = Environment.MachineName,
                ["appVersion"] = AppConfig.Version,
                ["product"] = "framelift",
            });

            HttpResponseMessage res;
            string text;
            try
            {
                // A non-success status does not throw here; only transport failures and the
                // timeout reach the catch.
                res = await _http.PostAsync(AppConfig.Website + "/api/activate", new StringContent(body, Encoding.UTF8, "application/json"));
                text = await res.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Activation request failed", ex);
                return new ActivationResult { Error = "network", Message = "Couldn't reach the Solbenor Tools server. Check your internet and try again." };
            }

            Dictionary<string, object> obj;
            // A body that isn't a JSON object, such as an HTML error page, leaves obj null and is
            // reported as "server".
            try { obj = _json.Deserialize<Dictionary<string, object>>(text); }
            catch { obj = null; }

            if (obj == null)
                return new ActivationResult { Error = "server", Message = "The license server sent a strange reply. Try again in a minute." };

            // Success needs both a 2xx status and a string token; a 2xx reply without one falls
            // through to the error path below.
            if (res.IsSuccessStatusCode && obj.TryGetValue("token", out var tok) && tok is string token)
            {
                var info = Verify(token, out var why);
                if (info == null)
                {
                    // A token that doesn't verify is logged and never saved.
                    Log.Error("Token rejected: " + why, null);
                    // Among verification failures, only a wrong product is definitive. A bad
                    // signature or a machine mismatch is reported as bad_token and does not lock a
                    // cached license.
                    var fam = why == "wrong product";
                    return new ActivationResult { Error = fam ? "wrong_product" : "bad_token", Message = fam ? "That key doesn't include FrameLift. Get FrameLift (or Solbenor Everything) at solbenor.app." : "The license server's reply couldn't be verified (" + why + ").", Definitive = fam };
                }
                // State is stored before Changed fires, so handlers already see the new Current
                // and Token.
                Save(token);
                Current = info; Token = token;
                Changed?.Invoke();
                return new ActivationResult { Ok = true };
            }

            // A missing error gives "unknown", but an error present as a non-string gives null.
            var error = obj.TryGetValue("error", out var e) ? e as string : "unknown";
            var message = obj.TryGetValue("message", out var m) ? m as string : "Activation failed.";
            // For example 403 or 409 are definitive, while 500, or a 200 reply without a token,
            // are not.
            var definitive = (int)res.StatusCode >= 400 && (int)res.StatusCode < 500;
            return new ActivationResult { Error = error, Message = message, Definitive = definitive };
        }

        // Re-check with the cached key in the background.
        // Only a definitive answer ("this key is no good") wipes the local license. Offline is never punished.
        public async Task<bool> RefreshAsync()
        {
            if (Current == null) return false;
            // Reusing ActivateAsync means a success also rewrites license.dat and raises Changed.
            var r = await ActivateAsync(Current.Key);
            if (r.Ok) return true;
            // Both conditions are needed: a 4xx reply whose error is outside LockingErrors keeps
            // the license.
            if (r.Definitive && LockingErrors.Contains(r.Error ?? ""))
            {
                Log.Info("License locked by server: " + r.Error);
                LastLockMessage = r.Message;
                Clear();
                return false;
            }
            // Network or server trouble leaves the license in place, but an already expired one
            // still reports false.
            return IsValid; // keep the previous validity on network / server errors
        }

        public async Task<string> GetPortalUrlAsync()
        {
            if (Current == null) throw new InvalidOperationException("Not activated.");
            var body = _json.Serialize(new Dictionary<string, object> { ["key"] = Current.Key });
            // Unlike ActivateAsync, network and parse exceptions here propagate to the caller.
            var res = await _http.PostAsync(AppConfig.Website + "/api/portal", new StringContent(body, Encoding.UTF8, "application/json"));
            var obj = _json.Deserialize<Dictionary<string, object>>(await res.Content.ReadAsStringAsync());
            if (res.IsSuccessStatusCode && obj != null && obj.TryGetValue("url", out var u) && u is string url)
                return url;
            throw new InvalidOperationException(obj != null && obj.TryGetValue("message", out var m) ? m as string : "Couldn't open billing.");
        }

        public void Clear()
        {
            // A failed delete is ignored; the in-memory license is cleared regardless.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
            Current = null; Token = null;
            Changed?.Invoke();
        }
    }
}
