/*
 * Three code-built WPF windows for auto-joining meetings: a picker for choosing or adding a
 * meeting, a countdown shown just before joining, and a plain reminder. AutoJoinDialog keeps the
 * selected platform string and uses it for colours, the link prompt, the Zoom passcode field and
 * the upcoming-list filter. Its schedule button either turns on AutoJoin for a listed meeting, or
 * runs the input through ScheduleDialog and, if asked, through the remote create callback before
 * adding the meeting to the shared store and saving. The countdown window ticks once per second
 * and closes itself with a true result at zero. Both small windows only report a true or false
 * result, and the caller decides what to do with it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MeetingDesk
{
    // Auto-join entry point. Pick an upcoming meeting (with its "auto-join"
    // toggle) or paste a meeting link to schedule it.
    public sealed class AutoJoinDialog : Window
    {
        /// <summary>
        /// This is the shared store for the app. The dialog changes meetings in it directly and
        /// calls Save after each change.
        /// </summary>
        private readonly AppStore store;
        /// <summary>
        /// This is the platform string from the calling tab. Code here compares it with "Zoom",
        /// "Teams", "Google Meet" and, in Accent, "Microsoft Teams".
        /// </summary>
        private readonly string platform;
        private readonly TextBox linkBox;
        /// <summary>
        /// This stays null unless the platform is exactly "Zoom", so every read checks it for null
        /// first.
        /// </summary>
        private readonly TextBox passcodeBox;
        private readonly ListBox upcomingList;
        /// <summary>
        /// This receives the resolved link. The dialog stays open after calling it.
        /// </summary>
        private readonly Action<string> openMeeting;
        /// <summary>
        /// This is optional. When it is null, asking ScheduleDialog to create the meeting in the
        /// provider account makes the schedule handler throw, and that error is shown to the user.
        /// </summary>
        private readonly Func<MeetingItem, Task<MeetingItem>> remoteCreate;
        /// <summary>
        /// This is optional. When it is null, Refresh only rebuilds the list from the local store.
        /// </summary>
        private readonly Func<Task> remoteRefresh;

        public AutoJoinDialog(Window owner, AppStore appStore, string selectedPlatform, Action<string> openAction, Func<MeetingItem, Task<MeetingItem>> remoteCreateAction = null, Func<Task> remoteRefreshAction = null)
        {
            Owner = owner;
            store = appStore;
            platform = selectedPlatform;
            openMeeting = openAction;
            remoteCreate = remoteCreateAction;
            remoteRefresh = remoteRefreshAction;
            Title = "Auto join meeting";
            Width = 590;
            Height = 740;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");

            // The footer is docked to the bottom and added first, so the body added last fills the
            // remaining space.
            DockPanel root = new DockPanel();

            Border footer = new Border
            {
                BorderBrush = Ui.Border,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 14, 16, 14)
            };
            DockPanel.SetDock(footer, Dock.Bottom);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // The accent colours come from the platform, which is why the platform is assigned
            // above before any button is built.
            Button schedule = Ui.Button("Schedule auto-join", Accent(), AccentForeground(), 150);
            Button joinNow = Ui.SecondaryButton("Join now", 90);
            Button cancel = Ui.SecondaryButton("Cancel", 80);
            joinNow.Margin = new Thickness(10, 0, 0, 0);
            cancel.Margin = new Thickness(10, 0, 0, 0);
            buttons.Children.Add(schedule);
            buttons.Children.Add(joinNow);
            buttons.Children.Add(cancel);
            footer.Child = buttons;
            root.Children.Add(footer);

            StackPanel body = new StackPanel { Margin = new Thickness(24) };
            StackPanel title = new StackPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(Ui.IconBadge(Ui.Icons.Lightning, Accent(), AccentForeground(), 42));
            StackPanel titleText = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            titleText.Children.Add(Ui.Text("Auto join a meeting", 22, Ui.Ink, FontWeights.SemiBold));
            TextBlock prompt = Ui.Text("MeetingDesk opens the meeting for you at its start time. Keep the app running — minimised is fine.", 12, Ui.Muted, FontWeights.Normal);
            prompt.Width = 440;
            titleText.Children.Add(prompt);
            title.Children.Add(titleText);
            body.Children.Add(title);

            DockPanel listHeader = new DockPanel { Margin = new Thickness(0, 20, 0, 8) };
            Button refresh = Ui.ButtonWithIcon(Ui.Icons.Refresh, "Refresh", Brushes.White, Ui.Ink, 98);
            DockPanel.SetDock(refresh, Dock.Right);
            listHeader.Children.Add(refresh);
            listHeader.Children.Add(Ui.Text("Your upcoming meetings", 13, Ui.Ink, FontWeights.SemiBold));
            body.Children.Add(listHeader);
            upcomingList = new ListBox { Height = 92, BorderBrush = Ui.Border, BorderThickness = new Thickness(1), Padding = new Thickness(8) };
            body.Children.Add(upcomingList);

            TextBlock divider = Ui.Text("or add by link", 11, Ui.Muted, FontWeights.Normal);
            divider.TextAlignment = TextAlignment.Center;
            divider.Margin = new Thickness(0, 18, 0, 12);
            body.Children.Add(divider);

            body.Children.Add(Ui.Text(LinkPrompt(), 12, Ui.Ink, FontWeights.Normal));
            linkBox = Ui.TextBox("", "Paste a meeting link");
            linkBox.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(linkBox);
            if (platform == "Zoom")
            {
                TextBlock passcodeLabel = Ui.Text("Passcode (optional)", 12, Ui.Ink, FontWeights.Normal);
                passcodeLabel.Margin = new Thickness(0, 12, 0, 6);
                body.Children.Add(passcodeLabel);
                passcodeBox = Ui.TextBox("", "Optional Zoom passcode");
                passcodeBox.Width = 200;
                passcodeBox.HorizontalAlignment = HorizontalAlignment.Left;
                body.Children.Add(passcodeBox);
            }

            root.Children.Add(body);
            Content = root;

            // The button is disabled while the remote refresh runs so it cannot overlap itself. If
            // the refresh throws, the list rebuild is skipped, and finally re-enables the button
            // either way.
            refresh.Click += async delegate
            {
                refresh.IsEnabled = false;
                try { if (remoteRefresh != null) await remoteRefresh(); RefreshList(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Refresh meetings", MessageBoxButton.OK, MessageBoxImage.Error); }
                finally { refresh.IsEnabled = true; }
            };
            // Setting DialogResult closes the window. WPF only allows this when the window was
            // opened with ShowDialog.
            cancel.Click += delegate { DialogResult = false; };
            joinNow.Click += delegate
            {
                // Typed text wins over a list selection. An empty result means neither gave a
                // link.
                string link = SelectedOrTypedLink();
                if (link.Length == 0)
                {
                    MessageBox.Show(this, "Pick a meeting or paste a link first.", "MeetingDesk", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The dialog stays open, so the user can still schedule after joining.
                openMeeting(link);
            };
            schedule.Click += async delegate
            {
                string typed = linkBox.Text.Trim();
                ListBoxItem chosenItem = upcomingList.SelectedItem as ListBoxItem;
                MeetingItem chosenFromList = chosenItem == null ? null : chosenItem.Tag as MeetingItem;

                // A meeting selected from the upcoming list already knows its
                // date — just make sure it auto-joins, exactly like the
                // per-row toggle.
                if (typed.Length == 0 && chosenFromList != null)
                {
                    chosenFromList.AutoJoin = true;
                    store.Save();
                    RefreshList();
                    MessageBox.Show(this, "Auto-join is enabled for “" + chosenFromList.Title + "”. Keep MeetingDesk running — minimised is fine.", "Auto-join enabled", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // With typed text, ScheduleDialog receives the resolved link (a bare Zoom ID is
                // already expanded), a "<platform> meeting" title and false for the provider
                // option. With nothing typed or selected, it opens blank with null for that
                // option.
                string prefilled = typed.Length == 0 ? "" : SelectedOrTypedLink();
                string defaultTitle = typed.Length == 0 ? "" : platform + " meeting";
                bool? createInProvider = typed.Length == 0 ? null : false;
                ScheduleDialog dialog = new ScheduleDialog(this, platform, null, prefilled, true, createInProvider, passcodeBox == null ? "" : passcodeBox.Text.Trim(), defaultTitle);
                // If ScheduleDialog is cancelled, nothing is created or saved.
                if (dialog.ShowDialog() != true) return;
                try
                {
                    MeetingItem meeting = dialog.ResultMeeting;
                    meeting.AutoJoin = true;
                    // The remote call replaces the meeting with the object it returns. AutoJoin is
                    // set again on that returned object because it is the one that gets stored.
                    if (dialog.CreateInProviderAccount)
                    {
                        if (remoteCreate == null) throw new InvalidOperationException("Connect the provider account first, or clear the provider-account option.");
                        meeting = await remoteCreate(meeting);
                        meeting.AutoJoin = true;
                    }
                    // The meeting is only added after every earlier step succeeded. A missing
                    // callback or a remote failure jumps to the catch, so nothing is stored.
                    store.Meetings.Add(meeting);
                    store.Save();
                    RefreshList();
                }
                catch (Exception error)
                {
                    MessageBox.Show(this, error.Message, "Schedule auto-join", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            // This fills the list once at startup. It runs after linkBox and upcomingList exist.
            RefreshList();
        }

        /// <summary>
        /// This rebuilds the list from scratch from the store each time, so the previous selection
        /// is lost.
        /// </summary>
        private void RefreshList()
        {
            upcomingList.Items.Clear();
            // Stored meetings use "Microsoft Teams" while the tab passes "Teams". Other platform
            // names are compared as they are.
            string normalized = platform == "Teams" ? "Microsoft Teams" : platform;
            DateTime now = DateTime.Now;
            // Only meetings for this platform that have a next occurrence after now are kept. They
            // are ordered by that occurrence and cut to 12, so 15 matches would show the 12
            // earliest.
            var upcoming = store.Meetings.Where(delegate(MeetingItem m)
            {
                return m.Platform == normalized && m.GetNextOccurrence(now).HasValue;
            }).OrderBy(delegate(MeetingItem m)
            {
                return m.GetNextOccurrence(now).Value;
            }).Take(12).ToList();
            if (upcoming.Count == 0)
            {
                // A plain string row is not a ListBoxItem, so selecting it reads as no selection
                // in the schedule handler and in SelectedOrTypedLink.
                upcomingList.Items.Add("Sign in on the " + platform + " tab to pick from your calendar.\nYou can still add a meeting by link below.");
                return;
            }
            foreach (MeetingItem item in upcoming)
            {
                DockPanel row = new DockPanel();
                // The toggle is created with the current value before its handlers are attached,
                // so building the row does not trigger a save.
                CheckBox toggle = Ui.Toggle(item.AutoJoin, Accent());
                toggle.ToolTip = "Auto-join this meeting";
                DockPanel.SetDock(toggle, Dock.Right);
                row.Children.Add(toggle);
                StackPanel text = new StackPanel();
                text.Children.Add(Ui.Text(item.Title, 12, Ui.Ink, FontWeights.SemiBold));
                text.Children.Add(Ui.Text((item.GetNextOccurrence(now) ?? item.Start).ToString("ddd, MMM d  HH:mm"), 11, Ui.Muted, FontWeights.Normal));
                row.Children.Add(text);
                // Each toggle change writes through to the meeting and saves at once, without the
                // schedule button.
                toggle.Checked += delegate { item.AutoJoin = true; store.Save(); };
                toggle.Unchecked += delegate { item.AutoJoin = false; store.Save(); };
                // Tag carries the MeetingItem, and the schedule handler and SelectedOrTypedLink
                // read it back from there.
                ListBoxItem listItem = new ListBoxItem { Content = row, Tag = item, Padding = new Thickness(6) };
                upcomingList.Items.Add(listItem);
            }
        }

        /// <summary>
        /// This checks the trimmed typed text first, then the JoinUrl of the selected row, and
        /// returns "" when neither exists.
        /// </summary>
        private string SelectedOrTypedLink()
        {
            string typed = linkBox.Text.Trim();
            if (typed.Length > 0)
            {
                // A bare Zoom meeting ID is accepted too, mapped to the
                // https://zoom.us/j/<id> invite link (optional passcode).
                if (platform == "Zoom")
                {
                    // Spaces inside the ID are removed. Because the text was trimmed and is
                    // non-empty, the digits string is never empty. For example, "123 456 7890"
                    // becomes "1234567890" on the zoom.us /j/ path.
                    string digits = typed.Replace(" ", "");
                    if (digits.All(char.IsDigit))
                    {
                        string built = "https://zoom.us/j/" + digits;
                        // The passcode is percent-escaped before it goes into the pwd query value,
                        // so spaces or symbols in it do not break the link.
                        if (passcodeBox != null && passcodeBox.Text.Trim().Length > 0)
                            built += "?pwd=" + Uri.EscapeDataString(passcodeBox.Text.Trim());
                        return built;
                    }
                }
                // For other platforms, or for text with non-digit characters, the trimmed text is
                // passed through unchanged.
                return typed;
            }
            ListBoxItem item = upcomingList.SelectedItem as ListBoxItem;
            MeetingItem meeting = item == null ? null : item.Tag as MeetingItem;
            return meeting == null ? "" : meeting.JoinUrl;
        }

        private Brush Accent()
        {
            // Both spellings of Teams get the Teams colour. Every other value, Zoom included, gets
            // blue.
            if (platform == "Teams" || platform == "Microsoft Teams") return Ui.Teams;
            if (platform == "Google Meet") return Ui.Meet;
            return Ui.Blue;
        }

        private Brush AccentForeground()
        {
            // Google Meet's accent uses dark text, and every other platform uses white.
            return platform == "Google Meet" ? Ui.Ink : Brushes.White;
        }

        private string LinkPrompt()
        {
            // Only the exact "Google Meet" and "Teams" values have their own prompts. Any other
            // value falls through to the Zoom text.
            if (platform == "Google Meet") return "Paste a Meet link, or type the code (abc-defg-hij)";
            if (platform == "Teams") return "Paste a Teams meeting link (teams.microsoft.com or teams.live.com)";
            return "Paste a Zoom invite link, or type the 9–11 digit meeting ID";
        }
    }

    // The final countdown nudge before an auto-join: shows the meeting and a
    // countdown, then joins on its own. Joining earlier is fine.
    public sealed class JoinCountdownDialog : Window
    {
        /// <summary>
        /// This drives the countdown from the UI thread, so its Tick handler can update controls
        /// and set DialogResult directly.
        /// </summary>
        private readonly DispatcherTimer timer;
        private readonly TextBlock countdown;
        /// <summary>
        /// This holds the seconds still left and goes down by one on each tick.
        /// </summary>
        private int seconds;

        public JoinCountdownDialog(Window owner, MeetingItem meeting, DateTime occurrenceStart, int countdownSeconds)
        {
            Owner = owner;
            Title = "Meeting starting";
            Width = 470;
            Height = 285;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            // The window stays above other windows so the countdown is seen even while the app is
            // minimised.
            Topmost = true;
            // Short or invalid values are raised to a floor of five. For example, 0 or -3 both
            // become 5.
            seconds = Math.Max(5, countdownSeconds);

            // This matches the stored "Microsoft Teams" name, not the tab's "Teams" spelling.
            Brush accent = meeting.Platform == "Microsoft Teams" ? Ui.Teams : meeting.Platform == "Google Meet" ? Ui.Meet : Ui.Blue;
            Brush accentFore = meeting.Platform == "Google Meet" ? Ui.Ink : Brushes.White;

            DockPanel root = new DockPanel();

            Border footer = new Border
            {
                BorderBrush = Ui.Border,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 14, 16, 14)
            };
            DockPanel.SetDock(footer, Dock.Bottom);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button skip = Ui.SecondaryButton("Skip", 84);
            Button joinNow = Ui.Button("Join now", accent, accentFore, 104);
            joinNow.Margin = new Thickness(10, 0, 0, 0);
            buttons.Children.Add(skip);
            buttons.Children.Add(joinNow);
            footer.Child = buttons;
            root.Children.Add(footer);

            StackPanel body = new StackPanel { Margin = new Thickness(28, 24, 28, 18) };
            body.Children.Add(Ui.IconBadge(Ui.Icons.Lightning, accent, accentFore, 44));
            TextBlock titleText = Ui.Text(meeting.Title, 21, Ui.Ink, FontWeights.SemiBold);
            titleText.Margin = new Thickness(0, 15, 0, 5);
            body.Children.Add(titleText);
            body.Children.Add(Ui.Text(meeting.Platform + " · " + occurrenceStart.ToString("ddd, MMM d  HH:mm"), 12, Ui.Muted, FontWeights.Normal));
            countdown = Ui.Text("Joining automatically in " + seconds + " seconds…", 13, Ui.Ink, FontWeights.SemiBold);
            countdown.Margin = new Thickness(0, 18, 0, 0);
            body.Children.Add(countdown);
            root.Children.Add(body);
            Content = root;

            // With seconds at 5, ticks show 4, 3, 2 and 1. The fifth tick stops the timer and
            // closes with true about five seconds after Loaded.
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += delegate
            {
                seconds--;
                if (seconds <= 0)
                {
                    timer.Stop();
                    DialogResult = true;
                }
                else
                {
                    countdown.Text = "Joining automatically in " + seconds + " seconds…";
                }
            };
            // The timer starts on Loaded, so the countdown begins only once the window is shown.
            Loaded += delegate { timer.Start(); };
            // Stopping on Closed covers closing from the title bar, where ShowDialog returns
            // false, so no tick runs after the window is gone.
            Closed += delegate { timer.Stop(); };
            // Both buttons stop the timer before setting the result, so a pending tick cannot
            // close the window a second time.
            skip.Click += delegate { timer.Stop(); DialogResult = false; };
            joinNow.Click += delegate { timer.Stop(); DialogResult = true; };
        }
    }

    // A calm nudge for meetings auto-join wasn't switched on for; lets the
    // user jump straight in; dismissing just closes it.
    public sealed class MeetingReminderDialog : Window
    {
        /// <summary>
        /// The caller decides what happens from ShowDialog: Join now gives true, while Dismiss or
        /// closing the window gives false.
        /// </summary>
        public MeetingReminderDialog(Window owner, MeetingItem meeting, DateTime occurrenceStart)
        {
            Owner = owner;
            Title = "Upcoming meeting";
            Width = 460;
            Height = 255;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            Topmost = true;

            Brush accent = meeting.Platform == "Microsoft Teams" ? Ui.Teams : meeting.Platform == "Google Meet" ? Ui.Meet : Ui.Blue;
            Brush accentFore = meeting.Platform == "Google Meet" ? Ui.Ink : Brushes.White;

            DockPanel root = new DockPanel();

            Border footer = new Border
            {
                BorderBrush = Ui.Border,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 14, 16, 14)
            };
            DockPanel.SetDock(footer, Dock.Bottom);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button dismiss = Ui.SecondaryButton("Dismiss", 90);
            Button joinNow = Ui.Button("Join now", accent, accentFore, 104);
            joinNow.Margin = new Thickness(10, 0, 0, 0);
            buttons.Children.Add(dismiss);
            buttons.Children.Add(joinNow);
            footer.Child = buttons;
            root.Children.Add(footer);

            StackPanel body = new StackPanel { Margin = new Thickness(28, 24, 28, 18) };
            body.Children.Add(Ui.IconBadge(Ui.Icons.Clock, accent, accentFore, 42));
            TextBlock titleText = Ui.Text(meeting.Title, 21, Ui.Ink, FontWeights.SemiBold);
            titleText.Margin = new Thickness(0, 14, 0, 5);
            body.Children.Add(titleText);
            // Only the clock time of the occurrence is shown here, unlike the countdown window,
            // which also shows the day.
            body.Children.Add(Ui.Text("Starts at " + occurrenceStart.ToString("HH:mm") + " · " + meeting.Platform, 13, Ui.Muted, FontWeights.Normal));
            root.Children.Add(body);
            Content = root;

            dismiss.Click += delegate { DialogResult = false; };
            joinNow.Click += delegate { DialogResult = true; };
        }
    }
}
