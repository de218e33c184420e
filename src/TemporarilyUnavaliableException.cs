namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The error code 'temporarily_unavailable': the server is overloaded or under maintenance.
    /// </summary>
    public class TemporarilyUnavaliableException : OAuth2Exception {
        public TemporarilyUnavaliableException(string error, string description, string message) : base(error, description, message) {
        }
    }
}
