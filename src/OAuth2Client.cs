/*
 * Runs the OAuth 2.0 authorization-code flow through a WinForms WebBrowser and exchanges either
 * the returned code or a refresh token for tokens at the token endpoint. AcquireTokenAsync builds
 * the authorization URL, navigates the browser, and blocks a pool thread on a CountdownEvent until
 * AuthZCodeReceived, a DocumentCompleted handler, sees the redirect URI and signals it.
 * ReceiveAuthZCodeAsync then checks state and posts the code, while RefreshTokenAsync posts a
 * refresh grant the same way. Settings and credentials share one lock, so each request body is
 * built from one consistent snapshot, and error statuses become OAuth2Exception subclasses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using TalviTec.Belvatec.OAuth2.Utils;

namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// This class encapsulates all OAuth2.0 communication logic for .NET Windows applications.
    /// </summary>
    public class OAuth2Client {
        /// <summary>
        /// Guards op, credentials and http, both in the property accessors and while request
        /// parameters are built, so a setter cannot swap an object halfway through a request.
        /// </summary>
        private readonly object locker = new object();
        /// <summary>
        /// Starts with count 1, so Wait blocks until one Signal brings it to zero; Reset puts it
        /// back to 1 before each navigation.
        /// </summary>
        private readonly CountdownEvent condition = new CountdownEvent(1);
        private OpenIDProviderSettings op;
        private IClientCredentials credentials;
        private HttpSettings http = new HttpSettings();

        /// <summary>
        /// Setting open id provider setting.
        /// </summary>
        public OpenIDProviderSettings OPSettings {
            get {
                lock (locker) {
                    return op;
                }
            }
            set {
                lock (locker) {
                    op = value;
                }
            }
        }

        /// <summary>
        /// Setting client credentials setting.
        /// This object is invoked while protocl trafic.
        /// </summary>
        public IClientCredentials ClientCredentials {
            get {
                lock (locker) {
                    return credentials;
                }
            }
            set {
                lock (locker) {
                    credentials = value;
                }
            }
        }

        /// <summary>
        /// Setting setting that store http proxy object.
        /// </summary>
        public HttpSettings HttpSettings {
            get {
                lock (locker) {
                    return http;
                }
            }
            set {
                lock (locker) {
                    http = value;
                }
            }
        }

        /// <summary>
        /// Window forms browser redirct callback method.
        /// </summary>
        /// <param name="sender">Sender object by event dispatcher.</param>
        /// <param name="argument">Parameters that occurrud event.</param>
        public void AuthZCodeReceived(object sender, WebBrowserDocumentCompletedEventArgs args) {
            Uri redirectURI = OPSettings.RedirectURI;

            if (args.Url.Scheme == redirectURI.Scheme && args.Url.Host == redirectURI.Host && args.Url.AbsolutePath == redirectURI.AbsolutePath) {
                Logger.Info(this, string.Format("<--- Browser: {0}", args.Url.GetLeftPart(UriPartial.Path)));
                
                // Signal on an already-zero CountdownEvent throws, so a second matching page load
                // after the first signal is skipped here.
                if (!condition.IsSet) {
                    condition.Signal();
                }
                Logger.Info(this, "Notify accepting authz code.");
            }
        }

        /// <summary>
        /// Send authorization code request and redirect callback wait, next sending token request service.
        /// If accepting token response, this method return token holder object.
        /// </summary>
        /// <param name="browser">Window forms WebBrowse object for drawing authorization code request page.</param>
        /// <param name="options">Additional options of OpenID Connect Core specific.</param>
        /// <returns>Converted token holder object from received json token response.</returns>
        /// <exception cref="OAuth2Exception" />
        public async Task<TokenHolder> AcquireTokenAsync(WebBrowser browser, OAuth2RequestOptions options = null) {
            return await AcquireTokenAsync(browser, CancellationToken.None, options);
        }

        /// <summary>
        /// Send authorization code request and redirect callback wait, next sending token request service.
        /// If accepting token response, this method return token holder object.
        /// </summary>
        /// <param name="browser">Window forms WebBrowse object for drawing authorization code request page.</param>
        /// <param name="canceller">Cancellation token by managed thread.</param>
        /// <param name="options">Additional options of OpenID Connect Core specific.</param>
        /// <returns>Converted token holder object from received json token response.</returns>
        /// <exception cref="OAuth2Exception" />
        /// <exception cref="OperationCanceledException" />
        public async Task<TokenHolder> AcquireTokenAsync(WebBrowser browser, CancellationToken canceller,  OAuth2RequestOptions options = null) {
            try {
                // Task.Run unwraps the Task<TokenHolder> returned by the lambda, so the awaited
                // result is the token exchange itself; the blocking Wait runs on a pool thread,
                // not the UI thread.
                return await Task.Run<TokenHolder>(() => {
                    Logger.Info(this, "*** Begin AcquireTokenAsync() ***");

                    // Fresh GUIDs per call; state is echoed back by the provider and compared in
                    // ReceiveAuthZCodeAsync.
                    string state = Guid.NewGuid().ToString();
                    string nonce = Guid.NewGuid().ToString();
                    string url = null;

                    // Reads the fields directly rather than the properties, since the lock is
                    // already held.
                    lock (locker) {
                        if (string.IsNullOrEmpty(op.EndpointAuthZ)) {
                            throw new ArgumentNullException("EndpointAuthZ");
                        }

                        Dictionary<string, string> baseParams = new Dictionary<string, string>() {
                            {"client_id", credentials.Username},
                            {"redirect_uri", op.RedirectURI.ToString()},
                            {"response_type", "code"},
                            {"state", state},
                            {"nonce", nonce}
                        };
                        
                        if (null != op.Scope && 0 < op.Scope.Length) {
                            baseParams["scope"] = string.Join(" ", op.Scope);
                        }

                        // Options are appended after the base parameters with Concat, which does
                        // not merge keys, so an option key equal to a base key appears twice in
                        // the query.
                        IEnumerable<KeyValuePair<string, string>> requestParams = baseParams.ToList();
                        
                        if (null != options) {
                            requestParams = requestParams.Concat(options.ToQueryParameters());
                        }
                        
                        // Produces EndpointAuthZ?k1=v1&k2=v2..., encoding each key and value
                        // separately, for example
                        // ...?client_id=abc&response_type=code&state=...&nonce=...
                        url = string.Format("{0}?{1}", op.EndpointAuthZ, string.Join("&", requestParams.Select(pair => string.Format("{0}={1}", URLEncoder.Encode(pair.Key), URLEncoder.Encode(pair.Value)))));
                    }

                    Logger.Info(this, string.Format("---> Browser: {0}", url));
                    // Reset must happen before Navigate: a redirect that completes quickly could
                    // otherwise signal first and then be wiped by the reset, leaving Wait blocked.
                    condition.Reset();
                    // WebBrowser is a control, so navigation is marshalled to its UI thread with
                    // Invoke.
                    browser.Invoke(new Action(() => browser.Navigate(url)));
                    Logger.Info(this, "Wait accepting authz code...");
                    // Throws OperationCanceledException when canceller fires, which the catch
                    // below logs at Info level and rethrows.
                    condition.Wait(canceller);
                    Logger.Info(this, "Notified accepting authz code.");

                    // The final URL, read on the UI thread, carries the code and state in its
                    // query.
                    return ReceiveAuthZCodeAsync((Uri)browser.Invoke(new Func<Uri>(() => browser.Url)), state, nonce, canceller);
                }, canceller);
            } catch (OperationCanceledException oce) {
                // Cancellation is caught before the general handler so it is logged as information
                // rather than as an error; throw keeps the original stack.
                Logger.Info(this, string.Format("{0}: {1}", oce.GetType(), oce.Message));
                throw;
            } catch (Exception e) {
                Logger.Error(this, string.Format("{0}: {1}", e.GetType(), e.Message));
                throw;
            } finally {
                Logger.Info(this, "*** End AcquireTokenAsync() ***");
            }
        }
        /// <summary>
        /// Sending refresh token request service, and accepting token response.
        /// this method return token holder object.
        /// </summary>
        /// <param name="token">Refresh token by acquire token.</param>
        /// <returns>Converted token holder object from received json token response.</returns>
        /// <exception cref="OAuth2Exception" />
        /// <exception cref="ArgumentNullException"/>
        public async Task<TokenHolder> RefreshTokenAsync(string token) {
            return await RefreshTokenAsync(token, CancellationToken.None);
        }
        
        /// <summary>
        /// Sending refresh token request service, and accepting token response.
        /// this method return token holder object.
        /// </summary>
        /// <param name="token">Refresh token by acquire token.</param>
        /// <param name="canceller">Cancellation token by managed thread.</param>
        /// <returns>Converted token holder object from received json token response.</returns>
        /// <exception cref="OAuth2Exception" />
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="OperationCanceledException" />
        public async Task<TokenHolder> RefreshTokenAsync(string token, CancellationToken canceller) {
            // This check sits outside the try, so its exception is not logged by the handlers
            // below.
            if (null == token) {
                throw new ArgumentNullException("Refresh token");
            }

            try {
                return await Task.Run<TokenHolder>(async () => {
                    Logger.Info(this, "*** Begin RefreshTokenAsync() ***");

                    FormUrlEncodedContent content = null;
                    
                    lock (locker) {
                        Dictionary<string, string> body = new Dictionary<string, string>() {
                            {"grant_type", "refresh_token"},
                            {"refresh_token", token}
                        };

                        // The credentials object adds the client authentication fields to the
                        // body, such as client_id and client_secret or a signed client_assertion.
                        credentials.Attach(body);

                        content = new FormUrlEncodedContent(body);
                    }

                    string response;
                    HttpStatusCode status;

                    // Each call creates and disposes its own HttpClient from the current
                    // HttpSettings, so proxy, timeout and certificate settings apply per request.
                    using (HttpClient client = HttpSettings.CreateHttpClient()) {
                        string endpoint = OPSettings.EndpointToken;

                        Logger.Info(this, string.Format("---> Call endpoint: [POST] {0}", endpoint));
                        using (HttpResponseMessage message = await client.PostAsync(new Uri(endpoint), content, canceller)) {
                            status = message.StatusCode;
                            response = await message.Content.ReadAsStringAsync();
                        }
                        Logger.Info(this, string.Format("<--- Call endpoint: [POST] ({0}) {1}", status, endpoint));
                    }

                    // A 400 body is parsed as a flat JSON string map, whose "error" value selects
                    // the exception type.
                    if (status == HttpStatusCode.BadRequest) {
                        throw CreateOAuth2Exception(JsonConvert.DeserializeObject<Dictionary<string, string>>(response), string.Format("Sending refresh token responses error. HTTP status: {0}", (int)status));
                    }

                    // 407 is tested before the range check below; otherwise it would be reported
                    // as BadOAuth2ResponseException.
                    if (status == HttpStatusCode.ProxyAuthenticationRequired) {
                        throw CreateOAuth2Exception<ProxyUnauthorizedEception>(string.Format("During sending refresh token, proxy authentication is failed. HTTP status: {0}", (int)status));
                    }

                    // Any status from 300 to 599 fails here, so a 302 raises
                    // BadOAuth2ResponseException, while 200 falls through to deserialization.
                    if (300 <= (int)status && (int)status < 600) {
                        throw CreateOAuth2Exception<BadOAuth2ResponseException>(string.Format("Sending refresh token responses unexpected result. HTTP status: {0}", (int)status));
                    }

                    return JsonConvert.DeserializeObject<TokenHolder>(response);
                }, canceller);
            } catch (OperationCanceledException oce) {
                Logger.Info(this, string.Format("{0}: {1}", oce.GetType(), oce.Message));
                throw;
            } catch (Exception e) {
                Logger.Error(this, string.Format("{0}: {1}", e.GetType(), e.Message));
                throw;
            } finally {
                Logger.Info(this, "*** End RefreshTokenAsync() ***");
            }
        }

        private async Task<TokenHolder> ReceiveAuthZCodeAsync(Uri redirectUri, string state, string nonce, CancellationToken canceller) {
            Logger.Info(this, string.Format("Received redirect URI: {0}", redirectUri.GetLeftPart(UriPartial.Path)));
            // Substring(1) drops the leading '?', then each fragment is split on '=' and both
            // parts are URL-decoded; a repeated key makes ToDictionary throw.
            Dictionary<string, string> parameters = redirectUri.Query.Substring(1).Split('&').Select(fragment => fragment.Split('=')).ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair[1]));

            // State is checked before error, so an error redirect whose state does not match is
            // still rejected as a bad request.
            if (!parameters.ContainsKey("state")) {
                throw CreateOAuth2Exception<BadOAuth2RequestException>(string.Format("Redirect URI doesn't inculde the 'state' parameter. Query string: {0}", redirectUri.Query));
            }

            if (parameters["state"] != state) {
                throw CreateOAuth2Exception<BadOAuth2RequestException>(string.Format("The value of the 'state' parameter in Redirect URI is diffeent from sending 'state' value. expected: {0}, actual: {1}", state, parameters["state"]));
            }

            if (parameters.ContainsKey("error")) {
                throw CreateOAuth2Exception(parameters, "Authorized request had illegal parameter(s).");
            }

            FormUrlEncodedContent content = null;
            
            // The body is built under the lock so the redirect URI and credentials come from the
            // same snapshot; a redirect with neither error nor code throws KeyNotFoundException at
            // parameters["code"].
            lock (locker) {
                Dictionary<string, string> body = new Dictionary<string, string>() {
                    {"code", parameters["code"]},
                    {"grant_type", "authorization_code"},
                    {"redirect_uri", op.RedirectURI.ToString()}
                };

                credentials.Attach(body);

                content = new FormUrlEncodedContent(body);
            }

            string response;
            HttpStatusCode status;

            using (HttpClient client = HttpSettings.CreateHttpClient()) {
                string endpoint = OPSettings.EndpointToken;

                Logger.Info(this, string.Format("---> Call endpoint: [POST] {0}", endpoint));
                using (HttpResponseMessage message = await client.PostAsync(new Uri(endpoint), content, canceller)) {
                    status = message.StatusCode;
                    response = await message.Content.ReadAsStringAsync();
                }
                Logger.Info(this, string.Format("<--- Call endpoint: [POST] ({0}) {1}", status, endpoint));
            }

            if (status == HttpStatusCode.BadRequest) {
                throw CreateOAuth2Exception(JsonConvert.DeserializeObject<Dictionary<string, string>>(response), string.Format("Sending authz code responses error. HTTP status: {0}", (int)status));
            }

            if (status == HttpStatusCode.ProxyAuthenticationRequired) {
                throw CreateOAuth2Exception<ProxyUnauthorizedEception>(string.Format("During sending authz code, proxy authentication is failed. HTTP status: {0}", (int)status));
            }

            // Unlike the refresh path, this range starts at 400, so a 3xx status reaches
            // deserialization.
            if (400 <= (int)status && (int)status < 600) {
                throw CreateOAuth2Exception<BadOAuth2ResponseException>(string.Format("Sending authz code responses unexpected result. HTTP status: {0}", (int)status));
            }

            return JsonConvert.DeserializeObject<TokenHolder>(response);
        }

        /// <summary>
        /// Creates TEx through reflection by finding a constructor that accepts the single message
        /// string.
        /// </summary>
        private TEx CreateOAuth2Exception<TEx>(string message) where TEx : OAuth2Exception {
            return typeof(TEx).InvokeMember(null, System.Reflection.BindingFlags.CreateInstance, null, null, new object[] { message }) as TEx;
        }

        /// <summary>
        /// A missing error key passes null, which Create maps to UnknownOAuth2Exception.
        /// </summary>
        private OAuth2Exception CreateOAuth2Exception(IDictionary<string, string> parameters, string message) {
            return OAuth2Exception.Create(parameters.ContainsKey("error") ? parameters["error"] : null, parameters.ContainsKey("error_description") ? parameters["error_description"] : null, message);
        }

    }
}
