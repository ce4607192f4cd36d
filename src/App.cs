/*
 * Starts a desktop meeting-scheduler app, keeps its meetings and settings on disk, and builds its
 * styled controls in code without markup. Main starts the app with a global exception handler that
 * writes to a local crash log. MeetingItem holds one meeting and expands its recurrence into
 * concrete start times. AppStore loads all meetings and settings from one JSON file when it is
 * constructed and rewrites the whole file on each Save, guarded by a named mutex. The Ui helpers
 * return new controls with rounded templates, shared brushes and icon glyphs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

using System.Windows.Data;
using Path = System.IO.Path;

namespace MeetingDesk
{
    public static class App
    {
        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment, so Main must carry this
        /// attribute.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            try
            {
                // With this mode the process ends when the main window closes, even if other
                // windows are still open.
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                // This handler only sees exceptions raised on the dispatcher thread while Run is
                // active.
                app.DispatcherUnhandledException += (sender, e) =>
                {
                    LogCrash(e.Exception);
                    MessageBox.Show("MeetingDesk encountered an unexpected error and recorded diagnostic information locally.\n\n" + e.Exception.Message,
                        "MeetingDesk", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Marking the exception handled keeps the application running after the
                    // message box instead of terminating.
                    e.Handled = true;
                };
                // Run blocks until shutdown; an exception thrown while constructing MainWindow
                // happens before Run and reaches the outer catch instead of the handler.
                app.Run(new MainWindow());
            }
            catch (Exception ex)
            {
                // This path covers startup failures, after which Main returns and the process
                // exits.
                LogCrash(ex);
                MessageBox.Show("MeetingDesk could not start. Diagnostic information was saved locally.\n\n" + ex.Message,
                    "MeetingDesk", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Appends a round-trip UTC timestamp, then the exception's full ToString text, including
        /// stack trace and inner exceptions, then a blank line, to crash.log under local
        /// application data.
        /// </summary>
        static void LogCrash(Exception exception)
        {
            // Every failure here is swallowed so that logging can never raise a second exception
            // from inside a crash handler.
            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingDesk");
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "crash.log"), DateTime.UtcNow.ToString("o") + Environment.NewLine + exception + Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }
    }

    /// <summary>
    /// Only properties marked DataMember are written to state.json; the display-text properties
    /// below are computed and never stored.
    /// </summary>
    [DataContract]
    public sealed class MeetingItem
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public string Platform { get; set; }
        [DataMember] public DateTime Start { get; set; }
        [DataMember] public int DurationMinutes { get; set; }
        [DataMember] public string JoinUrl { get; set; }
        [DataMember] public string Repeat { get; set; }
        [DataMember] public bool AutoJoin { get; set; }
        [DataMember] public string Source { get; set; }
        [DataMember] public bool ReminderShown { get; set; }
        [DataMember] public bool AutoJoinTriggered { get; set; }
        // Recurrence
        [DataMember] public int RepeatInterval { get; set; }             // every N days/weeks/months
        [DataMember] public int RepeatCount { get; set; }               // number of occurrences to repeat
        [DataMember] public DateTime RepeatEndDate { get { return repeatEndDate; } set { repeatEndDate = value == DateTime.MinValue ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value; } }        // optional end date (inclusive); "none" (MinValue) is kept as UTC so the JSON serializer need not shift it below MinValue
        private DateTime repeatEndDate;
        [DataMember] public string LastReminderOccurrenceKey { get; set; }
        [DataMember] public string LastAutoJoinOccurrenceKey { get; set; }
        [DataMember] public string ProviderId { get; set; }
        [DataMember] public string ProviderUuid { get; set; }
        [DataMember] public string EntityKind { get; set; }
        [DataMember] public bool ZoomUsePmi { get; set; }
        [DataMember] public string ZoomPasscode { get; set; }
        /// <summary>
        /// DataContractJsonSerializer does not run constructors when it reads a file, so these
        /// defaults apply only to new items; fields missing from a file stay null or zero, which
        /// GetOccurrences tolerates.
        /// </summary>
        public MeetingItem()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            Id = Guid.NewGuid().ToString("N");
            Title = "New meeting";
            Platform = "Zoom";
            // Start is local time, one hour after the item is created.
            Start = DateTime.Now.AddHours(1);
            DurationMinutes = 30;
            JoinUrl = "";
            Repeat = "Does not repeat";
            RepeatInterval = 1;
            RepeatCount = 10;
            // MinValue is the sentinel for "no end date".
            RepeatEndDate = DateTime.MinValue;
            LastReminderOccurrenceKey = "";
            LastAutoJoinOccurrenceKey = "";
            Source = "MeetingDesk";
            ProviderId = "";
            ProviderUuid = "";
            EntityKind = "Meeting";
            ZoomPasscode = "";
        }
        /// <summary>
        /// Formats with the current culture's day and month names, a 24-hour clock and two spaces
        /// before the time.
        /// </summary>
        public string WhenText { get { return Start.ToString("ddd, MMM d  HH:mm"); } }
        /// <summary>
        /// Falls back to Start when no occurrence remains at or after now, as with a past one-off
        /// meeting or a finished series.
        /// </summary>
        public string NextWhenText { get { var next = GetNextOccurrence(DateTime.Now); return (next ?? Start).ToString("ddd, MMM d  HH:mm"); } }
        public string DurationText { get { return DurationMinutes + " min"; } }
        public string AutoJoinText { get { return AutoJoin ? "On" : "Off"; } }
        /// <summary>
        /// Takes the first value of the lazy sequence, so at most one step beyond the first match
        /// is ever computed.
        /// </summary>
        public DateTime? GetNextOccurrence(DateTime from)
        {
            foreach (var o in GetOccurrences(from, DateTime.MaxValue))
                return o; // first = next
            return null;
        }
        /// <summary>
        /// Lazily yields occurrence starts in the half-open range [rangeStart, rangeEnd), in
        /// ascending order.
        /// </summary>
        public IEnumerable<DateTime> GetOccurrences(DateTime rangeStart, DateTime rangeEnd)
        {
            // An empty or inverted range yields nothing.
            if (rangeEnd <= rangeStart) yield break;
            string repeat = Repeat ?? "Does not repeat";
            // Zero or negative stored values, including those from older files that lack the
            // fields, fall back to 10 occurrences and an interval of 1.
            int count = RepeatCount > 0 ? RepeatCount : 10;
            int interval = RepeatInterval > 0 ? RepeatInterval : 1;
            // A null or empty Repeat counts as a one-off; a one-off is yielded only if Start
            // itself lies inside the range.
            if (repeat == "Does not repeat" || repeat.Length == 0)
            {
                if (Start >= rangeStart && Start < rangeEnd) yield return Start;
                yield break;
            }
            // The cursor always begins at Start, even when rangeStart is much later, so the series
            // keeps the phase set by Start.
            DateTime cursor = Start;
            int yielded = 0;
            // The count limits the series measured from Start, not the occurrences inside the
            // range. Example: Daily, count 10, range beginning on day 5 of the series yields days
            // 5 to 9, five values.
            while (yielded < count)
            {
                // The end date compares calendar dates only, so an occurrence at any time on the
                // end date is still kept.
                if (RepeatEndDate > DateTime.MinValue && cursor.Date > RepeatEndDate.Date) break;
                // Cursor values only grow, so the first one at or past rangeEnd ends the whole
                // sequence.
                if (cursor >= rangeEnd) break;
                if (cursor >= rangeStart) { yield return cursor; }
                // An unrecognised Repeat value yields at most Start and then stops, through the
                // final else branch.
                if (repeat == "Daily") cursor = cursor.AddDays(interval);
                else if (repeat == "Weekly") cursor = cursor.AddDays(7 * interval);
                else if (repeat == "Monthly") cursor = cursor.AddMonths(interval);
                else break;
                // Every step is counted, whether it fell inside the range or not.
                yielded++;
            }
        }
    }

    /// <summary>
    /// These constructor defaults apply to new settings and to files that have no Settings object;
    /// individual fields missing from a stored object stay at zero or false.
    /// </summary>
    [DataContract]
    public sealed class AppSettingsData
    {
        [DataMember] public int ReminderMinutes { get; set; }
        [DataMember] public bool AutomaticJoining { get; set; }
        [DataMember] public int JoinAheadSeconds { get; set; }
        [DataMember] public bool ZoomAutoJoin { get; set; }
        [DataMember] public bool TeamsAutoJoin { get; set; }
        [DataMember] public bool GoogleAutoJoin { get; set; }
        public AppSettingsData() { ReminderMinutes = 15; AutomaticJoining = true; JoinAheadSeconds = 60; }
    }

    /// <summary>
    /// Root object of state.json, wrapping the meeting list and the settings.
    /// </summary>
    [DataContract]
    sealed class PersistedState
    {
        [DataMember] public List<MeetingItem> Meetings { get; set; }
        [DataMember] public AppSettingsData Settings { get; set; }
    }

    /// <summary>
    /// Owns the in-memory meetings and settings. The constructor loads them, and callers change the
    /// lists in place and then call Save to rewrite the whole file.
    /// </summary>
    public sealed class AppStore
    {
        /// <summary>
        /// A named mutex in the session-local namespace, shared by every process in the same user
        /// session, so that saves from two instances do not interleave. Load does not take it.
        /// </summary>
        static readonly Mutex SaveMutex = new Mutex(false, "Local\\MeetingDesk.State");
        private readonly string filePath;
        public List<MeetingItem> Meetings { get; private set; }
        public AppSettingsData Settings { get; set; }
        /// <summary>
        /// Uses the same directory under local application data as the crash log.
        /// </summary>
        public AppStore()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingDesk");
            Directory.CreateDirectory(directory);
            filePath = Path.Combine(directory, "state.json");
            Meetings = new List<MeetingItem>();
            Settings = new AppSettingsData();
            Load();
        }
        public void Load()
        {
            // With no file yet, the defaults set by the constructor remain.
            if (!File.Exists(filePath)) return;
            // Any read or parse failure copies the unreadable file to state.json.bak, overwriting
            // an earlier backup, and resets to defaults. The damaged file itself stays in place
            // until the next Save replaces it.
            try
            {
                using (var stream = File.OpenRead(filePath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(PersistedState));
                    var state = serializer.ReadObject(stream) as PersistedState;
                    // A file that holds null lists or settings gets fresh empty defaults, so
                    // callers never see null.
                    if (state != null) { Meetings = state.Meetings ?? new List<MeetingItem>(); Settings = state.Settings ?? new AppSettingsData(); }
                }
            }
            catch { try { File.Copy(filePath, filePath + ".bak", true); } catch { } Meetings = new List<MeetingItem>(); Settings = new AppSettingsData(); }
        }
        public void Save()
        {
            bool locked = false;
            string tempFile = null;
            try
            {
                // Waits at most ten seconds. An AbandonedMutexException means the previous owner
                // exited while holding the mutex; ownership still passes to this thread, so it
                // counts as locked.
                try { locked = SaveMutex.WaitOne(TimeSpan.FromSeconds(10)); }
                catch (AbandonedMutexException) { locked = true; }
                // On timeout the caller receives an IOException and nothing is written.
                if (!locked) throw new IOException("MeetingDesk could not acquire the state-file lock.");
                var state = new PersistedState { Meetings = Meetings, Settings = Settings };
                // A unique temporary name beside the target keeps both files on the same volume,
                // so replace and move can swap them without copying data.
                tempFile = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (var stream = File.Create(tempFile))
                {
                    var serializer = new DataContractJsonSerializer(typeof(PersistedState));
                    serializer.WriteObject(stream, state);
                    // Pushes buffered bytes to the file before it is closed and swapped in.
                    stream.Flush();
                }
                try
                {
                    // File.Replace swaps the new content in with no backup file, and ignores
                    // metadata merge errors; Move handles the first save.
                    if (File.Exists(filePath)) File.Replace(tempFile, filePath, null, true);
                    else File.Move(tempFile, filePath);
                    // Clearing the name stops the finally block from deleting a file that is now
                    // the real state file.
                    tempFile = null;
                }
                catch (UnauthorizedAccessException)
                {
                    // The fallback copies over the target in place, and the temporary file is then
                    // deleted in finally because its name is still set.
                    File.Copy(tempFile, filePath, true);
                }
                catch (IOException)
                {
                    File.Copy(tempFile, filePath, true);
                }
            }
            finally
            {
                // Removes a leftover temporary file after a failed write or after the copy
                // fallback.
                if (!string.IsNullOrEmpty(tempFile))
                {
                    try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                }
                // A mutex is owned by a thread, so it is released here on the same thread that
                // acquired it, and only if it was acquired.
                if (locked) SaveMutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Factory helpers that build fully styled WPF controls in code. The brush fields are created
    /// once and shared by every control that uses them.
    /// </summary>
    internal static class Ui
    {
        public static readonly Brush Background = Brush("#FAFBFC");
        public static readonly Brush Surface = Brushes.White;
        public static readonly Brush Ink = Brush("#111827");
        public static readonly Brush Muted = Brush("#667085");
        public static readonly Brush Border = Brush("#E1E5EA");
        public static readonly Brush Blue = Brush("#1478E6");
        public static readonly Brush Teams = Brush("#635BBD");
        public static readonly Brush Meet = Brush("#F9AB00");
        public static readonly Brush MeetDark = Brush("#7A5200");
        public static readonly Brush Red = Brush("#B42335");
        public static readonly Brush Gold = Brush("#FFBD00");
        /// <summary>
        /// Parses a "#RRGGBB" string through ColorConverter; an invalid string throws.
        /// </summary>
        public static SolidColorBrush Brush(string hex) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        /// <summary>
        /// Every text block wraps and is centred vertically, so long labels grow taller instead of
        /// being clipped.
        /// </summary>
        public static TextBlock Text(string value, double size, Brush color, FontWeight weight)
        { return new TextBlock { Text = value, FontSize = size, Foreground = color, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }; }
        public static TextBlock Text(string value, double size) { return Text(value, size, Ink, FontWeights.Normal); }
        public static TextBlock Text(string value, double size, Brush color) { return Text(value, size, color, FontWeights.Normal); }
        /// <summary>
        /// White and transparent backgrounds get the neutral Border brush so that their edge stays
        /// visible; any other background doubles as its own border. The check compares references,
        /// so only the shared Brushes.White and Brushes.Transparent instances match.
        /// </summary>
        public static Button Button(string text, Brush background, Brush foreground, double width)
        {
            var button = new Button
            {
                Content = text, Height = 36, Width = width, Background = background, Foreground = foreground,
                BorderBrush = ReferenceEquals(background, Brushes.Transparent) || ReferenceEquals(background, Brushes.White) ? Border : background,
                BorderThickness = new Thickness(1), Padding = new Thickness(14, 0, 14, 0), FontSize = 13, FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
            };
            ApplyRoundedButton(button, 8);
            return button;
        }
        /// <summary>
        /// Replaces the button's whole template with a rounded Border around a ContentPresenter,
        /// which removes the default chrome. The Border binds to the button's own Background,
        /// BorderBrush and BorderThickness, so later changes to those properties still show.
        /// </summary>
        public static void ApplyRoundedButton(Button button, double radius)
        {
            var visual = new FrameworkElementFactory(typeof(Border));
            // The name lets the trigger setters below target this Border.
            visual.Name = "ButtonBorder";
            visual.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(radius));
            visual.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            visual.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new Binding("Background")
            { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            visual.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, new Binding("BorderBrush")
            { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            visual.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty, new Binding("BorderThickness")
            { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new Binding("HorizontalContentAlignment")
            { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            content.SetBinding(FrameworkElement.VerticalAlignmentProperty, new Binding("VerticalContentAlignment")
            { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            // Padding becomes the presenter's margin, since the template has no other place that
            // applies it.
            content.SetBinding(FrameworkElement.MarginProperty, new Binding("Padding")
            { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            visual.AppendChild(content);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = visual };
            // Each state only lowers the opacity of the named Border; the content presenter sits
            // inside it, so the label fades too.
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.44, "ButtonBorder"));
            template.Triggers.Add(disabled);
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78, "ButtonBorder"));
            template.Triggers.Add(pressed);
            var hovered = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hovered.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88, "ButtonBorder"));
            template.Triggers.Add(hovered);
            button.Template = template;
        }

        /// <summary>
        /// The glyph text block gets its own foreground and zero button padding, so a narrow fixed
        /// width still centres the icon.
        /// </summary>
        public static Button IconButton(string glyph, Brush background, Brush foreground, double width, string tooltip)
        {
            var button = Button("", background, foreground, width);
            button.Content = new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 15,
                Foreground = foreground, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            button.ToolTip = tooltip; button.Padding = new Thickness(0); return button;
        }
        /// <summary>
        /// Places the glyph left of the label with a 7-pixel gap, the pair centred inside the
        /// button.
        /// </summary>
        public static Button ButtonWithIcon(string glyph, string text, Brush background, Brush foreground, double width)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(new TextBlock
            { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 14, Foreground = foreground, Margin = new Thickness(0,0,7,0), VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(Text(text, 13, foreground, FontWeights.SemiBold));
            var button = Button("", background, foreground, width);
            button.Content = panel; return button;
        }
        /// <summary>
        /// Restyles a CheckBox as a switch. Unchecked shows a grey thumb on the left of a light
        /// track; checked moves the thumb right, turns it white and fills the track with the
        /// accent. The template has no ContentPresenter, so any Content set on the toggle is not
        /// drawn, while clicking still toggles it.
        /// </summary>
        public static CheckBox Toggle(bool isChecked, Brush accent)
        {
            var toggle = new CheckBox { IsChecked = isChecked, Width = 40, Height = 22, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            var track = new FrameworkElementFactory(typeof(Border)) { Name = "Track" };
            track.SetValue(System.Windows.Controls.Border.BackgroundProperty, Brush("#E5E7EB")); track.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(11));
            var thumb = new FrameworkElementFactory(typeof(Ellipse)) { Name = "Thumb" };
            thumb.SetValue(Shape.FillProperty, Brush("#667085")); thumb.SetValue(FrameworkElement.WidthProperty, 16.0); thumb.SetValue(FrameworkElement.HeightProperty, 16.0);
            thumb.SetValue(FrameworkElement.MarginProperty, new Thickness(3)); thumb.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left); thumb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            track.AppendChild(thumb);
            var template = new ControlTemplate(typeof(CheckBox)) { VisualTree = track };
            var trigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            trigger.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, accent, "Track")); trigger.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "Thumb")); trigger.Setters.Add(new Setter(Shape.FillProperty, Brushes.White, "Thumb"));
            template.Triggers.Add(trigger);
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "Track"));
            template.Triggers.Add(disabled);
            toggle.Template = template; return toggle;
        }
        public static Button SecondaryButton(string text, double width) { return Button(text, Brushes.White, Ink, width); }
        /// <summary>
        /// A NaN width leaves the button auto-sized to its content.
        /// </summary>
        public static Button SecondaryButton(string text, RoutedEventHandler click = null) { var b = Button(text, Brushes.White, Ink, double.NaN); if (click != null) b.Click += click; return b; }
        public static Button PrimaryButton(string text, RoutedEventHandler click = null) { var b = Button(text, Blue, Brushes.White, double.NaN); if (click != null) b.Click += click; return b; }
        /// <summary>
        /// An extension method that sets the Grid row and column attached properties and then adds
        /// the element; the positions only take effect when the collection belongs to a Grid.
        /// </summary>
        public static void Add(this UIElementCollection children, UIElement element, int row, int column)
        { Grid.SetRow(element, row); Grid.SetColumn(element, column); children.Add(element); }
        public static Border Card(UIElement child)
        { return new Border { Background = Surface, BorderBrush = Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Child = child }; }
        /// <summary>
        /// The corner radius is a quarter of the size but at least 8, and the glyph is 46% of the
        /// size. Example: size 44 gives a radius of 11 and a font size of 20.24.
        /// </summary>
        public static Border IconBadge(string glyph, Brush background, Brush foreground, double size)
        { return new Border
          { Width = size, Height = size, Background = background, CornerRadius = new CornerRadius(Math.Max(8, size / 4)), Child = new TextBlock {
                Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons"), Foreground = foreground, FontSize = size * .46,
                FontWeight = FontWeights.Normal, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
          } }; }
        /// <summary>
        /// This overload uses a white icon on the accent badge.
        /// </summary>
        public static StackPanel Header(string glyph, Brush accent, string title, string subtitle) { return Header(glyph, accent, Brushes.White, title, subtitle); }
        public static StackPanel Header(string glyph, Brush accent, Brush iconForeground, string title, string subtitle)
        {
            var h = new StackPanel { Orientation = Orientation.Horizontal };
            h.Children.Add(IconBadge(glyph, accent, iconForeground, 44));
            var texts = new StackPanel { Margin = new Thickness(14,0,0,0), VerticalAlignment = VerticalAlignment.Center };
            // The subtitle is prefixed with a bullet character and two spaces.
            texts.Children.Add(Text(title, 24, Ink, FontWeights.SemiBold)); texts.Children.Add(Text("●  " + subtitle, 13, Muted, FontWeights.Normal));
            h.Children.Add(texts);
            return h;
        }
        public static TextBox TextBox(string value, string tooltip)
        { return new TextBox { Text = value, Height = 36, Padding = new Thickness(10,7,10,5), FontSize = 13, BorderBrush = Border, BorderThickness = new Thickness(1), Background = Brushes.White, ToolTip = tooltip }; }
        /// <summary>
        /// Adds the values as raw items and selects the first one when any were given, so
        /// SelectedItem is non-null unless the list is empty.
        /// </summary>
        public static ComboBox Combo(params object[] values)
        { var c = new ComboBox { Height = 36, Padding = new Thickness(8,4,8,4), BorderBrush = Border, Background = Brushes.White, FontSize = 13 };
          foreach (var v in values) c.Items.Add(v); if (c.Items.Count > 0) c.SelectedIndex = 0; return c; }
        public static Separator Separator() { return new Separator { Background = Border, Margin = new Thickness(0,12,0,12) }; }
        /// <summary>
        /// Uppercases with invariant rules, so the result does not depend on the user's culture.
        /// </summary>
        public static Border DividerLabel(string text)
        { return new Border { Background = Background, CornerRadius = new CornerRadius(10), Padding = new Thickness(9,3,9,3), Child = Text(text.ToUpperInvariant(), 10, Muted, FontWeights.SemiBold) }; }
        public static FrameworkElement PlatformDot(string label, Brush color)
        { var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,5,0,5) };
          panel.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = color, Margin = new Thickness(0,3,8,0) }); panel.Children.Add(Text(label, 13)); return panel; }
        /// <summary>
        /// Private-use code points drawn through the icon font set in IconButton, ButtonWithIcon
        /// and IconBadge; the constant names are the only labels they carry.
        /// </summary>
        internal static class Icons
        {
            public const string Video = "\uE714";
            public const string People = "\uE716";
            public const string Add = "\uE710";
            public const string Calendar = "\uE787";
            public const string Clock = "\uE823";
            public const string Settings = "\uE713";
            public const string Refresh = "\uE72C";
            public const string Delete = "\uE74D";
            public const string Back = "\uE72B";
            public const string Forward = "\uE72A";
            public const string Home = "\uE80F";
            public const string Link = "\uE71B";
            public const string Lightning = "\uE945";
            public const string Webinar = "\uE902";
        }
    }
}
