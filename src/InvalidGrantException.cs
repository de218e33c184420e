namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The error code 'invalid_grant': the authorization code or refresh token is invalid, expired or revoked.
    /// </summary>
    public class InvalidGrantException : OAuth2Exception {
        public InvalidGrantException(string error, string description, string message) : base(error, description, message) {
        }
    }
}
