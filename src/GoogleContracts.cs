/*
 * Data contracts that bind Google Calendar event JSON, its pages, start and end times, conference
 * data and a Google profile to C# properties; each DataMember Name fixes the JSON key, so a
 * property can be renamed without changing the wire format. Members marked EmitDefaultValue =
 * false are dropped from written JSON when null, so a partly filled GoogleEvent writes only the
 * keys it sets, while members without that setting are written as null. On reading, a key missing
 * from the JSON leaves its property null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MeetingDesk
{
    [DataContract]
    internal sealed class GoogleEventList
    {
        /// <summary>
        /// Items stays null, not an empty list, when the response has no items key.
        /// </summary>
        [DataMember(Name = "items")] public List<GoogleEvent> Items { get; set; }
        [DataMember(Name = "nextPageToken")] public string NextPageToken { get; set; }
    }
    [DataContract]
    internal sealed class GoogleEvent
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string Id { get; set; }
        [DataMember(Name = "summary", EmitDefaultValue = false)] public string Summary { get; set; }
        [DataMember(Name = "start", EmitDefaultValue = false)] public GoogleEventDateTime Start { get; set; }
        [DataMember(Name = "end", EmitDefaultValue = false)] public GoogleEventDateTime End { get; set; }
        [DataMember(Name = "hangoutLink", EmitDefaultValue = false)] public string HangoutLink { get; set; }
        [DataMember(Name = "conferenceData", EmitDefaultValue = false)] public GoogleConferenceData ConferenceData { get; set; }
        [DataMember(Name = "recurrence", EmitDefaultValue = false)] public string[] Recurrence { get; set; }
    }
    [DataContract]
    internal sealed class GoogleEventDateTime
    {
        /// <summary>
        /// Both stay raw strings with no parsing here, and either may be null when its key is
        /// absent.
        /// </summary>
        [DataMember(Name = "dateTime", EmitDefaultValue = false)] public string DateTime { get; set; }
        [DataMember(Name = "date", EmitDefaultValue = false)] public string Date { get; set; }
    }
    [DataContract]
    internal sealed class GoogleConferenceData
    {
        [DataMember(Name = "createRequest", EmitDefaultValue = false)] public GoogleCreateRequest CreateRequest { get; set; }
        [DataMember(Name = "entryPoints", EmitDefaultValue = false)] public List<GoogleEntryPoint> EntryPoints { get; set; }
    }
    [DataContract]
    internal sealed class GoogleCreateRequest
    {
        /// <summary>
        /// These two have no EmitDefaultValue setting, so a null RequestId or key is written as
        /// JSON null rather than left out.
        /// </summary>
        [DataMember(Name = "requestId")] public string RequestId { get; set; }
        [DataMember(Name = "conferenceSolutionKey")] public GoogleConferenceSolutionKey ConferenceSolutionKey { get; set; }
    }
    [DataContract]
    internal sealed class GoogleConferenceSolutionKey
    {
        [DataMember(Name = "type")] public string Type { get; set; }
    }
    [DataContract]
    internal sealed class GoogleEntryPoint
    {
        [DataMember(Name = "entryPointType")] public string EntryPointType { get; set; }
        [DataMember(Name = "uri")] public string Uri { get; set; }
    }
    [DataContract]
    internal sealed class GoogleProfile
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "email")] public string Email { get; set; }
    }
}
