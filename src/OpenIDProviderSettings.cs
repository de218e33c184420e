using System;

namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// Setting up OpenID provider, and process each steps.
    /// </summary>
    public class OpenIDProviderSettings {
        /// <summary>
        /// Redirect URL of setting string type.
        /// This URL is privatized for use it inside proxy.
        ///</summary>
        public string RedirectURL { get; set; }

        /// <summary>
        /// Redirect URL of getting Uri object type.
        /// This URL is privatized for use it inside proxy.
        ///</summary>
        public Uri RedirectURI { get { return new Uri(RedirectURL); } }

        /// <summary>
        /// Setting scope parameter.
        /// This parameter conatins list of access management scope string, send to server side as role.
        ///</summary>
        public string[] Scope { get; set; } = new string[] { };

        /// <summary>
        /// Setting authorization endpoint.
        /// This address is sending authorization code request parameters, and receiving authorization code.
        ///</summary>
        public string EndpointAuthZ { get; set; }

        /// <summary>
        /// Setting token endpoint.
        /// This address is sending token code request parameters, and receiving token.
        ///</summary>
        public string EndpointToken { get; set; }
    }
}
