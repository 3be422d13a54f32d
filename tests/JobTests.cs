using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZalsaTra.Tests
{
    /// <summary>
    /// The jobs in ../shared/NOTES.md, each through BrowserForm and Program on the WebView2 stand-in,
    /// with the data folder in a temp folder and no network.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly string dataHome = Path.Combine(Path.GetTempPath(), "ZalsaTra.Tests." + Guid.NewGuid());

        public JobTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        public void Dispose()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            Directory.Delete(dataHome, true);
        }

        private static string Log()
        {
            string path = Path.Combine(Program.DataDir, "app.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        private static void PumpUntil(Func<bool> done)
        {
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
            Assert.Equal(new System.Drawing.Size(1280, 800), main.ClientSize);
        }
    }
}
