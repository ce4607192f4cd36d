/*
 * Checks how MeetingItem expands a repeat series and how AppStore saves and reloads its state. The
 * occurrence tests build a series from Start, Repeat, RepeatInterval, RepeatCount and
 * RepeatEndDate, then compare GetOccurrences or GetNextOccurrence with dates worked out by hand.
 * The range given to GetOccurrences includes its start and excludes its end. The store tests
 * delete or overwrite state.json in TestProfile.AppData and save through one AppStore. A new
 * AppStore then has to load everything from disk.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MeetingDesk.Tests
{
    public class MeetingModelTests
    {
        /// <summary>
        /// Copies the occurrences into an array so xUnit can compare them element by element.
        /// </summary>
        private static DateTime[] Occurrences(MeetingItem meeting, DateTime from, DateTime to)
        {
            return meeting.GetOccurrences(from, to).ToArray();
        }

        [Fact]
        public void DailySeriesStepsByItsIntervalUntilTheOccurrenceCount()
        {
            // The series starts on the 5th, repeats every second day and has four occurrences,
            // giving the 5th, 7th, 9th and 11th. The count, not the month-long range, ends the
            // series.
            var meeting = new MeetingItem { Start = new DateTime(2026, 1, 5, 9, 0, 0), Repeat = "Daily", RepeatInterval = 2, RepeatCount = 4 };
            Assert.Equal(new[] { 5, 7, 9, 11 }, Occurrences(meeting, new DateTime(2026, 1, 1), new DateTime(2026, 2, 1)).Select(o => o.Day));
        }

        [Fact]
        public void OccurrenceCountIsCountedFromTheSeriesStartNotFromTheRange()
        {
            // Five daily occurrences fall on the 1st to the 5th. A range starting on the 4th
            // returns only the last two, so the count is taken from the series start and not
            // restarted at the range.
            var meeting = new MeetingItem { Start = new DateTime(2026, 1, 1, 9, 0, 0), Repeat = "Daily", RepeatInterval = 1, RepeatCount = 5 };
            Assert.Equal(new[] { new DateTime(2026, 1, 4, 9, 0, 0), new DateTime(2026, 1, 5, 9, 0, 0) },
                Occurrences(meeting, new DateTime(2026, 1, 4), new DateTime(2026, 2, 1)));
        }

        [Fact]
        public void WeeklySeriesKeepsItsWeekdayAndTime()
        {
            // 2 March 2026 is a Monday. A two-week interval gives the 2nd, 16th and 30th, each at
            // 14:30.
            var meeting = new MeetingItem { Start = new DateTime(2026, 3, 2, 14, 30, 0), Repeat = "Weekly", RepeatInterval = 2, RepeatCount = 3 };
            // A range from MinValue to MaxValue covers every date, so only the series itself
            // limits the result.
            DateTime[] all = Occurrences(meeting, DateTime.MinValue, DateTime.MaxValue);
            Assert.Equal(new[] { new DateTime(2026, 3, 2, 14, 30, 0), new DateTime(2026, 3, 16, 14, 30, 0), new DateTime(2026, 3, 30, 14, 30, 0) }, all);
        }

        [Fact]
        public void MonthlySeriesStopsAfterItsInclusiveEndDate()
        {
            // A count of 10 would run into October, but the end date stops the series after April.
            // The April occurrence at 10:00 is kept even though it is later than midnight on the
            // end date, so the end date counts as a whole day.
            var meeting = new MeetingItem { Start = new DateTime(2026, 1, 15, 10, 0, 0), Repeat = "Monthly", RepeatInterval = 1, RepeatCount = 10, RepeatEndDate = new DateTime(2026, 4, 15) };
            Assert.Equal(new[] { 1, 2, 3, 4 }, Occurrences(meeting, DateTime.MinValue, DateTime.MaxValue).Select(o => o.Month));
        }

        [Fact]
        public void OneOffMeetingOccursOnlyInsideTheHalfOpenRange()
        {
            // With no Repeat set, the meeting yields a single occurrence.
            var meeting = new MeetingItem { Start = new DateTime(2026, 5, 1, 8, 0, 0) };
            Assert.Single(Occurrences(meeting, new DateTime(2026, 5, 1), new DateTime(2026, 5, 2)));
            // An upper bound equal to the start time leaves the meeting out, which shows the end
            // of the range is exclusive.
            Assert.Empty(Occurrences(meeting, new DateTime(2026, 4, 1), new DateTime(2026, 5, 1, 8, 0, 0)));
            Assert.Empty(Occurrences(meeting, new DateTime(2026, 5, 1), new DateTime(2026, 5, 1)));
        }

        [Fact]
        public void NextOccurrenceIsTheFirstOneFromNowAndNoneAfterTheSeries()
        {
            // The series falls on 2, 9 and 16 March at 09:00.
            var meeting = new MeetingItem { Start = new DateTime(2026, 3, 2, 9, 0, 0), Repeat = "Weekly", RepeatInterval = 1, RepeatCount = 3 };
            // One minute after the first occurrence, the next one is the 9th.
            Assert.Equal(new DateTime(2026, 3, 9, 9, 0, 0), meeting.GetNextOccurrence(new DateTime(2026, 3, 2, 9, 1, 0)));
            // One minute after the third and last occurrence no further one exists, so the result
            // is null.
            Assert.Null(meeting.GetNextOccurrence(new DateTime(2026, 3, 16, 9, 1, 0)));
        }

        [Fact]
        public void AppStoreSaveIsReadBackByANewStore()
        {
            // Deleting state.json makes the first store start empty, whatever earlier tests saved.
            File.Delete(Path.Combine(TestProfile.AppData, "state.json"));
            var store = new AppStore();
            store.Meetings.Add(new MeetingItem { Title = "Standup", Platform = "Microsoft Teams", Start = new DateTime(2026, 2, 3, 9, 15, 0), Repeat = "Weekly", RepeatEndDate = new DateTime(2026, 6, 30), AutoJoin = true, JoinUrl = "https://teams.microsoft.com/l/meetup-join/x" });
            store.Settings.ReminderMinutes = 5;
            store.Settings.TeamsAutoJoin = true;
            store.Save();

            // A second instance has to read the file, so this checks the round trip through disk
            // rather than objects held in memory.
            var reloaded = new AppStore();
            MeetingItem meeting = Assert.Single(reloaded.Meetings);
            // The Id must survive the save: it is compared with the value the first store held.
            Assert.Equal(store.Meetings[0].Id, meeting.Id);
            Assert.Equal("Standup", meeting.Title);
            Assert.Equal(new DateTime(2026, 2, 3, 9, 15, 0), meeting.Start);
            Assert.Equal(new DateTime(2026, 6, 30), meeting.RepeatEndDate);
            Assert.True(meeting.AutoJoin);
            Assert.Equal(5, reloaded.Settings.ReminderMinutes);
            Assert.True(reloaded.Settings.TeamsAutoJoin);
            // ZoomAutoJoin was never set, so it must come back false.
            Assert.False(reloaded.Settings.ZoomAutoJoin);
        }

        [Fact]
        public void AppStoreSavesAMeetingWithoutEndDateInAZoneAheadOfUtc()
        {
            File.Delete(Path.Combine(TestProfile.AppData, "state.json"));
            // The previous TZ is kept so the finally block can restore it for later tests.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            // TimeZoneInfo caches the local zone, so the cache is cleared for the new TZ to take
            // effect.
            TimeZoneInfo.ClearCachedData();
            try
            {
                var store = new AppStore();
                store.Meetings.Add(new MeetingItem { Title = "Review", Start = new DateTime(2026, 2, 3, 9, 15, 0) });
                store.Save();
                MeetingItem meeting = Assert.Single(new AppStore().Meetings);
                Assert.Equal("Review", meeting.Title);
                // The meeting has no end date. This checks that the unset end date still comes
                // back unset after a save and reload while the local offset is positive.
                Assert.False(meeting.RepeatEndDate > DateTime.MinValue);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void UnreadableStateFileGivesAnEmptyStoreWithDefaultSettings()
        {
            // Text that is not JSON makes the store's load fail.
            File.WriteAllText(Path.Combine(TestProfile.AppData, "state.json"), "{ not json");
            var store = new AppStore();
            Assert.Empty(store.Meetings);
            Assert.Equal(15, store.Settings.ReminderMinutes);
            Assert.True(store.Settings.AutomaticJoining);
            Assert.Equal(60, store.Settings.JoinAheadSeconds);
            // Saving after a failed load keeps the unreadable content in state.json.bak, so the
            // new state does not erase it.
            store.Save();
            Assert.Equal("{ not json", File.ReadAllText(Path.Combine(TestProfile.AppData, "state.json.bak")));
        }
    }
}
