using System.Collections.Generic;

namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// Using Client ID and Client secret to be attached client credentials request paraemters.
    /// </summary>
    public class UsernamePasswordCredentials : IClientCredentials {
        private readonly string clientID;
        private readonly string secret;

        /// <param name="clientID">
        /// Setting client id in sending protcol paraemter.
        /// </param>
        /// <param name="secret">
        /// Setting client secret in sending protcol paraemter.
        /// If not set any secret to become public client.
        /// </param>
        public UsernamePasswordCredentials(string clientID, string secret) {
            this.clientID = clientID;
            this.secret = secret;
        }

        /// <value>
        /// Setting client id in sending protcol paraemter.
        /// </value>
        public string Username { get { return clientID; } }

        /// <value>
        /// Setting client secret in sending protcol paraemter.
        /// If not set any secret to become public client.
        /// </value>
        public string Secret { get { return secret; } }

        /// <param name="parameters">
        /// Attaching client id and client secret in sending protcol paraemters.
        /// </param>
        /// <exception cref="OAuth2Exception" />
        public void Attach(IDictionary<string, string> parameters) {
            // Always written, replacing any client_id already in the dictionary.
            parameters["client_id"] = Username;
            
            // A null or empty secret omits client_secret, so the request is sent as a public
            // client with client_id only.
            if (!string.IsNullOrEmpty(Secret)) {
                parameters["client_secret"] = Secret;
            }
        }
    }
}
