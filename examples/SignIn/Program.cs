/*
 * Opens a window with an embedded browser, signs in at an OpenID provider, prints the tokens, then
 * refreshes them once and prints the result. The provider base URL, client id and secret come from
 * the first three arguments, and fewer arguments make the array reads throw. Each page load in the
 * browser goes to the client, and the form's Shown handler drives the async calls. Closing the
 * form ends the message loop, so Main returns 0, or 1 after any failure.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using TalviTec.Belvatec.OAuth2;

namespace SignIn {
    /// <summary>
    /// Signs in at an OpenID provider in a WebBrowser, then refreshes the tokens.
    /// Arguments: the provider's base URL, the client id, the client secret.
    /// </summary>
    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            Trace.Listeners.Add(new ConsoleTraceListener());

            OAuth2Client client = new OAuth2Client() {
                OPSettings = new OpenIDProviderSettings() {
                    EndpointAuthZ = args[0] + "/authorize",
                    EndpointToken = args[0] + "/token",
                    RedirectURL = "http://localhost:4001/callback",
                    Scope = new string[] { "openid" }
                },
                ClientCredentials = new UsernamePasswordCredentials(args[1], args[2])
            };

            int exitCode = 0;
            Form form = new Form() { Text = "Sign in" };
            WebBrowser browser = new WebBrowser() { Dock = DockStyle.Fill };
            browser.DocumentCompleted += client.AuthZCodeReceived;
            form.Controls.Add(browser);
            form.Shown += async (sender, e) => {
                try {
                    TokenHolder token = await client.AcquireTokenAsync(browser, new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
                    Console.WriteLine("Signed in: {0}", token);
                    Console.WriteLine("Refreshed: {0}", await client.RefreshTokenAsync(token.RefreshToken));
                } catch (Exception failure) {
                    Console.WriteLine("{0}: {1}", failure.GetType(), failure.Message);
                    exitCode = 1;
                }
                // This runs on success and on failure, so the program never waits for the user to
                // close the window.
                form.Close();
            };

            Application.Run(form);
            return exitCode;
        }
    }
}
