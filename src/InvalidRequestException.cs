namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The error code 'invalid_request': the request is missing or repeats a parameter, or is otherwise malformed.
    /// </summary>
    public class InvalidRequestException : OAuth2Exception {
        public InvalidRequestException(string error, string description, string message) : base(error, description, message) {
        }
    }
}
