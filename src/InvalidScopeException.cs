namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The error code 'invalid_scope': the requested scope is invalid, unknown or malformed.
    /// </summary>
    public class InvalidScopeException : OAuth2Exception {
        public InvalidScopeException(string error, string description, string message) : base(error, description, message) {
        }
    }
}
