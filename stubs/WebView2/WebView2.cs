// Stand-in for the WebView2 runtime (a browser engine: Microsoft Edge, Windows only), used where
// it cannot be had. Only what obnevex calls. Navigate loads the URL over HTTP; there is no HTML or
// script engine: the control shows the loaded document's text, or the script it was given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// All three arguments are ignored and the task always succeeds, while the real call fails
        /// when no WebView2 runtime is found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        ServerUnreachable,
        Timeout,
        ConnectionAborted,
        ConnectionReset,
        Disconnected,
        CannotConnect,
        HostNameNotResolved,
        OperationCanceled
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status, int httpStatusCode)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
            HttpStatusCode = httpStatusCode;
        }
        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
        public int HttpStatusCode { get; private set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        private readonly Dictionary<string, object> hostObjects = new Dictionary<string, object>();
        private int navigations;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }

        // Never raised here: without a page engine nothing goes fullscreen.
#pragma warning disable CS0067
        public event EventHandler<object> ContainsFullScreenElementChanged;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Only records the object by name; no script can reach it.
        /// </summary>
        public void AddHostObjectToScript(string name, object rawObject)
        {
            hostObjects[name] = rawObject;
        }

        public void RemoveHostObjectFromScript(string name)
        {
            hostObjects.Remove(name);
        }

        /// <summary>
        /// The script is not run but shown as the control's text, and the task gives null, where
        /// the real one gives the script's result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            view.ShowText(javaScript);
            return Task.FromResult<string>(null);
        }

        /// <summary>
        /// Loads the address with WebRequest on a worker thread and shows the body as plain text;
        /// an address WebRequest rejects ends in a failed NavigationCompleted with status Unknown,
        /// not in an exception from this call as with the real control.
        /// </summary>
        public void Navigate(string uri)
        {
            int navigation = ++navigations;
            var starting = NavigationStarting;
            if (starting != null) starting(this, new CoreWebView2NavigationStartingEventArgs(uri));
            Task.Run(() =>
            {
                string text = null;
                int code = 0;
                var status = CoreWebView2WebErrorStatus.Unknown;
                try
                {
                    text = Load(WebRequest.Create(uri).GetResponse(), out code);
                }
                catch (WebException ex)
                {
                    // An HTTP error status still delivers a document, but the navigation fails.
                    if (ex.Response != null) text = Load(ex.Response, out code);
                    else status = Map(ex.Status);
                }
                catch
                {
                }
                view.BeginInvoke((MethodInvoker)delegate
                {
                    // A navigation started since then cancels this one, and its document is not shown.
                    if (navigation != navigations)
                    {
                        text = null;
                        code = 0;
                        status = CoreWebView2WebErrorStatus.OperationCanceled;
                    }
                    if (text != null) view.ShowText(text);
                    var completed = NavigationCompleted;
                    if (completed != null) completed(this, new CoreWebView2NavigationCompletedEventArgs(text != null && code < 400, status, code));
                });
            });
        }

        private static string Load(WebResponse response, out int code)
        {
            HttpWebResponse http = response as HttpWebResponse;
            code = http == null ? 0 : (int)http.StatusCode;
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        private static CoreWebView2WebErrorStatus Map(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure:
                    return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout:
                    return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                    return CoreWebView2WebErrorStatus.ConnectionReset;
                case WebExceptionStatus.RequestCanceled:
                    return CoreWebView2WebErrorStatus.ConnectionAborted;
                default:
                    return CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            ResizeRedraw = true;
        }

        public Microsoft.Web.WebView2.Core.CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment is ignored.
        /// </summary>
        public Task EnsureCoreWebView2Async(Microsoft.Web.WebView2.Core.CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new Microsoft.Web.WebView2.Core.CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void ShowText(string text)
        {
            Text = text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
