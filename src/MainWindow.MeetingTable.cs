/*
 * Handles the meeting table's commands in the main window: deleting and scheduling meetings,
 * refreshing provider calendars, opening join links, switching between upcoming and past meetings,
 * and fetching Zoom past-meeting details and summaries. Actions that reach a connected account go
 * through the zoomOAuth, microsoftOAuth or googleOAuth client first, and the local store is
 * changed only after that call succeeds. After a change, the code either saves the store or calls
 * AddOrReplace, then calls ShowView. The Upcoming and History tabs filter by the shared
 * `normalized` platform, and each evaluates occurrences against one captured current time.
 */
namespace MeetingDesk;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Linq;
using Microsoft.Win32;

public sealed partial class MainWindow : Window
{
    private async void Delete_Click(object? sender, RoutedEventArgs e)
    {
        var selected = table.SelectedItem as MeetingItem;
        if(selected==null){MessageBox.Show(this,"Select a meeting first.","MeetingDesk",MessageBoxButton.OK,MessageBoxImage.Asterisk);return;}
        // A meeting counts as provider-backed only when its platform, a non-blank ProviderId and
        // its Source all match. A Zoom item whose Source starts with "Zoom" in any case counts,
        // but "Zoom history" records are past meetings and are removed only locally.
        bool zoom=selected.Platform=="Zoom"&&!string.IsNullOrWhiteSpace(selected.ProviderId)&&selected.Source.StartsWith("Zoom",StringComparison.OrdinalIgnoreCase)&&selected.Source!="Zoom history";
        bool teams=selected.Platform=="Microsoft Teams"&&!string.IsNullOrWhiteSpace(selected.ProviderId)&&selected.Source=="Microsoft 365";
        bool google=selected.Platform=="Google Meet"&&!string.IsNullOrWhiteSpace(selected.ProviderId)&&selected.Source=="Google Calendar";
        bool provider=zoom||teams||google;
        string prompt=provider?$"Delete “{selected.Title}” from both the connected account and MeetingDesk?\n\nThis cannot be undone.":$"Delete “{selected.Title}” from MeetingDesk?";
        if(MessageBox.Show(this,prompt,"MeetingDesk",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
        // The remote delete runs before the local removal. On failure the method returns early, so
        // the local entry stays.
        if(provider)
        {
            try
            {
                if(zoom)await zoomOAuth.DeleteMeetingAsync(selected);
                else if(teams)await microsoftOAuth.DeleteMeetingAsync(selected);
                else await googleOAuth.DeleteMeetingAsync(selected);
            }
            catch(Exception ex)
            {
                MessageBox.Show(this,ex.Message,"Delete meeting",MessageBoxButton.OK,MessageBoxImage.Error);
                return;
            }
        }
        // Removes the selected instance and any entry with the same Platform and Source whose Id
        // matches ignoring case. For example, Ids "abc" and "ABC" from one source are both
        // removed.
        store.Meetings.RemoveAll(x=>ReferenceEquals(x,selected)||(x.Platform==selected.Platform && x.Source==selected.Source && string.Equals(x.Id,selected.Id,StringComparison.OrdinalIgnoreCase)));
        store.Save();
        ShowView("Scheduler");
    }
    private async Task AddMeetingAsync(string platform)
    {
        var dialog=new ScheduleDialog(this,platform,null,"",false,null,"","");
        if(dialog.ShowDialog()!=true)return;
        var meeting=dialog.ResultMeeting;
        // When the provider option is chosen, the meeting returned by the provider replaces the
        // dialog result, so provider-assigned fields are what get stored. A platform other than
        // these three skips this block and is saved locally as entered.
        if(dialog.CreateInProviderAccount)
        {
            try
            {
                if(meeting.Platform=="Zoom")
                {
                    // Throwing here sends control to the shared catch, which shows the message and
                    // returns before anything is saved.
                    if(!zoomOAuth.IsSignedIn)throw new InvalidOperationException("Connect Zoom first, or clear the provider-account option to save only a local reminder.");
                    meeting=await zoomOAuth.CreateMeetingAsync(meeting);
                }
                else if(meeting.Platform=="Microsoft Teams")
                {
                    if(!microsoftOAuth.IsSignedIn)throw new InvalidOperationException("Connect Microsoft first, or clear the provider-account option to save only a local reminder.");
                    meeting=await microsoftOAuth.CreateMeetingAsync(meeting);
                }
                else if(meeting.Platform=="Google Meet")
                {
                    if(!googleOAuth.IsSignedIn)throw new InvalidOperationException("Connect Google first, or clear the provider-account option to save only a local reminder.");
                    meeting=await googleOAuth.CreateMeetingAsync(meeting);
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(this,ex.Message,"Schedule meeting",MessageBoxButton.OK,MessageBoxImage.Error);
                return;
            }
        }
        AddOrReplace(meeting);
        ShowView("Scheduler");
    }
    private async void Zoom_Click(object? sender, RoutedEventArgs e)=>await AddMeetingAsync("Zoom");

    private async Task RefreshCalendarAsync(string platform)
    {
        // Within this method the button is re-enabled only when a sync throws.
        refresh.IsEnabled=false;
        try
        {
            // Both "Teams" and "Microsoft Teams" select the Microsoft sync. When the matching
            // account is not signed in, no sync runs but the view is still shown.
            if(platform=="Google Meet"&&googleOAuth.IsSignedIn)
                await SyncGoogleAsync();
            else if((platform=="Teams"||platform=="Microsoft Teams")&&microsoftOAuth.IsSignedIn)
                await SyncMicrosoftAsync();
            // Any platform other than "Google Meet" shows the Teams view.
            ShowView(platform=="Google Meet"?"Google Meet":"Teams");
        }
        catch(Exception ex)
        {
            MessageBox.Show(this,ex.Message,"Refresh calendar",MessageBoxButton.OK,MessageBoxImage.Error);
            refresh.IsEnabled=true;
        }
    }
    /// <summary>
    /// The link is opened only when JoinUrl is non-empty; otherwise the user is told no join link
    /// exists yet.
    /// </summary>
    private void MeetingCalendarOpen_Click(object? sender, RoutedEventArgs e){var selected=table.SelectedItem as MeetingItem;if(selected==null){MessageBox.Show(this,"Select a meeting first.","MeetingDesk",MessageBoxButton.OK,MessageBoxImage.Asterisk);return;}if(selected.JoinUrl.Length>0)OpenMeeting(selected.JoinUrl);else MessageBox.Show(this,"The selected meeting does not have a join link yet.","MeetingDesk",MessageBoxButton.OK,MessageBoxImage.Asterisk);}

    void Upcoming_Click(object s, RoutedEventArgs e)
    {
        var current = DateTime.Now;
        // Filtering and ordering use the same captured time, so the ordering keys match the
        // filter. Meetings without a next occurrence are excluded, and the soonest comes first.
        table.ItemsSource = store.Meetings.Where(m => m.Platform == normalized && m.GetNextOccurrence(current).HasValue).OrderBy(m => m.GetNextOccurrence(current)!.Value).ToList();
        selectTab(upcoming);
    }

    void History_Click(object s, RoutedEventArgs e)
    {
        var current = DateTime.Now;
        // Zoom history must never disappear once a local next-occurrence exists.
        table.ItemsSource = store.Meetings.Where(m => m.Platform == normalized && m.Start < current && (m.Source == "Zoom history" || !m.GetNextOccurrence(current).HasValue)).OrderByDescending(m => m.Start).ToList();
        selectTab(history);
    }
    async void Details_Click(object s, RoutedEventArgs e)
    {
        // Details are fetched only for items whose Source is "Zoom history".
        if (table.SelectedItem is not MeetingItem m || m.Source != "Zoom history")
        { MessageBox.Show(this, "Open History and select a past Zoom meeting first.", "Past meeting details", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // The button stays disabled during the request, and finally re-enables it whether the call
        // succeeds or throws.
        details.IsEnabled=false;
        try { MessageBox.Show(this, await zoomOAuth.GetPastMeetingDetailsAsync(m), "Past meeting details", MessageBoxButton.OK, MessageBoxImage.Information); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Past meeting details", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { details.IsEnabled=true; }
    }
    async void Summary_Click(object s, RoutedEventArgs e)
    {
        if (table.SelectedItem is not MeetingItem meeting)
        { MessageBox.Show(this, "Select a past Zoom meeting first.", "Meeting summary", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Webinars are rejected before any request is made.
        if (meeting.EntityKind == "Webinar")
        { MessageBox.Show(this, "Meeting summaries apply to Zoom meetings, not webinars.", "Meeting summary", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        summary.IsEnabled=false;
        try
        {
            string text=await zoomOAuth.GetMeetingSummaryAsync(meeting);
            MessageBox.Show(this, text, "Summary · " + meeting.Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message + "\n\nSummaries require Zoom AI Companion and a completed eligible meeting.", "Meeting summary", MessageBoxButton.OK, MessageBoxImage.Information); }
        finally { summary.IsEnabled=true; }
    }

    private void selectTab(Button selected)
    {
        foreach(var b in new[]{upcoming,history})
        {
            // The tab is matched by reference, so only the passed button is highlighted and the
            // other is reset to white.
            bool active=ReferenceEquals(b,selected);
            b.Background=active?Ui.Brush("#EDF4FF"):Brushes.White;
            b.BorderBrush=active?Ui.Blue:Ui.Border;
            b.Foreground=active?Ui.Blue:Ui.Ink;
        }
    }
}
