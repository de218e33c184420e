using System.Collections.Generic;

namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// Client credentials to be attached to the token endpoint request paraemters.
    /// </summary>
    public interface IClientCredentials {
        /// <value>
        /// Getting client id, sent as the client_id of the authorization request.
        /// </value>
        string Username { get; }

        /// <param name="parameters">
        /// Attaching the client credentials in sending protcol paraemters.
        /// </param>
        void Attach(IDictionary<string, string> parameters);
    }
}
