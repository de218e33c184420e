namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The error code 'access_denied': the resource owner or the server denied the request.
    /// </summary>
    public class AccessDeniedException : OAuth2Exception {
        public AccessDeniedException(string error, string description, string message) : base(error, description, message) {
        }
    }
}
