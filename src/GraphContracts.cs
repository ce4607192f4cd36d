/*
 * Data contracts that bind Microsoft Graph event JSON, its pages, times, online-meeting details
 * and recurrence, plus a Microsoft profile, to C# properties through the key names in each
 * DataMember attribute. EmitDefaultValue = false drops a member from written JSON when it holds
 * its default, which for the int members means 0 as well as null for references. Members without
 * that setting are always written, so an unset bool appears as false and an unset int as 0.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MeetingDesk
{
    [DataContract]
    internal sealed class GraphEventList
    {
        [DataMember(Name = "value")] public List<GraphEvent> Value { get; set; }
        /// <summary>
        /// The attribute name can hold the @ and the dot that a C# identifier cannot, which is why
        /// the property name differs from the key.
        /// </summary>
        [DataMember(Name = "@odata.nextLink")] public string NextLink { get; set; }
    }
    [DataContract]
    internal sealed class GraphEvent
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string Id { get; set; }
        [DataMember(Name = "subject", EmitDefaultValue = false)] public string Subject { get; set; }
        [DataMember(Name = "start", EmitDefaultValue = false)] public GraphDateTime Start { get; set; }
        [DataMember(Name = "end", EmitDefaultValue = false)] public GraphDateTime End { get; set; }
        /// <summary>
        /// With no EmitDefaultValue setting, an unset IsOnlineMeeting is written as false instead
        /// of being left out.
        /// </summary>
        [DataMember(Name = "isOnlineMeeting")] public bool IsOnlineMeeting { get; set; }
        [DataMember(Name = "onlineMeetingProvider", EmitDefaultValue = false)] public string OnlineMeetingProvider { get; set; }
        [DataMember(Name = "onlineMeeting", EmitDefaultValue = false)] public GraphOnlineMeeting OnlineMeeting { get; set; }
        [DataMember(Name = "onlineMeetingUrl", EmitDefaultValue = false)] public string OnlineMeetingUrl { get; set; }
        [DataMember(Name = "recurrence", EmitDefaultValue = false)] public GraphRecurrence Recurrence { get; set; }
    }
    [DataContract]
    internal sealed class GraphOnlineMeeting
    {
        [DataMember(Name = "joinUrl")] public string JoinUrl { get; set; }
    }
    [DataContract]
    internal sealed class GraphDateTime
    {
        /// <summary>
        /// Date-time and time zone stay as two separate strings; no conversion between them happens
        /// here.
        /// </summary>
        [DataMember(Name = "dateTime")] public string DateTime { get; set; }
        [DataMember(Name = "timeZone")] public string TimeZone { get; set; }
    }
    [DataContract]
    internal sealed class GraphRecurrence
    {
        [DataMember(Name = "pattern")] public GraphRecurrencePattern Pattern { get; set; }
        [DataMember(Name = "range")] public GraphRecurrenceRange Range { get; set; }
    }
    [DataContract]
    internal sealed class GraphRecurrencePattern
    {
        [DataMember(Name = "type")] public string Type { get; set; }
        [DataMember(Name = "interval")] public int Interval { get; set; }
        [DataMember(Name = "daysOfWeek", EmitDefaultValue = false)] public string[] DaysOfWeek { get; set; }
        /// <summary>
        /// Because 0 is dropped on write, a DayOfMonth of 0 and a missing one produce the same
        /// JSON.
        /// </summary>
        [DataMember(Name = "dayOfMonth", EmitDefaultValue = false)] public int DayOfMonth { get; set; }
    }
    [DataContract]
    internal sealed class GraphRecurrenceRange
    {
        [DataMember(Name = "type")] public string Type { get; set; }
        [DataMember(Name = "startDate")] public string StartDate { get; set; }
        [DataMember(Name = "endDate", EmitDefaultValue = false)] public string EndDate { get; set; }
        /// <summary>
        /// Same rule as DayOfMonth: 0 writes no key, while 10 writes numberOfOccurrences as 10;
        /// EndDate is likewise left out when null.
        /// </summary>
        [DataMember(Name = "numberOfOccurrences", EmitDefaultValue = false)] public int NumberOfOccurrences { get; set; }
    }
    [DataContract]
    internal sealed class MicrosoftProfile
    {
        [DataMember(Name = "displayName")] public string DisplayName { get; set; }
        [DataMember(Name = "mail")] public string Mail { get; set; }
        [DataMember(Name = "userPrincipalName")] public string UserPrincipalName { get; set; }
    }
}
