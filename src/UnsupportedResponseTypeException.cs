namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The error code 'unsupported_response_type': the server does not support this response type.
    /// </summary>
    public class UnsupportedResponseTypeException : OAuth2Exception {
        public UnsupportedResponseTypeException(string error, string description, string message) : base(error, description, message) {
        }
    }
}
