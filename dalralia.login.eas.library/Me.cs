/*
 * Holds the user profile from the profile endpoint, and its JSON attributes map snake_case fields
 * such as user_id onto the properties.
 */
using System;

using Newtonsoft.Json;

namespace dalralia.login.eas.library
{
    [Serializable]
    public class Me
    {
        [JsonProperty("user_id")]
        public string UserId { get; set; }
        [JsonProperty("username")]
        public string UserName { get; set; }
        [JsonProperty("organization_id")]
        public string OrganizationId { get; set; }
    }
}
