/*
 * Fills and colours the trade grid from tRows, writes trades to CSV, and defines the self-painted
 * cards used on the home, accounts and coach pages, along with the form's timer, startup, tray and
 * closing handlers. The grid handlers read tRows by row index and pick the content by column
 * index, so TCols, TradeCell and TradeFormat must keep the same column order. Cards that take a
 * MainForm query it afresh in every OnPaint, so they show current data whenever they are
 * invalidated. Buttons on TodayCard are hit-tested against rectangles stored during the last
 * paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LORVOTIA
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Column headers for the trade grid. Their positions are the indices that TradeCell and
        /// TradeFormat switch on, so inserting or reordering a header needs the same change in both
        /// handlers.
        /// </summary>
        static readonly string[] TCols = { "Closed","Account","Symbol","Side","Lots","Entry","Exit","SL","TP","Net P/L","R","Held","Setup","Tags","Rating","Notes","Source" };

        // ====================================================================
        //  TRADES table
        // ====================================================================
        void TradeCell(object sender, DataGridViewCellValueEventArgs e)
        {
            // Returns early, leaving the cell empty, when the grid asks for a row past the end of
            // tRows.
            if (e.RowIndex >= tRows.Count) return;
            var t = tRows[e.RowIndex];
            // Price format comes from the trade's digit count clamped to 0–5: Digits 3 gives "F3",
            // 7 gives "F5", and -1 gives "F0".
            string f = "F" + Math.Min(5, Math.Max(0, t.Digits));
            switch (e.ColumnIndex)
            {
                // Planned and open trades show the open time with a state prefix. Closed trades
                // show the close-side time and add the two-digit year only when it is not the
                // current year.
                case 0: e.Value = t.IsPlanned ? "PLANNED " + H.DispOpen(t).ToString("dd MMM HH:mm", Util.Inv)
                                 : t.IsOpen ? "OPEN " + H.DispOpen(t).ToString("dd MMM HH:mm", Util.Inv)
                                 : H.Disp(t).ToString(H.Disp(t).Year == DateTime.Today.Year ? "dd MMM HH:mm" : "dd MMM yy HH:mm", Util.Inv); break;
                case 1: e.Value = H.Label(t.Login); break;
                case 2: e.Value = t.Symbol; break;
                case 3: e.Value = t.SideText; break;
                case 4: e.Value = t.Lots.ToString("0.00", Util.Inv); break;
                // Unset prices (zero or below) show as blank, and the exit price is also blank
                // while the trade is not closed.
                case 5: e.Value = t.OpenPrice > 0 ? t.OpenPrice.ToString(f, Util.Inv) : ""; break;
                case 6: e.Value = t.Closed && t.ClosePrice > 0 ? t.ClosePrice.ToString(f, Util.Inv) : ""; break;
                // SL and TP show a dash when they are not set (zero or below).
                case 7: e.Value = t.SL > 0 ? t.SL.ToString(f, Util.Inv) : "—"; break;
                case 8: e.Value = t.TP > 0 ? t.TP.ToString(f, Util.Inv) : "—"; break;
                case 9: e.Value = t.IsPlanned ? "" : Util.Signed(t.Net); break;
                // R uses the default risk setting and is blank when it is NaN or the trade is only
                // planned. The format forces a sign: 1.5 gives "+1.50R" and -0.25 gives "-0.25R".
                case 10: { double r = t.R(S.Settings.DefaultRisk); e.Value = double.IsNaN(r) || t.IsPlanned ? "" : r.ToString("+0.00;-0.00", Util.Inv) + "R"; break; }
                case 11: e.Value = t.Closed ? Util.Dur(t.Minutes) : ""; break;
                case 12: e.Value = t.J.Setup; break;
                // Tags and mistakes are merged into one comma-separated cell, with tags first.
                case 13: e.Value = string.Join(", ", t.J.Tags.Concat(t.J.Mistakes)); break;
                case 14: e.Value = t.J.Rating > 0 ? new string('★', t.J.Rating) : ""; break;
                // Status flags for the notes column: a check mark when journaled, "pic" when there
                // are journal shots or automatic shots, and "plan" when a plan is linked. Trim
                // removes the trailing space when "plan" is absent.
                case 15: e.Value = ((t.Journaled ? "✓ " : "") + (t.J.Shots.Count > 0 || H.AutoShots(t).Any() ? "pic " : "") + (t.LinkedPlan != null ? "plan" : "")).Trim(); break;
                case 16: e.Value = t.IsSample ? "Sample" : t.Source; break;
            }
        }

        /// <summary>
        /// Colours cells, using the same row guard and column indices as TradeCell. Columns with no
        /// matching case keep the grid's default style.
        /// </summary>
        void TradeFormat(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex >= tRows.Count) return;
            var t = tRows[e.RowIndex];
            // Both Net P/L and R are coloured by the sign of Net, not by R itself.
            if (e.ColumnIndex == 9 || e.ColumnIndex == 10) e.CellStyle.ForeColor = Painted.PL(t.Net);
            else if (e.ColumnIndex == 3) e.CellStyle.ForeColor = t.Side > 0 ? Theme.Blue : Color.FromArgb(255, 140, 120);
            else if (e.ColumnIndex == 14) e.CellStyle.ForeColor = Theme.Gold;
            else if (e.ColumnIndex == 15) e.CellStyle.ForeColor = Theme.Green;
            else if (e.ColumnIndex == 0 && (t.IsOpen || t.IsPlanned)) e.CellStyle.ForeColor = t.IsOpen ? Theme.Amber : Theme.Blue;
            else if (e.ColumnIndex == 7 && !t.HasSL && t.Closed) e.CellStyle.ForeColor = Theme.Red;
        }

        /// <summary>
        /// Asks the user for a file path, defaulting to a name that carries today's date.
        /// Cancelling the dialog writes nothing.
        /// </summary>
        public void ExportCsv(List<Trade> list)
        {
            using (var dlg = new SaveFileDialog { Filter = "CSV file|*.csv", FileName = "GALBENO Trade Journal - trades " + DateTime.Today.ToString("yyyy-MM-dd") + ".csv" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // UTF8Encoding(true) writes a byte-order mark, so spreadsheet programs read
                    // non-ASCII symbols, tags and notes as UTF-8. Any write error is caught below
                    // and shown as an error toast instead of being thrown.
                    File.WriteAllText(dlg.FileName, TradesCsv(list), new UTF8Encoding(true));
                    Toast("Exported " + list.Count + " trades to " + Path.GetFileName(dlg.FileName), false);
                }
                catch (Exception ex) { Toast("Export failed: " + ex.Message, true); }
            }
        }

        /// <summary>
        /// Quotes a CSV field only when it holds a comma, quote or line break, and doubles any
        /// inner quotes. For example, say "hi" becomes "say ""hi""". A null input becomes an empty
        /// field.
        /// </summary>
        public static string Csv(string s)
        {
            s = s ?? "";
            if (s.IndexOfAny(new char[] { ',', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Builds the whole CSV in memory: one header row, then one row per trade, each ending in
        /// CRLF. The header has 32 names and each row array has 32 values in the same order, so a
        /// new column must be added to both at the same position.
        /// </summary>
        public string TradesCsv(List<Trade> list)
        {
            var sb = new StringBuilder();
            sb.Append("Account,Login,Source,Ticket,Symbol,Side,Lots,Open time,Open price,Close time,Close price,SL,TP,Commission,Swap,Profit,Net P/L,R,Minutes,MAE,MFE,Magic,Comment,Setup,Tags,Emotions before,Emotions after,Mistakes,Followed plan,Rating,Notes,Lessons\r\n");
            foreach (var t in list)
            {
                // R is computed once per trade and written blank when it is NaN.
                double r = t.R(S.Settings.DefaultRisk);
                // Lists inside one field are joined with "; " so they do not split the row. A
                // trade that is not closed gets "open" or "planned" in the close-time column. Net
                // is rounded to two decimals, and MAE or MFE values below zero are written blank.
                sb.Append(string.Join(",", new[] {
                    Csv(H.Label(t.Login)), Csv(t.Login), Csv(t.Source), Csv(t.Id), Csv(t.Symbol), t.SideText, Util.F(t.Lots),
                    H.DispOpen(t).ToString("yyyy-MM-dd HH:mm:ss", Util.Inv), Util.F(t.OpenPrice),
                    t.Closed ? H.Disp(t).ToString("yyyy-MM-dd HH:mm:ss", Util.Inv) : (t.IsOpen ? "open" : "planned"), Util.F(t.ClosePrice),
                    Util.F(t.SL), Util.F(t.TP), Util.F(t.Commission), Util.F(t.Swap), Util.F(t.Profit),
                    Util.F(Math.Round(t.Net, 2)), double.IsNaN(r) ? "" : r.ToString("0.00", Util.Inv),
                    t.Minutes.ToString("0", Util.Inv), t.MAE >= 0 ? Util.F(t.MAE) : "", t.MFE >= 0 ? Util.F(t.MFE) : "",
                    t.Magic.ToString(Util.Inv), Csv(t.Comment),
                    Csv(t.J.Setup), Csv(string.Join("; ", t.J.Tags)), Csv(string.Join("; ", t.J.EmotionsBefore)), Csv(string.Join("; ", t.J.EmotionsAfter)),
                    Csv(string.Join("; ", t.J.Mistakes)), t.J.FollowedPlan, t.J.Rating > 0 ? t.J.Rating.ToString() : "", Csv(t.J.Notes), Csv(t.J.Lessons)
                })).Append("\r\n");
            }
            // The text is returned rather than written, so the caller chooses the destination and
            // encoding.
            return sb.ToString();
        }

        // ====================================================================
        //  HOME
        // ====================================================================
        public class QuoteCard : Painted
        {
            /// <summary>
            /// Number of clicks since the card was created. Each click moves the quote one step
            /// along the list, and the value resets when a new card is built.
            /// </summary>
            int offset;
            public QuoteCard() { Cursor = Cursors.Hand; }
            protected override void OnClick(EventArgs e) { offset++; Invalidate(); base.OnClick(e); }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics; Frame(g, "Quote of the day");
                // The quote index is the number of days since a fixed reference date plus the
                // click offset, modulo the quote count. The same day therefore shows the same
                // quote until the card is clicked. Each entry holds the text in [0] and the author
                // in [1].
                var q = Coach.Quotes[((int)(DateTime.Today - new DateTime(2024, 1, 1)).TotalDays + offset) % Coach.Quotes.Length];
                // A large, faint opening quote mark is drawn in the top-right corner as
                // decoration, behind the text.
                using (var brush = new SolidBrush(Color.FromArgb(60, Theme.Gold))) g.DrawString("“", Theme.F(40, FontStyle.Bold), brush, Width - 56, -6);
                TextRenderer.DrawText(g, q[0], Theme.F(10.5f, FontStyle.Italic), new Rectangle(16, 34, Width - 40, Height - 58), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                TxtR(g, "— " + q[1], Theme.F(8, FontStyle.Bold), Theme.GoldDim, Width - 16, Height - 24);
            }
        }

        public class TodayCard : Painted
        {
            readonly MainForm f;
            Rectangle btnJ, btnD;
            /// <summary>
            /// Index of the hovered button: 0 for journal, 1 for diary, -1 for none.
            /// </summary>
            int hot = -1;
            public TodayCard(MainForm f) { this.f = f; }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                // Hit-tests against the rectangles stored by the last OnPaint. Before the first
                // paint they are empty, so nothing reacts.
                int h = btnJ.Contains(e.Location) ? 0 : btnD.Contains(e.Location) ? 1 : -1;
                // Repaints only when the hovered button changes, not on every mouse move.
                if (h != hot) { hot = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
                base.OnMouseMove(e);
            }
            protected override void OnMouseClick(MouseEventArgs e)
            {
                if (btnJ.Contains(e.Location)) f.JournalNow();
                // Sets the diary date to today before showing the diary page, so the page opens on
                // today's entry.
                if (btnD.Contains(e.Location)) { f.diaryDate = DateTime.Today; f.Show("diary"); }
                base.OnMouseClick(e);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics; Frame(g, "Today · " + DateTime.Today.ToString("ddd dd MMM", Util.Inv));
                var logins = new HashSet<string>(f.SelLogins());
                // Only closed trades from the selected logins count, and only those whose day, as
                // given by DayOf, is today.
                var today = f.H.All.Where(t => logins.Contains(t.Login) && t.Closed && f.DayOf(t) == DateTime.Today).ToList();
                // Headline P/L is today's closed net plus the floating net of currently open
                // trades. For example, closed -120 and floating -30 show -150.
                double pl = today.Sum(t => t.Net), cur = f.H.All.Where(t => logins.Contains(t.Login) && t.IsOpen).Sum(t => t.Net);
                Txt(g, f.Money(pl + cur), Theme.F(18, FontStyle.Bold), Painted.PL(pl + cur), 14, 34);
                Txt(g, "closed " + Util.Signed(pl) + " · floating " + Util.Signed(cur), Theme.Small, Theme.Dim, 16, 66);
                // A setting of 0 means no limit. Both bars then show a "not set" label and an
                // empty bar instead of dividing by zero.
                double maxT = f.S.Settings.Num("maxTrades", 0), maxL = f.S.Settings.Num("dayLoss", 0);
                float y = 90, w = Width - 32;
                Bar(g, 16, y, w, "Trades " + today.Count + (maxT > 0 ? " of " + maxT : "  (no cap set)"), maxT > 0 ? today.Count / maxT : 0); y += 34;
                // Only a loss fills the bar, and profit clamps it to zero. Using the -150 example
                // with a 300 limit gives 0.5, which draws green.
                double lossNow = Math.Max(0, -(pl + cur));
                Bar(g, 16, y, w, maxL > 0 ? "Daily loss " + Util.Money(lossNow) + " of " + Util.Money(maxL) : "Daily loss limit not set (Goals & Rules)", maxL > 0 ? lossNow / maxL : 0); 
                int unj = f.UnjournaledRecent().Count;
                // Button rectangles are recalculated on every paint so they follow resizing. The
                // mouse handlers rely on these stored values.
                btnJ = new Rectangle(14, Height - 46, (Width - 40) / 2, 32);
                btnD = new Rectangle(btnJ.Right + 12, Height - 46, (Width - 40) / 2, 32);
                Btn(g, btnJ, unj > 0 ? "JOURNAL NOW (" + unj + ")" : "ALL JOURNALED ✓", hot == 0, unj > 0);
                Btn(g, btnD, f.S.Diary.ContainsKey(DateTime.Today) ? "TODAY'S DIARY ✓" : "WRITE TODAY'S PLAN", hot == 1, false);
            }
            /// <summary>
            /// Draws a label above a thin rounded track, filled by frac after clamping it to 0–1.
            /// Fill colour is green below 0.6, amber below 0.9, and red from there on. For example,
            /// 3 trades with a cap of 5 gives 0.6, which draws amber.
            /// </summary>
            void Bar(Graphics g, float x, float y, float w, string label, double frac)
            {
                Txt(g, label, Theme.Small, Theme.Text, x, y);
                var r = new RectangleF(x, y + 18, w, 6);
                using (var bg = Theme.Round(r, 3)) using (var b = new SolidBrush(Theme.Line)) g.FillPath(b, bg);
                frac = Math.Max(0, Math.Min(1, frac));
                // Fractions of 0.005 or less draw no fill, which avoids a sliver-thin rounded
                // shape.
                if (frac > 0.005)
                {
                    var c = frac < 0.6 ? Theme.Green : frac < 0.9 ? Theme.Amber : Theme.Red;
                    using (var fg = Theme.Round(new RectangleF(x, y + 18, (float)(w * frac), 6), 3)) using (var b = new SolidBrush(c)) g.FillPath(b, fg);
                }
            }
            /// <summary>
            /// Primary buttons are gold with dark text, and the others use the card colour. Both
            /// kinds lighten when hot. Only the journal button is primary, and only while there are
            /// trades left to journal.
            /// </summary>
            void Btn(Graphics g, Rectangle r, string t, bool hot, bool primary)
            {
                using (var pth = Theme.Round(r, 8))
                using (var b = new SolidBrush(primary ? (hot ? Color.FromArgb(232, 196, 80) : Theme.Gold) : (hot ? Color.FromArgb(45, 52, 63) : Theme.Card2)))
                using (var pen = new Pen(primary ? Theme.Gold : Theme.Line))
                { g.FillPath(b, pth); g.DrawPath(pen, pth); }
                TextRenderer.DrawText(g, t, Theme.F(8.5f, FontStyle.Bold), r, primary ? Color.FromArgb(20, 16, 4) : Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
        }

        public class MiniInsight : Painted
        {
            /// <summary>
            /// The insight shown, set once by the constructor.
            /// </summary>
            readonly Insight I;
            public MiniInsight(Insight i) { I = i; Height = 58; BackColor = Theme.Card; }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(Theme.Card)) g.FillRectangle(b, ClientRectangle);
                // The dot's colour comes from InsightCard.Col for the insight's level, matching
                // the full-size insight cards.
                var c = InsightCard.Col(I.Level); using (var b = new SolidBrush(c)) g.FillEllipse(b, 2, 6, 9, 9);
                Txt(g, I.Title, Theme.F(9.5f, FontStyle.Bold), Theme.Text, 18, 1);
                TextRenderer.DrawText(g, I.Detail, Theme.Small, new Rectangle(18, 20, Width - 20, Height - 20), Theme.Dim, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
            }
        }

        // ====================================================================
        //  ACCOUNTS page
        // ====================================================================
        public class PropState
        {
            /// <summary>
            /// Holds the figures AccountTile reads from Prop. DailyUsed, MaxUsed and Target are
            /// used as fractions where 1 means the whole limit or target, while Equity, Balance,
            /// Days and BestDayShare are shown directly.
            /// </summary>
            public double Start, Balance, Equity, DayStart, Peak, DailyUsed, MaxUsed, Target, BestDayShare;
            public int Days;
        }

        public class AccountTile : Painted
        {
            /// <summary>
            /// Account login this tile shows. It filters trades, metadata and prop state on every
            /// paint.
            /// </summary>
            public string Login;
            readonly MainForm f;
            public AccountTile(MainForm f, string login) { this.f = f; Login = login; Cursor = Cursors.Hand; }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics; Frame(g, null);
                // info stays null when the account has no live record. The tile then shows
                // "MANUAL" or the looked-up platform, leaves out the demo/live pill and server,
                // and uses a "manual / imported" footer.
                AcctInfo info; f.H.Accts.TryGetValue(Login, out info);
                var m = f.S.Meta(Login);
                var trades = f.SelClosed.Where(t => t.Login == Login).ToList();
                // Statistics are recomputed on every paint from this login's closed trades in the
                // selected period.
                var st = Stats.Compute(trades, f.DayOf, f.H.StartFor(trades), f.H.OpsFor(new[] { Login }), f.S.Settings.DefaultRisk);
                var ps = f.Prop(Login);

                float x = 16, y = 14;
                // Platform label: first the account record, then the H.Plat lookup when it is
                // non-empty, and finally "MANUAL".
                string plat = info != null ? info.Platform : (f.H.Plat(Login) != "" ? f.H.Plat(Login) : "MANUAL");
                // Pills run left to right, and xr moves past each one by its measured width plus a
                // 6-pixel gap.
                Theme.Pill(g, plat, Theme.F(7.5f, FontStyle.Bold), Theme.Bg, Theme.Dim, x, y); float xr = x + Theme.PillWidth(g, plat, Theme.F(7.5f, FontStyle.Bold)) + 6;
                if (info != null) { string tp = info.Demo ? "DEMO" : "LIVE"; Theme.Pill(g, tp, Theme.F(7.5f, FontStyle.Bold), Theme.Bg, info.Demo ? Theme.Blue : Theme.Gold, xr, y); xr += Theme.PillWidth(g, tp, Theme.F(7.5f, FontStyle.Bold)) + 6; }
                if (m.HasProp) Theme.Pill(g, m.Preset.ToUpperInvariant(), Theme.F(7.5f, FontStyle.Bold), Theme.Bg, Theme.Amber, xr, y);
                string online = info == null ? "" : (info.Online ? "● EA ONLINE" : "● EA OFFLINE");
                TxtR(g, online, Theme.F(8, FontStyle.Bold), info != null && info.Online ? Theme.Green : Theme.Dim, Width - 16, y);
                y += 26;
                Txt(g, Trunc(f.H.Label(Login), 34), Theme.F(11, FontStyle.Bold), m.Nickname != "" ? Theme.Gold : Theme.Text, x, y); y += 21;
                Txt(g, "#" + Login + (info != null ? "  ·  " + Trunc(info.Server, 28) : ""), Theme.Small, Theme.Dim, x, y); y += 24;
                string cur = info != null ? " " + info.Currency : "";
                Txt(g, Util.Money(ps.Equity) + cur, Theme.F(18, FontStyle.Bold), Theme.Text, x - 2, y);
                TxtR(g, "balance " + Util.Money(ps.Balance), Theme.Small, Theme.Dim, Width - 16, y + 12);
                y += 40;
                string[] lab = { "NET (" + f.PeriodName.ToUpperInvariant() + ")", "WIN RATE", "PROFIT FACTOR", "MAX DD" };
                // Without closed trades the ratio columns show a dash. A profit factor of 99 or
                // more shows as infinity.
                string[] val = { Util.Signed(st.Net), st.N > 0 ? Util.Pct(st.WinRate) : "–", st.N > 0 ? (st.PF >= 99 ? "∞" : st.PF.ToString("0.00", Util.Inv)) : "–", st.N > 0 ? Util.Pct(st.MaxDDPct) : "–" };
                Color[] col = { Painted.PL(st.Net), Theme.Text, st.PF >= 1 ? Theme.Green : (st.N > 0 ? Theme.Red : Theme.Dim), Theme.Text };
                // The four statistic columns split the inner width evenly, 32 pixels less than the
                // tile width.
                float w = (Width - 32) / 4f;
                for (int i = 0; i < 4; i++)
                {
                    Txt(g, lab[i], Theme.F(6.8f, FontStyle.Bold), Theme.Dim, x + i * w, y);
                    Txt(g, val[i], Theme.F(9.5f, FontStyle.Bold), col[i], x + i * w, y + 13);
                }
                y += 42;
                if (m.HasProp)
                {
                    float ww = Width - 32;
                    // Loss bars count as danger bars. A limit of zero or less shows "not set" with
                    // no fill.
                    Bar(g, x, y, ww / 2 - 8, "Daily loss", ps.DailyUsed, m.DailyLossPct > 0, true);
                    Bar(g, x + ww / 2 + 8, y, ww / 2 - 8, "Max loss" + (m.Trailing ? " (trailing)" : ""), ps.MaxUsed, m.MaxLossPct > 0, true);
                    y += 36;
                    Bar(g, x, y, ww / 2 - 8, "Profit target", ps.Target, m.TargetPct > 0, false);
                    // The trading-days text turns green once the minimum is met. That is always
                    // the case when no minimum is set, because MinDays is then 0.
                    Txt(g, "Trading days " + ps.Days + (m.MinDays > 0 ? " / " + m.MinDays : ""), Theme.Small, ps.Days >= m.MinDays ? Theme.Green : Theme.Text, x + ww / 2 + 8, y);
                    // The best-day share is shown only when a consistency limit exists, and turns
                    // red when it goes over that limit.
                    if (m.ConsistencyPct > 0) Txt(g, "Best day " + Util.Pct(ps.BestDayShare) + " (max " + Util.Pct(m.ConsistencyPct) + ")", Theme.Small, ps.BestDayShare > m.ConsistencyPct ? Theme.Red : Theme.Dim, x + ww / 2 + 8, y + 16);
                    y += 40;
                }
                else
                {
                    Txt(g, "No prop-firm limits set. Click to add your firm's daily loss, max loss and target.", Theme.Small, Theme.Dim, x, y + 8);
                    y += 76;
                }
                using (var pen = new Pen(Theme.Line)) g.DrawLine(pen, 16, Height - 38, Width - 16, Height - 38);
                string foot = st.N + " trades in period  ·  " + (info != null ? info.OpenCount + " open  ·  floating " + Util.Signed(info.Floating) : "manual / imported");
                Txt(g, foot, Theme.Small, Theme.Dim, x, Height - 30);
                TxtR(g, "EDIT ›", Theme.F(8, FontStyle.Bold), Theme.Gold, Width - 16, Height - 30);
            }

            /// <summary>
            /// For danger bars the fill turns amber at 0.5 and red at 0.8. For example, a DailyUsed
            /// of 0.65 reads "65% used" with an amber fill. For target bars the fill stays gold
            /// until the target is reached (1 or more), then turns green.
            /// </summary>
            void Bar(Graphics g, float x, float y, float w, string label, double frac, bool on, bool danger)
            {
                Txt(g, label, Theme.Small, Theme.Dim, x, y);
                // The percentage comes from the unclamped fraction, so a breach can read above
                // 100% while the bar stays full.
                string right = on ? Util.Pct(frac * 100) + (danger ? " used" : "") : "not set";
                TxtR(g, right, Theme.Small, Theme.Text, x + w, y);
                var r = new RectangleF(x, y + 18, w, 6);
                using (var bg = Theme.Round(r, 3)) using (var b = new SolidBrush(Theme.Line)) g.FillPath(b, bg);
                double fr = Math.Max(0, Math.Min(1, frac));
                if (on && fr > 0.005)
                {
                    Color c = danger ? (fr < 0.5 ? Theme.Green : fr < 0.8 ? Theme.Amber : Theme.Red) : (fr >= 1 ? Theme.Green : Theme.Gold);
                    using (var fg = Theme.Round(new RectangleF(x, y + 18, (float)(w * fr), 6), 3)) using (var b = new SolidBrush(c)) g.FillPath(b, fg);
                }
            }
        }

        // ====================================================================
        //  COACH page header
        // ====================================================================
        public class CoachHead : Painted
        {
            readonly MainForm f;
            public CoachHead(MainForm f) { this.f = f; }
            protected override void OnPaint(PaintEventArgs e)
            {
                // The header names the selected account, or "all accounts" when AcctKey is empty,
                // followed by the period.
                var g = e.Graphics; Frame(g, "Coach summary · " + (f.AcctKey == "" ? "all accounts" : f.H.Label(f.AcctKey)) + " · " + f.PeriodName.ToLowerInvariant());
                TextRenderer.DrawText(g, Coach.Summary(f.Ins, f.St), Theme.F(10.5f), new Rectangle(16, 36, Width - 32, 54), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                // Counts insights whose Level is exactly "bad", "warn" or "good". Any other level
                // is left out of all three pills.
                int bad = f.Ins.Count(i => i.Level == "bad"), warn = f.Ins.Count(i => i.Level == "warn"), good = f.Ins.Count(i => i.Level == "good");
                float x = 16;
                foreach (var pill in new[] { Tuple.Create(bad + " TO FIX", Theme.Red), Tuple.Create(warn + " TO WATCH", Theme.Amber), Tuple.Create(good + " STRENGTHS", Theme.Green) })
                {
                    Theme.Pill(g, pill.Item1, Theme.F(8, FontStyle.Bold), Theme.Bg, pill.Item2, x, 96); x += Theme.PillWidth(g, pill.Item1, Theme.F(8, FontStyle.Bold)) + 8;
                }
                var q = Coach.QuoteOfDay(DateTime.Today);
                TextRenderer.DrawText(g, "“" + q[0] + "” — " + q[1], Theme.F(8.5f, FontStyle.Italic), new Rectangle(16, 122, Width - 32, 22), Theme.GoldDim, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>
        /// Forwards each timer tick to OnTick.
        /// </summary>
        void TimerTick(object s, EventArgs e) { OnTick(); }

        /// <summary>
        /// Startup order matters: terminals are scanned and polled before the history is built and
        /// stats are recomputed, so the first tick sees fresh data. The history present at start
        /// is taken in as seen, so the first trade that closes afterwards is announced.
        /// </summary>
        void StartUp(object s, EventArgs e) { RescanTerminals(true); H.Poll(); H.Build(); NotifyNewTrades(); Recompute(true); OnTick(); Backup.AutoDaily();
            // The LORVOTIA_PAGE environment variable can open a named page at startup; unknown
            // names are ignored.
            string env = Environment.GetEnvironmentVariable("LORVOTIA_PAGE"); if (!string.IsNullOrEmpty(env) && pages.ContainsKey(env)) Show(env);
            // The welcome screen appears only on a first run: no terminal logins, no manual
            // trades, and the welcomed flag not yet set.
            if (H.Logins().Count == 0 && S.Manual.Count == 0 && !S.Settings.Flag("welcomed", false)) Welcome(); }

        /// <summary>
        /// Hides to the tray only when minimized with the tray setting on. It is skipped while
        /// restoring is true, so bringing the window back does not hide it again.
        /// </summary>
        void HideToTray(object s, EventArgs e) { if (!restoring && WindowState == FormWindowState.Minimized && S.Settings.Flag("tray", false)) { Hide(); tray.Visible = true; } }

        /// <summary>
        /// Each step has its own catch, so a failed diary save still lets the tray icon be hidden
        /// and disposed. No exception can block the form from closing.
        /// </summary>
        void ShutDown(object s, FormClosingEventArgs e) { try { if (diaryDirty) SaveDiary(); } catch { } try { tray.Visible = false; tray.Dispose(); } catch { } }

        /// <summary>
        /// ToString returns Text, so list controls display Text while Key is kept for lookups.
        /// </summary>
        public class Item { public string Key, Text; public Item(string k, string t) { Key = k; Text = t; } public override string ToString() { return Text; } }
    }
}
