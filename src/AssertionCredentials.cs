using System;
using System.Collections.Generic;
using TalviTec.Belvatec.OAuth2.Cryptography;
using TalviTec.Belvatec.OAuth2.JWT;

namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// Using sinpped request paraemters to be attached client credentials request paraemters.
    /// </summary>
    public class AssertionCredentials : IClientCredentials {
        private readonly string clientID;
        private readonly string audience;
        private readonly ISigner signer;

        /// <param name="clientID">
        /// Setting client iss/sub claim in sending assertion credentials protcol paraemter.
        /// </param>
        /// <param name="audience">
        /// Setting audience claim in sending assertion credentials protcol paraemter.
        /// </param>
        /// <param name="signer">
        /// Setting signer in sending assertion credentials protcol paraemter.
        /// </param>
        public AssertionCredentials(string clientID, string audience, ISigner signer) {
            this.clientID = clientID;
            this.audience = audience;
            this.signer = signer;
        }
        /// <value>
        /// Getting client id in sending protcol paraemter.
        /// </value>
        public string Username { get { return clientID; } }
        
        /// <value>
        /// Getting audience in sending protcol paraemter.
        /// </value>
        public string Audience { get { return audience; } }
        
        /// <value>
        /// Getting signer in sending protcol paraemter.
        /// </value>
        public ISigner Signer { get { return signer; } }
        
        /// <param name="parameters">
        /// Attaching client id and client secret in sending protcol paraemters.
        /// </param>
        /// <exception cref="OAuth2Exception" />
        public void Attach(IDictionary<string, string> parameters) {
            parameters["client_assertion_type"] = Uri.EscapeUriString("urn:ietf:params:oauth:client-assertion-type:jwt-bearer");
            // A new assertion is built and signed on every call, so each request carries its own
            // expiry.
            parameters["client_assertion"] = CreateAssertion().ToBase64();
        }
        
        /// <summary>
        /// Getting assertion of sending credentials in sending protcol paraemters.
        /// </summary>
        /// <returns>Setting assertion.</returns>
        public JWTObject CreateAssertion() {
            JWTObject assertion = new JWTObject();
            // The same client ID fills both iss and sub; Username returns the clientID passed to
            // the constructor.
            assertion.Claim["sub"] = assertion.Claim["iss"] = Username;
            assertion.Claim["aud"] = Audience;
            // exp is Unix time in seconds, ten minutes ahead: ticks since the epoch divided by
            // TicksPerSecond. For example, if now is 1,700,000,000 seconds, exp is 1,700,000,600.
            assertion.Claim["exp"] = (DateTimeOffset.UtcNow.AddMinutes(10) - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).Ticks / TimeSpan.TicksPerSecond;
            // Every claim is set before this call; any new claim belongs above it.
            assertion.Sign(Signer);

            return assertion;
        }
    }
}
