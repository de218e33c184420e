namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The error code 'unsupported_grant_type': the server does not support this grant type.
    /// </summary>
    public class UnsupportedGrantTypeException : OAuth2Exception {
        public UnsupportedGrantTypeException(string error, string description, string message) : base(error, description, message) {
        }
    }
}
