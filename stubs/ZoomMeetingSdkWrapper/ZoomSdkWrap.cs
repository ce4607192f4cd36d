// Stand-in for Zoom's Meeting SDK .NET wrapper (zoom_sdk_dotnet_wrap.dll), which can't be had here.
// It holds only the types and members that MeetingDesk's ZoomMeetingSdkBridge reaches by reflection:
// initialise, authenticate with a meeting signature (JWT) and report the result through the registered
// callback, join a meeting without login, and clean up. There is no Zoom client behind it: a join checks
// its parameters against the signature and is written to the SDK log (enable_log) instead of opening a meeting.
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ZOOM_SDK_DOTNET_WRAP
{
    public enum SDKError { SDKERR_SUCCESS, SDKERR_UNINITIALIZE, SDKERR_INVALID_PARAMETER, SDKERR_WRONG_USAGE }

    public enum AuthResult { AUTHRET_SUCCESS, AUTHRET_JWTTOKENWRONG, AUTHRET_NONE }

    public enum SDKUserType { SDK_UT_NORMALUSER, SDK_UT_WITHOUT_LOGIN }

    public delegate void onAuthenticationReturn(AuthResult ret);

    public class InitParam
    {
        public string sdk_dll_path;
        public string web_domain;
        public string brand_name;
        public string support_url;
        public bool enable_log;
    }

    public class AuthContext
    {
        public string jwt_token;
    }

    public class JoinParam4WithoutLogin
    {
        public ulong meetingNumber;
        public string userName;
        public string psw;
        public string userZAK;
        public bool isDirectShareDesktop;
        public bool isVideoOff;
        public bool isAudioOff;
    }

    public class JoinParam
    {
        public SDKUserType userType;
        public JoinParam4WithoutLogin withoutloginJoin;
    }

    public sealed class CZoomSDKeDotNetWrap
    {
        public static CZoomSDKeDotNetWrap Instance { get; } = new CZoomSDKeDotNetWrap();
        internal InitParam Settings { get; private set; }
        private readonly AuthServiceDotNetWrap auth;
        private readonly MeetingServiceDotNetWrap meeting;

        private CZoomSDKeDotNetWrap()
        {
            auth = new AuthServiceDotNetWrap(this);
            meeting = new MeetingServiceDotNetWrap(this);
        }

        public SDKError Initialize(InitParam param)
        {
            if (param == null || string.IsNullOrWhiteSpace(param.sdk_dll_path) || !Uri.TryCreate(param.web_domain, UriKind.Absolute, out Uri domain) || domain.Scheme != Uri.UriSchemeHttps)
                return SDKError.SDKERR_INVALID_PARAMETER;
            Settings = param;
            Log("initialize brand=" + param.brand_name);
            return SDKError.SDKERR_SUCCESS;
        }

        public AuthServiceDotNetWrap GetAuthServiceWrap() { return auth; }

        public MeetingServiceDotNetWrap GetMeetingServiceWrap() { return meeting; }

        public SDKError CleanUp()
        {
            if (Settings == null) return SDKError.SDKERR_UNINITIALIZE;
            Log("cleanup");
            auth.Reset();
            Settings = null;
            return SDKError.SDKERR_SUCCESS;
        }

        internal void Log(string line)
        {
            if (Settings == null || !Settings.enable_log) return;
            string folder = Path.Combine(Settings.sdk_dll_path, "logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "meetingsdk.log"), DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine);
        }
    }

    public sealed class AuthServiceDotNetWrap
    {
        private readonly CZoomSDKeDotNetWrap sdk;
        private onAuthenticationReturn callbacks;
        internal string MeetingNumber { get; private set; }

        internal AuthServiceDotNetWrap(CZoomSDKeDotNetWrap owner) { sdk = owner; }

        public void Add_CB_onAuthenticationReturn(onAuthenticationReturn handler) { callbacks += handler; }

        public void Remove_CB_onAuthenticationReturn(onAuthenticationReturn handler) { callbacks -= handler; }

        // Like the SDK, the call only starts authentication: the result arrives later through the callback.
        public SDKError SDKAuth(AuthContext context)
        {
            if (sdk.Settings == null) return SDKError.SDKERR_UNINITIALIZE;
            if (context == null || string.IsNullOrWhiteSpace(context.jwt_token)) return SDKError.SDKERR_INVALID_PARAMETER;
            string meetingNumber = ReadSignature(context.jwt_token);
            MeetingNumber = meetingNumber;
            AuthResult result = meetingNumber == null ? AuthResult.AUTHRET_JWTTOKENWRONG : AuthResult.AUTHRET_SUCCESS;
            sdk.Log("auth mn=" + meetingNumber + " result=" + result);
            onAuthenticationReturn handlers = callbacks;
            ThreadPool.QueueUserWorkItem(delegate { if (handlers != null) handlers(result); });
            return SDKError.SDKERR_SUCCESS;
        }

        internal void Reset() { MeetingNumber = null; }

        // A meeting SDK signature is an HS256 JWT whose payload names the meeting (mn) and is not expired.
        // Its HMAC can only be checked with the SDK secret, which stays with the token service and Zoom.
        private static string ReadSignature(string jwt)
        {
            string[] parts = jwt.Split('.');
            if (parts.Length != 3) return null;
            try
            {
                using (JsonDocument header = JsonDocument.Parse(Base64UrlDecode(parts[0])))
                using (JsonDocument payload = JsonDocument.Parse(Base64UrlDecode(parts[1])))
                {
                    if (header.RootElement.GetProperty("alg").GetString() != "HS256") return null;
                    if (payload.RootElement.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
                    JsonElement mn = payload.RootElement.GetProperty("mn");
                    return mn.ValueKind == JsonValueKind.Number ? mn.GetRawText() : mn.GetString();
                }
            }
            catch (Exception) { return null; }
        }

        private static byte[] Base64UrlDecode(string value)
        {
            string padded = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
        }
    }

    public sealed class MeetingServiceDotNetWrap
    {
        private readonly CZoomSDKeDotNetWrap sdk;

        internal MeetingServiceDotNetWrap(CZoomSDKeDotNetWrap owner) { sdk = owner; }

        public SDKError Join(JoinParam param)
        {
            if (sdk.Settings == null) return SDKError.SDKERR_UNINITIALIZE;
            AuthServiceDotNetWrap auth = sdk.GetAuthServiceWrap();
            if (auth.MeetingNumber == null) return SDKError.SDKERR_WRONG_USAGE;
            JoinParam4WithoutLogin join = param == null ? null : param.withoutloginJoin;
            SDKError result = param == null || param.userType != SDKUserType.SDK_UT_WITHOUT_LOGIN || join == null
                || join.meetingNumber.ToString() != auth.MeetingNumber || string.IsNullOrWhiteSpace(join.userName)
                ? SDKError.SDKERR_INVALID_PARAMETER : SDKError.SDKERR_SUCCESS;
            StringBuilder line = new StringBuilder("join");
            if (join != null)
                line.Append(" meetingNumber=").Append(join.meetingNumber).Append(" userName=").Append(join.userName).Append(" psw=").Append(join.psw)
                    .Append(" userZAK=").Append(join.userZAK).Append(" isVideoOff=").Append(join.isVideoOff).Append(" isAudioOff=").Append(join.isAudioOff);
            sdk.Log(line.Append(" result=").Append(result).ToString());
            return result;
        }
    }
}
