/*
 * Draws a progress panel with three rows for today, this week and this month. Each row shows the
 * net of closed trades from logins that are not hidden. Each row has a label, the signed net, a
 * caption from the daily-loss, week-target and month-target settings, and a bar. Row is called
 * once per period and moves the shared y position down so the rows stack.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace LORVOTIA {
/* ========================================================================= *
 *  MainForm  -  the window and every screen
 * ========================================================================= */
public partial class MainForm : Form {
    public class GoalBars : Painted {
        readonly MainForm f;
        public GoalBars(MainForm f) { this.f = f; }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            Frame(g, "Progress - all visible accounts");
            // Logins go into a set so the per-trade filter below is a cheap lookup.
            var logins = new HashSet<string>(f.H.Logins().Where(l => !f.H.Hidden(l)));
            var all = f.H.All.Where(t => t.Closed && logins.Contains(t.Login)).ToList();
            // The week starts on Monday: a Sunday (DayOfWeek 0) goes back (0+6)%7 = 6 days, and a
            // Monday goes back 0.
            var today = DateTime.Today;
            // ISO week: Monday first.
            var wk = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            var mo = new DateTime(today.Year, today.Month, 1);
            double dayNet = all.Where(t => f.DayOf(t) == today).Sum(t => t.Net);
            double weekNet = all.Where(t => f.DayOf(t) >= wk).Sum(t => t.Net);
            double monthNet = all.Where(t => f.DayOf(t) >= mo).Sum(t => t.Net);
            double wtgt = f.S.Settings.Num("weekTarget", 0), mtgt = f.S.Settings.Num("monthTarget", 0), dloss = f.S.Settings.Num("dayLoss", 0);
            float y = 44;
            // On the Today row the bar shows how much of the loss limit is used, and it only fills
            // when the day is negative: a net of −150 against a limit of 200 gives 0.75.
            Row(g, ref y, "Today", dayNet, dloss > 0 ? "limit −" + Util.Money(dloss) : "", dloss > 0 && dayNet < 0 ? -dayNet / dloss : 0, true);
            Row(g, ref y, "This week", weekNet, wtgt > 0 ? "target " + Util.Money(wtgt) : "no target", wtgt > 0 ? weekNet / wtgt : 0, false);
            Row(g, ref y, "This month", monthNet, mtgt > 0 ? "target " + Util.Money(mtgt) : "no target", mtgt > 0 ? monthNet / mtgt : 0, false);
        }
        /// <summary>
        /// Draws one 50-pixel row at y and advances y. frac is the share of the bar to fill, and
        /// danger switches the colours from target to loss-limit meaning.
        /// </summary>
        void Row(Graphics g, ref float y, string lab, double v, string sub, double frac, bool danger) {
            Txt(g, lab, Theme.F(9, FontStyle.Bold), Theme.Text, 16, y);
            Txt(g, Util.Signed(v), Theme.F(9, FontStyle.Bold), PL(v), 120, y);
            TxtR(g, sub, Theme.Small, Theme.Dim, Width - 16, y + 1);
            var r = new RectangleF(16, y + 22, Width - 32, 7);
            using (var p = Theme.Round(r, 3)) using (var s = new SolidBrush(Theme.Line)) g.FillPath(s, p);
            // frac is clamped to 0..1, so a week at 130% of its target draws a full bar.
            double w = Math.Max(0, Math.Min(1, frac));
            // Fills below half a percent are skipped so no sliver is drawn. A danger bar is amber
            // under 60% and red from there on; other bars are gold until they are full, then
            // green.
            if (w > 0.005) {
                using (var p = Theme.Round(new RectangleF(16, y + 22, (float)((Width - 32) * w), 7), 3))
                using (var b = new SolidBrush(danger ? (w < .6 ? Theme.Amber : Theme.Red) : (w >= 1 ? Theme.Green : Theme.Gold)))
                    g.FillPath(b, p);
            }
            y += 50;
        }
    }
}
}
