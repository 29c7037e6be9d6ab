/*
 * Draws a month as a six-week grid that starts on the Monday on or before the 1st. Each day is
 * shaded green or red from DayPL, with strength relative to the largest absolute daily value. The
 * view also shows trade counts, diary dots, month totals in the header and, in full mode, a weekly
 * summary column. Mouse moves track the hovered day. Clicks either step the month and raise
 * MonthMoved, or select a day and raise DayClicked. Dictionary keys must be midnight dates,
 * because cells are looked up by exact DateTime equality with dates derived from Month.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTIA
{
    /// <summary>Month calendar with a P&amp;L heat-map. Clicking a day selects it.</summary>
    public class CalendarView : Painted
    {
        /// <summary>
        /// Kept as the 1st of a month at midnight; the header totals filter DayPL and Count by its
        /// year and month.
        /// </summary>
        public DateTime Month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        public Dictionary<DateTime, double> DayPL = new Dictionary<DateTime, double>();
        /// <summary>
        /// Counts only add to weekly totals on days that also have a DayPL entry.
        /// </summary>
        public Dictionary<DateTime, int> Count = new Dictionary<DateTime, int>();
        public HashSet<DateTime> DiaryDays = new HashSet<DateTime>();
        public DateTime Selected = DateTime.Today;
        public bool Compact;                 // narrow mode
        public event Action<DateTime> DayClicked;
        public event Action<int> MonthMoved;

        /// <summary>
        /// DateTime.MinValue means no day is hovered; DayAt returns the same value for points
        /// outside the grid.
        /// </summary>
        private DateTime hoverDay = DateTime.MinValue;

        public CalendarView()
        {
            Height = 520;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Recomputed on each access, so both buttons stay anchored to the right edge after a
        /// resize.
        /// </summary>
        private Rectangle PrevBtn => new Rectangle(Width - 92, 8, 34, 28);
        private Rectangle NextBtn => new Rectangle(Width - 50, 8, 34, 28);

        private RectangleF Grid
        {
            get
            {
                float left = 14f, top = 74f;
                // Full mode reserves 110 px on the right for the weekly column. With Width 800,
                // the grid is 662 wide (772 in compact); with Height 520 it is 432 tall, giving 72
                // px rows.
                return new RectangleF(left, top, Width - 28 - (Compact ? 0 : 110), Height - 88);
            }
        }

        private DateTime First
        {
            get
            {
                var f = Month;
                // Shifts Sunday (0) to 6 and Monday (1) to 0. For example, a month starting on a
                // Wednesday (3) gives offset 2, so the grid begins two days earlier.
                int offset = ((int)f.DayOfWeek + 6) % 7;      // weeks start on Monday
                return f.AddDays(-offset);
            }
        }

        private DateTime DayAt(Point pt)
        {
            var g = Grid;
            if (!g.Contains(pt)) return DateTime.MinValue;
            // Truncation maps a point to its cell. The Contains check above keeps col within 0..6
            // and row within 0..5.
            int col = (int)((pt.X - g.X) / (g.Width / 7f));
            int row = (int)((pt.Y - g.Y) / (g.Height / 6f));
            // May return a day from the previous or next month, since the grid always spans 42
            // days.
            return First.AddDays(row * 7 + col);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            DateTime d = DayAt(e.Location);
            // Repaints only when the hovered cell changes, not on every pixel of movement.
            if (d != hoverDay) { hoverDay = d; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            hoverDay = DateTime.MinValue; Invalidate(); base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Button clicks return before the day lookup and base call. The buttons sit at y
            // 8..36, above the grid at 74, so they never overlap a cell.
            if (PrevBtn.Contains(e.Location)) { Month = Month.AddMonths(-1); MonthMoved?.Invoke(-1); Invalidate(); return; }
            if (NextBtn.Contains(e.Location)) { Month = Month.AddMonths(1);  MonthMoved?.Invoke(1);  Invalidate(); return; }
            DateTime d = DayAt(e.Location);
            if (d != DateTime.MinValue)
            {
                Selected = d;
                // Clicking a spill-over day moves the view to that day's month without raising
                // MonthMoved.
                if (d.Month != Month.Month) Month = new DateTime(d.Year, d.Month, 1);
                Invalidate();
                DayClicked?.Invoke(d);
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Frame(g, null);

            // Header
            Txt(g, Month.ToString("MMMM yyyy", Util.Inv), Theme.F(14, FontStyle.Bold), Theme.Text, 16, 10);
            // Days with zero P&L fall in neither the green nor the red count.
            double monthPL = DayPL.Where(kv => kv.Key.Year == Month.Year && kv.Key.Month == Month.Month).Sum(kv => kv.Value);
            int monthTrades = Count.Where(kv => kv.Key.Year == Month.Year && kv.Key.Month == Month.Month).Sum(kv => kv.Value);
            int green = DayPL.Count(kv => kv.Key.Year == Month.Year && kv.Key.Month == Month.Month && kv.Value > 0);
            int red = DayPL.Count(kv => kv.Key.Year == Month.Year && kv.Key.Month == Month.Month && kv.Value < 0);
            Txt(g, $"{Util.Signed(monthPL)}   ·   {monthTrades} trades   ·   {green} green / {red} red days",
                Theme.F(9, FontStyle.Bold), Painted.PL(monthPL), 18, 38);

            // Month nav buttons
            foreach (var b in new[] { PrevBtn, NextBtn })
            {
                using (var path = Theme.Round(b, 6)) { using (var br = new SolidBrush(Theme.Card2)) g.FillPath(br, path); }
                TxtC(g, b == PrevBtn ? "‹" : "›", Theme.F(13, FontStyle.Bold), Theme.Gold, b.X + b.Width / 2f, b.Y + 1);
            }

            var grid = Grid;
            float cellW = grid.Width / 7f, cellH = grid.Height / 6f;

            // Weekday headers
            string[] wd = { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };
            for (int i = 0; i < 7; i++)
                TxtC(g, wd[i], Theme.F(7.5f, FontStyle.Bold), Theme.Dim, grid.X + cellW * i + cellW / 2f, grid.Y - 16);

            // Scaled against every entry in DayPL, not just this month, and floored at 1. An empty
            // dictionary therefore still gives a non-zero divisor.
            double maxAbs = Math.Max(1, DayPL.Values.Select(Math.Abs).DefaultIfEmpty(1).Max());

            for (int row = 0; row < 6; row++)
            {
                // Weekly totals include spill-over days from adjacent months that appear in the
                // row.
                double weekPL = 0; int weekTrades = 0;
                for (int col = 0; col < 7; col++)
                {
                    var d = First.AddDays(row * 7 + col);
                    var r = new RectangleF(grid.X + col * cellW + 3, grid.Y + row * cellH + 3, cellW - 6, cellH - 6);
                    double v; bool has = DayPL.TryGetValue(d, out v);
                    int n;   Count.TryGetValue(d, out n);
                    if (has) { weekPL += v; weekTrades += n; }

                    Color fill = Theme.Card2;
                    if (has && n > 0)
                    {
                        // Alpha runs from 50 to 200. For example, v = -250 with maxAbs 1000 gives
                        // 50 + 37 = 87, drawn as a faint red.
                        int alpha = 50 + (int)(150 * Math.Min(1.0, Math.Abs(v) / maxAbs));
                        fill = v >= 0 ? Color.FromArgb(alpha, Theme.Green) : Color.FromArgb(alpha, Theme.Red);
                    }
                    bool inMonth = d.Month == Month.Month;
                    using (var path = Theme.Round(r, 7))
                    {
                        // Out-of-month cells get a fixed dark fill, so their P&L shading is
                        // hidden.
                        using (var b = new SolidBrush(inMonth ? fill : Color.FromArgb(20, 25, 31))) g.FillPath(b, path);
                        // Selection takes precedence over hover (gold 2 px against dim 1 px).
                        // Today's outline only shows when the day is neither selected nor hovered.
                        if (d == Selected || d == hoverDay)
                            using (var p = new Pen(d == Selected ? Theme.Gold : Theme.Dim, d == Selected ? 2 : 1)) g.DrawPath(p, path);
                        else if (d == DateTime.Today)
                            using (var p = new Pen(Theme.GoldDim, 1)) g.DrawPath(p, path);
                    }

                    Txt(g, d.Day.ToString(), Theme.F(8, FontStyle.Bold),
                        inMonth ? (d == DateTime.Today ? Theme.Gold : Theme.Dim) : Theme.Line, r.X + 6, r.Y + 4);
                    if (DiaryDays.Contains(d))
                        using (var b = new SolidBrush(Theme.Gold)) g.FillEllipse(b, r.Right - 11, r.Y + 7, 6, 6);

                    // Text needs cells taller than 34 px; the trade-count line also needs full
                    // mode and more than 54 px.
                    if (has && n > 0 && r.Height > 34)
                    {
                        TxtC(g, Compact ? LineChart.Short(v) : Util.Signed(v), Theme.F(Compact ? 8 : 9.5f, FontStyle.Bold),
                            inMonth ? Theme.Text : Painted.PL(v), r.X + r.Width / 2f, r.Y + r.Height / 2f - 8);
                        if (!Compact && r.Height > 54)
                            TxtC(g, n + (n == 1 ? " trade" : " trades"), Theme.F(7.5f), inMonth ? Color.FromArgb(220, Theme.Text) : Theme.Dim,
                                r.X + r.Width / 2f, r.Y + r.Height / 2f + 9);
                    }
                }

                // Weekly summary column (full mode only)
                if (!Compact)
                {
                    // The 96 px box starts 12 px past the grid, which fits inside the 110 px
                    // reserved by Grid.
                    float x = grid.Right + 12, y = grid.Y + row * cellH + 3;
                    using (var path = Theme.Round(new RectangleF(x, y, 96, cellH - 6), 7))
                        using (var b = new SolidBrush(Color.FromArgb(18, 22, 28))) g.FillPath(b, path);
                    Txt(g, "WEEK " + (row + 1), Theme.F(7, FontStyle.Bold), Theme.Dim, x + 8, y + 6);
                    if (weekTrades > 0)
                    {
                        Txt(g, Util.Signed(weekPL), Theme.F(9, FontStyle.Bold), Painted.PL(weekPL), x + 8, y + 22);
                        Txt(g, weekTrades + " trades", Theme.F(7.5f), Theme.Dim, x + 8, y + 40);
                    }
                }
            }
        }
    }
}
