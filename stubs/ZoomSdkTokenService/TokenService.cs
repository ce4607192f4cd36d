// Stand-in for the HTTPS token service that signs Zoom Meeting SDK joins for MeetingDesk
// (MEETINGDESK_ZOOM_SDK_TOKEN_ENDPOINT), which can't be had here. It serves HTTPS on loopback with a
// self-signed certificate for "localhost", refuses a request without a bearer token, and signs the
// requested meeting number and role into an HS256 JWT with a secret of its own, made at start.
// The real service would also check the bearer token with Zoom; this one only requires one.
//   dotnet run --project stubs/ZoomSdkTokenService -- [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZoomSdkTokenService
{
    public sealed class TokenService : IDisposable
    {
        private const string SdkKey = "meetingdesk-stand-in";
        private readonly TcpListener listener;
        private readonly X509Certificate2 serverCertificate;
        private readonly byte[] secret = RandomNumberGenerator.GetBytes(32);
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();

        public TokenService(int port = 0)
        {
            serverCertificate = CreateCertificate();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptAsync();
        }

        public string Endpoint { get { return "https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/signature"; } }

        // The certificate without its private key, for the machine that calls the service to trust.
        public X509Certificate2 Certificate { get { return X509CertificateLoader.LoadCertificate(serverCertificate.Export(X509ContentType.Cert)); } }

        public static void Main(string[] args)
        {
            using (TokenService service = new TokenService(args.Length > 0 ? int.Parse(args[0]) : 5443))
            {
                File.WriteAllBytes("zoom-sdk-token-service.cer", service.Certificate.Export(X509ContentType.Cert));
                Console.WriteLine("Zoom SDK token service stand-in on " + service.Endpoint);
                Console.WriteLine("Trust zoom-sdk-token-service.cer on the calling machine. Press Enter to stop.");
                Console.ReadLine();
            }
        }

        public void Dispose()
        {
            stopping.Cancel();
            listener.Stop();
        }

        private async Task AcceptAsync()
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stopping.Token); }
                catch (Exception) { return; }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (SslStream stream = new SslStream(client.GetStream()))
            {
                try
                {
                    await stream.AuthenticateAsServerAsync(serverCertificate);
                    KeyValuePair<int, string> answer = Answer(await ReadRequestAsync(stream));
                    byte[] body = Encoding.UTF8.GetBytes(answer.Value);
                    string head = "HTTP/1.1 " + answer.Key + (answer.Key == 200 ? " OK" : " Error") + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                    await stream.WriteAsync(body);
                }
                catch (Exception) { }
            }
        }

        private KeyValuePair<int, string> Answer(HttpRequest request)
        {
            if (request.Method != "POST") return Error(405, "Use POST.");
            string authorization;
            if (!request.Headers.TryGetValue("authorization", out authorization) || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Substring(7).Trim().Length == 0)
                return Error(401, "A bearer token is required.");
            string meetingNumber;
            int role;
            try
            {
                using (JsonDocument json = JsonDocument.Parse(request.Body))
                {
                    meetingNumber = json.RootElement.GetProperty("meeting_number").GetString();
                    role = json.RootElement.TryGetProperty("role", out JsonElement value) ? value.GetInt32() : 0;
                }
            }
            catch (Exception) { return Error(400, "The request body must be JSON with meeting_number and role."); }
            if (meetingNumber == null || !Regex.IsMatch(meetingNumber, "^[0-9]{9,13}$")) return Error(400, "meeting_number must have 9 to 13 digits.");
            if (role != 0 && role != 1) return Error(400, "role must be 0 (attendee) or 1 (host).");
            return new KeyValuePair<int, string>(200, JsonSerializer.Serialize(new Dictionary<string, string> { { "signature", Sign(meetingNumber, role) } }));
        }

        private string Sign(string meetingNumber, int role)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 30;
            string header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                { "appKey", SdkKey }, { "sdkKey", SdkKey }, { "mn", meetingNumber }, { "role", role },
                { "iat", now }, { "exp", now + 7200 }, { "tokenExp", now + 7200 }
            }));
            using (HMACSHA256 hmac = new HMACSHA256(secret))
                return header + "." + payload + "." + Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(header + "." + payload)));
        }

        private static KeyValuePair<int, string> Error(int status, string message)
        {
            return new KeyValuePair<int, string>(status, JsonSerializer.Serialize(new Dictionary<string, string> { { "message", message } }));
        }

        private static string Base64Url(byte[] value)
        {
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static async Task<HttpRequest> ReadRequestAsync(Stream stream)
        {
            List<byte> head = new List<byte>();
            byte[] one = new byte[1];
            while (head.Count < 4 || head[head.Count - 4] != '\r' || head[head.Count - 3] != '\n' || head[head.Count - 2] != '\r' || head[head.Count - 1] != '\n')
            {
                if (await stream.ReadAsync(one) == 0 || head.Count > 16384) throw new IOException("Incomplete request.");
                head.Add(one[0]);
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            HttpRequest request = new HttpRequest { Method = lines[0].Split(' ')[0] };
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0) request.Headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
            }
            string length;
            byte[] body = new byte[request.Headers.TryGetValue("content-length", out length) ? Math.Min(int.Parse(length), 65536) : 0];
            await stream.ReadExactlyAsync(body);
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
            }
        }

        private sealed class HttpRequest
        {
            public string Method;
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
            public string Body = "";
        }
    }
}
