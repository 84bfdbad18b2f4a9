/*
 * Activates a license key against the server and keeps the signed token it returns on disk.
 * ActivateAsync posts the key with this machine's id and verifies the token in the reply; when it
 * passes, it saves the token, sets Current and raises Changed. LoadCached restores a saved token
 * through the same check. RefreshAsync repeats activation with the stored key and clears the
 * license only on a definitive locking rejection. Verify checks an ECDSA P-256 signature, then the
 * machine id, then the product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DeadCenter.Core;

namespace DeadCenter.Licensing
{
    public sealed class LicenseInfo
    {
        public string Key, MachineId, Plan;
        public long ExpiresAt, IssuedAt;
        public List<string> Products = new List<string>();
        public bool IsBundle => Products.Count > 1;

        public string PlanText => IsBundle ? "Solbenor Everything (Lifetime)" : "Lifetime";

        /// <summary>
        /// Shows only the last five characters behind a fixed prefix, so a key ending in 12345
        /// becomes CT-•••••-•••••-•••••-12345. Null keys and keys of six characters or fewer come
        /// back unmasked.
        /// </summary>
        public string MaskedKey => Key == null || Key.Length <= 6 ? Key : "CT-•••••-•••••-•••••-" + Key.Substring(Key.Length - 5);
    }

    public sealed class ActivationResult
    {
        public bool Ok;
        public string Error;      // server error code when not Ok
        public string Message;    // human readable
        /// <summary>
        /// Only a 4xx status or the wrong-product verification failure sets this; RefreshAsync
        /// relies on it to tell a rejection from a passing fault.
        /// </summary>
        public bool Definitive;   // true if the server explicitly rejected the key/HWID (4xx)
    }

    /// <summary>
    /// The client/server contract: one POST, one signed token file.
    /// </summary>
    public sealed class LicenseClient
    {
        static readonly string FilePath = System.IO.Path.Combine(Paths.Folder, "license.dat");
        readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public LicenseInfo Current { get; private set; }
        public event Action Changed;
        public string MachineIdValue { get; }
        public string LastLockMessage { get; private set; }

        /// <summary>True when we hold a signature-valid, unexpired, this-machine token.</summary>
        public bool IsValid => Current != null && Current.ExpiresAt > Now;

        public LicenseClient()
        {
            // Computed once; every token that Verify accepts must carry exactly this id.
            MachineIdValue = MachineId.Compute();
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("DeadCenter/" + Licensing.AppConfig.Version);
        }

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public void LoadCached()
        {
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                var tok = System.IO.File.ReadAllText(FilePath).Trim();
                // Goes through the same Verify as activation, so a token from another PC or with a
                // bad signature is ignored and Current stays as it was. An expired token still
                // loads, since only IsValid compares ExpiresAt with Now.
                var info = Verify(tok, out _);
                if (info != null) Current = info;
            }
            catch (Exception ex) { Log.Error("License load failed", ex); }
        }

        /// <summary>Returns a specific, user-showable explanation. No silent failures.</summary>
        public async Task<ActivationResult> ActivateAsync(string key)
        {
            // Normalises the key, so " ct-ab cd " becomes "CT-ABCD" and pasted keys with spaces or
            // lower case still match.
            key = (key ?? "").Trim().ToUpperInvariant().Replace(" ", "");
            if (key.Length == 0) return new ActivationResult { Error = "empty", Message = "Paste your license key first." };

            var body = _json.Serialize(new Dictionary<string, object>
            {
                ["key"] = key, ["machineId"] = MachineIdValue,
                ["machineName"] = Environment.MachineName, ["appVersion"] = Licensing.AppConfig.Version,
                ["product"] = Licensing.AppConfig.Product
            });

            HttpResponseMessage res;
            string text;
            try
            {
                res = await _http.PostAsync(Licensing.AppConfig.Website + "/api/activate",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                text = await res.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Activation request failed", ex);
                return new ActivationResult { Error = "network", Message = "Couldn't reach the Solbenor Tools server. Check your internet and try again." };
            }

            Dictionary<string, object> data;
            try { data = _json.Deserialize<Dictionary<string, object>>(text); } catch { data = null; }
            // Anything that doesn't parse as a JSON object, or parses to null, ends here.
            if (data == null) return new ActivationResult { Error = "server", Message = "The license server sent a strange reply. Try again in a minute." };

            // Success needs a 2xx status and a string token; a 2xx without one falls through to
            // the error fields below.
            if (res.IsSuccessStatusCode && data.TryGetValue("token", out var tok) && tok is string token)
            {
                var info = Verify(token, out var why);
                if (info == null)
                {
                    Log.Error("Token rejected: " + why, null);
                    // Only the wrong-product failure counts as definitive, so a refresh locks on
                    // it while a bad signature or different-PC result keeps the held token.
                    return new ActivationResult {
                        Error = why == "wrong product" ? "wrong_product" : "bad_token",
                        Message = why == "wrong product"
                            ? "That key doesn't include DeadCenter. Get DeadCenter (or Solbenor Everything) at solbenor.app."
                            : "The license server's reply couldn't be verified (" + why + ").",
                        Definitive = why == "wrong product" };
                }
                // A failed save is only logged, so the license works for this session but
                // LoadCached finds nothing at the next start.
                Save(token);
                Current = info;
                Changed?.Invoke();
                return new ActivationResult { Ok = true };
            }

            string err = data.TryGetValue("error", out var e) ? e as string : "unknown";
            string msg = data.TryGetValue("message", out var m) ? m as string : "Activation failed.";
            int code = (int)res.StatusCode;
            return new ActivationResult { Error = err, Message = msg, Definitive = code >= 400 && code < 500 };
        }

        /// <summary>
        /// Only a *definitive* server-side rejection for a locking reason (revoked / no longer
        /// purchased / device removed) ends access. Network trouble leaves the current signed
        /// token alone until it expires.
        /// </summary>
        static readonly HashSet<string> LockingErrors = new HashSet<string>
            { "invalid_key", "revoked", "expired", "in_use", "wrong_product" };

        /// <summary>
        /// Re-activates with the stored key, so success replaces the token, rewrites the file and
        /// raises Changed again.
        /// </summary>
        public async Task<bool> RefreshAsync()
        {
            if (Current == null) return false;
            var res = await ActivateAsync(Current.Key);
            if (res.Ok) return true;
            // Both conditions must hold: a 4xx whose error code is outside LockingErrors, or a
            // locking code on a 5xx, leaves the license untouched.
            if (res.Definitive && LockingErrors.Contains(res.Error ?? ""))
            {
                Log.Info("License locked by server: " + res.Error);
                LastLockMessage = res.Message;
                Clear();           // drop DeadCenter access when the server says it no longer applies
                return false;
            }
            return IsValid;        // network error/timeout → keep the existing token
        }

        public void Clear()
        {
            try { if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath); } catch { }
            Current = null;
            Changed?.Invoke();
        }

        void Save(string token)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Paths.Folder);
                System.IO.File.WriteAllText(FilePath, token);
            }
            catch (Exception ex) { Log.Error("License save failed", ex); }
        }

        LicenseInfo Verify(string token, out string why)
        {
            why = null;
            try
            {
                var parts = token.Split('.');
                if (parts.Length != 2) { why = "format"; return null; }
                var payloadBytes = FromBase64Url(parts[0]);
                var sig = FromBase64Url(parts[1]);
                var ep = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint {
                        X = FromBase64Url("H7sCKSHsyb0ydC0bvK9wgW5tXmsVlR1Gnb2kIaB1nB0"),
                        Y = FromBase64Url("VGWzjIZSQUWgoy3ecpwv1O4F74cd3zL2oh649Hhk-YE") }
                };
                // The signature is checked over the raw payload bytes before any JSON is parsed.
                // ECDsa.VerifyData expects the fixed-length IEEE P1363 (r‖s) signature form by
                // default.
                using (var ecdsa = ECDsa.Create(ep))
                    if (!ecdsa.VerifyData(payloadBytes, sig, HashAlgorithmName.SHA256)) { why = "signature"; return null; }
                var p = _json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payloadBytes));
                // A missing k, m, p, e or i key throws, and the exception's type name, such as
                // KeyNotFoundException, becomes why.
                var info = new LicenseInfo
                {
                    Key = p["k"] as string, MachineId = p["m"] as string, Plan = p["p"] as string,
                    ExpiresAt = Convert.ToInt64(p["e"]), IssuedAt = Convert.ToInt64(p["i"])
                };
                // pr must be a JSON array; a string or absent value leaves Products empty, which
                // then fails the product check below. Null entries are dropped.
                if (p.TryGetValue("pr", out var pr) && pr is System.Collections.IEnumerable prs && !(pr is string))
                    info.Products = prs.Cast<object>().Select(o => o == null ? null : o.ToString()).Where(s => s != null).ToList();
                // The machine id is checked before the product, so a foreign-machine token reports
                // "different PC" even if it also lacks this product.
                if (info.MachineId != MachineIdValue) { why = "different PC"; return null; }
                if (!info.Products.Contains(AppConfig.Product)) { why = "wrong product"; return null; }
                return info;
            }
            catch (Exception ex) { why = ex.GetType().Name; return null; }
        }

        static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url strips: a length mod 4 of 2 gets "==" and 3 gets
            // "=". A remainder of 1 is invalid, and Convert throws FormatException.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }
    }
}
