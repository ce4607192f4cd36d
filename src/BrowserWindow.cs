/*
 * Shows a meeting provider's web page inside an embedded WebView2 control in a window owned by
 * another window. A toolbar holds back, forward, refresh and home buttons and a status line.
 * Create chooses the home link, labels and brushes from the URL's host, then the private
 * constructor builds the layout. The WebView2 core is created only after the window has loaded,
 * and NavigateInside does nothing before then. Once the core is ready, new-window requests load in
 * this same view, non-web schemes need a Yes/No answer before the shell opens them, and each
 * finished navigation refreshes the buttons and the status text.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MeetingDesk
{
    internal sealed class BrowserWindow : Window
    {
        /// <summary>
        /// Opened once, by BrowserWindowLoaded, after the core has been created and the handlers
        /// are attached.
        /// </summary>
        private readonly string initialUrl;
        /// <summary>
        /// The home button's target; for hosts that match no provider, Create passes the starting
        /// URL, so home returns to the first page.
        /// </summary>
        private readonly string homeUrl;
        private readonly WebView2 browser;
        private readonly Button backButton;
        private readonly Button forwardButton;
        private readonly TextBlock statusText;

        /// <summary>
        /// Private, so callers go through Create, which supplies the provider-specific labels, home
        /// link and brushes.
        /// </summary>
        private BrowserWindow(Window owner, string url, string windowTitle, string headerTitle, string homeLabel,
                              string home, string glyph, Brush accent, Brush iconForeground, Brush navigationForeground)
        {
            Owner = owner;
            initialUrl = url;
            homeUrl = home;
            Title = windowTitle;
            Width = 1120;
            Height = 760;
            MinWidth = 760;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");

            var root = new Grid();
            // Row 0 is fixed at 58 px for the toolbar; row 1 uses the default star height, so the
            // browser fills the rest of the window.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
            root.RowDefinitions.Add(new RowDefinition());

            var toolbar = new Border
            {
                Background = Brushes.White,
                BorderBrush = Ui.Border,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 0, 14, 0)
            };
            var toolbarGrid = new DockPanel();

            var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            backButton = Ui.IconButton(Ui.Icons.Back, Brushes.White, navigationForeground, 36, "Back");
            forwardButton = Ui.IconButton(Ui.Icons.Forward, Brushes.White, navigationForeground, 36, "Forward");
            var refreshButton = Ui.IconButton(Ui.Icons.Refresh, Brushes.White, navigationForeground, 36, "Refresh");
            var homeButton = Ui.ButtonWithIcon(Ui.Icons.Home, homeLabel, Brushes.White, navigationForeground, 118);
            backButton.Margin = new Thickness(0, 0, 6, 0);
            forwardButton.Margin = new Thickness(0, 0, 6, 0);
            refreshButton.Margin = new Thickness(0, 0, 10, 0);
            System.Windows.Automation.AutomationProperties.SetName(backButton, "Back");
            System.Windows.Automation.AutomationProperties.SetName(forwardButton, "Forward");
            System.Windows.Automation.AutomationProperties.SetName(refreshButton, "Refresh");
            System.Windows.Automation.AutomationProperties.SetName(homeButton, homeLabel);
            nav.Children.Add(backButton);
            nav.Children.Add(forwardButton);
            nav.Children.Add(refreshButton);
            nav.Children.Add(homeButton);
            // nav is docked right and identity is added last, so identity fills the remaining left
            // space (DockPanel's LastChildFill defaults to true).
            DockPanel.SetDock(nav, Dock.Right);
            toolbarGrid.Children.Add(nav);

            var identity = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            identity.Children.Add(Ui.IconBadge(glyph, accent, iconForeground, 24));
            var titleStack = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(Ui.Text(headerTitle, 14, Ui.Ink, FontWeights.SemiBold));
            // Kept as a field because the load error paths and every navigation handler overwrite
            // it.
            statusText = Ui.Text("Loading securely inside MeetingDesk…", 10, Ui.Muted, FontWeights.Normal);
            titleStack.Children.Add(statusText);
            identity.Children.Add(titleStack);
            toolbarGrid.Children.Add(identity);

            toolbar.Child = toolbarGrid;
            Grid.SetRow(toolbar, 0);
            root.Children.Add(toolbar);

            browser = new WebView2
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            System.Windows.Automation.AutomationProperties.SetName(browser, headerTitle + " web content");
            Grid.SetRow(browser, 1);
            root.Children.Add(browser);
            Content = root;

            // There is no history yet; the first NavigationCompleted enables these through
            // UpdateButtons.
            backButton.IsEnabled = false;
            forwardButton.IsEnabled = false;
            backButton.Click += delegate { if (browser.CanGoBack) browser.GoBack(); };
            forwardButton.Click += delegate { if (browser.CanGoForward) browser.GoForward(); };
            // CoreWebView2 is null until EnsureCoreWebView2Async finishes in BrowserWindowLoaded,
            // so an early refresh click is ignored.
            refreshButton.Click += delegate { if (browser.CoreWebView2 != null) browser.Reload(); };
            homeButton.Click += delegate { NavigateInside(homeUrl); };
            Loaded += BrowserWindowLoaded;
            // Releases the WebView2 control when the window closes.
            Closed += delegate { browser.Dispose(); };
        }

        internal static BrowserWindow Create(Window owner, string url, string requestedTitle)
        {
            Uri uri;
            // Lowercasing first makes the Contains checks below ignore case.
            string host = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host.ToLowerInvariant() : "";
            if (host.Contains("zoom.us"))
                return new BrowserWindow(owner, url, requestedTitle, requestedTitle, "Zoom home", "https://zoom.us/", Ui.Icons.Video, Ui.Blue, Brushes.White, Ui.Blue);
            if (host.Contains("teams.microsoft.com") || host.Contains("microsoftonline.com"))
                return new BrowserWindow(owner, url, requestedTitle, requestedTitle, "Teams home", "https://teams.microsoft.com/v2/", Ui.Icons.People, Ui.Teams, Brushes.White, Ui.Teams);
            if (host.Contains("meet.google.com") || host.Contains("accounts.google.com"))
                return new BrowserWindow(owner, url, requestedTitle, requestedTitle, "Meet home", "https://meet.google.com/", Ui.Icons.Video, Ui.Meet, Ui.Ink, Ui.MeetDark);
            return new BrowserWindow(owner, url, requestedTitle, requestedTitle, "Home", url, Ui.Icons.Link, Ui.Ink, Brushes.White, Ui.Ink);
        }

        /// <summary>
        /// async void because it is an event handler, so every exception is caught here rather than
        /// left to escape. The core must exist before the settings and handlers are applied, and
        /// the first navigation comes last so the handlers see it.
        /// </summary>
        private async void BrowserWindowLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The path is fixed under the user's local app data, so every BrowserWindow shares
                // one browser profile, including cookies, across windows and runs.
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingDesk", "WebView2");
                // Does nothing if the folder already exists.
                Directory.CreateDirectory(userDataFolder);
                // Passing null for the browser folder makes WebView2 use the installed runtime.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await browser.EnsureCoreWebView2Async(environment);
                browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                browser.CoreWebView2.NewWindowRequested += BrowserNewWindowRequested;
                browser.CoreWebView2.NavigationStarting += BrowserNavigationStarting;
                browser.CoreWebView2.NavigationCompleted += BrowserNavigationCompleted;
                NavigateInside(initialUrl);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Thrown when no WebView2 Runtime is installed; the window stays open and shows
                // this in the status line.
                statusText.Text = "Microsoft Edge WebView2 Runtime is required.";
                MessageBox.Show(this,
                    "MeetingDesk needs Microsoft Edge WebView2 Runtime to display provider websites inside the app. Install the Evergreen WebView2 Runtime, then reopen this screen.",
                    "WebView2 Runtime required", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                statusText.Text = "This page could not be opened.";
                MessageBox.Show(this, "Could not open this page inside MeetingDesk.\n\n" + exception.Message,
                                "MeetingDesk", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Setting Handled without giving a new window suppresses the popup, and the target
        /// replaces the current page in this view. NavigateInside drops targets that are not
        /// absolute URLs.
        /// </summary>
        private void BrowserNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            NavigateInside(e.Uri);
        }

        /// <summary>
        /// URIs that do not parse go ahead untouched. http, https, about and data only update the
        /// status; about and data URIs have an empty Host, so the status reads "Loading …". Any
        /// other scheme, such as "mailto:", is cancelled and the user is asked first.
        /// </summary>
        private void BrowserNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri uri;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)) return;
            string scheme = uri.Scheme.ToLowerInvariant();
            if (scheme == "http" || scheme == "https" || scheme == "about" || scheme == "data")
            {
                statusText.Text = "Loading " + uri.Host + "…";
                return;
            }

            // Cancelled before the prompt, so WebView2 never handles the scheme itself, whatever
            // the user answers.
            e.Cancel = true;
            // No is the default button, so pressing Enter declines.
            MessageBoxResult choice = MessageBox.Show(this,
                "This page wants to open an installed app for \"" + uri.Scheme + ":\" links.\n\n" + uri.AbsoluteUri + "\n\nOpen it?",
                "MeetingDesk", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (choice != MessageBoxResult.Yes)
            {
                statusText.Text = "The app link was not opened.";
                return;
            }

            try
            {
                // UseShellExecute lets Windows pass the URI to the handler registered for its
                // scheme. Without it, Process.Start would try to run the string as a file.
                // Failures, such as a scheme with no registered handler, land in the catch.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true });
                statusText.Text = "Opened the installed meeting app.";
            }
            catch (Exception exception)
            {
                statusText.Text = "The installed meeting app could not be opened.";
                MessageBox.Show(this, exception.Message, "MeetingDesk", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on both success and failure, so the buttons always match the history. A failure
        /// shows the WebErrorStatus enum name, e.g. "(ConnectionAborted)".
        /// </summary>
        private void BrowserNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            UpdateButtons();
            if (e.IsSuccess)
            {
                Uri uri;
                // The host is read back from browser.Source; a missing or unparseable source falls
                // back to "Page loaded".
                statusText.Text = Uri.TryCreate(browser.Source == null ? "" : browser.Source.AbsoluteUri, UriKind.Absolute, out uri)
                    ? "Secure page · " + uri.Host
                    : "Page loaded";
            }
            else
            {
                statusText.Text = "Could not load this page (" + e.WebErrorStatus + ").";
            }
        }

        /// <summary>
        /// Returns without error if the core does not exist yet or the URL is not absolute. A home
        /// click before loading finishes therefore does nothing. Navigate receives the normalized
        /// AbsoluteUri.
        /// </summary>
        private void NavigateInside(string url)
        {
            if (browser.CoreWebView2 == null) return;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return;
            browser.CoreWebView2.Navigate(uri.AbsoluteUri);
        }

        private void UpdateButtons()
        {
            backButton.IsEnabled = browser.CanGoBack;
            forwardButton.IsEnabled = browser.CanGoForward;
        }
    }
}
