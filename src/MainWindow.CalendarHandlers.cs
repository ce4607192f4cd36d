/*
 * Handles the main window's meeting actions and calendar views: connecting, disconnecting, syncing
 * and creating Google Meet meetings, refreshing and editing scheduled meetings, and drawing a day,
 * work week, week or month agenda. The async actions disable their button, await a provider or
 * sync call, then call ShowView to rebuild the view, or show the error when the call fails. The
 * calendarMode string and the calendar's selected date are shared state: view and navigation
 * clicks set them, and RefreshAgenda reads both to choose the layout and the range text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeetingDesk
{
    public sealed partial class MainWindow : Window
    {
        private sealed partial class GoogleMeetViewHandlers
        {
            /// <summary>
            /// When already signed in, this acts as a disconnect. After a Yes answer it removes
            /// only rows whose Platform is "Google Meet" and Source is "Google Calendar", saves,
            /// and redraws. Otherwise it signs in and then syncs.
            /// </summary>
            public async void ConnectGoogle()
            {
                if (owner.googleOAuth.IsSignedIn)
                {
                    var answer=MessageBox.Show(owner,"Disconnect this Google account from MeetingDesk?\n\nThe protected local sign-in token and locally synchronized Google Calendar rows will be removed. Calendar events in Google will not be deleted.","Disconnect Google",MessageBoxButton.YesNo,MessageBoxImage.Question);if(answer!=MessageBoxResult.Yes)return; owner.googleOAuth.DisconnectLocal();owner.store.Meetings.RemoveAll(m=>m.Platform=="Google Meet"&&m.Source=="Google Calendar");owner.store.Save();owner.ShowView("Google Meet");return;
                }
                // The button is not re-enabled here; every path below ends in ShowView("Google
                // Meet"), which rebuilds the view. A cancelled sign-in redraws without an error
                // box.
                signIn.IsEnabled=false;
                try{ await owner.googleOAuth.ConnectAsync(owner);await owner.SyncGoogleAsync();owner.ShowView("Google Meet"); }
                catch(OperationCanceledException){owner.ShowView("Google Meet");}
                catch(Exception ex){ MessageBox.Show(owner,ex.Message,"Connect Google",MessageBoxButton.OK,MessageBoxImage.Error); owner.ShowView("Google Meet");}
            }
            /// <summary>
            /// On success ShowView rebuilds the view. On failure the error is shown and the button
            /// is re-enabled so the user can retry.
            /// </summary>
            public async void SyncGoogleNowAsync(){sync.IsEnabled=false;try{await owner.SyncGoogleAsync();owner.ShowView("Google Meet");}catch(Exception ex){MessageBox.Show(owner,ex.Message,"Sync Google Calendar",MessageBoxButton.OK,MessageBoxImage.Error);sync.IsEnabled=true;}}
            public async void CreateGoogleMeetAsync()
            {
                createButton.IsEnabled=false;
                // A blank or whitespace title falls back to "New Google Meet". The meeting starts
                // now and lasts 60 minutes.
                try{ var m=new MeetingItem{Title=string.IsNullOrWhiteSpace(meetTitle.Text)?"New Google Meet":meetTitle.Text.Trim(),Platform="Google Meet",Start=DateTime.Now,DurationMinutes=60,Source="Google Calendar"};
                    // The item returned by the provider is stored, not the draft. The join button
                    // is enabled only when that item carries a non-blank JoinUrl.
                    var created=await owner.googleOAuth.CreateMeetingAsync(m);owner.AddOrReplace(created);createdJoinUrl=created.JoinUrl;joinCreated.IsEnabled=!string.IsNullOrWhiteSpace(createdJoinUrl);
                    // In the finally block the create button is re-enabled only while still signed
                    // in, so a disconnect during creation leaves it off.
                    createHelp.Text=string.IsNullOrWhiteSpace(createdJoinUrl)?"Created in Google Calendar. The Meet link is still being prepared; use Refresh in a moment.":"Created in Google Calendar. The Meet link is ready.";}
                catch(Exception ex){createHelp.Text=ex.Message;}finally{createButton.IsEnabled=owner.googleOAuth.IsSignedIn;}
            }
        }
        /// <summary>
        /// The store is reloaded before the connected calendars sync, so the Scheduler view shows
        /// the reloaded and synced data together.
        /// </summary>
        private async void RefreshMeetingsAsync()
        {
            refresh.IsEnabled=false;
            try{store.Load();await SyncConnectedCalendarsAsync();ShowView("Scheduler");}
            catch(Exception ex){MessageBox.Show(this,ex.Message,"Refresh meetings",MessageBoxButton.OK,MessageBoxImage.Error);refresh.IsEnabled=true;}
        }
        private async void EditSelectedMeetingAsync()
        {
            var selected=table.SelectedItem as MeetingItem;
            if(selected==null){MessageBox.Show(this,"Select a meeting first.","MeetingDesk",MessageBoxButton.OK,MessageBoxImage.Information);return;}
            // "Zoom history" rows are rejected here, so they never reach the Zoom prefix check
            // below.
            if(selected.Source=="Zoom history"){MessageBox.Show(this,"Past Zoom meetings are read-only.","MeetingDesk",MessageBoxButton.OK,MessageBoxImage.Information);return;}
            var dialog=new ScheduleDialog(this,selected.Platform,selected);
            if(dialog.ShowDialog()!=true)return;
            MeetingItem updated=dialog.ResultMeeting;
            // A remote update runs only when the platform and source match and ProviderId is
            // non-blank. Other edits change only the local store.
            bool canEditZoom=selected.Platform=="Zoom"&&!string.IsNullOrWhiteSpace(selected.ProviderId)&&selected.Source.StartsWith("Zoom",StringComparison.OrdinalIgnoreCase);
            bool canEditTeams=selected.Platform=="Microsoft Teams"&&!string.IsNullOrWhiteSpace(selected.ProviderId)&&selected.Source=="Microsoft 365";
            bool canEditGoogle=selected.Platform=="Google Meet"&&!string.IsNullOrWhiteSpace(selected.ProviderId)&&selected.Source=="Google Calendar";
            if(canEditZoom||canEditTeams||canEditGoogle)try{
                // The Teams and Google calls return the item that is stored. The Zoom result is
                // not assigned, so the dialog's item is kept.
                if(canEditZoom)await zoomOAuth.UpdateMeetingAsync(updated);else if(canEditTeams)updated=await microsoftOAuth.UpdateMeetingAsync(updated);else updated=await googleOAuth.UpdateMeetingAsync(updated);
            }catch(Exception ex){MessageBox.Show(this,ex.Message,"Update meeting",MessageBoxButton.OK,MessageBoxImage.Error);return;}
            // This runs only after a successful remote update, because the catch returns first.
            // Removing by Id and then adding moves the edited meeting to the end of the list.
            store.Meetings.RemoveAll(m=>m.Id==selected.Id);store.Meetings.Add(updated);store.Save();ShowView("Scheduler");
        }
        /// <summary>
        /// Every button in all is restyled. Only the one that is reference-equal to selected turns
        /// blue with white text.
        /// </summary>
        private void SelectCalendarView(Button selected,params Button[] all)
        {
            foreach(var b in all)
            {
                bool sel=ReferenceEquals(b,selected);
                b.Background=sel?Ui.Blue:Brushes.White;b.BorderBrush=sel?Ui.Blue:Ui.Border;b.Foreground=sel?Brushes.White:Ui.Ink;
            }
        }
        private void RefreshAgenda()
        {
            var selected=calendar.SelectedDate ?? DateTime.Today;
            if(calendarMode=="Day"){agendaHost.Child=BuildWeekAgenda(selected,1);range.Text=selected.ToString("dddd, MMMM d, yyyy");return;}
            if(calendarMode=="Work week"){var start=StartOfWeek(selected);agendaHost.Child=BuildWeekAgenda(start,5);range.Text=start.ToString("MMM d")+" – "+start.AddDays(4).ToString("MMM d, yyyy");return;}
            if(calendarMode=="Month"){agendaHost.Child=BuildMonthAgenda(selected);range.Text=selected.ToString("MMMM yyyy");return;}
            // Any other mode, including "Week", gets seven days starting at StartOfWeek.
            var weekStart=StartOfWeek(selected);agendaHost.Child=BuildWeekAgenda(weekStart,7);range.Text=weekStart.ToString("MMM d")+" – "+weekStart.AddDays(6).ToString("MMM d, yyyy");
        }
        private void CalendarSelectionChanged(object sender,SelectionChangedEventArgs e)=>RefreshAgenda();
        private void CalendarTodayClick(object sender,RoutedEventArgs e){calendar.SelectedDate=DateTime.Today;RefreshAgenda();}
        private void CalendarPreviousClick(object sender,RoutedEventArgs e)
        {
            var current=calendar.SelectedDate ?? DateTime.Today;
            // Day steps one day and Month one calendar month. Every other mode, work week
            // included, steps seven days.
            calendar.SelectedDate=calendarMode=="Day"?current.AddDays(-1):calendarMode=="Month"?current.AddMonths(-1):current.AddDays(-7);
            RefreshAgenda();
        }
        private void CalendarNextClick(object sender,RoutedEventArgs e)
        {
            var current=calendar.SelectedDate ?? DateTime.Today;
            calendar.SelectedDate=calendarMode=="Day"?current.AddDays(1):calendarMode=="Month"?current.AddMonths(1):current.AddDays(7);
            RefreshAgenda();
        }
        /// <summary>
        /// Same flow as RefreshMeetingsAsync, but it rebuilds the Calendar view and re-enables its
        /// own button on failure.
        /// </summary>
        private async void RefreshCalendarAsync()
        {
            refreshCalendar.IsEnabled=false;
            try{store.Load();await SyncConnectedCalendarsAsync();ShowView("Calendar");}
            catch(Exception ex){MessageBox.Show(this,ex.Message,"Refresh calendar",MessageBoxButton.OK,MessageBoxImage.Error);refreshCalendar.IsEnabled=true;}
        }
        /// <summary>
        /// Each view click sets the mode, highlights its button among viewButtons and redraws the
        /// agenda.
        /// </summary>
        private void DayViewClick(object sender,RoutedEventArgs e){calendarMode="Day";SelectCalendarView(day,viewButtons);RefreshAgenda();}
        private void WorkWeekViewClick(object sender,RoutedEventArgs e){calendarMode="Work week";SelectCalendarView(workWeek,viewButtons);RefreshAgenda();}
        private void WeekViewClick(object sender,RoutedEventArgs e){calendarMode="Week";SelectCalendarView(week,viewButtons);RefreshAgenda();}
        private void MonthViewClick(object sender,RoutedEventArgs e){calendarMode="Month";SelectCalendarView(month,viewButtons);RefreshAgenda();}
    }
}
