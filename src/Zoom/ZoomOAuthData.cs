/*
 * Data contracts for Zoom OAuth: the client settings, with a default callback path, and the stored
 * token record holding expiry, scope, API base URL and user profile fields.
 */
using System;
using System.Runtime.Serialization;

namespace MeetingDesk
{
    [DataContract]
    internal sealed class ZoomOAuthConfig
    {
        [DataMember(Name = "client_id")] public string ClientId { get; set; }
        [DataMember(Name = "redirect_path")] public string RedirectPath { get; set; }
        /// <summary>
        /// An instance created in code starts with an empty client id and the
        /// "/zoom/oauth/callback" path.
        /// </summary>
        public ZoomOAuthConfig() { ClientId = ""; RedirectPath = "/zoom/oauth/callback"; }
    }
    [DataContract]
    internal sealed class ZoomTokenData
    {
        [DataMember(Name = "client_id")] public string ClientId { get; set; }
        [DataMember(Name = "access_token")] public string AccessToken { get; set; }
        [DataMember(Name = "refresh_token")] public string RefreshToken { get; set; }
        /// <summary>
        /// Meant as a UTC moment; the DateTime type itself does not enforce a UTC Kind.
        /// </summary>
        [DataMember(Name = "expires_at_utc")] public DateTime ExpiresAtUtc { get; set; }
        [DataMember(Name = "scope")] public string Scope { get; set; }
        [DataMember(Name = "api_url")] public string ApiUrl { get; set; }
        [DataMember(Name = "user_id")] public string UserId { get; set; }
        [DataMember(Name = "display_name")] public string DisplayName { get; set; }
        [DataMember(Name = "email")] public string Email { get; set; }
    }
}
