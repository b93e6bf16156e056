using Newtonsoft.Json;

namespace RenlaRio.Utils.WebClient.Objects.Requests
{
    /// <summary>
    /// A login with a password or with the session token of an earlier login; the field not used
    /// is left out of the JSON.
    /// </summary>
    public class LoginRequest
    {
        public static LoginRequest GetUserPassRequest(string username, string password)
        {
            return new LoginRequest { Username = username, Password = password };
        }

        public static LoginRequest GetUserTokenRequest(string username, string sessionToken)
        {
            return new LoginRequest { Username = username, SessionToken = sessionToken };
        }

        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("password", NullValueHandling = NullValueHandling.Ignore)]
        public string Password { get; set; }
        [JsonProperty("session_token", NullValueHandling = NullValueHandling.Ignore)]
        public string SessionToken { get; set; }
    }
}
