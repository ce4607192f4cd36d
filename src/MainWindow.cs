/*
 * Builds the app's main window: a fixed-width sidebar of navigation buttons beside a content area
 * that is cleared and rebuilt every time a view is chosen. ShowView records the chosen view,
 * highlights its button from navButtons and builds the view fresh, and RefreshCurrent calls it
 * again after dialogs or account changes. The Zoom and Teams views read the OAuth services'
 * sign-in state once while building, then wire click handlers that call those services, save the
 * AppStore and rebuild the view. MeetingTable keeps its table and tab buttons in fields so that
 * handlers elsewhere in the class can reach them, and each rebuild overwrites those fields. A
 * DispatcherTimer runs automation ticks every 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using Web = Microsoft.Web.WebView2.Wpf.WebView2;

namespace MeetingDesk
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Fixed page addresses for the platforms. In the code below, the New meeting tile opens
        /// ZoomNewMeetingUrl and the Open Teams button opens TeamsWebUrl, both in an internal
        /// browser window.
        /// </summary>
        private const string ZoomNewMeetingUrl = "https://zoom.us/start/videomeeting";
        private const string ZoomWebinarUrl = "https://zoom.us/webinar/schedule";
        private const string TeamsWebUrl = "https://teams.microsoft.com/v2/";
        private const string GoogleMeetUrl = "https://meet.google.com/";
        private const string GoogleSignInUrl = "https://accounts.google.com/ServiceLogin?ltmpl=meet&continue=https%3A%2F%2Fmeet.google.com%3Fhs%3D193&ec=wgc-meet-globalnav-signin";
        private const string TeamsCreateUrl = "https://teams.microsoft.com/l/meeting/new";
        /// <summary>
        /// Shared meeting list. AddOrReplace and the sign-in, disconnect and sync handlers call
        /// Save on it after changing account or meeting state.
        /// </summary>
        private readonly AppStore store;
        private readonly ZoomOAuthService zoomOAuth;
        private readonly MicrosoftOAuthService microsoftOAuth;
        private readonly GoogleOAuthService googleOAuth;
        /// <summary>
        /// Its CanJoinNatively value enables or disables the Zoom video and audio options, and its
        /// AvailabilityMessage is shown as their tooltip and caption.
        /// </summary>
        private readonly ZoomMeetingSdkBridge zoomMeetingSdk;
        /// <summary>
        /// Right-hand column of the shell. ShowView clears it and adds exactly one view, so it
        /// never holds more than one view at a time.
        /// </summary>
        private readonly Grid contentHost;
        /// <summary>
        /// Keyed by view name. NavButton fills it while the sidebar is built, and ShowView walks it
        /// to set the highlight. A repeated name would replace the earlier entry.
        /// </summary>
        private readonly Dictionary<string, Button> navButtons;
        private readonly DispatcherTimer automationTimer;
        private readonly ReminderNotifier reminderNotifier;
        /// <summary>
        /// Last name passed to ShowView. RefreshCurrent rebuilds this view.
        /// </summary>
        private string currentView;
        /// <summary>
        /// Two-column grid that BuildZoomView creates fresh on each build and ShowZoomPanels fills.
        /// </summary>
        private Grid zoomPanels;
        /// <summary>
        /// These controls come from the most recent MeetingTable call. Each rebuild replaces them,
        /// so handlers such as Upcoming_Click act on the newest table only.
        /// </summary>
        private DataGrid table;
        private Button refresh;
        private Button upcoming;
        private Button history;
        private Button details;
        private Button summary;
        /// <summary>
        /// Platform of the most recently built meeting table, with "Teams" mapped to "Microsoft
        /// Teams". The Refresh button reads this field when it is clicked, not when it was built.
        /// </summary>
        private string normalized;
        /// <summary>
        /// Starts at construction time, so the first automation tick measures from window creation.
        /// </summary>
        private DateTime lastAutomationTick = DateTime.Now;
        /// <summary>
        /// The services and store are created before any UI, because BuildSidebar and ShowView read
        /// them and the constructor ends by building the Zoom view.
        /// </summary>
        public MainWindow()
        {
            store = new AppStore();
            zoomOAuth = new ZoomOAuthService();
            microsoftOAuth = new MicrosoftOAuthService();
            googleOAuth = new GoogleOAuthService();
            zoomMeetingSdk = new ZoomMeetingSdkBridge();
            // The notifier receives JoinMeetingItem as its join callback, so reminders join
            // through this window.
            reminderNotifier = new ReminderNotifier(JoinMeetingItem);
            navButtons = new Dictionary<string, Button>();
            Title = "MeetingDesk";
            Width = 1090;
            Height = 760;
            MinWidth = 940;
            MinHeight = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Ui.Background;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            // Two columns: 232 px for the sidebar, which matches the Border width set in
            // BuildSidebar, and a star column for the content.
            Grid shell = new Grid();
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232.0) });
            shell.ColumnDefinitions.Add(new ColumnDefinition());
            // The sidebar must be built before the first ShowView, because that is when navButtons
            // is filled. Otherwise the initial highlight would find no buttons.
            Border sidebar = BuildSidebar();
            Grid.SetColumn(sidebar, 0);
            shell.Children.Add(sidebar);
            contentHost = new Grid { Margin = new Thickness(28, 22, 28, 22) };
            Grid.SetColumn(contentHost, 1);
            shell.Children.Add(contentHost);
            Content = shell;
            // A DispatcherTimer raises Tick on the UI thread, so AutomationTick can touch controls
            // directly. The 20 s interval bounds how late a scheduled action can fire.
            automationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            automationTimer.Tick += AutomationTick;
            automationTimer.Start();
            // Scheduler state must also advance after standby and while views are idle.
            try { Microsoft.Win32.SystemEvents.PowerModeChanged += SystemPowerModeChanged; } catch { }
            // WindowClosed handles teardown for the timer and event subscriptions set up above.
            Closed += WindowClosed;
            // Once the window has loaded, the Zoom view is built again, replacing the one built at
            // the end of the constructor. The handler contains no await.
            Loaded += async (sender, args) =>
            {
                // Web sessions are intentionally created only when a native control is opened.
                // Initializing hidden Microsoft/Google browser windows at startup can prevent
                // the main window from receiving input and makes controls appear disabled.
                ShowView("Zoom");
            };
            // Gives the window content and a highlighted Zoom button before it is first shown.
            ShowView("Zoom");
        }

        /// <summary>
        /// The brand block is docked to the top. The scrolling navigation is added last, so the
        /// DockPanel's last-child fill gives it all the remaining height.
        /// </summary>
        private Border BuildSidebar()
        {
            DockPanel side = new DockPanel();
            // Brand row: a 34 px Video badge beside the app name and the list of supported
            // platforms.
            StackPanel brand = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(20, 18, 14, 18) };
            brand.Children.Add(Ui.IconBadge(Ui.Icons.Video, Ui.Ink, System.Windows.Media.Brushes.White, 34));
            StackPanel titles = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            titles.Children.Add(Ui.Text("MeetingDesk", 15, Ui.Ink, System.Windows.FontWeights.SemiBold));
            titles.Children.Add(Ui.Text("Zoom · Teams · Meet", 11, Ui.Muted));
            brand.Children.Add(titles);
            DockPanel.SetDock(brand, System.Windows.Controls.Dock.Top);
            side.Children.Add(brand);
            ScrollViewer nav = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel navPanel = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
            // The sidebar has two sections, MEETINGS and PLAN. Each NavButton call also registers
            // its button in navButtons under the text shown.
            navPanel.Children.Add(SideLabel("MEETINGS"));
            navPanel.Children.Add(NavButton("Zoom", Ui.Icons.Video, Ui.Blue));
            navPanel.Children.Add(NavButton("Teams", Ui.Icons.People, Ui.Teams));
            navPanel.Children.Add(NavButton("Google Meet", Ui.Icons.Video, Ui.Meet));
            navPanel.Children.Add(SideLabel("PLAN"));
            navPanel.Children.Add(NavButton("Calendar", Ui.Icons.Calendar, Ui.Brush("#D97706")));
            navPanel.Children.Add(NavButton("Scheduler", Ui.Icons.Clock, Ui.Brush("#0F766E")));
            // Settings is intentionally placed in the scrollable navigation area.
            // On smaller windows, it must remain reachable without covering lower menu items.
            navPanel.Children.Add(NavButton("Settings", Ui.Icons.Settings, Ui.Brush("#475569")));
            // All the navigation, Settings included, sits inside the ScrollViewer, so on short
            // windows every entry stays reachable by scrolling.
            nav.Content = navPanel;
            side.Children.Add(nav);
            // Only the right edge gets a 1 px border, which separates the sidebar from the
            // content.
            return new Border { Width = 232, Background = System.Windows.Media.Brushes.White, BorderBrush = Ui.Border, BorderThickness = new Thickness(0, 0, 1, 0), Child = side };
        }

        /// <summary>
        /// Small semibold muted caption that separates groups of navigation buttons.
        /// </summary>
        private FrameworkElement SideLabel(string text)
        {
            TextBlock label = Ui.Text(text, 10, Ui.Muted, System.Windows.FontWeights.SemiBold);
            label.Margin = new Thickness(10, 8, 0, 6);
            return label;
        }

        /// <summary>
        /// Each button is a three-column grid: a 30 px icon badge, the name in a star column and an
        /// 18 px status marker. Clicking it calls ShowView with the same name used as the
        /// navButtons key.
        /// </summary>
        private Button NavButton(string name, string glyph, System.Windows.Media.Brush accent)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            // For Google Meet only, the glyph is drawn in Ui.Ink on its accent colour. Every other
            // entry uses a white glyph.
            Border icon = Ui.IconBadge(glyph, accent, name == "Google Meet" ? Ui.Ink : System.Windows.Media.Brushes.White, 22);
            icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);
            TextBlock label = Ui.Text(name, 13, Ui.Ink);
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);
            // Platform entries show a ring marker in the right column. Calendar, Scheduler and
            // Settings show empty text, so the column stays blank for them.
            TextBlock available = Ui.Text(name == "Calendar" || name == "Scheduler" || name == "Settings" ? "" : "○", 11, Ui.Muted);
            available.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            Grid.SetColumn(available, 2);
            grid.Children.Add(available);
            Button button = new Button
            {
                Content = grid,
                Height = 38,
                Margin = new Thickness(0, 2, 0, 2),
                Padding = new Thickness(10, 0, 8, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = name
            };
            // The lambda captures name, so each button opens its own view, and the view names
            // match the branches in ShowView.
            button.Click += (sender, e) => ShowView(name);
            Ui.ApplyRoundedButton(button, 9);
            // The indexer overwrites rather than throws, so building the sidebar twice would
            // re-point each key to the newer button.
            navButtons[name] = button;
            return button;
        }

        /// <summary>
        /// Any string is accepted. For example, ShowView("Teams") highlights only the Teams button
        /// and builds the Teams view, while a name with no branch, such as "Microsoft Teams",
        /// highlights no button and falls through to the Settings view.
        /// </summary>
        private void ShowView(string name)
        {
            currentView = name;
            foreach (KeyValuePair<string, Button> pair in navButtons)
            {
                bool active = pair.Key == name;
                pair.Value.Background = active ? Ui.Brush("#F8FAFC") : System.Windows.Media.Brushes.Transparent;
                pair.Value.BorderBrush = active ? Ui.Border : System.Windows.Media.Brushes.Transparent;
            }
            // The old view is dropped before the new one is added. Controls stored in fields by
            // the old view stay referenced until the new build overwrites them.
            contentHost.Children.Clear();
            if (name == "Zoom") contentHost.Children.Add(BuildZoomView());
            else if (name == "Teams") contentHost.Children.Add(BuildTeamsView());
            else if (name == "Google Meet") contentHost.Children.Add(BuildGoogleView());
            else if (name == "Calendar") contentHost.Children.Add(BuildCalendarView());
            else if (name == "Scheduler") contentHost.Children.Add(BuildSchedulerView());
            else contentHost.Children.Add(BuildSettingsView());
        }

        /// <summary>
        /// Sign-in state is read once here. The view is a snapshot, so handlers that change the
        /// account call ShowView("Zoom") to redraw it.
        /// </summary>
        private FrameworkElement BuildZoomView()
        {
            bool signedIn = zoomOAuth.IsSignedIn;
            DockPanel panel = new DockPanel();
            // The status line is docked to the bottom and added before the scroll area, so the
            // ScrollViewer, as the last child, fills the space above it.
            TextBlock status = Ui.Text("", 13, Ui.Red);
            DockPanel.SetDock(status, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(status);
            ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel stack = new StackPanel();
            DockPanel header = new DockPanel();
            // Signed in, the button reads "Disconnect" in slate at 96 px. Signed out, it reads
            // "Sign in" in blue at 76 px.
            Button signIn = Ui.Button(signedIn ? "Disconnect" : "Sign in", signedIn ? Ui.Brush("#475569") : Ui.Blue, System.Windows.Media.Brushes.White, signedIn ? 96 : 76);
            Button sync = Ui.SecondaryButton("Sync", 72);
            sync.Margin = new Thickness(0, 0, 8, 0);
            sync.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            // Both buttons dock right in the order they are added: Sign in takes the far right,
            // Sync sits to its left, and the header text fills the rest.
            DockPanel.SetDock(signIn, System.Windows.Controls.Dock.Right);
            DockPanel.SetDock(sync, System.Windows.Controls.Dock.Right);
            header.Children.Add(signIn);
            header.Children.Add(sync);
            string subtitle = signedIn ? "Signed in as " + zoomOAuth.DisplayName + " · Meeting status: Idle" : "Not signed in to Zoom · Meeting status: Idle";
            header.Children.Add(Ui.Header(Ui.Icons.Video, Ui.Blue, "Zoom Workplace", subtitle));
            stack.Children.Add(header);

            Grid actions = new Grid { Margin = new Thickness(0, 20, 0, 14) };
            // Five equal star columns, one for each action tile. AddTile sets the gaps between
            // them.
            for (int i = 0; i < 5; i++) actions.ColumnDefinitions.Add(new ColumnDefinition());
            // Only New meeting is primary, which draws it filled with the accent colour.
            Button newMeeting = ActionTile(Ui.Icons.Video, "New meeting", "Start instantly", Ui.Blue, true);
            Button join = ActionTile(Ui.Icons.Add, "Join", "With ID or invite link", Ui.Blue);
            Button schedule = ActionTile(Ui.Icons.Calendar, "Schedule", "Plan a meeting", Ui.Blue);
            Button webinar = ActionTile(Ui.Icons.Webinar, "Webinar", "Host a Zoom webinar", Ui.Blue);
            Button autoJoin = ActionTile(Ui.Icons.Lightning, "Auto join", "Join on time for you", Ui.Blue);
            AddTile(actions, newMeeting, 0);
            AddTile(actions, join, 1);
            AddTile(actions, schedule, 2);
            AddTile(actions, webinar, 3);
            AddTile(actions, autoJoin, 4);
            stack.Children.Add(actions);

            StackPanel options = new StackPanel();
            StackPanel row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Both options are disabled when the SDK cannot join natively. joinZoom reads their
            // state only at join time.
            CheckBox video = new CheckBox
            {
                Content = "Start with video off",
                Margin = new Thickness(0, 0, 18, 0),
                IsEnabled = zoomMeetingSdk.CanJoinNatively
            };
            CheckBox audio = new CheckBox
            {
                Content = "Don't connect audio",
                IsEnabled = zoomMeetingSdk.CanJoinNatively
            };
            string optionReason = zoomMeetingSdk.AvailabilityMessage;
            video.ToolTip = optionReason;
            audio.ToolTip = optionReason;
            row.Children.Add(video);
            row.Children.Add(audio);
            options.Children.Add(row);
            TextBlock optionInfo = Ui.Text(optionReason, 11, Ui.Muted);
            optionInfo.Margin = new Thickness(0, 7, 0, 0);
            options.Children.Add(optionInfo);
            Border optionsCard = Ui.Card(options);
            optionsCard.Margin = new Thickness(0, 0, 0, 14);
            stack.Children.Add(optionsCard);
            // The connected-account card appears only when signed in, and the scopes line appears
            // only when GrantedScopes has non-blank text.
            if (signedIn)
            {
                StackPanel connected = new StackPanel();
                connected.Children.Add(Ui.Text("Connected Zoom account", 13, Ui.Ink, System.Windows.FontWeights.SemiBold));
                connected.Children.Add(Ui.Text(zoomOAuth.DisplayName + "  ·  Tokens protected for this Windows user", 12, Ui.Muted));
                if (!string.IsNullOrWhiteSpace(zoomOAuth.GrantedScopes))
                {
                    TextBlock scopes = Ui.Text("Granted permissions: " + zoomOAuth.GrantedScopes, 11, Ui.Muted);
                    scopes.TextWrapping = TextWrapping.Wrap;
                    scopes.Margin = new Thickness(0, 5, 0, 0);
                    connected.Children.Add(scopes);
                }
                Border connectedCard = Ui.Card(connected);
                connectedCard.Margin = new Thickness(0, 0, 0, 14);
                stack.Children.Add(connectedCard);
            }
            // These stay null when signed out, which tells ShowZoomPanels that no remote create or
            // refresh is available.
            Func<MeetingItem, Task<MeetingItem>> zoomRemoteCreate = zoomOAuth.IsSignedIn ? zoomOAuth.CreateMeetingAsync : null;
            // Wraps the sync so it fits Func<Task>. The imported count is discarded here.
            Func<Task> zoomRefresh = zoomOAuth.IsSignedIn ? async () => await SyncZoomMeetingsAsync() : null;
            zoomPanels = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            zoomPanels.ColumnDefinitions.Add(new ColumnDefinition());
            zoomPanels.ColumnDefinitions.Add(new ColumnDefinition());
            ShowZoomPanels(zoomRemoteCreate, zoomRefresh);
            stack.Children.Add(zoomPanels);
            // The Zoom table gets the Details and Summary tools and the Meeting ID and Kind
            // columns.
            stack.Children.Add(MeetingTable("Zoom", true));
            scroll.Content = stack;
            panel.Children.Add(scroll);

            // The disconnect branch is local only: it clears the session, saves and rebuilds. The
            // connect branch waits for browser sign-in, imports meetings, saves and then rebuilds.
            // In both branches ShowView replaces this panel, so the status text set just before
            // belongs to the discarded view.
            signIn.Click += async (sender, e) =>
            {
                if (zoomOAuth.IsSignedIn)
                {
                    zoomOAuth.DisconnectLocal();
                    store.Save();
                    status.Text = "Zoom was disconnected.";
                    ShowView("Zoom");
                    return;
                }
                status.Text = "Opening Zoom sign-in in your browser...";
                await zoomOAuth.ConnectAsync(this);
                int importedCount = await SyncZoomMeetingsAsync();
                store.Save();
                status.Text = "Connected as " + zoomOAuth.DisplayName + ". " + importedCount + " Zoom meetings imported.";
                ShowView("Zoom");
            };
            // Sync leaves the view in place, so its status messages stay visible. The table is not
            // rebuilt here.
            sync.Click += async (sender, e) =>
            {
                status.Text = "Synchronising Zoom meetings...";
                int importedCount = await SyncZoomMeetingsAsync();
                store.Save();
                status.Text = "Synchronisation complete: " + importedCount + " Zoom meetings imported.";
            };
            // The button is always clickable. The signed-in check happens on click, and a
            // signed-out user only gets a status message.
            newMeeting.Click += (sender, e) =>
            {
                if (zoomOAuth.IsSignedIn) OpenInternalSite(ZoomNewMeetingUrl, "Zoom new meeting");
                else status.Text = "Sign in to Zoom before creating a meeting.";
            };
            // The checkbox states are read when the join runs, not when the view is built. They
            // are passed in audio-then-video order.
            Action<string> joinZoom = target => OpenMeetingFromDashboard(target, audio.IsChecked == true, video.IsChecked == true);
            // Join and Auto join open the same dialog with the same join action.
            join.Click += (sender, e) => JoinPlatform("Zoom", joinZoom);
            schedule.Click += AddZoomMeetingClick;
            // The status block is passed in so the webinar call can report its progress in this
            // view.
            webinar.Click += async (sender, e) => await CreateZoomWebinarAsync(status);
            autoJoin.Click += (sender, e) => JoinPlatform("Zoom", joinZoom);
            return panel;
        }

        /// <summary>
        /// Thin wrapper that returns the number of meetings imported by SyncZoomAccountAsync.
        /// </summary>
        private async Task<int> SyncZoomMeetingsAsync()
        {
            return await SyncZoomAccountAsync();
        }

        /// <summary>
        /// Like the Zoom view, this reads Microsoft sign-in state once and hands the controls to a
        /// TeamsViewHandlers object, which does the actual work.
        /// </summary>
        private FrameworkElement BuildTeamsView()
        {
            bool signedIn = microsoftOAuth.IsSignedIn;
            StackPanel stack = new StackPanel();
            DockPanel header = new DockPanel();
            Button signIn = Ui.Button(signedIn ? "Sign out" : "Sign in with Microsoft", signedIn ? Ui.Brush("#475569") : Ui.Teams, System.Windows.Media.Brushes.White, signedIn ? 92 : 160);
            Button sync = Ui.SecondaryButton("Sync", 72);
            sync.Margin = new Thickness(0, 0, 8, 0);
            sync.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            Button autoJoin = Ui.ButtonWithIcon(Ui.Icons.Lightning, "Auto join", System.Windows.Media.Brushes.White, Ui.Teams, 118);
            // The three header buttons dock right in the order added: Sign in is rightmost, then
            // Sync, then Auto join. The 10 px left margin separates Sign in from Sync.
            signIn.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(signIn, System.Windows.Controls.Dock.Right);
            DockPanel.SetDock(sync, System.Windows.Controls.Dock.Right);
            DockPanel.SetDock(autoJoin, System.Windows.Controls.Dock.Right);
            header.Children.Add(signIn);
            header.Children.Add(sync);
            header.Children.Add(autoJoin);
            header.Children.Add(Ui.Header(Ui.Icons.People, Ui.Teams, "Microsoft Teams", signedIn ? "Signed in as " + microsoftOAuth.DisplayName : "Not signed in to Teams"));
            stack.Children.Add(header);
            StackPanel create = new StackPanel();
            create.Children.Add(Ui.Text("Create a meeting", 16, Ui.Ink, System.Windows.FontWeights.SemiBold));
            TextBlock intro = Ui.Text("Creates an online meeting in your Teams account", 12, Ui.Muted);
            intro.Margin = new Thickness(0, 4, 0, 12);
            create.Children.Add(intro);
            create.Children.Add(Ui.Text("Subject", 12));
            // Columns: subject in a star column, a 12 px gap, 94 px for Create and 110 px for Join
            // created.
            Grid row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(94) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            TextBox subject = Ui.TextBox("New Teams Meeting", "Meeting subject");
            Button createButton = Ui.Button("Create", Ui.Teams, System.Windows.Media.Brushes.White, 82);
            Button joinCreated = Ui.SecondaryButton("Join created", 104);
            // Create works only when signed in. Join created starts disabled and is left for the
            // handlers to enable.
            createButton.IsEnabled = signedIn;
            joinCreated.IsEnabled = false;
            Grid.SetColumn(subject, 0);
            Grid.SetColumn(createButton, 2);
            Grid.SetColumn(joinCreated, 3);
            row.Children.Add(subject);
            row.Children.Add(createButton);
            row.Children.Add(joinCreated);
            create.Children.Add(row);
            TextBlock info = Ui.Text(signedIn ? "Creates a Teams meeting in your Microsoft 365 calendar." : "Connect Microsoft to create a Teams meeting and synchronize your calendar.", 12, Ui.Muted);
            info.Margin = new Thickness(0, 12, 0, 0);
            create.Children.Add(info);
            Border createCard = Ui.Card(create);
            createCard.Margin = new Thickness(0, 20, 0, 16);
            stack.Children.Add(createCard);
            StackPanel web = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            web.Children.Add(Ui.IconBadge(Ui.Icons.People, Ui.Brush("#F1EEFF"), Ui.Teams, 54));
            TextBlock title = Ui.Text("Microsoft Teams workspace", 18, Ui.Ink, System.Windows.FontWeights.SemiBold);
            title.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            title.Margin = new Thickness(0, 12, 0, 5);
            web.Children.Add(title);
            TextBlock note = Ui.Text("Chats, meeting details and the full Teams web experience open in a dedicated MeetingDesk window.", 12, Ui.Muted);
            note.TextAlignment = System.Windows.TextAlignment.Center;
            note.TextWrapping = System.Windows.TextWrapping.Wrap;
            note.Width = 520;
            web.Children.Add(note);
            Button open = Ui.ButtonWithIcon(Ui.Icons.People, "Open Teams", Ui.Teams, System.Windows.Media.Brushes.White, 130);
            open.Margin = new Thickness(0, 14, 0, 0);
            open.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            web.Children.Add(open);
            Border webCard = Ui.Card(web);
            webCard.Margin = new Thickness(0, 0, 0, 16);
            stack.Children.Add(webCard);
            // The Teams table is built with the "Microsoft Teams" name, so it uses the Refresh
            // tool and the Source column.
            stack.Children.Add(UpcomingPanel("Microsoft Teams"));
            open.Click += (sender, e) => OpenInternalSite(TeamsWebUrl, "Microsoft Teams");
            // As in the Zoom view, null means no remote create or refresh while signed out.
            Func<MeetingItem, Task<MeetingItem>> remoteCreate = signedIn ? microsoftOAuth.CreateMeetingAsync : null;
            Func<Task> remoteRefresh = signedIn ? SyncMicrosoftAsync : null;
            // A new handler object is created for each build. It holds this view's controls, an
            // empty created-meeting join link, the remote delegates and the window that owns them.
            // All state set on it is lost when the view is rebuilt.
            TeamsViewHandlers handlers = new TeamsViewHandlers
            {
                signIn = signIn,
                sync = sync,
                subject = subject,
                createButton = createButton,
                joinCreated = joinCreated,
                info = info,
                createdJoinUrl = "",
                remoteCreate = remoteCreate,
                remoteRefresh = remoteRefresh,
                owner = this
            };
            signIn.Click += handlers.ConnectMicrosoft;
            sync.Click += handlers.SyncTeams;
            createButton.Click += handlers.CreateTeamsMeeting;
            joinCreated.Click += handlers.JoinTeams;
            autoJoin.Click += handlers.ManageTeamsAuto;
            return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Rebuilds whatever view is current, for use after state changes made outside the view's
        /// own handlers.
        /// </summary>
        private void RefreshCurrent()
        {
            ShowView(currentView);
        }

        /// <summary>
        /// All entries with the same Id are removed before the new one is added, so the list holds
        /// at most one per Id. For example, replacing Id "a" in [a, b] gives [b, a]. The store is
        /// saved on every call.
        /// </summary>
        private void AddOrReplace(MeetingItem meeting)
        {
            store.Meetings.RemoveAll(m => m.Id == meeting.Id);
            store.Meetings.Add(meeting);
            store.Save();
        }

        /// <summary>
        /// Opens the address in a new, non-modal browser window owned by this window.
        /// </summary>
        private void OpenInternalSite(string url, string title)
        {
            BrowserWindow.Create(this, url, title).Show();
        }

        /// <summary>
        /// Remote create and refresh are supplied only when the matching account is signed in, and
        /// both "Teams" and "Microsoft Teams" select Microsoft. ShowDialog blocks until the dialog
        /// closes, then the view is rebuilt to show any changes. A null open falls back to
        /// OpenMeeting.
        /// </summary>
        private void JoinPlatform(string platform, Action<string> open = null)
        {
            Func<MeetingItem, Task<MeetingItem>> remoteCreate = null;
            Func<Task> remoteRefresh = null;
            if (platform == "Zoom" && zoomOAuth.IsSignedIn)
            {
                remoteCreate = zoomOAuth.CreateMeetingAsync;
                remoteRefresh = SyncZoomMeetingsAsync;
            }
            else if ((platform == "Teams" || platform == "Microsoft Teams") && microsoftOAuth.IsSignedIn)
            {
                remoteCreate = microsoftOAuth.CreateMeetingAsync;
                remoteRefresh = SyncMicrosoftAsync;
            }
            else if (platform == "Google Meet" && googleOAuth.IsSignedIn)
            {
                remoteCreate = googleOAuth.CreateMeetingAsync;
                remoteRefresh = SyncGoogleAsync;
            }
            new AutoJoinDialog(this, store, platform, open ?? OpenMeeting, remoteCreate, remoteRefresh).ShowDialog();
            RefreshCurrent();
        }

        /// <summary>
        /// A primary tile inverts the colours: accent fill with white text and a white badge with
        /// an accent glyph. Other tiles are white with ink text and an accent badge.
        /// </summary>
        private Button ActionTile(string glyph, string title, string subtitle, System.Windows.Media.Brush accent, bool primary = false)
        {
            System.Windows.Media.Brush foreground = primary ? System.Windows.Media.Brushes.White : Ui.Ink;
            StackPanel content = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
            Border icon = Ui.IconBadge(glyph, primary ? System.Windows.Media.Brushes.White : accent, primary ? accent : System.Windows.Media.Brushes.White, 34);
            icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            content.Children.Add(icon);
            TextBlock titleText = Ui.Text(title, 14, foreground, System.Windows.FontWeights.SemiBold);
            titleText.Margin = new Thickness(0, 10, 0, 2);
            content.Children.Add(titleText);
            content.Children.Add(Ui.Text(subtitle, 11, primary ? System.Windows.Media.Brushes.White : Ui.Muted));
            // A NaN width, like the NaN height below, lets the tile size to its content and grid
            // cell.
            Button tile = Ui.Button("", primary ? accent : System.Windows.Media.Brushes.White, foreground, double.NaN);
            tile.Content = content;
            tile.Height = double.NaN;
            tile.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            return tile;
        }

        /// <summary>
        /// Inner edges get 6 px and the outer edges 0. With five columns, column 0 gets (0, 0, 6,
        /// 0) and column 4 gets (6, 0, 0, 0), giving 12 px gaps with flush outer edges.
        /// </summary>
        private static void AddTile(Grid grid, Button tile, int column)
        {
            tile.Margin = new Thickness(column == 0 ? 0 : 6, 0, column == grid.ColumnDefinitions.Count - 1 ? 0 : 6, 0);
            Grid.SetColumn(tile, column);
            grid.Children.Add(tile);
        }

        /// <summary>
        /// Non-Zoom tables use the Refresh tool and the Source column.
        /// </summary>
        private FrameworkElement UpcomingPanel(string platform)
        {
            return MeetingTable(platform, false);
        }

        /// <summary>
        /// zoomTools decides the toolbar (Details and Summary, or Refresh) and the extra columns.
        /// The grid starts with an empty list and is filled by the Upcoming tab handler at the end.
        /// </summary>
        private FrameworkElement MeetingTable(string platform, bool zoomTools)
        {
            // Written to the shared field, so the latest table's platform wins for every handler
            // that reads normalized.
            normalized = platform == "Teams" ? "Microsoft Teams" : platform;
            StackPanel panel = new StackPanel();
            DockPanel toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            StackPanel tools = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            Button join = Ui.SecondaryButton("Join", 70);
            join.Click += MeetingCalendarOpen_Click;
            tools.Children.Add(join);
            if (zoomTools)
            {
                // Stored in fields so that Details_Click and Summary_Click, and any code outside
                // this method, can use them.
                details = Ui.SecondaryButton("Details", 84);
                summary = Ui.SecondaryButton("Summary", 92);
                details.Margin = new Thickness(8, 0, 0, 0);
                summary.Margin = new Thickness(8, 0, 0, 0);
                details.Click += Details_Click;
                summary.Click += Summary_Click;
                tools.Children.Add(details);
                tools.Children.Add(summary);
            }
            else
            {
                refresh = Ui.IconButton(Ui.Icons.Refresh, System.Windows.Media.Brushes.White, Ui.Ink, 38, "Refresh calendar");
                refresh.Margin = new Thickness(8, 0, 0, 0);
                // Reads normalized when clicked, so it refreshes the platform of the most recently
                // built table.
                refresh.Click += async (sender, e) => await RefreshCalendarAsync(normalized);
                tools.Children.Add(refresh);
            }
            DockPanel.SetDock(tools, System.Windows.Controls.Dock.Right);
            toolbar.Children.Add(tools);
            StackPanel tabs = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The tab buttons are also kept in fields, most likely so the tab handlers can style
            // the active tab.
            upcoming = Ui.SecondaryButton("Upcoming", 96);
            history = Ui.SecondaryButton("History", 86);
            history.Margin = new Thickness(8, 0, 0, 0);
            upcoming.Click += Upcoming_Click;
            history.Click += History_Click;
            tabs.Children.Add(upcoming);
            tabs.Children.Add(history);
            toolbar.Children.Add(tabs);
            panel.Children.Add(toolbar);
            // Stored in the table field before Upcoming_Click runs, so the handler fills this new
            // grid.
            table = CreateDataGrid(new List<MeetingItem>(), zoomTools);
            panel.Children.Add(table);
            // Called directly with null event args to show upcoming meetings on first build.
            Upcoming_Click(this, null);
            return Ui.Card(panel);
        }

        /// <summary>
        /// Read-only, single-selection grid with explicit columns bound by property name, so
        /// MeetingItem must expose each bound property.
        /// </summary>
        private static DataGrid CreateDataGrid(IList<MeetingItem> items, bool zoomColumns)
        {
            DataGrid grid = new DataGrid
            {
                ItemsSource = items,
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = Ui.Border,
                BorderBrush = Ui.Border,
                Background = System.Windows.Media.Brushes.White,
                RowHeight = 34,
                MinHeight = 160
            };
            // Title takes the remaining width as a star column. The other columns have fixed pixel
            // widths.
            AddColumn(grid, "Title", "Title", new DataGridLength(1, DataGridLengthUnitType.Star));
            AddColumn(grid, "Platform", "Platform", new DataGridLength(120));
            AddColumn(grid, "Next", "NextWhenText", new DataGridLength(140));
            AddColumn(grid, "Duration", "DurationText", new DataGridLength(80));
            AddColumn(grid, "Repeat", "Repeat", new DataGridLength(110));
            AddColumn(grid, "Auto-join", "AutoJoinText", new DataGridLength(80));
            // Zoom tables add Meeting ID and Kind. All other tables add Source instead.
            if (zoomColumns)
            {
                AddColumn(grid, "Meeting ID", "ProviderId", new DataGridLength(120));
                AddColumn(grid, "Kind", "EntityKind", new DataGridLength(80));
            }
            else AddColumn(grid, "Source", "Source", new DataGridLength(120));
            return grid;
        }

        /// <summary>
        /// Adds a text column whose binding path is the given property name and whose header text
        /// is separate.
        /// </summary>
        private static void AddColumn(DataGrid grid, string header, string property, DataGridLength width)
        {
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(property), Width = width });
        }
    }
}
