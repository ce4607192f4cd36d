/*
 * Supports browser sign-in with a loopback callback and keeps its settings and tokens on disk.
 * LoadConfig and LoadToken feed a sign-in. The client id comes from an environment variable or a
 * JSON file, and a saved token comes back only for that same client id. During the callback,
 * ReadRequestTargetAsync returns the request target, ParseQuery splits its query, and
 * WriteBrowserResponseAsync answers the browser with a small page. Deserialize turns every bad or
 * empty input into null, and LoadConfig, LoadToken and ExtractError fall back to their defaults on
 * that null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace MeetingDesk
{
    // OAuth and JSON helpers shared by the Zoom, Microsoft and Google services and the Zoom SDK bridge.
    internal static class OAuthSupport
    {
        /// <summary>
        /// A non-blank environment variable wins and gives only a trimmed ClientId plus the default
        /// redirect path. Otherwise the file in the local application data folder is tried before
        /// the one beside the executable, and a missing, unreadable or unparsable file is skipped.
        /// A config loaded from a file is returned as it stands, with no default path filled in.
        /// With no source at all, the config has no ClientId.
        /// </summary>
        internal static CloudOAuthConfig LoadConfig(string fileName, string environmentVariable, string defaultRedirectPath)
        {
            string environmentClientId = Environment.GetEnvironmentVariable(environmentVariable);
            if (!string.IsNullOrWhiteSpace(environmentClientId))
                return new CloudOAuthConfig { ClientId = environmentClientId.Trim(), RedirectPath = defaultRedirectPath };
            string localFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingDesk");
            foreach (string path in new[] { Path.Combine(localFolder, fileName), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName) })
            {
                if (!File.Exists(path)) continue;
                try { CloudOAuthConfig loaded = Deserialize<CloudOAuthConfig>(File.ReadAllText(path, Encoding.UTF8)); if (loaded != null) return loaded; } catch { }
            }
            return new CloudOAuthConfig { RedirectPath = defaultRedirectPath };
        }

        /// <summary>
        /// Gives null when the file is missing, when decryption fails for another Windows user or
        /// other entropy, when the JSON is bad, or when the stored ClientId differs by ordinal
        /// comparison. A token saved under an earlier client id is therefore ignored rather than
        /// reused.
        /// </summary>
        internal static CloudTokenData LoadToken(string path, byte[] entropy, string clientId)
        {
            if (!File.Exists(path)) return null;
            try
            {
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
                CloudTokenData loaded = Deserialize<CloudTokenData>(Encoding.UTF8.GetString(plain));
                return loaded != null && string.Equals(loaded.ClientId, clientId, StringComparison.Ordinal) ? loaded : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes to a ".tmp" file first and then moves it over the target, so a write that fails
        /// partway leaves the previous token file intact. Unlike the load, errors here propagate to
        /// the caller. A null token writes nothing.
        /// </summary>
        internal static void SaveToken(string path, byte[] entropy, CloudTokenData token)
        {
            if (token == null) return;
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(Serialize(token)), entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path + ".tmp", protectedBytes);
            File.Move(path + ".tmp", path, true);
        }

        /// <summary>
        /// PKCE S256 challenge: SHA-256 over the verifier's ASCII bytes, encoded as unpadded
        /// base64url.
        /// </summary>
        internal static string CreateChallenge(string verifier)
        {
            using (SHA256 sha = SHA256.Create()) return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        /// <summary>
        /// Example: " oauth/ " becomes "/oauth", and a blank path takes the fallback before the
        /// slash rules. A lone "/" ends up as an empty string after TrimEnd.
        /// </summary>
        internal static string NormalizePath(string path, string fallback)
        {
            string normalized = string.IsNullOrWhiteSpace(path) ? fallback : path.Trim();
            if (!normalized.StartsWith("/")) normalized = "/" + normalized;
            return normalized.TrimEnd('/');
        }

        /// <summary>
        /// Success needs a code, no error, and a state equal by ordinal comparison to the one sent.
        /// Only the page text depends on this; the caller must still check the query itself.
        /// </summary>
        internal static Task WriteBrowserResponseAsync(NetworkStream stream, string providerName, Dictionary<string, string> query, string state)
        {
            string returnedState;
            if (query.ContainsKey("code") && !query.ContainsKey("error") && query.TryGetValue("state", out returnedState) && returnedState == state)
                return WriteBrowserResponseAsync(stream, providerName + " connected", "Authorization received. You can return to MeetingDesk.");
            return WriteBrowserResponseAsync(stream, providerName + " not connected", "Authorization was not completed. You can return to MeetingDesk.");
        }

        /// <summary>
        /// Prefers error_description, then error. Otherwise it returns the raw body, cut at 240
        /// characters plus an ellipsis, so a 300-character HTML error page shows its first 240
        /// characters.
        /// </summary>
        internal static string ExtractError(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return "No error details were returned.";
            OAuthTokenResponse error = Deserialize<OAuthTokenResponse>(json);
            if (error != null && !string.IsNullOrWhiteSpace(error.ErrorDescription)) return error.ErrorDescription;
            if (error != null && !string.IsNullOrWhiteSpace(error.Error)) return error.Error;
            return json.Length > 240 ? json.Substring(0, 240) + "…" : json;
        }

        /// <summary>
        /// A value without an offset is taken as UTC, and one with an offset is converted to UTC;
        /// the result is then turned into local time. For example, "2026-03-02T10:00:00+01:00"
        /// becomes 09:00 UTC shown locally. An unparsable value gives DateTime.MinValue.
        /// </summary>
        internal static DateTime ParseProviderDate(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result)
                ? result.ToLocalTime() : DateTime.MinValue;
        }

        /// <summary>
        /// Reads the request line and then the header lines up to the blank line or the end of the
        /// stream, and leaves any body unread. The reader leaves the stream open so the response
        /// can still be written. "GET /cb?code=a&amp;state=b HTTP/1.1" returns
        /// "/cb?code=a&amp;state=b".
        /// </summary>
        internal static async Task<string> ReadRequestTargetAsync(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, true);
            string requestLine = await reader.ReadLineAsync();
            if (string.IsNullOrWhiteSpace(requestLine)) throw new InvalidOperationException("The OAuth callback was empty.");
            string[] parts = requestLine.Split(' ');
            if (parts.Length < 2) throw new InvalidOperationException("The OAuth callback was invalid.");
            string line;
            do { line = await reader.ReadLineAsync(); } while (!string.IsNullOrEmpty(line));
            return parts[1];
        }

        /// <summary>
        /// Content-Length counts the UTF-8 bytes of the body, not its characters, so non-ASCII text
        /// such as the ellipsis is sized correctly. The header is sent before the body, and
        /// Connection: close tells the browser not to reuse the socket.
        /// </summary>
        internal static async Task WriteBrowserResponseAsync(NetworkStream stream, string title, string message)
        {
            string body = "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + title + "</title><style>body{font-family:Segoe UI,Arial;margin:48px;color:#10233f}h1{font-size:24px}p{color:#56657a}</style></head><body><h1>" + title + "</h1><p>" + message + "</p></body></html>";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            string header = "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n";
            byte[] headerBytes = Encoding.ASCII.GetBytes(header);
            await stream.WriteAsync(headerBytes, 0, headerBytes.Length);
            await stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Keys match case-insensitively, and a later duplicate overwrites an earlier one. A key
        /// without "=" gets an empty value. "+" turns into a space before percent-decoding, so
        /// "?code=a%2Bb&amp;state=x+y" gives code "a+b" and state "x y".
        /// </summary>
        internal static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string text = (query ?? "").TrimStart('?');
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                string key = Uri.UnescapeDataString(parts[0].Replace("+", " "));
                string value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace("+", " ")) : "";
                result[key] = value;
            }
            return result;
        }

        /// <summary>
        /// Draws the bytes from the cryptographic generator. For example, 32 bytes give 43
        /// characters once the padding is dropped.
        /// </summary>
        internal static string RandomUrlSafe(int bytes)
        {
            byte[] data = new byte[bytes];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return Base64Url(data);
        }

        /// <summary>
        /// Standard Base64 with the trailing "=" removed and "+" and "/" replaced by "-" and "_",
        /// the URL-safe alphabet used by PKCE and JWTs.
        /// </summary>
        internal static string Base64Url(byte[] value)
        {
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Blank input and any serializer exception both give null, so callers cannot tell an empty
        /// body from malformed JSON or a type mismatch.
        /// </summary>
        internal static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(T));
                    return serializer.ReadObject(stream) as T;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Uses the runtime type of the value, so value must not be null. The JSON is produced by
        /// DataContractJsonSerializer, not System.Text.Json.
        /// </summary>
        internal static string Serialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(value.GetType());
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
