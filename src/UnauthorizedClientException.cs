namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The error code 'unauthorized_client': the client is not authorized to use this grant or response type.
    /// </summary>
    public class UnauthorizedClientException : OAuth2Exception {
        public UnauthorizedClientException(string error, string description, string message) : base(error, description, message) {
        }
    }
}
