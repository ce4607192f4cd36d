/*
 * Data contracts for Zoom API JSON: token and error bodies, the user profile, a single-token
 * response, single meetings and paged meeting and webinar lists, meeting write bodies with
 * settings and recurrence, meeting summaries and past-meeting data. The response classes carry no
 * EmitDefaultValue settings, so every member is written if they are serialized, and keys absent on
 * read leave null or 0. ZoomMeetingWriteRequest and ZoomRecurrenceRequest instead leave out
 * optional members that are null or 0, so a request body holds only what was set.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MeetingDesk
{
    [DataContract]
    internal sealed class ZoomTokenResponse
    {
        /// <summary>
        /// Success fields and the reason and error fields share one type, so either kind of body
        /// deserializes into it; members the body lacks stay null, and ExpiresIn stays 0.
        /// </summary>
        [DataMember(Name = "access_token")] public string AccessToken { get; set; }
        [DataMember(Name = "refresh_token")] public string RefreshToken { get; set; }
        [DataMember(Name = "expires_in")] public int ExpiresIn { get; set; }
        [DataMember(Name = "scope")] public string Scope { get; set; }
        [DataMember(Name = "api_url")] public string ApiUrl { get; set; }
        [DataMember(Name = "reason")] public string Reason { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }
    }
    [DataContract]
    internal sealed class ZoomProfileResponse
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "display_name")] public string DisplayName { get; set; }
        [DataMember(Name = "first_name")] public string FirstName { get; set; }
        [DataMember(Name = "last_name")] public string LastName { get; set; }
        [DataMember(Name = "email")] public string Email { get; set; }
    }
    [DataContract]
    internal sealed class ZoomZakResponse
    {
        [DataMember(Name = "token")] public string Token { get; set; }
    }
    [DataContract]
    internal sealed class ZoomMeetingResponse
    {
        [DataMember(Name = "id")] public long Id { get; set; }
        [DataMember(Name = "uuid")] public string Uuid { get; set; }
        [DataMember(Name = "topic")] public string Topic { get; set; }
        [DataMember(Name = "start_time")] public string StartTime { get; set; }
        [DataMember(Name = "duration")] public int Duration { get; set; }
        [DataMember(Name = "join_url")] public string JoinUrl { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
        /// <summary>
        /// The meeting response reuses the request types for recurrence and settings, so a meeting
        /// that is read holds objects of the same shape a write body takes.
        /// </summary>
        [DataMember(Name = "recurrence")] public ZoomRecurrenceRequest Recurrence { get; set; }
        [DataMember(Name = "settings")] public ZoomMeetingSettingsRequest Settings { get; set; }
    }
    [DataContract]
    internal sealed class ZoomMeetingsResponse
    {
        [DataMember(Name = "meetings")] public List<ZoomMeetingResponse> Meetings { get; set; }
        [DataMember(Name = "next_page_token")] public string NextPageToken { get; set; }
    }
    [DataContract]
    internal sealed class ZoomWebinarsResponse
    {
        /// <summary>
        /// Webinar entries use the meeting response type too; JSON keys it has no member for are
        /// skipped on read.
        /// </summary>
        [DataMember(Name = "webinars")] public List<ZoomMeetingResponse> Webinars { get; set; }
        [DataMember(Name = "next_page_token")] public string NextPageToken { get; set; }
    }
    [DataContract]
    internal sealed class ZoomMeetingWriteRequest
    {
        [DataMember(Name = "topic")] public string Topic { get; set; }
        /// <summary>
        /// Type and Duration have no EmitDefaultValue setting, so both are written even when 0, and
        /// StartTime and Timezone are written as null when unset.
        /// </summary>
        [DataMember(Name = "type")] public int Type { get; set; }
        [DataMember(Name = "start_time")] public string StartTime { get; set; }
        [DataMember(Name = "duration")] public int Duration { get; set; }
        [DataMember(Name = "timezone")] public string Timezone { get; set; }
        [DataMember(Name = "password", EmitDefaultValue = false)] public string Password { get; set; }
        [DataMember(Name = "settings", EmitDefaultValue = false)] public ZoomMeetingSettingsRequest Settings { get; set; }
        [DataMember(Name = "recurrence", EmitDefaultValue = false)] public ZoomRecurrenceRequest Recurrence { get; set; }
    }
    [DataContract]
    internal sealed class ZoomMeetingSettingsRequest
    {
        /// <summary>
        /// UsePmi is always written, so a settings object left at its default sends false.
        /// </summary>
        [DataMember(Name = "use_pmi")] public bool UsePmi { get; set; }
    }
    [DataContract]
    internal sealed class ZoomRecurrenceRequest
    {
        [DataMember(Name = "type")] public int Type { get; set; }
        [DataMember(Name = "repeat_interval")] public int RepeatInterval { get; set; }
        /// <summary>
        /// Example: EndTimes 3 with EndDateTime null writes end_times as 3 and no end_date_time
        /// key, while EndTimes 0 writes no end_times key at all.
        /// </summary>
        [DataMember(Name = "end_times", EmitDefaultValue = false)] public int EndTimes { get; set; }
        [DataMember(Name = "end_date_time", EmitDefaultValue = false)] public string EndDateTime { get; set; }
        /// <summary>
        /// Weekly days are one string here, not an array, and nothing in this class checks its
        /// contents.
        /// </summary>
        [DataMember(Name = "weekly_days", EmitDefaultValue = false)] public string WeeklyDays { get; set; }
        [DataMember(Name = "monthly_day", EmitDefaultValue = false)] public int MonthlyDay { get; set; }
    }
    [DataContract]
    internal sealed class ZoomMeetingSummaryResponse
    {
        [DataMember(Name = "summary_title")] public string SummaryTitle { get; set; }
        [DataMember(Name = "summary_overview")] public string SummaryOverview { get; set; }
    }
    [DataContract]
    internal sealed class ZoomPastInstancesResponse
    {
        [DataMember(Name = "meetings")] public List<ZoomMeetingResponse> Meetings { get; set; }
    }
    [DataContract]
    internal sealed class ZoomPastMeetingResponse
    {
        [DataMember(Name = "id")] public long Id { get; set; }
        [DataMember(Name = "topic")] public string Topic { get; set; }
        [DataMember(Name = "start_time")] public string StartTime { get; set; }
        [DataMember(Name = "end_time")] public string EndTime { get; set; }
        [DataMember(Name = "duration")] public int Duration { get; set; }
        [DataMember(Name = "participants_count")] public int ParticipantsCount { get; set; }
    }
}
