/*
 * Two end-to-end checks of the desktop app: one builds the main window over sample data and opens
 * each of its eleven pages in turn, the other runs the built program as a separate process with
 * --uitest and judges it by its output and exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LORVOTIA.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartBuildsAWindowWhoseElevenPagesAllOpen()
        {
            App.Fresh("start");
            using (var f = App.WithSample())
            {
                var pages = App.Field<Dictionary<string, Panel>>(f, "pages");
                Assert.Equal(11, pages.Count);
                // Each key is passed as the assertion message, so a page that fails to show is
                // named in the failure.
                foreach (string key in new[] { "dash", "trades", "cal", "diary", "analytics", "folio", "coach", "goals", "term", "settings", "help" })
                {
                    f.Show(key);
                    App.Pump(50);
                    Assert.True(pages[key].Visible, key);
                    Assert.NotEqual("", App.Field<Label>(f, "title").Text);
                }
                Assert.True(f.St.N > 0);
                // RefreshPage logs what goes wrong on a page instead of throwing.
                Assert.False(File.Exists(Paths.Errors), File.Exists(Paths.Errors) ? File.ReadAllText(Paths.Errors) : "");
            }
        }

        [Fact]
        public void TheUiSelfTestPassesAsTheUserRunsIt()
        {
            string exe = new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath;
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the program is started through mono, with the quoted exe path ahead of
            // --uitest; otherwise the exe is started itself.
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--uitest")
            { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["LORVOTIA_ROOT"] = App.Fresh("uitest");
            using (var p = Process.Start(psi))
            {
                // Standard output is read to its end before WaitForExit, so a full pipe buffer
                // cannot stall the child while the test waits; the wait then allows two minutes.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                Assert.Contains("UI TEST PASSED", output);
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
