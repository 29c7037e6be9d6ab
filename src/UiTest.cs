/*
 * Runs the whole application in-process as an automated UI check. It points the app at a temporary
 * data root through environment variables and seeds fake terminal and journal data. It then opens
 * the main form and works through every tab, filter, dialog, exporter and a live file update,
 * running the message loop with Pump between steps. Problems go into the shared Errors list,
 * either from caught exceptions or from explicit checks, and Run turns that list into a pass/fail
 * summary and exit code. When LORVOTIA_SHOTS names a folder, Snap and SnapCtl save whole forms and
 * single controls as PNGs, finding the controls with the recursive Find.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace LORVOTIA
{
    /// <summary>
    /// Drives the whole application logically (not pixel-based) so every tab,
    /// button, switch, control and dialog gets executed, then screenshots the
    /// result.
    /// </summary>
    public static class UiTest
    {
        /// <summary>
        /// Shared by Run, Add and both screenshot helpers; nothing in this class clears it, so
        /// entries from an earlier Run in the same process still count.
        /// </summary>
        public static readonly List<string> Errors = new List<string>();

        /// <summary>
        /// Returns the exit code: 0 when Errors is empty, otherwise 1; the steps counter only
        /// appears in the summary text.
        /// </summary>
        public static int Run()
        {
            string shots = Environment.GetEnvironmentVariable("LORVOTIA_SHOTS");
            string tmp = Environment.GetEnvironmentVariable("LORVOTIA_ROOT");
            // When no root is supplied, a fresh folder named with a 32-hex-digit GUID is used and
            // deleted in finally; a caller-supplied root is left on disk.
            bool own = string.IsNullOrEmpty(tmp);
            if (own) tmp = Path.Combine(Path.GetTempPath(), "lorvotia_uitest_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("LORVOTIA_ROOT", tmp);
            Environment.SetEnvironmentVariable("LORVOTIA_UITEST", "1");
            Environment.SetEnvironmentVariable("LORVOTIA_DEMO_ONLINE", "1");

            // With CatchException mode, exceptions raised on the UI thread during DoEvents reach
            // this handler and become errors instead of ending the run.
            Application.ThreadException += (s, e) => Add(e.Exception.ToString());
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            int steps = 0;
            try
            {
                // Folders come first, then the fake terminal files, so the store and the single
                // Poll see the sample data before journal entries are added and the form opens.
                Paths.Ensure();
                Sample.WriteFakeTerminals(DateTime.UtcNow, online: true);

                Store st = Store.Load();
                var hub = new DataHub(st);
                hub.Poll();
                Sample.JournalFake(st, hub);

                var f = new MainForm();
                string shotH = Environment.GetEnvironmentVariable("LORVOTIA_SHOT_H");
                // LORVOTIA_SHOT_H must parse as an integer; a bad value throws and is reported as
                // a single error.
                if (!string.IsNullOrEmpty(shotH)) { f.StartPosition = FormStartPosition.Manual; f.Location = new Point(0, 0); f.Size = new Size(1440, int.Parse(shotH)); }
                f.Show();
                // Gives the new form 1.5 s of message processing to lay out and paint before the
                // first tab switch.
                Pump(1500);

                string[] tabs = { "dash", "trades", "cal", "diary", "analytics", "folio", "coach", "goals", "term", "settings", "help" };
                // Each tab is one step; with shots set, it is saved as <tab>.png after its 500 ms
                // pump.
                foreach (string t in tabs)
                {
                    f.Show(t);
                    Pump(500);
                    steps++;
                    if (t == "analytics")
                    {
                        // Select every chart tab
                        for (int tc = 0; tc < 6; tc++)
                        {
                            var at = Find<Tabs>(f).First();
                            at.Index = tc;
                            at.Invalidate();
                            typeof(MainForm).GetMethod("RefreshAnalytics", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, null);
                            ForceField(f, "anaSig");
                            Pump(300);
                            steps++;
                            if (!string.IsNullOrEmpty(shots)) Snap(f, Path.Combine(shots, $"analytics_{tc}.png"));
                        }
                    }
                    if (!string.IsNullOrEmpty(shots)) Snap(f, Path.Combine(shots, t + ".png"));
                }

                // Every filter control
                var acct = Find<ComboBox>(f).First(c => c.Items.Count == 8);
                var fil = Find<ComboBox>(f).First(c => c.Items.Count > 0 && c.Items[0] is MainForm.Item);
                f.Show("dash");
                // Indexes 0 to 6 cover seven of the eight account entries; afterwards the filter
                // returns to 0 and the account box to 6.
                for (int i = 0; i < 7; i++) { acct.SelectedIndex = i; Pump(150); steps++; }
                for (int i = 0; i < fil.Items.Count; i++) { fil.SelectedIndex = i; Pump(150); steps++; }
                fil.SelectedIndex = 0; acct.SelectedIndex = 6;
                Pump(200);

                // Trade detail dialog
                var closed = f.H.All.First(x => x.Closed && x.Manual == null);
                var td = new TradeForm(f, closed, f.H.All.Where(x => x.Closed).Take(5).ToList());
                td.Show(f);
                Pump(600);
                steps++;
                if (!string.IsNullOrEmpty(shots)) Snap(td, Path.Combine(shots, "trade_dialog.png"));
                td.Hide(); td.Dispose();

                // Manual trade dialog
                var mt = new ManualTrade { Id = "ui1", OpenUtc = DateTime.UtcNow, CloseUtc = DateTime.UtcNow };
                var mff = new ManualForm(f, mt, true);
                mff.Show(f);
                Pump(400);
                steps++;
                if (!string.IsNullOrEmpty(shots)) Snap(mff, Path.Combine(shots, "manual_dialog.png"));
                mff.Hide(); mff.Dispose();

                // Logins()[0] throws when there are no logins.
                var af = new AccountForm(f, f.H.Logins()[0]);
                af.Show(f);
                Pump(300);
                steps++;
                if (!string.IsNullOrEmpty(shots)) Snap(af, Path.Combine(shots, "account_dialog.png"));
                af.Hide(); af.Dispose();

                // Report + CSV exporters
                string rep = Report.Html(f);
                // The report must be at least 2000 characters and contain "Equity curve",
                // otherwise an error is recorded.
                if (rep.Length < 2000 || !rep.Contains("Equity curve")) Errors.Add("report too short");
                steps++;
                string csv = f.TradesCsv(f.H.All.ToList());
                // Split counts the piece after a trailing newline, so 99 newline-terminated lines
                // already give 100 parts and pass.
                if (csv.Split('\n').Length < 100) Errors.Add("csv export too short");
                steps++;

                // Live update: drop a new closed trade from a running EA
                string fpath = Path.Combine(Paths.Common, "trades_" + Sample.Accounts[0].Login + ".txt");
                // The close time is two hours in the future, so the trade sorts after every seeded
                // one; the open time is ten minutes earlier.
                long t0 = Util.ToUnix(DateTime.UtcNow) + 7200;
                // Appends a pipe-separated line with id 999999 to the first sample account's
                // trades file; the check below passes only if the running app picks it up within
                // 2.5 s of pumping.
                File.AppendAllText(fpath, "T|999999|XAUUSD|BUY|0.10|" + (t0 - 600) + "|2650|" + t0 + "|2655|2645|0|-0.70|0|50|0||1|6|100|2\n");
                Pump(2500);
                if (!f.H.All.Any(x => x.Id == "999999")) Errors.Add("new EA trade not picked up while running");
                steps++;

                // Final images only with shots set: the dashboard again, every element, then the
                // installer form placed at 40,40.
                if (!string.IsNullOrEmpty(shots))
                {
                    f.Show("dash");
                    Pump(400);
                    Snap(f, Path.Combine(shots, "dash_final.png"));
                    Elements(f, shots);
                    // installer dialog
                    var inst = new InstallForm();
                    inst.StartPosition = FormStartPosition.Manual; inst.Location = new Point(40, 40);
                    inst.Show();
                    Pump(500);
                    Snap(inst, Path.Combine(shots, "installer.png"));
                    inst.Close(); inst.Dispose();
                }
                f.Close();
                f.Dispose();
            }
            catch (Exception ex) { Add(ex.ToString()); }
            finally
            {
                // Only a folder this run created is removed, and a failed delete is ignored.
                if (own) { try { Directory.Delete(tmp, true); } catch { } }
            }
            // For example: "UI TEST FAILED - 24 steps, 2 errors" followed by each error, separated
            // by blank lines. It is printed and also written to a temp file, and a failed write is
            // ignored.
            string res = (Errors.Count == 0 ? "UI TEST PASSED" : "UI TEST FAILED") + " - " + steps + " steps, " + Errors.Count + " errors" + Environment.NewLine + string.Join(Environment.NewLine + Environment.NewLine, Errors);
            Console.WriteLine(res);
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "GALBENO Trade Journal uitest.txt"), res); } catch { }
            return Errors.Count == 0 ? 0 : 1;
        }

        /// <summary>
        /// Used by the ThreadException handler and Run's catch block.
        /// </summary>
        public static void Add(string e) { Errors.Add(e); }

        /// <summary>Screenshot every individual chart, card, KPI and calendar as
        /// its own image, including the analytics tabs.</summary>
        static void Elements(MainForm f, string shots)
        {
            // All element images go under shots/elements; n numbers the dashboard's painted
            // controls in order.
            string dir = Path.Combine(shots, "elements");
            int n = 0;
            Action<string> go = p => { f.Show(p); Pump(600); };

            // ---- Dashboard: KPI tiles, painted controls and cards
            go("dash");
            foreach (var k in Find<KpiTile>(f).Where(c => c.Visible)) SnapCtl(k, Path.Combine(dir, "dash_kpi_" + Safe(k.Title) + ".png"));
            // KPI tiles are excluded because they were already saved under their titles; ToList
            // fixes the set before snapping.
            foreach (var c in Find<Painted>(f).Where(c => c.Visible && !(c is KpiTile)).ToList())
                SnapCtl(c, Path.Combine(dir, "dash_" + (n++) + "_" + c.GetType().Name + ".png"));
            foreach (var c in Find<CardPanel>(f).Where(c => c.Visible)) SnapCtl(c, Path.Combine(dir, "dash_card_" + Safe(c.Title) + ".png"));

            // ---- Calendar month view
            go("cal");
            // Every visible calendar writes the same file name, so only the last one remains.
            foreach (var cal in Find<CalendarView>(f).Where(c => c.Visible)) SnapCtl(cal, Path.Combine(dir, "calendar_month.png"));

            // ---- Portfolio: account tiles and donuts
            go("folio");
            int fl = 0;
            foreach (var ac in Find<MainForm.AccountTile>(f).Where(c => c.Visible)) SnapCtl(ac, Path.Combine(dir, "portfolio_account_" + (++fl) + ".png"));
            foreach (var dn in Find<Donut>(f).Where(c => c.Visible)) SnapCtl(dn, Path.Combine(dir, "portfolio_" + Safe(dn.Title) + ".png"));

            // ---- Coach: insight cards + the summary header
            go("coach");
            int ci = 0;
            // Only cards whose Top lies in 0..699 within their parent are saved, numbered from 1.
            foreach (var ic in Find<InsightCard>(f).Where(c => c.Visible && c.Top >= 0 && c.Top < 700)) SnapCtl(ic, Path.Combine(dir, "coach_insight_" + (++ci) + ".png"));
            // Like the calendar, each match overwrites one fixed file name; the goals bars below
            // do the same.
            foreach (var ch in Find<MainForm.CoachHead>(f)) SnapCtl(ch, Path.Combine(dir, "coach_summary.png"));

            // ---- Goals: each progress bar
            go("goals");
            foreach (var gb in Find<MainForm.GoalBars>(f)) SnapCtl(gb, Path.Combine(dir, "goals_progress.png"));

            // ---- Analytics: every chart in each tab
            var tabs = Find<Tabs>(f).First();
            for (int tc = 0; tc < 6; tc++)
            {
                // Re-showing the analytics tab each pass brings the view back before the index
                // changes; here anaSig is blanked before RefreshAnalytics runs, the reverse of the
                // order in Run.
                go("analytics");
                tabs.Index = tc;
                tabs.Invalidate();
                ForceField(f, "anaSig");
                typeof(MainForm).GetMethod("RefreshAnalytics", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, null);
                Pump(500);
                int i = 0;
                // Only the analytics content pane, without the tab strip.
                var pane = Find<Painted>(f).Where(c => c.Visible && !(c is Tabs) && c.Parent != null
                    && c.Parent.Parent == f.Controls.Cast<Control>().First(x => x is Panel && x.Dock == DockStyle.Fill)
                        .Controls.Cast<Control>().FirstOrDefault(x => x.Visible)
                    && c.Top >= 0);
                // Names combine the tab label, a running number from 1, and the chart title for
                // the five known chart types, otherwise the type name, each cleaned by Safe.
                foreach (var c in pane.ToList())
                    SnapCtl(c, Path.Combine(dir, "analytics_" + Safe(tabs.Items[tc]) + "_" + (++i) + "_"
                        + Safe(c is LineChart ? ((LineChart)c).Title : c is BarChart ? ((BarChart)c).Title : c is HeatGrid ? ((HeatGrid)c).Title : c is Scatter ? ((Scatter)c).Title : c is Donut ? ((Donut)c).Title : c.GetType().Name) + ".png"));
            }
        }

        /// <summary>
        /// Example: "Win Rate (%)" maps to "win_rate____", collapses to "win_rate_", and trims to
        /// "win_rate". Null gives "", and results are cut to 40 characters.
        /// </summary>
        static string Safe(string s)
        {
            string r = new string((s ?? "").Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '_').ToArray());
            while (r.Contains("__")) r = r.Replace("__", "_");
            r = r.Trim('_');
            return r.Length > 40 ? r.Substring(0, 40) : r;
        }

        /// <summary>Screenshot just one control by copying its on-screen
        /// rectangle, so every chart / card / KPI is its own picture.</summary>
        static void SnapCtl(Control c, string path)
        {
            try
            {
                // Controls narrower or shorter than 20 px are skipped without an error. The client
                // area is copied from screen coordinates, so any window covering it appears in the
                // image.
                if (c.Width < 20 || c.Height < 20) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Rectangle r = c.RectangleToScreen(c.ClientRectangle);
                using (var bmp = new Bitmap(r.Width, r.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    bmp.Save(path, ImageFormat.Png);
                }
            }
            catch (Exception e) { Errors.Add("element screenshot: " + e.Message); }
        }

        static void ForceField(object o, string name)
        {
            // Sets a private instance field to an empty string. It does nothing if the field is
            // missing, and reflection throws if the field cannot hold a string.
            var fi = o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi != null) fi.SetValue(o, "");
        }

        /// <summary>
        /// Runs the message loop on this thread for about ms milliseconds of wall-clock time,
        /// calling DoEvents and then sleeping 15 ms each pass.
        /// </summary>
        static void Pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(15); }
        }

        /// <summary>
        /// Lazy depth-first pre-order search that excludes root itself; matches nested inside other
        /// matches are returned as well.
        /// </summary>
        static IEnumerable<T> Find<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (var x in Find<T>(c)) yield return x;
            }
        }

        /// <summary>
        /// Activates the form and pumps 200 ms before copying its full Bounds, including the frame;
        /// failures are recorded, not thrown.
        /// </summary>
        static void Snap(Form f, string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                f.Activate();
                Pump(200);
                Rectangle r = f.Bounds;
                using (var bmp = new Bitmap(r.Width, r.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    bmp.Save(path, ImageFormat.Png);
                }
            }
            catch (Exception ex) { Errors.Add("screenshot: " + ex.Message); }
        }
    }
}
