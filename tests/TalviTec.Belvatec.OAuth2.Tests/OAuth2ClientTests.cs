using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
        private const string Tokens = "{\"id_token\":\"id-1\",\"access_token\":\"access-1\",\"refresh_token\":\"refresh-1\"}";
        private readonly HttpListener listener = new HttpListener();
        private readonly string root;
        private readonly OAuth2Client client;
        private readonly CancellationToken canceller = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;
        private string authZQuery;
        private string tokenBody;
        private string redirectQuery = "code=the-code&state={0}";
        private int tokenStatus = 200;
        private string tokenAnswer = Tokens;

        public OAuth2ClientTests() {
            root = string.Format("http://localhost:{0}/", FreePort());
            listener.Prefixes.Add(root);
            listener.Start();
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
            options.Others["extra"] = "value";

            TokenHolder token = await SignIn(options, canceller);

            Dictionary<string, string> query = Parse(authZQuery);
            Assert.Equal("client", query["client_id"]);
            Assert.Equal(root + "callback", query["redirect_uri"]);
            Assert.Equal("code", query["response_type"]);
            Assert.NotEmpty(query["state"]);
            Assert.NotEmpty(query["nonce"]);
            Assert.Contains("scope=openid%20profile", authZQuery);
            Assert.Equal("popup", query["display"]);
            Assert.Equal("login consent", query["prompt"]);
            Assert.Equal("300", query["max_age"]);
            Assert.Equal("user@example.com", query["login_hint"]);
            Assert.Equal("1 2", query["acr_values"]);
            Assert.Equal("value", query["extra"]);
            Assert.Equal(new Dictionary<string, string>() { {"code", "the-code"}, {"grant_type", "authorization_code"}, {"redirect_uri", root + "callback"}, {"client_id", "client"}, {"client_secret", "secret"} }, Parse(tokenBody));
            Assert.Equal(Tokens, token.ToString());
        }

        [Fact]
        public async Task SignInRefusesAnotherStateAnErrorNoRedirectAndNoEndpoint() {
            redirectQuery = "code=the-code&state=another";
            await Assert.ThrowsAsync<BadOAuth2RequestException>(() => SignIn(null, canceller));

            redirectQuery = "error=access_denied&state={0}";
            await Assert.ThrowsAsync<AccessDeniedException>(() => SignIn(null, canceller));
            Assert.Null(tokenBody);

            client.OPSettings.EndpointAuthZ = root + "nowhere";
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SignIn(null, new CancellationTokenSource(500).Token));

            client.OPSettings.EndpointAuthZ = "";
            await Assert.ThrowsAsync<ArgumentNullException>(() => SignIn(null, canceller));
        }

        [Fact]
        public async Task RefreshPostsTheRefreshToken() {
            TokenHolder token = await client.RefreshTokenAsync("refresh-0", canceller);

            Assert.Equal(new Dictionary<string, string>() { {"grant_type", "refresh_token"}, {"refresh_token", "refresh-0"}, {"client_id", "client"}, {"client_secret", "secret"} }, Parse(tokenBody));
            Assert.Equal(Tokens, token.ToString());
            await Assert.ThrowsAsync<ArgumentNullException>(() => client.RefreshTokenAsync(null, canceller));
        }

        [Fact]
        public async Task TokenEndpointErrorsBecomeTypedExceptions() {
            tokenStatus = 400;
            tokenAnswer = "{\"error\":\"invalid_grant\",\"error_description\":\"expired\"}";
            InvalidGrantException e = await Assert.ThrowsAsync<InvalidGrantException>(() => client.RefreshTokenAsync("refresh-0", canceller));
            Assert.Equal("invalid_grant", e.Error);
            Assert.Equal("expired", e.Description);

            tokenStatus = 500;
            await Assert.ThrowsAsync<BadOAuth2ResponseException>(() => client.RefreshTokenAsync("refresh-0", canceller));
        }

        [Fact]
        public async Task HttpSettingsApplyToTheTokenEndpoint() {
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Task answered = Task.Run(() => AnswerProxyUnauthorized(proxy));
            client.OPSettings.EndpointToken = "http://op.invalid/token";
            client.HttpSettings = new HttpSettings() { Proxy = new WebProxy(string.Format("http://localhost:{0}/", ((IPEndPoint)proxy.LocalEndpoint).Port)) };
            await Assert.ThrowsAsync<ProxyUnauthorizedEception>(() => client.RefreshTokenAsync("refresh-0", canceller));
            await answered;
            proxy.Stop();

            client.OPSettings.EndpointToken = root + "token";
            tokenStatus = 0;
            client.HttpSettings = new HttpSettings() { Tiemout = 300 };
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.RefreshTokenAsync("refresh-0", canceller));
        }

        private async Task<TokenHolder> SignIn(OAuth2RequestOptions options, CancellationToken token) {
            // No message loop runs here to take the continuations that a WinForms context would be posted.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            using (WebBrowser browser = new WebBrowser()) {
                browser.DocumentCompleted += client.AuthZCodeReceived;
                return await client.AcquireTokenAsync(browser, token, options);
            }
        }

        private void Serve() {
            while (listener.IsListening) {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;

                if ("/authorize" == path) {
                    authZQuery = context.Request.Url.Query.Substring(1);
                    context.Response.Redirect(root + "callback?" + string.Format(redirectQuery, Parse(authZQuery)["state"]));
                } else if ("/token" == path) {
                    using (StreamReader reader = new StreamReader(context.Request.InputStream)) {
                        tokenBody = reader.ReadToEnd();
                    }
                    if (0 == tokenStatus) {
                        continue;
                    }
                    context.Response.StatusCode = tokenStatus;
                    byte[] answer = Encoding.UTF8.GetBytes(tokenAnswer);
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                context.Response.Close();
            }
        }

        private static void AnswerProxyUnauthorized(TcpListener proxy) {
            using (TcpClient connection = proxy.AcceptTcpClient())
            using (NetworkStream stream = connection.GetStream()) {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                while (!string.IsNullOrEmpty(reader.ReadLine())) {
                }
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                stream.Write(answer, 0, answer.Length);
            }
        }

        private static Dictionary<string, string> Parse(string form) {
            return form.Split('&').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')));
        }

        private static int FreePort() {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }
    }
}
