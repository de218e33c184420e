namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The redirect to the redirect URI does not answer the sent request, such as another state.
    /// </summary>
    public class BadOAuth2RequestException : OAuth2Exception {
        public BadOAuth2RequestException(string message) : base(message) {
        }
    }
}
