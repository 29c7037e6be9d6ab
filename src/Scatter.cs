/*
 * Draws a scatter plot of the (x, y) pairs in P inside an inset plot area, with a dashed line at y
 * = 0, two axes, min/max value labels and the two axis labels. Points are scaled linearly from
 * their data range into the plot rectangle. The y range is stretched so it always contains zero.
 * With fewer than three points a placeholder message is drawn instead of the chart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTIA
{
    /// <summary>Scatter of x vs y with a zero line.</summary>
    public class Scatter : Painted
    {
        public string Title = "";
        public string XLabel = "", YLabel = "";
        public List<Tuple<double, double>> P = new List<Tuple<double, double>>();
        public Scatter(string title) { Title = title; Height = 280; }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Frame(g, Title);
            // Plot area leaves 60 px on the left for y labels, 44 px on top, 20 px on the right
            // and 38 px at the bottom for x labels.
            RectangleF pr = new RectangleF(60, 44, Width - 80, Height - 82);
            if (P.Count < 3) { TxtC(g, "Not enough data yet", Theme.Body, Theme.Dim, Width / 2f, Height / 2f - 8); return; }
            double x0 = P.Min(t => t.Item1), x1 = P.Max(t => t.Item1);
            // Including 0 in the y range keeps the zero line inside the plot: y values 2..5 give
            // y0 = 0 and y1 = 5, so Y(0) lands on pr.Bottom.
            double y0 = Math.Min(0, P.Min(t => t.Item2)), y1 = Math.Max(0, P.Max(t => t.Item2));
            // A zero-width range would make X and Y divide by zero; widening it by 1 maps every
            // point to the left (or bottom) edge instead.
            if (x1 - x0 < 1e-9) x1 = x0 + 1;
            if (y1 - y0 < 1e-9) y1 = y0 + 1;
            Func<double, float> X = v => pr.X + (float)((v - x0) / (x1 - x0)) * pr.Width;
            Func<double, float> Y = v => pr.Bottom - (float)((v - y0) / (y1 - y0)) * pr.Height;
            using (var dash = new Pen(Theme.Line) { DashStyle = DashStyle.Dash })
                g.DrawLine(dash, pr.X, Y(0), pr.Right, Y(0));
            using (var axis = new Pen(Theme.Line))
            {
                g.DrawLine(axis, pr.X, pr.Y, pr.X, pr.Bottom);
                g.DrawLine(axis, pr.X, pr.Bottom, pr.Right, pr.Bottom);
            }
            foreach (var t in P)
            {
                // Points at or above zero are green and points below are red, at alpha 170 so
                // overlapping dots stay visible.
                using (var dot = new SolidBrush(Color.FromArgb(170, t.Item2 >= 0 ? Theme.Green : Theme.Red)))
                    g.FillEllipse(dot, X(t.Item1) - 3, Y(t.Item2) - 3, 6, 6);
            }
            TxtR(g, LineChart.Short(y1), Theme.F(7.5f), Theme.Dim, pr.X - 6, pr.Y - 6);
            TxtR(g, LineChart.Short(y0), Theme.F(7.5f), Theme.Dim, pr.X - 6, pr.Bottom - 8);
            Txt(g, LineChart.Short(x0), Theme.F(7.5f), Theme.Dim, pr.X, pr.Bottom + 4);
            TxtR(g, LineChart.Short(x1), Theme.F(7.5f), Theme.Dim, pr.Right, pr.Bottom + 4);
            TxtC(g, XLabel, Theme.F(7.5f, FontStyle.Bold), Theme.Dim, pr.X + pr.Width / 2, pr.Bottom + 16);
            TxtR(g, YLabel, Theme.F(7.5f, FontStyle.Bold), Theme.Dim, Width - 16, 12);
        }
    }
}
