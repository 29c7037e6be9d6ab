/*
 * Each test drives a real MainForm on a new temp data folder from App.Fresh, pumping the WinForms
 * message loop and answering modal dialogs with timers that run on the same thread. Terminal
 * activity is simulated by writing trade files into Paths.Common, either through CloseTrade or
 * Sample.WriteFakeTerminals, and then polling with Until until the window's selection or version
 * moves. Every window is wrapped in Closing, so it is shut down before the next test points
 * LORVOTIA_ROOT elsewhere. LORVOTIA_UITEST is set to 0 only around the closes whose tray balloon
 * is checked, and is put back to 1 in a finally. The checks read the form's private fields through
 * App.Field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace LORVOTIA.Tests
{
    /// <summary>First-run welcome and sample data, live terminal data, the filter band and the tray (jobs 2, 3, 4, 23).</summary>
    public class CoreJobsTests
    {
        /// <summary>Runs act while every modal dialog that opens is answered No; returns their texts.</summary>
        static List<string> Modals(Action act)
        {
            // The timer ticks only while act pumps messages, so act must pump itself (for example
            // through App.Show and App.Pump), or no dialog is ever answered.
            var seen = new List<string>();
            var t = new Timer { Interval = 100 };
            // Takes the last open form that is both modal and visible. Setting DialogResult on a
            // modal form closes it, which returns control to the code that showed it.
            t.Tick += (s, e) => { var d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible); if (d != null) { seen.Add(d.Text); d.DialogResult = DialogResult.No; } };
            t.Start();
            // Stopping and disposing the timer in finally keeps it from answering dialogs in later
            // steps, even when act throws.
            try { act(); } finally { t.Stop(); t.Dispose(); }
            return seen;
        }

        /// <summary>
        /// Runs body on the window, then closes it: only closing stops its timer, which would
        /// otherwise go on polling and saving into the next test's data folder.
        /// </summary>
        static void Closing(MainForm f, Action body) { try { body(); } finally { if (!f.IsDisposed) f.Close(); f.Dispose(); } }

        /// <summary>Pumps until done holds, at most ms.</summary>
        static void Until(Func<bool> done, int ms)
        {
            // done is checked before the deadline, so a condition that already holds returns
            // without pumping. A timeout returns quietly, which is why callers assert after
            // calling this.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end) App.Pump(50);
        }

        /// <summary>The EA writes a trade that closed a minute ago into the account's trade file.</summary>
        static string CloseTrade(string login, string id)
        {
            // File.AppendAllText does not create missing folders, so Paths.Common must already
            // exist.
            string file = Path.Combine(Paths.Common, "trades_" + login + ".txt");
            var now = DateTime.UtcNow;
            // The trade opened 30 minutes ago and closed a minute ago. The tests below expect this
            // line to be announced as +246.50 USD.
            File.AppendAllText(file, "T|" + id + "|XAUUSD|BUY|0.50|" + (Util.ToUnix(now.AddMinutes(-30)) + 7200) + "|2650.00|" + (Util.ToUnix(now.AddMinutes(-1)) + 7200) + "|2655.00|2645|2660|-3.5|0|250|0||1|6|100|2\n");
            // Moves the file's write time forward, so it is newer than at any earlier check of the
            // file.
            File.SetLastWriteTimeUtc(file, now.AddSeconds(2));
            // The returned key has the same form the window keeps in balloonKey. For example,
            // CloseTrade("5550001", "1001") gives "T:5550001:1001".
            return "T:" + login + ":" + id;
        }

        [Fact]
        public void TheWelcomeShowsOnceLoadsTheSampleAndRemovingItKeepsTheUsersOwnTrade()
        {
            // No: nothing is loaded, and the next start does not ask again.
            App.Fresh("welcome");
            // Armed before the window exists, so the timer is already running when the welcome
            // question opens during Show and Pump.
            var asked = App.Answer(DialogResult.No);
            var first = new MainForm();
            Closing(first, () => { first.Show(); App.Pump(200); Assert.Empty(first.H.All); });
            Assert.Contains("Would you like to load sample data", Assert.Single(asked));
            // A second window on the same folder: Modals records every dialog it answers, and an
            // empty list means the No was remembered.
            var again = new MainForm();
            Closing(again, () => Assert.Empty(Modals(() => { again.Show(); App.Pump(300); })));

            // Second phase, in a new folder, with the welcome answered Yes.
            App.Fresh("welcome");
            asked = App.Answer(DialogResult.Yes);
            var f = new MainForm();
            Closing(f, () =>
            {
                f.Show();
                App.Pump(200);
                Assert.Single(asked);
                var acct = App.Field<ComboBox>(f, "fAcct");
                Assert.Equal(new[] { "All accounts", "Sample - Gold Main", "Sample - Indices MT4", "Sample - Prop 100k Challenge" }, acct.Items.Cast<object>().Select(o => o.ToString()));
                // More than 300 closed trades, and every one of them is flagged as sample.
                Assert.True(f.SelClosed.Count > 300 && f.SelClosed.All(t => t.IsSample));
                Assert.NotEmpty(f.S.Diary);
                Assert.Contains("Sample data loaded", App.Field<Label>(f, "toast").Text);

                // the user's own trade, typed in by hand, with a note
                App.Answer(DialogResult.OK, d =>
                {
                    App.Field<ComboBox>(d, "acct").SelectedIndex = 0;
                    App.Field<ComboBox>(d, "sym").Text = "EURUSD";
                    App.Field<TextBox>(d, "lots").Text = "1";
                    App.Field<TextBox>(d, "op").Text = "1.1";
                    App.Field<TextBox>(d, "cp").Text = "1.11";
                    App.Field<TextBox>(d, "pl").Text = "100";
                    // SAVE is clicked inside fill. Answer then sets the dialog's result to OK
                    // anyway, so it closes even if SAVE did not close it.
                    App.Click(d, "SAVE");
                });
                // The answer had to be armed first: this click opens the trade dialog modally and
                // does not return until it closes.
                App.Click(f, "+  NEW TRADE");
                var own = f.S.Manual.Single(m => !m.Sample);
                // The note is keyed by the trade's Key, so the removal below can be checked to
                // keep journal entries that belong to the user's own trades.
                f.S.PutEntry(new JournalEntry { Key = own.Key, Notes = "my own note" });

                f.Show("settings");
                App.Click(f, "REMOVE SAMPLE DATA");
                // Assert.Same checks that the very object survives in Manual, not an equal copy of
                // it.
                Assert.Same(own, Assert.Single(f.S.Manual));
                Assert.Equal("my own note", Assert.Single(f.S.Journal.Values).Notes);
                Assert.Empty(f.S.Diary);
                Assert.DoesNotContain(f.S.Accounts.Keys, k => k.StartsWith("Sample - "));
                Assert.Equal(own.Key, Assert.Single(f.SelClosed).Key);
                // The account filter is rebuilt, leaving only the manual account.
                Assert.Equal(new[] { "All accounts", "Manual" }, acct.Items.Cast<object>().Select(o => o.ToString()));
                Assert.Contains("Removed", App.Field<Label>(f, "toast").Text);
            });
            // Reloaded from disk after the window closed, which proves the manual trade was saved.
            var back = Store.Load();
            Assert.Equal("EURUSD", Assert.Single(back.Manual).Symbol);
        }

        [Fact]
        public void TerminalFilesShowWhileRunningComeBackFromTheCacheAndAClosedTradeIsAnnounced()
        {
            App.Fresh("live");
            var f = new MainForm();
            int closed = 0;
            string key = null;
            Closing(f, () =>
            {
                f.S.Settings.Set("welcomed", "1");
                f.Show();
                App.Pump(200);
                // The folder is new and no terminal files exist yet, so nothing is loaded.
                Assert.Empty(f.H.All);

                // the terminals' EA starts writing while the program runs
                Sample.WriteFakeTerminals(DateTime.UtcNow, true);
                // Waits up to 3 s for the window's polling to pick up the new files.
                Until(() => f.Sel.Count > 0, 3000);
                // The expected closed count is taken from the files themselves: every line
                // starting with "T|" in any trades file.
                closed = Directory.GetFiles(Paths.Common, "trades_*.txt").Sum(p => File.ReadAllLines(p).Count(l => l.StartsWith("T|")));
                var acct = App.Field<ComboBox>(f, "fAcct");
                Assert.Equal(new[] { "All accounts", "Demo Broker Ltd #52184391", "Demo Broker Ltd #7031255", "Prop Firm Demo Ltd #1520447862" }, acct.Items.Cast<object>().Select(o => o.ToString()));
                Assert.Equal(closed, f.SelClosed.Count);
                Assert.Equal(2, f.Sel.Count(t => t.IsOpen));
                Assert.Equal(2, App.Field<DataGridView>(f, "dOpenGrid").Rows.Count);
                // An empty toast means the trades found on the first load are not announced.
                Assert.Equal("", App.Field<Label>(f, "toast").Text);

                // a trade closes: the toast, and the tray balloon that the self-test switch skips
                string login = Sample.Accounts[0].Login;
                // The switch is off only for this close, so the balloon code runs. The finally
                // restores it even if Until or CloseTrade throws.
                Environment.SetEnvironmentVariable("LORVOTIA_UITEST", "0");
                try { key = CloseTrade(login, "999001"); Until(() => f.SelClosed.Count > closed, 3000); }
                finally { Environment.SetEnvironmentVariable("LORVOTIA_UITEST", "1"); }
                Assert.Equal(closed + 1, f.SelClosed.Count);
                Assert.Contains("XAUUSD BUY closed +246.50 USD on Demo Broker Ltd #" + login, App.Field<Label>(f, "toast").Text);
                // The balloon refers to exactly the trade CloseTrade wrote.
                Assert.Equal(key, App.Field<string>(f, "balloonKey"));
                Assert.True(App.Field<NotifyIcon>(f, "tray").Visible);
            });

            // after a restart with the terminals gone, accounts and trades come from the cache
            Directory.Delete(Paths.Common, true);
            var g = new MainForm();
            Closing(g, () =>
            {
                // Three logins are known before Show, so the cache is read while the window is
                // being built.
                Assert.Equal(3, g.H.Logins().Count);
                g.Show();
                App.Pump(300);
                Assert.Equal(closed + 1, g.SelClosed.Count);
                Assert.Contains(g.SelClosed, t => t.Key == key);
                // Nothing comes back as open and every account is offline, because no terminal is
                // reporting.
                Assert.DoesNotContain(g.Sel, t => t.IsOpen);
                Assert.All(g.H.Accts.Values, a => Assert.False(a.Online));
            });
        }

        [Fact]
        public void SevenTradesAtStartPaintAndTheFirstTradeClosedAfterwardsIsAnnounced()
        {
            // one account whose history fills the Recent trades grid with exactly 7 rows, its
            // 36 + 7 x 30 px just inside the grid's 248 px
            App.Fresh("history");
            Directory.CreateDirectory(Paths.Common);
            // Writes trades with ids "1001" to "1007" to a single login.
            for (int i = 1; i <= 7; i++) CloseTrade("5550001", "100" + i);
            var f = new MainForm();
            Closing(f, () =>
            {
                // A grid that keeps repainting never lets the start return: the watchdog ends the wait.
                var ui = Thread.CurrentThread;
                // The watchdog waits up to 30 s for started. If Show and Pump never return, it
                // flags hung and aborts the UI thread. It is a background thread, so it cannot
                // keep the process alive.
                var started = new ManualResetEvent(false);
                bool hung = false, sidePainted = false, headerPainted = false;
                // These handlers record that the side and header panels really painted, not only
                // that the grid filled.
                App.Field<Panel>(f, "side").Paint += (s, e) => sidePainted = true;
                App.Field<Panel>(f, "header").Paint += (s, e) => headerPainted = true;
                new Thread(() => { if (!started.WaitOne(30000)) { hung = true; ui.Abort(); } }) { IsBackground = true }.Start();
                try
                {
                    f.S.Settings.Set("welcomed", "1");
                    f.Show();
                    App.Pump(500);
                }
                catch (ThreadAbortException) { Thread.ResetAbort(); }
                finally { started.Set(); }
                Assert.False(hung, "the window never finished its first paint");
                Assert.Equal(7, App.Field<DataGridView>(f, "dRecentGrid").Rows.Count);
                Assert.True(sidePainted && headerPainted);
                Assert.Equal("", App.Toast(f));

                // the history was taken in silently; the next close is announced
                Environment.SetEnvironmentVariable("LORVOTIA_UITEST", "0");
                string key;
                // The count 8 means that the seven history trades plus this new one are in.
                try { key = CloseTrade("5550001", "1008"); Until(() => f.SelClosed.Count == 8, 3000); }
                finally { Environment.SetEnvironmentVariable("LORVOTIA_UITEST", "1"); }
                Assert.Contains("XAUUSD BUY closed +246.50", App.Toast(f));
                Assert.Equal(key, App.Field<string>(f, "balloonKey"));
                Assert.True(App.Field<NotifyIcon>(f, "tray").Visible);
            });
        }

        [Fact]
        public void EveryPageShowsTheChosenAccountAndPeriodAndACustomPeriodIsNeverInverted()
        {
            App.Fresh("filter");
            var f = App.WithSample();
            Closing(f, () =>
            {
                var acct = App.Field<ComboBox>(f, "fAcct");
                var period = App.Field<ComboBox>(f, "fPeriod");
                // Setting SelectedIndex runs the change handlers at once. Index 3 is checked
                // against a 30-day window, Today-29 through Today inclusive.
                acct.SelectedIndex = 1;
                period.SelectedIndex = 3;
                string login = f.AcctKey;
                DateTime from = DateTime.Today.AddDays(-29);
                // The expected keys are computed straight from H.All through DayOf, independently
                // of the selection code.
                var want = f.H.All.Where(t => t.Login == login && t.Closed && f.DayOf(t) >= from && f.DayOf(t) <= DateTime.Today).Select(t => t.Key).OrderBy(k => k).ToList();
                Assert.Equal("Sample - Gold Main", login);
                Assert.True(want.Count > 10);
                Assert.Equal(want, f.SelClosed.Select(t => t.Key).OrderBy(k => k));
                // The period choice is saved at once, as its index text.
                Assert.Equal("3", Store.Load().Settings.Get("period", ""));

                // The filter bar stays visible on each of these pages.
                foreach (string page in new[] { "dash", "trades", "cal", "analytics", "folio", "coach" })
                {
                    f.Show(page);
                    App.Pump(50);
                    Assert.True(App.Field<Panel>(f, "filterBar").Visible, page);
                }
                // KPI tile 7 shows the closed count formatted with N0 in the invariant culture;
                // for example, 1234 is shown as "1,234".
                Assert.Equal(want.Count.ToString("N0", Util.Inv), App.Field<string>(App.Field<KpiTile[]>(f, "kpi")[6], "value"));
                Assert.Equal(want, App.Field<List<Trade>>(f, "tRows").Select(t => t.Key).OrderBy(k => k));
                // The calendar's day totals add up to the selection's net P/L, compared to 6
                // decimal places.
                Assert.Equal(f.SelClosed.Sum(t => t.Net), App.Field<CalendarView>(f, "cal").DayPL.Values.Sum(), 6);
                Assert.Equal(new[] { login }, App.Field<FlowLayoutPanel>(f, "pTiles").Controls.Cast<Control>().Select(c => App.Field<string>(c, "Login")));
                string sel = App.Field<string>(f, "selSig");
                // The analytics and coach signatures are built on the current selection signature,
                // so those pages reflect the chosen filter.
                Assert.StartsWith(sel + "|", App.Field<string>(f, "anaSig"));
                Assert.Equal(sel, App.Field<string>(f, "coachSig"));

                // Custom…: a To before From becomes From, a one-day range
                DateTime day = DateTime.Today.AddDays(-10);
                // Armed before index 7 opens the modal. The first picker is From and the second is
                // To, which is set 10 days earlier than From.
                App.Answer(DialogResult.OK, d => { var p = App.All(d).OfType<DateTimePicker>().ToList(); p[0].Value = day; p[1].Value = day.AddDays(-10); });
                period.SelectedIndex = 7;
                // Both ends come out as day, so the inverted range shrinks to a single day.
                Assert.Equal(day, App.Field<DateTime>(f, "customFrom"));
                Assert.Equal(day, App.Field<DateTime>(f, "customTo"));
                // The name is "dd MMM - dd MMM yy", with the year shown only on the To side.
                Assert.Equal(day.ToString("dd MMM", Util.Inv) + " - " + day.ToString("dd MMM yy", Util.Inv), f.PeriodName);
                Assert.All(f.SelClosed, t => Assert.Equal(day, f.DayOf(t)));
                Assert.Equal(f.H.All.Count(t => t.Login == login && t.Closed && f.DayOf(t) == day), f.SelClosed.Count);

                // cancelling the dialog falls back to All time
                period.SelectedIndex = 6;
                App.Answer(DialogResult.Cancel);
                period.SelectedIndex = 7;
                Assert.Equal(6, period.SelectedIndex);
                Assert.Equal(f.H.All.Count(t => t.Login == login && t.Closed), f.SelClosed.Count);
            });
        }

        [Fact]
        public void MinimisingWithTheTraySwitchHidesToTheTrayWhoseMenuRestoresAndExits()
        {
            // openbox does the window manager's part: it minimises and restores on the program's request
            App.Fresh("tray");
            // A window manager is needed for real minimise and restore. The 1 s pump gives it time
            // to start, and the outer finally kills it.
            var wm = Process.Start(new ProcessStartInfo("openbox", "--sm-disable") { UseShellExecute = false });
            try
            {
                App.Pump(1000);
                var f = App.WithSample();
                Closing(f, () =>
                {
                    var tray = App.Field<NotifyIcon>(f, "tray");
                    // Minimising is asynchronous through the window manager, hence the 500 ms
                    // pump.
                    Action minimise = () => { f.WindowState = FormWindowState.Minimized; App.Pump(500); };

                    // the switch off: minimising leaves the window as it is, no tray icon
                    minimise();
                    Assert.Equal(FormWindowState.Minimized, f.WindowState);
                    Assert.True(f.Visible);
                    Assert.False(tray.Visible);
                    f.WindowState = FormWindowState.Normal;
                    App.Pump(500);

                    // the switch on in Settings: minimising hides the window into the tray
                    f.Show("settings");
                    // The click goes through OnClick, as the user's would, and the setting is
                    // written at once as "1".
                    App.Click(App.Field<CheckBox>(f, "sTray"));
                    Assert.Equal("1", Store.Load().Settings.Get("tray", ""));
                    minimise();
                    Assert.False(f.Visible);
                    Assert.True(tray.Visible);

                    // the menu's Open and a double-click on the icon each bring it back
                    var menu = tray.ContextMenuStrip.Items;
                    // Item 0 of the tray menu is the Open command.
                    Assert.Equal("Open GALBENO Trade Journal", menu[0].Text);
                    menu[0].PerformClick();
                    App.Pump(500);
                    Assert.True(f.Visible);
                    Assert.Equal(FormWindowState.Normal, f.WindowState);
                    minimise();
                    Assert.False(f.Visible);
                    // OnDoubleClick is not public, so it is called by reflection through App.Call.
                    App.Call(tray, "OnDoubleClick", EventArgs.Empty);
                    App.Pump(500);
                    Assert.True(f.Visible);
                    Assert.Equal(FormWindowState.Normal, f.WindowState);

                    // Exit closes the program
                    bool closed = false;
                    f.FormClosed += (s, e) => closed = true;
                    Assert.Equal("Exit", menu[1].Text);
                    // Exit disposes the form and hides the tray icon, so no icon is left behind
                    // after the process ends.
                    menu[1].PerformClick();
                    App.Pump(200);
                    Assert.True(closed);
                    Assert.True(f.IsDisposed);
                    Assert.False(tray.Visible);
                });
            }
            finally { wm.Kill(); wm.WaitForExit(5000); wm.Dispose(); }
        }

        [Fact]
        public void TextBeingTypedSurvivesATerminalFileChanging()
        {
            App.Fresh("typing");
            // The terminal files exist before the window starts, so they are part of the first
            // load.
            Sample.WriteFakeTerminals(DateTime.UtcNow, true);
            var f = new MainForm();
            Closing(f, () =>
            {
                f.S.Settings.Set("welcomed", "1");
                f.Show();
                App.Pump(300);
                string login = Sample.Accounts[0].Login;

                // Settings: a half-typed AI key and a list line not yet saved
                f.Show("settings");
                var key = App.Field<TextBox>(f, "sKey");
                var setups = App.Field<TextBox>(f, "sSetups");
                // Both edits are left unsaved. The check is that a data refresh does not rebuild
                // these boxes and lose them.
                key.Text = "gsk_half";
                setups.Text += "\r\nLondon op";
                // H.Version goes up on each refresh, which gives the wait below something to
                // watch.
                int v = f.H.Version;
                CloseTrade(login, "999001");
                Until(() => f.H.Version > v, 3000);
                // Asserted here because Until fails silently on timeout.
                Assert.True(f.H.Version > v);
                Assert.Equal("gsk_half", key.Text);
                Assert.EndsWith("\r\nLondon op", setups.Text);

                // Diary: today's plan being written, saved when the page is left
                f.Show("diary");
                var plan = App.Field<TextBox>(f, "dPlan");
                plan.Text = "Only longs above 2640, no tr";
                v = f.H.Version;
                CloseTrade(login, "999002");
                Until(() => f.H.Version > v, 3000);
                Assert.True(f.H.Version > v);
                Assert.Equal("Only longs above 2640, no tr", plan.Text);
                // Leaving the diary page saves the plan, which reading the store back from disk
                // confirms.
                f.Show("dash");
                Assert.Equal("Only longs above 2640, no tr", Store.Load().Day(DateTime.Today).Plan);
            });
        }
    }
}
