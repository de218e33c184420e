using System.Net;
using System.Net.Http;
using System.Net.Security;

namespace TalviTec.Belvatec.OAuth2 {
    /// <exclude/>
    public class HttpSettings {
        /// <summary>
        /// Get or set Proxy.
        ///</summary>
        public IWebProxy Proxy {get; set;}

        /// <summary>
        /// Get or set SSL certicace verification mode.
        /// false -- Skip verification.
        /// true -- Perform verification (default).
        ///</summary>
        public bool SSLVerify {get; set;} = true;

        /// <summary>
        /// Get or set HTTP request timeout millisecond.
        /// -1 -- at unlimited timeout (default).
        ///</summary>
        public int Tiemout {get; set;} = -1;

        /// <summary>
        /// Certificate checks are replaced only when SSLVerify is false. The protocol setting goes
        /// through ServicePointManager, which is process-wide, so it also affects other
        /// connections.
        /// </summary>
        internal void SSLInitialize(HttpClientHandler handler) {
            if (!SSLVerify) {
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;
            }

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        internal HttpClient CreateHttpClient() {
            HttpClientHandler handler = new HttpClientHandler();
            SSLInitialize(handler);

            // Without a Proxy, the handler keeps its default proxy behaviour.
            if (null != Proxy) {
                handler.Proxy = Proxy;
                handler.UseProxy = true;
            }

            // The default -1 ms equals HttpClient's infinite timeout. Zero or any other negative
            // value makes the Timeout setter throw ArgumentOutOfRangeException.
            return new HttpClient(handler) { Timeout = System.TimeSpan.FromMilliseconds(Tiemout) };
        }
    }
}
