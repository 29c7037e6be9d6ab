/*
 * Defines two painted chart panels. Donut keeps only positive slices and sorts them largest first,
 * folding the tail into "Other" when there are more than seven. It then draws wedges clockwise
 * from the top, cuts a centre hole and lists percentages in a legend. HeatGrid shades a 7×24
 * day-by-hour grid by each cell's value relative to the largest absolute value, only where N shows
 * trades. It tracks the hovered cell and prints that cell's details in the header.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTIA
{
    /// <summary>Donut / pie chart.</summary>
    public class Donut : Painted
    {
        public string Title = "";
        public List<Tuple<string, double>> Slices = new List<Tuple<string, double>>();
        /// <summary>
        /// Indexed with i % Pal.Length. At most seven slices survive grouping, so each slice gets a
        /// distinct colour.
        /// </summary>
        public static readonly Color[] Pal =
        {
            Color.FromArgb(212, 175, 55), Color.FromArgb(88, 166, 255), Color.FromArgb(63, 185, 80),
            Color.FromArgb(188, 140, 255), Color.FromArgb(255, 123, 114), Color.FromArgb(57, 197, 207),
            Color.FromArgb(227, 160, 8), Color.FromArgb(139, 148, 158)
        };

        public Donut(string title) { Title = title; Height = 260; }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Frame(g, Title);
            // group everything after the top 6 into "Other" so legends stay readable
            var data = Slices.Where(x => x.Item2 > 0).OrderByDescending(x => x.Item2).ToList();
            // Exactly seven slices are kept as they are. Eight or more become the top six plus
            // "Other", so at most seven remain.
            if (data.Count > 7)
            {
                double rest = data.Skip(6).Sum(x => x.Item2);
                data = data.Take(6).ToList();
                data.Add(Tuple.Create("Other", rest));
            }
            double total = data.Sum(x => x.Item2);
            // An empty list, or one with no positive values, shows a placeholder message instead.
            if (total <= 0) { TxtC(g, "No data yet", Theme.Body, Theme.Dim, Width / 2f, Height / 2f - 8); return; }

            // The diameter is limited so the legend fits to the right. With Height 260 and Width
            // 600, d = min(190, 280) = 190.
            float d = Math.Min(Height - 70, Width / 2f - 20);
            float cx = 20, cy = 44;
            float start = -90f;
            for (int i = 0; i < data.Count; i++)
            {
                float sweep = (float)(360 * data[i].Item2 / total);
                // Drawing sweep - 1 leaves a 1° gap between wedges, and the 0.5° minimum keeps
                // tiny slices visible. start still advances by the full sweep.
                using (var b = new SolidBrush(Pal[i % Pal.Length])) g.FillPie(b, cx, cy, d, d, start, Math.Max(0.5f, sweep - 1));
                start += sweep;
            }
            // A circle 56% of the diameter, inset 22% on each side, is filled with the card colour
            // to form the donut hole.
            using (var b = new SolidBrush(Theme.Card)) g.FillEllipse(b, cx + d * .22f, cy + d * .22f, d * .56f, d * .56f);

            float lx = cx + d + 22, ly = cy + 4;
            for (int i = 0; i < data.Count; i++)
            {
                using (var b = new SolidBrush(Pal[i % Pal.Length])) g.FillRectangle(b, lx, ly + 4, 10, 10);
                string name = data[i].Item1;
                // Long names are cut to 21 characters plus an ellipsis.
                if (name.Length > 22) name = name.Substring(0, 21) + "…";
                Txt(g, name, Theme.Small, Theme.Text, lx + 16, ly);
                TxtR(g, Util.Pct(100 * data[i].Item2 / total), Theme.F(8.5f, FontStyle.Bold), Theme.Dim, Width - 14, ly);
                ly += 22;
            }
        }
    }

    /// <summary>Hour × day-of-week profitability grid.</summary>
    public class HeatGrid : Painted
    {
        public string Title = "";
        /// <summary>
        /// Indexed [row, hour]; the labels in OnPaint treat row 0 as Monday through row 6 as
        /// Sunday.
        /// </summary>
        public double[,] V = new double[7, 24];
        public int[,] N = new int[7, 24];
        private int hr = -1, hc = -1;

        public HeatGrid(string title) { Title = title; Height = 250; }

        private RectangleF G => new RectangleF(52, 44, Width - 68, Height - 74);

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var g = G;
            int col = (int)((e.X - g.X) / (g.Width / 24f));
            int row = (int)((e.Y - g.Y) / (g.Height / 7f));
            // The explicit X/Y checks are needed because the int cast truncates toward zero, so
            // points just left of or above the grid would otherwise map to column or row 0.
            if (e.X < g.X || e.Y < g.Y || col > 23 || row > 6) { col = -1; row = -1; }
            if (col != hc || row != hr) { hc = col; hr = row; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Frame(g, Title);
            var grid = G;
            float cw = grid.Width / 24f, ch = grid.Height / 7f;

            // Starting at 1 avoids dividing by zero when every value is 0.
            double m = 1;
            for (int r = 0; r < 7; r++) for (int c = 0; c < 24; c++) m = Math.Max(m, Math.Abs(V[r, c]));
            string[] days = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };

            for (int r = 0; r < 7; r++)
            {
                Txt(g, days[r], Theme.F(7.5f), Theme.Dim, 14, grid.Y + r * ch + ch / 2 - 7);
                for (int c = 0; c < 24; c++)
                {
                    var rc = new RectangleF(grid.X + c * cw + 1, grid.Y + r * ch + 1, cw - 2, ch - 2);
                    Color col = Theme.Card2;
                    if (N[r, c] > 0)
                    {
                        // Alpha runs from 45 to 235. For example, V = 50 with m = 200 gives 45 +
                        // 47 = 92.
                        int a = 45 + (int)(190 * Math.Min(1.0, Math.Abs(V[r, c]) / m));
                        col = V[r, c] >= 0 ? Color.FromArgb(a, Theme.Green) : Color.FromArgb(a, Theme.Red);
                    }
                    using (var b = new SolidBrush(col)) g.FillRectangle(b, rc);
                    if (r == hr && c == hc) using (var p = new Pen(Theme.Gold)) g.DrawRectangle(p, rc.X, rc.Y, rc.Width, rc.Height);
                }
            }
            // Hour labels appear every third column: 00, 03, …, 21.
            for (int c = 0; c < 24; c += 3)
                Txt(g, c.ToString("00"), Theme.F(7.5f), Theme.Dim, grid.X + c * cw, grid.Bottom + 4);
            if (hr >= 0 && hc >= 0)
                TxtR(g, days[hr] + " " + hc.ToString("00") + ":00   " + N[hr, hc] + " trades   " + Util.Signed(V[hr, hc]),
                     Theme.F(9, FontStyle.Bold), Theme.Text, Width - 16, 11);
        }
    }
}
