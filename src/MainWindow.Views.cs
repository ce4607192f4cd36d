/*
 * Builds three pages of the window entirely in code: the Google Meet page, the calendar page with
 * its week-style and month agendas, and the scheduler page. Each Build method creates controls
 * through the Ui helpers, wires their events to window methods or a handler object, and returns a
 * root element for the caller to host. The calendar page keeps its controls in fields that
 * BuildCalendarView reassigns on every call, and calendarMode decides which view button it
 * selects. The agenda builders expand each meeting in store.Meetings into occurrences for the
 * visible range. Clicking an occurrence calls ShowMeetingDetails, which can pass the join URL to
 * OpenMeeting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace MeetingDesk
{
  public sealed partial class MainWindow : Window
  {
    /// <summary>
    /// These calendar fields stay null until BuildCalendarView first runs, and every later call
    /// replaces them with new controls.
    /// </summary>
    private Calendar calendar;
    private string calendarMode = "Week";
    private Border agendaHost;
    private TextBlock range;
    private Button refreshCalendar, day, workWeek, week, month;
    /// <summary>
    /// Holds the buttons in the order day, workWeek, week, month, as filled in BuildCalendarView,
    /// and is handed to SelectCalendarView.
    /// </summary>
    private Button[] viewButtons;

    /// <summary>
    /// Reads googleOAuth.IsSignedIn once, then fixes labels, visibility and enabled states from
    /// that value. A later change of sign-in state shows only after this view is built again.
    /// </summary>
    private FrameworkElement BuildGoogleView()
    {
      bool signedIn = googleOAuth.IsSignedIn;
      StackPanel panel = new();
      DockPanel header = new();
      // When signed in this is a slate "Sign out" button 92 wide; otherwise a Meet-coloured "Sign
      // in with Google" button 156 wide.
      Button signIn = Ui.Button(signedIn ? "Sign out" : "Sign in with Google", signedIn ? Ui.Brush("#475569") : Ui.Meet, signedIn ? Brushes.White : Ui.Ink, signedIn ? 92 : 156);
      Button sync = Ui.SecondaryButton("Sync", 72);
      sync.Margin = new Thickness(0, 0, 8, 0);
      sync.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
      Button autoJoin = Ui.ButtonWithIcon(Ui.Icons.Lightning, "Auto join", Brushes.White, Ui.MeetDark, 118);
      // Right-docked children are placed from the right edge in the order they are added. So
      // signIn sits rightmost, then sync, then autoJoin, and the header added last fills the space
      // to their left.
      signIn.Margin = new Thickness(10, 0, 0, 0); DockPanel.SetDock(signIn, Dock.Right); DockPanel.SetDock(sync, Dock.Right); DockPanel.SetDock(autoJoin, Dock.Right);
      header.Children.Add(signIn); header.Children.Add(sync); header.Children.Add(autoJoin);
      header.Children.Add(Ui.Header(Ui.Icons.Video, Ui.Meet, Ui.Ink, "Google Meet", signedIn ? "Signed in as " + googleOAuth.DisplayName : "Not signed in to Google"));
      panel.Children.Add(header);

      Grid content = new() { Margin = new Thickness(0, 20, 0, 16) };
      // Two equal star columns with a 14-pixel gutter; the join card goes in column 0 and the
      // create card in column 2.
      content.ColumnDefinitions.Add(new ColumnDefinition()); content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) }); content.ColumnDefinitions.Add(new ColumnDefinition());
      StackPanel join = new(); join.Children.Add(Ui.Text("Join a meeting", 16, Ui.Ink, FontWeights.SemiBold));
      TextBlock joinLabel = Ui.Text("Meet link or code", 12); joinLabel.Margin = new Thickness(0, 12, 0, 6); join.Children.Add(joinLabel);
      // The code box takes the star column and the Join button the fixed 60-pixel column, with a
      // 10-pixel gap.
      Grid joinRow = new(); joinRow.ColumnDefinitions.Add(new ColumnDefinition()); joinRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) }); joinRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
      TextBox code = Ui.TextBox("", "abc-defg-hij or Meet URL"); Button joinButton = Ui.Button("Join", Ui.Meet, Ui.Ink, 58);
      Grid.SetColumn(code, 0); Grid.SetColumn(joinButton, 2);
      joinRow.Children.Add(code); joinRow.Children.Add(joinButton); join.Children.Add(joinRow);
      TextBlock joinHelp = Ui.Text("Opens in its own Meet window.", 12, Ui.Muted, FontWeights.Normal);
      joinHelp.Margin = new Thickness(0, 10, 0, 0); join.Children.Add(joinHelp);
      Border joinCard = Ui.Card(join); Grid.SetColumn(joinCard, 0); content.Children.Add(joinCard);

      StackPanel create = new(); create.Children.Add(Ui.Text("Create a meeting", 16, Ui.Ink, FontWeights.SemiBold));
      TextBlock titleLabel = Ui.Text("Title", 12); titleLabel.Margin = new Thickness(0, 12, 0, 6); create.Children.Add(titleLabel);
      TextBox title = Ui.TextBox("New Google Meet", "Meeting title"); create.Children.Add(title);
      StackPanel createButtons = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 9, 0, 0) };
      Button createButton = Ui.Button("Create", Ui.Meet, Ui.Ink, 72);
      Button joinCreated = Ui.SecondaryButton("Join created", 108);
      createButton.IsEnabled = signedIn;
      // Starts disabled because no meeting has been created yet; createdJoinUrl below also starts
      // empty.
      joinCreated.IsEnabled = false;
      joinCreated.Margin = new Thickness(8, 0, 0, 0);
      createButtons.Children.Add(createButton); createButtons.Children.Add(joinCreated);
      create.Children.Add(createButtons);
      TextBlock createHelp = Ui.Text(signedIn ? "Creates a Meet event now in your Google Calendar." : "Connect Google to create Meet links and synchronize Calendar.", 12, Ui.Muted, FontWeights.Normal);
      createHelp.Margin = new Thickness(0, 14, 0, 0); create.Children.Add(createHelp);
      Border createCard = Ui.Card(create); Grid.SetColumn(createCard, 2); content.Children.Add(createCard);
      panel.Children.Add(content);
      panel.Children.Add(UpcomingPanel("Google Meet"));
      // Method groups are bound only when signed in. When signed out the handlers receive null for
      // both remote create and remote refresh.
      Func<MeetingItem, Task<MeetingItem>>? remoteCreate = signedIn ? googleOAuth.CreateMeetingAsync : null;
      Func<Task>? remoteRefresh = signedIn ? SyncGoogleAsync : null;
      // The handler object keeps references to the controls and inputs, so its event methods can
      // read the code and title and change button states after this method has returned.
      GoogleMeetViewHandlers handlers = new() { signIn = signIn, sync = sync, meetCode = code, meetTitle = title, createButton = createButton, joinCreated = joinCreated, createHelp = createHelp, createdJoinUrl = "", remoteCreate = remoteCreate, remoteRefresh = remoteRefresh, owner = this };
      joinButton.Click += handlers.JoinMeetCode;
      signIn.Click += (_, _) => handlers.ConnectGoogle();
      sync.Click += (_, _) => handlers.SyncGoogleNowAsync();
      createButton.Click += (_, _) => handlers.CreateGoogleMeetAsync();
      joinCreated.Click += handlers.JoinGoogle;
      autoJoin.Click += handlers.ManageGoogleAuto;
      // Wraps the page so it scrolls vertically when the window is shorter than the cards and the
      // upcoming list.
      return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// SelectedDate is set in the Calendar initializer before SelectedDatesChanged is hooked, and
    /// SelectCalendarView and RefreshAgenda run before any handlers are attached.
    /// </summary>
    private FrameworkElement BuildCalendarView()
    {
      DockPanel root = new();
      DockPanel toolbar = new() { Margin = new Thickness(0, 0, 0, 14) }; DockPanel.SetDock(toolbar, Dock.Top);
      StackPanel views = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
      // Week gets the surface style while the others get the secondary style, matching the default
      // calendarMode.
      day = Ui.SecondaryButton("Day", 58); workWeek = Ui.SecondaryButton("Work week", 100); week = Ui.Button("Week", Ui.Surface, Ui.Ink, 62); month = Ui.SecondaryButton("Month", 72);
      viewButtons = new[] { day, workWeek, week, month };
      views.Children.Add(day); views.Children.Add(workWeek); views.Children.Add(week); views.Children.Add(month); DockPanel.SetDock(views, Dock.Right); toolbar.Children.Add(views);
      StackPanel navigation = new() { Orientation = Orientation.Horizontal };
      Button today = Ui.SecondaryButton("Today", 66), previous = Ui.IconButton(Ui.Icons.Back, Brushes.White, Ui.Ink, 38, "Previous period"), next = Ui.IconButton(Ui.Icons.Forward, Brushes.White, Ui.Ink, 38, "Next period");
      refreshCalendar = Ui.IconButton(Ui.Icons.Refresh, Brushes.White, Ui.Ink, 38, "Refresh calendar"); previous.Margin = new Thickness(8, 0, 0, 0); next.Margin = new Thickness(4, 0, 0, 0); refreshCalendar.Margin = new Thickness(10, 0, 0, 0);
      navigation.Children.Add(today); navigation.Children.Add(previous); navigation.Children.Add(next);
      // The label joins the week start as "MMM d" with the date six days later as "d, yyyy".
      DateTime weekStart = StartOfWeek(DateTime.Today); range = Ui.Text(weekStart.ToString("MMM d") + " – " + weekStart.AddDays(6).ToString("d, yyyy"), 20, Ui.Ink, FontWeights.SemiBold); range.Margin = new Thickness(18, 0, 0, 0);
      navigation.Children.Add(range); navigation.Children.Add(refreshCalendar); toolbar.Children.Add(navigation); root.Children.Add(toolbar);
      Grid body = new();
      // The left column with the month picker and platform legend is fixed at 220 pixels, followed
      // by a 14-pixel gutter; the agenda takes the rest.
      body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) }); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) }); body.ColumnDefinitions.Add(new ColumnDefinition());
      StackPanel left = new(); calendar = new Calendar { DisplayMode = CalendarMode.Month, SelectionMode = CalendarSelectionMode.SingleDate, SelectedDate = DateTime.Today, BorderThickness = new Thickness(0) }; left.Children.Add(calendar);
      left.Children.Add(Ui.Text("Platforms", 12, Ui.Ink, FontWeights.Normal)); left.Children.Add(Ui.PlatformDot("Zoom", Ui.Blue)); left.Children.Add(Ui.PlatformDot("Teams", Ui.Teams)); left.Children.Add(Ui.PlatformDot("Google Meet", Ui.Meet));
      Border leftCard = Ui.Card(left); Grid.SetColumn(leftCard, 0); body.Children.Add(leftCard);
      // Built here with no child; this method puts no agenda content into it before calling
      // RefreshAgenda.
      agendaHost = new Border { Background = Brushes.White, BorderBrush = Ui.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14) };
      Grid.SetColumn(agendaHost, 2); body.Children.Add(agendaHost);
      SelectCalendarView(calendarMode == "Day" ? day : calendarMode == "Work week" ? workWeek : calendarMode == "Month" ? month : week, viewButtons);
      RefreshAgenda();
      calendar.SelectedDatesChanged += CalendarSelectionChanged;
      today.Click += CalendarTodayClick;
      previous.Click += CalendarPreviousClick;
      next.Click += CalendarNextClick;
      refreshCalendar.Click += (_, _) => RefreshCalendarAsync();
      day.Click += DayViewClick;
      workWeek.Click += WorkWeekViewClick;
      week.Click += WeekViewClick;
      month.Click += MonthViewClick;
      root.Children.Add(body);
      return root;
    }

    /// <summary>
    /// Lays out a time gutter and one column per day for the given number of days, with hour rows
    /// from 7 through 19. Each meeting occurrence in the range is placed as a clickable block.
    /// </summary>
    private FrameworkElement BuildWeekAgenda(DateTime start, int days)
    {
      DockPanel panel = new();
      Grid header = new(); header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
      for (int d = 0; d < days; d++) header.ColumnDefinitions.Add(new ColumnDefinition());
      for (int d = 0; d < days; d++)
      {
        // Only the first column (d == 0) is highlighted blue with white text, so the highlight
        // marks the start day of the range, not necessarily today.
        DateTime day = start.AddDays(d); TextBlock dayText = Ui.Text(day.ToString("ddd\ndd"), 12, d == 0 ? Brushes.White : Ui.Ink, FontWeights.SemiBold);
        dayText.TextAlignment = TextAlignment.Center; dayText.Background = d == 0 ? Ui.Blue : Brushes.Transparent; dayText.Padding = new Thickness(4, 7, 4, 7); Grid.SetColumn(dayText, d + 1); header.Children.Add(dayText);
      }
      DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
      Grid grid = new() { Margin = new Thickness(0, 6, 0, 0) };
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
      for (int d = 0; d < days; d++) grid.ColumnDefinitions.Add(new ColumnDefinition());
      // Thirteen rows of 43 pixels, one for each hour from 7 AM to 7 PM inclusive.
      for (int h = 7; h <= 19; h++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(43) });
      for (int h = 7; h <= 19; h++)
      {
        // The fixed date only supplies an hour for formatting; h = 13 gives "1 PM".
        TextBlock time = Ui.Text(new DateTime(2000, 1, 1, h, 0, 0).ToString("h tt"), 10, Ui.Muted, FontWeights.Normal); time.Margin = new Thickness(0, 0, 6, 0); Grid.SetRow(time, h - 7); grid.Children.Add(time);
        for (int d = 0; d < days; d++) { Border cell = new() { BorderBrush = Ui.Border, BorderThickness = new Thickness(1, 1, 0, 0) }; Grid.SetColumn(cell, d + 1); Grid.SetRow(cell, h - 7); grid.Children.Add(cell); }
      }
      foreach (MeetingItem m in store.Meetings)
      {
        // Asks each meeting for its occurrences between the start date and the date days later.
        foreach (DateTime occurrence in m.GetOccurrences(start.Date, start.Date.AddDays(days)))
        {
          // Copy of the occurrence used by the click handler for this block.
          DateTime capturedOccurrence = occurrence;
          // col is the day offset from start. row clamps the hour into 0–12, and minutes are
          // ignored: 09:45 goes to row 2, 06:00 to row 0 and 21:00 to row 12. Occurrences that
          // share a day and hour share a cell and are drawn over each other.
          int col = (occurrence.Date - start.Date).Days, row = Math.Max(0, Math.Min(12, occurrence.Hour - 7));
          Border meeting = new() { Background = PlatformTint(m.Platform), CornerRadius = new CornerRadius(5), Padding = new Thickness(5), Margin = new Thickness(2), Child = Ui.Text(m.Title, 10, Ui.Ink, FontWeights.SemiBold), ToolTip = occurrence.ToString("ddd, MMM d  HH:mm") + " · " + m.Platform }; meeting.Cursor = Cursors.Hand; meeting.MouseLeftButtonUp += (_, _) => ShowMeetingDetails(m, capturedOccurrence); Grid.SetColumn(meeting, col + 1); Grid.SetRow(meeting, row); grid.Children.Add(meeting);
        }
      }
      // Only the hour grid scrolls; the header docked above it stays in view.
      panel.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); return panel;
    }

    /// <summary>
    /// Lists every occurrence in the selected date's month as a text row, sorted by start time.
    /// </summary>
    private FrameworkElement BuildMonthAgenda(DateTime selected)
    {
      StackPanel panel = new(); panel.Children.Add(Ui.Text(selected.ToString("MMMM yyyy"), 18, Ui.Ink, FontWeights.SemiBold));
      // For a date in mid-month, monthStart is day 1 of that month and monthEnd is day 1 of the
      // next. AddMonths rolls December over to January of the next year.
      DateTime monthStart = new(selected.Year, selected.Month, 1), monthEnd = monthStart.AddMonths(1);
      // Flattens meetings into (meeting, start) pairs and sorts them by start, so occurrences of
      // recurring meetings interleave in time order.
      List<(MeetingItem Meeting, DateTime Start)> occurrences = store.Meetings.SelectMany(m => m.GetOccurrences(monthStart, monthEnd).Select(o => (Meeting: m, Start: o))).OrderBy(x => x.Start).ToList();
      // With no occurrences only this message is shown, and the loop below adds nothing.
      if (occurrences.Count == 0) { TextBlock empty = Ui.Text("No meetings this month.", 13, Ui.Muted, FontWeights.Normal); empty.Margin = new Thickness(0, 28, 0, 0); panel.Children.Add(empty); }
      foreach ((MeetingItem meeting, DateTime occurrenceStart) in occurrences)
      {
        MeetingItem capturedMeeting = meeting;
        DateTime capturedOccurrence = occurrenceStart;
        TextBlock row = Ui.Text(occurrenceStart.ToString("ddd, MMM d  HH:mm") + "   " + meeting.Title + "   ·   " + meeting.Platform, 13, Ui.Ink, FontWeights.Normal);
        row.Margin = new Thickness(0, 12, 0, 0); row.Cursor = Cursors.Hand; row.ToolTip = "Open meeting";
        row.MouseLeftButtonUp += (_, _) => ShowMeetingDetails(capturedMeeting, capturedOccurrence);
        panel.Children.Add(row);
      }
      return panel;
    }

    /// <summary>
    /// Shows a modal summary. A null, empty or whitespace-only JoinUrl gives an information box
    /// only; otherwise a Yes/No box asks to join, and Yes calls OpenMeeting.
    /// </summary>
    private void ShowMeetingDetails(MeetingItem meeting, DateTime occurrence)
    {
      string text = meeting.Title + Environment.NewLine + meeting.Platform + " · " + occurrence.ToString("dddd, MMMM d  HH:mm") + " · " + meeting.DurationText;
      if (string.IsNullOrWhiteSpace(meeting.JoinUrl)) { MessageBox.Show(this, text + Environment.NewLine + Environment.NewLine + "This meeting has no join link yet.", "Meeting", MessageBoxButton.OK, MessageBoxImage.Information); return; }
      if (MessageBox.Show(this, text + Environment.NewLine + meeting.JoinUrl + Environment.NewLine + Environment.NewLine + "Join this meeting now?", "Meeting", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) OpenMeeting(meeting.JoinUrl);
    }

    /// <summary>
    /// Builds the meetings page. The count label is docked to the bottom first and the table is
    /// added last, so the table fills whatever space the count and toolbar leave.
    /// </summary>
    private FrameworkElement BuildSchedulerView()
    {
      DockPanel panel = new();
      // The count is taken when the page is built and is not updated here when the meetings
      // change.
      TextBlock countLabel = Ui.Text($"{store.Meetings.Count} meeting(s).", 11, Ui.Muted, FontWeights.Normal);
      countLabel.Margin = new Thickness(8, 8, 0, 0);
      DockPanel.SetDock(countLabel, Dock.Bottom);
      panel.Children.Add(countLabel);

      DockPanel toolbar = new() { Margin = new Thickness(0, 0, 0, 16) };
      DockPanel.SetDock(toolbar, Dock.Top);
      StackPanel actions = new() { Orientation = Orientation.Horizontal };
      // Assigned to the window field refresh rather than a local, as the table is below.
      refresh = Ui.IconButton(Ui.Icons.Refresh, Brushes.White, Ui.Ink, 42, "Refresh meetings");
      Button edit = Ui.ButtonWithIcon(Ui.Icons.Calendar, "Edit", Brushes.White, Ui.Blue, 82);
      edit.Margin = new Thickness(10, 0, 0, 0);
      Button delete = Ui.ButtonWithIcon(Ui.Icons.Delete, "Delete", Brushes.White, Ui.Red, 92);
      delete.Margin = new Thickness(10, 0, 10, 0);
      Button add = Ui.ButtonWithIcon(Ui.Icons.Add, "Add meeting", Ui.Blue, Brushes.White, 136);
      actions.Children.Add(refresh);
      actions.Children.Add(edit);
      actions.Children.Add(delete);
      actions.Children.Add(add);
      DockPanel.SetDock(actions, Dock.Right);
      toolbar.Children.Add(actions);
      StackPanel heading = new();
      heading.Children.Add(Ui.Text("Scheduler", 25, Ui.Ink, FontWeights.SemiBold));
      heading.Children.Add(Ui.Text("Meetings MeetingDesk reminds you about or joins for you.", 13, Ui.Muted, FontWeights.Normal));
      toolbar.Children.Add(heading);
      panel.Children.Add(toolbar);
      // The grid receives a separate list of the meetings ordered by Start.
      table = CreateDataGrid(store.Meetings.OrderBy(m => m.Start).ToList(), false);
      panel.Children.Add(table);
      add.Click += Zoom_Click;
      refresh.Click += (_, _) => RefreshMeetingsAsync();
      edit.Click += (_, _) => EditSelectedMeetingAsync();
      delete.Click += Delete_Click;
      return panel;
    }
  }
}
