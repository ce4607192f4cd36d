/*
 * Shows a tray balloon reminder for a meeting. When the user clicks the balloon, the last meeting
 * passed to Show goes to the join callback on the WPF dispatcher, so each Show call replaces what
 * a click will join.
 */
using System;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace MeetingDesk {
  internal sealed class ReminderNotifier : IDisposable {
    private readonly WinForms.NotifyIcon icon;
    private readonly Action<MeetingItem> joinAction;
    private MeetingItem pendingMeeting;
    public ReminderNotifier(Action<MeetingItem> onJoin) {
      joinAction = onJoin;
      icon = new WinForms.NotifyIcon {
        Icon = System.Drawing.SystemIcons.Application,
        Text = "MeetingDesk reminders",
        Visible = true
      };
      icon.BalloonTipClicked += delegate {
        // Copying the field first keeps a later Show call from swapping the meeting after the null
        // check.
        MeetingItem meeting = pendingMeeting;
        if (meeting != null && joinAction != null) {
          Application.Current.Dispatcher.BeginInvoke((Action)delegate { joinAction(meeting); });
        }
      };
    }
    public bool Show(MeetingItem meeting, DateTime occurrenceStart) {
      if (meeting == null) return false;
      try {
        pendingMeeting = meeting;
        icon.BalloonTipTitle = meeting.Title;
        icon.BalloonTipText = meeting.Platform + " starts at " + occurrenceStart.ToString("HH:mm") + ". Click to join.";
        icon.BalloonTipIcon = WinForms.ToolTipIcon.Info;
        // 15000 is the requested display time in milliseconds.
        icon.ShowBalloonTip(15000);
        return true;
      } catch {
        // Any exception while setting or showing the balloon becomes false instead of reaching the
        // caller.
        return false;
      }
    }
    public void Dispose() {
      // Hiding before disposal takes the icon out of the tray.
      icon.Visible = false;
      icon.Dispose();
    }
  }
}
