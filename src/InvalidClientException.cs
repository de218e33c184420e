namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The error code 'invalid_client': the client authentication failed.
    /// </summary>
    public class InvalidClientException : OAuth2Exception {
        public InvalidClientException(string error, string description, string message) : base(error, description, message) {
        }
    }
}
