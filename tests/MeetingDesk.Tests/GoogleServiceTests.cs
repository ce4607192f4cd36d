/*
 * Tests GoogleOAuthService's BuildEvent and ToMeetingItem, reached by name through
 * TestProfile.Call. Two tests turn a repeating MeetingItem into an event and read it back,
 * checking the RRULE text and the conference request. A third reads a page deserialized by
 * OAuthSupport.Deserialize and checks how the join link, start, id, title and duration are taken
 * from the event fields.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace MeetingDesk.Tests
{
    public class GoogleServiceTests
    {
        /// <summary>
        /// The second argument decides whether a conference create request is added: true gives a
        /// hangoutsMeet request, and false leaves ConferenceData null.
        /// </summary>
        private static GoogleEvent BuildEvent(MeetingItem item, bool addConference)
        {
            return TestProfile.Call<GoogleEvent>(typeof(GoogleOAuthService), "BuildEvent", item, addConference);
        }

        private static MeetingItem ToMeetingItem(GoogleEvent value)
        {
            return TestProfile.Call<MeetingItem>(typeof(GoogleOAuthService), "ToMeetingItem", value);
        }

        [Fact]
        public void CountedRuleIsWrittenAndReadBack()
        {
            // A count together with interval 2 must produce exactly one rule,
            // "RRULE:FREQ=WEEKLY;INTERVAL=2;COUNT=5". Reading it back must also restore Start and
            // the 45-minute duration.
            var item = new MeetingItem { Title = "Retro", Start = new DateTime(2026, 3, 5, 16, 0, 0), DurationMinutes = 45, Repeat = "Weekly", RepeatInterval = 2, RepeatCount = 5 };
            GoogleEvent value = BuildEvent(item, true);
            Assert.Equal(new[] { "RRULE:FREQ=WEEKLY;INTERVAL=2;COUNT=5" }, value.Recurrence);
            Assert.Equal("hangoutsMeet", value.ConferenceData.CreateRequest.ConferenceSolutionKey.Type);

            MeetingItem read = ToMeetingItem(value);
            Assert.Equal("Weekly", read.Repeat);
            Assert.Equal(2, read.RepeatInterval);
            Assert.Equal(5, read.RepeatCount);
            Assert.Equal(item.Start, read.Start);
            Assert.Equal(45, read.DurationMinutes);
        }

        [Fact]
        public void UntilRuleIsWrittenAndReadBack()
        {
            // With no RepeatCount but an end date, the rule ends with UNTIL instead of COUNT; only
            // its prefix is asserted, not the date text.
            var item = new MeetingItem { Title = "Daily check", Start = new DateTime(2026, 3, 2, 9, 0, 0), Repeat = "Daily", RepeatInterval = 1, RepeatEndDate = new DateTime(2026, 3, 20) };
            GoogleEvent value = BuildEvent(item, false);
            Assert.Null(value.ConferenceData);
            Assert.StartsWith("RRULE:FREQ=DAILY;INTERVAL=1;UNTIL=", value.Recurrence[0]);
            Assert.DoesNotContain("COUNT=", value.Recurrence[0]);

            MeetingItem read = ToMeetingItem(value);
            Assert.Equal("Daily", read.Repeat);
            // The end date comes back as 23:59:59 on 20 March rather than midnight, so the final
            // day still counts as inside the series.
            Assert.Equal(new DateTime(2026, 3, 20, 23, 59, 59), read.RepeatEndDate);
        }

        [Fact]
        public void MeetLinkComesFromHangoutLinkElseTheVideoEntryPoint()
        {
            // e1 has both a hangoutLink and a different video entry point. e2 has no hangoutLink,
            // lists a phone entry before its video entry, and uses all-day dates with no summary.
            GoogleEventList page = OAuthSupport.Deserialize<GoogleEventList>(@"{""nextPageToken"":""p2"",""items"":[
                {""id"":""e1"",""summary"":""Sync"",""start"":{""dateTime"":""2026-03-02T10:00:00+01:00""},""end"":{""dateTime"":""2026-03-02T10:30:00+01:00""},
                 ""hangoutLink"":""https://meet.google.com/abc-defg-hij"",""conferenceData"":{""entryPoints"":[{""entryPointType"":""video"",""uri"":""https://meet.google.com/zzz-zzzz-zzz""}]}},
                {""id"":""e2"",""start"":{""date"":""2026-03-03""},""end"":{""date"":""2026-03-04""},
                 ""conferenceData"":{""entryPoints"":[{""entryPointType"":""phone"",""uri"":""tel:+1-555""},{""entryPointType"":""video"",""uri"":""https://meet.google.com/kkk-kkkk-kkk""}]}}]}");
            Assert.Equal("p2", page.NextPageToken);
            MeetingItem first = ToMeetingItem(page.Items[0]);
            Assert.Equal("https://meet.google.com/abc-defg-hij", first.JoinUrl);
            // 10:00 at +01:00 is 09:00 UTC, which is compared after conversion to local time.
            Assert.Equal(new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc).ToLocalTime(), first.Start);
            Assert.Equal("google-e1", first.Id);
            MeetingItem second = ToMeetingItem(page.Items[1]);
            // The phone entry is passed over, and the video entry supplies the link when
            // hangoutLink is absent.
            Assert.Equal("https://meet.google.com/kkk-kkkk-kkk", second.JoinUrl);
            Assert.Equal("Google Meet", second.Title);
            // With no summary, the title defaults to "Google Meet". The all-day span from 3 to 4
            // March gives 1440 minutes.
            Assert.Equal(24 * 60, second.DurationMinutes);
        }
    }
}
