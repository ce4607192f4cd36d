/*
 * Runs the main window's periodic reminder and auto-join pass, reruns it when the system resumes,
 * builds the Zoom connection panels and the settings view, and cleans up when the window closes.
 * AutomationTick reads each meeting's occurrences in a time window around now. It shows at most
 * one reminder and one auto-join countdown per occurrence, records each in the meeting's
 * occurrence keys, and saves the store only if something changed. The settings controls write
 * straight into store.Settings and save at once, so the next tick uses the new values. The Zoom
 * buttons share one status line and disable themselves while their async work runs.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace MeetingDesk
{
        public sealed partial class MainWindow : Window
        {
                /// <summary>
                /// One automation pass: reminds about occurrences that start within
                /// ReminderMinutes, offers a countdown join for auto-join meetings near their
                /// start, then saves if any meeting was marked.
                /// </summary>
                void AutomationTick(object sender, EventArgs e)
                {
                        var now = DateTime.Now;
                        // The look-back grows with the gap since the previous pass plus 30 s and
                        // is clamped to 90–600 s. A 10 s gap gives 40, raised to 90; a 60 s gap
                        // gives 90; a 20-minute sleep gives 1230, capped at 600.
                        double catchUpWindowSeconds = Math.Max(90.0, Math.Min(600.0, (now - lastAutomationTick).TotalSeconds + 30.0));
                        // Stored before the scan, so the next pass measures its gap from this one.
                        lastAutomationTick = now;
                        bool changed = false;
                        var windowStart = now.AddSeconds(-catchUpWindowSeconds);
                        // The look-ahead must cover both the reminder lead and the join lead.
                        // ReminderMinutes 15 with JoinAheadSeconds 60 gives max(15, max(1, 2)) =
                        // 15 minutes. ReminderMinutes 1 with 300 s gives 6 minutes.
                        var windowEnd = now.AddMinutes(Math.Max(store.Settings.ReminderMinutes, Math.Max(1, store.Settings.JoinAheadSeconds / 60.0 + 1)));
                        foreach (var meeting in store.Meetings)
                        {
                                var occurrences = meeting.GetOccurrences(windowStart, windowEnd);
                                foreach (var start in occurrences)
                                {
                                        // This key is per occurrence, to the second, so each
                                        // instance of a recurring meeting gets its own reminder
                                        // and join. A meeting-level flag would fire only once per
                                        // series.
                                        string occurrenceKey = start.ToString("yyyyMMddHHmmss");
                                        double minutes = (start - now).TotalMinutes;
                                        // Only starts still ahead and within the lead time are
                                        // reminded. An occurrence that already began and is only
                                        // inside the catch-up window gets no reminder, though it
                                        // can still be auto-joined below.
                                        if (meeting.LastReminderOccurrenceKey != occurrenceKey && minutes >= 0 && minutes <= store.Settings.ReminderMinutes)
                                        {
                                        // The key is recorded before any dialog opens. A later
                                        // pass, including one that runs while the modal dialog is
                                        // up, then skips this occurrence.
                                        meeting.ReminderShown = true;
                                                                                meeting.LastReminderOccurrenceKey = occurrenceKey;
                                                changed = true;
                                                // When the notifier reports it did not show
                                                // anything, a modal dialog is shown instead.
                                                // Confirming it records the auto-join key, so the
                                                // auto-join block below skips this same occurrence
                                                // and does not open the meeting twice.
                                                if (!reminderNotifier.Show(meeting, start))
                                                {
                                                        var confirmed = new MeetingReminderDialog(this, meeting, start).ShowDialog();
                                                        if (confirmed == true && meeting.JoinUrl.Length > 0)
                                                        {
                                                                meeting.AutoJoinTriggered = true;
                                                                meeting.LastAutoJoinOccurrenceKey = occurrenceKey;
                                                                OpenMeeting(meeting.JoinUrl);
                                                        }
                                                }
                                        }

                                        // Any platform other than Zoom or Teams, including an
                                        // empty or unknown one, falls under the Google setting.
                                        bool enabled = meeting.Platform == "Zoom" ? store.Settings.ZoomAutoJoin :
                                                meeting.Platform == "Microsoft Teams" ? store.Settings.TeamsAutoJoin : store.Settings.GoogleAutoJoin;
                                        double seconds = (start - now).TotalSeconds;
                                        // With JoinAheadSeconds 60, a start 45 s away qualifies.
                                        // With a 90 s catch-up window, a start 100 s in the past
                                        // does not. The key check stops a second join for the same
                                        // occurrence.
                                        if (store.Settings.AutomaticJoining && enabled && meeting.AutoJoin && meeting.LastAutoJoinOccurrenceKey != occurrenceKey &&
                                                seconds <= store.Settings.JoinAheadSeconds && seconds >= -catchUpWindowSeconds && meeting.JoinUrl.Length > 0)
                                        {
                                                // Marked before the countdown, so dismissing the
                                                // dialog still counts as handled and the occurrence
                                                // is not offered again.
                                                meeting.AutoJoinTriggered = true;
                                                meeting.LastAutoJoinOccurrenceKey = occurrenceKey;
                                                changed = true;
                                                // The meeting opens only when the dialog returns
                                                // true; any other result leaves it closed.
                                                bool openNow = new JoinCountdownDialog(this, meeting, start, 10).ShowDialog() == true;
                                                if (openNow)
                                                {
                                                        OpenMeeting(meeting.JoinUrl);
                                                }
                                        }
                                }
                        }
                        // Saved once after the whole pass, not once per meeting.
                        if (changed) store.Save();
                }

                /// <summary>
                /// Runs an extra pass when the machine wakes up, so meetings that started during
                /// sleep are caught up at once rather than on the next timer tick.
                /// </summary>
                void SystemPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
                {
                        if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;
                        // BeginInvoke moves the pass onto the window's dispatcher thread, because
                        // SystemEvents can raise this event on another thread. The long gap since
                        // the last tick widens the catch-up window toward its 600 s cap.
                        Dispatcher.BeginInvoke(new Action(() => AutomationTick(this, EventArgs.Empty)));
                }

          /// <summary>
          /// Any value that is not an integer string falls back, including null, which
          /// Convert.ToString turns into an empty string. Example: "30" gives 30, "abc" gives
          /// fallback.
          /// </summary>
          static int ParseInt(object value, int fallback) { int n; return int.TryParse(Convert.ToString(value), out n) ? n : fallback; }

                /// <summary>
                /// Zoom and any unrecognised platform share the last tint.
                /// </summary>
                static Brush PlatformTint(string platform)
                {
                        if (platform == "Microsoft Teams") return Ui.Brush("#EEEAFB");
                        if (platform == "Google Meet") return Ui.Brush("#FFF4D6");
                        return Ui.Brush("#E8F2FF");
                }

                static DateTime StartOfWeek(DateTime value)
                {
                        // Weeks start on Monday. Sunday gives (7 + 0 - 1) % 7 = 6, so the date
                        // moves back six days; Monday gives 0. The time of day is dropped.
                        int offset = (7 + (int)value.DayOfWeek - (int)DayOfWeek.Monday) % 7;
                        return value.Date.AddDays(-offset);
                }

                static FrameworkElement SettingToggleRow(string label, Brush color, CheckBox toggle)
                {
                        var row = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
                        // The toggle is docked and added first, because a DockPanel's last child
                        // fills the remaining space, which here is the label side.
                        DockPanel.SetDock(toggle, Dock.Right);
                        row.Children.Add(toggle);
                        var left = new StackPanel { Orientation = Orientation.Horizontal };
                        left.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = color, Margin = new Thickness(0, 5, 10, 0) });
                        left.Children.Add(Ui.Text(label, 13, Ui.Ink, FontWeights.Normal));
                        row.Children.Add(left);
                        return row;
                }

                void JoinMeetingItem(MeetingItem meeting)
                {
                        // Null meetings and blank links are ignored.
                        if (meeting != null && !string.IsNullOrWhiteSpace(meeting.JoinUrl)) { OpenMeeting(meeting.JoinUrl); }
                }

                void WindowClosed(object sender, EventArgs e)
                {
                        // The save failure is swallowed so the timer, notifier and SDK are still
                        // released.
                        try { store.Save(); } catch { }
                        automationTimer.Stop();
                        reminderNotifier.Dispose();
                        zoomMeetingSdk.Dispose();
                        // Unhooks from the static SystemEvents event so it no longer calls into a
                        // closed window.
                        try { SystemEvents.PowerModeChanged -= SystemPowerModeChanged; } catch { }
                }

                private async void RefreshCalendarsClick(object sender, RoutedEventArgs e)
                {
                        // The view refreshes only after a successful sync. Failures are shown here
                        // because an async void handler has no caller to catch them.
                        try { await SyncConnectedCalendarsAsync(); RefreshCurrent(); }
                        catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message, "Refresh calendars", MessageBoxButton.OK, MessageBoxImage.Error); }
                }

                async Task SyncZoomInBackgroundAsync()
                {
                        // Awaits the Zoom sync and discards the returned item count.
                        await SyncZoomMeetingsAsync();
                }

                /// <summary>
                /// Fills zoomPanels with two cards. The two callbacks are passed to AutoJoinDialog
                /// so it can create a meeting in Zoom and then refresh.
                /// </summary>
                void ShowZoomPanels(Func<MeetingItem, Task<MeetingItem>> zoomRemoteCreate, Func<Task> zoomRefresh)
                {
                        // One status line shared by sign-in, sync, the open-app button and webinar
                        // creation. It is placed only in the first card, since an element can have
                        // one parent.
                        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, Text = "Upcoming Zoom mega meetings, meetings, and webinars appear after connection and synchronize quarterly." };
                        var signIn = Ui.PrimaryButton("Sign in with Zoom");
                        signIn.ToolTip = "Open Zoom sign-in in this window";
                        signIn.Click += async delegate {
                                // When already signed in, the same button disconnects instead of
                                // signing in.
                                if (zoomOAuth.IsSignedIn)
                                {
                                        var result = System.Windows.MessageBox.Show(this, "Disconnect this Zoom account from MeetingDesk?\n\nThe protected local sign-in token and locally synchronized Zoom rows will be removed. Meetings in Zoom will not be deleted.", "Disconnect Zoom", MessageBoxButton.YesNo, MessageBoxImage.Question);
                                        if (result != MessageBoxResult.Yes) return;
                                        zoomOAuth.DisconnectLocal();
                                        // Only rows whose Source marks them as synced from the
                                        // account, history or webinars are removed; Zoom meetings
                                        // from other sources stay.
                                        store.Meetings.RemoveAll(m => m.Source == "Zoom account" || m.Source == "Zoom history" || m.Source == "Zoom webinar");
                                        store.Save();
                                        // Rebuilds the view so the buttons reflect the new sign-in
                                        // state; sync.IsEnabled is set only when the panels are
                                        // built.
                                        ShowView("Zoom");
                                        return;
                                }
                                // Disabled during the attempt to block a second concurrent
                                // sign-in; the finally block re-enables it on every outcome.
                                signIn.IsEnabled = false;
                                status.Foreground = Ui.Blue;
                                // When Zoom is not configured, the help text is shown but
                                // ConnectAsync is still attempted.
                                status.Text = zoomOAuth.IsConfigured ? "Waiting for Zoom authorization…" : zoomOAuth.ConfigurationHelp;
                                try
                                {
                                        var me = await zoomOAuth.ConnectAsync(this);
                                        int imported = await SyncZoomMeetingsAsync();
                                        System.Windows.MessageBox.Show(this, $"Zoom is connected as {zoomOAuth.DisplayName}.\n\n{imported} meeting, history, and webinar item(s) synchronized.", "Zoom connected", MessageBoxButton.OK, MessageBoxImage.Information);
                                        ShowView("Zoom");
                                }
                                catch (OperationCanceledException)
                                {
                                        status.Foreground = Ui.Muted;
                                        status.Text = "Zoom sign-in was cancelled.";
                                }
                                catch (Exception ex)
                                {
                                        status.Foreground = Ui.Red;
                                        status.Text = "Zoom could not be connected.";
                                        System.Windows.MessageBox.Show(this, ex.Message, "Zoom sign-in", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                                finally { signIn.IsEnabled = true; }
                        };
                        var sync = Ui.SecondaryButton("Synchronize");
                        // Sync is available only if a sign-in existed when the panels were built.
                        sync.IsEnabled = zoomOAuth.IsSignedIn;
                        sync.Click += async delegate {
                                sync.IsEnabled = false;
                                status.Foreground = Ui.Blue;
                                status.Text = "Synchronizing upcoming Zoom meetings…";
                                try {
                                        int count = await SyncZoomMeetingsAsync();
                                        System.Windows.MessageBox.Show(this, count + " Zoom meeting, history, and webinar item(s) synchronized.", "Zoom", MessageBoxButton.OK, MessageBoxImage.Information);
                                        ShowView("Zoom");
                                } catch (Exception ex) { status.Foreground = Ui.Red; status.Text = "Zoom synchronization failed."; System.Windows.MessageBox.Show(this, ex.Message, "Zoom synchronization", MessageBoxButton.OK, MessageBoxImage.Error); }
                                finally { sync.IsEnabled = true; }
                        };
                        zoomPanels.Children.Add(ZoomSoftwarePanel(
                                "Zoom meetings",
                                "Open Zoom or the Zoom web portal, then paste the Zoom meeting link from your invitation.",
                                status,
                                Ui.SecondaryButton("Open Zoom app", delegate { status.Foreground = Ui.Blue; status.Text = "Zoom is opening in a separate MeetingDesk window. Sign in if requested."; OpenInternalSite(ZoomNewMeetingUrl, "Zoom Meeting"); }),
                                Ui.PrimaryButton("Create in Zoom", delegate { new AutoJoinDialog(this, store, "Zoom", OpenMeeting, zoomRemoteCreate, zoomRefresh).ShowDialog(); RefreshCurrent(); }),
                                signIn,
                                sync
                        ), 0, 0);
                        zoomPanels.Children.Add(ZoomSoftwarePanel(
                                "Create Zoom webinar",
                                SeriesControlInfo.ForService("Zoom") + " Webinar visibility, Q&A, practice limits, and recording settings still belong to the licensed host.",
                                null,
                                Ui.PrimaryButton("Create webinar", async delegate { await CreateZoomWebinarAsync(status); })
                        ), 0, 1);
                }

                private async void AddZoomMeetingClick(object sender, RoutedEventArgs e)
                {
                        await AddMeetingAsync("Zoom");
                }

                /// <summary>
                /// Builds a card with a title, description, wrapped buttons and, if given, the
                /// status line below them. Each button gets a right and bottom margin so wrapped
                /// rows stay spaced.
                /// </summary>
                static FrameworkElement ZoomSoftwarePanel(string title, string text, TextBlock status, params Button[] buttons)
                {
                        var content = new StackPanel();
                        content.Children.Add(Ui.Text(title, 15, Ui.Ink, FontWeights.SemiBold));
                        var description = Ui.Text(text, 12, Ui.Muted);
                        description.Margin = new Thickness(0, 4, 0, 10);
                        content.Children.Add(description);
                        var row = new WrapPanel();
                        foreach (var button in buttons)
                        {
                                button.Margin = new Thickness(0, 0, 8, 8);
                                row.Children.Add(button);
                        }
                        content.Children.Add(row);
                        if (status != null) content.Children.Add(status);
                        var card = Ui.Card(content);
                        card.Margin = new Thickness(0, 0, 7, 0);
                        return card;
                }

                /// <summary>
                /// Each control writes its value into store.Settings and saves immediately, so the
                /// next automation pass already uses it.
                /// </summary>
                FrameworkElement BuildSettingsView()
                {
                        var stack = new StackPanel();
                        stack.Children.Add(Ui.Header(Ui.Icons.Settings, Ui.Brush("#475569"), "Settings", "Reminders and automatic joining"));
                        var reminders = new StackPanel();
                        reminders.Children.Add(Ui.Text("Reminder lead time (minutes)", 13, Ui.Ink, FontWeights.SemiBold));
                        var reminderBox = SettingCombo(store.Settings.ReminderMinutes, "1", "5", "10", "15", "30", "60");
                        // An unparseable selection resets the lead time to 15 minutes.
                        reminderBox.SelectionChanged += delegate { store.Settings.ReminderMinutes = ParseInt(reminderBox.SelectedItem, 15); store.Save(); };
                        reminders.Children.Add(reminderBox);
                        var remindersCard = Ui.Card(reminders);
                        remindersCard.Margin = new Thickness(0, 20, 0, 14);
                        stack.Children.Add(remindersCard);

                        var joining = new StackPanel();
                        joining.Children.Add(Ui.Text("Automatic joining", 13, Ui.Ink, FontWeights.SemiBold));
                        var automatic = Ui.Toggle(store.Settings.AutomaticJoining, Ui.Blue);
                        // IsChecked == true treats the indeterminate (null) state as off.
                        automatic.Click += delegate { store.Settings.AutomaticJoining = automatic.IsChecked == true; store.Save(); };
                        joining.Children.Add(SettingToggleRow("Join meetings that have auto-join on", Ui.Ink, automatic));
                        joining.Children.Add(Ui.Text("Join ahead of the start (seconds)", 12, Ui.Ink));
                        var aheadBox = SettingCombo(store.Settings.JoinAheadSeconds, "0", "30", "60", "120", "300");
                        // An unparseable selection resets the join lead to 60 seconds.
                        aheadBox.SelectionChanged += delegate { store.Settings.JoinAheadSeconds = ParseInt(aheadBox.SelectedItem, 60); store.Save(); };
                        joining.Children.Add(aheadBox);
                        var zoom = Ui.Toggle(store.Settings.ZoomAutoJoin, Ui.Blue);
                        zoom.Click += delegate { store.Settings.ZoomAutoJoin = zoom.IsChecked == true; store.Save(); };
                        var teams = Ui.Toggle(store.Settings.TeamsAutoJoin, Ui.Teams);
                        teams.Click += delegate { store.Settings.TeamsAutoJoin = teams.IsChecked == true; store.Save(); };
                        var google = Ui.Toggle(store.Settings.GoogleAutoJoin, Ui.Meet);
                        google.Click += delegate { store.Settings.GoogleAutoJoin = google.IsChecked == true; store.Save(); };
                        joining.Children.Add(SettingToggleRow("Auto-join Zoom meetings", Ui.Blue, zoom));
                        joining.Children.Add(SettingToggleRow("Auto-join Microsoft Teams meetings", Ui.Teams, teams));
                        joining.Children.Add(SettingToggleRow("Auto-join Google Meet meetings", Ui.Meet, google));
                        stack.Children.Add(Ui.Card(joining));
                        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                }

                static ComboBox SettingCombo(int current, params object[] values)
                {
                        var box = Ui.Combo(values);
                        // Items are compared as strings. A stored value outside the presets, such
                        // as 45, is appended so it can still be shown as selected rather than
                        // leaving the box empty.
                        if (!box.Items.Contains(current.ToString())) box.Items.Add(current.ToString());
                        box.SelectedItem = current.ToString();
                        box.Margin = new Thickness(0, 6, 0, 10);
                        return box;
                }
        }

        // What MeetingDesk itself controls for a provider's meeting series.
        static class SeriesControlInfo
        {
                /// <summary>
                /// Builds the sentence shown on the webinar card for the given service name.
                /// </summary>
                public static string ForService(string service)
                {
                        return "MeetingDesk schedules " + service + " series with their title, start, duration, recurrence and end in your account.";
                }
        }
}
