/*
 * Serializable shapes for cloud OAuth: settings with defaults, a stored token record, and the
 * token endpoint's reply. DataMember names map each property to its snake_case serialized key.
 */
using System;
using System.Runtime.Serialization;

namespace MeetingDesk
{
    [DataContract]
    internal sealed class CloudOAuthConfig
    {
        [DataMember(Name = "client_id")]
        public string ClientId { get; set; }

        [DataMember(Name = "tenant")]
        public string Tenant { get; set; }

        [DataMember(Name = "redirect_path")]
        public string RedirectPath { get; set; }

        /// <summary>
        /// These defaults apply only when code constructs the object. DataContract serializers skip
        /// constructors when deserializing, so members missing from the input stay null.
        /// </summary>
        public CloudOAuthConfig()
        {
            ClientId = "";
            Tenant = "common";
            RedirectPath = "/oauth/callback";
        }
    }

    [DataContract]
    internal sealed class CloudTokenData
    {
        [DataMember(Name = "client_id")]
        public string ClientId { get; set; }

        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Stored as an absolute expiry time, unlike the relative expires_in in OAuthTokenResponse.
        /// </summary>
        [DataMember(Name = "expires_at_utc")]
        public DateTime ExpiresAtUtc { get; set; }

        [DataMember(Name = "scope")]
        public string Scope { get; set; }

        [DataMember(Name = "display_name")]
        public string DisplayName { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }
    }

    [DataContract]
    internal sealed class OAuthTokenResponse
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Token lifetime in seconds, as the OAuth standard defines it; 0 when the member is
        /// absent.
        /// </summary>
        [DataMember(Name = "expires_in")]
        public int ExpiresIn { get; set; }

        [DataMember(Name = "scope")]
        public string Scope { get; set; }

        /// <summary>
        /// The standard OAuth error fields, filled when the endpoint rejects a request.
        /// </summary>
        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "error_description")]
        public string ErrorDescription { get; set; }
    }
}
