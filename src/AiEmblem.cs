using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LORVOTIA
{
    // The AI Coach emblem: a gold hexagon crest. A star/sparkle crowns it
    // (the AI mind), the gold "GALBENO" mark sits inside, and the whole thing
    // carries a soft gold glow. Drawn, never an asset.
    public static class AiEmblem
    {
        public static readonly Color Spark = Color.FromArgb(34, 211, 238); // cyan glow

        /// <summary>
        /// Returns the six corners of a regular hexagon of circumradius r, starting at the top (-90
        /// degrees) and stepping 60 degrees clockwise in screen coordinates, so the shape stands on
        /// a flat bottom edge.
        /// </summary>
        public static PointF[] Hex(float cx, float cy, float r)
        {
            PointF[] p = new PointF[6];
            for (int i = 0; i < 6; i++)
            {
                double a = Math.PI / 180.0 * (-90 + 60 * i);
                p[i] = new PointF(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a));
            }
            return p;
        }

        /// <summary>
        /// Sets anti-aliasing on the passed Graphics and leaves it set; layers are painted back to
        /// front, so the sparkle drawn last sits over the crest.
        /// </summary>
        public static void Draw(Graphics g, float cx, float cy, float r)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            // Outer glow halo (soft gold).
            for (int k = 3; k >= 1; k--)
            {
                // Widest, faintest stroke first: k=3 gives alpha 54 and width 0.21r, k=1 gives
                // alpha 18 and width 0.07r, so overlapping strokes brighten toward the edge.
                using (Pen gp = new Pen(Color.FromArgb(18 * k, 232, 185, 49), r * 0.07f * k))
                { gp.LineJoin = LineJoin.Round; g.DrawPolygon(gp, Hex(cx, cy, r * 1.02f)); }
            }

            // Every gradient is sized to this 2r square, so all fills blend across the whole
            // crest, not per polygon.
            RectangleF box = new RectangleF(cx - r, cy - r, r * 2, r * 2);

            // Hexagon body: gold gradient - the GALBENO solution mark.
            using (LinearGradientBrush hg = new LinearGradientBrush(box,
                       Color.FromArgb(247, 214, 106), Color.FromArgb(150, 112, 26), 60f))
                g.FillPolygon(hg, Hex(cx, cy, r));

            // Inner dark plate so the gold reads as a crest.
            PointF[] p2 = Hex(cx, cy, r * 0.84f);
            // Only the 0.84r plate is filled, leaving a 0.16r band of the gold body showing as the
            // rim.
            using (LinearGradientBrush dg = new LinearGradientBrush(box,
                       Color.FromArgb(34, 40, 52), Color.FromArgb(8, 10, 14), 90f))
                g.FillPolygon(dg, p2);

            // Inner bevel - a gold line inside the hex edge.
            using (Pen bev = new Pen(Color.FromArgb(70, 232, 185, 49), Math.Max(1f, r * 0.02f)))
                g.DrawPolygon(bev, Hex(cx, cy, r * 0.72f));

            // Brace rays radiating from the hub (the hexagon's strength lines).
            using (Pen ray = new Pen(Color.FromArgb(120, 232, 185, 49), Math.Max(1f, r * 0.035f)))
            {
                ray.StartCap = ray.EndCap = LineCap.Round;
                for (int i = 0; i < 6; i++)
                {
                    // Offset 30 degrees from the corner angles, so the rays point at the edge
                    // midpoints of the 0.72r bevel rather than its corners.
                    double a = Math.PI / 180.0 * (-60 + 60 * i);
                    // Each ray runs inward from radius 0.72r to 0.62r; with r=38 that is a stroke
                    // of about 3.8 px.
                    float x1 = cx + r * 0.72f * (float)Math.Cos(a), y1 = cy + r * 0.72f * (float)Math.Sin(a);
                    float x2 = cx + r * 0.62f * (float)Math.Cos(a), y2 = cy + r * 0.62f * (float)Math.Sin(a);
                    g.DrawLine(ray, x1, y1, x2, y2);
                }
            }

            // The GALBENO monogram.
            using (Font mono = new Font("Segoe UI", Math.Max(6f, r * 0.62f), FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (LinearGradientBrush mb = new LinearGradientBrush(box, Color.FromArgb(255, 236, 160), Color.FromArgb(212, 160, 40), 90f))
                g.DrawString("GALBENO", mono, mb, new RectangleF(cx - r, cy - r * 0.98f, r * 2, r * 2), sf);

            // The AI sparkle crown (4-point star + small companion), cyan glow.
            DrawSparkle(g, cx + r * 0.78f, cy - r * 0.70f, r * 0.34f);
        }

        private static void DrawSparkle(Graphics g, float x, float y, float s)
        {
            // glow
            for (int k = 3; k >= 1; k--)
                using (SolidBrush gb = new SolidBrush(Color.FromArgb(28 * k, Spark.R, Spark.G, Spark.B)))
                    g.FillEllipse(gb, x - s * 0.32f * k, y - s * 0.32f * k, s * 0.64f * k, s * 0.64f * k);

            using (GraphicsPath star = Star(x, y, s, s * 0.22f))
            using (SolidBrush hot = new SolidBrush(Color.FromArgb(235, 252, 255)))
                g.FillPath(hot, star);

            // Companion star sits down-right of the main one at 0.42 of its size; with s=12.92 it
            // is offset about 12.3 px.
            using (GraphicsPath dot = Star(x + s * 0.95f, y + s * 0.95f, s * 0.42f, s * 0.09f))
            using (SolidBrush c2 = new SolidBrush(Spark)) g.FillPath(c2, dot);
        }

        /// <summary>
        /// The caller owns and must dispose the returned path.
        /// </summary>
        private static GraphicsPath Star(float cx, float cy, float outer, float inner)
        {
            PointF[] pts = new PointF[8];
            for (int i = 0; i < 8; i++)
            {
                // Points alternate between outer and inner radius every 45 degrees from the top,
                // giving four long tips on the axes and four short ones between.
                double a = Math.PI / 4.0 * i - Math.PI / 2.0;
                float r = (i % 2 == 0) ? outer : inner;
                pts[i] = new PointF(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a));
            }
            GraphicsPath gp = new GraphicsPath();
            gp.AddPolygon(pts);
            return gp;
        }
    }
}
