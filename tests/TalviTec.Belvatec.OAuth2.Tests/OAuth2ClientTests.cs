/*
 * Integration tests for OAuth2Client. Each test instance picks a free loopback port, starts the
 * listener with a background Serve loop, and builds a client whose endpoints point at it; Dispose
 * closes the listener. Tests steer the fake provider through mutable fields (redirectQuery,
 * tokenStatus, tokenAnswer) and read back what it captured (authZQuery, tokenBody). Sign-in drives
 * a real WinForms WebBrowser on its own STA thread: the authorize endpoint redirects it to the
 * callback with the state echoed, and the client then posts the code to the token endpoint. The
 * proxy and TLS cases use raw TcpListeners that Answer serves with a canned HTTP response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace TalviTec.Belvatec.OAuth2.Tests {
    /// <summary>
    /// Runs OAuth2Client against an HttpListener that plays the OpenID provider.
    /// </summary>
    public class OAuth2ClientTests : IDisposable {
        /// <summary>
        /// Certificate data that the fake TLS server presents. AuthenticateAsServer needs it to
        /// carry a private key.
        /// </summary>
        private const string SelfSigned = "MIIF/QIBAzCCBccGCSqGSIb3DQEHAaCCBbgEggW0MIIFsDCCAq8GCSqGSIb3DQEHBqCCAqAwggKcAgEAMIIClQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQILQNt+VoF708CAggAgIICaIqv6Bp+IJOLKlYwgi4a0uR6i2OaO4tzuLF/xj3mW1A6gZtu5JjLk3SreMgqDiLRFxdpDO/bJNU2bhLlR6IMBB9e53JBBwe/6jHM+H+rL+t3TtK2amwwvEp3ERHmwc1Sx43Fc0cTNM4sntBH9i/G2I1ZaAWIyYKErTAgr2HApDgeT0TfXQx6TtTNAeWPnlRfuGX6DdgEcPiWjB+nrfqWoGsP/v/eyKHThrl3olEBsRxAt1YPevwR3mMz6TM3HeSPOWIcGzwtk0TuSb2kGNkvohdPEKWxL0qoYS+qtw7bM/FAbqLK/1SbN5DTDo+3EGmLN4EPlOBWbRLavZTGSOGqiWYMwgEyyXfK6/ujQQ0j2e4cYBH6V3eqXo27wB177IlP6ETwImL6xHPSAutft+IvOkeJZan0M5gK6UwU570Dd0A6nXOQyrO4qJ4NSp1njm9cnt4aMxeC2+uQVk0OvYEdl3ZOl1VlJpuZCtjIGQgGpXaVoJg3sd9qceKwV8nf2zoOIXGAJM/1Hzf7sInV/6H/K5YqRtqRiIV8rII16gwbjrr7hF/MXoFWRITC3eyFtLgtxM6HCHWVKWcB+yDQg4Qvgupv2BYMK4vaJYyAdf+XuYk2txjVuC8kTxNM2eXOzsEyfoczCNNE5Wp0FFyPwTtCYP+DCSItM2Cdv9t0nLZczxxMurD8EglnJG123IU7Ep1+SAFgzz6O1waOyKEY18dRZ0/2dJjIHrPM9MG9jRrYBnRYVq1HxgLhi6T1vzxnVoT46v0EbJmocaeY7W29/d5VNs66XsLdm1Y5bEU3SI7JYAc2s5wnfu3A1H8wggL5BgkqhkiG9w0BBwGgggLqBIIC5jCCAuIwggLeBgsqhkiG9w0BDAoBAqCCAqYwggKiMBwGCiqGSIb3DQEMAQMwDgQIbyqTknXe7DgCAggABIICgIwtyUS7sJlYHBDHzJygco5srJ1ksJESlTX4tPm1J0BmvMgdxA8hggZXmnI9rY1ly76n8XF4Hr8uXMjpd/u50fqeshr5jgbVehq5aQu2EX/M43Uxo/nxekntT3fe2wTLwIreUsuo2QIXkR1fAqwVEu2ZCxNZaoXaB57EqzenTiYUaQTH7UeKGQmGHFyjCcshnegCfwkPuCiP2aZKYg8MwmeRKNczDhc6owMgu2E4gDJ4X0ep2te94AgmuQSoj7rRBlA4qTyjv/ah4tQqOGaQ3FFp8ZrcDd4o5SxbbXtPlE0ywU4x1boVjUmSxEnO9RV9hrRpAaOBKqDyb0sK9JYMO40WFORedPFGW2U4X+XS1LOXXvvtelvE33mSqFnQ/HKspeg2rwGt/Dgxj5x7hahAhFSCY9SqVr0w2TB/UUHM3e0508a6iT15TAq4MQzmydmN1/7KXdmedeXDLsQ2vQEMbMyd8hlrI8fpd0PcrIjefaSKyg2TYGoHcquazoL1C0sEFOyr7zr4zHal2WX7syFnINowGcSPShH2mR2a/RhGjQsjL1MORmWZEJZBmXQhuGcBDZfyXRD0HAwApoKgiGpd0ckDU2C2IOhD9VQFEdm00SSVYYPbXkIcfhDEWf63rugFmFgvqZulp3DibNh0UzcF4o1IivkkwLhdmWrzPCjWd3K+qDL3nDrub7XRfC5QJKhtfwbxxrUoEjYoaxD5BJS2UY0LNBkfhLMt+ap4IdZwatgP+Iyz1K6kltNZMYqarUpi2djU/sr439U4J6fU4nhkrK54iGXr864sySug0yF5SRCEzZdBWMzVAyt+OuvMiY+2LPGIrqoMuaosRJkgbG1A79AxJTAjBgkqhkiG9w0BCRUxFgQUFai5CfzKMuPi54MzgY0/dcGH4eswLTAhMAkGBSsOAwIaBQAEFPwLPFpoONKdS+qBp8GftdoiB9OjBAiMhZOdbvmgfw==";
        /// <summary>
        /// This is the default token endpoint body. Tests compare TokenHolder.ToString() with it,
        /// so the holder is expected to give back the received JSON unchanged.
        /// </summary>
        private const string Tokens = "{\"id_token\":\"id-1\",\"access_token\":\"access-1\",\"refresh_token\":\"refresh-1\"}";
        private readonly HttpListener listener = new HttpListener();
        private readonly string root;
        private readonly OAuth2Client client;
        /// <summary>
        /// One 30-second deadline is shared by the calls of a test, so a hung browser or server
        /// fails the test instead of blocking it. The countdown starts when the instance is built.
        /// </summary>
        private readonly CancellationToken canceller = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;
        private string authZQuery;
        private string tokenBody;
        /// <summary>
        /// {0} is filled with the state the client sent, so by default the redirect matches the
        /// request. The code is percent-encoded, so the token request must carry it decoded, as
        /// the/code.
        /// </summary>
        private string redirectQuery = "code=the%2Fcode&state={0}";
        private int tokenStatus = 200;
        private string tokenAnswer = Tokens;

        public OAuth2ClientTests() {
            // xUnit builds a new instance for each test, so each test gets its own port, listener
            // and captured fields.
            root = string.Format("http://localhost:{0}/", FreePort());
            listener.Prefixes.Add(root);
            listener.Start();
            // Serve runs on a pool thread for the life of the instance, and GetContext blocks it
            // until a request arrives.
            Task.Run(() => Serve());
            client = new OAuth2Client() {
                OPSettings = new OpenIDProviderSettings() {
                    EndpointAuthZ = root + "authorize",
                    EndpointToken = root + "token",
                    RedirectURL = root + "callback",
                    Scope = new string[] { "openid", "profile" }
                },
                ClientCredentials = new UsernamePasswordCredentials("client", "secret")
            };
        }

        public void Dispose() {
            listener.Close();
        }

        [Fact]
        public async Task SignInSendsTheRequestInTheBrowserAndExchangesTheCode() {
            OAuth2RequestOptions options = new OAuth2RequestOptions() {
                Display = OAuth2RequestOptions.DisplayParam.Popup,
                Prompt = new OAuth2RequestOptions.PromptParam[] { OAuth2RequestOptions.PromptParam.Login, OAuth2RequestOptions.PromptParam.Consent },
                MaxAge = 300,
                LoginHint = "user@example.com",
                AcrValues = new string[] { "1", "2" }
            };
            // Others carries parameters that have no property of their own, and the test expects
            // them in the authorize query unchanged.
            options.Others["extra"] = "value";

            TokenHolder token = await SignIn(options, canceller);

            Dictionary<string, string> query = Parse(authZQuery);
            Assert.Equal("client", query["client_id"]);
            Assert.Equal(root + "callback", query["redirect_uri"]);
            Assert.Equal("code", query["response_type"]);
            Assert.NotEmpty(query["state"]);
            Assert.NotEmpty(query["nonce"]);
            // Scope is checked on the raw query because Parse turns + into a space, so only this
            // check proves the space was sent as %20.
            Assert.Contains("scope=openid%20profile", authZQuery);
            Assert.Equal("popup", query["display"]);
            // List options are sent space-separated: two prompts become "login consent", and the
            // acr values become "1 2".
            Assert.Equal("login consent", query["prompt"]);
            Assert.Equal("300", query["max_age"]);
            Assert.Equal("user@example.com", query["login_hint"]);
            Assert.Equal("1 2", query["acr_values"]);
            Assert.Equal("value", query["extra"]);
            // The exchange must send the decoded code and the same redirect_uri as the authorize
            // request, with the client credentials added as form fields.
            Assert.Equal(new Dictionary<string, string>() { {"code", "the/code"}, {"grant_type", "authorization_code"}, {"redirect_uri", root + "callback"}, {"client_id", "client"}, {"client_secret", "secret"} }, Parse(tokenBody));
            Assert.Equal(Tokens, token.ToString());
            // A late page load at the callback, after sign-in has completed, must not throw.
            client.AuthZCodeReceived(null, new WebBrowserDocumentCompletedEventArgs(new Uri(root + "callback?code=the%2Fcode")));
        }

        [Fact]
        public async Task SignInRefusesAnotherStateAnErrorNoRedirectAndNoEndpoint() {
            // Without {0}, the redirect carries a fixed state that cannot match the one the client
            // generated.
            redirectQuery = "code=the-code&state=another";
            await Assert.ThrowsAsync<BadOAuth2RequestException>(() => SignIn(null, canceller));

            // An error in the redirect maps to the typed exception for its code. tokenBody stays
            // null, which shows that no token request was made.
            redirectQuery = "error=access_denied&state={0}";
            await Assert.ThrowsAsync<AccessDeniedException>(() => SignIn(null, canceller));
            Assert.Null(tokenBody);

            // No branch of Serve handles /nowhere, so it answers an empty 200 and the browser
            // never reaches the callback. Only the 500 ms token can end the wait.
            client.OPSettings.EndpointAuthZ = root + "nowhere";
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SignIn(null, new CancellationTokenSource(500).Token));

            client.OPSettings.EndpointAuthZ = "";
            await Assert.ThrowsAsync<ArgumentNullException>(() => SignIn(null, canceller));
        }

        [Fact]
        public async Task RefreshPostsTheRefreshToken() {
            TokenHolder token = await client.RefreshTokenAsync("refresh-0", canceller);

            // A refresh sends grant_type and the given refresh token plus the credentials, and no
            // redirect_uri.
            Assert.Equal(new Dictionary<string, string>() { {"grant_type", "refresh_token"}, {"refresh_token", "refresh-0"}, {"client_id", "client"}, {"client_secret", "secret"} }, Parse(tokenBody));
            Assert.Equal(Tokens, token.ToString());
            await Assert.ThrowsAsync<ArgumentNullException>(() => client.RefreshTokenAsync(null, canceller));
        }

        [Fact]
        public async Task TokenEndpointErrorsBecomeTypedExceptions() {
            tokenStatus = 400;
            // A 400 with an OAuth error body maps to an exception by its error code, and the
            // exception keeps error and error_description.
            tokenAnswer = "{\"error\":\"invalid_grant\",\"error_description\":\"expired\"}";
            InvalidGrantException e = await Assert.ThrowsAsync<InvalidGrantException>(() => client.RefreshTokenAsync("refresh-0", canceller));
            Assert.Equal("invalid_grant", e.Error);
            Assert.Equal("expired", e.Description);

            // A 500 gives BadOAuth2ResponseException even though the body still holds the
            // invalid_grant JSON.
            tokenStatus = 500;
            await Assert.ThrowsAsync<BadOAuth2ResponseException>(() => client.RefreshTokenAsync("refresh-0", canceller));
        }

        [Fact]
        public async Task HttpSettingsApplyToTheTokenEndpoint() {
            // Port 0 lets the system pick a free loopback port for the fake proxy.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            // The proxy reads the headers of one request and answers 407, which the client must
            // turn into ProxyUnauthorizedEception.
            Task answered = Task.Run(() => Answer(proxy, null, "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            // The .invalid domain is reserved and never resolves, so any reply can only come from
            // the proxy.
            client.OPSettings.EndpointToken = "http://op.invalid/token";
            client.HttpSettings = new HttpSettings() { Proxy = new WebProxy(string.Format("http://localhost:{0}/", ((IPEndPoint)proxy.LocalEndpoint).Port)) };
            await Assert.ThrowsAsync<ProxyUnauthorizedEception>(() => client.RefreshTokenAsync("refresh-0", canceller));
            // Awaiting the task surfaces any failure inside Answer.
            await answered;
            proxy.Stop();

            // The certificate is self-signed for localhost: only a client that skips verification accepts it.
            TcpListener secure = new TcpListener(IPAddress.Loopback, 0);
            secure.Start();
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(SelfSigned), "");
            Task secureAnswered = Task.Run(() => Answer(secure, certificate, string.Format("HTTP/1.1 200 OK\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n{1}", Tokens.Length, Tokens)));
            client.OPSettings.EndpointToken = string.Format("https://localhost:{0}/token", ((IPEndPoint)secure.LocalEndpoint).Port);
            client.HttpSettings = new HttpSettings() { SSLVerify = false };
            Assert.Equal(Tokens, (await client.RefreshTokenAsync("refresh-0", canceller)).ToString());
            await secureAnswered;
            // A second Answer accepts the next connection, and its task is discarded. With default
            // HttpSettings the client verifies certificates again, so the handshake is expected to
            // fail and the call gives HttpRequestException.
            _ = Task.Run(() => Answer(secure, certificate, ""));
            client.HttpSettings = new HttpSettings();
            await Assert.ThrowsAsync<HttpRequestException>(() => client.RefreshTokenAsync("refresh-0", canceller));
            secure.Stop();

            client.OPSettings.EndpointToken = root + "token";
            // Status 0 makes Serve leave the token request unanswered, so only the Tiemout
            // setting, or else the 30-second canceller, can end the call.
            tokenStatus = 0;
            client.HttpSettings = new HttpSettings() { Tiemout = 300 };
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.RefreshTokenAsync("refresh-0", canceller));
        }

        private async Task<TokenHolder> SignIn(OAuth2RequestOptions options, CancellationToken token) {
            // As in a WinForms program, the browser lives on a thread that runs a message loop.
            TaskCompletionSource<WebBrowser> created = new TaskCompletionSource<WebBrowser>();
            Thread ui = new Thread(() => {
                WebBrowser shown = new WebBrowser();
                shown.DocumentCompleted += client.AuthZCodeReceived;
                // The browser is handed over only after its handler is attached, and it is created
                // on the thread whose loop will own it.
                created.SetResult(shown);
                // Application.Run without a form keeps the loop running until ExitThread is
                // called.
                Application.Run();
            });
            // The WebBrowser control needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            WebBrowser browser = await created.Task;
            try {
                return await client.AcquireTokenAsync(browser, token, options);
            } finally {
                // Dispose and ExitThread must run on the browser's own thread, so they go through
                // Invoke. This ends that thread's loop even when sign-in failed.
                browser.Invoke(new Action(() => {
                    browser.Dispose();
                    Application.ExitThread();
                }));
            }
        }

        private void Serve() {
            while (listener.IsListening) {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;

                if ("/authorize" == path) {
                    // Substring(1) drops the leading '?'.
                    authZQuery = context.Request.Url.Query.Substring(1);
                    // Acts like a provider: it redirects the browser to the callback and fills
                    // redirectQuery with the state from the authorize request.
                    context.Response.Redirect(root + "callback?" + string.Format(redirectQuery, Parse(authZQuery)["state"]));
                } else if ("/token" == path) {
                    using (StreamReader reader = new StreamReader(context.Request.InputStream)) {
                        tokenBody = reader.ReadToEnd();
                    }
                    // Skips the reply without closing the response and goes back to waiting for
                    // the next request, so the client is left hanging.
                    if (0 == tokenStatus) {
                        continue;
                    }
                    context.Response.StatusCode = tokenStatus;
                    byte[] answer = Encoding.UTF8.GetBytes(tokenAnswer);
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                // Closing sends the response; for any other path this is an empty 200.
                context.Response.Close();
            }
        }

        /// <summary>
        /// Serves one connection as a minimal HTTP server, with TLS when a certificate is given. It
        /// reads header lines until a blank line or the end of the stream and then writes the
        /// canned response. A request body is never read.
        /// </summary>
        private static void Answer(TcpListener server, X509Certificate2 certificate, string response) {
            using (TcpClient connection = server.AcceptTcpClient())
            using (Stream stream = null == certificate ? (Stream)connection.GetStream() : new SslStream(connection.GetStream())) {
                if (null != certificate) {
                    ((SslStream)stream).AuthenticateAsServer(certificate);
                }
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                while (!string.IsNullOrEmpty(reader.ReadLine())) {
                }
                byte[] answer = Encoding.ASCII.GetBytes(response);
                stream.Write(answer, 0, answer.Length);
            }
        }

        private static Dictionary<string, string> Parse(string form) {
            // Turns + into a space before percent-decoding, so "code=the%2Fcode&state=x" gives
            // code "the/code" and state "x". A repeated key makes ToDictionary throw, and a pair
            // without '=' makes pair[1] throw.
            return form.Split('&').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')));
        }

        private static int FreePort() {
            // Binding port 0 lets the system choose a free loopback port. The port is read and
            // then released so that the HttpListener can claim it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }
    }
}
