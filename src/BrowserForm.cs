/*
 * Hosts a web app in a WinForms window built around a WebView2 control, either as the main window
 * or as a popup. The main form creates a WebView2 environment once it is shown, wires its handlers
 * and navigates to RemoteUrl. Popups get that same environment from the opener's
 * NewWindowRequested handler. Wire keeps https pages on the allowed host or its subdomains inside
 * WebView2 and passes other targets to OpenExternal, and only the main window shows an offline
 * page or reloads after failures.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZalsaTra
{
    internal class BrowserForm : Form
    {
        public const string RemoteUrl = "https://app.learnbridge.example/";

        // Navigation inside this web app may stay in WebView2.
        private const string AllowedHost = "learnbridge.example";

        // Official download page Microsoft publishes for the Evergreen WebView2 Runtime.
        private const string RuntimeDownload =
            "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        public readonly WebView2 web;
        private readonly bool isMain;
        /// <summary>
        /// The environment for this window; the main form creates it and passes it to every popup,
        /// so popups share its user data folder.
        /// </summary>
        private CoreWebView2Environment env;

        /// <summary>
        /// main selects the larger default size and, only when true, starts initialization on
        /// Shown; a popup stays blank until its opener calls InitPopupAsync.
        /// </summary>
        public BrowserForm(bool main)
        {
            isMain = main;

            Text = "ZalsaTra";
            ClientSize = main ? new Size(1280, 800) : new Size(1000, 720);
            MinimumSize = main ? new Size(960, 640) : new Size(480, 360);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            // The icon comes from the running executable; any failure leaves the default form
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.White;
            Controls.Add(web);

            if (main) Shown += async (s, e) => await InitMainAsync();
        }

        private async Task InitMainAsync()
        {
            try
            {
                // Cookies and cache go to a WebView2 folder under Program.DataDir, and the null
                // browser folder means the installed runtime is used.
                env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "WebView2"));
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                // Any exception from environment creation or control setup ends here: it is
                // logged, the user may open the runtime download page, and closing the main form
                // ends Application.Run.
                Program.Log("WebView2 init failed: " + ex);
                var r = MessageBox.Show(
                    "ZalsaTra needs the Microsoft Edge WebView2 Runtime, which could not be started.\r\n\r\nClick OK to open the download page, install it, then start ZalsaTra again.",
                    "ZalsaTra", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (r == DialogResult.OK) OpenExternal(RuntimeDownload);
                Close();
                return;
            }

            // Handlers are attached before the first navigation, so the NavigationStarting check
            // already applies to RemoteUrl.
            Wire();
            web.CoreWebView2.Navigate(RemoteUrl);
        }

        /// <summary>
        /// Called by the opener after Show; unlike InitMainAsync it catches nothing, so failures
        /// surface in the opener's handler.
        /// </summary>
        public async Task InitPopupAsync(CoreWebView2Environment sharedEnv)
        {
            env = sharedEnv;
            await web.EnsureCoreWebView2Async(env);
            Wire();
        }

        private void Wire()
        {
            var core = web.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = true;

            core.DocumentTitleChanged += (s, e) => { Text = string.IsNullOrEmpty(core.DocumentTitle) ? "ZalsaTra" : core.DocumentTitle; };
            // Lets window.close() from the page close this form.
            core.WindowCloseRequested += (s, e) => { Close(); };

            core.NewWindowRequested += async (s, e) =>
            {
                // Popups to disallowed targets go to the shell and are marked handled, so no
                // WebView2 window opens for them.
                if (!IsAllowed(e.Uri))
                {
                    OpenExternal(e.Uri);
                    e.Handled = true;
                    return;
                }
                // The deferral keeps WebView2 waiting while the popup form and its control are
                // created asynchronously; the finally block releases it on success and on failure.
                var deferral = e.GetDeferral();
                try
                {
                    var popup = new BrowserForm(false);
                    // Applies the width and height requested by window.open, cast from the
                    // reported unsigned values.
                    if (e.WindowFeatures.HasSize) popup.ClientSize = new Size((int)e.WindowFeatures.Width, (int)e.WindowFeatures.Height);
                    // An owned form stays above this form and closes with it.
                    popup.Owner = this;
                    popup.Show();
                    await popup.InitPopupAsync(env);
                    // Assigning NewWindow makes WebView2 load the requested page in the popup's
                    // control instead of a window of its own.
                    e.NewWindow = popup.web.CoreWebView2;
                    e.Handled = true;
                }
                catch (Exception ex) { Program.Log("Popup failed: " + ex); e.Handled = true; }
                finally { deferral.Complete(); }
            };

            core.NavigationStarting += (s, e) =>
            {
                // Every top-level navigation, including redirects, is checked; disallowed targets
                // are cancelled and offered to the shell.
                if (!IsAllowed(e.Uri))
                {
                    e.Cancel = true;
                    OpenExternal(e.Uri);
                }
            };

            core.NavigationCompleted += (s, e) =>
            {
                if (!e.IsSuccess)
                {
                    Program.Log("Navigation failed: " + e.WebErrorStatus + " url=" + core.Source);
                    // Popups only log failures; the main window swaps a failed https page for
                    // OfflineHtml, whose Retry link points back to RemoteUrl.
                    if (isMain && core.Source != null && core.Source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        core.NavigateToString(OfflineHtml);
                }
            };

            core.ProcessFailed += (s, e) =>
            {
                Program.Log("ProcessFailed: " + e.ProcessFailedKind + " " + e.Reason + " exit=" + e.ExitCode);
                // Only the main window reloads, and only after the browser or renderer process
                // exited; other failure kinds are just logged.
                if (isMain && (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited
                            || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited))
                {
                    core.Reload();
                }
            };
        }

        /// <summary>
        /// Strings that don't parse as absolute URIs and the data and about schemes are allowed,
        /// every other non-https scheme is refused, and an https host must equal AllowedHost or end
        /// with a dot plus it, so a host merely ending in the same letters without the dot fails.
        /// </summary>
        private static bool IsAllowed(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return true;
            if (u.Scheme == "data" || u.Scheme == "about") return true;
            if (u.Scheme != Uri.UriSchemeHttps) return false;
            string h = u.Host.ToLowerInvariant();
            return h == AllowedHost || h.EndsWith("." + AllowedHost);
        }

        /// <summary>
        /// Only http, https, mailto and tel go to the shell's default handler; other schemes and
        /// unparseable strings are dropped silently, and a launch failure is only logged.
        /// </summary>
        private static void OpenExternal(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            bool safe = u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps
                     || u.Scheme == Uri.UriSchemeMailto || u.Scheme == "tel";
            if (!safe) return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { Program.Log("OpenExternal failed: " + ex.Message); }
        }

        /// <summary>
        /// Built at compile time from RemoteUrl, so Retry is an ordinary navigation that passes
        /// through NavigationStarting.
        /// </summary>
        private const string OfflineHtml =
            "<!doctype html><html><head><meta charset='utf-8'><title>ZalsaTra</title>" +
            "<style>body{margin:0;height:100vh;display:flex;align-items:center;justify-content:center;font-family:Segoe UI,Arial,sans-serif;background:#f5f7fb;color:#1f2937}" +
            ".c{text-align:center;max-width:420px;padding:24px}h1{font-size:22px;margin:0 0 8px}p{color:#6b7280;margin:0 0 20px}" +
            "a{display:inline-block;background:#4f46e5;color:#fff;text-decoration:none;padding:10px 22px;border-radius:8px;font-weight:600}" +
            "</style></head><body><div class='c'><h1>Can&rsquo;t reach ZalsaTra</h1>" +
            "<p>Check your internet connection and try again.</p>" +
            "<a href='" + RemoteUrl + "'>Retry</a></div></body></html>";
    }
}
