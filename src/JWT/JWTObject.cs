using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using TalviTec.Belvatec.OAuth2.Cryptography;

namespace TalviTec.Belvatec.OAuth2.JWT {
    /// <summary>
    /// JSON Web Token in the JWS compact serialization.
    /// </summary>
    public class JWTObject {
        private string signingInput;
        private string signature;

        /// <value>
        /// Getting claims of the payload.
        /// </value>
        public IDictionary<string, object> Claim { get; } = new Dictionary<string, object>();

        /// <param name="signer">Signer of the header and the claims.</param>
        public void Sign(ISigner signer) {
            Dictionary<string, string> header = new Dictionary<string, string>() {
                {"alg", signer.Algorithm},
                {"typ", "JWT"}
            };

            signingInput = string.Format("{0}.{1}", Encode(JsonConvert.SerializeObject(header)), Encode(JsonConvert.SerializeObject(Claim)));
            signature = Encode(signer.Sign(Encoding.ASCII.GetBytes(signingInput)));
        }

        /// <returns>Signed token as header.payload.signature.</returns>
        public string ToBase64() {
            return string.Format("{0}.{1}", signingInput, signature);
        }

        private static string Encode(string json) {
            return Encode(Encoding.UTF8.GetBytes(json));
        }

        private static string Encode(byte[] data) {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
