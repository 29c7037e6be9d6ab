/*
 * Provides custom-painted WinForms controls that share Theme colours and fonts: a titled rounded
 * card container, a clickable star rating, a toggle-chip picker, a tab strip, a card for one
 * Insight, and a one-line text prompt. Each interactive control keeps its own hover index or flag,
 * calls Invalidate when that changes, and paints from current state in OnPaint. Rating, Chips and
 * Tabs raise their Changed or Picked event only after their value has been updated, so handlers
 * read the new state. The chip picker's add button opens Prompt.Ask and rebuilds its chips from
 * the answer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTIA
{
    public class CardPanel : Panel
    {
        public string Title = "";
        public CardPanel(string title)
        {
            Title = title;
            BackColor = Theme.Card;
            // The 38 px top padding keeps docked or laid-out children below the title, which is
            // drawn at y = 12.
            Padding = new Padding(16, string.IsNullOrEmpty(title) ? 14 : 38, 16, 14); // title lives in the top strip
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        /// <summary>Makes the card just tall enough for its lowest child.</summary>
        public void ResizeToFit() { Height = Controls.Cast<Control>().Max(c => c.Bottom); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // The whole client area is first filled with the parent's colour so the corners
            // outside the rounded path blend into the parent.
            using (var b = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Bg)) g.FillRectangle(b, ClientRectangle);
            using (GraphicsPath p = Theme.Round(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 12))
            {
                using (var b = new SolidBrush(Theme.Card)) g.FillPath(b, p);
                using (var pen = new Pen(Theme.Line)) g.DrawPath(pen, p);
            }
            if (string.IsNullOrEmpty(Title)) return;
            using (var b = new SolidBrush(Theme.Gold)) g.DrawString(Title.ToUpperInvariant(), Theme.F(8.5f, FontStyle.Bold), b, 16, 12);
        }
    }

    /// <summary>Gold stars for personal ratings.</summary>
    public class Rating : Painted
    {
        public event Action Changed;
        public int Value; public string[] Words;
        public int Max = 5;
        int hot = -1;

        public Rating() { Height = 30; Width = 170; Cursor = Cursors.Hand; BackColor = Theme.Card; }
        /// <summary>
        /// Each star occupies a 32 px slot, so x = 70 gives index 2 (the third star); any x past
        /// the last slot gives -1.
        /// </summary>
        int At(int x) { int i = x / 32; return i >= Max ? -1 : i; }
        protected override void OnMouseMove(MouseEventArgs e) { int h = At(e.X); if (h != hot) { hot = h; Invalidate(); } base.OnMouseMove(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            int i = At(e.X);
            // Clicking the star that equals the current value clears the rating: with Value 3,
            // clicking the third star sets 0 and clicking the fourth sets 4.
            if (i >= 0) { Value = Value == i + 1 ? 0 : i + 1; Invalidate(); if (Changed != null) Changed(); }
            base.OnMouseClick(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(BackColor)) g.FillRectangle(b, ClientRectangle);
            // While hovering, the stars preview the rating the click would give rather than the
            // stored Value.
            int show = hot >= 0 ? hot + 1 : Value;
            for (int i = 0; i < Max; i++)
            {
                float cx = i * 32 + 14, cy = Height / 2f;
                PointF[] star = new PointF[10];
                for (int k = 0; k < 10; k++)
                {
                    // Ten vertices alternate between outer radius 11 and inner radius 4.8, 36
                    // degrees apart, starting straight up at -π/2 to form a five-pointed star.
                    double a = -Math.PI / 2 + k * Math.PI / 5, r = k % 2 == 0 ? 11 : 4.8;
                    star[k] = new PointF(cx + (float)(Math.Cos(a) * r), cy + (float)(Math.Sin(a) * r));
                }
                if (i < show) { using (var b = new SolidBrush(Theme.Gold)) g.FillPolygon(b, star); }
                else { using (var pen = new Pen(Theme.Line, 1.4f)) g.DrawPolygon(pen, star); }
            }
            // Words is indexed by rating minus one and drawn just past the last star slot; ratings
            // beyond its length show no word.
            if (Words != null && show > 0 && show <= Words.Length)
                using (var b = new SolidBrush(Theme.Dim)) g.DrawString(Words[show - 1], Theme.Small, b, Max * 32 + 4, Height / 2f - 8);
        }
    }

    /// <summary>Toggle-chip picker - multi- or single-select, with an ADD button that asks for a new name.</summary>
    public class Chips : FlowLayoutPanel
    {
        public event Action Changed;
        /// <summary>
        /// Picked compares names case-insensitively, so "Run" and "run" count as the same choice.
        /// </summary>
        public readonly HashSet<string> Picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool Single;
        public Color On = Theme.Gold;
        List<string> options = new List<string>();

        public Chips()
        {
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Theme.Card; Margin = new Padding(0, 0, 0, 6);
            WrapContents = true;
        }
        public void SetOptions(IEnumerable<string> opts, IEnumerable<string> picked)
        {
            Picked.Clear(); if (picked != null) foreach (var p in picked) Picked.Add(p);
            // Picked names missing from opts are appended so every picked value gets a chip;
            // Distinct keeps the first spelling it meets.
            options = opts.Concat(Picked).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Rebuild();
        }
        void Rebuild()
        {
            SuspendLayout();
            // Old chips are removed and disposed before new ones are created, and the "+ add" chip
            // is always added last so it ends the flow.
            foreach (var c in Controls.Cast<Control>().ToList()) { Controls.Remove(c); c.Dispose(); }
            foreach (var o in options) Controls.Add(new Chip(this, o));
            var add = new Chip(this, "+ add"); add.IsAdd = true; Controls.Add(add);
            ResumeLayout();
        }
        internal void Toggle(string o)
        {
            // Clicking a picked chip unpicks it, even in Single mode, which can leave nothing
            // picked; otherwise Single clears the set before adding.
            if (Picked.Contains(o)) Picked.Remove(o);
            else { if (Single) Picked.Clear(); Picked.Add(o); }
            // Every chip is invalidated because in Single mode picking one chip can switch off
            // another.
            foreach (Control c in Controls) c.Invalidate();
            if (Changed != null) Changed();
        }
        internal void AddNew()
        {
            string v = Prompt.Ask(FindForm(), "Add your own", "Name:", "");
            if (string.IsNullOrEmpty(v)) return;
            // Semicolons become commas, and the value is then trimmed.
            v = v.Replace(";", ",").Trim();
            if (!options.Contains(v, StringComparer.OrdinalIgnoreCase)) options.Add(v);
            if (Single) Picked.Clear();
            Picked.Add(v);
            // A rebuild is needed because a new name needs its own chip.
            Rebuild();
            if (Changed != null) Changed();
        }
        class Chip : Control
        {
            readonly Chips owner; public bool IsAdd; bool hot;
            public Chip(Chips o, string text)
            {
                owner = o; Text = text; Height = 28; Cursor = Cursors.Hand; Margin = new Padding(0, 0, 6, 6);
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Font = Theme.F(8.5f, FontStyle.Bold);
                // Chip width is the measured text width plus 22 px of horizontal padding.
                Width = TextRenderer.MeasureText(text, Font).Width + 22;
            }
            protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnClick(EventArgs e) { if (IsAdd) owner.AddNew(); else owner.Toggle(Text); base.OnClick(e); }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(owner.BackColor)) g.FillRectangle(b, ClientRectangle);
                // The add chip is never drawn as on, even if a picked value had the same text.
                bool on = !IsAdd && owner.Picked.Contains(Text);
                using (GraphicsPath p = Theme.Round(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 13))
                {
                    // A picked chip gets a translucent (alpha 60) fill of the On colour with a
                    // solid On outline; unpicked chips lighten on hover.
                    using (var b = new SolidBrush(on ? Color.FromArgb(60, owner.On) : (hot ? Theme.Card2 : Theme.Bg))) g.FillPath(b, p);
                    using (var pen = new Pen(on ? owner.On : Theme.Line)) g.DrawPath(pen, p);
                }
                TextRenderer.DrawText(g, Text, Font, ClientRectangle, on ? owner.On : (IsAdd ? Theme.GoldDim : Theme.Text),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }
    }

    /// <summary>Top-level tab switcher - the current page gets a dark gold fill and outline.</summary>
    public class Tabs : Painted
    {
        public event Action<int> Picked;
        public List<string> Items = new List<string>();
        public int Index;
        int hot = -1;
        public Tabs(params string[] items) { Items = items.ToList(); Height = 40; BackColor = Theme.Bg; Cursor = Cursors.Hand; }

        float[] Xs(Graphics g)
        {
            // Xs returns Items.Count + 1 boundaries: tab i spans x[i] to x[i + 1], each tab as
            // wide as its bold caption plus 34 px.
            var x = new float[Items.Count + 1]; float cur = 0;
            for (int i = 0; i < Items.Count; i++) { x[i] = cur; cur += g.MeasureString(Items[i], Theme.F(9.5f, FontStyle.Bold)).Width + 34; }
            x[Items.Count] = cur; return x;
        }
        int At(int px)
        {
            // Hit testing measures with the same font and padding as OnPaint, so click areas match
            // the drawn tabs.
            using (var g = CreateGraphics())
            {
                var x = Xs(g);
                for (int i = 0; i < Items.Count; i++) if (px >= x[i] && px < x[i + 1]) return i;
            }
            return -1;
        }
        protected override void OnMouseMove(MouseEventArgs e) { int h = At(e.X); if (h != hot) { hot = h; Invalidate(); } base.OnMouseMove(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            int i = At(e.X);
            // Clicking the tab that is already current does nothing and raises no Picked event.
            if (i >= 0 && i != Index) { Index = i; Invalidate(); if (Picked != null) Picked(i); }
            base.OnMouseClick(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(BackColor)) g.FillRectangle(b, ClientRectangle);
            var x = Xs(g);
            for (int i = 0; i < Items.Count; i++)
            {
                // Each drawn tab is 8 px narrower than its slot, which leaves the gap between
                // tabs.
                RectangleF r = new RectangleF(x[i], 3, x[i + 1] - x[i] - 8, Height - 8);
                bool on = i == Index;
                using (GraphicsPath p = Theme.Round(r, 8))
                {
                    using (var b = new SolidBrush(on ? Color.FromArgb(52, 44, 20) : (i == hot ? Theme.Card2 : Theme.Card))) g.FillPath(b, p);
                    if (on) using (var pen = new Pen(Theme.GoldDim)) g.DrawPath(pen, p);
                }
                TxtC(g, Items[i], Theme.F(9.5f, FontStyle.Bold), on ? Theme.Gold : Theme.Dim, r.X + r.Width / 2, r.Y + r.Height / 2 - 9);
            }
        }
    }

    /// <summary>One recommendation - severity stripe on the left.</summary>
    public class InsightCard : Painted
    {
        public Insight I;
        public InsightCard(Insight i) { I = i; Height = 86; Margin = new Padding(0, 0, 0, 10); }

        /// <summary>
        /// Any level other than bad, warn or good, including the default "info", maps to blue.
        /// </summary>
        public static Color Col(string level) { return level == "bad" ? Theme.Red : level == "warn" ? Theme.Amber : level == "good" ? Theme.Green : Theme.Blue; }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Frame(g, null);
            Color c = Col(I.Level);
            using (GraphicsPath p = Theme.Round(new RectangleF(1, 1, 5, Height - 3), 2))
                using (var b = new SolidBrush(c)) g.FillPath(b, p);
            // The tag joins a word chosen by level with the upper-cased area, e.g. Level "warn"
            // with Area "sleep" gives "WATCH · SLEEP".
            string tag = (I.Level == "bad" ? "FIX" : I.Level == "warn" ? "WATCH" : I.Level == "good" ? "STRENGTH" : "TIP") + (I.Area != "" ? " · " + I.Area.ToUpperInvariant() : "");
            Theme.Pill(g, tag, Theme.F(7, FontStyle.Bold), Theme.Bg, c, 18, 12);
            // The title starts 10 px after the pill, so its x depends on the measured pill width.
            Txt(g, I.Title, Theme.F(10.5f, FontStyle.Bold), Theme.Text, 18 + Theme.PillWidth(g, tag, Theme.F(7, FontStyle.Bold)) + 10, 10);
            var r = new Rectangle(18, 36, Width - 36, Height - 40);
            TextRenderer.DrawText(g, I.Detail, Theme.Body, r, Theme.Dim, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
        public void FitHeight()
        {
            // Width should be set before calling this, since wrapping is measured at Width - 36
            // (at least 200 px), with a 1000 px height cap.
            Size s = TextRenderer.MeasureText(I.Detail ?? "", Theme.Body, new Size(Math.Max(200, Width - 36), 1000), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            // 50 px covers the pill row above the detail and the bottom margin, e.g. 40 px of text
            // gives 90; the card never goes below 70.
            Height = Math.Max(70, s.Height + 50);
        }
    }

    /// <summary>Small modal asking for one line of text - returns null on cancel.</summary>
    public static class Prompt
    {
        public static string Ask(IWin32Window owner, string title, string label, string value)
        {
            using (var f = new Form())
            {
                f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MinimizeBox = false; f.MaximizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent; f.ClientSize = new Size(420, 140);
                f.BackColor = Theme.Card; f.ForeColor = Theme.Text; f.Font = Theme.Body; f.ShowInTaskbar = false;
                var lbl = Theme.Lbl(label, Theme.Body, Theme.Dim); lbl.Location = new Point(18, 16);
                var box = new TextBox { Text = value ?? "", Location = new Point(20, 42), Width = 380, BackColor = Theme.Bg, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
                var ok = BButton.Primary("OK", 100); ok.Location = new Point(196, 88);
                ok.Click += (s, e) => { f.DialogResult = DialogResult.OK; f.Close(); };
                var cancel = new BButton("CANCEL", 100); cancel.Location = new Point(302, 88);
                cancel.Click += (s, e) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
                f.Controls.AddRange(new Control[] { lbl, box, ok, cancel });
                // With no AcceptButton, Enter is handled only by the text box's KeyDown handler
                // below.
                f.AcceptButton = null;
                box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { f.DialogResult = DialogResult.OK; f.Close(); } };
                // Closing the dialog any other way than OK returns null; on OK the text is
                // trimmed, so an all-space entry comes back as an empty string.
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }
    }
}
