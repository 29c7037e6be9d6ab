/*
 * Shows one trade for journaling, with read-only facts and planned-versus-actual boxes on the left
 * and the journal controls on the right. LoadTrade fills every control from the trade and from the
 * object returned by Clone() on its stored entry, with a loading flag set so change events raised
 * during the fill do not mark the form dirty. Save copies the control values back into that entry,
 * appends any new setups, tags, emotions and mistakes to the settings pick lists, and stores the
 * entry. Step walks an optional trade sequence, and both Step and FormClosing ask about unsaved
 * notes first. Screenshots are files in Paths.Shots, listed by file name in the entry's Shots
 * list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTIA {

public class TradeForm : DarkForm {
  /// <summary>
  /// f is the owning form, t the trade on screen, seq the optional ordered list that PREVIOUS and
  /// NEXT walk (null disables them), and j the entry object being edited.
  /// </summary>
  MainForm f; Trade t; List<Trade> seq; JournalEntry j;
  /// <summary>
  /// Set to true by Save, by unlinking a plan and by the edit-details button; nothing in this class
  /// sets it back to false.
  /// </summary>
  public bool Changed;
  /// <summary>
  /// dirty marks edits not yet saved; loading is true only while LoadTrade runs, so Dirty() ignores
  /// the change events that filling the controls raises.
  /// </summary>
  bool dirty, loading;

  Panel facts; FlowLayoutPanel shots; Panel right;
  ComboBox setup; Rating rating, confidence;
  Chips plan, emoB, emoA, mistakes, tags;
  TextBox notes, lessons, pEntry, pSL, pTP, pRisk;
  Label counter, header, slip;
  BButton prev, next, saveNext;
  /// <summary>
  /// File name of the selected thumbnail; an empty string means nothing is selected, which
  /// RemoveShot checks.
  /// </summary>
  string selShot = "";

  public TradeForm(MainForm owner, Trade trade, List<Trade> sequence) : base("Journal trade", 1220, 800) {
    f = owner; seq = sequence;
    MinimumSize = new Size(1100, 700);
    FormBorderStyle = FormBorderStyle.Sizable;
    MaximizeBox = true;

    // header
    header = new Label { Dock = DockStyle.Top, Height = 64, Font = Theme.F(15, FontStyle.Bold), ForeColor = Theme.Text, Padding = new Padding(22, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, BackColor = Theme.Side };

    // bottom bar
    var bottom = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Theme.Side };
    prev = new BButton("‹  PREVIOUS", 130); prev.Location = new Point(20, 13); prev.Click += (s, e) => Step(-1);
    next = new BButton("NEXT  ›", 110); next.Location = new Point(160, 13); next.Click += (s, e) => Step(+1);
    counter = MainForm.Lbl("", Theme.Small, Theme.Dim, 284, 23);
    var close = new BButton("CLOSE", 110); close.Location = new Point(1090, 13); close.Click += (s, e) => Close();
    // Save clears dirty, so the Step that follows never asks again; this button is enabled only
    // when NEXT is, so Step here always loads another trade rather than closing.
    saveNext = BButton.Primary("SAVE & NEXT", 140); saveNext.Location = new Point(936, 13); saveNext.Click += (s, e) => { Save(); Step(+1); };
    var save = BButton.Primary("SAVE", 110); save.Location = new Point(812, 13); save.Click += (s, e) => { Save(); f.Toast("Trade notes saved.", false); };
    bottom.Controls.AddRange(new Control[] { prev, next, counter, close, saveNext, save });
    // Keeps the three right-hand buttons a fixed distance from the right edge as the bar changes
    // width.
    bottom.Resize += (s, e) => { close.Left = bottom.Width - 130; saveNext.Left = bottom.Width - 284; save.Left = bottom.Width - 408; };

    // two columns
    var spine = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(18, 14, 18, 10) };
    facts = new CardPanel("Trade") { Dock = DockStyle.Left, Width = 390, AutoScroll = true };
    var gap = new Panel { Dock = DockStyle.Left, Width = 14, BackColor = Theme.Bg };
    right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true };
    MainForm.DoubleBuffer(right);
    // The Fill panel is added before its docked neighbours so WinForms docks it last and it takes
    // only the space they leave; the same order is used for spine, bottom and header below.
    spine.Controls.Add(right); spine.Controls.Add(gap); spine.Controls.Add(facts);
    Controls.Add(spine); Controls.Add(bottom);
    Controls.Add(header);
    // The journal controls must exist before LoadTrade, which writes into them.
    BuildRight();

    KeyDown += (s, e) => {
      // Ctrl+V is left to a focused TextBox so pasting text still works; anywhere else it attaches
      // a clipboard picture.
      if (e.Control && e.KeyCode == Keys.V && !(ActiveControl is TextBox)) { PasteShot(); e.Handled = true; }
      if (e.Control && e.KeyCode == Keys.S) { Save(); f.Toast("Trade notes saved.", false); e.Handled = true; }
      if (e.KeyCode == Keys.Escape) Close();
    };
    // Asks only when dirty: Cancel keeps the form open, No closes and discards, Yes saves first.
    // Paths that clear dirty before calling Close skip the question.
    FormClosing += (s, e) => {
      if (!dirty) return;
      var r = MessageBox.Show(this, "Save your notes for this trade?", "GALBENO Trade Journal", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
      if (r == DialogResult.Cancel) e.Cancel = true; else if (r == DialogResult.Yes) Save();
    };
    LoadTrade(trade);
  }

  // ============ notes side, built once ============
  void BuildRight() {
    var card = new CardPanel("Your journal") { Location = new Point(0, 0), Width = 780 };
    right.Controls.Add(card);
    // Keeps the card at least 600 wide and leaves room for the vertical scroll bar, so a narrow
    // window shows a horizontal scroll bar instead of squeezing the controls.
    right.Resize += (s, e) => card.Width = Math.Max(600, right.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);

    var flow = new FlowLayoutPanel { Location = new Point(16, 40), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Card };
    card.Controls.Add(flow);
    // Makes the small gold upper-case section headings used throughout the column.
    Func<string, Label> head = s => { var l = Theme.Lbl(s.ToUpperInvariant(), Theme.F(8, FontStyle.Bold), Theme.Gold); l.Margin = new Padding(0, 10, 0, 4); return l; };

    var row = new Panel { Width = 700, Height = 58, BackColor = Theme.Card, Margin = new Padding(0) };
    row.Controls.Add(MainForm.Lbl("SETUP / STRATEGY", Theme.F(8, FontStyle.Bold), Theme.Gold, 0, 4));
    setup = new ComboBox { Location = new Point(0, 26), Width = 250, DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg, ForeColor = Theme.Text };
    setup.TextChanged += (s, e) => Dirty();
    row.Controls.Add(setup);
    row.Controls.Add(MainForm.Lbl("TRADE QUALITY", Theme.F(8, FontStyle.Bold), Theme.Gold, 280, 4));
    rating = new Rating { Location = new Point(278, 24), Width = 210, Words = new[] { "Poor", "Weak", "OK", "Good", "A+" } };
    rating.Changed += () => Dirty();
    row.Controls.Add(rating);
    row.Controls.Add(MainForm.Lbl("CONFIDENCE BEFORE", Theme.F(8, FontStyle.Bold), Theme.Gold, 500, 4));
    confidence = new Rating { Location = new Point(498, 24), Width = 200 };
    confidence.Changed += () => Dirty();
    row.Controls.Add(confidence);
    flow.Controls.Add(row);

    flow.Controls.Add(head("Did you follow your plan?"));
    // Single is set only on this group; Save keeps just the first picked item as FollowedPlan.
    plan = new Chips { Single = true }; plan.Changed += () => Dirty(); flow.Controls.Add(plan);
    flow.Controls.Add(head("How you felt before entry"));
    emoB = new Chips(); emoB.Changed += () => Dirty(); flow.Controls.Add(emoB);
    flow.Controls.Add(head("How you felt after exit"));
    emoA = new Chips(); emoA.Changed += () => Dirty(); flow.Controls.Add(emoA);
    flow.Controls.Add(head("Mistakes"));
    mistakes = new Chips { On = Theme.Red }; mistakes.Changed += () => Dirty(); flow.Controls.Add(mistakes);
    flow.Controls.Add(head("Tags"));
    tags = new Chips { On = Theme.Blue }; tags.Changed += () => Dirty(); flow.Controls.Add(tags);

    flow.Controls.Add(head("Notes - why you took it, what you saw, how you managed it"));
    notes = MainForm.Box(700, true); notes.Height = 110; notes.TextChanged += (s, e) => Dirty(); flow.Controls.Add(notes);
    flow.Controls.Add(head("Lesson for next time"));
    lessons = MainForm.Box(700, true); lessons.Height = 60; lessons.TextChanged += (s, e) => Dirty(); flow.Controls.Add(lessons);

    flow.Controls.Add(head("Screenshots - paste with Ctrl+V, add a file or snap your screen"));
    var bar = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Card, Margin = new Padding(0, 0, 0, 6) };
    var paste = new BButton("PASTE  (Ctrl+V)", 150) { Margin = new Padding(0, 0, 8, 0) }; paste.Click += (s, e) => PasteShot();
    var addb = new BButton("ADD FILE…", 120) { Margin = new Padding(0, 0, 8, 0) }; addb.Click += (s, e) => AddShotFile();
    var snap = new BButton("SNAP SCREEN", 130) { Margin = new Padding(0, 0, 8, 0) }; snap.Click += (s, e) => SnapScreen();
    var rem = BButton.Danger("REMOVE", 100); rem.Click += (s, e) => RemoveShot();
    bar.Controls.AddRange(new Control[] { paste, addb, snap, rem });
    flow.Controls.Add(bar);
    shots = new FlowLayoutPanel { Width = 720, Height = 120, AutoScroll = true, BackColor = Theme.Card, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
    flow.Controls.Add(shots);
    // The card is not auto-sized, so its height follows the auto-sized flow plus a 16-pixel
    // margin.
    flow.SizeChanged += (s, e) => card.Height = flow.Bottom + 16;
    // Stretches the wide controls to the card less 52 pixels; a MaximumSize with height 0 caps
    // only the width, so the chip groups wrap onto more lines instead of growing sideways.
    card.Resize += (s, e) => { int w = card.Width - 52; notes.Width = w; lessons.Width = w; shots.Width = w; row.Width = w;
      foreach (var c in new[] { plan, emoB, emoA, mistakes, tags }) c.MaximumSize = new Size(w, 0); };
  }

  void Dirty() { if (!loading) dirty = true; }

  // ============ loading a trade ============
  void LoadTrade(Trade trade) {
    loading = true;
    // Setting dirty false here means moving to another trade starts clean even after an edit
    // followed by No in Step.
    t = trade; j = f.S.Entry(t.Key).Clone(); dirty = false;

    // Closed trades show net P/L and account currency, open trades show "OPEN" and net, and
    // anything else is shown as PLANNED.
    header.Text = t.Symbol + "   " + t.SideText + "  " + t.Lots.ToString("0.00", Util.Inv) + "   ·   " + (t.Closed ? Util.Signed(t.Net) + " " + f.H.Currency(t.Login) : t.IsOpen ? "OPEN  " + Util.Signed(t.Net) : "PLANNED") + "   ·   " + f.H.Label(t.Login);
    header.ForeColor = t.Closed ? Painted.PL(t.Net) : Theme.Text;

    // n is -1 when there is no sequence or the trade is not in it, which disables both arrows and
    // blanks the counter. Example: 5 trades and n = 4 give PREVIOUS on, NEXT off, "5 of 5".
    int n = seq == null ? -1 : seq.IndexOf(t);
    // With seq null, n is -1, so n >= 0 fails first and seq.Count is never read.
    prev.Enabled = n > 0; next.Enabled = n >= 0 && n < seq.Count - 1; saveNext.Enabled = next.Enabled;
    counter.Text = n >= 0 ? (n + 1) + " of " + seq.Count : "";

    BuildFacts();

    var st = f.S.Settings;
    setup.Items.Clear();
    // The list is rebuilt on every load, so setups added by an earlier Save show up.
    foreach (string s in st.List("setups", "Breakout;Pullback;Reversal;Range;Trend continuation;Liquidity sweep;News;Scalp;EA / automated")) setup.Items.Add(s);
    setup.Text = j.Setup;
    rating.Value = j.Rating; confidence.Value = j.Confidence; rating.Invalidate(); confidence.Invalidate();
    // An empty FollowedPlan preselects nothing.
    plan.SetOptions(new[] { "Yes", "Partly", "No" }, j.FollowedPlan == "" ? new string[0] : new[] { j.FollowedPlan });
    emoB.SetOptions(st.List("emotions", "Calm;Confident;Patient;Focused;Anxious;FOMO;Greedy;Fearful;Revenge;Bored;Frustrated;Overconfident;Tired"), j.EmotionsBefore);
    emoA.SetOptions(st.List("emotions", "Calm;Confident;Patient;Focused;Anxious;FOMO;Greedy;Fearful;Revenge;Bored;Frustrated;Overconfident;Tired"), j.EmotionsAfter);
    mistakes.SetOptions(st.List("mistakes", "No stop loss;Moved stop loss;Entered too early;Entered too late;Chased price;Oversized;Closed too early;Held loser too long;Ignored my plan;Traded the news;Revenge trade;Overtraded"), j.Mistakes);
    tags.SetOptions(st.List("tags", "A+ setup;London;New York;Asia;Counter-trend;With trend;Scaled in;Scaled out;Moved SL to BE;Partial close"), j.Tags);
    // Collapsing CRLF to LF first and then expanding every LF gives single CRLF breaks even for
    // mixed input, which the TextBox needs; Save turns them back to LF.
    notes.Text = j.Notes.Replace("\r\n", "\n").Replace("\n", "\r\n");
    lessons.Text = j.Lessons.Replace("\r\n", "\n").Replace("\n", "\r\n");

    // Runs before FillShots so newly imported pictures appear, and while loading is still true.
    ImportAutoShots();
    FillShots();
    loading = false;
    // Each newly loaded trade starts at the top of the journal column.
    right.AutoScrollPosition = new Point(0, 0);
  }

  // take any screenshot the EA dropped for this trade that hasn't been attached yet
  void ImportAutoShots() {
    foreach (string src in f.H.AutoShots(t)) {
      string dst = "auto_" + Path.GetFileName(src);
      // A picture already listed under its auto_ name is skipped, so reloading a trade never
      // attaches it twice.
      if (j.Shots.Contains(dst)) continue;
      try {
        // Overwrites any earlier copy; if the copy throws, the name is not added and the import is
        // tried again on the next load.
        File.Copy(src, Path.Combine(Paths.Shots, dst), true);
        j.Shots.Add(dst);
        // push it straight into the entry, so the trade never has to be saved for the picture to show
        var saved = f.S.Entry(t.Key);
        // j gets the name too, and Dirty() is not called, so the import alone never triggers the
        // save question.
        if (!saved.Shots.Contains(dst)) { saved.Shots.Add(dst); f.S.PutEntry(saved); }
      } catch { }
    }
  }

  // ============ left side: the numbers ============
  void BuildFacts() {
    facts.SuspendLayout();
    // The controls are copied to a list first because removing them while enumerating the live
    // collection would fail; each one is disposed because it is dropped for good.
    foreach (Control c in facts.Controls.Cast<Control>().ToList()) { facts.Controls.Remove(c); c.Dispose(); }
    int y = 40;

    // Clamps the price decimals to 0..5: Digits 3 gives "F3", 8 gives "F5", and a negative value
    // gives "F0".
    string fmt = "F" + Math.Min(5, Math.Max(0, t.Digits));
    double risk = t.RiskMoney;
    double r = t.R(f.S.Settings.DefaultRisk);
    // Zero when there is no stop, which the MAE and MFE rows check before dividing by it.
    double slDist = t.HasSL ? Math.Abs(t.OpenPrice - t.SL) : 0;

    var rows = new List<string[]>();
    rows.Add(new[] { "Account", f.H.Label(t.Login) });
    rows.Add(new[] { "Source", t.IsSample ? "Sample data" : t.Manual != null ? t.Source + " (typed in)" : t.Source + " terminal, ticket " + t.Id });
    rows.Add(new[] { "Opened", f.H.DispOpen(t).ToString("ddd dd MMM yyyy  HH:mm:ss", Util.Inv) });
    rows.Add(new[] { "Closed", t.Closed ? f.H.Disp(t).ToString("ddd dd MMM yyyy  HH:mm:ss", Util.Inv) : (t.IsOpen ? "still open" : "planned") });
    rows.Add(new[] { "Held", t.Closed ? Util.Dur(t.Minutes) : "" });
    rows.Add(new[] { "Session", Sessions.Of(t.OpenUtc) });
    rows.Add(new[] { "Lots", t.Lots.ToString("0.00", Util.Inv) });
    rows.Add(new[] { "Entry", t.OpenPrice > 0 ? t.OpenPrice.ToString(fmt, Util.Inv) : "" });
    rows.Add(new[] { "Exit", t.Closed && t.ClosePrice > 0 ? t.ClosePrice.ToString(fmt, Util.Inv) : "" });
    rows.Add(new[] { "Stop loss", t.HasSL ? t.SL.ToString(fmt, Util.Inv) + "   (" + slDist.ToString(fmt, Util.Inv) + " away)" : "none" });
    rows.Add(new[] { "Take profit", t.TP > 0 ? t.TP.ToString(fmt, Util.Inv) : "none" });
    rows.Add(new[] { "Gross P/L", Util.Signed(t.Profit) });
    rows.Add(new[] { "Commission", Util.Signed(t.Commission) });
    rows.Add(new[] { "Swap", Util.Signed(t.Swap) });
    rows.Add(new[] { "Net P/L", Util.Signed(t.Net) + " " + f.H.Currency(t.Login) });
    // Falls back from the trade's own risk to the settings' default risk, and from there to a
    // message that no stop was set.
    rows.Add(new[] { "Risk", risk > 0 ? Util.Money(risk) : (f.S.Settings.DefaultRisk > 0 ? Util.Money(f.S.Settings.DefaultRisk) + " (default)" : "unknown - no stop loss") });
    rows.Add(new[] { "R multiple", double.IsNaN(r) ? "–" : r.ToString("+0.00;-0.00", Util.Inv) + "R" });
    // A negative MAE is shown as a dash. With a stop, it is also given in R: MAE 0.0050 against a
    // stop 0.0025 away shows "(2.00R)".
    rows.Add(new[] { "MAE (worst against)", t.MAE >= 0 ? t.MAE.ToString(fmt, Util.Inv) + (slDist > 0 ? "   (" + (t.MAE / slDist).ToString("0.00", Util.Inv) + "R)" : "") : "–" });
    rows.Add(new[] { "MFE (best in favour)", t.MFE >= 0 ? t.MFE.ToString(fmt, Util.Inv) + (slDist > 0 ? "   (" + (t.MFE / slDist).ToString("0.00", Util.Inv) + "R)" : "") : "–" });
    // Shown only for a positive net result and a number; 0.62 is passed to Pct as 62.
    rows.Add(new[] { "Exit efficiency", double.IsNaN(t.ExitEfficiency) || t.Net <= 0 ? "–" : Util.Pct(t.ExitEfficiency * 100) + " of best open profit kept" });
    rows.Add(new[] { "Magic / comment", (t.Magic != 0 ? t.Magic + "  " : "") + t.Comment });

    foreach (var fr in rows) {
      facts.Controls.Add(MainForm.Lbl(fr[0], Theme.Small, Theme.Dim, 16, y + 1));
      // Only the Net P/L and R multiple values are coloured, both by the sign of Net.
      var v = MainForm.Lbl(fr[1], Theme.F(9f, FontStyle.Bold), fr[0] == "Net P/L" || fr[0] == "R multiple" ? Painted.PL(t.Net) : Theme.Text, 150, y);
      v.MaximumSize = new Size(220, 0);
      facts.Controls.Add(v);
      // Values wrap at 220 pixels, and each row is at least 22 high and grows with the wrapped
      // label.
      y += Math.Max(22, v.PreferredHeight + 4);
    }
    y += 8;
    facts.Controls.Add(MainForm.Lbl("PLANNED VS ACTUAL", Theme.F(8, FontStyle.Bold), Theme.Gold, 16, y)); y += 22;
    // PlanBox moves y down by ref, so the four boxes stack in call order.
    pEntry = PlanBox("Planned entry", ref y, j.PlanEntry, fmt);
    pSL = PlanBox("Planned stop", ref y, j.PlanSL, fmt);
    pTP = PlanBox("Planned target", ref y, j.PlanTP, fmt);
    pRisk = PlanBox("Planned risk (money)", ref y, j.PlannedRisk, "F2");
    // The slip label is made after the plan boxes exist, because UpdateSlip reads them.
    slip = MainForm.Lbl("", Theme.Small, Theme.Dim, 16, y + 2); slip.MaximumSize = new Size(350, 0);
    facts.Controls.Add(slip);
    UpdateSlip();
    y += 40;

    if (t.LinkedPlan != null) {
      facts.Controls.Add(MainForm.Lbl("Linked to your plan from " + f.H.DispOpen(t.LinkedPlan).ToString("dd MMM HH:mm", Util.Inv), Theme.Small, Theme.Green, 16, y));
      // Close still goes through the unsaved-notes question, since dirty is left as it is.
      var ul = new BButton("UNLINK", 90); ul.Location = new Point(270, y - 6); ul.Click += (s, e) => { f.H.Unlink(t); Changed = true; Close(); };
      facts.Controls.Add(ul); y += 34;
    }
    if (t.Manual != null) {
      var edit = new BButton("EDIT TRADE DETAILS", 190); edit.Location = new Point(16, y);
      // The Manual object is captured before closing; dirty is cleared after the optional save so
      // FormClosing does not ask, and then the manual editor is opened.
      edit.Click += (s, e) => { var man = t.Manual; if (dirty) Save(); Changed = true; dirty = false; Close(); f.EditManual(man); };
      facts.Controls.Add(edit); y += 44;
    }
    facts.ResumeLayout();
  }

  TextBox PlanBox(string label, ref int y, double v, string fmt) {
    facts.Controls.Add(MainForm.Lbl(label, Theme.Small, Theme.Dim, 16, y + 4));
    var tb = MainForm.Box(120, false); tb.Location = new Point(170, y);
    // A value of 0 or less means nothing was planned and shows an empty box; the text is set
    // before the handler is attached, so filling it does not fire UpdateSlip.
    tb.Text = v > 0 ? v.ToString(fmt, Util.Inv) : "";
    tb.TextChanged += (s, e) => { Dirty(); UpdateSlip(); };
    facts.Controls.Add(tb); y += 30; return tb;
  }

  void UpdateSlip() {
    // slip is null until the first BuildFacts creates it.
    if (slip == null) return;
    double pe = Util.D(pEntry.Text), ps = Util.D(pSL.Text);
    var msg = new List<string>();
    if (pe > 0 && t.OpenPrice > 0) {
      // Example: a buy planned at 1.1000 and filled at 1.1003 gives d = 0.0003, shown as "−0.0003
      // (worse than planned)"; the same numbers on a sell give d = -0.0003, shown as "+0.0003
      // (better)".
      double d = t.Side > 0 ? t.OpenPrice - pe : pe - t.OpenPrice;   // positive = worse than planned
      msg.Add("Entry slippage " + (d > 0 ? "−" : "+") + Math.Abs(d).ToString("0.#####", Util.Inv) + (d > 0 ? " (worse than planned)" : d < 0 ? " (better)" : ""));
    }
    // The 1e-9 tolerance keeps floating-point noise from reporting a moved stop; a planned stop of
    // 0 is treated as no plan.
    if (ps > 0 && t.HasSL && Math.Abs(ps - t.SL) > 1e-9) msg.Add("Stop moved from plan: " + ps.ToString("0.#####", Util.Inv) + " → " + t.SL.ToString("0.#####", Util.Inv));
    else if (ps > 0 && !t.HasSL) msg.Add("You planned a stop but the trade had none");
    // Amber draws the eye only when there is something to report.
    slip.Text = string.Join("\n", msg); slip.ForeColor = msg.Count > 0 ? Theme.Amber : Theme.Dim;
  }

  // ============ screenshots ============
  void FillShots() {
    // Thumbnail bitmaps are disposed with their boxes; the placeholder label casts to null and is
    // just disposed.
    foreach (Control c in shots.Controls.Cast<Control>().ToList()) { shots.Controls.Remove(c); (c as PictureBox)?.Image?.Dispose(); c.Dispose(); }
    foreach (string name in j.Shots) {
      string path = Path.Combine(Paths.Shots, name);
      // Names whose files are missing stay in j.Shots but get no thumbnail.
      if (!File.Exists(path)) continue;
      var pb = new PictureBox { Width = 170, Height = 96, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Bg, Margin = new Padding(0, 0, 8, 0), Cursor = Cursors.Hand, Tag = name, BorderStyle = BorderStyle.FixedSingle };
      try {
        // open it unlocked, load the pixels into memory, and drop the handle right away
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var img = Image.FromStream(fs)) {
          // Width is capped at 640 and height scaled to match, with integer division: 1920x1080
          // becomes 640x360, while 320x200 stays 320x200. Math.Max keeps a zero width from
          // dividing by zero.
          pb.Image = new Bitmap(img, Math.Min(img.Width, 640), Math.Min(img.Height, 640 * img.Height / Math.Max(1, img.Width)));
        }
      } catch { continue; }
      // Selection is by file name held in Tag, shown by painting the matching control gold.
      pb.Click += (s, e) => { selShot = (string)((Control)s).Tag; foreach (Control c in shots.Controls) c.BackColor = (string)c.Tag == selShot ? Theme.Gold : Theme.Bg; };
      // Opens the file with the program the system uses for it; failures are ignored.
      pb.DoubleClick += (s, e) => { try { System.Diagnostics.Process.Start(Path.Combine(Paths.Shots, (string)((Control)s).Tag)); } catch { } };
      f.tips.SetToolTip(pb, (name.StartsWith("auto_") ? "Taken by the EA on the chart. " : "") + "Click to select, double-click to open full size.");
      shots.Controls.Add(pb);
    }
    // The placeholder's Tag is an empty string, so the string casts on Tag in the click handler
    // also work on it.
    if (shots.Controls.Count == 0) shots.Controls.Add(new Label { Text = "No screenshots yet. Tip: the EA snaps the chart automatically when a trade opens and closes if a chart of that symbol is open.", AutoSize = false, Width = 640, Height = 60, ForeColor = Theme.Dim, Font = Theme.Small, UseMnemonic = false, Tag = "" });
  }

  string SaveImage(Image img) {
    Paths.Ensure();
    // Characters in the trade key other than letters and digits become '_', and the millisecond
    // timestamp keeps saves made in quick succession apart.
    string key = new string(t.Key.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    string name = key + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", Util.Inv) + ".png";
    // Every attachment is stored as PNG, whatever its source format.
    img.Save(Path.Combine(Paths.Shots, name), System.Drawing.Imaging.ImageFormat.Png);
    return name;
  }

  void PasteShot() {
    try {
      Image img = null;
      if (Clipboard.ContainsImage()) img = Clipboard.GetImage();
      else if (Clipboard.ContainsFileDropList()) { var list = Clipboard.GetFileDropList(); if (list.Count > 0) img = Image.FromFile(list[0]); }
      if (img == null) { f.Toast("No picture on the clipboard. Use Win+Shift+S to snip part of the screen, then paste.", true); return; }
      // The image is disposed once written, which also releases a file opened by Image.FromFile.
      j.Shots.Add(SaveImage(img)); img.Dispose(); dirty = true; FillShots();
    } catch (Exception ex) { f.Toast("Paste failed: " + ex.Message, true); }
  }

  void AddShotFile() {
    // Each file is handled on its own, so one failure shows a message and the rest are still
    // added; dirty is set even if none succeeded.
    using (var d = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif", Multiselect = true })
      if (d.ShowDialog(this) == DialogResult.OK) {
        foreach (string fn in d.FileNames) {
          try { using (var img = Image.FromFile(fn)) j.Shots.Add(SaveImage(img)); }
          catch (Exception ex) { f.Toast(ex.Message, true); }
        }
        dirty = true; FillShots();
      }
  }

  void SnapScreen() {
    var owner = Owner;
    try {
      // Both this form and its owner are made transparent so neither appears in the capture.
      Opacity = 0; if (owner != null) owner.Opacity = 0;
      // DoEvents lets the windows repaint as transparent, and the pause gives the desktop time to
      // redraw underneath before the copy.
      Application.DoEvents(); System.Threading.Thread.Sleep(450);
      // Captures the whole monitor that shows this form.
      var b = Screen.FromControl(this).Bounds;
      using (var bmp = new Bitmap(b.Width, b.Height)) {
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
        j.Shots.Add(SaveImage(bmp));
      }
      dirty = true;
    } catch (Exception ex) { f.Toast("Snap failed: " + ex.Message, true); }
    finally { Opacity = 1; if (owner != null) owner.Opacity = 1; }
    // Runs after finally has restored both windows, whether or not the capture worked.
    FillShots();
  }

  void RemoveShot() {
    if (selShot == "") { f.Toast("Click a screenshot first.", true); return; }
    // The removal reaches the stored entry only when Save runs; dirty is set below so the question
    // appears.
    j.Shots.Remove(selShot);
    try { File.Delete(Path.Combine(Paths.Shots, selShot)); } catch { }
    // The EA's own picture goes too, so reopening the trade does not attach it again.
    foreach (string src in f.H.AutoShots(t)) if ("auto_" + Path.GetFileName(src) == selShot) try { File.Delete(src); } catch { }
    selShot = ""; dirty = true; FillShots();
  }

  // ============ save ============
  void Save() {
    j.Setup = setup.Text.Trim();
    j.Rating = rating.Value; j.Confidence = confidence.Value;
    // An empty string when no plan answer is picked.
    j.FollowedPlan = plan.Picked.FirstOrDefault() ?? "";
    j.EmotionsBefore = emoB.Picked.ToList(); j.EmotionsAfter = emoA.Picked.ToList();
    j.Mistakes = mistakes.Picked.ToList(); j.Tags = tags.Picked.ToList();
    // Notes are stored with LF line breaks; LoadTrade expands them again.
    j.Notes = notes.Text.Replace("\r\n", "\n"); j.Lessons = lessons.Text.Replace("\r\n", "\n");
    j.PlanEntry = Util.D(pEntry.Text); j.PlanSL = Util.D(pSL.Text); j.PlanTP = Util.D(pTP.Text); j.PlannedRisk = Util.D(pRisk.Text);

    // new setups and tags get added to the pick lists so they show up next time
    var st = f.S.Settings;
    if (j.Setup != "" && !st.List("setups", "Breakout;Pullback;Reversal;Range;Trend continuation;Liquidity sweep;News;Scalp;EA / automated").Contains(j.Setup))
      st.Set("setups", Rec.JoinList(st.List("setups", "Breakout;Pullback;Reversal;Range;Trend continuation;Liquidity sweep;News;Scalp;EA / automated").Concat(new[] { j.Setup })));
    foreach (var pair in new[] { Tuple.Create("tags", "A+ setup;London;New York;Asia;Counter-trend;With trend;Scaled in;Scaled out;Moved SL to BE;Partial close", j.Tags),
                                 Tuple.Create("emotions", "Calm;Confident;Patient;Focused;Anxious;FOMO;Greedy;Fearful;Revenge;Bored;Frustrated;Overconfident;Tired", j.EmotionsBefore.Concat(j.EmotionsAfter).ToList()),
                                 Tuple.Create("mistakes", "No stop loss;Moved stop loss;Entered too early;Entered too late;Chased price;Oversized;Closed too early;Held loser too long;Ignored my plan;Traded the news;Revenge trade;Overtraded", j.Mistakes) }) {
      var cur = st.List(pair.Item1, pair.Item2);
      // Values are matched against the current list ignoring case, so "fomo" is not appended when
      // "FOMO" is already there.
      var add = pair.Item3.Where(x => !cur.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
      if (add.Count > 0) st.Set(pair.Item1, Rec.JoinList(cur.Concat(add)));
    }
    // The settings are written before the entry, and t.J is then read back from the store after
    // PutEntry.
    f.S.SaveSettings(); f.S.PutEntry(j); t.J = f.S.Entry(t.Key);
    Changed = true; dirty = false;
  }

  void Step(int d) {
    // Does nothing without a sequence.
    if (seq == null) return;
    if (dirty) {
      var r = MessageBox.Show(this, "Save your notes for this trade first?", "GALBENO Trade Journal", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
      if (r == DialogResult.Cancel) return;
      if (r == DialogResult.Yes) Save();
    }
    // Example: at index 2, d = +1 loads seq[3]. Stepping past either end closes the form, with
    // dirty cleared so FormClosing does not ask a second time.
    int n = seq.IndexOf(t) + d;
    if (n >= 0 && n < seq.Count) LoadTrade(seq[n]); else { dirty = false; Close(); }
  }
}
}
