/*
 * Joins Zoom meetings through a native SDK wrapper assembly that is loaded at run time and reached
 * only by reflection. Settings come from an environment variable or a JSON file, and JoinAsync
 * returns false when the SDK path is unavailable. When it is available, JoinAsync parses the
 * target, posts the meeting number to an HTTPS token service for a signature, and authenticates
 * the SDK once with it. It then builds the join parameters and calls the wrapper's Join.
 * Initialization and authentication each happen once per bridge, a callback resolves the shared
 * authenticationCompletion, and Dispose resets both flags.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MeetingDesk
{
    /// <summary>
    /// Settings read by LoadConfig; Enabled, an absolute https TokenEndpoint and the installed
    /// wrapper DLL must all hold for CanJoinNatively.
    /// </summary>
    [DataContract]
    internal sealed class ZoomMeetingSdkConfig
    {
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "token_endpoint")]
        public string TokenEndpoint { get; set; }

        [DataMember(Name = "display_name")]
        public string DisplayName { get; set; }

        /// <summary>
        /// With an empty endpoint the https check fails, so a default instance keeps the SDK path
        /// off.
        /// </summary>
        public ZoomMeetingSdkConfig()
        {
            TokenEndpoint = "";
            DisplayName = "MeetingDesk user";
        }
    }

    /// <summary>
    /// Body posted by RequestSignatureAsync, which always sends Role 0 and Product "MeetingDesk".
    /// </summary>
    [DataContract]
    internal sealed class ZoomMeetingSdkTokenRequest
    {
        [DataMember(Name = "meeting_number")]
        public string MeetingNumber { get; set; }

        [DataMember(Name = "role")]
        public int Role { get; set; }

        [DataMember(Name = "product")]
        public string Product { get; set; }
    }

    /// <summary>
    /// Reply from the token service: Signature is used first, Token is the fallback, and Message is
    /// appended to the error text on failure.
    /// </summary>
    [DataContract]
    internal sealed class ZoomMeetingSdkTokenResponse
    {
        [DataMember(Name = "signature")]
        public string Signature { get; set; }
        [DataMember(Name = "token")]
        public string Token { get; set; }
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

    internal sealed class ZoomMeetingSdkBridge : IDisposable
    {
        /// <summary>
        /// The 15-second timeout bounds the token request; the bridge owns this client and disposes
        /// it in Dispose.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly ZoomMeetingSdkConfig config;
        private readonly string sdkFolder;
        private readonly string wrapperPath;
        /// <summary>
        /// Stays null until EnsureInitialized loads the DLL; until then RequireType reports every
        /// type as missing.
        /// </summary>
        private Assembly wrapperAssembly;
        private object sdkInstance;
        private object authService;
        /// <summary>
        /// Kept so that the same delegate instance can be unregistered before a new registration
        /// and again in Dispose.
        /// </summary>
        private Delegate authenticationCallback;
        private bool initialized;
        private bool authenticated;
        /// <summary>
        /// Replaced on each authentication attempt; OnAuthenticationReturn completes whichever
        /// instance is current.
        /// </summary>
        private TaskCompletionSource<bool> authenticationCompletion;

        /// <summary>
        /// Only paths are fixed here, relative to the application base directory; nothing is loaded
        /// until the first join.
        /// </summary>
        internal ZoomMeetingSdkBridge()
        {
            config = LoadConfig();
            sdkFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZoomMeetingSdk");
            wrapperPath = Path.Combine(sdkFolder, "zoom_sdk_dotnet_wrap.dll");
        }

        internal bool CanJoinNatively
        {
            get
            {
                Uri endpoint;
                return config.Enabled
                    && Uri.TryCreate(config.TokenEndpoint, UriKind.Absolute, out endpoint)
                    && endpoint.Scheme == Uri.UriSchemeHttps
                    && File.Exists(wrapperPath);
            }
        }

        /// <summary>
        /// Conditions are tested in the order enabled, wrapper file, endpoint, so the first one
        /// that fails chooses the message.
        /// </summary>
        internal string AvailabilityMessage
        {
            get
            {
                if (!config.Enabled) return "Zoom Meeting SDK is not enabled in this build; meetings open on Zoom's official page inside MeetingDesk.";
                if (!File.Exists(wrapperPath)) return "The Zoom Meeting SDK wrapper is not installed; meetings open on Zoom's official page inside MeetingDesk.";
                Uri endpoint;
                if (!Uri.TryCreate(config.TokenEndpoint, UriKind.Absolute, out endpoint) || endpoint.Scheme != Uri.UriSchemeHttps)
                    return "The secure Zoom SDK token service is not configured; meetings open on Zoom's official page inside MeetingDesk.";
                return "Zoom Meeting SDK is ready. Join can apply camera and audio defaults before the meeting opens.";
            }
        }

        /// <summary>
        /// Returns false without throwing when the SDK path is off or the target does not parse,
        /// but throws when zak is blank or any later step fails. True means only that Join returned
        /// SDKERR_SUCCESS, not that the meeting is open.
        /// </summary>
        internal async Task<bool> JoinAsync(string target, bool audioOff, bool videoOff, string preferredDisplayName, string zak, string oauthAccessToken)
        {
            if (!CanJoinNatively) return false;
            ZoomJoinTarget zoomTarget;
            if (!ZoomJoinTarget.TryParse(target, out zoomTarget)) return false;
            if (string.IsNullOrWhiteSpace(zak)) throw new InvalidOperationException("Zoom did not return the user authorization token required for SDK meetings.");
            string signature = await RequestSignatureAsync(zoomTarget.MeetingNumber, oauthAccessToken);
            await EnsureAuthenticatedAsync(signature);

            Type joinType = RequireType("ZOOM_SDK_DOTNET_WRAP.JoinParam");
            Type withoutLoginType = RequireType("ZOOM_SDK_DOTNET_WRAP.JoinParam4WithoutLogin");
            Type userType = RequireType("ZOOM_SDK_DOTNET_WRAP.SDKUserType");
            object joinParam = Activator.CreateInstance(joinType);
            object withoutLogin = Activator.CreateInstance(withoutLoginType);
            SetMember(joinParam, "userType", Enum.Parse(userType, "SDK_UT_WITHOUT_LOGIN"));
            // ulong.Parse cannot fail here because TryParse accepts only 9 to 13 digits, which fit
            // in a ulong.
            SetMember(withoutLogin, "meetingNumber", ulong.Parse(zoomTarget.MeetingNumber));
            SetMember(withoutLogin, "userName", ChooseDisplayName(preferredDisplayName));
            SetMember(withoutLogin, "psw", zoomTarget.Passcode ?? "");
            SetMember(withoutLogin, "userZAK", zak);
            SetMember(withoutLogin, "isDirectShareDesktop", false);
            SetMember(withoutLogin, "isVideoOff", videoOff);
            SetMember(withoutLogin, "isAudioOff", audioOff);
            SetMember(joinParam, "withoutloginJoin", withoutLogin);

            object meetingService = Invoke(sdkInstance, "GetMeetingServiceWrap");
            object result = Invoke(meetingService, "Join", joinParam);
            EnsureSuccess(result, "Zoom could not start the meeting join operation");
            return true;
        }

        /// <summary>
        /// Once authenticated is set, later calls return at once and the new signature is not used.
        /// The callback is registered before SDKAuth so that an early result still reaches the
        /// completion source.
        /// </summary>
        private async Task EnsureAuthenticatedAsync(string signature)
        {
            if (authenticated) return;
            EnsureInitialized();
            authenticationCompletion = new TaskCompletionSource<bool>();
            MethodInfo registrationMethod = authService.GetType().GetMethod("Add_CB_onAuthenticationReturn");
            if (registrationMethod == null) throw new InvalidOperationException("The Zoom SDK authentication callback is unavailable.");
            Type delegateType = registrationMethod.GetParameters()[0].ParameterType;
            // Unregistering the earlier delegate stops a callback left from a failed attempt from
            // firing a second time.
            if (authenticationCallback != null) Invoke(authService, "Remove_CB_onAuthenticationReturn", authenticationCallback);
            authenticationCallback = CreateCallback(delegateType, OnAuthenticationReturn);
            registrationMethod.Invoke(authService, new object[] { authenticationCallback });

            object context = Activator.CreateInstance(RequireType("ZOOM_SDK_DOTNET_WRAP.AuthContext"));
            SetMember(context, "jwt_token", signature);
            EnsureSuccess(Invoke(authService, "SDKAuth", context), "Zoom SDK authentication could not be started");

            // Waits at most 20 seconds. A timeout or rejection leaves authenticated false, so the
            // next join runs the whole sequence again.
            Task completed = await Task.WhenAny(authenticationCompletion.Task, Task.Delay(TimeSpan.FromSeconds(20)));
            if (completed != authenticationCompletion.Task) throw new InvalidOperationException("Zoom SDK authentication timed out. Please try again.");
            bool success = await authenticationCompletion.Task;
            if (!success) throw new InvalidOperationException("Zoom SDK rejected the meeting signature. Check the production SDK credentials and token service.");
            authenticated = true;
        }

        /// <summary>
        /// The wrapper's static Instance singleton is initialized with the SDK folder before the
        /// auth service is fetched. initialized is set only after every step succeeds, so an
        /// exception leaves it false and the next call repeats the whole sequence.
        /// </summary>
        private void EnsureInitialized()
        {
            if (initialized) return;
            wrapperAssembly = Assembly.LoadFrom(wrapperPath);
            Type sdkType = RequireType("ZOOM_SDK_DOTNET_WRAP.CZoomSDKeDotNetWrap");
            sdkInstance = sdkType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static).GetValue(null, null);
            object init = Activator.CreateInstance(RequireType("ZOOM_SDK_DOTNET_WRAP.InitParam"));
            SetMember(init, "sdk_dll_path", sdkFolder);
            SetMember(init, "web_domain", "https://zoom.us");
            SetMember(init, "brand_name", "MeetingDesk");
            SetMember(init, "support_url", "https://support.example/");
            SetMember(init, "enable_log", true);
            EnsureSuccess(Invoke(sdkInstance, "Initialize", init), "Zoom Meeting SDK could not be initialized");
            authService = Invoke(sdkInstance, "GetAuthServiceWrap");
            initialized = true;
        }

        private async Task<string> RequestSignatureAsync(string meetingNumber, string oauthAccessToken)
        {
            ZoomMeetingSdkTokenRequest request = new ZoomMeetingSdkTokenRequest
            {
                MeetingNumber = meetingNumber,
                Role = 0,
                Product = "MeetingDesk"
            };
            string requestJson = OAuthSupport.Serialize(request);
            using (var message = new HttpRequestMessage(HttpMethod.Post, config.TokenEndpoint))
            {
                message.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                // The Bearer header is sent only when an access token is supplied; otherwise the
                // request goes out without authorization.
                if (!string.IsNullOrWhiteSpace(oauthAccessToken))
                    message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", oauthAccessToken);
                using (HttpResponseMessage response = await httpClient.SendAsync(message))
                {
                    // The body is read before the status check so that the service's Message can
                    // go into the error. Example: status 200 with {"token":"abc"} returns "abc",
                    // and status 200 with neither field throws.
                    string body = await response.Content.ReadAsStringAsync();
                    ZoomMeetingSdkTokenResponse result = null;
                    // A body that is not valid JSON leaves result null, so the error is raised
                    // without a service message.
                    try { result = OAuthSupport.Deserialize<ZoomMeetingSdkTokenResponse>(body); }
                    catch { }
                    string signature = result == null ? "" : (!string.IsNullOrWhiteSpace(result.Signature) ? result.Signature : result.Token);
                    if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(signature))
                        throw new InvalidOperationException("The Zoom SDK token service rejected the request. " + (result == null ? "" : result.Message));
                    return signature;
                }
            }
        }

        /// <summary>
        /// The wrapper's result is compared by its text name, ignoring case, so anything other than
        /// AUTHRET_SUCCESS completes with false. TrySetResult ignores repeated callbacks.
        /// </summary>
        private void OnAuthenticationReturn(object value)
        {
            string result = value == null ? "" : value.ToString();
            var completion = authenticationCompletion;
            if (completion != null) completion.TrySetResult(string.Equals(result, "AUTHRET_SUCCESS", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compiles a delegate of the wrapper's own delegate type, because the registration method
        /// accepts only that type; its single argument is boxed to object and passed to callback. A
        /// delegate with any other number of parameters throws.
        /// </summary>
        private static Delegate CreateCallback(Type delegateType, Action<object> callback)
        {
            MethodInfo invoke = delegateType.GetMethod("Invoke");
            ParameterInfo[] parameters = invoke.GetParameters();
            if (parameters.Length != 1) throw new InvalidOperationException("Unexpected Zoom SDK authentication callback signature.");
            ParameterExpression value = Expression.Parameter(parameters[0].ParameterType, "value");
            MethodCallExpression call = Expression.Call(Expression.Constant(callback), typeof(Action<object>).GetMethod("Invoke"), Expression.Convert(value, typeof(object)));
            return Expression.Lambda(delegateType, call, value).Compile();
        }

        private Type RequireType(string name)
        {
            Type type = wrapperAssembly == null ? null : wrapperAssembly.GetType(name, false);
            if (type == null) throw new InvalidOperationException("The installed Zoom SDK wrapper is incompatible: " + name + " is missing.");
            return type;
        }

        /// <summary>
        /// Looks up a public instance method by name alone and unwraps TargetInvocationException,
        /// so the message shows the wrapper's own error.
        /// </summary>
        private static object Invoke(object target, string name, params object[] arguments)
        {
            if (target == null) throw new InvalidOperationException("The Zoom SDK service is unavailable.");
            MethodInfo method = target.GetType().GetMethod(name);
            if (method == null) throw new InvalidOperationException("The installed Zoom SDK wrapper does not support " + name + ".");
            try { return method.Invoke(target, arguments); }
            catch (TargetInvocationException error)
            {
                throw new InvalidOperationException("Zoom SDK error: " + (error.InnerException == null ? error.Message : error.InnerException.Message), error.InnerException ?? error);
            }
        }

        /// <summary>
        /// Tries a public field first and then a property, so either form of the wrapper member
        /// works; the value must already have the member's type.
        /// </summary>
        private static void SetMember(object target, string name, object value)
        {
            FieldInfo field = target.GetType().GetField(name);
            if (field != null) { field.SetValue(target, value); return; }
            PropertyInfo property = target.GetType().GetProperty(name);
            if (property != null) { property.SetValue(target, value, null); return; }
            throw new InvalidOperationException("The installed Zoom SDK wrapper is incompatible: " + name + " is missing.");
        }

        /// <summary>
        /// Compares the result by its ToString text, so an enum value named SDKERR_SUCCESS passes;
        /// a null result fails with "no result".
        /// </summary>
        private static void EnsureSuccess(object result, string message)
        {
            if (result == null || !string.Equals(result.ToString(), "SDKERR_SUCCESS", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(message + " (" + (result == null ? "no result" : result.ToString()) + ").");
        }

        /// <summary>
        /// Example: "  Desk 4 " becomes "Desk 4"; a blank preferred name falls back to the
        /// configured name, then to the fixed default.
        /// </summary>
        private string ChooseDisplayName(string preferred)
        {
            if (!string.IsNullOrWhiteSpace(preferred)) return preferred.Trim();
            if (!string.IsNullOrWhiteSpace(config.DisplayName)) return config.DisplayName.Trim();
            return "MeetingDesk user";
        }

        /// <summary>
        /// A non-blank environment endpoint wins and enables the SDK, with the default display
        /// name. Otherwise the per-user LocalApplicationData file comes before the
        /// application-folder file. The first file that exists decides: if it fails to parse,
        /// disabled defaults are returned and the other file is not tried.
        /// </summary>
        private static ZoomMeetingSdkConfig LoadConfig()
        {
            string environmentEndpoint = Environment.GetEnvironmentVariable("MEETINGDESK_ZOOM_SDK_TOKEN_ENDPOINT");
            if (!string.IsNullOrWhiteSpace(environmentEndpoint)) return new ZoomMeetingSdkConfig { Enabled = true, TokenEndpoint = environmentEndpoint.Trim() };
            string[] candidates =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingDesk", "zoom-meeting-sdk.json"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zoom-meeting-sdk.json")
            };
            foreach (string candidate in candidates)
            {
                if (!File.Exists(candidate)) continue;
                try { return OAuthSupport.Deserialize<ZoomMeetingSdkConfig>(File.ReadAllText(candidate, Encoding.UTF8)) ?? new ZoomMeetingSdkConfig(); }
                catch { return new ZoomMeetingSdkConfig(); }
            }
            return new ZoomMeetingSdkConfig();
        }

        /// <summary>
        /// The HTTP client is always disposed, and SDK cleanup runs only after a successful
        /// initialization. Errors from unregistering and CleanUp are ignored so that the flags are
        /// still reset.
        /// </summary>
        public void Dispose()
        {
            httpClient.Dispose();
            if (!initialized || sdkInstance == null) return;
            try {
                if (authService != null && authenticationCallback != null) Invoke(authService, "Remove_CB_onAuthenticationReturn", authenticationCallback);
            } catch { }
            try { Invoke(sdkInstance, "CleanUp"); } catch { }
            initialized = false;
            authenticated = false;
        }

        private sealed class ZoomJoinTarget
        {
            internal string MeetingNumber { get; private set; }
            internal string Passcode { get; private set; }

            internal static bool TryParse(string target, out ZoomJoinTarget result)
            {
                result = null;
                string value = (target ?? "").Trim();
                if (value.Length == 0) return false;
                string normalized = Regex.Replace(value, @"\s+", "");
                if (Regex.IsMatch(normalized, @"^[0-9]{9,13}$"))
                {
                    result = new ZoomJoinTarget { MeetingNumber = normalized, Passcode = "" };
                    return true;
                }
                Uri uri;
                // The URL is parsed from the trimmed value and not from the copy with spaces
                // removed.
                if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Host.IndexOf("zoom.us", StringComparison.OrdinalIgnoreCase) < 0) return false;
                var match = Regex.Match(uri.AbsolutePath, @"/(?:j|s|wc/join)/([0-9]{9,13})", RegexOptions.IgnoreCase);
                if (!match.Success) return false;
                string password = "";
                string query = uri.Query.TrimStart('?');
                foreach (string part in query.Split('&'))
                {
                    var tokens = part.Split(new[] { '=' }, 2);
                    if (tokens.Length == 2 && string.Equals(Uri.UnescapeDataString(tokens[0]), "pwd", StringComparison.OrdinalIgnoreCase))
                    {
                        // A literal "+" becomes a space before unescaping, while "%2B" stays a
                        // plus sign; only the first pwd parameter is used.
                        password = Uri.UnescapeDataString(tokens[1].Replace("+", " "));
                        break;
                    }
                }
                result = new ZoomJoinTarget { MeetingNumber = match.Groups[1].Value, Passcode = password };
                return true;
            }
        }
    }
}
