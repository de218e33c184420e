namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The token endpoint answered an unexpected HTTP status.
    /// </summary>
    public class BadOAuth2ResponseException : OAuth2Exception {
        public BadOAuth2ResponseException(string message) : base(message) {
        }
    }
}
