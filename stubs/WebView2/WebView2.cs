// A stand-in for the Microsoft Edge WebView2 runtime and its WinForms control, for machines where
// that runtime cannot run (Mono on Linux). It holds only the members ZalsaTra uses, loads pages for
// real (about:, data:, http and https) and shows the loaded document's text instead of rendering it.
// What a page or the runtime does by itself is played through CoreWebView2's OpenWindow,
// CloseWindow and FailProcess.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// This stub ignores browserExecutableFolder and looks for no runtime, so its only failure
        /// is an IOException or similar from creating userDataFolder (for example when a file
        /// already has that name); the real CreateAsync throws WebView2RuntimeNotFoundException
        /// when no WebView2 runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, HostNameNotResolved }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public enum CoreWebView2ProcessFailedReason { Unresponsive, Crashed }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
        public CoreWebView2ProcessFailedReason Reason { get; internal set; }
        public int ExitCode { get; internal set; }
    }

    public class CoreWebView2WindowFeatures
    {
        public bool HasSize { get { return Width > 0 && Height > 0; } }
        public uint Width { get; internal set; }
        public uint Height { get; internal set; }
    }

    public class CoreWebView2Deferral
    {
        internal Action Completed;
        public void Complete() { Completed(); }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        internal Action Completed;

        public string Uri { get; internal set; }
        public CoreWebView2WindowFeatures WindowFeatures { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral { Completed = Completed }; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        private int navigation;

        internal CoreWebView2(CoreWebView2Environment environment, WinForms.WebView2 view)
        {
            Environment = environment;
            Settings = new CoreWebView2Settings();
            DocumentTitle = "";
            this.view = view;
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>
        /// Here NavigationStarting is raised synchronously inside Navigate and Source is set before
        /// it returns, so callers can check the cancel result right away; the real control
        /// navigates asynchronously and raises its events later through the message loop.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            Load(uri, ++navigation);
        }

        public void NavigateToString(string htmlContent)
        {
            Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)));
        }

        public void Reload() { Navigate(Source); }

        // What the page or the runtime does by itself: window.open, window.close, a process exit.
        public void OpenWindow(string uri, uint width, uint height)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, WindowFeatures = new CoreWebView2WindowFeatures { Width = width, Height = height } };
            e.Completed = () => { if (e.NewWindow != null) e.NewWindow.Navigate(uri); };
            NewWindowRequested?.Invoke(this, e);
            if (e.Deferral == null) e.Completed();
        }

        public void CloseWindow() { WindowCloseRequested?.Invoke(this, null); }

        public void FailProcess(CoreWebView2ProcessFailedKind kind)
        {
            bool hung = kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs
            {
                ProcessFailedKind = kind,
                Reason = hung ? CoreWebView2ProcessFailedReason.Unresponsive : CoreWebView2ProcessFailedReason.Crashed,
                ExitCode = hung ? 0 : 1
            });
        }

        private async void Load(string uri, int id)
        {
            await Task.Yield();
            string html = null;
            var status = CoreWebView2WebErrorStatus.Unknown;
            try
            {
                if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) html = "";
                else if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) html = DecodeData(uri);
                else using (var client = new WebClient { Encoding = Encoding.UTF8 }) html = await client.DownloadStringTaskAsync(uri);
            }
            catch (Exception ex)
            {
                switch ((ex as WebException)?.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure: status = CoreWebView2WebErrorStatus.HostNameNotResolved; break;
                    case WebExceptionStatus.ConnectFailure: status = CoreWebView2WebErrorStatus.CannotConnect; break;
                }
            }
            // A later navigation has taken this view over.
            if (id != navigation) return;
            if (html != null) Show(html);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = html != null, WebErrorStatus = status });
        }

        private static string DecodeData(string uri)
        {
            int comma = uri.IndexOf(',');
            string data = uri.Substring(comma + 1);
            return uri.Substring(0, comma).EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                ? Encoding.UTF8.GetString(Convert.FromBase64String(data))
                : Uri.UnescapeDataString(data);
        }

        private void Show(string html)
        {
            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            string text = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>", " ", options);
            text = Regex.Replace(text, "<[^>]*>", " ");
            view.Text = Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", " ").Trim();

            string title = WebUtility.HtmlDecode(Regex.Match(html, @"<title\b[^>]*>(.*?)</title\s*>", options).Groups[1].Value).Trim();
            if (title == DocumentTitle) return;
            DocumentTitle = title;
            DocumentTitleChanged?.Invoke(this, null);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2() { SetStyle(ControlStyles.ResizeRedraw, true); }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The stub builds CoreWebView2 synchronously and returns an already finished task, and a
        /// null environment stays null; the real control creates a default environment for null,
        /// initializes asynchronously and raises CoreWebView2InitializationCompleted.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, this);
            return Task.CompletedTask;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
