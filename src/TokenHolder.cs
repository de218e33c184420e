using Newtonsoft.Json;

namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// Receiving token from endpoint token.
    /// </summary>
    public class TokenHolder {
        /// <summary>
        /// Getting id_token of token response.
        ///</summary>
        [JsonProperty("id_token")]
        public string IDToken { get; set; }

        /// <summary>
        /// Getting access_token of token response.
        ///</summary>
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        /// <summary>
        /// Getting refresh_token of token response.
        ///</summary>
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Uses the JsonProperty names, e.g.
        /// {"id_token":...,"access_token":...,"refresh_token":...}. Tokens that are null appear as
        /// null.
        /// </summary>
        public override string ToString() {
            return JsonConvert.SerializeObject(this);
        }
    }
}
