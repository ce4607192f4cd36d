/*
 * Drives ZoomMeetingSdkBridge against a local token service and checks the lines the SDK wrapper
 * writes to its log. ZoomSdkStandIns is a class fixture, created once for the test class. It
 * starts TokenService, adds its certificate to the root store and sets the token endpoint
 * variable, and Dispose undoes each of these steps.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;
using ZoomSdkTokenService;

namespace MeetingDesk.Tests
{
    // Runs the bridge on the two stand-ins in stubs/: the token service on loopback HTTPS, whose
    // self-signed certificate is trusted for the tests through the current user's root store,
    // and the SDK wrapper, which the build puts in ZoomMeetingSdk beside the tests.
    public sealed class ZoomSdkStandIns : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose removes the same certificate that was added.
        /// </summary>
        private readonly X509Certificate2 certificate;
        internal TokenService Service { get; private set; }
        internal string Log { get { return Path.Combine(AppContext.BaseDirectory, "ZoomMeetingSdk", "logs", "meetingsdk.log"); } }

        public ZoomSdkStandIns()
        {
            Service = new TokenService();
            certificate = Service.Certificate;
            using (X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                root.Open(OpenFlags.ReadWrite);
                root.Add(certificate);
            }
            // Points the token endpoint variable at the running service.
            Environment.SetEnvironmentVariable("MEETINGDESK_ZOOM_SDK_TOKEN_ENDPOINT", Service.Endpoint);
        }

        public void Dispose()
        {
            // Undoes the setup in reverse order, stopping the service last.
            Environment.SetEnvironmentVariable("MEETINGDESK_ZOOM_SDK_TOKEN_ENDPOINT", null);
            using (X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                root.Open(OpenFlags.ReadWrite);
                root.Remove(certificate);
            }
            Service.Dispose();
        }
    }

    public class ZoomMeetingSdkBridgeTests : IClassFixture<ZoomSdkStandIns>
    {
        private readonly ZoomSdkStandIns standIns;

        public ZoomMeetingSdkBridgeTests(ZoomSdkStandIns fixture)
        {
            standIns = fixture;
            // xUnit creates a new test class instance for each test, so the log is cleared before
            // every test and holds only that test's lines.
            if (File.Exists(standIns.Log)) File.Delete(standIns.Log);
        }

        [Fact]
        public async Task ZoomLinkJoinsWithItsNumberPasscodeZakAndAudioVideoChoices()
        {
            using (ZoomMeetingSdkBridge bridge = new ZoomMeetingSdkBridge())
            {
                Assert.True(bridge.CanJoinNatively);
                // The log shows the first flag becoming isAudioOff=True and the second
                // isVideoOff=False. The %2B in pwd is decoded to +, and the user name is trimmed.
                Assert.True(await bridge.JoinAsync("https://us02web.zoom.us/j/85746065432?pwd=Xy%2B9z", true, false, " Ada ", "zak-token", "oauth-token"));
            }
            string log = File.ReadAllText(standIns.Log);
            Assert.Contains("auth mn=85746065432 result=AUTHRET_SUCCESS", log);
            Assert.Contains("join meetingNumber=85746065432 userName=Ada psw=Xy+9z userZAK=zak-token isVideoOff=False isAudioOff=True result=SDKERR_SUCCESS", log);
        }

        [Fact]
        public async Task LinkThatIsNotZoomsIsNotJoinedNatively()
        {
            using (ZoomMeetingSdkBridge bridge = new ZoomMeetingSdkBridge())
                Assert.False(await bridge.JoinAsync("https://meet.google.com/abc-defg-hij", false, false, "Ada", "zak-token", "oauth-token"));
            // A link that is not Zoom's is turned down before the SDK is reached, so no log file
            // is written.
            Assert.False(File.Exists(standIns.Log));
        }

        [Fact]
        public async Task RefusedTokenRequestFailsWithTheBridgesMessage()
        {
            using (ZoomMeetingSdkBridge bridge = new ZoomMeetingSdkBridge())
            {
                // A bare meeting number is accepted as input. The empty OAuth token makes the
                // token service refuse the request, and the bridge raises its message as
                // InvalidOperationException.
                InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.JoinAsync("85746065432", false, false, "Ada", "zak-token", ""));
                Assert.Equal("The Zoom SDK token service rejected the request. A bearer token is required.", error.Message);
            }
        }
    }
}
