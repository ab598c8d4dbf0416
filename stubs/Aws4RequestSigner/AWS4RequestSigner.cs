// Stand-in for the Aws4RequestSigner package, which is not served here: signs an HttpRequestMessage
// with AWS Signature Version 4 (adds the X-Amz-Date and Authorization headers).

namespace Aws4RequestSigner
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;

    public class AWS4RequestSigner
    {
        private const string Algorithm = "AWS4-HMAC-SHA256";
        private readonly string _accessKey;
        private readonly string _secretKey;

        public AWS4RequestSigner(string accessKey, string secretKey)
        {
            if (string.IsNullOrEmpty(accessKey)) throw new ArgumentOutOfRangeException(nameof(accessKey), "Not a valid access key");
            if (string.IsNullOrEmpty(secretKey)) throw new ArgumentOutOfRangeException(nameof(secretKey), "Not a valid secret key");
            _accessKey = accessKey;
            _secretKey = secretKey;
        }

        public Task<HttpRequestMessage> Sign(HttpRequestMessage request, string service, string region)
        {
            return Sign(request, service, region, DateTime.UtcNow);
        }

        /// <summary>
        /// Signs at the given time (UTC). Headers already on the request and its content are
        /// signed with it; headers added afterwards (such as X-Amz-Security-Token) go unsigned.
        /// </summary>
        private async Task<HttpRequestMessage> Sign(HttpRequestMessage request, string service, string region, DateTime signingTimeUtc)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.RequestUri == null || !request.RequestUri.IsAbsoluteUri) throw new ArgumentException("The request needs an absolute RequestUri", nameof(request));
            if (string.IsNullOrEmpty(service)) throw new ArgumentOutOfRangeException(nameof(service));
            if (string.IsNullOrEmpty(region)) throw new ArgumentOutOfRangeException(nameof(region));

            string amzDate = signingTimeUtc.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            string dateStamp = amzDate.Substring(0, 8);

            byte[] payload = request.Content != null ? await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false) : new byte[0];
            string payloadHash = Hex(Sha256(payload));

            request.Headers.Remove("Authorization");
            request.Headers.Remove("X-Amz-Date");
            request.Headers.TryAddWithoutValidation("X-Amz-Date", amzDate);

            // Canonical headers: lower-case names, trimmed values with inner runs of spaces
            // folded, sorted by name. Host is what HttpClient will send for this URI.
            var headers = new SortedDictionary<string, string>(StringComparer.Ordinal);
            Uri uri = request.RequestUri;
            headers["host"] = request.Headers.Host ?? (uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port);
            foreach (var h in request.Headers)
                AddHeader(headers, h.Key, h.Value);
            if (request.Content != null)
                foreach (var h in request.Content.Headers)
                    AddHeader(headers, h.Key, h.Value);

            string canonicalHeaders = string.Concat(headers.Select(h => h.Key + ":" + h.Value + "\n"));
            string signedHeaders = string.Join(";", headers.Keys);

            string canonicalRequest = string.Join("\n",
                request.Method.Method.ToUpperInvariant(),
                CanonicalPath(uri, service),
                CanonicalQuery(uri),
                canonicalHeaders,
                signedHeaders,
                payloadHash);

            string scope = dateStamp + "/" + region + "/" + service + "/aws4_request";
            string stringToSign = Algorithm + "\n" + amzDate + "\n" + scope + "\n" + Hex(Sha256(Encoding.UTF8.GetBytes(canonicalRequest)));

            byte[] key = SigningKey(_secretKey, dateStamp, region, service);
            string signature = Hex(Hmac(key, stringToSign));

            request.Headers.TryAddWithoutValidation("Authorization",
                Algorithm + " Credential=" + _accessKey + "/" + scope + ", SignedHeaders=" + signedHeaders + ", Signature=" + signature);
            return request;
        }

        /// <summary>kSigning = HMAC(HMAC(HMAC(HMAC("AWS4" + secret, date), region), service), "aws4_request").</summary>
        private static byte[] SigningKey(string secretKey, string dateStamp, string region, string service)
        {
            byte[] kDate = Hmac(Encoding.UTF8.GetBytes("AWS4" + secretKey), dateStamp);
            byte[] kRegion = Hmac(kDate, region);
            byte[] kService = Hmac(kRegion, service);
            return Hmac(kService, "aws4_request");
        }

        private static void AddHeader(SortedDictionary<string, string> headers, string name, IEnumerable<string> values)
        {
            string key = name.ToLowerInvariant();
            if (key == "authorization" || key == "content-length" || key == "user-agent" || key == "expect" || key == "connection")
                return;
            string value = string.Join(",", values.Select(Fold));
            headers[key] = headers.TryGetValue(key, out var existing) && key != "host" ? existing + "," + value : value;
        }

        private static string Fold(string value)
        {
            var sb = new StringBuilder();
            bool space = false;
            foreach (char c in (value ?? string.Empty).Trim())
            {
                if (c == ' ') { if (!space) sb.Append(c); space = true; }
                else { sb.Append(c); space = false; }
            }
            return sb.ToString();
        }

        // Every path segment is encoded once more than on the wire, except for S3.
        private static string CanonicalPath(Uri uri, string service)
        {
            string path = uri.AbsolutePath;
            if (string.IsNullOrEmpty(path)) return "/";
            bool twice = !string.Equals(service, "s3", StringComparison.OrdinalIgnoreCase);
            return string.Join("/", path.Split('/').Select(s =>
            {
                string once = Encode(Uri.UnescapeDataString(s));
                return twice ? Encode(once) : once;
            }));
        }

        private static string CanonicalQuery(Uri uri)
        {
            string query = uri.Query.TrimStart('?');
            if (query.Length == 0) return string.Empty;
            var pairs = query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p =>
            {
                int eq = p.IndexOf('=');
                string k = eq < 0 ? p : p.Substring(0, eq);
                string v = eq < 0 ? string.Empty : p.Substring(eq + 1);
                return new KeyValuePair<string, string>(Encode(Unescape(k)), Encode(Unescape(v)));
            });
            return string.Join("&", pairs.OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
        }

        private static string Unescape(string s)
        {
            return Uri.UnescapeDataString(s.Replace("+", "%20"));
        }

        // RFC 3986: unreserved characters stay, every other UTF-8 byte becomes %XX (upper case).
        private static string Encode(string value)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
                    sb.Append(c);
                else
                    sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(data);
        }

        private static byte[] Hmac(byte[] key, string data)
        {
            using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        }

        private static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
