/*
 * These xunit tests check the HTML report for the chosen view, the crash log and the installer.
 * The report test builds the page on an empty store, then loads the sample, picks an account in
 * the filter band and compares the page with the form's own figures, encoded with
 * WebUtility.HtmlEncode. The crash test writes three reports and reads Paths.Errors. The install
 * test points LORVOTIA_LOCAL at a temporary folder, clicks INSTALL, compares the copied files and
 * stops any process started from that folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LORVOTIA;
using Xunit;

namespace LORVOTIA.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Counts literal, non-overlapping occurrences; Regex.Escape keeps the quotes and brackets
        /// in the part from acting as pattern syntax.
        /// </summary>
        static int Count(string s, string part) { return Regex.Matches(s, Regex.Escape(part)).Count; }

        [Fact]
        public void ReportShowsTheChosenView()
        {
            App.Fresh("report");
            using (var f = new MainForm())
            {
                // With no trades the page is still a whole document with its sections.
                string empty = Report.Html(f);
                Assert.StartsWith("<!DOCTYPE html>", empty);
                Assert.EndsWith("</html>\n", empty);
                Assert.Contains("no closed trades in this view", empty);
                Assert.Contains("Equity curve", empty);

                // The sample is loaded, the history rebuilt and the view recomputed before the
                // filter is changed.
                Sample.Load(f.S); f.H.Build(); f.Recompute(true);
                // the filter band: the first sample account instead of All accounts
                var acct = f.Controls.Cast<Control>().SelectMany(App.All).OfType<ComboBox>().First(c => c.Items.Count > 1 && c.Items[0] is MainForm.Item);
                // The account combo is the first one holding MainForm.Item entries with more than
                // one item; index 1 is the first account after the entry at index 0.
                acct.SelectedIndex = 1;
                string key = ((MainForm.Item)acct.SelectedItem).Key;
                Assert.Equal(key, f.AcctKey);
                Assert.True(f.St.N > 0 && f.Ins.Count > 0);

                string html = Report.Html(f);
                Assert.True(html.Length >= 2000);
                Assert.Contains("Equity curve</h2>\n<svg", html);
                Assert.Contains(WebUtility.HtmlEncode(f.H.Label(key)) + " · " + WebUtility.HtmlEncode(f.PeriodName), html);
                Assert.Contains("<b>" + WebUtility.HtmlEncode(f.Money(f.St.Net)) + "</b>", html);
                Assert.Contains("<b>" + f.St.N.ToString("N0") + "</b>", html);
                Assert.Contains("<b>" + WebUtility.HtmlEncode(Util.Pct(f.St.WinRate)) + "</b>", html);
                Assert.Contains(WebUtility.HtmlEncode(f.Ins[0].Title), html);
                // one row per closed trade of the view, with its setup
                Assert.Equal(f.SelClosed.Count, Count(html, "<td class=\"g\">") + Count(html, "<td class=\"r\">"));
                var set = f.SelClosed.First(t => t.J.Setup != "");
                Assert.Contains("<td>" + WebUtility.HtmlEncode(set.J.Setup) + "</td></tr>", html);

                // Write returns the path of the file it saved; its length must match the HTML
                // built just before.
                string path = Report.Write(f);
                Assert.Equal(".html", Path.GetExtension(path));
                Assert.Equal(html.Length, File.ReadAllText(path).Length);
                File.Delete(path);
            }
        }

        [Fact]
        public void CrashReportAppendsToTheLog()
        {
            App.Fresh("crash");
            Crash.Report(new InvalidOperationException("first boom"), false);
            // with true, but no dialog under LORVOTIA_UITEST=1; a missing exception is logged too
            Crash.Report(new ArgumentException("second boom"), true);
            // A null exception is also written to the log, and the call must not throw.
            Crash.Report(null, true);
            string log = File.ReadAllText(Paths.Errors);
            // "first boom" comes before "second boom", so reports are appended in call order.
            Assert.True(log.IndexOf("first boom") >= 0 && log.IndexOf("first boom") < log.IndexOf("second boom"));
            Assert.Contains("System.InvalidOperationException", log);
        }

        static string CommandLine(Process p)
        {
            // On Linux the command line comes from /proc/<id>/cmdline, elsewhere the main module's
            // file name; any failure, such as a process that has exited, gives "".
            try { string c = "/proc/" + p.Id + "/cmdline"; return File.Exists(c) ? File.ReadAllText(c) : p.MainModule.FileName; }
            catch { return ""; }
        }

        [Fact]
        public void InstallLeavesTheProgramInLocalApp()
        {
            App.Fresh("install");
            // A unique folder under the temp path keeps the install away from the real local app
            // folder.
            string local = Path.Combine(Path.GetTempPath(), "lorvotia_local_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("LORVOTIA_LOCAL", local);
            // The ids of running processes are kept so only processes started during the test are
            // stopped.
            var before = new HashSet<int>(Process.GetProcesses().Select(p => p.Id));
            try
            {
                using (var f = new InstallForm())
                {
                    f.Show();
                    // The form shows Paths.LocalApp, which LORVOTIA_LOCAL has pointed at the
                    // temporary folder.
                    Assert.Contains(f.Controls.Cast<Control>(), c => c.Text == Paths.LocalApp);
                    Assert.False(Directory.Exists(local));
                    var install = f.Controls.OfType<BButton>().First(b => b.Text == "INSTALL");
                    // OnClick is protected, so it is invoked through reflection to run the
                    // button's click.
                    typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(install, new object[] { EventArgs.Empty });
                    // After installing, the form is closed or hidden.
                    Assert.True(f.IsDisposed || !f.Visible);
                }
                string exe = typeof(MainForm).Assembly.Location;
                // The installed exe is a byte-for-byte copy of the running assembly.
                Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(Paths.LocalApp, Path.GetFileName(exe))));
                Assert.True(File.Exists(Path.Combine(Paths.LocalApp, "GALBENO Trade Journal.ex5")));
            }
            finally
            {
                // the installed copy was started; stop it
                foreach (var p in Process.GetProcesses())
                    if (!before.Contains(p.Id) && CommandLine(p).Contains(local)) try { p.Kill(); } catch { }
                // The variable is cleared so later tests use the normal local app folder.
                Environment.SetEnvironmentVariable("LORVOTIA_LOCAL", null);
                // Deleting may fail while a file is still in use; any error is ignored.
                try { Directory.Delete(local, true); } catch { }
            }
        }
    }
}
