/*
 * Tests MicrosoftOAuthService's ToMeetingItem and BuildEvent, called by name through
 * TestProfile.Call. One test reads a Graph calendar page with its next link and two ways of
 * carrying a Teams link. The others build a numbered weekly and a dated monthly recurrence, read
 * them back, and check that OAuthSupport.Serialize leaves unset members out of the JSON.
 */
using System;
using System.Text.Json;
using Xunit;

namespace MeetingDesk.Tests
{
    public class GraphServiceTests
    {
        private static MeetingItem ToMeetingItem(GraphEvent value)
        {
            return TestProfile.Call<MeetingItem>(typeof(MicrosoftOAuthService), "ToMeetingItem", value);
        }

        private static GraphEvent BuildEvent(MeetingItem item)
        {
            return TestProfile.Call<GraphEvent>(typeof(MicrosoftOAuthService), "BuildEvent", item);
        }

        [Fact]
        public void CalendarPageIsReadWithItsNextLinkAndJoinLinks()
        {
            // The first event carries both onlineMeeting.joinUrl and onlineMeetingUrl. The second
            // has onlineMeeting null, an empty subject and no timeZone on its times.
            GraphEventList page = OAuthSupport.Deserialize<GraphEventList>(@"{""@odata.nextLink"":""https://graph.microsoft.com/v1.0/me/calendarView?$skip=250"",""value"":[
                {""id"":""AAMk1"",""subject"":""Design review"",""start"":{""dateTime"":""2026-03-02T15:00:00.0000000"",""timeZone"":""UTC""},""end"":{""dateTime"":""2026-03-02T15:45:00.0000000"",""timeZone"":""UTC""},
                 ""isOnlineMeeting"":true,""onlineMeeting"":{""joinUrl"":""https://teams.microsoft.com/l/meetup-join/new""},""onlineMeetingUrl"":""https://teams.microsoft.com/l/meetup-join/old""},
                {""id"":""AAMk2"",""subject"":"""",""start"":{""dateTime"":""2026-03-03T08:00:00.0000000""},""end"":{""dateTime"":""2026-03-03T08:30:00.0000000""},""onlineMeeting"":null,""onlineMeetingUrl"":""https://teams.microsoft.com/l/meetup-join/legacy""}]}");
            // The "@odata.nextLink" key lands in NextLink, which is what paging follows.
            Assert.Equal("https://graph.microsoft.com/v1.0/me/calendarView?$skip=250", page.NextLink);
            Assert.Equal(2, page.Value.Count);

            MeetingItem first = ToMeetingItem(page.Value[0]);
            // onlineMeeting.joinUrl is preferred over the older onlineMeetingUrl.
            Assert.Equal("https://teams.microsoft.com/l/meetup-join/new", first.JoinUrl);
            Assert.Equal("microsoft-AAMk1", first.Id);
            Assert.Equal("AAMk1", first.ProviderId);
            // 15:00 UTC is compared in local time, and the 15:45 end gives 45 minutes.
            Assert.Equal(new DateTime(2026, 3, 2, 15, 0, 0, DateTimeKind.Utc).ToLocalTime(), first.Start);
            Assert.Equal(45, first.DurationMinutes);
            Assert.Equal("Microsoft 365", first.Source);

            MeetingItem second = ToMeetingItem(page.Value[1]);
            Assert.Equal("https://teams.microsoft.com/l/meetup-join/legacy", second.JoinUrl);
            // With onlineMeeting null, the link falls back to onlineMeetingUrl, and an empty
            // subject becomes "Teams meeting".
            Assert.Equal("Teams meeting", second.Title);
        }

        [Fact]
        public void NumberedWeeklyRecurrenceIsBuiltAndReadBack()
        {
            // 4 March 2026 is a Wednesday, which is why the weekly pattern must list only
            // "wednesday".
            var item = new MeetingItem { Title = "1:1", Start = new DateTime(2026, 3, 4, 10, 0, 0), DurationMinutes = 30, Repeat = "Weekly", RepeatInterval = 2, RepeatCount = 6 };
            GraphEvent value = BuildEvent(item);
            Assert.True(value.IsOnlineMeeting);
            Assert.Equal("teamsForBusiness", value.OnlineMeetingProvider);
            // End is start plus 30 minutes, written with no fraction of a second and no offset.
            Assert.Equal("2026-03-04T10:30:00", value.End.DateTime);
            Assert.Equal("weekly", value.Recurrence.Pattern.Type);
            Assert.Equal(new[] { "wednesday" }, value.Recurrence.Pattern.DaysOfWeek);
            Assert.Equal("numbered", value.Recurrence.Range.Type);
            Assert.Equal(6, value.Recurrence.Range.NumberOfOccurrences);
            // For a numbered weekly series, id, endDate and dayOfMonth must be absent from the
            // JSON, not written as null.
            using (JsonDocument json = JsonDocument.Parse(OAuthSupport.Serialize(value)))
            {
                Assert.False(json.RootElement.TryGetProperty("id", out _));
                Assert.False(json.RootElement.GetProperty("recurrence").GetProperty("range").TryGetProperty("endDate", out _));
                Assert.False(json.RootElement.GetProperty("recurrence").GetProperty("pattern").TryGetProperty("dayOfMonth", out _));
            }

            // Before reading back, the test fills in an Id and the seven-digit fractional times
            // that Graph returns.
            value.Id = "AAMk3";
            value.Start.DateTime = "2026-03-04T10:00:00.0000000";
            value.End.DateTime = "2026-03-04T10:30:00.0000000";
            MeetingItem read = ToMeetingItem(value);
            Assert.Equal("Weekly", read.Repeat);
            Assert.Equal(2, read.RepeatInterval);
            Assert.Equal(6, read.RepeatCount);
            // A numbered range carries no end date, so RepeatEndDate stays DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, read.RepeatEndDate);
        }

        [Fact]
        public void DatedMonthlyRecurrenceIsBuiltAndReadBack()
        {
            // No count and an end date give an endDate range. Monthly on a start of 20 January
            // gives absoluteMonthly with day 20 and no weekdays.
            var item = new MeetingItem { Title = "Board", Start = new DateTime(2026, 1, 20, 9, 0, 0), Repeat = "Monthly", RepeatInterval = 1, RepeatEndDate = new DateTime(2026, 6, 20) };
            GraphEvent value = BuildEvent(item);
            Assert.Equal("absoluteMonthly", value.Recurrence.Pattern.Type);
            Assert.Equal(20, value.Recurrence.Pattern.DayOfMonth);
            Assert.Null(value.Recurrence.Pattern.DaysOfWeek);
            Assert.Equal("endDate", value.Recurrence.Range.Type);
            // Both range dates are yyyy-MM-dd, and StartDate comes from the item's start.
            Assert.Equal("2026-01-20", value.Recurrence.Range.StartDate);
            Assert.Equal("2026-06-20", value.Recurrence.Range.EndDate);
            using (JsonDocument json = JsonDocument.Parse(OAuthSupport.Serialize(value)))
                Assert.False(json.RootElement.GetProperty("recurrence").GetProperty("range").TryGetProperty("numberOfOccurrences", out _));

            MeetingItem read = ToMeetingItem(value);
            Assert.Equal("Monthly", read.Repeat);
            // Unlike the Google read-back, the Graph end date returns as midnight of 20 June, not
            // 23:59:59.
            Assert.Equal(new DateTime(2026, 6, 20), read.RepeatEndDate);
        }
    }
}
