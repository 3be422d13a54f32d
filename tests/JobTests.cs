using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace ZalsaTra.Tests
{
    /// <summary>
    /// The jobs in ../shared/NOTES.md, each through BrowserForm and Program on the WebView2 stand-in,
    /// with the data folder in a temp folder and no network.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this Guid gives every test a separate
        /// data folder.
        /// </summary>
        private readonly string dataHome = Path.Combine(Path.GetTempPath(), "ZalsaTra.Tests." + Guid.NewGuid());

        public JobTests()
        {
            // The environment variable is process-wide, so it has to be set before the test makes
            // any call that reaches Program.DataDir.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        public void Dispose()
        {
            // ToList copies the collection first, because disposing a form removes it from
            // OpenForms while the loop is running.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            Directory.Delete(dataHome, true);
        }

        private static string Log() { return File.ReadAllText(Path.Combine(Program.DataDir, "app.log")); }

        private static void PumpUntil(Func<bool> done)
        {
            // After ten seconds the assertion fails the test instead of letting it hang. DoEvents
            // runs queued continuations and paints, and the 10 ms sleep keeps the loop from
            // spinning.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Shows the main window; with no network it settles on the offline page.</summary>
        private static BrowserForm ShowMain(bool settle = true)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var main = new BrowserForm(true);
            main.Show();
            // With no network, the remote load fails and the form ends on the offline page, whose
            // text contains "Retry".
            if (settle) PumpUntil(() => main.web.Text.Contains("Retry"));
            return main;
        }

        [Fact]
        public void StartOpensTheAppAndFallsBackToTheOfflinePage()
        {
            var main = ShowMain();

            Assert.True(Directory.Exists(Path.Combine(Program.DataDir, "WebView2")));
            Assert.Contains("Navigation failed: HostNameNotResolved url=" + BrowserForm.RemoteUrl, Log());
            Assert.Contains("reach ZalsaTra", main.web.Text);
            Assert.Equal("ZalsaTra", main.Text);
            Assert.Equal(new Size(1280, 800), main.ClientSize);
        }

        [Fact]
        public void MissingRuntimeIsLoggedOffersTheDownloadAndCloses()
        {
            Directory.CreateDirectory(Program.DataDir);
            File.WriteAllText(Path.Combine(Program.DataDir, "WebView2"), "");
            bool dialog = false;
            // The missing-runtime path shows a modal dialog. Every 100 ms this timer cancels any
            // open form that is not a BrowserForm, which ends that dialog, and it records that one
            // appeared.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is BrowserForm)).ToList())
                {
                    dialog = true;
                    box.DialogResult = DialogResult.Cancel;
                }
            };
            timer.Start();

            var main = ShowMain(settle: false);
            PumpUntil(() => main.IsDisposed);
            timer.Dispose();

            Assert.True(dialog);
            Assert.Contains("WebView2 init failed", Log());
        }

        [Fact]
        public void NavigationStaysInsideTheAppAndHandsTheRestOn()
        {
            var main = ShowMain();
            var core = main.web.CoreWebView2;
            core.Navigate("data:text/html,<title>Inside</title>page");
            PumpUntil(() => main.Text == "Inside");
            core.Navigate("https://x.learnbridge.example/");
            Assert.Equal("https://x.learnbridge.example/", core.Source);

            // Source stays unchanged for all three, so each of them was cancelled. Of the three,
            // two are handed to an external opener, and that opener fails under test.
            foreach (var url in new[] { "https://evillearnbridge.example/", "http://app.learnbridge.example/", "javascript:alert(1)" })
                core.Navigate(url);

            Assert.Equal("https://x.learnbridge.example/", core.Source);
            Assert.Equal(2, Regex.Matches(Log(), "OpenExternal failed").Count);
        }

        [Fact]
        public void PopupsToTheAppOpenOwnedWindowsAndForeignOnesGoOutside()
        {
            var main = ShowMain();
            main.web.CoreWebView2.OpenWindow("https://x.learnbridge.example/p", 500, 400);
            // With no network, the popup's navigation fails and is written to the log, which shows
            // the popup has loaded.
            PumpUntil(() => Log().Contains("url=https://x.learnbridge.example/p"));
            var popup = Application.OpenForms.OfType<BrowserForm>().Single(f => f != main);

            Assert.Same(main, popup.Owner);
            Assert.Equal(new Size(500, 400), popup.ClientSize);
            Assert.Same(main.web.CoreWebView2.Environment, popup.web.CoreWebView2.Environment);
            // A popup only logs a failed navigation; the offline page is the main window's.
            Assert.Equal("https://x.learnbridge.example/p", popup.web.CoreWebView2.Source);

            // A foreign host opens no form, so the count stays at two and the URL goes to the
            // external opener.
            main.web.CoreWebView2.OpenWindow("https://elsewhere.example/", 0, 0);
            Assert.Equal(2, Application.OpenForms.Count);
            Assert.Contains("OpenExternal failed", Log());
        }

        [Fact]
        public void TitleFollowsThePageAndCloseClosesTheWindow()
        {
            var main = ShowMain();
            main.web.CoreWebView2.Navigate("data:text/html,<title>Course</title>");
            PumpUntil(() => main.Text == "Course");
            // An empty page title makes the window fall back to "ZalsaTra".
            main.web.CoreWebView2.Navigate("data:text/html,<title></title>");
            PumpUntil(() => main.Text == "ZalsaTra");

            main.web.CoreWebView2.CloseWindow();
            // CloseWindow raises its event synchronously, so the form is already disposed here.
            Assert.True(main.IsDisposed);
        }

        [Fact]
        public void ProcessExitReloadsTheMainWindowOnly()
        {
            var main = ShowMain();
            var core = main.web.CoreWebView2;
            int reloads = 0;
            // Every NavigationStarting is counted as a reload. The render-process exit adds one;
            // the browser exit and the unresponsive case add one more between them, and the
            // unresponsive case is logged.
            core.NavigationStarting += (s, e) => reloads++;
            core.FailProcess(CoreWebView2ProcessFailedKind.RenderProcessExited);
            Assert.Equal(1, reloads);
            core.FailProcess(CoreWebView2ProcessFailedKind.BrowserProcessExited);
            core.FailProcess(CoreWebView2ProcessFailedKind.RenderProcessUnresponsive);
            Assert.Equal(2, reloads);
            Assert.Contains("ProcessFailed: RenderProcessUnresponsive", Log());

            core.OpenWindow("https://x.learnbridge.example/", 0, 0);
            PumpUntil(() => Application.OpenForms.Count == 2);
            var popup = Application.OpenForms.OfType<BrowserForm>().Single(f => f != main).web.CoreWebView2;
            // Source is set once the popup's first navigation starts, so later counts leave that
            // navigation out.
            PumpUntil(() => popup.Source != null);
            popup.NavigationStarting += (s, e) => reloads++;
            popup.FailProcess(CoreWebView2ProcessFailedKind.RenderProcessExited);
            Assert.Equal(2, reloads);
        }

        [Fact]
        public void LogLinesAreStampedInUtcAndLoggingNeverThrows()
        {
            Program.Log("hello");
            // The pattern requires the log to hold exactly one line: a bracketed stamp ending in
            // Z, then the message.
            var stamp = Regex.Match(Log(), @"^\[(\S+Z)\] hello\r?\n$").Groups[1].Value;
            Assert.Equal(DateTimeKind.Utc, DateTime.Parse(stamp, null, DateTimeStyles.RoundtripKind).Kind);

            // Pointing XDG_DATA_HOME at the existing log file means the log cannot be written
            // there; the check is that this call returns without throwing.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Program.DataDir, "app.log"));
            Program.Log("nowhere");
        }
    }
}
