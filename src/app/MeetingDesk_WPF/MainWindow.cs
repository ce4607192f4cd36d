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
    private FrameworkElement BuildGoogleView()
    {
      bool signedIn = googleOAuth.IsSignedIn;
      StackPanel panel = new();
      DockPanel header = new();
      Button signIn = Ui.Button(signedIn ? "Sign out" : "Sign in with Google", signedIn ? Ui.Brush("#475569") : Ui.Meet, signedIn ? Brushes.White : Ui.Ink, signedIn ? 92 : 156);
      Button sync = Ui.SecondaryButton("Sync", 72);
      sync.Margin = new Thickness(0, 0, 8, 0);
      sync.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
      Button autoJoin = Ui.ButtonWithIcon("\uE945", "Auto join", Brushes.White, Ui.MeetDark, 118);
      signIn.Margin = new Thickness(10, 0, 0, 0); DockPanel.SetDock(signIn, Dock.Right); DockPanel.SetDock(sync, Dock.Right); DockPanel.SetDock(autoJoin, Dock.Right);
      header.Children.Add(signIn); header.Children.Add(sync); header.Children.Add(autoJoin);
      header.Children.Add(Ui.Header("\uE714", Ui.Meet, Ui.Ink, "Google Meet", signedIn ? "Signed in as " + googleOAuth.DisplayName : "Not signed in to Google"));
      panel.Children.Add(header);

      Grid content = new() { Margin = new Thickness(0, 20, 0, 16) };
      content.ColumnDefinitions.Add(new ColumnDefinition()); content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) }); content.ColumnDefinitions.Add(new ColumnDefinition());
      StackPanel join = new(); join.Children.Add(Ui.Text("Join a meeting", 16, Ui.Ink, FontWeights.SemiBold));
      TextBlock joinLabel = Ui.Text("Meet link or code", 12); joinLabel.Margin = new Thickness(0, 12, 0, 6); join.Children.Add(joinLabel);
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
      joinCreated.IsEnabled = false;
      joinCreated.Margin = new Thickness(8, 0, 0, 0);
      createButtons.Children.Add(createButton); createButtons.Children.Add(joinCreated);
      create.Children.Add(createButtons);
      TextBlock createHelp = Ui.Text(signedIn ? "Creates a Meet event now in your Google Calendar." : "Connect Google to create Meet links and synchronize Calendar.", 12, Ui.Muted, FontWeights.Normal);
      createHelp.Margin = new Thickness(0, 14, 0, 0); create.Children.Add(createHelp);
      Border createCard = Ui.Card(create); Grid.SetColumn(createCard, 2); content.Children.Add(createCard);
      panel.Children.Add(content);
      panel.Children.Add(UpcomingPanel("Google Meet"));
      joinButton.Click += (_, _) => JoinManual(code.Text, "Google Meet");
      signIn.Click += (_, _) => ToggleGoogleSignIn();
      sync.Click += async (_, _) => await SyncGoogleAsync();
      string createdJoinUrl = "";
      void updateCreatedJoinButtonState() => joinCreated.IsEnabled = googleOAuth.IsSignedIn && !String.IsNullOrWhiteSpace(createdJoinUrl);
      void updateGoogleHeaderState()
      {
        bool currentlySignedIn = googleOAuth.IsSignedIn;
        signIn.Content = currentlySignedIn ? "Sign out" : "Sign in with Google";
        signIn.Background = currentlySignedIn ? Ui.Brush("#475569") : Ui.Meet;
        signIn.Foreground = currentlySignedIn ? Brushes.White : Ui.Ink;
        signIn.BorderBrush = currentlySignedIn ? Ui.Brush("#475569") : Ui.Meet;
        signIn.Width = currentlySignedIn ? 92 : 156;
        sync.Visibility = currentlySignedIn ? Visibility.Visible : Visibility.Collapsed;
        createButton.IsEnabled = currentlySignedIn;
        createHelp.Text = currentlySignedIn ? "Creates a Meet event now in your Google Calendar." : "Connect Google to create Meet links and synchronize Calendar.";
        UpdateHeader();
      }
      createButton.Click += async (_, _) =>
      {
        try
        {
          var created = await googleOAuth.CreateMeetingAsync(new MeetingItem { Title = title.Text, Platform = "Google Meet", Duration = 30 });
          store.AddOrUpdate(created);
          store.Save();
          createdJoinUrl = created.ConferenceUrl ?? "";
          updateCreatedJoinButtonState();
          updateGoogleHeaderState();
          ShowInfoDialog("Meeting created", string.IsNullOrWhiteSpace(createdJoinUrl) ? $"Created {created.Title}" : $"Created {created.Title}{Environment.NewLine}{createdJoinUrl}");
        }
        catch (Exception ex) { ShowInfoDialog("Could not create meeting", ex.Message); }
      };
      joinCreated.Click += (_, _) =>
      {
        if (!String.IsNullOrWhiteSpace(createdJoinUrl)) JoinManual(createdJoinUrl, "Google Meet");
        else ShowInfoDialog("Join created", "Create a meeting first, then Join created will open its Meet link.");
      };
      Func<MeetingItem, Task<MeetingItem>>? remoteCreate = signedIn ? new Func<MeetingItem, Task<MeetingItem>>(googleOAuth.CreateMeetingAsync) : null;
      Func<Task>? remoteRefresh = signedIn ? new Func<Task>(SyncGoogleAsync) : null;

      autoJoin.Click += (_, _) => {
        var m = store.Meetings.FirstOrDefault(m => m.Platform == "Google Meet" && m.ConferenceUrl != null);
        if (m != null) JoinMeeting(m);
      };
      return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private FrameworkElement BuildCalendarView()
    {
      DockPanel root = new();
      DockPanel toolbar = new() { Margin = new Thickness(0, 0, 0, 14) }; DockPanel.SetDock(toolbar, Dock.Top);
      StackPanel views = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
      Button day = Ui.SecondaryButton("Day", 58), workWeek = Ui.SecondaryButton("Work week", 100), week = Ui.Button("Week", Ui.Surface, Ui.Ink, 62), month = Ui.SecondaryButton("Month", 72);
      Button[] viewButtons = { day, workWeek, week, month };
      string? calendarMode = null;
      Action? refreshAgenda = null;
      Action<Button> selectView = selected => { calendarMode = selected.Content.ToString() ?? "Week"; foreach (Button b in viewButtons) b.Background = b == selected ? Ui.Surface : Brushes.White; if (refreshAgenda != null) refreshAgenda(); };
      selectView(week); views.Children.Add(day); views.Children.Add(workWeek); views.Children.Add(week); views.Children.Add(month); DockPanel.SetDock(views, Dock.Right); toolbar.Children.Add(views);
      StackPanel navigation = new() { Orientation = Orientation.Horizontal };
      Button today = Ui.SecondaryButton("Today", 66), previous = Ui.IconButton("\uE72B", Brushes.White, Ui.Ink, 38, "Previous period"), next = Ui.IconButton("\uE72A", Brushes.White, Ui.Ink, 38, "Next period");
      Button refreshCalendar = Ui.IconButton("\uE72C", Brushes.White, Ui.Ink, 38, "Refresh calendar"); previous.Margin = new Thickness(8, 0, 0, 0); next.Margin = new Thickness(4, 0, 0, 0); refreshCalendar.Margin = new Thickness(10, 0, 0, 0);
      navigation.Children.Add(today); navigation.Children.Add(previous); navigation.Children.Add(next);
      DateTime weekStart = StartOfWeek(DateTime.Today); TextBlock range = Ui.Text(weekStart.ToString("MMM d") + " – " + weekStart.AddDays(6).ToString("d, yyyy"), 20, Ui.Ink, FontWeights.SemiBold); range.Margin = new Thickness(18, 0, 0, 0);
      navigation.Children.Add(range); navigation.Children.Add(refreshCalendar); toolbar.Children.Add(navigation); root.Children.Add(toolbar);
      Grid body = new();
      body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) }); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) }); body.ColumnDefinitions.Add(new ColumnDefinition());
      StackPanel left = new(); Calendar calendar = new Calendar { DisplayMode = CalendarMode.Month, SelectionMode = CalendarSelectionMode.SingleDate, SelectedDate = DateTime.Today, BorderThickness = new Thickness(0) }; left.Children.Add(calendar);
      left.Children.Add(Ui.Text("Platforms", 12, Ui.Ink, FontWeights.Normal)); left.Children.Add(Ui.PlatformDot("Zoom", Ui.Blue)); left.Children.Add(Ui.PlatformDot("Teams", Ui.Teams)); left.Children.Add(Ui.PlatformDot("Google Meet", Ui.Meet));
      Border leftCard = Ui.Card(left); Grid.SetColumn(leftCard, 0); body.Children.Add(leftCard);
      Border agendaHost = new Border { Background = Brushes.White, BorderBrush = Ui.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14) };
      Grid.SetColumn(agendaHost, 2); body.Children.Add(agendaHost);
      calendarMode = "Week"; refreshAgenda = () => {
        agendaHost.Child = calendarMode switch {
          "Day" => BuildWeekAgenda(TimeProcessor.CurrentSelectedDate(calendar).Date, 1), "Work week" => BuildWeekAgenda(StartOfWeek(TimeProcessor.CurrentSelectedDate(calendar).Date), 5), "Month" => BuildMonthAgenda(TimeProcessor.CurrentSelectedDate(calendar)), _ => BuildWeekAgenda(StartOfWeek(TimeProcessor.CurrentSelectedDate(calendar).Date), 7)
        };
      };
      refreshAgenda();
      calendar.SelectedDatesChanged += (_, _) => refreshAgenda();
      today.Click += (_, _) => { calendar.SelectedDate = DateTime.Today; DateTime w = StartOfWeek(DateTime.Today); range.Text = w.ToString("MMM d") + " – " + w.AddDays(6).ToString("d, yyyy"); };
      previous.Click += (_, _) => { calendar.SelectedDate = calendarMode == "Month" ? calendar.SelectedDate!.Value.AddMonths(-1) : calendar.SelectedDate!.Value.AddDays(calendarMode == "Day" ? -1 : -7); range.Text = calendar.SelectedDate.Value.ToString("MMM yyyy"); };
      next.Click += (_, _) => { calendar.SelectedDate = calendarMode == "Month" ? calendar.SelectedDate!.Value.AddMonths(1) : calendar.SelectedDate!.Value.AddDays(calendarMode == "Day" ? 1 : 7); range.Text = calendar.SelectedDate.Value.ToString("MMM yyyy"); };
      refreshCalendar.Click += (_, _) => { _ = SyncGoogleAsync(); };
      day.Click += (_, _) => selectView(day);
      workWeek.Click += (_, _) => selectView(workWeek);
      week.Click += (_, _) => selectView(week);
      month.Click += (_, _) => selectView(month);
      root.Children.Add(body);
      return root;
    }

    private FrameworkElement BuildWeekAgenda(DateTime start, int days)
    {
      DockPanel panel = new();
      Grid header = new(); header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
      for (int d = 0; d < days; d++) header.ColumnDefinitions.Add(new ColumnDefinition());
      for (int d = 0; d < days; d++)
      {
        DateTime day = start.AddDays(d); TextBlock dayText = Ui.Text(day.ToString("ddd\ndd"), 12, d == 0 ? Brushes.White : Ui.Ink, FontWeights.SemiBold);
        dayText.TextAlignment = TextAlignment.Center; dayText.Background = d == 0 ? Ui.Blue : Brushes.Transparent; dayText.Padding = new Thickness(4, 7, 4, 7); Grid.SetColumn(dayText, d + 1); header.Children.Add(dayText);
      }
      DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
      Grid grid = new() { Margin = new Thickness(0, 6, 0, 0) };
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
      for (int d = 0; d < days; d++) grid.ColumnDefinitions.Add(new ColumnDefinition());
      for (int h = 7; h <= 19; h++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(43) });
      for (int h = 7; h <= 19; h++)
      {
        TextBlock time = Ui.Text(new DateTime(2000, 1, 1, h, 0, 0).ToString("h tt"), 10, Ui.Muted, FontWeights.Normal); time.Margin = new Thickness(0, 0, 6, 0); Grid.SetRow(time, h - 7); grid.Children.Add(time);
        for (int d = 0; d < days; d++) { Border cell = new() { BorderBrush = Ui.Border, BorderThickness = new Thickness(1, 1, 0, 0) }; Grid.SetColumn(cell, d + 1); Grid.SetRow(cell, h - 7); grid.Children.Add(cell); }
      }
      foreach (MeetingItem m in store.Meetings)
      {
        foreach (DateTime occurrence in m.GetOccurrences(start.Date, start.Date.AddDays(days)))
        {
          DateTime capturedOccurrence = occurrence;
          int col = (occurrence.Date - start.Date).Days, row = Math.Max(0, Math.Min(12, occurrence.Hour - 7));
          Border meeting = new() { Background = PlatformTint(m.Platform), CornerRadius = new CornerRadius(5), Padding = new Thickness(5), Margin = new Thickness(2), Child = Ui.Text(m.Title, 10, Ui.Ink, FontWeights.SemiBold), ToolTip = occurrence.ToString("ddd, MMM d  HH:mm") + " · " + m.Platform }; meeting.Cursor = Cursors.Hand; meeting.MouseLeftButtonUp += (_, _) => ShowMeetingDetails(m, capturedOccurrence); Grid.SetColumn(meeting, col + 1); Grid.SetRow(meeting, row); grid.Children.Add(meeting);
        }
      }
      panel.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); return panel;
    }

    private FrameworkElement BuildMonthAgenda(DateTime selected)
    {
      StackPanel panel = new(); panel.Children.Add(Ui.Text(selected.ToString("MMMM yyyy"), 18, Ui.Ink, FontWeights.SemiBold));
      DateTime monthStart = new(selected.Year, selected.Month, 1), monthEnd = monthStart.AddMonths(1);
      List<(MeetingItem Meeting, DateTime Start)> occurrences = store.Meetings.SelectMany(m => m.GetOccurrences(monthStart, monthEnd).Select(o => (Meeting: m, Start: o))).OrderBy(x => x.Start).ToList();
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

    private FrameworkElement BuildSchedulerView()
    {
      DockPanel panel = new();
      TextBlock countLabel = Ui.Text($"{store.Meetings.Count} meeting(s).", 11, Ui.Muted, FontWeights.Normal);
      countLabel.Margin = new Thickness(8, 8, 0, 0);
      DockPanel.SetDock(countLabel, Dock.Bottom);
      panel.Children.Add(countLabel);

      DockPanel toolbar = new() { Margin = new Thickness(0, 0, 0, 16) };
      DockPanel.SetDock(toolbar, Dock.Top);
      StackPanel actions = new() { Orientation = Orientation.Horizontal };
      Button refresh = Ui.IconButton("\uE72C", Brushes.White, Ui.Ink, 42, "Refresh meetings");
      Button edit = Ui.ButtonWithIcon("\uE787", "Edit", Brushes.White, Ui.Blue, 82);
      edit.Margin = new Thickness(10, 0, 0, 0);
      Button delete = Ui.ButtonWithIcon("\uE74D", "Delete", Brushes.White, Ui.Red, 92);
      delete.Margin = new Thickness(10, 0, 10, 0);
      Button add = Ui.ButtonWithIcon("\uE710", "Add meeting", Ui.Blue, Brushes.White, 136);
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
      DataGrid table = CreateDataGrid(store.Meetings.OrderBy(m => m.Start).ToList(), false);
      panel.Children.Add(table);
      add.Click += async (_, _) =>
      {
        MeetingItem next = new()
        {
          Title = "New Meeting",
          Platform = LauncherWebView.CoreWebView2 == null ? "Zoom" : "Google Meet",
          Start = DateTime.Now.AddHours(1),
          Duration = 30
        };
        if (NewMeetingDialog(ref next))
        {
          if (next.Platform == "Google Meet")
          {
            try
            {
              store.AddOrUpdate(await googleOAuth.CreateMeetingAsync(next));
              store.Save();
              if (googleOAuth.IsSignedIn)
              {
                ShowInfoDialog("Meeting created", $"Created {next.Title} on Google Calendar.");
              }
            }
            catch (Exception ex)
            {
              ShowInfoDialog("Google Calendar was not synced", ex.Message);
            }
          }
          else if (next.Platform == "Zoom")
          {
            store.AddOrUpdate(next);
            store.Save();
          }
          else
          {
            store.AddOrUpdate(next);
            store.Save();
            ShowInfoDialog("Microsoft Teams selected", $"Created {next.Title}. Microsoft sign-in is not configured in this app yet, so it was saved locally without a Teams join link. To connect Teams: add a Microsoft app registration, sign in with Microsoft, then create Teams meetings through Microsoft Graph.");
          }
        }
      };
      refresh.Click += (_, _) => table.ItemsSource = store.Meetings.OrderBy(m => m.Start).ToList();
      edit.Click += (_, _) => EditSelected(table);
      delete.Click += (_, _) => DeleteSelected(table);
      return panel;
    }
  }
}
