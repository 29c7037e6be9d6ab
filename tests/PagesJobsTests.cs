/*
 * These xunit tests open MainForm on the fake terminals' data and check the dashboard, the trades
 * list, the calendar and the diary through their controls. Start prepares a fresh folder, saves
 * any given manual trades and opens the window, so every page reads the same stored data. Mouse
 * clicks are sent by calling a control's protected handler by name with a left-button
 * MouseEventArgs, at positions chosen to hit a drawn part of the control. Expected values are
 * worked out from the form's own lists, such as SelClosed, Sel and UnjournaledRecent, and not from
 * fixed numbers. The diary test starts its own window and a second one to check that edits survive
 * a restart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LORVOTIA.Tests
{
    /// <summary>Dashboard, trades list, calendar and diary (jobs 5, 6, 9, 10) on the fake terminals' data.</summary>
    public class PagesJobsTests
    {
        /// <summary>A fresh data folder with the fake terminals (and any manual trades), the program started on it.</summary>
        static MainForm Start(params ManualTrade[] manual)
        {
            App.Fresh("pages");
            Sample.WriteFakeTerminals(DateTime.UtcNow, true);
            // The store is loaded and saved again so the manual trades are on disk before the
            // window reads them.
            var s = Store.Load();
            s.Manual.AddRange(manual);
            s.SaveAll();
            return App.Open(300);
        }

        static void Mouse(Control c, string on, int x, int y)
        {
            // Click count 1, no wheel delta; the named handler runs as if the user clicked at (x,
            // y).
            App.Call(c, on, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        [Fact]
        public void TheDashboardFillsEveryPartAndJournalNowStepsThroughTheUnjournaledTrades()
        {
            using (var f = Start())
            {
                f.Show("dash");
                App.Pump(300);
                var kpi = App.Field<KpiTile[]>(f, "kpi");
                Assert.Equal(8, kpi.Length);
                // "–" is what an empty tile shows, so none of the eight may still show it.
                Assert.All(kpi, k => Assert.NotEqual("–", App.Field<string>(k, "value")));
                Assert.Equal(f.Money(f.St.Net), App.Field<string>(kpi[0], "value"));
                // The equity chart has one point per point of the curve.
                Assert.Equal(f.St.Curve.Count, App.Field<List<Tuple<DateTime, double>>>(App.Field<LineChart>(f, "dEquity"), "pts").Count);
                // The daily bar chart shows at most the last 30 days.
                Assert.Equal(Math.Min(30, f.St.Daily.Count), App.Field<List<double>>(App.Field<BarChart>(f, "dDaily"), "values").Count);
                // The fake terminals have two open positions.
                Assert.Equal(2, App.Field<DataGridView>(f, "dOpenGrid").Rows.Count);
                var recent = App.Field<DataGridView>(f, "dRecentGrid");
                Assert.Equal(30, recent.Rows.Count);
                // The newest closed trade is in the top row, so the list runs newest first.
                Assert.Same(f.SelClosed.Last(), recent.Rows[0].Tag);
                Assert.Equal(3, App.Field<Panel>(f, "dCoachList").Controls.Count);

                // JOURNAL NOW on the today card: the first unjournaled trade of the sequence is
                // journaled, SAVE & NEXT moves on to the second.
                var queue = f.UnjournaledRecent();
                // More than two unjournaled trades are needed so SAVE & NEXT has a second one to
                // move to.
                Assert.True(queue.Count > 2);
                var steps = new List<string>();
                // The handler records the counter, types a note and saves; the dialog then opens
                // the next trade, whose counter is recorded too, and Cancel closes it after that.
                App.Answer(DialogResult.Cancel, d =>
                {
                    steps.Add(App.Field<Label>(d, "counter").Text);
                    App.Field<TextBox>(d, "notes").Text = "Waited for the retest.";
                    App.Click(d, "SAVE & NEXT");
                    steps.Add(App.Field<Label>(d, "counter").Text);
                });
                var card = App.Field<Control>(f, "dToday");
                // A click near the card's bottom left, 30 px up from the bottom, hits JOURNAL NOW.
                Mouse(card, "OnMouseClick", 20, card.Height - 30);
                // "1 of N" then "2 of N", with N the queue's length before the first save.
                Assert.Equal(new[] { "1 of " + queue.Count, "2 of " + queue.Count }, steps);
                Assert.Equal("Waited for the retest.", f.S.Entry(queue[0].Key).Notes);
                // Only the first trade left the queue, and the rest keep their order.
                Assert.Equal(queue.Skip(1).Select(t => t.Key), f.UnjournaledRecent().Select(t => t.Key));

                // WRITE TODAY'S PLAN opens the diary.
                Mouse(card, "OnMouseClick", card.Width - 20, card.Height - 30);
                // A click near the bottom right of the same card shows the diary page.
                Assert.True(App.Field<Dictionary<string, Panel>>(f, "pages")["diary"].Visible);
                f.Close();
            }
        }

        [Fact]
        public void TheTradesListFiltersSortsSummarisesOffersItsMenuAndExportsTheListedRows()
        {
            // The manual trade is a sell with a positive net and a comment no fake trade has, so
            // search and source filters can single it out.
            var hand = new ManualTrade { Id = "h1", Account = "Hand", Symbol = "EURUSD", Side = -1, Lots = 1, OpenPrice = 1.1, ClosePrice = 1.09, NetPL = 123.45,
                OpenUtc = DateTime.UtcNow.AddHours(-3), CloseUtc = DateTime.UtcNow.AddHours(-2), Comment = "zebra breakout" };
            using (var f = Start(hand))
            {
                var first = f.SelClosed.First();
                // The entry is cloned and put back, then the history is rebuilt and the view
                // recomputed, so the trade counts as journaled on every page.
                var j = f.S.Entry(first.Key).Clone(); j.Notes = "noted"; f.S.PutEntry(j); f.H.Build(); f.Recompute(true);
                f.Show("trades");
                Func<List<Trade>> rows = () => App.Field<List<Trade>>(f, "tRows");
                Func<string, ComboBox> combo = n => App.Field<ComboBox>(f, n);
                var all = rows();
                // With no filter set, the list holds every trade of the view, open ones included.
                Assert.Equal(f.Sel.Count, all.Count);

                var search = App.Field<TextBox>(f, "tSearch");
                search.Text = "zebra";
                // The search also matches a trade's comment.
                Assert.Equal(new[] { hand.Key }, rows().Select(t => t.Key));
                search.Text = "xauusd";
                // Searching ignores case: "xauusd" finds XAUUSD trades and only them.
                Assert.True(rows().Count > 0 && rows().All(t => t.Symbol == "XAUUSD"));
                // Setting the text back to the value kept in Tag lists every row again.
                search.Text = (string)search.Tag;
                Assert.Equal(all.Count, rows().Count);

                combo("tSym").SelectedItem = "EURUSD";
                // The symbol filter matches on Instrument.
                Assert.Equal(all.Count(t => t.Instrument == "EURUSD"), rows().Count);
                combo("tSym").SelectedIndex = 0;
                combo("tSide").SelectedIndex = 1; int buys = rows().Count; Assert.True(rows().All(t => t.Side > 0));
                // Buys and sells add up to all rows, so every trade has a nonzero side.
                combo("tSide").SelectedIndex = 2; Assert.True(rows().All(t => t.Side < 0)); Assert.Equal(all.Count, buys + rows().Count);
                combo("tSide").SelectedIndex = 0;
                combo("tResult").SelectedIndex = 1; Assert.True(rows().All(t => t.Closed && t.Net > 0));
                combo("tResult").SelectedIndex = 2; Assert.True(rows().All(t => t.Closed && t.Net < 0));
                // Result index 3 lists only the two open trades.
                combo("tResult").SelectedIndex = 3; Assert.Equal(2, rows().Count(t => t.IsOpen)); Assert.Equal(2, rows().Count);
                combo("tResult").SelectedIndex = 0;
                // Journal index 2 lists only the one trade given notes above, and index 1 every
                // other row.
                combo("tJournal").SelectedIndex = 2; Assert.Equal(new[] { first.Key }, rows().Select(t => t.Key));
                combo("tJournal").SelectedIndex = 1; Assert.Equal(all.Count - 1, rows().Count);
                combo("tJournal").SelectedIndex = 0;
                // Source index 1 lists only trades from terminals, with Manual null, and index 2
                // only the hand trade.
                combo("tSource").SelectedIndex = 1; Assert.Equal(all.Count - 1, rows().Count); Assert.True(rows().All(t => t.Manual == null));
                combo("tSource").SelectedIndex = 2; Assert.Equal(new[] { hand.Key }, rows().Select(t => t.Key));
                // With only the hand trade listed, the summary shows its net, 100% winners, and
                // one trade without notes.
                Assert.StartsWith("1 trades   ·   net " + f.Money(123.45) + "   ·   100.0% winners   ·   1 without notes", App.Field<Label>(f, "tSummary").Text);
                combo("tSource").SelectedIndex = 0;

                // Clicking the Net P/L header sorts descending, a second click ascending.
                var grid = App.Field<DataGridView>(f, "tGrid");
                // Column 9 is Net P/L; the header click is sent as a left click at (5, 5) in the
                // header row, index -1.
                Action header = () => App.Call(grid, "OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(9, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));
                header(); Assert.Equal(all.Select(t => t.Net).OrderByDescending(x => x), rows().Select(t => t.Net));
                header(); Assert.Equal(all.Select(t => t.Net).OrderBy(x => x), rows().Select(t => t.Net));

                // The right-click menu offers the manual-trade items only on a manual trade.
                var menu = grid.ContextMenuStrip;
                // Selects the trade's row, runs the menu's Opening handler and returns one digit
                // per item with text, 1 for enabled, so separators are left out.
                Func<Trade, string> states = t =>
                {
                    grid.CurrentCell = grid.Rows[rows().IndexOf(t)].Cells[0];
                    App.Call(menu, "OnOpening", new CancelEventArgs());
                    return string.Join("", menu.Items.Cast<ToolStripItem>().Where(i => i.Text != "").Select(i => i.Enabled ? "1" : "0"));
                };
                // A terminal trade gets only the first item enabled.
                Assert.Equal("10000", states(first));
                // The hand trade also gets the second, third and last item, the last being the
                // delete item clicked below.
                Assert.Equal("11101", states(rows().First(t => t.Key == hand.Key)));

                // EXPORT CSV writes the listed rows, in the listed order.
                combo("tSym").SelectedItem = "EURUSD";
                // LORVOTIA_ROOT holds the test's data folder, so the exported file stays inside
                // it.
                string file = Path.Combine(Environment.GetEnvironmentVariable("LORVOTIA_ROOT"), "export.csv");
                // The save dialog's file name combo is found by its text ending in ".csv" and
                // replaced with the full path.
                App.Answer(DialogResult.OK, d => { App.All(d).OfType<ComboBox>().First(c => c.Text.EndsWith(".csv")).Text = file; App.Click(d, "Save"); });
                App.Click(f, "EXPORT CSV");
                // The header line is skipped; splitting on commas works because no checked field
                // has a comma.
                var lines = File.ReadAllLines(file).Skip(1).Select(l => l.Split(',')).ToList();
                // Field 3 is the trade id, so this checks both the rows and their order.
                Assert.Equal(rows().Select(t => t.Id), lines.Select(l => l[3]));
                // Field 16 is the net rounded to two decimals and written with Util.F.
                Assert.Equal(rows().Select(t => Util.F(Math.Round(t.Net, 2))), lines.Select(l => l[16]));

                // Delete manual trade, answered Yes, takes it out of the list and the store.
                grid.CurrentCell = grid.Rows[rows().FindIndex(t => t.Key == hand.Key)].Cells[0];
                App.Answer(DialogResult.Yes);
                // The last menu item deletes the manual trade; the queued Yes answers its
                // question.
                menu.Items.Cast<ToolStripItem>().Last().PerformClick();
                Assert.DoesNotContain(rows(), t => t.Key == hand.Key);
                // The hand trade was the only manual trade, so the store has none left.
                Assert.Empty(Store.Load().Manual);
                f.Close();
            }
        }

        [Fact]
        public void TheCalendarShowsTheDayPLAndAClickedDayListsItsTradesAndDiary()
        {
            using (var f = Start())
            {
                // The latest day with a closed trade, as DayOf gives it, is used so the month
                // arrows only step back.
                var day = f.SelClosed.Max(t => f.DayOf(t));
                var trades = f.SelClosed.Where(t => f.DayOf(t) == day).ToList();
                // The diary entry is put in memory before the page opens so the calendar marks the
                // day.
                f.S.Diary[day] = new DiaryEntry { Date = day, Mood = 4, Sleep = 7, Plan = "Wait for London" };
                f.Show("cal");
                App.Pump(200);
                var cal = App.Field<CalendarView>(f, "cal");
                // Sums are compared to six decimals to allow for rounding in double addition.
                Assert.Equal(trades.Sum(t => t.Net), cal.DayPL[day], 6);
                Assert.Equal(trades.Count, cal.Count[day]);
                Assert.Contains(day, cal.DiaryDays);

                // The month arrows step back to the day's month, then the day's cell is clicked.
                while (cal.Month > day) Mouse(cal, "OnMouseClick", cal.Width - 80, 20);
                while (cal.Month.AddMonths(1) <= day) Mouse(cal, "OnMouseClick", cal.Width - 40, 20);
                // The grid starts on a Monday: (DayOfWeek + 6) % 7 is 0 for Monday and 6 for
                // Sunday, so a month starting on a Wednesday begins two days earlier.
                var first = cal.Month.AddDays(-(((int)cal.Month.DayOfWeek + 6) % 7));
                // i counts days from the grid's first cell, so its row is i / 7 and its column i %
                // 7.
                int i = (int)(day - first).TotalDays;
                // The cell size is derived from the control's size with the same margins used for
                // the click below: 138 px of width and 88 px of height are left out of the grid.
                float w = (cal.Width - 28 - 110) / 7f, h = (cal.Height - 88) / 6f;
                // The click lands in the middle of cell i: 14 px from the left plus half a cell
                // past its column, and 74 px from the top plus half a cell past its row.
                Mouse(cal, "OnMouseClick", (int)(14 + (i % 7 + .5) * w), (int)(74 + (i / 7 + .5) * h));
                Assert.Equal(day, cal.Selected);
                var grid = App.Field<DataGridView>(f, "cDayGrid");
                // The day's trades are listed in order of close time.
                Assert.Equal(trades.OrderBy(t => t.CloseUtc), grid.Rows.Cast<DataGridViewRow>().Select(r => (Trade)r.Tag));
                Assert.StartsWith(f.Money(trades.Sum(t => t.Net)) + "   ·   " + trades.Count + " trades", App.Field<Label>(f, "cDayPl").Text);
                // The diary text joins mood and sleep on one line and the plan after a blank line.
                Assert.Equal("Mood 4/5 · slept 7h\n\nPlan: Wait for London", App.Field<Label>(f, "cDiary").Text);
                f.Close();
            }
        }

        [Fact]
        public void TheDiarySavesEveryFieldAndTheRulesAndReloadsThemAlsoAfterARestart()
        {
            App.Fresh("diary");
            // No using here because the window is disposed by hand below, after Close has saved
            // the diary.
            var f = new MainForm();
            f.S.Settings.Set("welcomed", "1");
            f.Show();
            App.Pump(200);
            f.Show("diary");
            // read joins the three ratings, sleep, the checked rule indexes and the four text
            // boxes with "|", so one string compares every field.
            Func<MainForm, string> read = g => string.Join("|", App.Field<Rating>(g, "dMood").Value, App.Field<Rating>(g, "dEnergy").Value, App.Field<Rating>(g, "dFocus").Value,
                Util.F((double)App.Field<NumericUpDown>(g, "dSleep").Value), string.Join(",", App.Field<CheckedListBox>(g, "dRules").CheckedIndices.Cast<int>()),
                App.Field<TextBox>(g, "dPlan").Text, App.Field<TextBox>(g, "dReview").Text, App.Field<TextBox>(g, "dLessons").Text, App.Field<TextBox>(g, "dWins").Text);
            // An empty day gives zeros and empty fields: "0|0|0|0|||||".
            Assert.Equal("0|0|0|0|||||", read(f));

            // Stars are clicked where the user clicks them (32 px each).
            Mouse(App.Field<Rating>(f, "dMood"), "OnMouseClick", 3 * 32 + 10, 10);
            // A click at 1 * 32 + 10 falls on the second star and gives 2; the others give 4 and 5
            // the same way.
            Mouse(App.Field<Rating>(f, "dEnergy"), "OnMouseClick", 1 * 32 + 10, 10);
            Mouse(App.Field<Rating>(f, "dFocus"), "OnMouseClick", 4 * 32 + 10, 10);
            App.Field<NumericUpDown>(f, "dSleep").Value = 7.5M;
            App.Field<CheckedListBox>(f, "dRules").SetItemChecked(0, true);
            App.Field<CheckedListBox>(f, "dRules").SetItemChecked(2, true);
            App.Field<TextBox>(f, "dPlan").Text = "Buy London dips\r\nNo news trades";
            App.Field<TextBox>(f, "dReview").Text = "Kept the plan";
            App.Field<TextBox>(f, "dLessons").Text = "Wait for the close";
            App.Field<TextBox>(f, "dWins").Text = "Stopped at the limit";
            string typed = read(f);
            // Sleep 7.5 is written with Util.F, and rules 0 and 2 are joined as "0,2".
            Assert.Equal("4|2|5|7.5|0,2|Buy London dips\r\nNo news trades|Kept the plan|Wait for the close|Stopped at the limit", typed);
            App.Click(f, "SAVE DIARY");

            // Another day is empty; back on today everything is reloaded.
            App.Click(f, "‹");
            // The previous day has no entry, so every field is empty again.
            Assert.Equal("0|0|0|0|||||", read(f));
            App.Click(f, "TODAY");
            // TODAY loads the saved entry back into the fields.
            Assert.Equal(typed, read(f));

            // An edit left unsaved is written when the page is left, and when the window closes.
            App.Field<TextBox>(f, "dReview").Text = "Kept the plan, mostly";
            // Leaving the page saves the unsaved review.
            f.Show("dash");
            f.Show("diary");
            App.Field<TextBox>(f, "dWins").Text = "Green day";
            // Closing the window saves the unsaved wins text.
            f.Close();
            f.Dispose();

            using (var g = new MainForm())
            {
                g.S.Settings.Set("welcomed", "1");
                g.Show();
                App.Pump(200);
                g.Show("diary");
                // Both edits made after SAVE DIARY are in the reloaded entry.
                Assert.Equal(typed.Replace("Kept the plan", "Kept the plan, mostly").Replace("Stopped at the limit", "Green day"), read(g));
                g.Close();
            }
        }
    }
}
