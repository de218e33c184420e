// Stands in for the browser engine that Debian's Mono lacks: Mono's System.Windows.Forms.WebBrowser loads it
// as the assembly mono-webkit when MONO_BROWSER_ENGINE=webkit. It renders nothing: a navigation requests the
// URL, follows the redirects itself, and raises the load events for the last URL, which the document reports.
using System;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

#pragma warning disable 67

namespace Mono.WebKit {
    public class WebBrowser : IWebBrowser, INavigation {
        private readonly CookieContainer cookies = new CookieContainer();
        private volatile string url;

        public event AlertEventHandler Alert;
        public event ContextMenuEventHandler ContextMenuShown;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event EventHandler Focus;
        public event NodeEventHandler KeyDown;
        public event NodeEventHandler KeyPress;
        public event NodeEventHandler KeyUp;
        public event LoadCommitedEventHandler LoadCommited;
        public event LoadFinishedEventHandler LoadFinished;
        public event LoadStartedEventHandler LoadStarted;
        public event NodeEventHandler MouseClick;
        public event NodeEventHandler MouseDoubleClick;
        public event NodeEventHandler MouseDown;
        public event NodeEventHandler MouseEnter;
        public event NodeEventHandler MouseLeave;
        public event NodeEventHandler MouseMove;
        public event NodeEventHandler MouseUp;
        public event NavigationRequestedEventHandler NavigationRequested;
        public event Mono.WebBrowser.ProgressChangedEventHandler ProgressChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event StatusChangedEventHandler StatusChanged;

        public bool Initialized { get { return true; } }
        public bool Offline { get; set; }
        public IWindow Window { get { return null; } }
        public INavigation Navigation { get { return this; } }
        /// <summary>
        /// In this stub only the document's Url can be read, and Document is null until the first
        /// navigation finishes. Every other IDocument member throws NotSupportedException, while a
        /// real engine returns the loaded page's DOM.
        /// </summary>
        public IDocument Document { get { return null == url ? null : (IDocument)new DocumentProxy(url).GetTransparentProxy(); } }
        public bool CanGoBack { get { return false; } }
        public bool CanGoForward { get { return false; } }
        public int HistoryCount { get { return 0; } }

        public bool Load(IntPtr handle, int width, int height) { return true; }
        public void Shutdown() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        /// <summary>
        /// Scripts are not run here: this throws NotSupportedException, where a browser engine
        /// would execute the script in the page.
        /// </summary>
        public void ExecuteScript(string script) { throw new NotSupportedException(); }
        public void Render(byte[] data) { throw new NotSupportedException(); }
        public void Render(string html) { throw new NotSupportedException(); }
        public void Render(string html, string uri, string contentType) { throw new NotSupportedException(); }

        public void Go(string url) {
            new Thread(() => Open(url)) { IsBackground = true }.Start();
        }

        public void Go(string url, LoadFlags flags) { Go(url); }
        public void Go(int index) { throw new NotSupportedException(); }
        public void Go(int index, bool relative) { throw new NotSupportedException(); }
        /// <summary>
        /// No history is kept, so Back and Forward always return false, where an engine moves to
        /// the previous or next page.
        /// </summary>
        public bool Back() { return false; }
        public bool Forward() { return false; }
        public void Home() { throw new NotSupportedException(); }
        public void Reload() { throw new NotSupportedException(); }
        public void Reload(ReloadOption option) { throw new NotSupportedException(); }
        public void Stop() { }

        private void Open(string next) {
            string current;

            do {
                current = next;
                next = null;
                LoadStarted?.Invoke(this, new LoadStartedEventArgs(current, null));

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
                request.AllowAutoRedirect = false;
                request.CookieContainer = cookies;

                try {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        string location = response.Headers[HttpResponseHeader.Location];

                        if (300 <= (int)response.StatusCode && (int)response.StatusCode < 400 && null != location) {
                            next = new Uri(new Uri(current), location).ToString();
                        }
                    }
                } catch (WebException) {
                    // A browser shows its error page at this URL.
                }
            } while (null != next);

            url = current;
            LoadCommited?.Invoke(this, new LoadCommitedEventArgs(current));
            LoadFinished?.Invoke(this, new LoadFinishedEventArgs(current));
        }

        private class DocumentProxy : RealProxy {
            private readonly string url;

            public DocumentProxy(string url) : base(typeof(IDocument)) {
                this.url = url;
            }

            public override IMessage Invoke(IMessage message) {
                IMethodCallMessage call = (IMethodCallMessage)message;

                if ("get_Url" == call.MethodName) {
                    return new ReturnMessage(url, null, 0, call.LogicalCallContext, call);
                }

                return new ReturnMessage(new NotSupportedException(call.MethodName), call);
            }
        }
    }
}
