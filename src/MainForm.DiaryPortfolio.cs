/*
 * Builds and runs a trading-diary page and a portfolio page on the main form. The diary page has a
 * side list of dates and a scrolling card of ratings, sleep, rule ticks and text boxes, all bound
 * to the entry for diaryDate. Two flags tie it together. loadingDiary stops control events from
 * marking edits or reloading while code fills the controls. diaryDirty makes every way of changing
 * the date (list, arrows, TODAY, picker) call SaveDiary before diaryDate moves and LoadDiary runs.
 * SaveDiary writes the controls back into S.Diary and persists them. The portfolio page builds
 * tiles, two donuts and a grid once, and LayoutFolio sizes them whenever the page resizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTIA
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates the diary page's controls and wires their events. It does not fill them;
        /// RefreshDiaryList or LoadDiary does that.
        /// </summary>
        void BuildDiary()
        {
            var p = NewPage("diary", false);

            var side = new CardPanel("Entries") { Dock = DockStyle.Left, Width = 270 };
            dList = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Card,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.None,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 44,
                IntegralHeight = false
            };
            dList.DrawItem += DrawDiaryItem;
            dList.SelectedIndexChanged += (s, e) =>
            {
                // diaryDate still holds the previous day here, so pending edits are saved to that
                // day before the switch. The loadingDiary check stops programmatic selection from
                // triggering a reload.
                if (dList.SelectedItem is DateTime d && !loadingDiary)
                {
                    if (diaryDirty) SaveDiary();
                    diaryDate = d;
                    LoadDiary();
                }
            };
            side.Controls.Add(dList);

            var gap = new Panel { Dock = DockStyle.Left, Width = 14, BackColor = Theme.Bg };

            var scroll = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true };
            DoubleBuffer(scroll);
            var card = new CardPanel("") { Location = new Point(0, 0), Size = new Size(900, 980) };
            scroll.Controls.Add(card);
            // The card follows the scroll panel's usable width but never drops below 700. With a
            // 1200-pixel client and a 17-pixel scrollbar it becomes 1181.
            scroll.Resize += (s, e) => card.Width = Math.Max(700, scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);

            int y = 16;
            dDate = Lbl("", Theme.H1, Theme.Text, 18, y);
            // Positions come from the build-time card width of 900, so prev sits at 650, TODAY at
            // 698, › at 806 and … at 852. The right anchors then keep them pinned as the card
            // widens.
            var prev = new BButton("‹", 40); prev.Location = new Point(card.Width - 250, y); prev.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            prev.Click += (s, e) => MoveDiary(-1);
            var today = new BButton("TODAY", 100); today.Location = new Point(card.Width - 202, y); today.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            today.Click += (s, e) => { if (diaryDirty) SaveDiary(); diaryDate = DateTime.Today; LoadDiary(); };
            var next = new BButton("›", 40); next.Location = new Point(card.Width - 94, y); next.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            next.Click += (s, e) => MoveDiary(1);
            var picker = new BButton("…", 40); picker.Location = new Point(card.Width - 48, y); picker.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            picker.Click += (s, e) =>
            {
                using (var f = new Form { Text = "Go to date", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(260, 100), BackColor = Theme.Card, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false })
                {
                    var dp = new DateTimePicker { Format = DateTimePickerFormat.Long, Value = diaryDate, Location = new Point(16, 16), Width = 228 };
                    var go = BButton.Primary("GO", 90); go.Location = new Point(154, 54);
                    go.Click += (s2, e2) => { f.DialogResult = DialogResult.OK; f.Close(); };
                    f.Controls.Add(dp); f.Controls.Add(go);
                    // Only .Date is kept so the value equals the midnight DateTime keys used by
                    // the list and S.Diary.
                    if (f.ShowDialog(this) == DialogResult.OK) { if (diaryDirty) SaveDiary(); diaryDate = dp.Value.Date; LoadDiary(); }
                }
            };

            dDayStats = Lbl("", Theme.F(10f, FontStyle.Bold), Theme.Dim, 20, y + 40);

            card.Controls.AddRange(new Control[] { dDate, prev, today, next, picker, dDayStats });
            y += 80;

            card.Controls.Add(Lbl("MOOD", Theme.F(8f, FontStyle.Bold), Theme.Gold, 20, y));
            card.Controls.Add(Lbl("ENERGY", Theme.F(8f, FontStyle.Bold), Theme.Gold, 290, y));
            card.Controls.Add(Lbl("FOCUS", Theme.F(8f, FontStyle.Bold), Theme.Gold, 520, y));
            card.Controls.Add(Lbl("SLEEP (HOURS)", Theme.F(8f, FontStyle.Bold), Theme.Gold, 740, y));
            dMood = new Rating { Location = new Point(18, y + 20), Width = 260, Words = new[] { "Awful", "Low", "OK", "Good", "Great" } };
            dEnergy = new Rating { Location = new Point(288, y + 20), Width = 220, Words = new[] { "Drained", "Low", "OK", "Good", "Sharp" } };
            dFocus = new Rating { Location = new Point(518, y + 20), Width = 210, Words = new[] { "Scattered", "Distracted", "OK", "Focused", "Locked in" } };
            // Sleep runs from 0 to 16 hours in half-hour steps. LoadDiary clamps stored values to
            // this range before assigning them.
            dSleep = new NumericUpDown { Location = new Point(742, y + 22), Width = 80, DecimalPlaces = 1, Increment = 0.5M, Maximum = 16, BackColor = Theme.Bg, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            foreach (var r in new[] { dMood, dEnergy, dFocus }) r.Changed += () => diaryDirty = true;
            // Sleep, rule ticks and the text boxes only mark the entry dirty when the change does
            // not come from LoadDiary filling the controls.
            dSleep.ValueChanged += (s, e) => { if (!loadingDiary) diaryDirty = true; };
            card.Controls.AddRange(new Control[] { dMood, dEnergy, dFocus, dSleep });
            y += 70;

            card.Controls.Add(Lbl("MY RULES TODAY - tick the ones you kept", Theme.F(8f, FontStyle.Bold), Theme.Gold, 20, y));
            dRules = new CheckedListBox
            {
                Location = new Point(20, y + 22),
                Size = new Size(card.Width - 40, 120),
                BackColor = Theme.Card,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.None,
                CheckOnClick = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                IntegralHeight = false
            };
            // ItemCheck fires before the check state changes, but it is only used to set the dirty
            // flag here, so the timing does not matter.
            dRules.ItemCheck += (s, e) => { if (!loadingDiary) diaryDirty = true; };
            card.Controls.Add(dRules);
            y += 152;

            // Two equal boxes fill the card with 20-pixel outer margins and a 20-pixel gap. At
            // width 900 each is (900-60)/2 = 420 wide, with Lessons at x=20 and Wins at x=440.
            int halfW = (card.Width - 60) / 2;
            dPlan = DiaryBox(card, "PRE-MARKET PLAN - bias, key levels, news, what you will and will not trade", 20, y, card.Width - 40, 110);
            y += 146;
            dReview = DiaryBox(card, "POST-SESSION REVIEW - what happened, did you follow the plan?", 20, y, card.Width - 40, 130);
            y += 166;
            dLessons = DiaryBox(card, "LESSONS - one thing to do better tomorrow", 20, y, halfW, 100);
            dWins = DiaryBox(card, "WINS & GRATITUDE - what went well", 40 + halfW, y, halfW, 100);
            // This replaces the Left|Right anchor set by DiaryBox, so the two half-width boxes do
            // not both stretch. The card's Resize handler recomputes their widths instead.
            dWins.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            dLessons.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            y += 136;

            dCoachTip = new Label { Location = new Point(20, y), Size = new Size(card.Width - 200, 54), ForeColor = Theme.Dim, Font = Theme.F(9f, FontStyle.Italic), UseMnemonic = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var save = BButton.Primary("SAVE DIARY", 150);
            save.Location = new Point(card.Width - 170, y + 6);
            save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            save.Click += (s, e) => { SaveDiary(); Toast("Diary saved.", false); };
            card.Controls.Add(dCoachTip);
            card.Controls.Add(save);
            // The card ends 80 pixels below the last row, and the scroll panel uses that height to
            // decide its scroll range.
            card.Height = y + 80;

            // Keeps Lessons and Wins splitting the width as the card resizes. The Wins label is
            // found through the "wins" tag that DiaryBox sets and is moved with its box.
            card.Resize += (s, e) =>
            {
                int hw = (card.Width - 60) / 2;
                dLessons.Width = hw;
                dWins.Width = hw;
                dWins.Left = 40 + hw;
                foreach (Control c in card.Controls)
                    if (c is Label && c.Tag as string == "wins") c.Left = 40 + hw;
            };

            // Docking is applied from the last-added control backwards, so the side list takes the
            // left edge first, the gap docks beside it, and the scroll panel fills the rest.
            p.Controls.Add(scroll);
            p.Controls.Add(gap);
            p.Controls.Add(side);
        }

        /// <summary>
        /// Places a gold caption at y with a multi-line box 22 pixels below it. The box marks the
        /// diary dirty on any user edit.
        /// </summary>
        TextBox DiaryBox(Control parent, string label, int x, int y, int w, int h)
        {
            var l = Lbl(label, Theme.F(8f, FontStyle.Bold), Theme.Gold, x, y);
            // Tags the Wins caption so the card's Resize handler can move it along with its box.
            if (label.StartsWith("WINS")) l.Tag = "wins";
            var t = Box(w, true);
            t.Location = new Point(x, y + 22);
            t.Height = h;
            t.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            t.TextChanged += (s, e) => { if (!loadingDiary) diaryDirty = true; };
            parent.Controls.Add(l);
            parent.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// Steps diaryDate by d days (negative goes back), saving any pending edits to the current
        /// day first.
        /// </summary>
        void MoveDiary(int d)
        {
            if (diaryDirty) SaveDiary();
            diaryDate = diaryDate.AddDays(d);
            LoadDiary();
        }

        /// <summary>
        /// Paints one 44-pixel row: the date on top (gold for today), a mood or notes summary below
        /// it, and the day's net P/L on the right when there were trades.
        /// </summary>
        void DrawDiaryItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            var d = (DateTime)dList.Items[e.Index];
            var gg = e.Graphics;
            gg.SmoothingMode = SmoothingMode.AntiAlias;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (var b = new SolidBrush(sel ? Color.FromArgb(45, 40, 22) : Theme.Card)) gg.FillRectangle(b, e.Bounds);

            DiaryEntry de;
            // A date with no saved entry leaves de null, which the summary line below handles.
            S.Diary.TryGetValue(d, out de);
            // Net P/L and the flag count only trades from visible logins, so a day whose only
            // trades are hidden shows no P/L, as in the day view.
            var day = H.All.Where(t => t.Closed && !H.Hidden(t.Login) && DayOf(t) == d).ToList();
            double pnl = day.Sum(t => t.Net);
            bool had = day.Count > 0;

            using (var b = new SolidBrush(d == DateTime.Today ? Theme.Gold : Theme.Text))
                gg.DrawString(d.ToString("ddd dd MMM yyyy", Util.Inv), Theme.F(9.5f, FontStyle.Bold), b, e.Bounds.X + 10, e.Bounds.Y + 5);

            // A positive mood wins, so Mood 4 shows "mood 4/5". Otherwise "notes" appears if the
            // entry has content, else "no entry".
            string sub = de != null && de.Mood > 0 ? "mood " + de.Mood + "/5" : (de != null && de.HasContent ? "notes" : "no entry");
            using (var b = new SolidBrush(Theme.Dim)) gg.DrawString(sub, Theme.Small, b, e.Bounds.X + 10, e.Bounds.Y + 23);

            // The check uses the trade count rather than pnl, so a day whose trades net exactly
            // zero still shows a figure.
            if (had)
            {
                string v = Util.Signed(pnl);
                var sz = gg.MeasureString(v, Theme.F(9f, FontStyle.Bold));
                using (var b = new SolidBrush(Painted.PL(pnl)))
                    gg.DrawString(v, Theme.F(9f, FontStyle.Bold), b, e.Bounds.Right - sz.Width - 10, e.Bounds.Y + 13);
            }

            using (var pen = new Pen(Theme.Line))
                gg.DrawLine(pen, e.Bounds.X + 8, e.Bounds.Bottom - 1, e.Bounds.Right - 8, e.Bounds.Bottom - 1);
        }

        /// <summary>
        /// Collects every date worth listing: saved entries, days with visible closed trades in the
        /// last 120 days, today, and the current diaryDate. The set drops duplicates, and the list
        /// runs newest first.
        /// </summary>
        void RefreshDiaryList()
        {
            // Holding loadingDiary while setting SelectedItem stops the selection handler from
            // saving or reloading; LoadDiary then runs once at the end.
            loadingDiary = true;
            var dates = new HashSet<DateTime>(S.Diary.Keys);
            foreach (var t in H.All.Where(t => t.Closed && !H.Hidden(t.Login) && t.CloseUtc > DateTime.UtcNow.AddDays(-120)))
                dates.Add(DayOf(t));
            dates.Add(DateTime.Today);
            dates.Add(diaryDate);
            var list = dates.OrderByDescending(x => x).ToList();
            dList.BeginUpdate();
            dList.Items.Clear();
            foreach (var d in list) dList.Items.Add(d);
            dList.EndUpdate();
            dList.SelectedItem = diaryDate;
            loadingDiary = false;
            LoadDiary();
        }

        void LoadDiary()
        {
            // S.Day supplies the entry for the date whether or not it is stored yet, and its
            // fields are read directly.
            loadingDiary = true;
            var de = S.Day(diaryDate);
            dDate.Text = diaryDate.ToString("dddd d MMMM yyyy", Util.Inv);

            var day = H.All.Where(t => t.Closed && !H.Hidden(t.Login) && DayOf(t) == diaryDate).ToList();
            // For example, three trades netting +120 with two winners and one unjournaled read
            // "+120 · 3 trades · 2 winners · 1 without notes", coloured by the sign of the net.
            dDayStats.Text = day.Count == 0 ? "No trades this day"
                : Util.Signed(day.Sum(t => t.Net)) + "   ·   " + day.Count + " trades   ·   " + day.Count(t => t.Net > 0) + " winners   ·   " +
                  day.Count(t => !t.Journaled) + " without notes";
            dDayStats.ForeColor = day.Count == 0 ? Theme.Dim : Painted.PL(day.Sum(t => t.Net));

            dMood.Value = de.Mood; dEnergy.Value = de.Energy; dFocus.Value = de.Focus;
            // NumericUpDown rejects values outside 0 to 16, so stored sleep is clamped first.
            dSleep.Value = (decimal)Math.Max(0, Math.Min(16, de.Sleep));
            // Ratings are repainted explicitly after their Value is set.
            foreach (var r in new[] { dMood, dEnergy, dFocus }) r.Invalidate();

            dRules.Items.Clear();
            // Rules come from settings as a list, with this semicolon-separated default. Ticks are
            // stored by position, so entry index i refers to whatever rule is at position i now.
            var rules = S.Settings.List("rules", "I only take trades that match my plan;I set a stop loss before I enter;I risk no more than my fixed amount per trade;I stop for the day after my daily loss limit;I do not move my stop loss further away;I journal every trade the same day");
            var ticked = de.TickedRules;
            for (int i = 0; i < rules.Count; i++) dRules.Items.Add(rules[i], ticked.Contains(i));

            dPlan.Text = de.Plan;
            dReview.Text = de.Review;
            dLessons.Text = de.Lessons;
            dWins.Text = de.Wins;

            var q = Coach.QuoteOfDay(diaryDate);
            // The coach line uses the first insight at level "bad" or "warn", if there is one,
            // ahead of the day's quote.
            var worst = Ins.FirstOrDefault(i => i.Level == "bad" || i.Level == "warn");
            dCoachTip.Text = (worst != null ? "Coach: " + worst.Title + ".   " : "") + "“" + q[0] + "” — " + q[1];

            // Filling the controls would otherwise have left the form marked dirty.
            diaryDirty = false;
            loadingDiary = false;
            // Reselects the date in the list without letting the selection handler save or reload.
            // The check skips dates that are not in the list, such as a picker date added before a
            // refresh.
            if (dList.Items.Contains(diaryDate))
            {
                loadingDiary = true;
                dList.SelectedItem = diaryDate;
                loadingDiary = false;
            }
        }

        void SaveDiary()
        {
            var de = S.Day(diaryDate);
            de.Mood = dMood.Value;
            de.Energy = dEnergy.Value;
            de.Focus = dFocus.Value;
            de.Sleep = (double)dSleep.Value;
            var ticked = new List<string>();
            // Checked rules are saved as their indices in string form, mirroring what LoadDiary
            // reads back through TickedRules.
            for (int i = 0; i < dRules.Items.Count; i++) if (dRules.GetItemChecked(i)) ticked.Add(i.ToString());
            de.Rules = Rec.JoinList(ticked);
            de.Plan = dPlan.Text;
            de.Review = dReview.Text;
            de.Lessons = dLessons.Text;
            de.Wins = dWins.Text;
            de.Sample = false;
            // Entries with no content are removed rather than stored, so clearing every field
            // deletes the day.
            if (de.HasContent) S.Diary[de.Date] = de;
            else S.Diary.Remove(de.Date);
            S.SaveDiary();
            diaryDirty = false;
            // Repaints the list so the saved day's subtitle reflects the new mood or notes.
            dList.Invalidate();
        }

        /// <summary>
        /// Creates the portfolio page's tile flow, two donuts and a correlation grid inside one
        /// body panel, and lays them out again on every page resize.
        /// </summary>
        void BuildPortfolio()
        {
            var p = NewPage("folio", true);
            pBody = new Panel { BackColor = Theme.Bg, Location = new Point(0, 0) };
            pTiles = new FlowLayoutPanel { BackColor = Theme.Bg, Location = new Point(0, 0), WrapContents = true, AutoSize = false };
            pByAcct = new Donut("Net P/L by account (winning accounts)");
            pExposure = new Donut("Open exposure by instrument (lots)");
            pCorr = Grid();
            pBody.Controls.AddRange(new Control[] { pTiles, pByAcct, pExposure, pCorr });
            p.Controls.Add(pBody);
            p.Resize += (s, e) => LayoutFolio();
        }

        void LayoutFolio()
        {
            var p = pages["folio"];
            // Usable width excludes the scrollbar, two pixels and one 14-pixel gap, with a floor
            // of 900. A 1400-pixel page with a 17-pixel scrollbar gives w = 1367.
            int w = Math.Max(900, p.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2 - 14);
            // Each tile needs about 400 pixels plus a 14-pixel gap. For w = 1367 that is
            // (1367+14)/414 = 3 columns, each (1367-28)/3 = 446 wide.
            int cols = Math.Max(1, (w + 14) / 414);
            int tw = (w - 14 * (cols - 1)) / cols;
            foreach (Control c in pTiles.Controls)
            {
                c.Width = tw;
                c.Margin = new Padding(0, 0, 14, 14);
            }
            // Rounds the row count up, so 7 tiles in 3 columns take 3 rows of 332 pixels.
            int rows = (pTiles.Controls.Count + cols - 1) / cols;
            pTiles.SetBounds(0, 0, w + 14, Math.Max(1, rows * 332));
            int y = pTiles.Height + 4;
            // The three bottom panels share w minus two 14-pixel gaps. The grid takes whatever is
            // left after the two donuts, so w = 1367 gives widths of 446, 446 and 447.
            pByAcct.SetBounds(0, y, (w - 28) / 3, 270);
            pExposure.SetBounds((w - 28) / 3 + 14, y, (w - 28) / 3, 270);
            pCorr.SetBounds(2 * ((w - 28) / 3) + 28, y, w - 2 * ((w - 28) / 3) - 28, 270);
            // The body's width includes the trailing tile margin, and its height ends 10 pixels
            // below the bottom panels.
            pBody.SetBounds(0, pBody.Top, w + 14, y + 280);
        }
    }
}
