/*
 * Fills the dashboard and calendar pages of the main form from the currently selected trades.
 * RefreshDashboard rewrites the eight KPI tiles on every call. It rebuilds the equity chart, daily
 * bars, coach insights and recent-trades grid only when a signature of the selection and H.Version
 * changes, and rebuilds the open-positions grid only when the open trades or their profits change.
 * BuildCalendar creates the calendar page once; RefreshCalendar then feeds per-day totals to the
 * CalendarView and calls ShowDay, which also runs on a day click. Grid rows keep their Trade in
 * Tag so the handlers can open it with a queue of its neighbours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTIA {
    public partial class MainForm : Form {
        /// <summary>
        /// The KPI text is cheap and is written every call, while the charts and grids sit behind
        /// signature checks so repeated refreshes with unchanged data skip the rebuild.
        /// </summary>
        void RefreshDashboard() {
            string ccy = Ccy;
            int open = Sel.Count(t => t.IsOpen);
            // KPIs
            Stats s = St;
            // An empty period (N == 0) shows the period name in place of a return percentage.
            kpi[0].Set(Money(s.Net), Painted.PL(s.Net), s.N == 0 ? PeriodName : Util.Pct(s.ReturnPct) + " return · " + PeriodName.ToLowerInvariant());
            // The colour tests run in order, so a win rate of 50 or more is green before the empty
            // case is checked; an empty period is otherwise dim and anything else amber.
            kpi[1].Set(s.N == 0 ? "–" : Util.Pct(s.WinRate), s.WinRate >= 50 ? Theme.Green : s.N == 0 ? Theme.Dim : Theme.Amber, s.Wins + " won · " + s.Losses + " lost");
            // A profit factor of 99 or more is shown as infinity; it is green from 1.3, amber from
            // 1 up to 1.3 (for example 1.1), dim when empty, otherwise red.
            kpi[2].Set(s.N == 0 ? "–" : s.PF >= 99 ? "∞" : s.PF.ToString("0.00", Util.Inv), s.PF >= 1.3 ? Theme.Green : s.PF >= 1 ? Theme.Amber : s.N == 0 ? Theme.Dim : Theme.Red, "break-even win rate " + Util.Pct(s.BreakEvenWinRate));
            // The average R is shown only when at least one trade produced an R value (RCount >
            // 0).
            kpi[3].Set(s.N == 0 ? "–" : Money(s.Expectancy), Painted.PL(s.Expectancy), s.RCount > 0 ? "avg " + s.AvgR.ToString("+0.00;-0.00", Util.Inv) + "R per trade" : "per trade");
            // Drawdown is red above 10% of balance and amber above 5%; for example 7% is amber.
            kpi[4].Set(s.N == 0 ? "–" : "−" + Util.Money(s.MaxDD), s.MaxDDPct > 10 ? Theme.Red : s.MaxDDPct > 5 ? Theme.Amber : Theme.Text, Util.Pct(s.MaxDDPct) + " of balance");
            // Sharpe needs at least two trades, and a Sortino of 99 or more is shown as infinity.
            kpi[5].Set(s.N < 2 ? "–" : s.Sharpe.ToString("0.00", Util.Inv), s.Sharpe >= 1 ? Theme.Green : s.Sharpe > 0 ? Theme.Amber : s.N < 2 ? Theme.Dim : Theme.Red, "Sortino " + (s.Sortino >= 99 ? "∞" : s.Sortino.ToString("0.00", Util.Inv)) + " · Calmar " + s.Calmar.ToString("0.0", Util.Inv));
            // The open count comes from the selection, not from Stats.
            kpi[6].Set(s.N.ToString("N0", Util.Inv), Theme.Text, open + " open · " + s.TradingDays + " trading days");
            kpi[7].Set(s.N == 0 ? "–" : Util.Money(s.AvgWin) + " / " + Util.Money(s.AvgLoss), Theme.Text, "payoff " + s.Payoff.ToString("0.00", Util.Inv) + " · best " + Util.Signed(s.BestTrade));

            // The currency suffix is added only when Ccy is non-empty.
            dEquity.Title = "Equity curve - closed P/L" + (ccy == "" ? "" : " (" + ccy + ")");
            // A change to either the selection signature or H.Version forces a rebuild; dashSig
            // holds the signature last built.
            string sig = selSig + "|" + H.Version;
            if (sig != dashSig) {
                dashSig = sig;
                dEquity.SetData(s.Curve.Select(c => Tuple.Create(H.Disp(c.Item1, ""), c.Item2)).ToList());
                // Reverse, Take, Reverse keeps the last 30 entries in their original order; with
                // 45 entries it keeps entries 16 to 45.
                var lastDays = s.Daily.Reverse().Take(30).Reverse().ToList();
                dDaily.Title = "Daily P/L - last " + lastDays.Count + " trading days";
                // The tooltip indexes DailyCount with each Daily key, so every key in Daily must
                // also exist in DailyCount.
                dDaily.SetData(lastDays.Select(d => d.Key.ToString("dd/MM", Util.Inv)), lastDays.Select(d => d.Value),
                    lastDays.Select(d => d.Key.ToString("ddd dd MMM", Util.Inv) + " · " + s.DailyCount[d.Key] + " trades"));
                // coach
                dCoachList.SuspendLayout();
                // The controls are copied to a list first because removing them from the live
                // collection while enumerating it would fail; each removed control is disposed.
                foreach (Control c in dCoachList.Controls.Cast<Control>().ToList()) { dCoachList.Controls.Remove(c); c.Dispose(); }
                int y = 0;
                // Up to three insights are stacked top to bottom, each 6 px below the previous one
                // and at least 100 px wide.
                foreach (Insight i in Ins.Take(3)) {
                    var mi = new MiniInsight(i) { Location = new Point(0, y), Width = Math.Max(100, dCoachList.Width), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                    dCoachList.Controls.Add(mi); y += mi.Height + 6;
                }
                dCoachList.ResumeLayout();
                // recent grid
                dRecentGrid.Rows.Clear();
                // SelClosed is reversed before taking 30, so its last 30 items are listed first.
                foreach (Trade t in SelClosed.AsEnumerable().Reverse().Take(30)) {
                    // R is computed with the default risk setting; a NaN result leaves the cell
                    // blank.
                    double R = t.R(S.Settings.DefaultRisk);
                    int idx = dRecentGrid.Rows.Add(H.Disp(t).ToString("dd MMM HH:mm", Util.Inv), H.Label(t.Login), t.Symbol, t.SideText, t.Lots.ToString("0.00", Util.Inv), Util.Signed(t.Net),
                        double.IsNaN(R) ? "" : R.ToString("+0.0;-0.0", Util.Inv) + "R", t.Journaled ? "✓" : "add notes");
                    dRecentGrid.Rows[idx].Tag = t;
                    dRecentGrid.Rows[idx].Cells[5].Style.ForeColor = Painted.PL(t.Net);
                    dRecentGrid.Rows[idx].Cells[7].Style.ForeColor = t.Journaled ? Theme.Green : Theme.GoldDim;
                }
                // Fill weights are set again after every rebuild; columns 2, 5 and 7 keep their
                // default weight.
                dRecentGrid.Columns[0].FillWeight = 130; dRecentGrid.Columns[1].FillWeight = 140; dRecentGrid.Columns[3].FillWeight = 60; dRecentGrid.Columns[4].FillWeight = 55; dRecentGrid.Columns[6].FillWeight = 60;
            }
            // open positions grid (live)
            List<Trade> openList = Sel.Where(t => t.IsOpen).OrderBy(t => t.OpenUtc).ToList();
            // The signature joins each open trade's key with its profit, so a profit change
            // redraws the grid and an unchanged set skips it; the grid's Tag holds the last
            // signature.
            string lsig = string.Join("|", openList.Select(t => t.Key + t.Profit.ToString(Util.Inv)));
            if ((string)dOpenGrid.Tag != lsig) {
                dOpenGrid.Tag = lsig; dOpenGrid.Rows.Clear();
                foreach (Trade t in openList) {
                    int idx = dOpenGrid.Rows.Add(H.Label(t.Login), t.Symbol, t.SideText, t.Lots.ToString("0.00", Util.Inv), Util.Signed(t.Net));
                    dOpenGrid.Rows[idx].Tag = t;
                    dOpenGrid.Rows[idx].Cells[4].Style.ForeColor = Painted.PL(t.Net);
                }
                dOpen.Title = "Open positions" + (openList.Count > 0 ? "  ·  " + Util.Signed(openList.Sum(t => t.Net)) + " floating" : "  ·  none");
                dOpen.Invalidate();
            }
            // The today panel repaints on every call, whether or not anything else changed.
            dToday.Invalidate();
        }

        /// <summary>
        /// Opens the first unjournaled recent trade with the whole list as the queue, or shows a
        /// toast when the list is empty.
        /// </summary>
        public void JournalNow() {
            List<Trade> q = UnjournaledRecent();
            if (q.Count == 0) { Toast("Every trade from the last 7 days has notes. Nice work.", false); return; }
            OpenTrade(q[0], q); // queue = unjournaled recent
        }

        // ---------------- calendar ----------------
        void BuildCalendar() {
            var pg = NewPage("cal", false);
            var side = new CardPanel("") { Dock = DockStyle.Right, Width = 380 };
            var spacer = new Panel { Dock = DockStyle.Right, Width = 14, BackColor = Theme.Bg };
            cDayTitle = Lbl("", Theme.H2, Theme.Text, 16, 14);
            cDayPl = Lbl("", Theme.F(10, FontStyle.Bold), Theme.Dim, 16, 42);
            cDayGrid = Grid();
            cDayGrid.Location = new Point(14, 74); cDayGrid.Size = new Size(350, 300);
            cDayGrid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            foreach (string h in new[] { "Time", "Symbol", "Side", "Net", "Notes" }) cDayGrid.Columns.Add(h, h);
            // Clicks on the header row (index -1) are ignored; otherwise the clicked trade opens
            // with all of the day's trades as its queue.
            cDayGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenTrade(cDayGrid.Rows[e.RowIndex].Tag as Trade, cDayGrid.Rows.Cast<DataGridViewRow>().Select(r => (Trade)r.Tag).ToList()); };

            var diaryLbl = Lbl("DIARY", Theme.F(8.5f, FontStyle.Bold), Theme.Gold, 16, 388);
            cDiary = new Label { Location = new Point(16, 410), Size = new Size(348, 150), ForeColor = Theme.Text, Font = Theme.Body, UseMnemonic = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // diaryDate is set to the selected calendar day before switching, so the diary opens
            // on that day.
            var b = BButton.Primary("OPEN DIARY", 160); b.Location = new Point(16, 570); b.Click += (s, e) => { diaryDate = cal.Selected; Show("diary"); };
            var jb = new BButton("JOURNAL THESE", 160); jb.Location = new Point(186, 570); jb.Click += (s, e) => {
                var q = cDayGrid.Rows.Cast<DataGridViewRow>().Select(r => (Trade)r.Tag).ToList();
                // Nothing happens when the day has no trades.
                if (q.Count > 0) OpenTrade(q[0], q);
            };
            side.Controls.AddRange(new Control[] { cDayTitle, cDayPl, cDayGrid, diaryLbl, cDiary, b, jb });

            cal = new CalendarView { Dock = DockStyle.Fill };
            cal.DayClicked += d => ShowDay(d);
            // The fill control is added first, so the right-docked side panel and spacer take
            // their widths and the calendar fills what remains.
            pg.Controls.Add(cal); pg.Controls.Add(spacer); pg.Controls.Add(side);
        }
        void RefreshCalendar() {
            // Both dictionaries use the DayOf key, so a day's net total and its count always line
            // up.
            cal.DayPL = SelClosed.GroupBy(t => DayOf(t)).ToDictionary(g => g.Key, g => g.Sum(t => t.Net));
            cal.Count = SelClosed.GroupBy(t => DayOf(t)).ToDictionary(g => g.Key, g => g.Count());
            // Only diary entries with content mark a day.
            cal.DiaryDays = new HashSet<DateTime>(S.Diary.Values.Where(d => d.HasContent).Select(d => d.Date));
            cal.Invalidate();
            // Re-shows the selected day so the side panel matches the new data.
            ShowDay(cal.Selected);
        }
        void ShowDay(DateTime d) {
            cDayTitle.Text = d.ToString("dddd d MMMM yyyy", Util.Inv);
            // A trade matches only when DayOf equals d exactly, so d must be in the same form
            // DayOf returns; trades are listed by close time.
            var day = SelClosed.Where(t => DayOf(t) == d).OrderBy(t => t.CloseUtc).ToList();
            double p = day.Sum(t => t.Net);
            // Winners count only Net > 0, so break-even trades are not counted as winners.
            cDayPl.Text = day.Count == 0 ? "No trades" : Money(p) + "   ·   " + day.Count + " trades   ·   " + day.Count(t => t.Net > 0) + " winners";
            cDayPl.ForeColor = day.Count == 0 ? Theme.Dim : Painted.PL(p);
            cDayGrid.Rows.Clear();
            foreach (Trade t in day) {
                int i = cDayGrid.Rows.Add(H.Disp(t).ToString("HH:mm", Util.Inv), t.Symbol, t.SideText, Util.Signed(t.Net), t.Journaled ? "✓" : "");
                cDayGrid.Rows[i].Tag = t;
                cDayGrid.Rows[i].Cells[3].Style.ForeColor = Painted.PL(t.Net);
                cDayGrid.Rows[i].Cells[4].Style.ForeColor = Theme.Green;
            }
            DiaryEntry de;
            if (S.Diary.TryGetValue(d, out de) && de.HasContent) {
                var bits = new List<string>();
                // Sleep is shown only alongside a mood above zero.
                if (de.Mood > 0) bits.Add("Mood " + de.Mood + "/5" + (de.Sleep > 0 ? " · slept " + Util.F(de.Sleep) + "h" : ""));
                if (de.Plan.Trim() != "") bits.Add("Plan: " + Short(de.Plan, 150));
                if (de.Review.Trim() != "") bits.Add("Review: " + Short(de.Review, 200));
                if (de.Lessons.Trim() != "") bits.Add("Lesson: " + Short(de.Lessons, 120));
                cDiary.Text = string.Join("\n\n", bits);
                cDiary.ForeColor = Theme.Text;
            } else { cDiary.Text = "Nothing written for this day yet."; cDiary.ForeColor = Theme.Dim; }
        }
        /// <summary>
        /// Treats null as empty, flattens line breaks and trims; text longer than n becomes n-1
        /// characters plus an ellipsis, so n = 5 turns "abcdefg" into "abcd…".
        /// </summary>
        static string Short(string s, int n) { s = (s ?? "").Replace("\r", "").Replace("\n", " ").Trim(); return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }
    }
}
