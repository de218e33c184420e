namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The error code 'server_error': the server met an unexpected condition.
    /// </summary>
    public class ServerErrorException : OAuth2Exception {
        public ServerErrorException(string error, string description, string message) : base(error, description, message) {
        }
    }
}
