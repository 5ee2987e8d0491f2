/*
 * Obtains and checks a signed license token bound to this machine's Hwid. RefreshAsync posts the
 * hwid to the license server, verifies the returned token against an embedded RSA public key and
 * stores it in license.dat, encrypted with DPAPI at machine scope. On any failure it falls back to
 * LoadCached. The cache also records the highest clock time seen, so moving the clock back by more
 * than ten minutes makes the cache be refused. A token is a base64url payload, a dot, and a
 * base64url signature over that payload text.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CalvoNo.Engine;

namespace CalvoNo.Licensing
{
    public enum Plan { None, Trial, Pro, Expired }

    public class LicenseState
    {
        public Plan Plan;
        public DateTime ExpiresUtc;
        public string Code = "";
        public string Error;  // почему нет активной лицензии

        /// <summary>
        /// Verify already turns stale plans into Expired, but this recheck also catches a state
        /// that was kept in memory past its expiry.
        /// </summary>
        public bool Active => (Plan == Plan.Trial || Plan == Plan.Pro) && DateTime.UtcNow < ExpiresUtc;
        /// <summary>
        /// Becomes negative once the license has expired.
        /// </summary>
        public TimeSpan Left => ExpiresUtc - DateTime.UtcNow;
    }

    [DataContract]
    internal class Payload
    {
        [DataMember(Name = "hwid")] public string Hwid;
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "plan")] public string Plan;
        [DataMember(Name = "exp")] public long Exp;
        [DataMember(Name = "iat")] public long Iat;
    }

    [DataContract]
    internal class ActivateResponse
    {
        [DataMember(Name = "token")] public string Token;
        [DataMember(Name = "error")] public string Error;
    }

    public static class License
    {
        public static string ServerUrl = "http://203.0.113.10";

        /// <summary>
        /// The cache decrypts only with these same entropy bytes and only on the same machine.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CALVONO/license/v1");
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private static string CacheFile => Path.Combine(EngineFiles.AppDir, "license.dat");

        /// <summary> Сходить на сервер. При неудаче — последняя лицензия из кэша, если не протухла. </summary>
        public static async Task<LicenseState> RefreshAsync()
        {
            // Hwid.Get runs WMI queries, so it is moved off the calling thread.
            var hwid = await Task.Run(() => Hwid.Get());
            try
            {
                // The request JSON is built by concatenation; the hwid is hex and needs no
                // escaping, and a null version ends up as an empty string.
                var req = "{\"hwid\":\"" + hwid + "\",\"version\":\"" +
                          typeof(License).Assembly.GetName().Version?.ToString() + "\"}";
                var resp = await Http.PostAsync(ServerUrl.TrimEnd('/') + "/api/v1/activate",
                    new StringContent(req, Encoding.UTF8, "application/json"));
                var body = await resp.Content.ReadAsStringAsync();
                var parsed = FromJson<ActivateResponse>(body);
                // A reply without a token becomes an exception carrying the server's error text or
                // the HTTP status, which the catch below turns into a cache fallback.
                if (parsed?.Token == null)
                    throw new InvalidOperationException(parsed?.Error ?? ("HTTP " + (int)resp.StatusCode));

                var state = Verify(parsed.Token, hwid);
                // A bad signature or a hwid mismatch is handled like a network failure, so a valid
                // cached license still applies.
                if (state == null) throw new InvalidOperationException("неверная подпись лицензии");
                SaveCache(parsed.Token);
                return state;
            }
            catch (Exception ex)
            {
                var cached = LoadCached(hwid);
                if (cached != null) return cached;
                // Only Error is set; Plan stays None, so Active is false.
                return new LicenseState { Error = "Нет связи с сервером лицензий (" + ex.Message + ")" };
            }
        }

        /// <summary> Последняя сохранённая лицензия, если её подпись и сроки в порядке. </summary>
        public static LicenseState LoadCached(string hwid = null)
        {
            try
            {
                if (!File.Exists(CacheFile)) return null;
                var raw = ProtectedData.Unprotect(File.ReadAllBytes(CacheFile), Entropy, DataProtectionScope.LocalMachine);
                var parts = Encoding.UTF8.GetString(raw).Split('\n');   // token \n max_seen_unix
                // A file without the second line gets maxSeen 0, which always passes the clock
                // check.
                long maxSeen = parts.Length > 1 ? long.Parse(parts[1]) : 0L;
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                // Откатили часы назад — кэш не принимаем.
                if (now + 600 < maxSeen) return null;

                var state = Verify(parts[0], hwid ?? Hwid.Get());
                if (state == null) return null;
                // Re-saving on every successful load moves the stored mark forward along with the
                // clock.
                SaveCache(parts[0], Math.Max(maxSeen, now));  // высокая метка переживает откат часов
                return state;
            }
            catch { return null; }
        }

        private static void SaveCache(string token, long maxSeen = 0)
        {
            try
            {
                // Zero means a fresh token, so the mark starts at the current time.
                if (maxSeen == 0) maxSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Directory.CreateDirectory(EngineFiles.AppDir);
                var raw = ProtectedData.Protect(Encoding.UTF8.GetBytes(token + "\n" + maxSeen),
                    Entropy, DataProtectionScope.LocalMachine);
                File.WriteAllBytes(CacheFile, raw);
            }
            catch { }
        }

        private static LicenseState Verify(string token, string hwid)
        {
            var dot = token.IndexOf('.');
            // dot <= 0 also rejects a token that begins with a dot, which would have an empty
            // payload.
            if (dot <= 0) return null;
            var payloadB64 = token.Substring(0, dot);
            var sig = B64Url(token.Substring(dot + 1));

            using (var rsa = new RSACng())
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = B64Url(
                        "xnPyxHX5LKBWMsO6HqTWZ6KWys195-Z2zoKJ6x9XquF8X5QOyrDaKCJVahlq0l_rF_MQQruiPWTuPowAMcDaSZgJWmVtzBAaGIDkCA1XX0lm7oITvJ6Kpkk_ToymTcrp4fgfxfRt9lOJ8nCTiHNMoAMNIv-hKpHLMa5uqv3XGBYaKfQMaX58t1czTdi1x6QH91W6OoikvRGpArBFP5mXNfj5-tju7Q6-FmSBaMRCCIvKb3gDLFmEJdOJI84lWwKz5cHzY0aJp-90Okfxpwvj4A8_TGMQ_AT-gWjoPiSouVlskZSj_ycxYuKB8MSCV81P3jrcFmK-KZJiGCIYhongNQ"),
                    Exponent = B64Url("AQAB"),
                });
                // The signature covers the ASCII bytes of the base64url payload text, not the
                // decoded JSON.
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(payloadB64), sig,
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pkcs1))
                    return null;
            }

            var payload = FromJson<Payload>(Encoding.UTF8.GetString(B64Url(payloadB64)));
            // The hwid is compared case-insensitively; a token issued for another machine yields
            // null.
            if (payload == null || !string.Equals(payload.Hwid, hwid, StringComparison.OrdinalIgnoreCase))
                return null;

            // Any plan string other than exactly "pro" or "trial" maps to Expired.
            var plan = payload.Plan == "pro" ? Plan.Pro : payload.Plan == "trial" ? Plan.Trial : Plan.Expired;
            var exp = DateTimeOffset.FromUnixTimeSeconds(payload.Exp).UtcDateTime;
            if (plan != Plan.Expired && DateTime.UtcNow >= exp) plan = Plan.Expired;
            return new LicenseState { Plan = plan, ExpiresUtc = exp, Code = payload.Code ?? "" };
        }

        private static T FromJson<T>(string json) where T : class
        {
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
            catch { return null; }
        }

        private static byte[] B64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Base64url drops its padding: a length of 2 or 3 mod 4 gets "==" or "=", and a length
            // of 1 mod 4 is left as is, so FromBase64String throws.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
