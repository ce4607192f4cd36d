/*
 * Pulls meetings from signed-in Zoom, Microsoft and Google accounts into the shared store, and
 * opens a meeting from a typed link or ID. Each calendar sync fetches a window from 30 days back
 * to 180 days ahead, keeps only entries with a join link, and replaces that provider's stored
 * entries while carrying over per-meeting settings. Opening a meeting turns the input into a URL,
 * tries the native Zoom SDK when the account allows it, and otherwise opens an in-app page.
 */
using MeetingDesk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace MeetingDesk
{
    public sealed partial class MainWindow : Window
    {
        private async Task SyncMicrosoftAsync()
        {
            if (microsoftOAuth.IsSignedIn)
            {
                // The window is measured from local time at the moment of the call.
                var microsoft = await microsoftOAuth.GetCalendarAsync(DateTime.Now.AddDays(-30), DateTime.Now.AddDays(180));
                MergeProviderCalendar("Microsoft Teams", "Microsoft 365", microsoft.Where(m => !string.IsNullOrWhiteSpace(m.JoinUrl)).ToList());
            }
        }

        private async Task SyncGoogleAsync()
        {
            if (googleOAuth.IsSignedIn)
            {
                var google = await googleOAuth.GetCalendarAsync(DateTime.Now.AddDays(-30), DateTime.Now.AddDays(180));
                MergeProviderCalendar("Google Meet", "Google Calendar", google.Where(m => !string.IsNullOrWhiteSpace(m.JoinUrl)).ToList());
            }
        }

        /// <summary>
        /// Each signed-in provider is tried on its own, so one failure does not stop the others;
        /// earlier successful syncs are already saved when the combined error is thrown at the end.
        /// </summary>
        private async Task SyncConnectedCalendarsAsync()
        {
            var errors = new List<string>();
            if (zoomOAuth.IsSignedIn)
            {
                try { await SyncZoomMeetingsAsync(); }
                catch (Exception ex) { errors.Add("Zoom: " + ex.Message); }
            }
            if (microsoftOAuth.IsSignedIn)
            {
                try { await SyncMicrosoftAsync(); }
                catch (Exception ex) { errors.Add("Microsoft: " + ex.Message); }
            }
            if (googleOAuth.IsSignedIn)
            {
                try { await SyncGoogleAsync(); }
                catch (Exception ex) { errors.Add("Google: " + ex.Message); }
            }
            if (errors.Count > 0)
                throw new InvalidOperationException("Some connected accounts could not be synchronized.\n\n" + string.Join("\n\n", errors));
        }

        private async Task OpenMeetingCoreAsync(string target, bool audioOff, bool videoOff)
        {
            var t = (target ?? "").Trim();
            if (t.Length == 0) return;
            string url = t;
            if (!Uri.TryCreate(t, UriKind.Absolute, out _))
            {
                var digits = t.Replace(" ", "");
                if (digits.All(char.IsDigit))
                    url = "https://zoom.us/j/" + digits;
                else if (digits.Contains("-") && digits.Length >= 9)
                    url = GoogleMeetUrl + digits;
                else
                    url = "https://" + digits;
            }
            // These are plain substring tests taken in order, so a URL matching more than one
            // takes the first label.
            string provider = url.IndexOf("teams.microsoft", StringComparison.OrdinalIgnoreCase) >= 0 ? "Microsoft Teams" :
                url.IndexOf("meet.google", StringComparison.OrdinalIgnoreCase) >= 0 ? "Google Meet" :
                url.IndexOf("zoom.us", StringComparison.OrdinalIgnoreCase) >= 0 ? "Zoom Meeting" : "Meeting";

            // Bare digits and whitespace also count as Zoom, matching the zoom.us/j/ conversion
            // above.
            bool isZoom = provider == "Zoom Meeting" || RegexDigitsOnly(t);
            // A native join needs the SDK to be available, a signed-in Zoom account and the
            // user:read:zak scope; otherwise it goes straight to the in-app page.
            if (isZoom && zoomMeetingSdk.CanJoinNatively && zoomOAuth.IsSignedIn && zoomOAuth.HasGrantedScope("user:read:zak"))
            {
                try
                {
                    string zak = await zoomOAuth.GetZakAsync();
                    string token = await zoomOAuth.GetAccessTokenForSdkAsync();
                    // The SDK gets the trimmed original text, not the built URL.
                    bool joined = await zoomMeetingSdk.JoinAsync(t, audioOff, videoOff, zoomOAuth.DisplayName, zak, token);
                    // A false result falls back to the page without asking. An exception asks the
                    // user first, and answering No opens nothing.
                    if (joined) return;
                }
                catch (Exception ex)
                {
                    var r = MessageBox.Show(this, ex.Message + "\n\nOpen this meeting on Zoom's official page inside MeetingDesk instead?", "Zoom Meeting SDK", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (r != MessageBoxResult.Yes) return;
                }
            }
            OpenInternalSite(url, provider);
        }

        private async void OpenMeeting(string target)
        {
            // Both flags false means audio and video are not turned off.
            await OpenMeetingCoreAsync(target, false, false);
        }

        private static bool RegexDigitsOnly(string value)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(value ?? "", @"^[0-9\s]+$");
        }

        private void MergeProviderCalendar(string platform, string source, IList<MeetingItem> items)
        {
            // Older entries for this platform and source are keyed by ProviderId, and only the
            // first entry of a duplicate group is kept.
            var old = store.Meetings.Where(m => m.Platform == platform && m.Source == source && !string.IsNullOrWhiteSpace(m.ProviderId))
                .GroupBy(m => m.ProviderId).ToDictionary(g => g.Key, g => g.First());
            foreach (var fresh in items)
            {
                MeetingItem previous;
                if (!old.TryGetValue(fresh.ProviderId, out previous)) continue;
                // Fresh entries that match an old ID keep its auto-join choice and last-occurrence
                // keys across a resync.
                fresh.AutoJoin = previous.AutoJoin;
                fresh.LastReminderOccurrenceKey = previous.LastReminderOccurrenceKey;
                fresh.LastAutoJoinOccurrenceKey = previous.LastAutoJoinOccurrenceKey;
            }
            // Every old entry for the pair is replaced, including ones with no ID or no longer
            // returned.
            store.Meetings.RemoveAll(m => m.Platform == platform && m.Source == source);
            store.Meetings.AddRange(items);
            store.Save();
        }

        private async void OpenMeetingFromDashboard(string target, bool audioOff, bool videoOff)
        {
            await OpenMeetingCoreAsync(target, audioOff, videoOff);
        }
    }
}
