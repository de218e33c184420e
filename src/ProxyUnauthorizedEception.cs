namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// The proxy answered that its authentication failed (HTTP 407).
    /// </summary>
    public class ProxyUnauthorizedEception : OAuth2Exception {
        public ProxyUnauthorizedEception(string message) : base(message) {
        }
    }
}
