/*
 * Connects a desktop user to Google Calendar with a browser sign-in and keeps the resulting tokens
 * in a per-user file, then lists, creates, updates and deletes events on the primary calendar.
 * ConnectAsync must succeed first, because every calendar call goes through SendAsync, which asks
 * AccessAsync for a bearer token and throws until a refresh token is held. AccessAsync reuses the
 * cached access token while it is valid and otherwise refreshes it, replacing the shared token
 * field and saving it. Outgoing MeetingItem values become GoogleEvent bodies in BuildEvent, and
 * every reply is mapped back through ToMeetingItem.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
namespace MeetingDesk
{
    /// <summary>
    /// Holds the signed-in state for one Google account; the token field is replaced on sign-in and
    /// on each refresh, and it is cleared on disconnect.
    /// </summary>
    internal sealed class GoogleOAuthService
    {
        /// <summary>
        /// Identity scopes supply the name and email read after sign-in; calendar.events covers
        /// event reads and writes.
        /// </summary>
        private const string Scopes = "openid email profile https://www.googleapis.com/auth/calendar.events";
        private const string CalendarRoot = "https://www.googleapis.com/calendar/v3";
        /// <summary>
        /// One client is shared by the token, profile and calendar requests, so each request fails
        /// after 30 seconds.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string tokenPath;
        private readonly CloudOAuthConfig config;
        private CloudTokenData token;
        /// <summary>
        /// Creates the per-user folder before building the token path, so the later save has a
        /// directory to write into; a stored token is loaded right away.
        /// </summary>
        internal GoogleOAuthService()
        {
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingDesk");
            System.IO.Directory.CreateDirectory(folder);
            tokenPath = System.IO.Path.Combine(folder, "google-token.dat");
            config = OAuthSupport.LoadConfig("google-oauth.json", "MEETINGDESK_GOOGLE_CLIENT_ID", "/google/oauth/callback");
            token = OAuthSupport.LoadToken(tokenPath, Entropy, config.ClientId);
        }
        /// <summary>
        /// A client ID that contains "REPLACE" in any letter case counts as unconfigured, just like
        /// an empty one.
        /// </summary>
        internal bool IsConfigured { get { return !string.IsNullOrWhiteSpace(config.ClientId) && config.ClientId.IndexOf("REPLACE", StringComparison.OrdinalIgnoreCase) < 0; } }
        /// <summary>
        /// Only a refresh token counts as signed in, because AccessAsync can mint new access tokens
        /// from it.
        /// </summary>
        internal bool IsSignedIn { get { return token != null && !string.IsNullOrWhiteSpace(token.RefreshToken); } }
        /// <summary>
        /// Prefers the profile name, falls back to the email, and gives an empty string when there
        /// is no token.
        /// </summary>
        internal string DisplayName { get { return token == null ? "" : string.IsNullOrWhiteSpace(token.DisplayName) ? (token.Email ?? "") : token.DisplayName; } }
        internal string ConfigurationHelp { get { return "Add your Google OAuth Desktop client ID to google-oauth.json, enable Google Calendar API, and publish the OAuth consent screen. Required scope: calendar.events plus profile identity."; } }
        /// <summary>
        /// Runs the authorization-code flow with PKCE through a loopback redirect, then exchanges
        /// the code, reads the profile and saves the token; a failure at any step throws and leaves
        /// the listener stopped.
        /// </summary>
        internal async Task ConnectAsync(System.Windows.Window owner)
        {
            if (!IsConfigured) throw new InvalidOperationException(ConfigurationHelp);
            // The verifier stays in memory; only its S256 challenge goes into the URL, and the
            // verifier is sent later to the token endpoint.
            string verifier = OAuthSupport.RandomUrlSafe(64);
            string state = OAuthSupport.RandomUrlSafe(32);
            string path = OAuthSupport.NormalizePath(config.RedirectPath, "/google/oauth/callback");
            // Port 0 lets the OS choose a free loopback port, which is read back to build the
            // redirect URI sent to Google.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                string redirect = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + path;
                string url = "https://accounts.google.com/o/oauth2/v2/auth?client_id=" + Uri.EscapeDataString(config.ClientId) +
                    "&redirect_uri=" + Uri.EscapeDataString(redirect) + "&response_type=code&scope=" + Uri.EscapeDataString(Scopes) +
                    "&access_type=offline&include_granted_scopes=true&prompt=consent&state=" + Uri.EscapeDataString(state) +
                    "&code_challenge=" + Uri.EscapeDataString(OAuthSupport.CreateChallenge(verifier)) + "&code_challenge_method=S256";
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                // Only one connection is accepted, so the first request to reach the port is taken
                // as the callback.
                Task<TcpClient> accept = listener.AcceptTcpClientAsync();
                // If the browser does not return within five minutes, the flow throws and the
                // finally block stops the listener.
                Task completed = await Task.WhenAny(accept, Task.Delay(TimeSpan.FromMinutes(5))).ConfigureAwait(false);
                if (completed != accept) throw new TimeoutException("Google sign-in timed out.");
                string target;
                Dictionary<string, string> query;
                using (TcpClient client = await accept.ConfigureAwait(false))
                using (NetworkStream stream = client.GetStream())
                {
                    target = await OAuthSupport.ReadRequestTargetAsync(stream).ConfigureAwait(false);
                    // The request target is only a path and query, so a host is prepended to let
                    // Uri extract the query string.
                    query = OAuthSupport.ParseQuery(new Uri("http://127.0.0.1" + target).Query);
                    await OAuthSupport.WriteBrowserResponseAsync(stream, "Google", query, state).ConfigureAwait(false);
                }
                // State is checked before error, so a reply with a wrong or missing state is
                // rejected even if it carries an error.
                if (!query.ContainsKey("state") || query["state"] != state) throw new InvalidOperationException("Google returned an invalid OAuth state.");
                if (query.ContainsKey("error")) throw new InvalidOperationException("Google authorization failed: " + query["error"]);
                if (!query.ContainsKey("code")) throw new InvalidOperationException("Google did not return an authorization code.");
                // The exchange result has no name or email, so the profile is fetched with the new
                // access token before the first save.
                token = await ExchangeAsync(query["code"], verifier, redirect).ConfigureAwait(false);
                GoogleProfile profile = await ProfileAsync(token.AccessToken).ConfigureAwait(false);
                token.DisplayName = profile.Name;
                token.Email = profile.Email;
                Save();
            }
            finally { listener.Stop(); }
        }
        /// <summary>
        /// Follows nextPageToken until Google stops returning one, gathers every page, then drops
        /// events that have no start.
        /// </summary>
        internal async Task<IList<MeetingItem>> GetCalendarAsync(DateTime from, DateTime to)
        {
            // singleEvents=true expands recurring series into single occurrences, so each returned
            // item is one concrete meeting.
            string path = "/calendars/primary/events?timeMin=" + Uri.EscapeDataString(from.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)) +
                "&timeMax=" + Uri.EscapeDataString(to.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)) + "&singleEvents=true&orderBy=startTime&maxResults=250";
            string nextPageToken = null;
            var all = new List<GoogleEvent>();
            // Remembers each page token already followed, so a token that comes back again ends
            // the loop rather than looping forever.
            var pageTokens = new HashSet<string>(StringComparer.Ordinal);
            do
            {
                string pagePath = path + (string.IsNullOrWhiteSpace(nextPageToken) ? "" : "&pageToken=" + Uri.EscapeDataString(nextPageToken));
                var response = OAuthSupport.Deserialize<GoogleEventList>(await SendAsync(HttpMethod.Get, pagePath, null).ConfigureAwait(false)) ?? new GoogleEventList();
                if (response.Items != null) all.AddRange(response.Items);
                nextPageToken = response.NextPageToken;
            } while (!string.IsNullOrWhiteSpace(nextPageToken) && pageTokens.Add(nextPageToken));
            return all.Where(e => e.Start != null).Select(ToMeetingItem).ToList();
        }
        internal async Task<MeetingItem> CreateMeetingAsync(MeetingItem draft)
        {
            // conferenceDataVersion=1 together with the create request added by BuildEvent asks
            // Google to attach a Meet conference.
            string json = await SendAsync(HttpMethod.Post, "/calendars/primary/events?conferenceDataVersion=1", BuildEvent(draft, true)).ConfigureAwait(false);
            GoogleEvent created = OAuthSupport.Deserialize<GoogleEvent>(json) ?? new GoogleEvent();
            if (string.IsNullOrWhiteSpace(created.Id)) throw new InvalidOperationException("Google created the event but returned no event ID.");
            // A new event may come back before its Meet link exists, so it is polled briefly
            // before mapping.
            created = await WaitForGoogleMeetLinkAsync(created).ConfigureAwait(false);
            MeetingItem createdItem = ToMeetingItem(created);
            // AutoJoin has no Google field, so it is copied from the draft.
            createdItem.AutoJoin = draft.AutoJoin;
            return createdItem;
        }
        /// <summary>
        /// Sends a PATCH without a conference request, so an existing conference is left as it is;
        /// local identity fields and AutoJoin are then copied back from the input.
        /// </summary>
        internal async Task<MeetingItem> UpdateMeetingAsync(MeetingItem meeting)
        {
            RequireId(meeting);
            string json = await SendAsync(new HttpMethod("PATCH"), "/calendars/primary/events/" + Uri.EscapeDataString(meeting.ProviderId) + "?conferenceDataVersion=1", BuildEvent(meeting, false)).ConfigureAwait(false);
            // If the reply cannot be parsed, the item is mapped from the body that was sent.
            GoogleEvent updated = OAuthSupport.Deserialize<GoogleEvent>(json) ?? BuildEvent(meeting, false);
            if (string.IsNullOrWhiteSpace(updated.Id)) updated.Id = meeting.ProviderId;
            MeetingItem item = ToMeetingItem(updated);
            item.Id = meeting.Id;
            item.ProviderId = meeting.ProviderId;
            item.ProviderUuid = meeting.ProviderUuid;
            item.Source = meeting.Source;
            item.EntityKind = meeting.EntityKind;
            // Keeps the previous join link when the reply carries none.
            if (string.IsNullOrWhiteSpace(item.JoinUrl)) item.JoinUrl = meeting.JoinUrl;
            item.AutoJoin = meeting.AutoJoin;
            return item;
        }
        /// <summary>
        /// Rereads the event up to six times, 500 ms apart (about three seconds in all), and stops
        /// early once a link appears; any request error ends polling and returns the last known
        /// copy.
        /// </summary>
        private async Task<GoogleEvent> WaitForGoogleMeetLinkAsync(GoogleEvent value)
        {
            GoogleEvent current = value;
            for (int attempt = 0; attempt < 6 && !HasGoogleMeetLink(current); attempt++)
            {
                await Task.Delay(500).ConfigureAwait(false);
                try
                {
                    string json = await SendAsync(HttpMethod.Get, "/calendars/primary/events/" + Uri.EscapeDataString(value.Id) + "?conferenceDataVersion=1", null).ConfigureAwait(false);
                    GoogleEvent latest = OAuthSupport.Deserialize<GoogleEvent>(json);
                    if (latest != null) current = latest;
                }
                catch { break; }
            }
            return current;
        }
        /// <summary>
        /// A link counts if hangoutLink is set or a video entry point has a non-empty URI.
        /// </summary>
        private static bool HasGoogleMeetLink(GoogleEvent value)
        {
            if (value == null) return false;
            if (!string.IsNullOrWhiteSpace(value.HangoutLink)) return true;
            return value.ConferenceData != null && value.ConferenceData.EntryPoints != null && value.ConferenceData.EntryPoints.Any(e => e != null && e.EntryPointType == "video" && !string.IsNullOrWhiteSpace(e.Uri));
        }
        /// <summary>
        /// Deletes by ProviderId; a non-success reply throws from SendAsync.
        /// </summary>
        internal async Task DeleteMeetingAsync(MeetingItem meeting)
        {
            RequireId(meeting);
            await SendAsync(HttpMethod.Delete, "/calendars/primary/events/" + Uri.EscapeDataString(meeting.ProviderId), null).ConfigureAwait(false);
        }
        /// <summary>
        /// Clears the in-memory token and the saved file only; no request is sent to Google.
        /// </summary>
        internal void DisconnectLocal() { token = null; if (System.IO.File.Exists(tokenPath)) System.IO.File.Delete(tokenPath); }
        /// <summary>
        /// The redirect must match the one used in the authorization URL, and the verifier proves
        /// that this client started the flow.
        /// </summary>
        private async Task<CloudTokenData> ExchangeAsync(string code, string verifier, string redirect)
        {
            var form = new Dictionary<string, string> { { "client_id", config.ClientId }, { "code", code }, { "redirect_uri", redirect }, { "grant_type", "authorization_code" }, { "code_verifier", verifier } };
            var response = await http.PostAsync("https://oauth2.googleapis.com/token", new FormUrlEncodedContent(form)).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return ParseToken(response, json, null);
        }
        /// <summary>
        /// Returns the cached access token while more than one minute of its recorded lifetime
        /// remains; otherwise it refreshes it and saves the new token.
        /// </summary>
        private async Task<string> AccessAsync()
        {
            if (!IsSignedIn) throw new InvalidOperationException("Connect Google first.");
            if (!string.IsNullOrWhiteSpace(token.AccessToken) && token.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(1)) return token.AccessToken;
            var form = new Dictionary<string, string> { { "client_id", config.ClientId }, { "refresh_token", token.RefreshToken }, { "grant_type", "refresh_token" } };
            var response = await http.PostAsync("https://oauth2.googleapis.com/token", new FormUrlEncodedContent(form)).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Passing the current token keeps the refresh token, scope, name and email when Google
            // leaves them out of the refresh reply.
            token = ParseToken(response, json, token);
            Save();
            return token.AccessToken;
        }
        /// <summary>
        /// Throws on a non-success status or a missing access token; otherwise builds a new token
        /// record, using previous values for fields the reply omits.
        /// </summary>
        private static CloudTokenData ParseToken(HttpResponseMessage response, string json, CloudTokenData previous)
        {
            OAuthTokenResponse value = OAuthSupport.Deserialize<OAuthTokenResponse>(json);
            if (!response.IsSuccessStatusCode || value == null || string.IsNullOrWhiteSpace(value.AccessToken)) throw new InvalidOperationException("Google token request failed. " + OAuthSupport.ExtractError(json));
            return new CloudTokenData {
                ClientId = previous == null ? "" : previous.ClientId,
                AccessToken = value.AccessToken,
                RefreshToken = string.IsNullOrWhiteSpace(value.RefreshToken) ? (previous == null ? "" : previous.RefreshToken) : value.RefreshToken,
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, value.ExpiresIn) - 30),
                Scope = value.Scope ?? (previous == null ? "" : previous.Scope),
                DisplayName = previous == null ? "" : previous.DisplayName,
                Email = previous == null ? "" : previous.Email
            };
        }
        /// <summary>
        /// Reads name and email from the OpenID Connect userinfo endpoint; an empty reply yields an
        /// empty profile.
        /// </summary>
        private async Task<GoogleProfile> ProfileAsync(string access)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "https://openidconnect.googleapis.com/v1/userinfo")) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false);
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Google profile request failed. " + OAuthSupport.ExtractError(json));
                return OAuthSupport.Deserialize<GoogleProfile>(json) ?? new GoogleProfile();
            }
        }
        /// <summary>
        /// Each calendar call fetches its bearer token first, so a refresh and save can happen
        /// inside any call; non-success replies throw with the status code.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method, string path, object body)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, CalendarRoot + path))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessAsync().ConfigureAwait(false));
                if (body != null) request.Content = new StringContent(OAuthSupport.Serialize(body), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false);
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Google Calendar request failed (" + (int)response.StatusCode + "). " + OAuthSupport.ExtractError(json));
                return json;
            }
        }
        /// <summary>
        /// Stamps the configured client ID onto the token before writing it, since ParseToken
        /// leaves it empty on first sign-in.
        /// </summary>
        private void Save() { token.ClientId = config.ClientId; OAuthSupport.SaveToken(tokenPath, Entropy, token); }
        /// <summary>
        /// Maps a MeetingItem to an event body; Start's Kind decides the offset, and a duration
        /// below 1 becomes one minute.
        /// </summary>
        private static GoogleEvent BuildEvent(MeetingItem item, bool addConference)
        {
            var start = new DateTimeOffset(item.Start);
            var end = new DateTimeOffset(item.Start.AddMinutes(Math.Max(1, item.DurationMinutes)));
            var value = new GoogleEvent { Summary = string.IsNullOrWhiteSpace(item.Title) ? "MeetingDesk meeting" : item.Title, Start = new GoogleEventDateTime { DateTime = start.ToString("o", CultureInfo.InvariantCulture) }, End = new GoogleEventDateTime { DateTime = end.ToString("o", CultureInfo.InvariantCulture) } };
            // A new random request ID is made on every call, so each create asks for a new Meet
            // conference.
            if (addConference) value.ConferenceData = new GoogleConferenceData { CreateRequest = new GoogleCreateRequest { RequestId = Guid.NewGuid().ToString("N"), ConferenceSolutionKey = new GoogleConferenceSolutionKey { Type = "hangoutsMeet" } } };
            if (!string.IsNullOrWhiteSpace(item.Repeat) && item.Repeat != "Does not repeat")
            {
                // Any repeat value other than Daily or Weekly becomes MONTHLY.
                string freq = item.Repeat == "Daily" ? "DAILY" : item.Repeat == "Weekly" ? "WEEKLY" : "MONTHLY";
                // A set end date becomes UNTIL at 23:59:59 local time on that day, converted to
                // UTC; otherwise COUNT is used, at least 1.
                string endRule = item.RepeatEndDate > DateTime.MinValue
                    ? ";UNTIL=" + item.RepeatEndDate.Date.AddDays(1).AddSeconds(-1).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)
                    : ";COUNT=" + Math.Max(1, item.RepeatCount);
                // Example: Weekly, interval 2, no end date, count 5 gives
                // RRULE:FREQ=WEEKLY;INTERVAL=2;COUNT=5.
                value.Recurrence = new[] { "RRULE:FREQ=" + freq + ";INTERVAL=" + Math.Max(1, item.RepeatInterval) + endRule };
            }
            return value;
        }
        /// <summary>
        /// All-day events have only a date, so date is used when dateTime is empty.
        /// </summary>
        private static MeetingItem ToMeetingItem(GoogleEvent value)
        {
            DateTime start = OAuthSupport.ParseProviderDate(value.Start == null ? "" : (string.IsNullOrWhiteSpace(value.Start.DateTime) ? value.Start.Date : value.Start.DateTime));
            DateTime end = OAuthSupport.ParseProviderDate(value.End == null ? "" : (string.IsNullOrWhiteSpace(value.End.DateTime) ? value.End.Date : value.End.DateTime));
            string link = value.HangoutLink;
            if (string.IsNullOrWhiteSpace(link) && value.ConferenceData != null && value.ConferenceData.EntryPoints != null)
            {
                // Unlike HasGoogleMeetLink, the first video entry is taken even if its URI is
                // empty.
                GoogleEntryPoint video = value.ConferenceData.EntryPoints.FirstOrDefault(e => e.EntryPointType == "video");
                if (video != null) link = video.Uri;
            }
            string repeat = "Does not repeat";
            if (value.Recurrence != null && value.Recurrence.Length > 0)
            {
                // Only the first recurrence line is inspected; a frequency it does not name maps
                // to "Does not repeat".
                string rule = value.Recurrence[0].ToUpperInvariant();
                repeat = rule.Contains("FREQ=DAILY") ? "Daily" : rule.Contains("FREQ=WEEKLY") ? "Weekly" : rule.Contains("FREQ=MONTHLY") ? "Monthly" : "Does not repeat";
            }
            // Defaults apply when a part is absent: interval 1, count 10, and no end date.
            int interval = 1; int count = 10; DateTime until = DateTime.MinValue;
            if (value.Recurrence != null && value.Recurrence.Length > 0)
            {
                // The first part still carries the RRULE: prefix, but that part is FREQ, so the
                // INTERVAL, COUNT and UNTIL prefixes still match.
                string[] parts = value.Recurrence[0].Split(';');
                foreach (string part in parts)
                {
                    // A failed parse sets interval or count to 0, which the Math.Max calls below
                    // raise back to 1.
                    if (part.StartsWith("INTERVAL=", StringComparison.OrdinalIgnoreCase)) int.TryParse(part.Substring(9), out interval);
                    else if (part.StartsWith("COUNT=", StringComparison.OrdinalIgnoreCase)) int.TryParse(part.Substring(6), out count);
                    else if (part.StartsWith("UNTIL=", StringComparison.OrdinalIgnoreCase)) DateTime.TryParseExact(part.Substring(6), "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out until);
                }
            }
            return new MeetingItem {
                Id = "google-" + (value.Id ?? Guid.NewGuid().ToString("N")),
                ProviderId = value.Id ?? "",
                Title = string.IsNullOrWhiteSpace(value.Summary) ? "Google Meet" : value.Summary,
                Platform = "Google Meet",
                Start = start,
                DurationMinutes = Math.Max(1, (int)Math.Round((end - start).TotalMinutes)),
                JoinUrl = link ?? "",
                Repeat = repeat,
                RepeatInterval = Math.Max(1, interval),
                RepeatCount = Math.Max(1, count),
                RepeatEndDate = until == DateTime.MinValue ? DateTime.MinValue : until.ToLocalTime(),
                Source = "Google Calendar",
                EntityKind = "Meeting"
            };
        }
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MeetingDesk.Google.OAuth.v1");
        /// <summary>
        /// Update and delete need the Google event ID; a null item or a blank ID throws before any
        /// request is sent.
        /// </summary>
        private static void RequireId(MeetingItem item) { if (item == null || string.IsNullOrWhiteSpace(item.ProviderId)) throw new InvalidOperationException("This item has no Google Calendar event ID."); }
    }
}
