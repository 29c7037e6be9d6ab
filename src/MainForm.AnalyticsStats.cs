/*
 * Builds the analytics sections and the dashboard page of the main window. AnaPsych and
 * AnaBehaviour take a trade list and a risk value, group the trades with Group.By and hand the
 * resulting tables, charts and text cards to Add. AnaStats reads the totals held in St and prints
 * them as two measure/value grids. GroupTable is the shared grid builder for the grouped rows.
 * BuildDashboard creates the dashboard controls once, and LayoutDash places them again whenever
 * the page is resized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTIA
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shows what the journal fields say about results, one grouped table or chart per field.
        /// Every grouping drops the row keyed "(none)", so trades without that journal field do not
        /// appear as a row of their own.
        /// </summary>
        void AnaPsych(List<Trade> t, double risk)
        {
            int journaled = t.Count(x => x.Journaled);
            CardPanel cov = new CardPanel("Journal coverage") { Height = 92 };
            // Turns amber when fewer than half the trades carry notes, tested as journaled * 2 <
            // t.Count. For example, 3 of 8 gives 6 < 8, so amber; 4 of 8 gives 8 >= 8, so normal
            // text.
            cov.Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = journaled * 2 >= t.Count ? Theme.Text : Theme.Amber, UseMnemonic = false, Font = Theme.F(10), Text = journaled + " of " + t.Count + " trades (" + Util.Pct(100.0 * journaled / t.Count) + ") have journal notes. These tables only use journaled trades - the more you tag, the more they tell you." });
            Add(cov, 1);
            Add(GroupTable("Setups", Group.By(t, x => x.J.Setup, risk).Where(g => g.Key != "(none)").OrderByDescending(g => g.Net).ToList(), true, 280), .5);
            Add(GroupTable("Followed the plan?", Group.By(t, x => x.J.FollowedPlan, risk).Where(g => g.Key != "(none)").OrderByDescending(g => g.Net).ToList(), true, 280), .5);
            Add(GroupTable("Emotion before entry", Group.By(t, x => x.J.EmotionsBefore, risk).Where(g => g.Key != "(none)").OrderByDescending(g => g.Net).ToList(), true, 300), .5);
            Add(GroupTable("Emotion after exit", Group.By(t, x => x.J.EmotionsAfter, risk).Where(g => g.Key != "(none)").OrderByDescending(g => g.Net).ToList(), true, 300), .5);
            // Sorted by ascending net, unlike the other tables, so the mistake that lost the most
            // comes first in the chart.
            var mistakes = Group.By(t, x => x.J.Mistakes, risk).Where(g => g.Key != "(none)").OrderBy(g => g.Net).ToList();
            var mChart = new BarChart("What each mistake cost") { Height = 260 };
            mChart.SetData(mistakes.Select(m => m.Key), mistakes.Select(m => m.Net), mistakes.Select(m => m.Key + " · " + m.N + " times"));
            Add(mChart, .5);
            Add(GroupTable("Tags", Group.By(t, x => x.J.Tags, risk).Where(g => g.Key != "(none)").OrderByDescending(g => g.Net).ToList(), true, 260), .5);
            // Unrated trades get an empty key, and rated ones get one star per rating point.
            // Because a longer run of stars sorts after any shorter one, ordering by key
            // descending puts five stars first.
            Add(GroupTable("Your rating of the trade", Group.By(t, x => x.J.Rating > 0 ? new string('★', x.J.Rating) : "", risk).Where(g => g.Key != "(none)").OrderByDescending(g => g.Key).ToList(), true, 240), .5);
            // Maps each diary date that has a mood set (above zero) to that mood, so the next
            // grouping can look trades up by the day from DayOf.
            var dmood = S.Diary.Values.Where(d => d.Mood > 0).ToDictionary(d => d.Date, d => d.Mood);
            // Trades on a day with no diary mood get an empty key. Descending key order puts "Mood
            // 5/5" at the top.
            Add(GroupTable("Diary mood that day", Group.By(t, x => { int m; return dmood.TryGetValue(DayOf(x), out m) ? "Mood " + m + "/5" : ""; }, risk).Where(g => g.Key != "(none)").OrderByDescending(g => g.Key).ToList(), true, 240), .5);
        }

        /// <summary>
        /// Compares what happens after wins, after losses and right after a loss, then adds scatter
        /// plots, a lot-size table and a text card on exits and risk.
        /// </summary>
        void AnaBehaviour(List<Trade> t, double risk)
        {
            var afterWin = new List<Trade>();

            var afterLoss = new List<Trade>();

            var revenge = new List<Trade>();

            // Each login is sequenced on its own, so the trade before another is never from a
            // different account.
            foreach (var grp in t.GroupBy(x => x.Login))
            {
                var seq = grp.OrderBy(x => x.OpenUtc).ToList();

                for (int i = 1; i < seq.Count; i++)
                {
                    // Each trade is filed by the result of the trade opened just before it. A
                    // previous result of exactly zero files it in neither list.
                    if (seq[i - 1].Net != 0) (seq[i - 1].Net < 0 ? afterLoss : afterWin).Add(seq[i]);

                    // Counts a trade as a possible revenge trade when the previous trade lost and
                    // this one opened at or after that close, at most 15 minutes later. A loss
                    // closed at 10:00 followed by an open at 10:12 counts. An open at 09:58
                    // overlaps the loss and is excluded.
                    if (seq[i - 1].Net < 0 && (seq[i].OpenUtc - seq[i - 1].CloseUtc).TotalMinutes <= 15 && seq[i].OpenUtc >= seq[i - 1].CloseUtc) revenge.Add(seq[i]);
                }
            }

            var st = new List<Group>();
            // A constant key makes Group.By produce a single group for the whole list. Item [0] is
            // that group, relabelled for display. The Count checks skip the call for empty lists.
            if (afterWin.Count > 0) st.Add(Rename(Group.By(afterWin, x => "x", risk)[0], "After a winning trade"));
            if (afterLoss.Count > 0) st.Add(Rename(Group.By(afterLoss, x => "x", risk)[0], "After a losing trade"));
            if (revenge.Count > 0) st.Add(Rename(Group.By(revenge, x => "x", risk)[0], "Within 15 min of a loss (revenge?)"));
            Add(GroupTable("What happens next", st, true, 200), .5);

            // Only a positive Side counts as long; zero or negative is listed as short.
            Add(GroupTable("Long vs short", Group.By(t, x => x.Side > 0 ? "Buys (long)" : "Sells (short)", risk), true, 200), .5);

            // scatter: minutes held vs result
            var sc1 = new Scatter("Time held vs result") { Height = 280, XLabel = "minutes held (log scale)", YLabel = "net P/L" };
            // X is log10 of minutes held, clamped so anything under a minute plots at 0. For
            // example, 100 minutes plots at 2 and 1000 minutes at 3.
            sc1.P = t.Select(x => Tuple.Create(Math.Log10(Math.Max(1, x.Minutes)), x.Net)).ToList();
            Add(sc1, .5);

            // MAE vs result

            var withMae = t.Where(x => x.HasSL && x.MAE >= 0 && Math.Abs(x.OpenPrice - x.SL) > 0).ToList();

            // Uses only trades with a stop loss, a non-negative MAE and a non-zero entry-to-stop
            // distance. That last condition keeps the division on the next statement from being by
            // zero.
            var sc2 = new Scatter("Worst move against you (MAE, in R) vs result") { Height = 280, XLabel = "MAE in R  (1.0 = price reached your stop distance)", YLabel = "net P/L" };

            // Expresses MAE in multiples of the stop distance. Entry 1.1000, stop 1.0950 and MAE
            // 0.0025 give 0.0025 / 0.0050 = 0.5R.
            sc2.P = withMae.Select(x => Tuple.Create(x.MAE / Math.Abs(x.OpenPrice - x.SL), x.Net)).ToList();

            Add(sc2, .5);

            // lots buckets

            var lots = Group.By(t.OrderBy(x => x.Lots), x =>

                x.Lots <= .05 ? "≤ 0.05" : x.Lots <= .2 ? "0.06-0.20" : x.Lots <= .5 ? "0.21-0.50" : x.Lots <= 1 ? "0.51-1.00" : x.Lots <= 3 ? "1.01-3.00" : "> 3", risk);

            // The lot buckets use inclusive upper bounds, so 0.5 lots falls in "0.21-0.50" and 1.2
            // in "1.01-3.00". The trades are sorted by lots before grouping.
            Add(GroupTable("By lot size", lots, true, 240), .5);

            // stop loss

            var sl = Group.By(t, x => x.HasSL ? "With stop loss" : "No stop loss", risk);

            // exit efficiency on winners

            var eff = t.Where(x => x.Net > 0 && !double.IsNaN(x.ExitEfficiency)).Select(x => x.ExitEfficiency).ToList();

            var slCard = new CardPanel("Exits and risk") { Height = 240 };

            // Math.Max(1, St.N) keeps the stop-loss percentage at 0 rather than dividing by zero
            // when there are no trades. Exit efficiency is averaged over winners whose value is
            // not NaN. When none qualify, a hint is printed instead.
            string slText = "Stop loss used on " + Util.Pct(100.0 * St.WithSL / Math.Max(1, St.N)) + " of trades.\n" +

                string.Join("\n", sl.Select(g => g.Key + ": " + g.N + " trades, " + Money(g.Net) + ", " + Util.Pct(g.WinRate) + " wins")) + "\n\n" +

                (eff.Count > 0 ? "Exit efficiency on winners: you kept " + Util.Pct(eff.Average() * 100) + " of the best open profit (MFE).\n" : "Exit efficiency needs MAE/MFE from the EA (MT4/MT5 trades).\n") +

                ("Average hold: winners " + Util.Dur(St.AvgHoldWin) + ", losers " + Util.Dur(St.AvgHoldLoss) + ".\n") +

                "Longest winning streak " + St.MaxWinStreak + ", longest losing streak " + St.MaxLossStreak + ".";

            // UseMnemonic is off so that any '&' in the text is shown as typed rather than treated
            // as an access-key marker.
            slCard.Controls.Add(new Label { Dock = DockStyle.Fill, Text = slText, ForeColor = Theme.Text, UseMnemonic = false, Font = Theme.F(9.5f) });

            Add(slCard, .5);
        }

        /// <summary>
        /// Changes the key on the same Group instance and returns it, so the caller's group object
        /// is altered, not copied.
        /// </summary>
        static Group Rename(Group g, string k) { g.Key = k; return g; }

        /// <summary>
        /// Lays out every summary measure as a label/value pair, then splits the list across two
        /// grids.
        /// </summary>
        void AnaStats()
        {
            // The value of St is read once into m so every row reads from the same object.
            var m = St;
            // cur is added only after the Util.Money and Util.Signed values; rows formatted with
            // Money get no suffix here.
            string cur = Ccy == "" ? "" : " " + Ccy;
            // A profit factor or Sortino of 99 or more is shown as "∞". Ratios use Util.Inv in
            // their format calls so the decimal separator is fixed.
            var rows = new List<string[]>
            {
                new[]{"Net profit", Money(m.Net)},
                new[]{"Return on starting balance", Util.Pct(m.ReturnPct)},
                new[]{"Starting balance (for %)", Util.Money(m.StartBalance) + cur},
                new[]{"Deposits / withdrawals in period", Util.Signed(m.Deposits) + cur},
                new[]{"Gross profit", Util.Money(m.GrossWin) + cur},
                new[]{"Gross loss", "−" + Util.Money(m.GrossLoss) + cur},
                new[]{"Commission", Util.Signed(m.Commission) + cur},
                new[]{"Swap", Util.Signed(m.Swap) + cur},
                new[]{"Closed trades", m.N.ToString()},
                new[]{"Winners / losers / break-even", m.Wins + " / " + m.Losses + " / " + m.BreakEven},
                new[]{"Win rate", Util.Pct(m.WinRate)},
                new[]{"Break-even win rate", Util.Pct(m.BreakEvenWinRate)},
                new[]{"Profit factor", (m.PF >= 99 ? "∞" : m.PF.ToString("0.00", Util.Inv))},
                new[]{"Expectancy per trade", Money(m.Expectancy)},
                new[]{"Average win", Util.Money(m.AvgWin) + cur},
                new[]{"Average loss", "−" + Util.Money(m.AvgLoss) + cur},
                new[]{"Payoff ratio (avg win ÷ avg loss)", m.Payoff.ToString("0.00", Util.Inv)},
                new[]{"Best trade", Money(m.BestTrade)},
                new[]{"Worst trade", Money(m.WorstTrade)},
                new[]{"Standard deviation per trade", Util.Money(m.StdDev) + cur},
                new[]{"Trades with R (stop loss / default risk)", m.RCount.ToString()},
                new[]{"Average R", m.AvgR.ToString("+0.00;-0.00", Util.Inv) + "R"},
                new[]{"Total R", m.TotalR.ToString("+0.0;-0.0", Util.Inv) + "R"},
                new[]{"SQN (system quality)", m.SQN.ToString("0.00", Util.Inv)},
                new[]{"Kelly %", Util.Pct(m.Kelly)},
                new[]{"Max drawdown", "−" + Util.Money(m.MaxDD) + cur + "  (" + Util.Pct(m.MaxDDPct) + ")"},
                new[]{"Recovery factor", m.Recovery.ToString("0.00", Util.Inv)},
                new[]{"Sharpe ratio (annualised, daily)", m.Sharpe.ToString("0.00", Util.Inv)},
                new[]{"Sortino ratio", m.Sortino >= 99 ? "∞" : m.Sortino.ToString("0.00", Util.Inv)},
                new[]{"Calmar ratio", m.Calmar.ToString("0.00", Util.Inv)},
                new[]{"Trading days", m.TradingDays.ToString()},
                new[]{"Green / red days", m.GreenDays + " / " + m.RedDays},
                new[]{"Best day", Money(m.BestDay)},
                new[]{"Worst day", Money(m.WorstDay)},
                new[]{"Average day", Money(m.AvgDay)},
                new[]{"Best day as % of profit (consistency)", Util.Pct(m.BestDayShare)},
                new[]{"Average time held", Util.Dur(m.AvgHold)},
                new[]{"Average time held - winners", Util.Dur(m.AvgHoldWin)},
                new[]{"Average time held - losers", Util.Dur(m.AvgHoldLoss)},
                new[]{"Longest winning streak", m.MaxWinStreak.ToString()},
                new[]{"Longest losing streak", m.MaxLossStreak.ToString()},
                new[]{"Current streak", m.CurStreak>0?m.CurStreak+" wins":m.CurStreak<0?(-m.CurStreak)+" losses":"–"},
                new[]{"Lots traded", m.Lots.ToString("0.00", Util.Inv)},
                new[]{"Trades with a stop loss", Util.Pct(100.0*m.WithSL/Math.Max(1,m.N))},
                new[]{"Exit efficiency (winners)", double.IsNaN(m.AvgExitEff)?"–":Util.Pct(m.AvgExitEff)},
            };
            // two side-by-side tables

            int half = (rows.Count + 1) / 2;
            // half rounds up, so with 45 rows the first grid takes 23 and the second 22. The
            // height of half * 30 + 40 (730 px for 23 rows) fits every row, which is why
            // scrollbars are turned off.
            for (int h = 0; h < 2; h++)
            {
                var g = Grid();
                g.Height = half * 30 + 40;
                g.Columns.Add("m", "Measure"); g.Columns.Add("v", "Value");
                g.Columns[1].FillWeight = 60;
                foreach (var r in rows.Skip(h * half).Take(half)) g.Rows.Add(r[0], r[1]);
                g.ScrollBars = ScrollBars.None;
                Add(g, .5);
            }
        }

        /// <summary>
        /// Builds one grid row per group with count, win rate, net, average, profit factor and
        /// average R. When sortable is true, clicking a header reorders the rows.
        /// </summary>
        DataGridView GroupTable(string title, List<Group> rows, bool sortable, int height)
        {
            var g = Grid(); g.Height = height;
            g.Columns.Add("k", title); g.Columns.Add("n", "Trades"); g.Columns.Add("w", "Win %");
            g.Columns.Add("net", "Net P/L"); g.Columns.Add("avg", "Avg"); g.Columns.Add("pf", "PF"); g.Columns.Add("r", "Avg R");
            g.Columns[0].FillWeight = 190;
            foreach (DataGridViewColumn c in g.Columns) c.SortMode = sortable ? DataGridViewColumnSortMode.Automatic : DataGridViewColumnSortMode.NotSortable;
            foreach (var r in rows)
            {
                // Cells hold rounded numbers rather than formatted text, so sorting compares
                // values. Profit factor is capped at 99.0, and a NaN average R becomes an empty
                // cell.
                int i = g.Rows.Add(r.Key, r.N, Math.Round(r.WinRate, 1), Math.Round(r.Net, 2), Math.Round(r.Avg, 2), r.PF >= 99 ? 99.0 : Math.Round(r.PF, 2), double.IsNaN(r.AvgR) ? (object)null : Math.Round(r.AvgR, 2));
                // Only the Net and Avg cells are coloured, each by the sign-based colour from
                // Painted.PL.
                g.Rows[i].Cells[3].Style.ForeColor = Painted.PL(r.Net);
                g.Rows[i].Cells[4].Style.ForeColor = Painted.PL(r.Avg);
            }
            // Thousands separators and two decimals apply to Net and Avg only; the other numeric
            // columns show the rounded value as it is.
            g.Columns[3].DefaultCellStyle.Format = "#,##0.00"; g.Columns[4].DefaultCellStyle.Format = "#,##0.00";
            // An empty list still yields a grid, holding one dimmed placeholder row in the first
            // column.
            if (rows.Count == 0) { g.Rows.Add("Nothing logged yet"); g.Rows[0].Cells[0].Style.ForeColor = Theme.Dim; }
            return g;
        }




        #region Dashboard

        /// <summary>
        /// Creates the dashboard controls once inside the "dash" page and stores them in fields for
        /// later updates. The controls are added to dashBody, and LayoutDash sizes dashBody to fit
        /// them.
        /// </summary>
        void BuildDashboard()
        {
            var host = NewPage("dash", true);
            dashBody = new Panel { BackColor = Theme.Bg, Location = new Point(0, 0) };
            DoubleBuffer(dashBody);
            host.Controls.Add(dashBody);


            string[] names = { "Net P/L", "Win rate", "Profit factor", "Expectancy", "Max drawdown", "Sharpe ratio", "Trades", "Avg win / loss" };
            // tips runs parallel to names and is read with the same index, so both arrays must
            // stay the same length and order.
            string[] tips = {
                "Total profit after commission and swap for the account and period you picked.",
                "Share of closed trades that made money.",
                "Money won divided by money lost. Above 1.0 is profitable; 1.5+ is strong.",
                "Average result per trade. Avg R is the same in units of the risk you took (needs a stop loss or a default risk in Goals & Rules).",
                "Biggest fall from a high point in closed P/L, in money and as % of the balance.",
                "Return per unit of volatility, from daily returns, annualised. Above 1 is good, above 2 is very good. Sortino only counts the bad volatility.",
                "Closed trades in this view, with the number still open.",
                "Average winning trade vs average losing trade (payoff ratio)."
            };
            kpi = new KpiTile[names.Length];
            // The local tips array hides the tooltip field, so the field has to be reached as
            // this.tips.
            for (int i = 0; i < names.Length; i++) { kpi[i] = new KpiTile(names[i]); dashBody.Controls.Add(kpi[i]); this.tips.SetToolTip(kpi[i], tips[i]); }
            dEquity = new LineChart("Equity curve - closed P/L");
            dashBody.Controls.Add(dEquity);
            dDaily = new BarChart("Daily P/L");
            dashBody.Controls.Add(dDaily);
            dQuote = new QuoteCard();
            dashBody.Controls.Add(dQuote);
            dToday = new TodayCard(this);
            dashBody.Controls.Add(dToday);
            dCoach = new CardPanel("Coach - top findings");
            dashBody.Controls.Add(dCoach);
            dCoachList = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };
            dCoach.Controls.Add(dCoachList);
            var open = new LinkLabel
            {
                Text = "See all findings and ask the AI  ›",
                Dock = DockStyle.Bottom,
                Height = 22,
                LinkColor = Theme.Gold,
                ActiveLinkColor = Theme.Text,
                BackColor = Theme.Card,
                Font = Theme.F(8.5f, FontStyle.Bold),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            // Clicking the link switches to the "coach" page.
            open.Click += (s, e) => Show("coach");
            dCoach.Controls.Add(open);
            dRecent = new CardPanel("Recent trades");
            dashBody.Controls.Add(dRecent);
            dRecentGrid = Grid();
            dRecentGrid.Dock = DockStyle.Fill;
            dRecent.Controls.Add(dRecentGrid);
            string[] cols = { "Closed", "Account", "Symbol", "Side", "Lots", "Net P/L", "R", "Journal" };
            foreach (string c in cols) dRecentGrid.Columns.Add(c, c);
            // A header double-click has RowIndex -1 and is ignored. The row's Tag is read as a
            // Trade and passed to OpenTrade.
            dRecentGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenTrade(dRecentGrid.Rows[e.RowIndex].Tag as Trade, null); };
            dOpen = new CardPanel("Open positions");
            dashBody.Controls.Add(dOpen);
            dOpenGrid = Grid();
            dOpenGrid.Dock = DockStyle.Fill;
            dOpen.Controls.Add(dOpenGrid);
            string[] oc = { "Account", "Symbol", "Side", "Lots", "Floating" };
            foreach (string c in oc) dOpenGrid.Columns.Add(c, c);
            dOpenGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenTrade(dOpenGrid.Rows[e.RowIndex].Tag as Trade, null); };
            // The resize handler and the first LayoutDash call come last, because LayoutDash
            // positions every control created above.
            host.Resize += (s, e) => LayoutDash();
            LayoutDash();
        }

        /// <summary>
        /// Places the KPI tiles in a grid, then three rows of two panels split about 66/34. Finally
        /// it sets dashBody's height to the total so the page can scroll.
        /// </summary>
        void LayoutDash()
        {
            var host = pages["dash"];
            // The usable width leaves room for a vertical scrollbar and is never below 900, so
            // narrow windows scroll sideways instead of squeezing the layout.
            int width = Math.Max(900, host.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
            int gap = 14, y = 0;
            // At width 1500 or more the eight tiles fit in one row; below that they wrap into rows
            // of four. For example, width 1200 gives w = (1200 - 42) / 4 = 289.
            int cols = width >= 1500 ? 8 : 4;
            int w = (width - gap * (cols - 1)) / cols;
            for (int i = 0; i < kpi.Length; i++)
            {
                int r = i / cols, c = i % cols;
                kpi[i].SetBounds(c * (w + gap), r * (92 + gap), w, 92);
            }
            // Rounds the tile row count up and leaves room for each row. With 8 tiles and 4
            // columns, y = 2 * 106 = 212.
            y = (kpi.Length + cols - 1) / cols * (92 + gap);
            // At width 1200, left is 792 and right is 1200 - 792 - 14 = 394.
            int left = (int)(width * 0.66), right = width - left - gap;
            dEquity.SetBounds(0, y, left, 340);
            dQuote.SetBounds(left + gap, y, right, 118);
            // The today card fills the rest of the equity chart's 340 px height under the 118 px
            // quote: 340 - 118 - 14 = 208.
            dToday.SetBounds(left + gap, y + 118 + gap, right, 340 - 118 - gap);
            y += 340 + gap;
            dDaily.SetBounds(0, y, left, 260);
            dCoach.SetBounds(left + gap, y, right, 260);
            y += 260 + gap;
            dRecent.SetBounds(0, y, left, 300);
            dOpen.SetBounds(left + gap, y, right, 300);
            y += 300;
            // Adds a 4 px margin below the last row; the top edge is kept as it is.
            dashBody.SetBounds(0, dashBody.Top, width, y + 4);
        }
        #endregion

    }
}
