/*
 * Paints a fixed-height rounded banner by hand: it clears to the parent's colour, fills a gradient
 * card, draws faint circuit traces clipped to the card, then the emblem, the title lines and a
 * status chip. Callers set Status, Sub and Online, which are plain fields read only while
 * painting, so a new value shows on the next repaint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LORVOTIA
{
    // --- AiCoachBanner: the cyber-futuristic hero panel on the AI Coach page ---
    public class AiCoachBanner : Control
    {
        /// <summary>
        /// Text of the status chip; its measured width sizes the chip, so an empty string still
        /// gives a 26-pixel pill.
        /// </summary>
        public string Status = "";
        public string Sub = "";
        /// <summary>
        /// Chip colour: Theme.Green when true, Theme.Amber when false.
        /// </summary>
        public bool Online = true;

        public AiCoachBanner()
        {
            // ResizeRedraw repaints everything on resize, since the traces and chip are placed
            // from Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card; Height = 132;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Clearing to the parent's colour first makes the corners outside the rounded path
            // blend in; with no parent, Theme.Card is used.
            using (SolidBrush clr = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Card)) g.FillRectangle(clr, ClientRectangle);

            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath gp = Theme.Round(r, 12))
            {
                // dark metal base + gold hairline circuitry
                using (LinearGradientBrush bg = new LinearGradientBrush(r, Color.FromArgb(44, 36, 12), Color.FromArgb(14, 18, 25), 20f))
                    g.FillPath(bg, gp);

                // The clip is saved so the traces stay inside the rounded path, then restored
                // before the border is stroked.
                Region oc = g.Clip;
                g.SetClip(gp);
                using (Pen pp = new Pen(Color.FromArgb(26, 232, 185, 49), 1.5f))
                {
                    // Traces are anchored 150 pixels from the right; at Width 600, mx is 450 and
                    // the top trace runs from (450,18) to (600,38).
                    float mx = Width - 150;
                    g.DrawLines(pp, new[] { new PointF(mx, 18), new PointF(mx + 40, 18), new PointF(mx + 60, 38), new PointF(Width, 38) });
                    g.DrawLines(pp, new[] { new PointF(mx + 20, Height - 20), new PointF(mx + 70, Height - 20), new PointF(mx + 90, Height - 40), new PointF(Width, Height - 40) });
                    g.DrawEllipse(pp, mx - 4, 14, 8, 8);
                    g.DrawEllipse(pp, mx + 16, Height - 24, 8, 8);
                }
                g.Clip = oc;
                oc.Dispose();
                using (Pen edge = new Pen(Color.FromArgb(110, Theme.Gold))) g.DrawPath(edge, gp);
            }

            // GALBENO brand emblem (hexagon + GALBENO + AI sparkle)
            AiEmblem.Draw(g, 58, Height / 2f - 2, 38);

            float ax = 112;
            using (SolidBrush title = new SolidBrush(Theme.Gold)) g.DrawString("GALBENO TECHNICAL SOLUTIONS", Theme.F(8f, FontStyle.Bold), title, ax, 22);
            using (SolidBrush big = new SolidBrush(Theme.Text)) g.DrawString("AI COACH", Theme.F(21f, FontStyle.Bold), big, ax - 3, 36);
            using (SolidBrush sub0 = new SolidBrush(Theme.Dim)) g.DrawString(Sub, Theme.F(8.5f), sub0, new RectangleF(ax, 76, Width - ax - 12, 20));

            // connection chip
            Font chipF = Theme.F(7.5f, FontStyle.Bold);
            // Text width plus 26 leaves room for the dot and padding; text 60 wide gives an
            // 86-wide chip.
            float cw = g.MeasureString(Status, chipF).Width + 26;
            RectangleF cr = new RectangleF(ax, 100, cw, 20);
            Color c0 = Online ? Theme.Green : Theme.Amber;
            using (GraphicsPath cp = Theme.Round(cr, 10))
            {
                using (SolidBrush fb = new SolidBrush(Color.FromArgb(40, c0))) g.FillPath(fb, cp);
                using (Pen cb = new Pen(Color.FromArgb(120, c0))) g.DrawPath(cb, cp);
            }
            using (SolidBrush dot = new SolidBrush(c0)) g.FillEllipse(dot, cr.X + 9, cr.Y + 7, 6, 6);
            using (SolidBrush ct = new SolidBrush(c0)) g.DrawString(Status, chipF, ct, cr.X + 18, cr.Y + 3);
        }
    }
}
