namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// An error code that OAuth 2.0 does not define.
    /// </summary>
    public class UnknownOAuth2Exception : OAuth2Exception {
        public UnknownOAuth2Exception(string error, string description, string message) : base(error, description, message) {
        }
    }
}
