/*
 * Syncs the Zoom account's upcoming meetings, past meetings and webinars into the local store,
 * carrying over each row's auto-join and reminder state, and creates Zoom webinars from a schedule
 * dialog. Two nested handler classes hold the Teams and Google Meet view controls and delegates,
 * and their click handlers call back into the owning window for OAuth, storage, opening links and
 * redrawing. Handlers that change stored data save the store and then re-render a view through
 * ShowView or RefreshCurrent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MeetingDesk;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns how many rows were fetched and stored. For example, 3 upcoming, 2 past and no
    /// webinars returns 5.
    /// </summary>
    private async Task<int> SyncZoomAccountAsync()
    {
        var upcoming = await zoomOAuth.GetUpcomingMeetingsAsync();
        var past = await zoomOAuth.GetPastMeetingsAsync();
        IList<MeetingItem> webinars = new List<MeetingItem>();
        bool keepWebinars = false;
        // Webinars are fetched only when that scope was granted. Without the scope the list stays
        // empty and keepWebinars stays false, so stored webinar rows are removed below.
        if (zoomOAuth.HasGrantedScope("webinar:read:list_webinars"))
        {
            // A failed webinar fetch sets keepWebinars, so the existing webinar rows survive the
            // removal below instead of being lost.
            try { webinars = await zoomOAuth.GetWebinarsAsync(); } catch { webinars = new List<MeetingItem>(); keepWebinars = true; }
        }
        // Indexes the current Zoom rows by ProviderId. GroupBy followed by First keeps only the
        // first row of any duplicate ID, so ToDictionary cannot throw on repeated keys.
        var old = store.Meetings.Where(m => m.Platform == "Zoom" && !string.IsNullOrWhiteSpace(m.ProviderId))
            .GroupBy(m => m.ProviderId!).ToDictionary(g => g.Key, g => g.First());
        foreach (var fresh in upcoming.Concat(past).Concat(webinars))
        {
            // Fresh rows with no earlier match keep whatever values the Zoom client gave them.
            if (!old.TryGetValue(fresh.ProviderId!, out var previous)) continue;
            fresh.AutoJoin = previous.AutoJoin;
            fresh.LastReminderOccurrenceKey = previous.LastReminderOccurrenceKey;
            fresh.LastAutoJoinOccurrenceKey = previous.LastAutoJoinOccurrenceKey;
        }
        // Removal is by Source, so Zoom rows from any other source stay. It runs after the copy
        // loop because that loop reads from the old rows.
        store.Meetings.RemoveAll(m => m.Source == "Zoom account" || m.Source == "Zoom history" || (m.Source == "Zoom webinar" && !keepWebinars));
        store.Meetings.AddRange(upcoming);
        store.Meetings.AddRange(past);
        store.Meetings.AddRange(webinars);
        store.Save();
        return upcoming.Count + past.Count + webinars.Count;
    }

    private async Task CreateZoomWebinarAsync(TextBlock status)
    {
        // Webinar creation requires a Zoom sign-in.
        if (!zoomOAuth.IsSignedIn) { MessageBox.Show(this, "Connect Zoom before creating a webinar in your account.", "Zoom webinar", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var dialog = new ScheduleDialog(this, "Zoom")
        {
            Title = "Create Zoom webinar"
        };
        // ShowDialog returns a nullable bool, so cancel or close leaves before the status text
        // changes.
        if (dialog.ShowDialog() != true) return;
        status.Foreground = Ui.Blue;
        status.Text = "Creating the webinar in Zoom…";
        try
        {
            // The row is added and saved only after Zoom succeeds, so a failure leaves the store
            // unchanged.
            var created = await zoomOAuth.CreateWebinarAsync(dialog.ResultMeeting);
            store.Meetings.Add(created);
            store.Save();
            MessageBox.Show(this, "The Zoom webinar was created. Its join link is ready in MeetingDesk.", "Zoom webinar", MessageBoxButton.OK, MessageBoxImage.Information);
            ShowView("Zoom");
        }
        catch (Exception ex)
        {
            status.Foreground = Ui.Red;
            status.Text = "The webinar could not be created.";
            MessageBox.Show(this, ex.Message + "\n\nA Zoom Webinar licence may be required.", "Zoom webinar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Public fields that the handlers read must be assigned before any handler is wired to a
    /// control.
    /// </summary>
    private sealed class TeamsViewHandlers
    {
        public Button signIn;
        public Button sync;
        public TextBox subject;
        public Button createButton;
        public Button joinCreated;
        public TextBlock info;
        public string createdJoinUrl;
        public Func<MeetingItem, Task<MeetingItem>> remoteCreate;
        public Func<Task> remoteRefresh;
        public MainWindow owner;

        /// <summary>
        /// Acts as a toggle. When already signed in it offers to disconnect, and otherwise it
        /// connects and then syncs.
        /// </summary>
        public async void ConnectMicrosoft(object? sender, RoutedEventArgs e)
        {
            if (owner.microsoftOAuth.IsSignedIn)
            {
                var result = MessageBox.Show(owner, "Disconnect this Microsoft account from MeetingDesk?\n\nThe protected local sign-in token and locally synchronized Microsoft 365 rows will be removed. Calendar events in Microsoft 365 will not be deleted.", "Disconnect Microsoft", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
                owner.microsoftOAuth.DisconnectLocal();
                // Only rows matching both the Teams platform and the Microsoft 365 source are
                // dropped.
                owner.store.Meetings.RemoveAll(m => m.Platform == "Microsoft Teams" && m.Source == "Microsoft 365");
                owner.store.Save();
                owner.ShowView("Teams");
                return;
            }

            // The button is not re-enabled here. Every outcome below ends in ShowView("Teams"),
            // which redraws the view.
            signIn.IsEnabled = false;
            try
            {
                await owner.microsoftOAuth.ConnectAsync(owner);
                await owner.SyncMicrosoftAsync();
                owner.ShowView("Teams");
            }
            catch (OperationCanceledException)
            {
                owner.ShowView("Teams");
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Connect Microsoft", MessageBoxButton.OK, MessageBoxImage.Error);
                owner.ShowView("Teams");
            }
        }

        public async void SyncTeams(object? sender, RoutedEventArgs e)
        {
            // On success the redraw replaces the view. Only the failure path re-enables this
            // button directly.
            sync.IsEnabled = false;
            try
            {
                await owner.SyncMicrosoftAsync();
                owner.ShowView("Teams");
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Sync Microsoft calendar", MessageBoxButton.OK, MessageBoxImage.Error);
                sync.IsEnabled = true;
            }
        }

        public async void CreateTeamsMeeting(object? sender, RoutedEventArgs e)
        {
            createButton.IsEnabled = false;
            try
            {
                // A blank or whitespace subject falls back to a default title. The meeting starts
                // now and lasts 60 minutes.
                var meeting = new MeetingItem
                {
                    Title = subject.Text.Trim().Length == 0 ? "New Teams Meeting" : subject.Text.Trim(),
                    Platform = "Microsoft Teams",
                    Start = DateTime.Now,
                    DurationMinutes = 60,
                    Source = "Microsoft 365"
                };
                var created = await owner.microsoftOAuth.CreateMeetingAsync(meeting);
                owner.AddOrReplace(created);
                createdJoinUrl = created.JoinUrl;
                // Joining the created meeting is enabled only when Microsoft returned a join link.
                joinCreated.IsEnabled = !string.IsNullOrWhiteSpace(createdJoinUrl);
                info.Text = string.IsNullOrWhiteSpace(createdJoinUrl)
                    ? "Created in Microsoft 365. The Teams link is still being prepared; use Sync in a moment."
                    : "Created in Microsoft 365. The calendar and Auto Join list are up to date.";
            }
            catch (Exception ex)
            {
                info.Text = ex.Message;
            }
            finally
            {
                // Runs on success and on failure, and re-enables Create only while the account is
                // still signed in.
                createButton.IsEnabled = owner.microsoftOAuth.IsSignedIn;
            }
        }

        public void JoinTeams(object? sender, RoutedEventArgs e)
        {
            // Prefers the link from the last meeting created in this view and otherwise falls back
            // to joining the platform generally.
            if (!string.IsNullOrWhiteSpace(createdJoinUrl)) owner.OpenMeeting(createdJoinUrl); else owner.JoinPlatform("Teams");
        }

        public void ManageTeamsAuto(object? sender, RoutedEventArgs e)
        {
            // The dialog is modal. RefreshCurrent runs after it closes so any auto-join changes
            // show.
            new AutoJoinDialog(owner, owner.store, "Teams", owner.OpenMeeting, remoteCreate, remoteRefresh).ShowDialog(); owner.RefreshCurrent();
        }
    }

    private sealed partial class GoogleMeetViewHandlers
    {
        public Button signIn;
        public Button sync;
        public TextBox meetCode;
        public TextBox meetTitle;
        public Button createButton;
        public Button joinCreated;
        public TextBlock createHelp;
        public string createdJoinUrl;
        public Func<MeetingItem, Task<MeetingItem>> remoteCreate;
        public Func<Task> remoteRefresh;
        public MainWindow owner;

        public void JoinMeetCode(object? sender, RoutedEventArgs e)
        {
            // Text made only of whitespace counts as empty.
            if (meetCode.Text.Trim().Length == 0)
            {
                MessageBox.Show(owner, "Enter a Meet link or code.", "MeetingDesk", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The trimmed text is passed on unchanged, whether it is a full link or a bare code.
            owner.OpenMeeting(meetCode.Text.Trim());
        }

        public void JoinGoogle(object? sender, RoutedEventArgs e)
        {
            // Uses the last created Meet link if one exists, otherwise the general Google Meet
            // join.
            if (!string.IsNullOrWhiteSpace(createdJoinUrl)) owner.OpenMeeting(createdJoinUrl); else owner.JoinPlatform("Google Meet");
        }

        public void ManageGoogleAuto(object? sender, RoutedEventArgs e)
        {
            // Opens the same modal auto-join dialog as Teams but scoped to Google Meet, then
            // refreshes the current view.
            new AutoJoinDialog(owner, owner.store, "Google Meet", owner.OpenMeeting, remoteCreate, remoteRefresh).ShowDialog(); owner.RefreshCurrent();
        }
    }
}
