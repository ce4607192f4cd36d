/*
 * Connects a Zoom account through the OAuth authorization-code flow with PKCE, stores the
 * resulting tokens encrypted for the current Windows user, and wraps the Zoom REST API for
 * meetings, webinars, summaries and past-meeting details. The constructor loads the client
 * configuration first and the saved token second, because a token saved under a different client
 * ID is discarded. ConnectAsync opens a loopback listener and a browser window, waits for the
 * redirect, exchanges the code, and reads the profile. Every API call goes through SendApiAsync,
 * which checks the granted scope and calls EnsureAccessTokenAsync to refresh the access token
 * shortly before expiry. The token field is the state all of these share, and it is written back
 * to disk after each sign-in, refresh or profile read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using static MeetingDesk.OAuthSupport;

namespace MeetingDesk
{
    internal sealed class ZoomOAuthService
    {
        private const string AuthorizeEndpoint = "https://zoom.us/oauth/authorize";
        private const string TokenEndpoint = "https://zoom.us/oauth/token";
        private const string DefaultApiUrl = "https://api.zoom.us";
        /// <summary>
        /// Secondary input to ProtectedData.Protect and Unprotect. The same bytes must be used on
        /// both sides, so changing them makes every existing token file fail to decrypt, and
        /// LoadProtectedToken then returns null, which reads as signed out.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MeetingDesk.Zoom.OAuth.v1");
        private readonly HttpClient httpClient;
        private readonly string tokenPath;
        /// <summary>
        /// Never null after construction, because LoadConfig returns an empty config when nothing
        /// is found. IsConfigured decides whether the client ID is usable.
        /// </summary>
        private ZoomOAuthConfig config;
        /// <summary>
        /// Set only when a config file exists but cannot be read or yields nothing.
        /// ConfigurationHelp puts it in front of its setup text.
        /// </summary>
        private string configError;
        /// <summary>
        /// Null when signed out. Replaced on connect and on refresh, and cleared by
        /// DisconnectLocal.
        /// </summary>
        private ZoomTokenData token;

        public ZoomOAuthService()
        {
            // The folder is created up front so that SaveProtectedToken can later write the token
            // file without checking for it.
            string localFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingDesk");
            Directory.CreateDirectory(localFolder);
            tokenPath = Path.Combine(localFolder, "zoom-token.dat");
            // The 30-second timeout covers every request sent through this client, including the
            // token exchange and refresh posts.
            httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // Must run before LoadProtectedToken, which compares the stored client ID against
            // config.ClientId.
            config = LoadConfig(localFolder);
            token = LoadProtectedToken();
        }

        public bool IsConfigured
        {
            get
            {
                // Rejects a blank client ID and any ID that still contains the word REPLACE in any
                // letter case, which is what ConfigurationHelp tells the user to swap out.
                return config != null && !string.IsNullOrWhiteSpace(config.ClientId) && config.ClientId.IndexOf("REPLACE", StringComparison.OrdinalIgnoreCase) < 0;
            }
        }

        public bool IsSignedIn
        {
            // Depends only on the refresh token. An expired or empty access token still counts as
            // signed in, because EnsureAccessTokenAsync can obtain a new one.
            get { return token != null && !string.IsNullOrWhiteSpace(token.RefreshToken); }
        }

        public string DisplayName
        {
            get
            {
                if (token == null) return "";
                if (!string.IsNullOrWhiteSpace(token.DisplayName)) return token.DisplayName;
                // Falls back from display name to email to empty string, so callers never receive
                // null.
                return token.Email ?? "";
            }
        }

        public string GrantedScopes
        {
            get { return token != null ? token.Scope ?? "" : ""; }
        }

        public bool HasGrantedScope(string scope)
        {
            if (string.IsNullOrWhiteSpace(scope) || token == null) return false;
            // The scope string may be separated by spaces or commas. For example,
            // "user:read:zak,meeting:read:list_meetings" yields two entries. The match is exact
            // apart from letter case, so "meeting:read" does not satisfy
            // "meeting:read:list_meetings".
            string[] scopes = (token.Scope ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string granted in scopes)
                if (string.Equals(granted.Trim(), scope, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public string ConfigurationHelp
        {
            get { return (configError == null ? "" : configError + " ") + "Zoom OAuth is not configured yet. Copy zoom-oauth.example.json to zoom-oauth.json, replace the public client ID, and register http://127.0.0.1/zoom/oauth/callback in the Zoom Marketplace OAuth allow list."; }
        }

        internal async Task<string> GetZakAsync()
        {
            // Goes through SendApiAsync, so the call fails before any request is sent if
            // "user:read:zak" was not granted.
            string responseJson = await SendApiAsync(HttpMethod.Get, "/v2/users/me/zak", "user:read:zak");
            var response = Deserialize<ZoomZakResponse>(responseJson);
            // A missing body and a blank token are treated alike, because the caller cannot
            // proceed without the token.
            if (response == null || string.IsNullOrWhiteSpace(response.Token)) throw new InvalidOperationException("Zoom did not return the user authorization token required by Meeting SDK.");
            return response.Token;
        }

        internal async Task<string> GetAccessTokenForSdkAsync()
        {
            // Repeats the sign-in check that EnsureAccessTokenAsync makes, but with a message
            // specific to joining through the SDK. No scope check applies here.
            if (!IsSignedIn) throw new InvalidOperationException("Connect your Zoom account before joining with Meeting SDK.");
            return await EnsureAccessTokenAsync();
        }

        public async Task<ZoomProfileResponse> ConnectAsync(Window owner)
        {
            if (!IsConfigured) throw new InvalidOperationException(ConfigurationHelp);
            // PKCE: the random verifier stays in memory and is sent only in ExchangeCodeAsync. The
            // authorize URL carries only the challenge, which is the base64url SHA-256 of the
            // verifier's ASCII bytes, declared as S256 below.
            string verifier = RandomUrlSafe(64);
            string challenge;
            using (SHA256 sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            string state = RandomUrlSafe(32);
            string redirectPath = NormalizeRedirectPath(config.RedirectPath);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string redirectUri = "http://127.0.0.1:" + port + redirectPath;
            string authorizeUrl = AuthorizeEndpoint + "?response_type=code&client_id=" + Uri.EscapeDataString(config.ClientId) + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) + "&code_challenge=" + Uri.EscapeDataString(challenge) + "&code_challenge_method=S256&state=" + Uri.EscapeDataString(state);
            BrowserWindow browser = null;
            try
            {
                browser = BrowserWindow.Create(owner, authorizeUrl, "Connect Zoom");
                var browserClosed = new TaskCompletionSource<bool>();
                // Closing the window completes this source, which WhenAny below treats as
                // cancellation. TrySetResult is used because the finally block may close the
                // window again after a result is already set.
                browser.Closed += delegate { browserClosed.TrySetResult(true); };
                browser.Show();
                Task<TcpClient> acceptTask = listener.AcceptTcpClientAsync();
                Task timeoutTask = Task.Delay(TimeSpan.FromMinutes(5));
                // Races the first incoming connection against the window closing and a five-minute
                // limit. Only one connection is ever accepted and read.
                Task completed = await Task.WhenAny(acceptTask, browserClosed.Task, timeoutTask);
                if (completed == browserClosed.Task) throw new OperationCanceledException("Zoom sign-in was cancelled.");
                if (completed == timeoutTask) throw new TimeoutException("Zoom sign-in timed out. Start the connection again when you are ready.");
                TcpClient client = await acceptTask;
                string requestTarget;
                Dictionary<string, string> query;
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    // The browser receives its response before the callback is validated, so the
                    // window can show an outcome while the checks below decide whether sign-in
                    // succeeds.
                    requestTarget = await ReadRequestTargetAsync(stream);
                    // The request target is only a path and query, so a host is prefixed to make
                    // it parseable as an absolute URI.
                    query = ParseQuery(new Uri("http://127.0.0.1" + requestTarget).Query);
                    await WriteBrowserResponseAsync(stream, "Zoom", query, state);
                }
                Uri callbackUri = new Uri("http://127.0.0.1" + requestTarget);
                string callbackPath = callbackUri.AbsolutePath.TrimEnd('/');
                // Both paths are compared ordinally with trailing slashes removed, so
                // "/zoom/oauth/callback/" matches "/zoom/oauth/callback" but a different letter
                // case does not.
                if (!string.Equals(callbackPath, redirectPath.TrimEnd('/'), StringComparison.Ordinal)) throw new InvalidOperationException("Zoom returned the authorization response to an unexpected callback path.");
                string returnedState;
                // State is checked before error and code, so a response with the wrong or no state
                // is rejected even when it carries an error.
                if (!query.TryGetValue("state", out returnedState) || returnedState != state) throw new InvalidOperationException("Zoom returned an invalid OAuth state. The connection was stopped for your protection.");
                string error;
                if (query.TryGetValue("error", out error)) throw new InvalidOperationException("Zoom authorization was not completed: " + error);
                string code;
                if (!query.TryGetValue("code", out code) || string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Zoom did not return an authorization code.");
                token = await ExchangeCodeAsync(code, verifier, redirectUri);
                // Calls the profile endpoint directly with the new access token instead of going
                // through SendApiAsync, so no scope check is made for it.
                ZoomProfileResponse profile = await FetchProfileCoreAsync(token.AccessToken, token.ApiUrl);
                token.UserId = profile.Id;
                token.DisplayName = BuildDisplayName(profile);
                token.Email = profile.Email;
                SaveProtectedToken();
                return profile;
            }
            finally
            {
                // Runs on success, cancellation, timeout and any thrown check alike. It frees the
                // port and closes the browser window if it is still open.
                listener.Stop();
                if (browser != null && browser.IsVisible) browser.Close();
            }
        }

        public async Task<ZoomProfileResponse> GetProfileAsync()
        {
            string accessToken = await EnsureAccessTokenAsync();
            // token is not null here, because EnsureAccessTokenAsync throws when not signed in.
            // Refreshed profile fields are saved to disk together with the token.
            ZoomProfileResponse profile = await FetchProfileCoreAsync(accessToken, token.ApiUrl);
            token.UserId = profile.Id;
            token.DisplayName = BuildDisplayName(profile);
            token.Email = profile.Email;
            SaveProtectedToken();
            return profile;
        }

        public async Task<IList<MeetingItem>> GetUpcomingMeetingsAsync()
        {
            // The first argument is passed to Zoom as the list type. The second becomes each
            // item's Source label.
            return await GetMeetingListAsync("upcoming", "Zoom account");
        }

        public async Task<IList<MeetingItem>> GetPastMeetingsAsync()
        {
            return await GetMeetingListAsync("previous_meetings", "Zoom history");
        }


        /// <summary>
        /// Requests pages of 100 webinars and keeps following next_page_token until Zoom returns an
        /// empty or missing token. All pages are collected into one list.
        /// </summary>
        public async Task<IList<MeetingItem>> GetWebinarsAsync()
        {
            var items = new List<MeetingItem>();
            string nextPageToken = "";
            do
            {
                string path = "/v2/users/me/webinars?page_size=100";
                if (!string.IsNullOrWhiteSpace(nextPageToken)) path += "&next_page_token=" + Uri.EscapeDataString(nextPageToken);
                string responseJson = await SendApiAsync(HttpMethod.Get, path, "webinar:read:list_webinars");
                // A body that cannot be read is treated as an empty page with no next token, which
                // ends the loop.
                var response = Deserialize<ZoomWebinarsResponse>(responseJson) ?? new ZoomWebinarsResponse();
                foreach (ZoomMeetingResponse webinar in response.Webinars ?? new List<ZoomMeetingResponse>())
                {
                    MeetingItem item = ToMeetingItem(webinar, "Zoom webinar", "Webinar");
                    if (item != null) items.Add(item);
                }
                nextPageToken = response.NextPageToken ?? "";
            } while (!string.IsNullOrWhiteSpace(nextPageToken));
            return items;
        }

        public async Task<MeetingItem> CreateMeetingAsync(MeetingItem draft)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            ZoomMeetingWriteRequest request = BuildWriteRequest(draft);
            // The draft is sent as JSON in the POST body. The call requires the
            // "meeting:write:meeting" scope.
            string responseJson = await SendApiAsync(HttpMethod.Post, "/v2/users/me/meetings", "meeting:write:meeting", request);
            ZoomMeetingResponse created = Deserialize<ZoomMeetingResponse>(responseJson);
            // An ID of 0 means the response held no usable meeting ID, so the result is treated as
            // unreadable.
            if (created == null || created.Id == 0) throw new InvalidOperationException("Zoom created the meeting but returned an unreadable response.");
            // AutoJoin and ZoomUsePmi exist only on the client side, so they are copied from the
            // draft. A passcode generated by Zoom takes precedence over the one typed in the
            // draft.
            MeetingItem item = ToMeetingItem(created, "Zoom account", "Meeting") ?? draft;
            item.AutoJoin = draft.AutoJoin;
            item.ZoomUsePmi = draft.ZoomUsePmi;
            item.ZoomPasscode = string.IsNullOrWhiteSpace(created.Password) ? draft.ZoomPasscode : created.Password;
            return item;
        }

        public async Task<MeetingItem> CreateWebinarAsync(MeetingItem draft)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            ZoomMeetingWriteRequest request = BuildWriteRequest(draft);
            // The write request uses 8 for repeating drafts and 2 otherwise. For webinars these
            // map to 9 and 5 respectively. Settings are dropped, so no use_pmi value is sent for
            // webinars.
            request.Type = request.Type == 8 ? 9 : 5;
            request.Settings = null;
            string responseJson = await SendApiAsync(HttpMethod.Post, "/v2/users/me/webinars", "webinar:write:webinar", request);
            ZoomMeetingResponse created = Deserialize<ZoomMeetingResponse>(responseJson);
            if (created == null || created.Id == 0) throw new InvalidOperationException("Zoom created the webinar but returned an unreadable response.");
            // Unlike CreateMeetingAsync, ZoomUsePmi is not copied from the draft, so it keeps
            // whatever ToMeetingItem read from the response.
            MeetingItem item = ToMeetingItem(created, "Zoom webinar", "Webinar") ?? draft;
            item.AutoJoin = draft.AutoJoin;
            item.ZoomPasscode = string.IsNullOrWhiteSpace(created.Password) ? draft.ZoomPasscode : created.Password;
            return item;
        }

        public async Task UpdateMeetingAsync(MeetingItem meeting)
        {
            RequireProviderId(meeting);
            // EntityKind decides both the required scope and the URL root. Any value other than
            // "Webinar" is treated as a meeting.
            string scope = meeting.EntityKind == "Webinar" ? "webinar:update:webinar" : "meeting:update:meeting";
            string path = (meeting.EntityKind == "Webinar" ? "/v2/webinars/" : "/v2/meetings/") + Uri.EscapeDataString(meeting.ProviderId);
            ZoomMeetingWriteRequest request = BuildWriteRequest(meeting);
            if (meeting.EntityKind == "Webinar")
            {
                // Same type remapping and removal of settings as in CreateWebinarAsync, so
                // updating a webinar sends the same shape as creating one.
                request.Type = request.Type == 8 ? 9 : 5;
                request.Settings = null;
            }
            // HttpMethod has no built-in PATCH member, so one is constructed from the method name.
            // The response body is not used.
            await SendApiAsync(new HttpMethod("PATCH"), path, scope, request);
        }

        public async Task DeleteMeetingAsync(MeetingItem meeting)
        {
            RequireProviderId(meeting);
            string scope = meeting.EntityKind == "Webinar" ? "webinar:delete:webinar" : "meeting:delete:meeting";
            string path = (meeting.EntityKind == "Webinar" ? "/v2/webinars/" : "/v2/meetings/") + Uri.EscapeDataString(meeting.ProviderId);
            await SendApiAsync(HttpMethod.Delete, path, scope);
        }



        public async Task<string> GetMeetingSummaryAsync(MeetingItem meeting)
        {
            if (meeting == null) throw new ArgumentNullException("meeting");
            // The instance UUID is preferred over the numeric ID when both are present. The
            // numeric ID is the fallback.
            string meetingIdentifier = !string.IsNullOrWhiteSpace(meeting.ProviderUuid) ? meeting.ProviderUuid : meeting.ProviderId;
            if (string.IsNullOrWhiteSpace(meetingIdentifier)) throw new InvalidOperationException("This row does not contain a Zoom meeting identifier.");
            // UUIDs may contain slashes, so they must pass through EncodeMeetingIdentifier rather
            // than a single EscapeDataString before being placed in the path.
            meetingIdentifier = EncodeMeetingIdentifier(meetingIdentifier);
            string responseJson = await SendApiAsync(HttpMethod.Get, "/v2/meetings/" + meetingIdentifier + "/meeting_summary", "meeting:read:summary");
            ZoomMeetingSummaryResponse summary = Deserialize<ZoomMeetingSummaryResponse>(responseJson);
            if (summary == null) return "Zoom returned a meeting summary, but it could not be displayed.";
            var builder = new StringBuilder();
            // The layout is the title, a blank line, then the overview. Trim at the end removes
            // the trailing newline. When both parts are blank, a fixed message is returned
            // instead.
            if (!string.IsNullOrWhiteSpace(summary.SummaryTitle)) builder.AppendLine(summary.SummaryTitle).AppendLine();
            if (!string.IsNullOrWhiteSpace(summary.SummaryOverview)) builder.AppendLine(summary.SummaryOverview);
            return builder.Length == 0 ? "No text summary is available for this meeting." : builder.ToString().Trim();
        }

        public async Task<string> GetPastMeetingDetailsAsync(MeetingItem meeting)
        {
            RequireProviderId(meeting);
            // The instance list is fetched first, both to find a UUID when the row lacks one and
            // to report how many instances exist.
            string historyJson = await SendApiAsync(HttpMethod.Get, "/v2/past_meetings/" + Uri.EscapeDataString(meeting.ProviderId) + "/instances", "meeting:read:list_past_instances");
            var history = Deserialize<ZoomPastInstancesResponse>(historyJson) ?? new ZoomPastInstancesResponse();
            string instanceUuid = meeting.ProviderUuid;
            // Without a stored UUID, the first instance Zoom lists is used. Its position in the
            // list is whatever order Zoom returns.
            if (string.IsNullOrWhiteSpace(instanceUuid) && history.Meetings != null && history.Meetings.Count > 0) instanceUuid = history.Meetings[0].Uuid;
            if (string.IsNullOrWhiteSpace(instanceUuid)) throw new InvalidOperationException("Zoom did not return an instance UUID for this past meeting.");
            // The detail request uses the instance UUID, encoded the same way as in
            // GetMeetingSummaryAsync.
            string detailJson = await SendApiAsync(HttpMethod.Get, "/v2/past_meetings/" + EncodeMeetingIdentifier(instanceUuid), "meeting:read:past_meeting");
            ZoomPastMeetingResponse d = Deserialize<ZoomPastMeetingResponse>(detailJson);
            if (d == null) return "Zoom returned past-meeting data, but it could not be displayed.";
            var b = new StringBuilder();
            b.AppendLine(string.IsNullOrWhiteSpace(d.Topic) ? meeting.Title : d.Topic);
            // Falls back to the row's own ID when the detail response carries 0.
            b.AppendLine("Meeting ID: " + (d.Id == 0 ? meeting.ProviderId : d.Id.ToString(CultureInfo.InvariantCulture)));
            b.AppendLine("Start: " + FormatZoomDate(d.StartTime));
            b.AppendLine("End: " + FormatZoomDate(d.EndTime));
            b.AppendLine("Duration: " + d.Duration + " min");
            b.AppendLine("Participants: " + d.ParticipantsCount);
            b.AppendLine("Instances: " + (history.Meetings == null ? 0 : history.Meetings.Count));
            return b.ToString().Trim();
        }
        /// <summary>
        /// Same paging loop as GetWebinarsAsync, against the meetings endpoint. Every item is
        /// tagged with the given source label and the "Meeting" kind.
        /// </summary>
        private async Task<IList<MeetingItem>> GetMeetingListAsync(string type, string source)
        {
            var items = new List<MeetingItem>();
            string nextPageToken = "";
            do
            {
                string path = "/v2/users/me/meetings?type=" + Uri.EscapeDataString(type) + "&page_size=100";
                if (!string.IsNullOrWhiteSpace(nextPageToken)) path += "&next_page_token=" + Uri.EscapeDataString(nextPageToken);
                string responseJson = await SendApiAsync(HttpMethod.Get, path, "meeting:read:list_meetings");
                var response = Deserialize<ZoomMeetingsResponse>(responseJson) ?? new ZoomMeetingsResponse();
                foreach (ZoomMeetingResponse meeting in response.Meetings ?? new List<ZoomMeetingResponse>())
                {
                    MeetingItem item = ToMeetingItem(meeting, source, "Meeting");
                    if (item != null) items.Add(item);
                }
                nextPageToken = response.NextPageToken ?? "";
            } while (!string.IsNullOrWhiteSpace(nextPageToken));
            return items;
        }

        private async Task<string> SendApiAsync(HttpMethod method, string path, string requiredScope, object body = null)
        {
            // The scope check comes before the token refresh, so a missing scope fails without any
            // network call.
            RequireScope(requiredScope);
            string accessToken = await EnsureAccessTokenAsync();
            // The trailing slash is trimmed so that joining with a path starting with "/" never
            // produces a double slash.
            string apiUrl = string.IsNullOrWhiteSpace(token.ApiUrl) ? DefaultApiUrl : token.ApiUrl.TrimEnd('/');
            var request = new HttpRequestMessage(method, apiUrl + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Content and its JSON header are attached only when a body is given, so GET and
            // DELETE requests carry no body.
            if (body != null) request.Content = new StringContent(OAuthSupport.Serialize(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await httpClient.SendAsync(request);
            string content = await response.Content.ReadAsStringAsync();
            // Error bodies become part of the exception text, for example "Zoom API request failed
            // (404). " followed by the reason taken from the JSON.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Zoom API request failed (" + (int)response.StatusCode + "). " + ExtractApiError(content));
            return content;
        }

        private void RequireScope(string scope)
        {
            if (!IsSignedIn) throw new InvalidOperationException("Connect your Zoom account first.");
            if (!HasGrantedScope(scope))
                throw new InvalidOperationException("Zoom has not granted “" + scope + "” to the current token. Disconnect and reconnect Zoom, then approve the updated MeetingDesk permissions.");
        }

        private static void RequireProviderId(MeetingItem meeting)
        {
            if (meeting == null || string.IsNullOrWhiteSpace(meeting.ProviderId)) throw new InvalidOperationException("This item does not contain a Zoom meeting or webinar ID.");
        }

        private static string EncodeMeetingIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            // Zoom requires UUIDs that contain slash characters to be double encoded.
            string once = Uri.EscapeDataString(value);
            // A value containing a slash is escaped twice. For example, "ab/c==" becomes
            // "ab%2Fc%3D%3D" after one pass and "ab%252Fc%253D%253D" after the second. Values
            // without a slash are escaped once.
            return value.IndexOf('/') >= 0 || value.IndexOf("//", StringComparison.Ordinal) >= 0 ? Uri.EscapeDataString(once) : once;
        }

        private static string FormatZoomDate(string value)
        {
            DateTime parsed;
            // A string with no offset is taken as UTC and then shown in local time in the short
            // "g" pattern. An unparseable value is shown as given, and a blank one as a dash.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                return string.IsNullOrWhiteSpace(value) ? "—" : value;
            return parsed.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        }

        private static ZoomMeetingWriteRequest BuildWriteRequest(MeetingItem meeting)
        {
            // Type is 2 when the draft does not repeat and 8 otherwise. The start time is sent in
            // UTC with a Z suffix together with timezone "UTC", and a duration of 0 or less
            // becomes 30 minutes.
            var request = new ZoomMeetingWriteRequest
            {
                Topic = string.IsNullOrWhiteSpace(meeting.Title) ? "MeetingDesk meeting" : meeting.Title,
                Type = meeting.Repeat == "Does not repeat" || string.IsNullOrWhiteSpace(meeting.Repeat) ? 2 : 8,
                StartTime = meeting.Start.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                Duration = meeting.DurationMinutes > 0 ? meeting.DurationMinutes : 30,
                Timezone = "UTC"
            };
            if (!string.IsNullOrWhiteSpace(meeting.ZoomPasscode))
                request.Password = meeting.ZoomPasscode.Trim();
            request.Settings = new ZoomMeetingSettingsRequest
            {
                UsePmi = meeting.ZoomUsePmi && request.Type == 2
            };
            if (request.Type == 8)
            {
                // "Daily" maps to 1 and "Weekly" to 2. Any other repeat text, including unknown
                // values, maps to 3 and uses the monthly day below.
                int recurrenceType = meeting.Repeat == "Daily" ? 1 : meeting.Repeat == "Weekly" ? 2 : 3;
                request.Recurrence = new ZoomRecurrenceRequest
                {
                    Type = recurrenceType,
                    RepeatInterval = Math.Max(1, meeting.RepeatInterval),
                    EndTimes = meeting.RepeatEndDate > DateTime.MinValue ? 0 : Math.Max(1, Math.Min(50, meeting.RepeatCount)),
                    EndDateTime = meeting.RepeatEndDate > DateTime.MinValue ? meeting.RepeatEndDate.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : null
                };
                // DayOfWeek counts Sunday as 0, so adding 1 sends Sunday as 1 through Saturday as
                // 7.
                if (recurrenceType == 2) request.Recurrence.WeeklyDays = ((int)meeting.Start.DayOfWeek + 1).ToString(CultureInfo.InvariantCulture);
                if (recurrenceType == 3) request.Recurrence.MonthlyDay = meeting.Start.Day;
            }
            return request;
        }

        private static MeetingItem ToMeetingItem(ZoomMeetingResponse response, string source, string entityKind)
        {
            DateTime start;
            if (!DateTime.TryParse(response.StartTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out start))
                start = DateTime.UtcNow;
            // A zero ID becomes an empty string, which RequireProviderId later rejects for update
            // and delete.
            string providerId = response.Id == 0 ? "" : response.Id.ToString(CultureInfo.InvariantCulture);
            string repeat = "Does not repeat";
            if (response.Recurrence != null)
                repeat = response.Recurrence.Type == 1 ? "Daily" : response.Recurrence.Type == 2 ? "Weekly" : "Monthly";
            return new MeetingItem
            {
                Id = !string.IsNullOrWhiteSpace(response.Uuid) ? "zoom-" + response.Uuid : "zoom-" + providerId,
                ProviderId = providerId,
                ProviderUuid = response.Uuid ?? "",
                EntityKind = entityKind,
                Title = string.IsNullOrWhiteSpace(response.Topic) ? (entityKind == "Webinar" ? "Zoom webinar" : "Zoom meeting") : response.Topic,
                Platform = "Zoom",
                Start = start.ToLocalTime(),
                DurationMinutes = response.Duration > 0 ? response.Duration : 30,
                JoinUrl = response.JoinUrl ?? "",
                Repeat = repeat,
                RepeatInterval = response.Recurrence == null ? 1 : Math.Max(1, response.Recurrence.RepeatInterval),
                RepeatCount = response.Recurrence == null ? 10 : Math.Max(1, response.Recurrence.EndTimes),
                RepeatEndDate = response.Recurrence == null || string.IsNullOrWhiteSpace(response.Recurrence.EndDateTime) ? DateTime.MinValue : ParseZoomDate(response.Recurrence.EndDateTime),
                AutoJoin = false,
                Source = source,
                ZoomUsePmi = response.Settings != null && response.Settings.UsePmi,
                ZoomPasscode = response.Password ?? ""
            };
        }

        private static DateTime ParseZoomDate(string value)
        {
            DateTime result;
            // DateTime.MinValue on failure matches the "no end date" test in BuildWriteRequest, so
            // an unreadable end date is treated as no end date.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result)
                ? result.ToLocalTime() : DateTime.MinValue;
        }

        public void DisconnectLocal()
        {
            // Clears only local state: no request is sent to Zoom, and the granted tokens are not
            // revoked there.
            token = null;
            if (File.Exists(tokenPath)) File.Delete(tokenPath);
        }

        private async Task<ZoomTokenData> ExchangeCodeAsync(string code, string verifier, string redirectUri)
        {
            // The form carries the client ID and the PKCE verifier but no client secret. The
            // redirect URI must match the one sent to the authorize endpoint.
            var form = new Dictionary<string, string>();
            form.Add("grant_type", "authorization_code");
            form.Add("client_id", config.ClientId);
            form.Add("code", code);
            form.Add("redirect_uri", redirectUri);
            form.Add("code_verifier", verifier);
            var content = new FormUrlEncodedContent(form);
            HttpResponseMessage response = await httpClient.PostAsync(TokenEndpoint, content);
            string json = await response.Content.ReadAsStringAsync();
            ZoomTokenResponse parsed = Deserialize<ZoomTokenResponse>(json);
            if (!response.IsSuccessStatusCode || parsed == null || string.IsNullOrWhiteSpace(parsed.AccessToken))
                throw new InvalidOperationException("Zoom token exchange failed. " + ExtractApiError(json));
            // With no previous token, a missing API URL falls back to DefaultApiUrl and the
            // profile fields start empty.
            ZoomTokenData result = ToTokenData(parsed, null);
            result.ClientId = config.ClientId;
            return result;
        }

        private async Task<string> EnsureAccessTokenAsync()
        {
            if (!IsSignedIn) throw new InvalidOperationException("Connect your Zoom account first.");
            if (!string.IsNullOrWhiteSpace(token.AccessToken) && token.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(1)) return token.AccessToken;
            var form = new Dictionary<string, string>();
            form.Add("grant_type", "refresh_token");
            form.Add("client_id", config.ClientId);
            form.Add("refresh_token", token.RefreshToken);
            var content = new FormUrlEncodedContent(form);
            HttpResponseMessage response = await httpClient.PostAsync(TokenEndpoint, content);
            string json = await response.Content.ReadAsStringAsync();
            ZoomTokenResponse parsed = Deserialize<ZoomTokenResponse>(json);
            if (!response.IsSuccessStatusCode || parsed == null || string.IsNullOrWhiteSpace(parsed.AccessToken))
                throw new InvalidOperationException("The Zoom connection expired. Disconnect and connect the account again. " + ExtractApiError(json));
            // Replaces the field and saves right away, so a refresh token rotated by Zoom is kept
            // on disk. Profile fields are carried over from the old token.
            token = ToTokenData(parsed, token);
            token.ClientId = config.ClientId;
            SaveProtectedToken();
            return token.AccessToken;
        }

        private async Task<ZoomProfileResponse> FetchProfileCoreAsync(string accessToken, string apiUrl)
        {
            string normalized = string.IsNullOrWhiteSpace(apiUrl) ? DefaultApiUrl : apiUrl.TrimEnd('/');
            var request = new HttpRequestMessage(HttpMethod.Get, normalized + "/v2/users/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            HttpResponseMessage response = await httpClient.SendAsync(request);
            string json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Zoom profile access failed (" + (int)response.StatusCode + "). " + ExtractApiError(json));
            // An unreadable success body yields an empty profile. BuildDisplayName then falls back
            // to "Zoom user".
            return Deserialize<ZoomProfileResponse>(json) ?? new ZoomProfileResponse();
        }

        private static ZoomTokenData ToTokenData(ZoomTokenResponse source, ZoomTokenData previous)
        {
            return new ZoomTokenData
            {
                AccessToken = source.AccessToken,
                RefreshToken = !string.IsNullOrWhiteSpace(source.RefreshToken) ? source.RefreshToken : previous == null ? "" : previous.RefreshToken,
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, source.ExpiresIn) - 30),
                Scope = !string.IsNullOrWhiteSpace(source.Scope) ? source.Scope : previous == null ? "" : previous.Scope,
                ApiUrl = !string.IsNullOrWhiteSpace(source.ApiUrl) ? source.ApiUrl : previous == null ? DefaultApiUrl : previous.ApiUrl,
                UserId = previous == null ? "" : previous.UserId,
                DisplayName = previous == null ? "" : previous.DisplayName,
                Email = previous == null ? "" : previous.Email
            };
        }

        private ZoomOAuthConfig LoadConfig(string localFolder)
        {
            string environmentClientId = Environment.GetEnvironmentVariable("MEETINGDESK_ZOOM_CLIENT_ID");
            // The environment variable takes precedence over both files. Only the client ID comes
            // from it, so the redirect path falls back to its default.
            if (!string.IsNullOrWhiteSpace(environmentClientId))
                return new ZoomOAuthConfig { ClientId = environmentClientId.Trim() };
            // The per-user folder is checked before the application folder. The first file that
            // exists and reads without an exception is returned.
            string[] candidates = new[] { Path.Combine(localFolder, "zoom-oauth.json"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zoom-oauth.json") };
            foreach (string path in candidates)
            {
                if (!File.Exists(path)) continue;
                // A read exception records the message for ConfigurationHelp and moves on to the
                // next candidate.
                try { ZoomOAuthConfig loaded = DeserializeFile<ZoomOAuthConfig>(path); if (loaded == null) configError = path + " holds no readable Zoom settings."; return loaded; }
                catch (Exception ex) { configError = path + " could not be read: " + ex.Message; }
            }
            // Reached when neither the variable nor a readable file exists, which leaves
            // IsConfigured false.
            return new ZoomOAuthConfig();
        }

        private ZoomTokenData LoadProtectedToken()
        {
            if (!File.Exists(tokenPath)) return null;
            try
            {
                byte[] protectedBytes = File.ReadAllBytes(tokenPath);
                // Decryption is bound to the current Windows user and the Entropy bytes. Any
                // failure here, such as a corrupt file or a different user, falls into the catch
                // and means signed out.
                byte[] plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                ZoomTokenData loaded = Deserialize<ZoomTokenData>(Encoding.UTF8.GetString(plain));
                // A token saved under another client ID is ignored, because its refresh token
                // belongs to that client.
                if (loaded == null || !string.Equals(loaded.ClientId, config.ClientId, StringComparison.Ordinal)) return null;
                return loaded;
            }
            catch { return null; }
        }

        private void SaveProtectedToken()
        {
            if (token == null) return;
            // Resolves to this class's own Serialize, which takes precedence over the statically
            // imported helper.
            string json = Serialize(token);
            byte[] plain = Encoding.UTF8.GetBytes(json);
            byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // Writes the full encrypted bytes to a side file first, so an interrupted write never
            // leaves a partial token file under the real name.
            string temporaryPath = tokenPath + ".tmp";
            File.WriteAllBytes(temporaryPath, protectedBytes);
            if (File.Exists(tokenPath)) File.Delete(tokenPath);
            File.Move(temporaryPath, tokenPath);
        }
        private static string NormalizeRedirectPath(string path)
        {
            return NormalizePath(path, "/zoom/oauth/callback");
        }

        private static string BuildDisplayName(ZoomProfileResponse profile)
        {
            if (!string.IsNullOrWhiteSpace(profile.DisplayName)) return profile.DisplayName;
            // The name is chosen in this order: display name, then first and last name joined,
            // then email, then "Zoom user".
            string combined = ((profile.FirstName ?? "") + " " + (profile.LastName ?? "")).Trim();
            return combined.Length > 0 ? combined : profile.Email ?? "Zoom user";
        }

        private static string ExtractApiError(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return "No error details were returned.";
            // Error bodies are read with the token-response contract. Reason is preferred over
            // Error, and anything else is returned raw, cut at 240 characters with an ellipsis.
            ZoomTokenResponse zoomError = Deserialize<ZoomTokenResponse>(json);
            if (zoomError != null && !string.IsNullOrWhiteSpace(zoomError.Reason)) return zoomError.Reason;
            if (zoomError != null && !string.IsNullOrWhiteSpace(zoomError.Error)) return zoomError.Error;
            return json.Length > 240 ? json.Substring(0, 240) + "…" : json;
        }

        private static T DeserializeFile<T>(string path) where T : class
        {
            return Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
        }

        private static string Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                // The serializer is built for the static type T, so member names follow that
                // type's data contract.
                var serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
