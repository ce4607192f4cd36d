/*
 * Tests ZoomOAuthService's private JSON mappings, reached by reflection through TestProfile.Call,
 * against sample Zoom API bodies. A list page is deserialized with OAuthSupport.Deserialize and
 * each entry is mapped to a MeetingItem. MeetingItems are turned into write requests, serialized
 * with OAuthSupport.Serialize and inspected with JsonDocument to check which fields appear and how
 * dates and recurrence are written. ExtractApiError is checked on error bodies with and without a
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace MeetingDesk.Tests
{
    public class ZoomServiceTests
    {
        /// <summary>
        /// The first entry has type 8 and a recurrence of type 2 every two weeks, six times. The
        /// second has an empty topic, zero duration, no recurrence and use_pmi true, which
        /// exercises the fallbacks.
        /// </summary>
        private const string MeetingsPage = @"{""page_size"":100,""next_page_token"":""next-1"",""meetings"":[
            {""uuid"":""aDYlohsHRtCd4ii1uC2+hA=="",""id"":85746065432,""topic"":""Weekly sync"",""type"":8,""start_time"":""2026-03-02T15:00:00Z"",""duration"":45,
             ""join_url"":""https://zoom.us/j/85746065432?pwd=abc"",""password"":""abc123"",""settings"":{""use_pmi"":false},
             ""recurrence"":{""type"":2,""repeat_interval"":2,""end_times"":6}},
            {""uuid"":""pmi-uuid"",""id"":4567890123,""topic"":"""",""type"":2,""start_time"":""2026-03-03T08:30:00Z"",""duration"":0,""settings"":{""use_pmi"":true}}]}";

        private static MeetingItem ToMeetingItem(ZoomMeetingResponse response, string source)
        {
            return TestProfile.Call<MeetingItem>(typeof(ZoomOAuthService), "ToMeetingItem", response, source, "Meeting");
        }

        [Fact]
        public void MeetingsPageBecomesMeetingItems()
        {
            ZoomMeetingsResponse page = OAuthSupport.Deserialize<ZoomMeetingsResponse>(MeetingsPage);
            Assert.Equal("next-1", page.NextPageToken);
            List<MeetingItem> items = page.Meetings.Select(m => ToMeetingItem(m, "Zoom account")).ToList();

            MeetingItem series = items[0];
            // The Id is the uuid with zoom- in front, while ProviderId holds the numeric id as
            // text.
            Assert.Equal("zoom-aDYlohsHRtCd4ii1uC2+hA==", series.Id);
            Assert.Equal("85746065432", series.ProviderId);
            Assert.Equal("aDYlohsHRtCd4ii1uC2+hA==", series.ProviderUuid);
            Assert.Equal("Weekly sync", series.Title);
            // start_time ends in Z, so it is read as UTC and stored as local time.
            Assert.Equal(new DateTime(2026, 3, 2, 15, 0, 0, DateTimeKind.Utc).ToLocalTime(), series.Start);
            Assert.Equal(45, series.DurationMinutes);
            Assert.Equal("https://zoom.us/j/85746065432?pwd=abc", series.JoinUrl);
            // Recurrence type 2 becomes Weekly, and repeat_interval and end_times become
            // RepeatInterval and RepeatCount.
            Assert.Equal("Weekly", series.Repeat);
            Assert.Equal(2, series.RepeatInterval);
            Assert.Equal(6, series.RepeatCount);
            Assert.Equal("abc123", series.ZoomPasscode);
            Assert.False(series.ZoomUsePmi);
            Assert.Equal("Zoom account", series.Source);

            MeetingItem pmi = items[1];
            // Without a recurrence object the item does not repeat.
            Assert.Equal("Does not repeat", pmi.Repeat);
            Assert.True(pmi.ZoomUsePmi);
            // The empty topic falls back to "Zoom meeting" and the zero duration to 30 minutes.
            Assert.Equal("Zoom meeting", pmi.Title);
            Assert.Equal(30, pmi.DurationMinutes);
        }

        [Fact]
        public void WeeklySeriesWithEndDateIsWrittenAsZoomExpects()
        {
            // 4 March 2026 is a Wednesday; weekly_days is taken from the start's weekday.
            var meeting = new MeetingItem { Title = "Planning", Start = new DateTime(2026, 3, 4, 10, 0, 0), DurationMinutes = 60, Repeat = "Weekly", RepeatInterval = 1, RepeatEndDate = new DateTime(2026, 4, 29), ZoomUsePmi = true };
            ZoomMeetingWriteRequest request = TestProfile.Call<ZoomMeetingWriteRequest>(typeof(ZoomOAuthService), "BuildWriteRequest", meeting);
            using (JsonDocument json = JsonDocument.Parse(OAuthSupport.Serialize(request)))
            {
                JsonElement root = json.RootElement;
                // A repeating item is sent as type 8.
                Assert.Equal(8, root.GetProperty("type").GetInt32());
                Assert.Equal(meeting.Start.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), root.GetProperty("start_time").GetString());
                // ZoomUsePmi is true on the item, yet use_pmi is written false for this recurring
                // request.
                Assert.False(root.GetProperty("settings").GetProperty("use_pmi").GetBoolean());
                // The item has no passcode, so the password property is left out.
                Assert.False(root.TryGetProperty("password", out _));
                JsonElement recurrence = root.GetProperty("recurrence");
                Assert.Equal(2, recurrence.GetProperty("type").GetInt32());
                Assert.Equal("4", recurrence.GetProperty("weekly_days").GetString());
                // The end date is sent as 23:59:59 local time on that day, converted to UTC.
                Assert.Equal(new DateTime(2026, 4, 29, 23, 59, 59).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), recurrence.GetProperty("end_date_time").GetString());
                // The series ends by date, so end_times is left out, and monthly_day is absent for
                // a weekly series.
                Assert.False(recurrence.TryGetProperty("end_times", out _));
                Assert.False(recurrence.TryGetProperty("monthly_day", out _));
            }
        }

        [Fact]
        public void WebinarRequestCarriesNoMeetingSettings()
        {
            var webinar = new MeetingItem { Title = "Launch", ZoomPasscode = " secret " };
            ZoomMeetingWriteRequest request = TestProfile.Call<ZoomMeetingWriteRequest>(typeof(ZoomOAuthService), "BuildWriteRequest", webinar);
            // Switches to a webinar type: 8 becomes 9 and any other value becomes 5. This item
            // does not repeat, so the result is 5.
            request.Type = request.Type == 8 ? 9 : 5;
            // With Settings set to null, the settings property must be absent from the JSON, which
            // shows null properties are not serialized.
            request.Settings = null;
            using (JsonDocument json = JsonDocument.Parse(OAuthSupport.Serialize(request)))
            {
                Assert.Equal(5, json.RootElement.GetProperty("type").GetInt32());
                // The passcode is trimmed when the request is built.
                Assert.Equal("secret", json.RootElement.GetProperty("password").GetString());
                Assert.False(json.RootElement.TryGetProperty("settings", out _));
                Assert.False(json.RootElement.TryGetProperty("recurrence", out _));
            }
        }

        [Fact]
        public void ZoomErrorBodyYieldsItsReason()
        {
            // The reason text is returned when present.
            Assert.Equal("Invalid client_id or client_secret", TestProfile.Call<string>(typeof(ZoomOAuthService), "ExtractApiError", "{\"reason\":\"Invalid client_id or client_secret\",\"error\":\"invalid_client\"}"));
            // Without a reason, the error code is returned instead.
            Assert.Equal("invalid_grant", TestProfile.Call<string>(typeof(ZoomOAuthService), "ExtractApiError", "{\"error\":\"invalid_grant\"}"));
        }
    }
}
