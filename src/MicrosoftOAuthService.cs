/*
 * Signs a user in to Microsoft with an OAuth authorization-code flow that uses PKCE and a loopback
 * redirect, keeps the resulting token on disk, and uses it to read, create, update and delete
 * calendar events through Microsoft Graph. ConnectAsync opens a login window, waits for the
 * browser redirect on a local TCP port, exchanges the code, then fetches the profile and saves.
 * Every Graph call goes through SendAsync, which gets its bearer token from AccessAsync;
 * AccessAsync refreshes and re-saves the token when it is near expiry. BuildEvent and
 * ToMeetingItem translate between MeetingItem and Graph event shapes. The token field is the
 * shared state, so calendar calls work only after a token has been loaded or ConnectAsync has
 * succeeded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Windows.Threading;
using System.Windows.Forms;


namespace MeetingDesk
{
    internal sealed class MicrosoftOAuthService
    {
        private const string GraphRoot = "https://graph.microsoft.com/v1.0";
        private const string Scopes = "openid profile offline_access User.Read Calendars.ReadWrite";
        /// <summary>
        /// The same bytes go to both LoadToken and SaveToken, so reading and writing the token file
        /// must stay in step.
        /// </summary>
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("MeetingDesk.Microsoft.OAuth.v1");
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string tokenPath;
        private readonly CloudOAuthConfig config;
        /// <summary>
        /// Null when nothing was loaded or after DisconnectLocal. It is replaced on each successful
        /// connect and each refresh.
        /// </summary>
        private CloudTokenData token;

        internal MicrosoftOAuthService()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingDesk");
            Directory.CreateDirectory(root);
            tokenPath = Path.Combine(root, "microsoft-token.dat");
            config = OAuthSupport.LoadConfig("microsoft-oauth.json", "MEETINGDESK_MICROSOFT_CLIENT_ID", "/microsoft/oauth/callback");
            // The current client ID is passed in with the path and entropy. Save stamps that same
            // ID into the token before writing it.
            token = OAuthSupport.LoadToken(tokenPath, Entropy, config.ClientId);
        }
        /// <summary>
        /// Rejects an empty ID, and also any ID that still contains "REPLACE" in any letter case,
        /// such as an unedited placeholder.
        /// </summary>
        internal bool IsConfigured { get { return !string.IsNullOrWhiteSpace(config.ClientId) && config.ClientId.IndexOf("REPLACE", StringComparison.OrdinalIgnoreCase) < 0; } }
        /// <summary>
        /// Sign-in depends on the refresh token alone, because an expired or missing access token
        /// is renewed by AccessAsync.
        /// </summary>
        internal bool IsSignedIn { get { return token != null && !string.IsNullOrWhiteSpace(token.RefreshToken); } }
        /// <summary>
        /// Falls back from the display name to the email, and then to an empty string.
        /// </summary>
        internal string DisplayName { get { return token == null ? "" : string.IsNullOrWhiteSpace(token.DisplayName) ? token.Email ?? "" : token.DisplayName; } }
        internal string ConfigurationHelp { get { return "Add your Microsoft Entra public-client ID to microsoft-oauth.json and register http://localhost/microsoft/oauth/callback as a Mobile and desktop redirect URI. Required delegated permissions: User.Read and Calendars.ReadWrite."; } }

        internal async Task ConnectAsync(Window owner)
        {
            if (!IsConfigured) throw new InvalidOperationException(ConfigurationHelp);
            // The verifier stays in this method and is only sent during the code exchange; the
            // authorize URL carries only the challenge derived from it. The state value is checked
            // when the redirect arrives.
            string verifier = OAuthSupport.RandomUrlSafe(64), state = OAuthSupport.RandomUrlSafe(32);
            string path = OAuthSupport.NormalizePath(config.RedirectPath, "/microsoft/oauth/callback");
            // Port 0 lets the OS pick a free port. The port is read back into the redirect URI,
            // and ExchangeAsync must send that exact URI again.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string redirect = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + path;
            // Uses the "common" endpoint when no tenant is configured. AccessAsync repeats this
            // rule so that refreshes go to the same endpoint.
            string tenant = string.IsNullOrWhiteSpace(config.Tenant) ? "common" : config.Tenant.Trim();
            string auth = "https://login.microsoftonline.com/" + Uri.EscapeDataString(tenant)
                + "/oauth2/v2.0/authorize?client_id=" + Uri.EscapeDataString(config.ClientId)
                + "&response_type=code&redirect_uri=" + Uri.EscapeDataString(redirect)
                + "&response_mode=query&scope=" + Uri.EscapeDataString(Scopes)
                + "&state=" + Uri.EscapeDataString(state) + "&code_challenge=" + Uri.EscapeDataString(OAuthSupport.CreateChallenge(verifier))
                + "&code_challenge_method=S256";
            BrowserWindow login = null;
            try
            {
                login = BrowserWindow.Create(owner, auth, "Connect Microsoft");
                TaskCompletionSource<bool> closed = new TaskCompletionSource<bool>();
                // Completes the task when the user closes the login window. TrySetResult tolerates
                // the window closing again in the finally block.
                login.Closed += delegate { closed.TrySetResult(true); };
                login.Show();
                Task<TcpClient> acceptTask = listener.AcceptTcpClientAsync();
                // Three outcomes race here: a redirect connection arrives, the window is closed,
                // or five minutes pass. The closed check runs first, and any other non-accept
                // result is treated as the timeout.
                Task completed = await Task.WhenAny(acceptTask, closed.Task, Task.Delay(TimeSpan.FromMinutes(5)));
                if (completed == closed.Task) throw new OperationCanceledException("Microsoft sign-in was cancelled.");
                if (completed != acceptTask) throw new TimeoutException("Microsoft sign-in timed out.");
                string target;
                Dictionary<string, string> query;
                // Only the first incoming connection is accepted, and only one request is read
                // from it.
                using (TcpClient client = await acceptTask)
                using (NetworkStream stream = client.GetStream())
                {
                    target = await OAuthSupport.ReadRequestTargetAsync(stream);
                    // The request target holds only the path and query, so a placeholder host is
                    // prefixed to let Uri split out the query string.
                    query = OAuthSupport.ParseQuery(new Uri("http://127.0.0.1" + target).Query);
                    // The browser gets its response before state, error and code are checked, so
                    // the page is answered whether or not sign-in then fails.
                    await OAuthSupport.WriteBrowserResponseAsync(stream, "Microsoft", query, state);
                }
                // State is checked before error and code, so a reply with a mismatched state is
                // rejected even if it carries a code.
                if (!query.ContainsKey("state") || query["state"] != state) throw new InvalidOperationException("Microsoft returned an invalid OAuth state.");
                if (query.ContainsKey("error")) throw new InvalidOperationException("Microsoft authorization failed: " + query["error"]);
                if (!query.ContainsKey("code")) throw new InvalidOperationException("Microsoft did not return an authorization code.");
                // The exchanged token has an empty name and email because no previous token is
                // passed. The profile call uses the new access token directly, not SendAsync.
                token = await ExchangeAsync(query["code"], verifier, redirect, tenant);
                MicrosoftProfile profile = await GetProfileCoreAsync(token.AccessToken);
                token.DisplayName = profile.DisplayName;
                // Prefers the mail address and falls back to the user principal name when mail is
                // blank.
                token.Email = !string.IsNullOrWhiteSpace(profile.Mail) ? profile.Mail : profile.UserPrincipalName;
                Save();
            }
            finally
            {
                // Runs on success, cancellation, timeout and errors alike, freeing the port and
                // closing any login window still shown.
                listener.Stop();
                if (login != null && login.IsVisible) login.Close();
            }
        }

        internal async Task<IList<MeetingItem>> GetCalendarAsync(DateTime from, DateTime to)
        {
            // Both bounds are converted to UTC and written in round-trip ("o") format, then
            // URL-escaped for the query string.
            string request = "/me/calendarView?startDateTime=" + Uri.EscapeDataString(from.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture))
                + "&endDateTime=" + Uri.EscapeDataString(to.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture))
                + "&$top=250&$orderby=start/dateTime";
            List<GraphEvent> results = new List<GraphEvent>();
            // Remembers every request URL, case-insensitively. A next link that repeats one
            // already fetched ends the loop instead of cycling.
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrWhiteSpace(request) && visited.Add(request))
            {
                string body = await SendAsync(HttpMethod.Get, request, null);
                GraphEventList page = OAuthSupport.Deserialize<GraphEventList>(body) ?? new GraphEventList();
                if (page.Value != null) results.AddRange(page.Value);
                // The next link is an absolute URL, which SendAsync passes through unchanged. A
                // null or blank link stops paging.
                request = page.NextLink;
            }
            // Events without a start are dropped before conversion.
            return results.Where(delegate(GraphEvent e) { return e.Start != null; }).Select(ToMeetingItem).ToList();
        }

        internal async Task<MeetingItem> CreateMeetingAsync(MeetingItem draft)
        {
            string body = await SendAsync(HttpMethod.Post, "/me/events", BuildEvent(draft));
            GraphEvent created = OAuthSupport.Deserialize<GraphEvent>(body) ?? new GraphEvent();
            if (string.IsNullOrWhiteSpace(created.Id)) throw new InvalidOperationException("Microsoft created the event but returned no event ID.");
            // Graph may return the new event before its Teams join link exists, so the event is
            // polled briefly for the link.
            created = await WaitForTeamsJoinLinkAsync(created);
            MeetingItem converted = ToMeetingItem(created);
            // AutoJoin is not sent to Graph, so it is copied from the draft.
            converted.AutoJoin = draft.AutoJoin;
            return converted;
        }

        internal async Task<MeetingItem> UpdateMeetingAsync(MeetingItem meeting)
        {
            RequireId(meeting);
            string body = await SendAsync(new HttpMethod("PATCH"), "/me/events/" + Uri.EscapeDataString(meeting.ProviderId), BuildEvent(meeting));
            // If the body does not deserialize, the event built from the meeting stands in, and
            // the known provider ID is restored on it.
            GraphEvent changed = OAuthSupport.Deserialize<GraphEvent>(body) ?? BuildEvent(meeting);
            if (string.IsNullOrWhiteSpace(changed.Id)) changed.Id = meeting.ProviderId;
            MeetingItem converted = ToMeetingItem(changed);
            // ToMeetingItem makes a fresh local identity, so the caller's identity and source
            // fields are copied back over it. The old join URL is kept when the response has none.
            converted.Id = meeting.Id;
            converted.ProviderId = meeting.ProviderId;
            converted.ProviderUuid = meeting.ProviderUuid;
            converted.Source = meeting.Source;
            converted.EntityKind = meeting.EntityKind;
            if (string.IsNullOrWhiteSpace(converted.JoinUrl)) converted.JoinUrl = meeting.JoinUrl;
            converted.AutoJoin = meeting.AutoJoin;
            return converted;
        }

        private async Task<GraphEvent> WaitForTeamsJoinLinkAsync(GraphEvent value)
        {
            GraphEvent latest = value;
            // Polls at most five times, 500 ms apart, and stops as soon as either join-link field
            // is filled.
            for (int i = 0; i < 5 && !HasTeamsJoinLink(latest); i++)
            {
                await Task.Delay(500);
                try
                {
                    // Always refetches by the ID of the first event, and selects only the fields
                    // that ToMeetingItem reads.
                    string path = "/me/events/" + Uri.EscapeDataString(value.Id)
                        + "?$select=id,subject,start,end,onlineMeeting,onlineMeetingUrl,webLink,recurrence";
                    GraphEvent refreshed = OAuthSupport.Deserialize<GraphEvent>(await SendAsync(HttpMethod.Get, path, null));
                    if (refreshed != null) latest = refreshed;
                }
                catch { break; }
            }
            return latest;
        }

        private static bool HasTeamsJoinLink(GraphEvent value)
        {
            return value != null && (!string.IsNullOrWhiteSpace(value.OnlineMeetingUrl)
                || (value.OnlineMeeting != null && !string.IsNullOrWhiteSpace(value.OnlineMeeting.JoinUrl)));
        }

        internal async Task DeleteMeetingAsync(MeetingItem meeting)
        {
            RequireId(meeting);
            await SendAsync(HttpMethod.Delete, "/me/events/" + Uri.EscapeDataString(meeting.ProviderId), null);
        }
        /// <summary>
        /// Clears only the in-memory token and the token file. No call is made to Microsoft.
        /// </summary>
        internal void DisconnectLocal() { token = null; if (File.Exists(tokenPath)) File.Delete(tokenPath); }

        private async Task<CloudTokenData> ExchangeAsync(string code, string verifier, string redirect, string tenant)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add("client_id", config.ClientId);
            values.Add("scope", Scopes);
            values.Add("code", code);
            values.Add("redirect_uri", redirect);
            values.Add("grant_type", "authorization_code");
            values.Add("code_verifier", verifier);
            // Sends the authorization code together with the PKCE verifier and the same loopback
            // redirect URI used in the authorize request.
            HttpResponseMessage response = await http.PostAsync("https://login.microsoftonline.com/" + Uri.EscapeDataString(tenant) + "/oauth2/v2.0/token", new FormUrlEncodedContent(values));
            string json = await response.Content.ReadAsStringAsync();
            return ParseToken(response, json, null);
        }
        private async Task<string> AccessAsync()
        {
            if (!IsSignedIn) throw new InvalidOperationException("Connect Microsoft first.");
            // Reuses the access token while more than one minute of its lifetime remains.
            // Otherwise it refreshes.
            if (!string.IsNullOrWhiteSpace(token.AccessToken) && token.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(1)) return token.AccessToken;
            string tenant = string.IsNullOrWhiteSpace(config.Tenant) ? "common" : config.Tenant.Trim();
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add("client_id", config.ClientId);
            values.Add("scope", Scopes);
            values.Add("refresh_token", token.RefreshToken);
            values.Add("grant_type", "refresh_token");
            HttpResponseMessage response = await http.PostAsync("https://login.microsoftonline.com/" + Uri.EscapeDataString(tenant) + "/oauth2/v2.0/token", new FormUrlEncodedContent(values));
            string json = await response.Content.ReadAsStringAsync();
            // Passing the old token keeps its refresh token, scope, name and email wherever the
            // response omits them. The result is saved right away.
            token = ParseToken(response, json, token); Save();
            return token.AccessToken;
        }
        private static CloudTokenData ParseToken(HttpResponseMessage response, string json, CloudTokenData previous)
        {
            OAuthTokenResponse payload = OAuthSupport.Deserialize<OAuthTokenResponse>(json);
            // Throws if the status is not a success, the JSON does not parse, or no access token
            // comes back.
            if (!response.IsSuccessStatusCode || payload == null || string.IsNullOrWhiteSpace(payload.AccessToken)) throw new InvalidOperationException("Microsoft token request failed. " + OAuthSupport.ExtractError(json));
            // The lifetime is clamped to at least 60 seconds, then 30 are taken off. For example,
            // expires_in 3600 gives 3570 s, and 0 or 20 gives 30 s. A 30-second token then falls
            // inside AccessAsync's one-minute margin, so the next call refreshes it.
            return new CloudTokenData { ClientId = previous == null ? "" : previous.ClientId, AccessToken = payload.AccessToken, RefreshToken = !string.IsNullOrWhiteSpace(payload.RefreshToken) ? payload.RefreshToken : previous == null ? "" : previous.RefreshToken,
            ExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, payload.ExpiresIn) - 30), Scope = payload.Scope ?? (previous == null ? "" : previous.Scope), DisplayName = previous == null ? "" : previous.DisplayName, Email = previous == null ? "" : previous.Email };
        }
        private async Task<MicrosoftProfile> GetProfileCoreAsync(string access)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, GraphRoot + "/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            HttpResponseMessage response = await http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Microsoft profile request failed. " + OAuthSupport.ExtractError(body));
            return OAuthSupport.Deserialize<MicrosoftProfile>(body) ?? new MicrosoftProfile();
        }
        private async Task<string> SendAsync(HttpMethod method, string path, object body)
        {
            // Absolute URLs, such as paging next links, are used as given. Relative paths get the
            // Graph v1.0 root.
            string url = path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? path : GraphRoot + path;
            HttpRequestMessage request = new HttpRequestMessage(method, url);
            // Each request awaits AccessAsync, so a request may first trigger a token refresh and
            // save.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessAsync());
            if (body != null) request.Content = new StringContent(OAuthSupport.Serialize(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // The numeric HTTP status and any extracted error text go into the exception message.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Microsoft Graph request failed (" + (int)response.StatusCode + "). " + OAuthSupport.ExtractError(text));
            return text;
        }
        private void Save() { token.ClientId = config.ClientId; OAuthSupport.SaveToken(tokenPath, Entropy, token); }
        private static GraphEvent BuildEvent(MeetingItem item)
        {
            // Start and end are written as local wall-clock time with no offset, tagged with the
            // local time zone's Id. The end is at least one minute after the start.
            GraphEvent e = new GraphEvent { Subject = string.IsNullOrWhiteSpace(item.Title) ? "MeetingDesk meeting" : item.Title,
                Start = new GraphDateTime { DateTime = item.Start.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture), TimeZone = TimeZoneInfo.Local.Id },
                End = new GraphDateTime { DateTime = item.Start.AddMinutes(Math.Max(1, item.DurationMinutes)).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture), TimeZone = TimeZoneInfo.Local.Id },
                IsOnlineMeeting = true, OnlineMeetingProvider = "teamsForBusiness" };
            // Any Repeat value other than blank, "Does not repeat", "Daily" or "Weekly" maps to
            // absoluteMonthly, including "Monthly".
            if (!string.IsNullOrWhiteSpace(item.Repeat) && item.Repeat != "Does not repeat")
            {
                string graphType = item.Repeat == "Daily" ? "daily" : item.Repeat == "Weekly" ? "weekly" : "absoluteMonthly";
                // A weekly pattern takes the start's weekday in lower case, for example Tuesday
                // becomes "tuesday". A monthly pattern takes the start's day of month, for example
                // 15.
                e.Recurrence = new GraphRecurrence { Pattern = new GraphRecurrencePattern { Type = graphType, Interval = Math.Max(1, item.RepeatInterval), DaysOfWeek = graphType == "weekly" ? new string[] { item.Start.DayOfWeek.ToString().ToLowerInvariant() } : null, DayOfMonth = graphType == "absoluteMonthly" ? item.Start.Day : 0 },
                    Range = item.RepeatEndDate > DateTime.MinValue ? new GraphRecurrenceRange { Type = "endDate", StartDate = item.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), EndDate = item.RepeatEndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
                        : new GraphRecurrenceRange { Type = "numbered", StartDate = item.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), NumberOfOccurrences = Math.Max(1, item.RepeatCount) } };
            }
            return e;
        }
        private static MeetingItem ToMeetingItem(GraphEvent value)
        {
            DateTime start = OAuthSupport.ParseProviderDate(value.Start == null ? "" : value.Start.DateTime); DateTime end = OAuthSupport.ParseProviderDate(value.End == null ? "" : value.End.DateTime);
            // Any pattern type other than daily or weekly reads back as "Monthly", mirroring
            // BuildEvent.
            string repeat = value.Recurrence == null || value.Recurrence.Pattern == null ? "Does not repeat" : value.Recurrence.Pattern.Type == "daily" ? "Daily" : value.Recurrence.Pattern.Type == "weekly" ? "Weekly" : "Monthly";
            // Prefers onlineMeeting.joinUrl and falls back to onlineMeetingUrl.
            string join = value.OnlineMeeting == null ? "" : value.OnlineMeeting.JoinUrl; if (string.IsNullOrWhiteSpace(join)) join = value.OnlineMeetingUrl;
            // repeatEnd stays DateTime.MinValue when no end date is present, and TryParse also
            // leaves it there if parsing fails.
            DateTime repeatEnd = DateTime.MinValue; if (value.Recurrence != null && value.Recurrence.Range != null && !string.IsNullOrWhiteSpace(value.Recurrence.Range.EndDate)) DateTime.TryParse(value.Recurrence.Range.EndDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out repeatEnd);
            // The local ID is "microsoft-" plus the Graph ID, or plus a new GUID when the ID is
            // missing, in which case ProviderId is empty. Duration rounds to whole minutes with a
            // floor of 1, so 30.4 gives 30 and zero or negative gives 1.
            return new MeetingItem { Id = "microsoft-" + (value.Id ?? Guid.NewGuid().ToString("N")), ProviderId = value.Id ?? "", Title = string.IsNullOrWhiteSpace(value.Subject) ? "Teams meeting" : value.Subject, Platform = "Microsoft Teams",
                Start = start, DurationMinutes = Math.Max(1, (int)Math.Round((end - start).TotalMinutes)), JoinUrl = join ?? "", Repeat = repeat, RepeatInterval = value.Recurrence == null || value.Recurrence.Pattern == null ? 1 : Math.Max(1, value.Recurrence.Pattern.Interval),
                RepeatCount = value.Recurrence == null || value.Recurrence.Range == null || value.Recurrence.Range.NumberOfOccurrences <= 0 ? 10 : value.Recurrence.Range.NumberOfOccurrences, RepeatEndDate = repeatEnd, Source = "Microsoft 365", EntityKind = "Meeting" };
        }
        /// <summary>
        /// Update and delete need the Graph event ID, so a null item or a blank ProviderId stops
        /// them before any request is sent.
        /// </summary>
        private static void RequireId(MeetingItem item) { if (item == null || string.IsNullOrWhiteSpace(item.ProviderId)) throw new InvalidOperationException("This item has no Microsoft calendar event ID."); }
    }
}
