/*
 * Tests the OAuthSupport helpers that the provider services share: the PKCE challenge, handling of
 * the loopback redirect, loading the client config and parsing provider dates. The callback tests
 * open a TcpListener on a loopback port chosen by the OS. One TcpClient plays the browser and the
 * accepted connection plays the app, so the raw HTTP request, the parsed query and the page
 * written back all pass through real sockets. The config tests write files into
 * TestProfile.AppData and set environment variables, then undo both in finally blocks so later
 * tests see the original state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MeetingDesk.Tests
{
    public class OAuthSupportTests
    {
        [Fact]
        public void ChallengeIsTheS256OfTheVerifierAsInRfc7636()
        {
            // The expected value is the unpadded base64url encoding of the SHA-256 hash of the
            // verifier's ASCII text.
            Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", OAuthSupport.CreateChallenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
        }

        [Fact]
        public async Task LoopbackCallbackIsReadAnsweredAndDecoded()
        {
            // Port 0 lets the OS pick a free port; the real port is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Dictionary<string, string> received = null;
                // Plays the browser for one request. It sends a GET with the given target, lets
                // OAuthSupport read and answer it on the accepted socket, and returns everything
                // the browser receives.
                async Task<string> Answer(string requestTarget)
                {
                    using (TcpClient browser = new TcpClient())
                    {
                        await browser.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                        NetworkStream browserStream = browser.GetStream();
                        // Only the request line and a Host header are sent, followed by the blank
                        // line that ends the headers.
                        byte[] request = Encoding.ASCII.GetBytes("GET " + requestTarget + " HTTP/1.1\r\nHost: localhost\r\n\r\n");
                        await browserStream.WriteAsync(request, 0, request.Length);
                        // The request is written before the connection is accepted; the listener's
                        // backlog holds the connection until then.
                        using (TcpClient callback = await listener.AcceptTcpClientAsync())
                        using (NetworkStream stream = callback.GetStream())
                        {
                            string target = await OAuthSupport.ReadRequestTargetAsync(stream);
                            // ReadRequestTargetAsync returns only the path and query, so a
                            // loopback host is put in front to let Uri split off the query.
                            received = OAuthSupport.ParseQuery(new Uri("http://127.0.0.1" + target).Query);
                            // The last argument is the state the app expects, so the page reports
                            // success only when the received state equals it and no error is
                            // present.
                            await OAuthSupport.WriteBrowserResponseAsync(stream, "Microsoft", received, "s=1");
                        }
                        // Disposing the callback socket closes the connection, which lets
                        // ReadToEnd on the browser side finish.
                        return await new StreamReader(browserStream).ReadToEndAsync();
                    }
                }
                // %2F decodes to /, + to a space and %3D to =, so ParseQuery applies form-style
                // decoding.
                string page = await Answer("/microsoft/oauth/callback?code=a%2Fb+c&state=s%3D1");
                Assert.StartsWith("HTTP/1.1 200 OK", page);
                Assert.Contains("Microsoft connected", page);
                Assert.Equal("a/b c", received["code"]);
                Assert.Equal("s=1", received["state"]);
                // An error parameter produces the failure page.
                Assert.Contains("Microsoft not connected", await Answer("/microsoft/oauth/callback?error=access_denied&state=s%3D1"));
                // A state other than s=1 also produces the failure page, even though a code is
                // present.
                Assert.Contains("Microsoft not connected", await Answer("/microsoft/oauth/callback?code=x&state=other"));
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public async Task EmptyCallbackRequestIsRefused()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (TcpClient browser = new TcpClient())
                {
                    await browser.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    // Shutting down the send side makes the server reach end of stream before any
                    // request line, which must raise InvalidOperationException.
                    browser.Client.Shutdown(SocketShutdown.Send);
                    using (TcpClient callback = await listener.AcceptTcpClientAsync())
                    using (NetworkStream stream = callback.GetStream())
                        await Assert.ThrowsAsync<InvalidOperationException>(() => OAuthSupport.ReadRequestTargetAsync(stream));
                }
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void ClientIdFromTheEnvironmentWinsOverTheConfigFile()
        {
            string file = Path.Combine(TestProfile.AppData, "microsoft-oauth.json");
            // The file sets only client_id and tenant. LoadConfig receives the file name, the
            // environment variable that may override it, and the redirect path.
            File.WriteAllText(file, "{\"client_id\":\"from-file\",\"tenant\":\"contoso\"}");
            try
            {
                Assert.Equal("from-file", OAuthSupport.LoadConfig("microsoft-oauth.json", "MEETINGDESK_MICROSOFT_CLIENT_ID", "/microsoft/oauth/callback").ClientId);
                // The surrounding spaces are expected to be trimmed, as the next assertion shows.
                Environment.SetEnvironmentVariable("MEETINGDESK_MICROSOFT_CLIENT_ID", " from-environment ");
                CloudOAuthConfig config = OAuthSupport.LoadConfig("microsoft-oauth.json", "MEETINGDESK_MICROSOFT_CLIENT_ID", "/microsoft/oauth/callback");
                Assert.Equal("from-environment", config.ClientId);
                Assert.Equal("/microsoft/oauth/callback", config.RedirectPath);
                // With a client id taken from the environment, the Microsoft service reports
                // itself configured.
                Assert.True(new MicrosoftOAuthService().IsConfigured);
            }
            finally
            {
                // Clearing the variable and deleting the file keep the following test from seeing
                // this id.
                Environment.SetEnvironmentVariable("MEETINGDESK_MICROSOFT_CLIENT_ID", null);
                File.Delete(file);
            }
        }

        [Fact]
        public void ShippedTemplatesAndReplaceIdsLeaveTheServicesNotConfigured()
        {
            // No google-oauth.json has been written to AppData, so the client id comes from the
            // shipped template and still contains REPLACE.
            Assert.Contains("REPLACE", OAuthSupport.LoadConfig("google-oauth.json", "MEETINGDESK_GOOGLE_CLIENT_ID", "/google/oauth/callback").ClientId);
            Assert.False(new MicrosoftOAuthService().IsConfigured);
            Assert.False(new GoogleOAuthService().IsConfigured);
            // A REPLACE id set in the environment also counts as not configured.
            Environment.SetEnvironmentVariable("MEETINGDESK_ZOOM_CLIENT_ID", "REPLACE_WITH_YOUR_ZOOM_CLIENT_ID");
            try { Assert.False(new ZoomOAuthService().IsConfigured); }
            finally { Environment.SetEnvironmentVariable("MEETINGDESK_ZOOM_CLIENT_ID", null); }
            string file = Path.Combine(TestProfile.AppData, "zoom-oauth.json");
            // Truncated JSON makes the file unreadable, and ConfigurationHelp starts with that
            // file's path.
            File.WriteAllText(file, "{ \"client_id\": ");
            try { Assert.StartsWith(file + " holds no readable Zoom settings.", new ZoomOAuthService().ConfigurationHelp); }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ProviderDatesWithoutOffsetAreUtcAndReturnedLocal()
        {
            // A value with no offset is read as UTC, so the result is 15:00 UTC converted to local
            // time.
            Assert.Equal(new DateTime(2026, 3, 2, 15, 0, 0, DateTimeKind.Utc).ToLocalTime(), OAuthSupport.ParseProviderDate("2026-03-02T15:00:00.0000000"));
            // The +02:00 offset is honored: 15:00 at that offset is 13:00 UTC.
            Assert.Equal(new DateTime(2026, 3, 2, 13, 0, 0, DateTimeKind.Utc).ToLocalTime(), OAuthSupport.ParseProviderDate("2026-03-02T15:00:00+02:00"));
            // An empty string gives DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, OAuthSupport.ParseProviderDate(""));
        }
    }
}
