/*
 * Unit tests for the two client-credential types. UsernamePasswordCredentials must add client_id,
 * plus client_secret when a secret is given. AssertionCredentials must add a JWT bearer assertion,
 * which the test checks by decoding its header and claims. HS256Signer is a test-only ISigner that
 * uses HMAC-SHA256 with a fixed key, so the test can recompute the signature itself.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using TalviTec.Belvatec.OAuth2.Cryptography;
using Xunit;

namespace TalviTec.Belvatec.OAuth2.Tests {
    public class CredentialsTests {
        private class HS256Signer : ISigner {
            public static readonly byte[] Key = Encoding.ASCII.GetBytes("a key that only this test knows");

            public string Algorithm { get { return "HS256"; } }

            public byte[] Sign(byte[] input) {
                using (HMACSHA256 hmac = new HMACSHA256(Key)) {
                    return hmac.ComputeHash(input);
                }
            }
        }

        [Fact]
        public void UsernamePasswordAttachesIDAndSecretOrIDAlone() {
            Dictionary<string, string> confidential = new Dictionary<string, string>();
            new UsernamePasswordCredentials("client", "secret").Attach(confidential);
            Dictionary<string, string> publicClient = new Dictionary<string, string>();
            // A null secret stands for a public client, so only client_id is expected.
            new UsernamePasswordCredentials("client", null).Attach(publicClient);

            Assert.Equal(new Dictionary<string, string>() { {"client_id", "client"}, {"client_secret", "secret"} }, confidential);
            Assert.Equal(new Dictionary<string, string>() { {"client_id", "client"} }, publicClient);
        }

        [Fact]
        public void AssertionAttachesSignedJWT() {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            new AssertionCredentials("client", "https://op.example/token", new HS256Signer()).Attach(parameters);

            Assert.Equal("urn:ietf:params:oauth:client-assertion-type:jwt-bearer", parameters["client_assertion_type"]);
            string[] parts = parameters["client_assertion"].Split('.');
            Assert.Equal(3, parts.Length);
            JObject header = JObject.Parse(Decode(parts[0]));
            JObject claims = JObject.Parse(Decode(parts[1]));
            Assert.Equal("HS256", (string)header["alg"]);
            Assert.Equal("JWT", (string)header["typ"]);
            Assert.Equal("client", (string)claims["iss"]);
            Assert.Equal("client", (string)claims["sub"]);
            Assert.Equal("https://op.example/token", (string)claims["aud"]);
            // Attach ran before this line, so exp should be at most ten minutes from now and at
            // least 60 seconds below that. For example, if Attach ran at t=1000 and this line at
            // t=1002, then exp=1600 and expected=1602, and the range 1542..1602 passes.
            long expected = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds();
            Assert.InRange((long)claims["exp"], expected - 60, expected);
            using (HMACSHA256 hmac = new HMACSHA256(HS256Signer.Key)) {
                // The signature is recomputed over the first two parts exactly as sent, turned
                // into base64url without padding, and compared as text.
                Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]))).TrimEnd('=').Replace('+', '-').Replace('/', '_'), parts[2]);
            }
        }

        private static string Decode(string part) {
            string base64 = part.Replace('-', '+').Replace('_', '/');
            // The steps reverse base64url: - and _ go back to + and /, then = pads the length to a
            // multiple of 4. A length of 10 gets (4-2)%4 = 2 pad characters, and a length of 12
            // gets (4-0)%4 = 0.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
        }
    }
}
