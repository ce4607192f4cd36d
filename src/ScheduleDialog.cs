/*
 * Builds a modal WPF window for creating or editing a meeting, and turns the user's choices into a
 * new MeetingItem when Save passes validation. The constructor builds the whole layout in code,
 * wires the change handlers, and then fills the fields from an existing meeting or from the
 * initial values passed in. RebuildProviderPanel swaps the account-specific controls whenever the
 * platform changes, so the provider fields can be replaced or set to null at any time. SaveClick
 * reads every control, runs its checks in a fixed order, and only then sets ResultMeeting and a
 * true DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeetingDesk
{
    /// <summary>
    /// A caller reads ResultMeeting and CreateInProviderAccount after the dialog closes;
    /// ResultMeeting is only assigned when every check in SaveClick passes.
    /// </summary>
    public sealed class ScheduleDialog : Window
    {
        private readonly TextBox titleBox;
        private readonly TextBox linkBox;
        private readonly ComboBox platformBox;
        private readonly DatePicker datePicker;
        private readonly ComboBox timeBox;
        private readonly ComboBox durationBox;
        private readonly CheckBox repeatBox;
        private readonly ComboBox frequencyBox;
        private readonly ComboBox repeatIntervalBox;
        private readonly ComboBox repeatEndModeBox;
        private readonly ComboBox repeatCountBox;
        private readonly DatePicker repeatEndDatePicker;
        private readonly CheckBox autoJoinBox;
        private readonly StackPanel providerPanel;
        private readonly StackPanel repeatPanel;
        /// <summary>
        /// Null means a new meeting. When it is set, the dialog locks the platform and keeps its
        /// Id, provider ids, kind and source on save.
        /// </summary>
        private readonly MeetingItem existingMeeting;
        /// <summary>
        /// These three fields are not readonly because RebuildProviderPanel replaces them on every
        /// platform change. The two Zoom fields are null for any other platform, so every use
        /// checks for null first.
        /// </summary>
        private CheckBox providerAccountBox;
        private CheckBox zoomPmiBox;
        private TextBox zoomPasscodeBox;
        public MeetingItem ResultMeeting { get; private set; }
        /// <summary>
        /// Assigned at the start of each save attempt, before any check runs, so it reflects the
        /// latest click even if that attempt is then rejected.
        /// </summary>
        public bool CreateInProviderAccount { get; private set; }

        /// <summary>
        /// The initial* arguments apply only when existing is null; an existing meeting's own
        /// values take their place. A null initialCreateInProviderAccount keeps the provider
        /// checkbox's default checked state.
        /// </summary>
        public ScheduleDialog(Window owner, string selectedPlatform, MeetingItem existing = null, string initialJoinUrl = "", bool initialAutoJoin = false, bool? initialCreateInProviderAccount = null, string initialZoomPasscode = "", string initialTitle = "")
        {
            existingMeeting = existing;
            Owner = owner;
            Title = existing == null ? "Schedule a meeting" : "Edit meeting";
            Width = 620;
            Height = 820;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");

            DockPanel root = new DockPanel();
            Border footer = new Border { BorderBrush = Ui.Border, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 14, 16, 14) };
            // The footer is docked first, and the scroll viewer is added last at the end of the
            // constructor. With the DockPanel's default last-child fill, the content scrolls while
            // Save and Cancel stay visible.
            DockPanel.SetDock(footer, Dock.Bottom);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button save = Ui.Button("Save", Ui.Blue, Brushes.White, 98);
            Button cancel = Ui.SecondaryButton("Cancel", 96); cancel.Margin = new Thickness(10,0,0,0);
            buttons.Children.Add(save); buttons.Children.Add(cancel); footer.Child = buttons; root.Children.Add(footer);

            ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel content = new StackPanel { Margin = new Thickness(24, 18, 24, 24) };
            content.Children.Add(Ui.Text("Schedule a meeting", 22, Ui.Ink, FontWeights.SemiBold));
            TextBlock sub = Ui.Text("MeetingDesk reminds you and can join for you at the start time.", 13, Ui.Muted, FontWeights.Normal);
            sub.Margin = new Thickness(0,4,0,16); content.Children.Add(sub);

            Grid primary = new Grid(); primary.ColumnDefinitions.Add(new ColumnDefinition()); primary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) }); primary.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel titleStack = new StackPanel(); titleStack.Children.Add(FieldLabel("Title"));
            titleBox = Ui.TextBox("", "Meeting title"); titleStack.Children.Add(titleBox); Grid.SetColumn(titleStack, 0); primary.Children.Add(titleStack);
            StackPanel platformStack = new StackPanel(); platformStack.Children.Add(FieldLabel("Platform"));
            // NormalizePlatform maps the incoming name onto one of the three combo strings, so the
            // selection always matches an item. The platform handler is not attached yet, so this
            // assignment does not rebuild the provider panel.
            platformBox = Ui.Combo("Zoom", "Microsoft Teams", "Google Meet"); platformBox.SelectedItem = NormalizePlatform(selectedPlatform); platformStack.Children.Add(platformBox); Grid.SetColumn(platformStack, 2); primary.Children.Add(platformStack);
            content.Children.Add(primary);

            providerPanel = new StackPanel { Margin = new Thickness(0,16,0,0) };
            content.Children.Add(providerPanel);

            StackPanel linkStack = new StackPanel { Margin = new Thickness(0,14,0,0) };
            linkStack.Children.Add(FieldLabel("Meeting link or ID"));
            linkBox = Ui.TextBox("", "Optional invite link used by reminders and auto-join"); linkStack.Children.Add(linkBox);
            TextBlock linkHint = Ui.Text("Required for automatic joining when saving locally. Connected provider accounts generate the join link automatically.", 11, Ui.Muted, FontWeights.Normal);
            linkHint.Margin = new Thickness(0,5,0,0); linkStack.Children.Add(linkHint); content.Children.Add(linkStack);

            Grid schedule = new Grid { Margin = new Thickness(0,14,0,0) };
            schedule.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
            schedule.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            schedule.ColumnDefinitions.Add(new ColumnDefinition());
            schedule.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            schedule.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8, GridUnitType.Star) });
            StackPanel dateStack = new StackPanel(); dateStack.Children.Add(FieldLabel("Date"));
            datePicker = new DatePicker { Height = 36, SelectedDate = DateTime.Today, BorderBrush = Ui.Border }; dateStack.Children.Add(datePicker); Grid.SetColumn(dateStack, 0); schedule.Children.Add(dateStack);
            StackPanel timeStack = new StackPanel(); timeStack.Children.Add(FieldLabel("Start time"));
            // Produces 96 entries, from 00:00 to 23:45 in 15-minute steps. The fixed date is only
            // used to format the hour and minute.
            List<object> times = new List<object>(); for (int hour = 0; hour < 24; hour++) for (int minute = 0; minute < 60; minute += 15) times.Add(new DateTime(2000,1,1,hour,minute,0).ToString("HH:mm"));
            // Preselects the next whole hour: at 14:37 this is "15:00". After 23:00 it wraps to
            // "00:00" while the date picker stays on today. The list holds every HH:00 value, so
            // the selection always matches.
            timeBox = Ui.Combo(times.ToArray()); timeBox.SelectedItem = DateTime.Now.AddHours(1).ToString("HH:00"); timeStack.Children.Add(timeBox); Grid.SetColumn(timeStack, 2); schedule.Children.Add(timeStack);
            StackPanel durationStack = new StackPanel(); durationStack.Children.Add(FieldLabel("Duration"));
            durationBox = Ui.Combo("15 min", "30 min", "45 min", "60 min", "90 min", "120 min"); durationBox.SelectedItem = "30 min"; durationStack.Children.Add(durationBox); Grid.SetColumn(durationStack, 4); schedule.Children.Add(durationStack);
            content.Children.Add(schedule);

            repeatBox = new CheckBox { Content = "Repeat this meeting", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,18,0,8) }; content.Children.Add(repeatBox);
            repeatPanel = new StackPanel();
            // The card starts collapsed and is shown or hidden by the repeat checkbox handlers
            // below.
            Border repeatCard = Ui.Card(repeatPanel); repeatCard.Margin = new Thickness(0,0,0,10); repeatCard.Visibility = Visibility.Collapsed;
            repeatPanel.Children.Add(FieldLabel("Frequency"));
            frequencyBox = Ui.Combo("Daily", "Weekly", "Monthly"); frequencyBox.SelectedItem = "Weekly"; repeatPanel.Children.Add(frequencyBox);
            Grid repeatLimits = new Grid { Margin = new Thickness(0,12,0,0) };
            repeatLimits.ColumnDefinitions.Add(new ColumnDefinition());
            repeatLimits.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            repeatLimits.ColumnDefinitions.Add(new ColumnDefinition());
            repeatLimits.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            repeatLimits.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel intervalStack = new StackPanel(); intervalStack.Children.Add(FieldLabel("Every"));
            repeatIntervalBox = Ui.Combo("1", "2", "3", "4", "5", "6", "8", "10", "12"); repeatIntervalBox.SelectedItem = "1"; intervalStack.Children.Add(repeatIntervalBox); Grid.SetColumn(intervalStack, 0); repeatLimits.Children.Add(intervalStack);
            StackPanel endModeStack = new StackPanel(); endModeStack.Children.Add(FieldLabel("Ends"));
            repeatEndModeBox = Ui.Combo("After occurrences", "On date"); repeatEndModeBox.SelectedItem = "After occurrences"; endModeStack.Children.Add(repeatEndModeBox); Grid.SetColumn(endModeStack, 2); repeatLimits.Children.Add(endModeStack);
            StackPanel countStack = new StackPanel(); countStack.Children.Add(FieldLabel("Occurrences"));
            repeatCountBox = Ui.Combo("2", "3", "5", "10", "15", "20", "30", "50"); repeatCountBox.SelectedItem = "10"; countStack.Children.Add(repeatCountBox); Grid.SetColumn(countStack, 4); repeatLimits.Children.Add(countStack);
            repeatPanel.Children.Add(repeatLimits);
            repeatEndDatePicker = new DatePicker { Height = 36, SelectedDate = DateTime.Today.AddMonths(1), BorderBrush = Ui.Border, Margin = new Thickness(0,12,0,0), Visibility = Visibility.Collapsed };
            repeatPanel.Children.Add(repeatEndDatePicker);
            // Ending "On date" hides the occurrence count and shows the end-date picker, and the
            // reverse for "After occurrences". The hidden control keeps its value.
            repeatEndModeBox.SelectionChanged += delegate { bool endsOnDate = Convert.ToString(repeatEndModeBox.SelectedItem) == "On date"; countStack.Visibility = endsOnDate ? Visibility.Collapsed : Visibility.Visible; repeatEndDatePicker.Visibility = endsOnDate ? Visibility.Visible : Visibility.Collapsed; };
            content.Children.Add(repeatCard);

            repeatBox.Checked += delegate { repeatCard.Visibility = Visibility.Visible; };
            repeatBox.Unchecked += delegate { repeatCard.Visibility = Visibility.Collapsed; };

            autoJoinBox = new CheckBox { Content = "Auto-join", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,12,0,3) }; content.Children.Add(autoJoinBox);
            TextBlock autoHint = Ui.Text("Join automatically at the scheduled time. Keep MeetingDesk running.", 12, Ui.Muted, FontWeights.Normal); autoHint.Margin = new Thickness(20,0,0,0); content.Children.Add(autoHint);

            // Registered before the edit branch, so setting the platform there rebuilds the panel
            // and recolors Save. Save is blue for Zoom, a Teams color for Teams, and a Meet color
            // with dark text for Meet.
            platformBox.SelectionChanged += delegate { RebuildProviderPanel(); string platform = Convert.ToString(platformBox.SelectedItem); save.Background = platform == "Microsoft Teams" ? Ui.Teams : (platform == "Google Meet" ? Ui.Meet : Ui.Blue); save.BorderBrush = save.Background; save.Foreground = platform == "Google Meet" ? Ui.Ink : Brushes.White; };
            // Needed once by hand because the platform was chosen before the handler existed. The
            // provider fields must exist before the branches below fill them.
            RebuildProviderPanel();
            if (existingMeeting != null)
            {
                titleBox.Text = existingMeeting.Title ?? "";
                linkBox.Text = existingMeeting.JoinUrl ?? "";
                platformBox.SelectedItem = NormalizePlatform(existingMeeting.Platform);
                // The platform cannot be changed when editing, so the provider controls filled
                // below stay in place.
                platformBox.IsEnabled = false;
                datePicker.SelectedDate = existingMeeting.Start.Date;
                string time = existingMeeting.Start.ToString("HH:mm");
                // A start time off the 15-minute grid, such as 09:10, is added to the end of the
                // list so it can be selected.
                if (!timeBox.Items.Contains(time)) timeBox.Items.Add(time);
                timeBox.SelectedItem = time;
                string duration = existingMeeting.DurationMinutes + " min";
                // Durations not offered, such as 25, are added as "25 min" in the same format
                // SaveClick splits on.
                if (!durationBox.Items.Contains(duration)) durationBox.Items.Add(duration);
                durationBox.SelectedItem = duration;
                // Any non-blank value other than "Does not repeat" checks the box, and the Checked
                // handler then shows the recurrence card.
                repeatBox.IsChecked = existingMeeting.Repeat != "Does not repeat" && !String.IsNullOrWhiteSpace(existingMeeting.Repeat);
                // An unknown value still leaves the box checked but shows "Weekly" as the
                // frequency.
                frequencyBox.SelectedItem = existingMeeting.Repeat == "Daily" || existingMeeting.Repeat == "Weekly" || existingMeeting.Repeat == "Monthly" ? existingMeeting.Repeat : "Weekly";
                // Math.Max turns a stored 0 or negative interval into 1. If nothing is selected
                // after the assignment, the value is added to the list and selected.
                repeatIntervalBox.SelectedItem = Math.Max(1, existingMeeting.RepeatInterval).ToString();
                if (repeatIntervalBox.SelectedItem == null) { repeatIntervalBox.Items.Add(Math.Max(1, existingMeeting.RepeatInterval).ToString()); repeatIntervalBox.SelectedItem = Math.Max(1, existingMeeting.RepeatInterval).ToString(); }
                repeatCountBox.SelectedItem = Math.Max(1, existingMeeting.RepeatCount).ToString();
                if (repeatCountBox.SelectedItem == null) { repeatCountBox.Items.Add(Math.Max(1, existingMeeting.RepeatCount).ToString()); repeatCountBox.SelectedItem = Math.Max(1, existingMeeting.RepeatCount).ToString(); }
                // A RepeatEndDate above DateTime.MinValue marks a recurrence that ends on a date.
                // Changing the end mode runs its handler, which swaps the count for the date
                // picker.
                if (existingMeeting.RepeatEndDate > DateTime.MinValue) { repeatEndModeBox.SelectedItem = "On date"; repeatEndDatePicker.SelectedDate = existingMeeting.RepeatEndDate.Date; }
                autoJoinBox.IsChecked = existingMeeting.AutoJoin;
                // The provider checkbox was recreated as checked by the rebuild, so it is reset
                // here: checked only when the meeting already has a provider id.
                if (providerAccountBox != null) providerAccountBox.IsChecked = !String.IsNullOrWhiteSpace(existingMeeting.ProviderId);
                if (zoomPmiBox != null) zoomPmiBox.IsChecked = existingMeeting.ZoomUsePmi;
                if (zoomPasscodeBox != null) zoomPasscodeBox.Text = existingMeeting.ZoomPasscode ?? "";
            }
            else
            {
                titleBox.Text = initialTitle ?? "";
                linkBox.Text = initialJoinUrl ?? "";
                autoJoinBox.IsChecked = initialAutoJoin;
                // Only an explicit value overrides the default checked state that
                // RebuildProviderPanel gives the box.
                if (providerAccountBox != null && initialCreateInProviderAccount.HasValue) providerAccountBox.IsChecked = initialCreateInProviderAccount.Value;
                if (zoomPasscodeBox != null) zoomPasscodeBox.Text = initialZoomPasscode ?? "";
            }
            // Repeats the handler's coloring because, for a new meeting, the platform handler
            // never fired.
            string startingPlatform = Convert.ToString(platformBox.SelectedItem); save.Background = startingPlatform == "Microsoft Teams" ? Ui.Teams : (startingPlatform == "Google Meet" ? Ui.Meet : Ui.Blue); save.BorderBrush = save.Background; save.Foreground = startingPlatform == "Google Meet" ? Ui.Ink : Brushes.White;
            scroll.Content = content; root.Children.Add(scroll); Content = root;

            // Setting DialogResult closes a window shown with ShowDialog and returns the value to
            // the caller.
            cancel.Click += delegate { DialogResult = false; };
            save.Click += SaveClick;
        }

        /// <summary>
        /// Always creates a fresh provider checkbox that is checked by default, so a platform
        /// change drops what was ticked before. Only Zoom gets the PMI and passcode controls. Any
        /// platform other than Zoom or Teams is labeled as Google Calendar.
        /// </summary>
        private void RebuildProviderPanel()
        {
            providerPanel.Children.Clear();
            zoomPmiBox = null;
            zoomPasscodeBox = null;
            string platform = Convert.ToString(platformBox.SelectedItem);
            if (platform == "Zoom")
            {
                providerAccountBox = new CheckBox { Content = "Schedule in Zoom account", IsChecked = true, FontWeight = FontWeights.SemiBold };
                providerPanel.Children.Add(Ui.Card(providerAccountBox));
                zoomPmiBox = new CheckBox { Content = "Use my Personal Meeting ID (PMI)", Margin = new Thickness(8,10,0,0) };
                providerPanel.Children.Add(zoomPmiBox);
                TextBlock passcodeLabel = Ui.Text("Zoom passcode (optional)", 12, Ui.Ink, FontWeights.Normal); passcodeLabel.Margin = new Thickness(8,10,0,5); providerPanel.Children.Add(passcodeLabel);
                zoomPasscodeBox = Ui.TextBox("", "Up to 10 characters; account rules still apply"); zoomPasscodeBox.Margin = new Thickness(8,0,8,0); providerPanel.Children.Add(zoomPasscodeBox);
            }
            else
            {
                string provider = platform == "Microsoft Teams" ? "Microsoft 365" : "Google Calendar";
                providerAccountBox = new CheckBox { Content = "Create in " + provider + " account", IsChecked = true, FontWeight = FontWeights.SemiBold };
                providerPanel.Children.Add(Ui.Card(providerAccountBox));
                TextBlock hint = Ui.Text("Creates the meeting and join link in your connected calendar. Clear this option to save only a local reminder.", 12, Ui.Muted, FontWeights.Normal);
                hint.Margin = new Thickness(8,8,0,0); providerPanel.Children.Add(hint);
            }
        }

        /// <summary>
        /// The checks run in order; the first one that fails shows a message, moves focus to the
        /// field at fault, and returns with the dialog still open.
        /// </summary>
        private void SaveClick(object sender, RoutedEventArgs e)
        {
            if (titleBox.Text.Trim().Length == 0) { MessageBox.Show(this, "Enter a meeting title.", "MeetingDesk", MessageBoxButton.OK, MessageBoxImage.Information); titleBox.Focus(); return; }
            // With no date picked, the meeting falls on today.
            DateTime date = datePicker.SelectedDate ?? DateTime.Today;
            TimeSpan time;
            // "09:15" parses to 9 hours 15 minutes. An unreadable selection falls back to the
            // current time of day.
            if (!TimeSpan.TryParse(Convert.ToString(timeBox.SelectedItem), out time)) time = DateTime.Now.TimeOfDay;
            // "45 min" splits to "45", which gives a duration of 45.
            int duration = 30; int.TryParse(Convert.ToString(durationBox.SelectedItem).Split(' ')[0], out duration);
            string repeat = repeatBox.IsChecked == true ? Convert.ToString(frequencyBox.SelectedItem) : "Does not repeat";
            // Interval and count are read even when recurrence is off, and are stored on the
            // meeting either way.
            int repeatInterval = ParsePositiveInt(repeatIntervalBox.SelectedItem, 1);
            int repeatCount = ParsePositiveInt(repeatCountBox.SelectedItem, 10);
            // DateTime.MinValue stands for "no end date": the meeting does not repeat, or it ends
            // after a number of occurrences. A missing picked date defaults to a month from today.
            DateTime repeatEnd = repeatBox.IsChecked == true && Convert.ToString(repeatEndModeBox.SelectedItem) == "On date" ? (repeatEndDatePicker.SelectedDate ?? DateTime.Today.AddMonths(1)).Date : DateTime.MinValue;
            CreateInProviderAccount = providerAccountBox != null && providerAccountBox.IsChecked == true;
            string zoomPasscode = zoomPasscodeBox == null ? "" : zoomPasscodeBox.Text.Trim();
            // zoomPmiBox exists only for Zoom, so this rule blocks PMI together with any
            // recurrence only on Zoom meetings.
            if (repeat != "Does not repeat" && zoomPmiBox != null && zoomPmiBox.IsChecked == true)
            {
                MessageBox.Show(this, "Zoom supports PMI here only for a non-recurring scheduled meeting. Turn off PMI or recurrence.", "MeetingDesk", MessageBoxButton.OK, MessageBoxImage.Information);
                zoomPmiBox.Focus();
                return;
            }
            // For other platforms the passcode is "", so the focus call is only reached when the
            // Zoom passcode box exists.
            if (zoomPasscode.Length > 10)
            {
                MessageBox.Show(this, "Zoom passcodes can contain at most 10 characters.", "MeetingDesk", MessageBoxButton.OK, MessageBoxImage.Information);
                zoomPasscodeBox.Focus();
                return;
            }
            // An end date on the meeting's own day is allowed; only earlier days are rejected.
            if (repeatEnd > DateTime.MinValue && repeatEnd < date.Date)
            {
                MessageBox.Show(this, "The recurrence end date cannot be earlier than the meeting date.", "MeetingDesk", MessageBoxButton.OK, MessageBoxImage.Information);
                repeatEndDatePicker.Focus();
                return;
            }
            // Auto-join needs a pasted link unless the meeting is created in a provider account,
            // which supplies the join link.
            if (autoJoinBox.IsChecked == true && linkBox.Text.Trim().Length == 0 && !CreateInProviderAccount)
            {
                MessageBox.Show(this, "Paste a meeting link before enabling auto-join.", "MeetingDesk", MessageBoxButton.OK, MessageBoxImage.Information);
                linkBox.Focus();
                return;
            }
            // An edit keeps the existing identity and provider fields. A new meeting gets a
            // 32-hex-digit GUID (format "N"), empty provider ids, kind "Meeting" and source
            // "MeetingDesk". Start adds the chosen time to the date, so 14:30 becomes 14:30 on the
            // chosen day.
            ResultMeeting = new MeetingItem
            {
                Id = existingMeeting == null ? Guid.NewGuid().ToString("N") : existingMeeting.Id,
                ProviderId = existingMeeting == null ? "" : existingMeeting.ProviderId,
                ProviderUuid = existingMeeting == null ? "" : existingMeeting.ProviderUuid,
                EntityKind = existingMeeting == null ? "Meeting" : existingMeeting.EntityKind,
                Title = titleBox.Text.Trim(),
                Platform = Convert.ToString(platformBox.SelectedItem),
                Start = date.Date.Add(time),
                DurationMinutes = duration,
                JoinUrl = linkBox.Text.Trim(),
                Repeat = repeat,
                RepeatInterval = repeatInterval,
                RepeatCount = repeatCount,
                RepeatEndDate = repeatEnd,
                AutoJoin = autoJoinBox.IsChecked == true,
                Source = existingMeeting == null ? "MeetingDesk" : existingMeeting.Source,
                ZoomUsePmi = zoomPmiBox != null && zoomPmiBox.IsChecked == true,
                ZoomPasscode = zoomPasscode
            };
            // Closes the dialog with success only after ResultMeeting is filled in.
            DialogResult = true;
        }

        private static TextBlock FieldLabel(string text) { TextBlock t = Ui.Text(text, 12, Ui.Ink, FontWeights.Normal); t.Margin = new Thickness(0,0,0,6); return t; }
        /// <summary>
        /// Returns fallback for null, text that is not a number, zero or a negative value. For
        /// example, "0" with fallback 1 gives 1, and "8" gives 8.
        /// </summary>
        private static int ParsePositiveInt(object value, int fallback)
        {
            int number;
            if (!Int32.TryParse(Convert.ToString(value), out number) || number <= 0) return fallback;
            return number;
        }
        /// <summary>
        /// Maps the short names "Teams" and "Meet" to the full combo strings and keeps the full
        /// names unchanged. Any other value, null included, becomes "Zoom".
        /// </summary>
        private static string NormalizePlatform(string value) { if (value == "Teams") return "Microsoft Teams"; if (value == "Meet") return "Google Meet"; return value == "Microsoft Teams" || value == "Google Meet" ? value : "Zoom"; }
    }
}
