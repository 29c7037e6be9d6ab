/*
 * Drives the trade dialogs end to end through a real main window. Each test registers an
 * App.Answer handler before the call that opens a modal dialog; the handler fills the dialog's
 * controls, found by field name, and clicks its buttons. Afterwards the test checks the store, the
 * trade list or a reopened dialog. The helpers build a window over fake terminal files and open a
 * trade by double-clicking its row in the trades grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LORVOTIA.Tests
{
    /// <summary>The trade journal form and the manual trade form (jobs 7 and 8, issue 8 slips 2 and 3).</summary>
    public class TradeFormsTests
    {
        static T F<T>(Form d, string name) { return App.Field<T>(d, name); }
        static void Set(Form d, string box, string text) { F<TextBox>(d, box).Text = text; }
        /// <summary>
        /// The date picker gets only the date part and the time picker the whole value, so the pair
        /// holds one moment.
        /// </summary>
        static void SetTimes(Form d, string date, string time, DateTime shown) { F<DateTimePicker>(d, date).Value = shown.Date; F<DateTimePicker>(d, time).Value = shown; }
        /// <summary>
        /// First throws if the combo box lists no item whose Key is the login, so the test fails at
        /// that point.
        /// </summary>
        static void Account(Form d, string login) { var a = F<ComboBox>(d, "acct"); a.SelectedItem = a.Items.Cast<MainForm.Item>().First(i => i.Key == login); }

        /// <summary>
        /// A main window over the fake terminals' files, once their first poll has been read; with
        /// journal, their sample notes and the plan P1 as the UI self-test makes them.
        /// </summary>
        static MainForm WithTerminals(string what, bool journal = false)
        {
            App.Fresh(what);
            Paths.Ensure();
            Sample.WriteFakeTerminals(DateTime.UtcNow, true);
            // The journal is written through its own Store and DataHub, which poll once so the
            // trades exist for JournalFake, and all of it happens before App.Open starts the
            // window.
            if (journal) { var st = Store.Load(); var hub = new DataHub(st); hub.Poll(); Sample.JournalFake(st, hub); }
            return App.Open(1500);
        }

        static void DoubleClickTrade(MainForm f, string key)
        {
            f.Show("trades");
            App.Pump(100);
            // The row is looked up in the window's tRows list and passed, with column 0, to
            // tGrid's OnCellDoubleClick; the key becomes the assertion message when no row
            // matches.
            int row = App.Field<List<Trade>>(f, "tRows").FindIndex(t => t.Key == key);
            Assert.True(row >= 0, key);
            App.Call(App.Field<DataGridView>(f, "tGrid"), "OnCellDoubleClick", new DataGridViewCellEventArgs(0, row));
        }

        [Fact]
        public void AJournaledTradeIsShownAgainAfterARestart()
        {
            // root is the fresh data folder that App.Fresh returns, and the 64 by 40 chart PNG
            // written there is the file the dialog attaches.
            string root = App.Fresh("journal"), pic = Path.Combine(root, "chart.png"), key;
            using (var b = new Bitmap(64, 40)) b.Save(pic, ImageFormat.Png);
            using (var f = App.WithSample())
            {
                key = f.H.All.First(t => t.Closed && !t.Journaled).Key;
                App.Answer(DialogResult.Cancel, d =>
                {
                    F<ComboBox>(d, "setup").Text = "Opening drive";
                    // The click at x = 3 * 32 + 5 = 101 is expected to read back as rating 4 after
                    // the restart.
                    App.Call(F<Rating>(d, "rating"), "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 3 * 32 + 5, 10, 0));
                    foreach (var c in new[] { "plan:Partly", "emoB:Calm", "emoA:FOMO", "mistakes:Chased price", "tags:London" })
                        App.Click(F<Chips>(d, c.Split(':')[0]), c.Split(':')[1]);
                    Set(d, "notes", "Saw the break\r\nheld it"); Set(d, "lessons", "Wait for the retest");
                    Set(d, "pEntry", "2650"); Set(d, "pSL", "2640"); Set(d, "pTP", "2670");
                    // Mono's file dialog takes a typed full path when it is quoted.
                    App.Answer(DialogResult.OK, fd => { App.Find<ComboBox>(fd, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = "\"" + pic + "\""; App.Find<Button>(fd, c => c.Text.Replace("&", "") == "Open").PerformClick(); });
                    // The file dialog's handler is queued inside the journal dialog's handler,
                    // before ADD FILE… opens that dialog.
                    App.Click(d, "ADD FILE…");
                    App.Click(d, "SAVE");
                });
                DoubleClickTrade(f, key);
            }
            var seen = new List<string>();
            // A second MainForm stands for the restart, so every value read below must come from
            // what the first window saved.
            using (var f = new MainForm())
            {
                f.Show();
                App.Pump(300);
                App.Answer(DialogResult.Cancel, d =>
                {
                    seen.Add(F<ComboBox>(d, "setup").Text + "|" + F<Rating>(d, "rating").Value + "|" + F<TextBox>(d, "notes").Text + "|" + F<TextBox>(d, "lessons").Text);
                    seen.Add(string.Join(",", new[] { "plan", "emoB", "emoA", "mistakes", "tags" }.Select(c => string.Join("+", F<Chips>(d, c).Picked))));
                    seen.Add(string.Join(",", new[] { "pEntry", "pSL", "pTP" }.Select(c => Util.D(F<TextBox>(d, c).Text))));
                    // Only pictures with a loaded image count; each one's Tag holds the file name
                    // that the last assertion looks for under Paths.Shots.
                    seen.AddRange(F<FlowLayoutPanel>(d, "shots").Controls.OfType<PictureBox>().Where(p => p.Image != null).Select(p => (string)p.Tag));
                });
                DoubleClickTrade(f, key);
            }
            Assert.Equal(4, seen.Count);
            Assert.Equal("Opening drive|4|Saw the break\r\nheld it|Wait for the retest", seen[0]);
            Assert.Equal("Partly,Calm,FOMO,Chased price,London", seen[1]);
            Assert.Equal("2650,2640,2670", seen[2]);
            Assert.True(File.Exists(Path.Combine(Paths.Shots, seen[3])));
        }

        [Fact]
        public void ARemovedEaScreenshotIsNotAttachedAgain()
        {
            using (var f = WithTerminals("autoshot"))
            {
                var t = f.H.All.First(x => x.Closed && x.Manual == null);
                var a = f.H.Accts[t.Login];
                // The EA picture goes under the terminal's data path, in MQL4 or MQL5 by platform,
                // named login_id_close.png after the closed trade.
                string dir = Path.Combine(a.DataPath, a.Platform == "MT4" ? "MQL4" : "MQL5", "Files", "BHJournal", "shots");
                Directory.CreateDirectory(dir);
                using (var b = new Bitmap(64, 40)) b.Save(Path.Combine(dir, t.Login + "_" + t.Id + "_close.png"), ImageFormat.Png);
                var shown = new List<int>();
                Func<Form, FlowLayoutPanel> strip = d => F<FlowLayoutPanel>(d, "shots");
                App.Answer(DialogResult.Cancel, d =>
                {
                    // The first opening counts the one EA picture, then removes it and saves; the
                    // PNG stays on disk, so the expected count of 0 at the second opening shows
                    // that the removal was kept.
                    shown.Add(strip(d).Controls.OfType<PictureBox>().Count());
                    App.Click(strip(d).Controls[0]);
                    App.Click(d, "REMOVE");
                    App.Click(d, "SAVE");
                });
                DoubleClickTrade(f, t.Key);
                App.Answer(DialogResult.Cancel, d => shown.Add(strip(d).Controls.OfType<PictureBox>().Count()));
                DoubleClickTrade(f, t.Key);
                Assert.Equal(new[] { 1, 0 }, shown);
            }
        }

        [Fact]
        public void AManualTradeIsCheckedAddedEditedLinkedAndDeleted()
        {
            using (var f = WithTerminals("manual"))
            {
                var said = new List<string>();
                App.Answer(DialogResult.OK, d =>
                {
                    // save sets one box, or none, clicks SAVE and records "saved" if the dialog
                    // ended with OK, or otherwise the error label's text; each call matches the
                    // next message expected below.
                    Action<string, string> save = (box, text) => { if (box != null) Set(d, box, text); App.Click(d, "SAVE"); said.Add(d.DialogResult == DialogResult.OK ? "saved" : F<Label>(d, "err").Text); };
                    save(null, null);
                    F<ComboBox>(d, "sym").Text = "eurusd";
                    // "0,5" is taken as half a lot, as the stored Lots of 0.5 shows.
                    save("lots", "0"); save("lots", "0,5"); save("op", "1.1000"); save("sl", "1.1050");
                    // Index 1 is a sell, stored as Side -1: the stop at 1.1050 above the 1.1000
                    // entry is refused for a buy but passes for a sell, while 1.0950 below the
                    // entry is refused for a sell.
                    F<ComboBox>(d, "side").SelectedIndex = 1;
                    save("sl", "1.0950"); save("sl", "1.1050"); save("cp", "1.0950");
                    // long before the terminals' history, so no terminal trade matches
                    var open = new DateTime(2021, 3, 1, 10, 0, 0);
                    // The close is set an hour before the open, so once the net P/L is in, the
                    // time check is the one left to fail.
                    SetTimes(d, "od", "ot", open); SetTimes(d, "cd", "ct", open.AddHours(-1));
                    save("pl", "25");
                    SetTimes(d, "cd", "ct", open.AddHours(1));
                    save(null, null);
                });
                App.Click(f, "+  NEW TRADE");
                Assert.Equal(new[] { "Enter a symbol.", "Lots must be a number above 0.", "Enter the entry price.", "Enter the exit price.",
                    "Stop loss is on the wrong side of the entry for a buy.", "Stop loss is on the wrong side of the entry for a sell.", "Enter the exit price.",
                    "Enter the net profit or loss (use - for a loss).", "Close time is before the open time.", "saved" }, said);
                var m = f.S.Manual.Single();
                // The symbol typed as eurusd is stored in upper case.
                Assert.Equal("EURUSD|0.5|-1|25", m.Symbol + "|" + m.Lots + "|" + m.Side + "|" + m.NetPL);
                Assert.Contains(f.H.All, t => t.Manual == m);

                App.Answer(DialogResult.OK, d => { Set(d, "cmt", "typed from my notebook"); App.Click(d, "SAVE"); });
                f.EditManual(m);
                // Store.Load builds a new store, so the comment must have been saved, not only set
                // on f.S.
                Assert.Equal("typed from my notebook", Store.Load().Manual.Single().Comment);

                var t0 = f.H.All.First(t => t.Closed && t.Manual == null);
                List<string> asked = null;
                App.Answer(DialogResult.OK, d =>
                {
                    // Each field copies terminal trade t0, with its times in the window's display
                    // time, which leads the app to offer a link once the form closes.
                    Account(d, t0.Login); F<ComboBox>(d, "sym").Text = t0.Symbol; F<ComboBox>(d, "side").SelectedIndex = t0.Side > 0 ? 0 : 1;
                    Set(d, "lots", Util.F(t0.Lots)); Set(d, "op", Util.F(t0.OpenPrice)); Set(d, "cp", Util.F(t0.ClosePrice)); Set(d, "pl", Util.F(t0.Net));
                    SetTimes(d, "od", "ot", f.H.DispOpen(t0)); SetTimes(d, "cd", "ct", f.H.Disp(t0));
                    // the offer to link comes once the form has closed
                    asked = App.Answer(DialogResult.Yes);
                    App.Click(d, "SAVE");
                });
                App.Click(f, "+  NEW TRADE");
                Assert.Contains("This looks like your " + t0.Instrument, asked.Single());
                Assert.Equal(t0.Key, f.S.Manual.Last().LinkedKey);
                Assert.Same(f.S.Manual.Last(), f.H.All.First(t => t.Key == t0.Key).LinkedPlan.Manual);

                List<string> confirm = null;
                App.Answer(DialogResult.Abort, d => { confirm = App.Answer(DialogResult.Yes); App.Click(d, "DELETE"); });
                f.EditManual(m);
                Assert.Contains("Delete this trade", confirm.Single());
                Assert.DoesNotContain(m, f.S.Manual);
                Assert.DoesNotContain(f.H.All, t => t.Manual == m);
                Assert.Contains("Trade deleted.", App.Toast(f));
            }
        }

        [Fact]
        public void SavingAManualTradeUnchangedKeepsItsTimes()
        {
            string tz = Environment.GetEnvironmentVariable("TZ");
            try
            {
                using (var f = WithTerminals("times"))
                {
                    string login = Sample.Accounts[0].Login;
                    // A nonzero offset makes server time differ from UTC, so a time converted only
                    // one way would be caught.
                    Assert.NotEqual(0, f.H.Offsets[login]);
                    var m = new ManualTrade { Id = "K1", Account = login, Symbol = "EURUSD", Lots = 1, OpenPrice = 1.1, ClosePrice = 1.11, NetPL = 100,
                        OpenUtc = new DateTime(2026, 7, 3, 13, 20, 45, DateTimeKind.Utc), CloseUtc = new DateTime(2026, 7, 3, 15, 5, 9, DateTimeKind.Utc) };
                    f.S.Manual.Add(m); f.S.SaveManual(); f.H.Build();
                    // server time, then the PC's own time in a zone that is not UTC
                    Environment.SetEnvironmentVariable("TZ", "America/New_York"); TimeZoneInfo.ClearCachedData();
                    foreach (string time in new[] { "server", "local" })
                    {
                        f.S.Settings.Set("time", time);
                        DateTime shown = DateTime.MinValue;
                        App.Answer(DialogResult.OK, d => { shown = F<DateTimePicker>(d, "ot").Value; App.Click(d, "SAVE"); });
                        f.EditManual(m);
                        // DateTime equality ignores Kind, so these checks compare only the clock
                        // values of the stored times after an unchanged save.
                        Assert.Equal(f.H.Disp(new DateTime(2026, 7, 3, 13, 20, 45, DateTimeKind.Utc), login), shown);
                        Assert.Equal(new DateTime(2026, 7, 3, 13, 20, 45), m.OpenUtc);
                        Assert.Equal(new DateTime(2026, 7, 3, 15, 5, 9), m.CloseUtc);
                    }
                }
            }
            finally { Environment.SetEnvironmentVariable("TZ", tz); TimeZoneInfo.ClearCachedData(); }
        }

        [Fact]
        public void APlanIsMadeKeptAsAPlanAndLinkedToTheRealTrade()
        {
            using (var f = WithTerminals("plan", true))
            {
                f.S.Settings.Set("time", "server");
                string login = Sample.Accounts[0].Login;
                var now = DateTime.UtcNow;
                // Cut to the whole minute and an hour ahead, the time fits the pickers exactly and
                // lies in the future; the test expects the trade to be saved as Planned.
                var at = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc).AddHours(1);
                var tpShown = new List<bool>();
                App.Answer(DialogResult.OK, d =>
                {
                    // an open trade and a plan both show their take profit
                    foreach (var status in new[] { "Open", "Planned" }) { F<ComboBox>(d, "status").SelectedItem = status; tpShown.Add(F<TextBox>(d, "tp").Visible); }
                    Account(d, login); F<ComboBox>(d, "sym").Text = "EURUSD"; F<ComboBox>(d, "side").SelectedIndex = 1;
                    // The loop left status on Planned, and no close price or P/L is entered.
                    Set(d, "lots", "0.3"); Set(d, "op", "1.0850"); Set(d, "sl", "1.0900");
                    SetTimes(d, "od", "ot", f.H.Disp(at, login));
                    App.Click(d, "SAVE");
                });
                App.Click(f, "+  NEW TRADE");
                var plan = f.S.Manual.Single(m => m.Id != "P1");
                Assert.Equal(new[] { true, true }, tpShown);
                Assert.Equal("Planned", plan.Status);
                Assert.Contains("Plan saved.", App.Toast(f));

                // saved again unchanged, a plan stays a plan: the user's and the sample's P1
                foreach (var m in new[] { plan, f.S.Manual.Single(x => x.Id == "P1") })
                {
                    // ToLine is compared before and after, so any change an unchanged save makes
                    // to the stored record shows up.
                    string before = m.ToLine(), shown = "";
                    App.Answer(DialogResult.OK, d => { shown = (string)F<ComboBox>(d, "status").SelectedItem; App.Click(d, "SAVE"); shown += "|" + d.DialogResult; });
                    f.OpenTrade(f.H.All.First(t => t.Manual == m), null);
                    Assert.Equal("Planned|OK", shown);
                    Assert.Equal(before, m.ToLine());
                }

                // the trade is taken three minutes later and reaches the journal from the terminal
                var open = at.AddMinutes(3);
                // The UTC times are shifted by the offset that ServerTime.OffsetAt gives for that
                // moment before they are written as Unix seconds; the line adds ticket 777001,
                // opening three minutes after the plan and closing 40 minutes later.
                long off = ServerTime.OffsetAt(open, f.H.Offsets[login]);
                File.AppendAllText(Path.Combine(Paths.Common, "trades_" + login + ".txt"), "T|777001|EURUSD|SELL|0.30|" + (Util.ToUnix(open) + off) + "|1.0852|" +
                    (Util.ToUnix(open.AddMinutes(40)) + off) + "|1.0820|1.0900|0|-2.1|0|96|0||0.001|0.004|10|5\n");
                // Pump(2500) gives the window time to read the new line, after which the plan is
                // expected to hold the terminal trade's key T:login:777001.
                App.Pump(2500);
                Assert.Equal("T:" + login + ":777001", plan.LinkedKey);
                Assert.Same(plan, f.H.All.First(t => t.Key == plan.LinkedKey).LinkedPlan.Manual);
            }
        }
    }
}
