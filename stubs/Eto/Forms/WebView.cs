// Stand-in for Eto.Forms.WebView and the WebView2 control behind it: there is no browser. It keeps what it was
// told to load and every script it was asked to run, raises DocumentLoading when the host navigates it, and its
// ControlObject carries the CoreWebView2 message channel (messages posted to the page are kept; the host hands
// the page's messages in).
using Microsoft.Web.WebView2.WinForms;

namespace Eto.Forms
{
    public partial class WebViewLoadingEventArgs : System.ComponentModel.CancelEventArgs
    {
        public WebViewLoadingEventArgs(Uri uri, bool isMainFrame) { Uri = uri; IsMainFrame = isMainFrame; }
        public Uri Uri { get; }
        public bool IsMainFrame { get; }
    }

    public partial class WebViewLoadedEventArgs : EventArgs
    {
        public WebViewLoadedEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public partial class WebView : Control
    {
        private readonly List<string> _scripts = new List<string>();
        private Uri _url;

        public object ControlObject { get; } = new WebView2();
        public string Html { get; private set; }
        public event EventHandler<WebViewLoadingEventArgs> DocumentLoading;
        public event EventHandler<WebViewLoadedEventArgs> DocumentLoaded;
        /// <summary>Raised with each script the page is asked to run (the host prints them).</summary>
        public event EventHandler<string> ScriptRequested;

        /// <summary>Every script asked to run, in order.</summary>
        public IReadOnlyList<string> Scripts { get { lock (_scripts) return _scripts.ToArray(); } }

        /// <summary>Setting it navigates: DocumentLoading first, which may cancel; else the page is at the new address.</summary>
        public Uri Url
        {
            get => _url;
            set => Navigate(value);
        }

        /// <summary>A navigation of the page (the host calls this for the page's own navigations); false when cancelled.</summary>
        public bool Navigate(Uri uri)
        {
            var loading = new WebViewLoadingEventArgs(uri, true);
            DocumentLoading?.Invoke(this, loading);
            if (loading.Cancel) return false;
            _url = uri;
            Html = null;
            DocumentLoaded?.Invoke(this, new WebViewLoadedEventArgs(uri));
            return true;
        }

        public void LoadHtml(string html, Uri baseUri = null)
        {
            Html = html;
            _url = baseUri;
            DocumentLoaded?.Invoke(this, new WebViewLoadedEventArgs(baseUri));
        }

        /// <summary>Keeps the script; no page runs it, so the result is empty.</summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            lock (_scripts) _scripts.Add(script);
            ScriptRequested?.Invoke(this, script);
            return Task.FromResult(string.Empty);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public partial class WebView2
    {
        public CoreWebView2 CoreWebView2 { get; } = new CoreWebView2();
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public partial class CoreWebView2
    {
        private readonly List<string> _posted = new List<string>();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>Raised with each message posted to the page (the host prints them).</summary>
        public event EventHandler<string> MessagePosted;

        /// <summary>Every JSON message posted to the page, in order.</summary>
        public IReadOnlyList<string> PostedMessages { get { lock (_posted) return _posted.ToArray(); } }

        public void PostWebMessageAsJson(string json)
        {
            lock (_posted) _posted.Add(json);
            MessagePosted?.Invoke(this, json);
        }

        /// <summary>The page sends a message (the host calls this for it).</summary>
        public void ReceiveFromPage(string message) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
    }

    public partial class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        public CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }
        public string TryGetWebMessageAsString() => _message;
    }
}
