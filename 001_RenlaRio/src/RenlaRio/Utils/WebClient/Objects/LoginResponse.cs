/*
 * Maps the login reply's snake_case JSON keys onto PascalCase properties through JsonProperty
 * attributes. The roles are read as a list of id and name pairs.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RenlaRio.Utils.WebClient.Objects
{
    public class LoginResponse
    {
        [JsonProperty("first_name")]
        public string FirstName { get; set; }
        [JsonProperty("last_name")]
        public string LastName { get; set; }
        [JsonProperty("session_token")]
        public string SessionToken { get; set; }
        [JsonProperty("auth_token")]
        public string AuthToken { get; set; }
        /// <summary>
        /// Nothing initialises this list, so it stays null, not empty, when the reply has no roles
        /// key.
        /// </summary>
        [JsonProperty("roles")]
        public List<UserRole> Roles { get; set; }
    }

    public class UserRole
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
