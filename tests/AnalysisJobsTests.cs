using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LORVOTIA.Tests
{
    /// <summary>Analytics, portfolio, coach and goals (jobs 11, 12, 13, 15) on small hand-counted data sets.</summary>
    public class AnalysisJobsTests
    {
        /// <summary>
        /// Mon is a Monday in UTC, so the weekday and session rows below count from it; Tue and Wed
        /// are the two days after.
        /// </summary>
        static readonly DateTime Mon = new DateTime(2024, 3, 4, 0, 0, 0, DateTimeKind.Utc), Tue = Mon.AddDays(1), Wed = Mon.AddDays(2);

        /// <summary>
        /// Lots and prices are all 1, so every figure the program shows comes from net alone;
        /// minutes sets the close time.
        /// </summary>
        static ManualTrade M(string acct, string sym, int side, DateTime open, double minutes, double net)
        {
            // The Id joins account and open ticks, so two trades of one account must not open at
            // the same instant.
            return new ManualTrade { Id = acct + open.Ticks, Account = acct, Symbol = sym, Side = side, Lots = 1, OpenPrice = 1, ClosePrice = 1,
                OpenUtc = open, CloseUtc = open.AddMinutes(minutes), NetPL = net };
        }

        /// <summary>Writes the trades (and account start balances) to a fresh data folder and starts the program on it.</summary>
        static MainForm Start(IEnumerable<ManualTrade> trades, params Tuple<string, double>[] starts)
        {
            // Each test gets its own data folder, so a trade saved here is never seen by another
            // test.
            App.Fresh("analysis");
            var s = Store.Load();
            s.Manual.AddRange(trades);
            // An account with no tuple keeps whatever start balance the store gives it.
            foreach (var a in starts) s.Meta(a.Item1).StartBalance = a.Item2;
            s.SaveAll();
            return App.Open(200);
        }

        // account Hand, start 1000: Mon +100, -50, +30; Tue -20, then +40 opened 10 min after that loss
        static List<ManualTrade> Five()
        {
            // Closes: Mon 10:00, 11:30, 15:00; Tue 09:20, 11:30. The Tue 09:30 open is 10 minutes
            // after the 09:20 close of the -20 loss.
            return new List<ManualTrade> { M("Hand", "EURUSD", 1, Mon.AddHours(9), 60, 100), M("Hand", "EURUSD", -1, Mon.AddHours(11), 30, -50),
                M("Hand", "XAUUSD", 1, Mon.AddHours(13), 120, 30), M("Hand", "XAUUSD", -1, Tue.AddHours(9), 20, -20), M("Hand", "EURUSD", 1, Tue.AddHours(9.5), 120, 40) };
        }

        /// <summary>
        /// Only the controls of the page blocks are used; the number paired with each is ignored
        /// here.
        /// </summary>
        static List<Control> Blocks(MainForm f) { return App.Field<List<Tuple<Control, double>>>(f, "blocks").Select(b => b.Item1).ToList(); }

        /// <summary>
        /// A table is found by its first column header, so two grids with the same first header on
        /// one tab would hide the second.
        /// </summary>
        static DataGridView Table(MainForm f, string title) { return Blocks(f).OfType<DataGridView>().First(g => g.Columns[0].HeaderText == title); }

        static List<string> Row(DataGridView g, string key)
        {
            var r = g.Rows.Cast<DataGridViewRow>().First(x => (string)x.Cells[0].Value == key);
            // Cells are turned into invariant-culture text, so the expected strings use '.'
            // decimals whatever the machine's culture.
            return r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value, Util.Inv)).ToList();
        }

        /// <summary>Clicks tab i of the analytics tab strip where the user clicks it.</summary>
        static void Tab(MainForm f, int i)
        {
            var tabs = App.Field<Tabs>(f, "aTabs");
            float[] x;
            // Xs gives the x edges of the tabs, so tab i spans x[i] to x[i + 1] and there must be
            // one more edge than tabs.
            using (var g = tabs.CreateGraphics()) x = (float[])typeof(Tabs).GetMethod("Xs", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tabs, new object[] { g });
            // The click goes to the middle of the tab at y 10 through OnMouseClick, the same path
            // a real click takes.
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tabs, new object[] { new MouseEventArgs(MouseButtons.Left, 1, (int)((x[i] + x[i + 1]) / 2), 10, 0) });
            // If the hit test picked another tab, the test stops here and not at a confusing table
            // lookup.
            Assert.Equal(i, tabs.Index);
        }

        [Fact]
        public void AnalyticsTabsShowTheSelectionAsCountedByHandAndAgreeWithTheDashboard()
        {
            var trades = Five();
            using (var f = Start(trades, Tuple.Create("Hand", 1000.0)))
            {
                // Journal entries attach by trade Key; these two give the 2 of 5 journalled trades
                // and the Breakout setup of 2 trades.
                f.S.PutEntry(new JournalEntry { Key = trades[0].Key, Setup = "Breakout", FollowedPlan = "Yes" });
                f.S.PutEntry(new JournalEntry { Key = trades[1].Key, Setup = "Breakout", Mistakes = { "Chased price" } });
                // The entries are written after the window opened, so the history and the
                // selection are built again before the pages are read.
                f.H.Build(); f.Recompute(true);
                f.Show("analytics");

                // Overview: balance from 1000 after each close, months
                var eq = (LineChart)Blocks(f).First(c => c is LineChart && ((LineChart)c).Title == "Equity curve");
                // 1000 start, then +100, -50, +30, -20, +40 in close order gives 1100, 1050, 1080,
                // 1060, 1100.
                Assert.Equal(new[] { 1000.0, 1100, 1050, 1080, 1060, 1100 }, App.Field<List<Tuple<DateTime, double>>>(eq, "pts").Select(p => Math.Round(p.Item2, 2)));
                // All five trades fall in one month: 3 of 5 win = 60%, net 100, 20 per trade,
                // profit factor 170 / 70 = 2.43.
                Assert.Equal(new[] { "Mar 2024", "5", "60", "100", "20", "2.43" }, Row(Table(f, "Months"), "Mar 2024").Take(6));

                Tab(f, 1);
                // EURUSD: +100, -50, +40 gives 2 of 3 wins, net 90, 30 per trade, profit factor
                // 140 / 50 = 2.8.
                Assert.Equal(new[] { "EURUSD", "3", "66.7", "90", "30", "2.8" }, Row(Table(f, "Instruments"), "EURUSD").Take(6));
                // XAUUSD: +30, -20 gives 1 of 2, net 10, 5 per trade, profit factor 30 / 20 = 1.5.
                Assert.Equal(new[] { "XAUUSD", "2", "50", "10", "5", "1.5" }, Row(Table(f, "Instruments"), "XAUUSD").Take(6));

                Tab(f, 2);
                // Days are counted by the trades' UTC days: Monday +100 -50 +30 = 80.
                Assert.Equal(new[] { "Monday", "3", "66.7", "80" }, Row(Table(f, "Weekdays"), "Monday").Take(4));
                Assert.Equal(new[] { "Tuesday", "2", "50", "20" }, Row(Table(f, "Weekdays"), "Tuesday").Take(4));
                // London holds the 09:00, 09:30 and 11:00 opens (+100 -50 -20 +40 = 70); the 13:00
                // XAUUSD open falls outside it.
                Assert.Equal(new[] { "London", "4", "50", "70" }, Row(Table(f, "Sessions"), "London").Take(4));

                Tab(f, 3);
                Assert.StartsWith("2 of 5 trades (40.0%)", Blocks(f).OfType<CardPanel>().First().Controls[0].Text);
                // Breakout covers the +100 and the -50: 1 win of 2, net 50.
                Assert.Equal(new[] { "Breakout", "2", "50", "50" }, Row(Table(f, "Setups"), "Breakout").Take(4));

                Tab(f, 4);
                var next = Table(f, "What happens next");
                // Trades are taken in order across days: +100 is followed by -50 and +30 by -20,
                // so 0 wins and -70; the last +40 has no next trade.
                Assert.Equal(new[] { "After a winning trade", "2", "0", "-70" }, Row(next, "After a winning trade").Take(4));
                // -50 is followed by +30 and -20 by +40: 2 of 2 win, +70.
                Assert.Equal(new[] { "After a losing trade", "2", "100", "70" }, Row(next, "After a losing trade").Take(4));
                // Only the +40 opened within 15 minutes of a loss, 10 minutes after the -20
                // closed.
                Assert.Equal(new[] { "1", "100", "40" }, Row(next, "Within 15 min of a loss (revenge?)").Skip(1).Take(3));

                Tab(f, 5);
                // The stats tab may spread its rows over several grids; ToDictionary throws if two
                // rows share a label.
                var stats = Blocks(f).OfType<DataGridView>().SelectMany(g => g.Rows.Cast<DataGridViewRow>()).ToDictionary(r => (string)r.Cells[0].Value, r => (string)r.Cells[1].Value);
                Assert.Equal("+100.00", stats["Net profit"]);
                Assert.Equal("10.0%", stats["Return on starting balance"]);
                Assert.Equal("3 / 2 / 0", stats["Winners / losers / break-even"]);
                Assert.Equal("60.0%", stats["Win rate"]);
                Assert.Equal("2.43", stats["Profit factor"]);
                Assert.Equal("+20.00", stats["Expectancy per trade"]);
                // The drawdown is 1100 down to 1050, and 50 / 1100 = 4.5%, measured from the peak
                // and not from the 1000 start. The minus here is U+2212, not a hyphen.
                Assert.Equal("−50.00  (4.5%)", stats["Max drawdown"]);
                // Monday +80 and Tuesday +20 are both green.
                Assert.Equal("2 / 0", stats["Green / red days"]);

                // the dashboard's KPI tiles and the coach header read the same figures
                f.Show("dash");
                var kpi = App.Field<KpiTile[]>(f, "kpi").Select(k => App.Field<string>(k, "value")).ToList();
                // The fifth tile shows the drawdown without its percentage.
                Assert.Equal(new[] { stats["Net profit"], stats["Win rate"], stats["Profit factor"], stats["Expectancy per trade"], "−50.00" }, kpi.Take(5));
                Assert.StartsWith("5 trades, 60.0% wins, profit factor 2.43.", Coach.Summary(f.Ins, f.St));

                // a period without trades leaves only the hint card
                f.Show("analytics");
                // Index 0 is Today, and every trade here is in the past, so the selection is
                // empty.
                App.Field<ComboBox>(f, "fPeriod").SelectedIndex = 0;
                // Single throws if any other block is left over from the full view.
                var none = (CardPanel)Blocks(f).Single();
                Assert.Equal("There are no closed trades for your accounts in 'Today'. Pick a longer period at the top right.", none.Controls[0].Text);
            }
        }

        [Fact]
        public void PortfolioShowsEachAccountAndTheAccountFormSavesItsSettings()
        {
            // Other: Mon -30, Tue +25 -15, Wed +20 +30, and an open EURUSD sell of 0.3 lots
            var trades = Five();
            trades.AddRange(new[] { M("Other", "GBPUSD", 1, Mon.AddHours(14), 30, -30), M("Other", "GBPUSD", 1, Tue.AddHours(14), 30, 25),
                M("Other", "GBPUSD", 1, Tue.AddHours(15), 30, -15), M("Other", "GBPUSD", 1, Wed.AddHours(14), 30, 20), M("Other", "GBPUSD", 1, Wed.AddHours(15), 30, 30) });
            // CloseUtc equals OpenUtc here, so Status alone marks it open; it opens an hour ago so
            // that it falls in no closed day.
            var open = M("Other", "EURUSD", -1, DateTime.UtcNow.AddHours(-1), 0, 0); open.Status = "Open"; open.Lots = 0.3; trades.Add(open);
            using (var f = Start(trades, Tuple.Create("Hand", 1000.0)))
            {
                f.Show("folio");
                var tiles = App.All(f).OfType<MainForm.AccountTile>().ToList();
                // Tiles run in login order, one per account, whether or not it has a start
                // balance.
                Assert.Equal(new[] { "Hand", "Other" }, tiles.Select(t => t.Login));
                // Slices are closed net per account: Hand 100, Other -30 +25 -15 +20 +30 = 30. The
                // open trade adds nothing.
                Assert.Equal(new[] { "Hand 100", "Other 30" }, App.Field<Donut>(f, "pByAcct").Slices.Select(s => s.Item1 + " " + s.Item2));
                // Exposure counts only open positions: side -1 shows as short, with its 0.3 lots.
                Assert.Equal(new[] { "EURUSD short 0.3" }, App.Field<Donut>(f, "pExposure").Slices.Select(s => s.Item1 + " " + s.Item2));
                // daily P/L Mon, Tue, Wed: Hand 80, 20, 0 and Other -30, 10, 50
                var corr = App.Field<DataGridView>(f, "pCorr").Rows.Cast<DataGridViewRow>().Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList();
                // Mean-centred, Hand is 46.7, -13.3, -33.3 and Other -40, 0, 40, so r = -3200 /
                // (58.9 x 56.6) = -0.96.
                Assert.Equal(new[] { "Hand 1.00 -0.96", "Other -0.96 1.00" }, corr);

                // the tile opens the account form: a preset, then a target typed over it
                var seen = App.Answer(DialogResult.OK, d =>
                {
                    App.Field<TextBox>(d, "nick").Text = "Main";
                    App.Field<NumericUpDown>(d, "start").Value = 2000;
                    // The preset fills the limits first; the target typed next is what turns the
                    // preset into Custom.
                    App.Field<ComboBox>(d, "preset").SelectedItem = "2-Step evaluation";
                    App.Field<NumericUpDown>(d, "target").Value = 5;
                    App.Click(d, "SAVE");
                });
                // Answer was armed before this click, because the form opens modally and the click
                // returns only once it is closed.
                App.Click(tiles[0]);
                Assert.Single(seen);
                // Read back from disk, so this checks what SAVE wrote and not the form's copy.
                var m = Store.Load().Accounts["Hand"];
                // Custom keeps the preset's daily 5%, max 10% and 4 minimum days; only the target
                // is the typed 5.
                Assert.Equal(new object[] { "Main", false, 2000.0, "Custom", 5.0, 10.0, 5.0, 4 }, new object[] { m.Nickname, m.Hidden, m.StartBalance, m.Preset, m.DailyLossPct, m.MaxLossPct, m.TargetPct, m.MinDays });
                Assert.Contains("Main", App.Field<ComboBox>(f, "fAcct").Items.Cast<object>().Select(i => i.ToString()));
                // from a 2000 start the balance is 2100: the 5% target of 100 is reached, no loss used
                var ps = f.Prop("Hand");
                // Target 1 means the 100 gain is the whole 5% of 2000. Days 2 are Monday and
                // Tuesday, and Monday's 80 is 80% of the 100 net.
                Assert.Equal(new[] { 2000.0, 2100, 1, 0, 0, 2, 80 }, new[] { ps.Start, ps.Balance, ps.Target, ps.DailyUsed, ps.MaxUsed, ps.Days, ps.BestDayShare });

                // shown again when the form is opened again; then the account is hidden
                var shown = new List<string>();
                App.Answer(DialogResult.OK, d =>
                {
                    // Read before hidden is set, so these are the values the form loaded from the
                    // save above.
                    shown.AddRange(new[] { App.Field<TextBox>(d, "nick").Text, Util.F((double)App.Field<NumericUpDown>(d, "start").Value), (string)App.Field<ComboBox>(d, "preset").SelectedItem, Util.F((double)App.Field<NumericUpDown>(d, "target").Value) });
                    App.Field<CheckBox>(d, "hidden").Checked = true;
                    App.Click(d, "SAVE");
                });
                App.Click(App.All(f).OfType<MainForm.AccountTile>().First());
                // The preset reloads as Custom, not as the preset chosen first.
                Assert.Equal(new[] { "Main", "2000", "Custom", "5" }, shown);
                Assert.True(Store.Load().Accounts["Hand"].Hidden);
                // A hidden account loses its tile and its entry in the account filter, but its
                // settings stay on disk.
                Assert.Equal(new[] { "Other" }, App.All(f).OfType<MainForm.AccountTile>().Select(t => t.Login));
                Assert.DoesNotContain("Main", App.Field<ComboBox>(f, "fAcct").Items.Cast<object>().Select(i => i.ToString()));
            }
        }

        [Fact]
        public void WithoutALiveBalanceTheEquityCountsTheOpenPosition()
        {
            App.Fresh("equity");
            Paths.Ensure();
            Sample.WriteFakeTerminals(DateTime.UtcNow, true);
            string login = Sample.Accounts[0].Login;
            // the terminal's trades and its open position (+86.40) are there, its account file is not yet
            File.Delete(Path.Combine(Paths.Common, "acct_" + login + ".txt"));
            using (var f = App.Open(1500))
            {
                var ps = f.Prop(login);
                // Compared to 2 decimal places.
                Assert.Equal(ps.Balance + 86.40, ps.Equity, 2);
            }
        }

        static void SaveGoals(MainForm f, Action<MainForm> set)
        {
            f.Show("goals");
            set(f);
            // Nothing on the Goals page is stored until this button is clicked.
            App.Click(f, "SAVE RULES & GOALS");
        }

        [Fact]
        public void CoachCardsAndSummaryFollowTheSelectionAndTheSavedLimits()
        {
            // 8 trades on Monday and 4 on Tuesday, +60 and -40 by turns
            var trades = Enumerable.Range(0, 12).Select(i => M("Hand", "EURUSD", 1, (i < 8 ? Mon.AddMinutes(30 * i) : Tue.AddMinutes(30 * (i - 8))).AddHours(8), 20, i % 2 == 0 ? 60 : -40));
            using (var f = Start(trades))
            {
                f.Show("coach");
                var cards = App.Field<Panel>(f, "cList");
                Func<List<string>> titles = () => cards.Controls.Cast<InsightCard>().Select(c => c.I.Title).ToList();
                // The cards are drawn in the same order as the insight list.
                Assert.Equal(f.Ins.Select(i => i.Title), titles());
                Assert.Contains("You have a working edge", titles());
                // 6 wins x 60 = 360 against 6 x 40 = 240 gives profit factor 1.50 at 50% wins.
                Assert.StartsWith("12 trades, 50.0% wins, profit factor 1.50. Strength: You have a working edge.", Coach.Summary(f.Ins, f.St));

                // a daily trade cap saved in Goals & Rules is checked on the next visit
                SaveGoals(f, x => App.Field<NumericUpDown>(x, "gMaxTrades").Value = 5);
                // The coach page reads the saved cap only when it is shown again.
                f.Show("coach");
                // Cap 5: Monday's 8 trades break it and Tuesday's 4 do not, so 1 day.
                Assert.Contains("Trade cap broken on 1 day", titles());
                Assert.Equal(f.Ins.Select(i => i.Title), titles());

                // a period without trades
                App.Field<ComboBox>(f, "fPeriod").SelectedIndex = 0;
                // An empty selection leaves just the one card.
                Assert.Equal(new[] { "Not enough trades yet" }, titles());
                Assert.StartsWith("No closed trades in this view yet.", Coach.Summary(f.Ins, f.St));
            }
        }

        static Color At(Control c, double frac, int row)
        {
            using (var b = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
                // Bars are sampled 16 px in from each side, with rows 50 px apart from y 44, each
                // read 25 px down: row 0 at y 69, row 2 at y 169.
                return b.GetPixel(16 + (int)((c.Width - 32) * frac), 44 + 50 * row + 25);
            }
        }

        [Fact]
        public void GoalsAreSavedAndReloadedAndTheBarsMeasureAgainstThem()
        {
            using (var f = Start(new[] { M("Hand", "EURUSD", 1, DateTime.UtcNow.AddMinutes(-10), 5, -300) }))
            {
                SaveGoals(f, x =>
                {
                    // Trailing blank lines are dropped and ';' comes back as ',' (see the reload
                    // below).
                    App.Field<TextBox>(x, "gRules").Text = "Rule one\r\nRule; two\r\n\r\n";
                    foreach (var v in new[] { Tuple.Create("gMaxTrades", 4m), Tuple.Create("gDayLoss", 400m), Tuple.Create("gRisk", 25m), Tuple.Create("gWeek", 1000m), Tuple.Create("gMonth", 500m) })
                        App.Field<NumericUpDown>(x, v.Item1).Value = v.Item2;
                });
                Assert.EndsWith("Rules and goals saved.", App.Field<Label>(f, "toast").Text);
                // The risk goal doubles as the default risk setting.
                Assert.Equal(25, f.S.Settings.DefaultRisk);
                // today's -300 uses 75% of the 400 limit: red up to there, then the empty track
                var bars = App.Field<MainForm.GoalBars>(f, "gBars");
                // Color equality also compares name state, so each pixel is rebuilt from its ARGB
                // value. -300 of 400 is 75%: red at 70%, empty track at 80%; the week row starts
                // empty.
                Assert.Equal(new[] { Theme.Red, Theme.Line, Theme.Line }, new[] { At(bars, 0.7, 0), At(bars, 0.8, 0), At(bars, 0.1, 1) }.Select(c => Color.FromArgb(c.ToArgb())));

                // a +1100 trade makes the day +800: 80% of the week's 1000, the month's 500 passed
                f.S.Manual.Add(M("Hand", "EURUSD", 1, DateTime.UtcNow.AddMinutes(-5), 1, 1100)); f.S.SaveManual(); f.H.Build(); f.Recompute(true);
                // -300 +1100 = +800: no day loss left (row 0 empty), week 800 / 1000 = 80% (gold
                // at 75%, track at 85%), month 800 over 500 full green at 95%.
                Assert.Equal(new[] { Theme.Line, Theme.Gold, Theme.Line, Theme.Green }, new[] { At(bars, 0.1, 0), At(bars, 0.75, 1), At(bars, 0.85, 1), At(bars, 0.95, 2) }.Select(c => Color.FromArgb(c.ToArgb())));
            }
            // LORVOTIA_ROOT still points at the same folder, so this window reads what the first
            // one saved.
            using (var f = new MainForm())
            {
                f.Show("goals");
                Assert.Equal("Rule one\r\nRule, two", App.Field<TextBox>(f, "gRules").Text);
                // All five goals come back as typed.
                Assert.Equal(new[] { 4m, 400, 25, 1000, 500 }, new[] { "gMaxTrades", "gDayLoss", "gRisk", "gWeek", "gMonth" }.Select(n => App.Field<NumericUpDown>(f, n).Value));
            }
        }
    }
}
