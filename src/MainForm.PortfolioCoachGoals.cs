/*
 * Builds and refreshes four views of the main window: portfolio tiles and charts, the state of one
 * prop-challenge account, a coach page that sends questions to an AI provider on a worker thread,
 * and a goals page for trading rules and limits. The refresh methods compare a selection signature
 * (folioSig, coachSig against selSig) and rebuild controls only when it changed; otherwise they
 * just repaint. The Build methods create the fields (cList, cHead, cAsk, gRules and the number
 * boxes) that the Refresh, Ask and Save methods use, so they must run first. Goals are read from
 * and written to S.Settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LORVOTIA {

public partial class MainForm {

    // --- Portfolio ---

    void RefreshPortfolio() {
        // portfolio: account tiles
        string sig = selSig + "|" + string.Join(",", SelLogins().Select(l => {
            // Each selected login is joined with its live equity and online flag, so a change in
            // selection or in any live figure gives a new signature and forces a full rebuild.
            AcctInfo a; return H.Accts.TryGetValue(l, out a) ? l + a.Equity + a.Online : l; }));
        // Same signature: nothing to rebuild, but tiles are still repainted so they draw current
        // values.
        if (sig == folioSig) {
            foreach (Control c in pTiles.Controls) c.Invalidate();
            return;
        }
        folioSig = sig;
        pTiles.SuspendLayout();
        // Every child of pTiles is treated as an AccountTile with a unique login; the cast and
        // ToDictionary throw otherwise.
        var have = pTiles.Controls.Cast<AccountTile>().ToDictionary(t => t.Login);
        var logins = SelLogins();
        // ToList takes a snapshot so tiles can be removed from Controls while looping.
        foreach (var t in have.Values.Where(t => !logins.Contains(t.Login)).ToList()) {
            pTiles.Controls.Remove(t);
            t.Dispose();
        }
        // Only logins without a tile get a new one, so existing tiles are kept.
        foreach (string l in logins) if (!have.ContainsKey(l)) {
            var t = new AccountTile(this, l) { Height = 318 };
            // The login comes from the clicked tile, so clicking opens that account's editor.
            t.Click += (s, e) => EditAccount(((AccountTile)s).Login);
            pTiles.Controls.Add(t);
        }
        foreach (Control c in pTiles.Controls) c.Invalidate();
        pTiles.ResumeLayout();

        // profit by account
        var rows = SelClosed.GroupBy(t => t.Login).Select(g => Tuple.Create(H.Label(g.Key), g.Sum(t => t.Net))).ToList();
        // Only accounts with positive net profit become slices; flat and losing accounts are left
        // out of the chart.
        pByAcct.Slices = rows.Where(x => x.Item2 > 0).ToList();
        pByAcct.Invalidate();

        // open exposure by instrument
        var exposure = Sel.Where(t => t.IsOpen).GroupBy(t => t.Instrument + (t.Side > 0 ? " long" : " short"))
            .Select(g => Tuple.Create(g.Key, g.Sum(t => t.Lots))).ToList();
        pExposure.Slices = exposure;
        pExposure.Invalidate();

        // correlation table between accounts (daily P/L)
        pCorr.Columns.Clear();
        pCorr.Rows.Clear();
        // Takes at most six accounts that have five or more closed trades, in order of first
        // appearance.
        var accts = SelClosed.GroupBy(t => t.Login).Where(g => g.Count() >= 5).Select(g => g.Key).Take(6).ToList();
        pCorr.Columns.Add("a", "Daily P/L correlation");
        foreach (string l in accts) pCorr.Columns.Add(l, Trunc(H.Label(l), 12));
        // The shared list of days aligns every account's series, with zero on days an account did
        // not trade, so all arrays have the same length as Corr needs.
        var days = SelClosed.Select(t => DayOf(t)).Distinct().ToList();
        Dictionary<string, double[]> series = accts.ToDictionary(a => a, a =>
            days.Select(d => SelClosed.Where(t => t.Login == a && DayOf(t) == d).Sum(t => t.Net)).ToArray());
        foreach (string a in accts) {
            var vals = new List<object> { Trunc(H.Label(a), 22) };
            // Coefficients are formatted with the invariant culture and parsed back below to pick
            // the cell colour.
            foreach (string b in accts) vals.Add(Corr(series[a], series[b]).ToString("0.00", Util.Inv));
            int r = pCorr.Rows.Add(vals.ToArray());
            for (int i = 1; i < vals.Count; i++) {
                double c = Util.D((string)vals[i]);
                // Rows are added in account order, so row r is account r and cell i - 1 == r is
                // the self-correlation on the diagonal; only off-diagonal values above 0.7 turn
                // amber.
                pCorr.Rows[r].Cells[i].Style.ForeColor = c > 0.7 && i - 1 != r ? Theme.Amber : Theme.Text;
            }
        }
        // With fewer than two qualifying accounts a message row is added beneath any rows already
        // shown.
        if (accts.Count < 2) pCorr.Rows.Add("Needs 2+ accounts with 5+ trades in this period.");
        LayoutFolio();
    }

    /// <summary>
    /// Keeps n - 1 characters plus an ellipsis, so the result is n long; for n = 12 a 20-character
    /// label becomes 11 characters and "…". Null is treated as empty.
    /// </summary>
    static string Trunc(string s, int n) { s = s ?? ""; return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }

    /// <summary>
    /// Pearson correlation over a.Length points. It returns 0 below three points or when either
    /// series is constant. Example: {1,2,3} against {2,4,6} gives 1, and against {6,4,2} gives -1.
    /// </summary>
    static double Corr(double[] a, double[] b) {
        int n = a.Length;
        if (n < 3) return 0;
        double ma = a.Average(), mb = b.Average(), num = 0, da = 0, db = 0;
        for (int i = 0; i < n; i++) {
            num += (a[i] - ma) * (b[i] - mb);
            da += (a[i] - ma) * (a[i] - ma);
            db += (b[i] - mb) * (b[i] - mb);
        }
        return da > 0 && db > 0 ? num / Math.Sqrt(da * db) : 0;
    }

    // prop challenge state of one account
    public PropState Prop(string login) {
        AccountMeta meta = S.Meta(login);
        var closed = H.All.Where(t => t.Login == login && t.Closed).OrderBy(t => t.CloseUtc).ToList();
        var st = new PropState();
        // Start balance is the balance when the first closed trade opened; with no history it
        // falls back to the configured start, then to the current balance.
        st.Start = closed.Count > 0 ? H.BalanceAt(login, closed[0].OpenUtc)
            : meta.StartBalance > 0 ? meta.StartBalance : H.BalanceAt(login, DateTime.UtcNow);
        // A last fallback of 1 keeps the ratios below from dividing by zero or a negative start.
        if (st.Start <= 0) st.Start = meta.StartBalance > 0 ? meta.StartBalance : 1;
        AcctInfo info;
        // Live account data is used only when it reports a positive balance; otherwise balance
        // comes from history, queried one minute past now.
        bool live = H.Accts.TryGetValue(login, out info) && info.Balance > 0;
        st.Balance = live ? info.Balance : H.BalanceAt(login, DateTime.UtcNow.AddMinutes(1));
        // Without live data, equity is balance plus the floating net of open trades.
        st.Equity = live ? info.Equity : st.Balance + H.All.Where(t => t.Login == login && t.IsOpen).Sum(t => t.Net);
        // With the LocalTime setting the day begins at local midnight; otherwise it begins at
        // midnight in the account's display time, converted back to UTC.
        DateTime dayStart = S.Settings.LocalTime ? DateTime.Today.ToUniversalTime() : H.FromDisp(H.Disp(DateTime.UtcNow, login).Date, login);
        st.DayStart = H.BalanceAt(login, dayStart);
        // Peak is the running balance replayed from Start through trades in close order, then
        // raised to the current balance if that is higher.
        double run = st.Start;
        st.Peak = run;
        foreach (Trade tr in closed) {
            run += tr.Net;
            st.Peak = Math.Max(st.Peak, run);
        }
        st.Peak = Math.Max(st.Peak, st.Balance);
        // Fraction of the daily allowance used; only losses count. DayStart 100000 at 5% allows
        // 5000; equity 98000 gives 2000 / 5000 = 0.4.
        if (meta.DailyLossPct > 0) st.DailyUsed = Math.Max(0, st.DayStart - st.Equity) / (st.DayStart * meta.DailyLossPct / 100);
        // Trailing rules measure drawdown from the peak, static ones from Start; the allowance
        // always uses Start. Start 100000, 10%, peak 104000, equity 97000 gives 7000 / 10000 =
        // 0.7.
        double from = meta.Trailing ? st.Peak : st.Start;
        if (meta.MaxLossPct > 0) st.MaxUsed = Math.Max(0, from - st.Equity) / (st.Start * meta.MaxLossPct / 100);
        // Target progress is negative below Start; balance 103000 against an 8% target gives 3000
        // / 8000 = 0.375.
        if (meta.TargetPct > 0) st.Target = (st.Balance - st.Start) / (st.Start * meta.TargetPct / 100);
        var daily = closed.GroupBy(t => DayOf(t)).Select(g => g.Sum(t => t.Net)).ToList();
        st.Days = daily.Count;
        double total = closed.Sum(t => t.Net);
        // Percent of total profit made on the best day, 0 unless total and best day are positive;
        // best day 600 of 1500 gives 40.
        st.BestDayShare = total > 0 && daily.Count > 0 && daily.Max() > 0 ? 100 * daily.Max() / total : 0;
        return st;
    }

    // ---------------- AI COACH ----------------

    void BuildCoach() {
        Panel p = NewPage("coach", false);

        // right hand panel: free form question box
        Panel rightBar = new Panel { Dock = DockStyle.Right, Width = 460, BackColor = Theme.Bg };
        Panel gap = new Panel { Dock = DockStyle.Right, Width = 14, BackColor = Theme.Bg };
        cBanner = new AiCoachBanner { Dock = DockStyle.Top };
        Panel gap2 = new Panel { Dock = DockStyle.Top, Height = 12, BackColor = Theme.Bg };
        CardPanel ask = new CardPanel("Ask your coach anything") { Dock = DockStyle.Fill };
        FlowLayoutPanel chips = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 78, BackColor = Theme.Card };
        string[] qs = { "What is my biggest leak?", "Review my last week", "Plan for tomorrow", "Am I ready for a prop challenge?" };
        foreach (string q in qs) {
            var b = new BButton(q.ToUpperInvariant(), 202) { Height = 32, Margin = new Padding(0, 0, 8, 6) };
            b.Font = Theme.F(7.5f, FontStyle.Bold);
            string qq = q;
            // Each quick-question button fills the box with its own question and asks at once.
            b.Click += (s, e) => { cAsk.Text = qq; AskAi(); };
            chips.Controls.Add(b);
        }
        cAsk = Box(400, multi: true); cAsk.Dock = DockStyle.Top; cAsk.Height = 70;
        Panel askRow = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Theme.Card };
        cAskBtn = BButton.Primary("ASK THE COACH", 170); cAskBtn.Location = new Point(0, 8);
        cAskBtn.Click += (s, e) => AskAi();
        var copy = new BButton("COPY ANSWER", 140) { Location = new Point(182, 8) };
        // Does nothing when there is no answer; clipboard failures are swallowed.
        copy.Click += (s, e) => { if (cAnswer.Text != "") try { Clipboard.SetText(cAnswer.Text); Toast("Copied.", false); } catch {} };
        askRow.Controls.Add(cAskBtn);
        askRow.Controls.Add(copy);
        cAnswer = Box(400, multi: true); cAnswer.Dock = DockStyle.Fill; cAnswer.ReadOnly = true; cAnswer.BackColor = Theme.Bg;
        cAnswer.Text = "Pick a quick question above or type your own.\r\n\r\nYour coach sees the trades in the current view - numbers, setups, mistakes, emotions and your diary - and tells you what to keep, what to stop and what to try next.";
        Panel aiSwitch = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Theme.Card };
        cUsing = Lbl("", Theme.Small, Theme.Dim, 0, 10);
        cSwitch = new LinkLabel {
            Location = new Point(0, 30), AutoSize = true, Font = Theme.F(8.5f, FontStyle.Bold),
            LinkColor = Theme.Gold, ActiveLinkColor = Theme.Text, VisitedLinkColor = Theme.Gold,
            BackColor = Theme.Card, LinkBehavior = LinkBehavior.HoverUnderline
        };
        cSwitch.LinkClicked += (s, e) => SwitchAiClicked();
        aiSwitch.Controls.Add(cUsing);
        aiSwitch.Controls.Add(cSwitch);
        // WinForms docks the last added control outermost, so the Fill box goes in first and the
        // top-docked parts in reverse; top to bottom this gives chips, question box, button row,
        // answer, then the switch panel at the bottom.
        ask.Controls.Add(cAnswer);
        ask.Controls.Add(aiSwitch);
        ask.Controls.Add(askRow);
        ask.Controls.Add(cAsk);
        ask.Controls.Add(chips);
        rightBar.Controls.Add(ask);
        rightBar.Controls.Add(gap2);
        rightBar.Controls.Add(cBanner);
        RefreshAiChoice();

        // left: the suggestions
        Panel left = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        cHead = new CoachHead(this) { Dock = DockStyle.Top, Height = 150 };
        Panel gap3 = new Panel { Dock = DockStyle.Top, Height = 14, BackColor = Theme.Bg };
        cList = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true };
        DoubleBuffer(cList);
        // Cards are laid out again on every resize so their width follows the panel.
        cList.Resize += (s, e) => LayoutInsights();
        left.Controls.Add(cList);
        left.Controls.Add(gap3);
        left.Controls.Add(cHead);

        // Same reverse docking: rightBar takes the right edge, the gap sits beside it and left
        // fills the rest.
        p.Controls.Add(left);
        p.Controls.Add(gap);
        p.Controls.Add(rightBar);
    }

    void RefreshCoach() {
        cHead.Invalidate();
        RefreshAiChoice();
        // Header and AI choice refresh on every call; cards are rebuilt only when the selection
        // signature changed.
        if (coachSig == selSig) return;
        coachSig = selSig;
        cList.SuspendLayout();
        // Old cards are removed from a snapshot and disposed before new ones are added.
        foreach (Control c in cList.Controls.Cast<Control>().ToList()) { cList.Controls.Remove(c); c.Dispose(); }
        foreach (Insight i in Ins) cList.Controls.Add(new InsightCard(i));
        LayoutInsights();
        cList.ResumeLayout();
    }

    void LayoutInsights() {
        // Start at minus the scroll offset, since child locations in an auto-scrolling panel are
        // relative to its visible area; without it cards would jump when the panel is scrolled.
        int y = -cList.VerticalScroll.Value;
        // Width leaves room for the scrollbar and never drops below 300.
        int w = Math.Max(300, cList.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
        foreach (InsightCard c in cList.Controls) {
            c.Width = w; c.FitHeight(); c.Location = new Point(0, y); y += c.Height + 10;
        }
    }

    // ---------------- AI ASK ----------------

    void AskAi() {
        AiProvider pv = Ai.Current(S.Settings);
        string key = Ai.Key(S.Settings, pv);
        // Relay providers need a valid licence and keyed providers a key; both are checked before
        // the question is read.
        if (pv.IsRelay && !Licence.Valid) {
            cAnswer.Text = "The GALBENO AI Coach comes with a valid licence on this PC: Help > Licence.";
            return;
        }
        if (pv.NeedsKey && key == "") {
            cAnswer.Text = "Pick an AI and add its key first: Settings > AI coach.\r\n\r\nGroq, Google Gemini and OpenRouter give you a free key in a minute - no card needed. Ollama is free, needs no key and runs on this PC. Claude (Anthropic) gives the strongest answers and is billed to your own account.\r\n\r\nEverything else on this page works without it.";
            return;
        }
        string q = cAsk.Text.Trim();
        if (q == "") { cAsk.Focus(); return; }
        // Context and model are read on the UI thread, so the worker only uses the captured
        // strings.
        string ctx = Coach.Context(SelClosed, H, DayOf, Ins);
        string model = Ai.Model(S.Settings, pv);
        // The button stays disabled until the callback re-enables it, preventing overlapping
        // requests.
        cAskBtn.Enabled = false;
        cAnswer.Text = pv.Short + " is looking at your trades…";
        new Thread(() => {
            string ans;
            string used = model;
            // Ai.Ask can change the model through used; a changed model is saved for this provider
            // on the UI thread.
            try { ans = Ai.Ask(pv, key, ref used, ctx, q); }
            catch (Exception ex) { ans = "Error: " + ex.Message; }
            // BeginInvoke throws if the window handle is gone; that case is swallowed and the
            // answer dropped.
            try {
                BeginInvoke((Action)(() => {
                    if (used != model) { S.Settings.Set("aimodel." + pv.Id, used); S.SaveSettings(); }
                    // Collapsing CRLF to LF first keeps existing pairs from doubling: "a\r\nb\nc"
                    // becomes "a\r\nb\r\nc".
                    cAnswer.Text = ans.Replace("\r\n", "\n").Replace("\n", "\r\n");
                    cAskBtn.Enabled = true;
                }));
            } catch { }
        }) { IsBackground = true }.Start();
    }

    // ---------------- GOALS ----------------

    void BuildGoals() {
        Panel p = NewPage("goals", true);
        CardPanel left = new CardPanel("My trading rules - one per line") { Location = new Point(0, 0), Size = new Size(620, 520) };
        gRules = Box(580, multi: true); gRules.Location = new Point(18, 44); gRules.Size = new Size(582, 400);
        gRules.Font = Theme.F(10.5f);
        var save = BButton.Primary("SAVE RULES & GOALS", 200); save.Location = new Point(18, 460);
        save.Click += (s, e) => SaveGoals();
        Label tip = Lbl("Your rules show as a checklist in the Diary every day.", Theme.Small, Theme.Dim, 232, 470);
        left.Controls.AddRange(new Control[] { gRules, save, tip });

        CardPanel right = new CardPanel("Limits and targets") { Location = new Point(640, 0), Size = new Size(520, 300) };
        int y = 46;
        gMaxTrades = Num(right, "Max trades per day", y, 0, 1000, 0, "0 = no cap. Shown on the Dashboard and checked by the coach."); y += 44;
        gDayLoss = Num(right, "Daily loss limit (money)", y, 0, 10000000, 2, "Stop trading for the day when you have lost this much (all accounts in the view)."); y += 44;
        gRisk = Num(right, "Default risk per trade (money)", y, 0, 10000000, 2, "Used to work out R for trades without a stop loss. Leave 0 to only use stop losses."); y += 44;
        gWeek = Num(right, "Weekly profit target", y, 0, 10000000, 2, "0 = none."); y += 44;
        gMonth = Num(right, "Monthly profit target", y, 0, 10000000, 2, "0 = none.");
        gBars = new GoalBars(this) { Location = new Point(640, 316), Size = new Size(520, 204) };
        p.Controls.AddRange(new Control[] { left, right, gBars });
        // Layout uses a width of at least 1000; the rules card gets 52% and the limits card the
        // rest after a 20 px gap. Client 1400 with a 17 px scrollbar gives 1381, left 718, right
        // at 738 and 643 wide.
        p.Resize += (s, e) => {
            int wide = Math.Max(1000, p.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
            left.Width = (int)(wide * 0.52);
            gRules.Width = left.Width - 38;
            right.Left = left.Width + 20; right.Width = wide - right.Left;
            gBars.Left = right.Left; gBars.Width = right.Width;
        };
    }

    /// <summary>
    /// Adds a label, number box and help dot in one row of parent at height y and returns the box
    /// for the caller to keep.
    /// </summary>
    NumericUpDown Num(Control parent, string label, int y, decimal min, decimal max, int dec, string help) {
        Label l = Lbl(label, Theme.Body, Theme.Text, 18, y + 3);
        var n = new NumericUpDown {
            Location = new Point(300, y), Width = 150, Minimum = min, Maximum = max, DecimalPlaces = dec,
            BackColor = Theme.Bg, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, ThousandsSeparator = true
        };
        var ih = new InfoDot { Location = new Point(462, y + 4) };
        tips.SetToolTip(ih, help);
        parent.Controls.Add(l);
        parent.Controls.Add(n);
        parent.Controls.Add(ih);
        return n;
    }

    /// <summary>
    /// Setting Value outside Minimum and Maximum throws, so stored values are clamped first; a
    /// saved 2000 for max trades becomes 1000.
    /// </summary>
    static decimal Dec(double v, NumericUpDown n) { return (decimal)Math.Max((double)n.Minimum, Math.Min((double)n.Maximum, v)); }

    void RefreshGoals() {
        // Rules are not reloaded while the box has focus, so text being typed is kept; the default
        // list applies when nothing is stored.
        if (!gRules.Focused) gRules.Text = string.Join("\r\n", S.Settings.List("rules", "I only take trades that match my plan;I set a stop loss before I enter;I risk no more than my fixed amount per trade;I stop for the day after my daily loss limit;I do not move my stop loss further away;I journal every trade the same day"));
        gMaxTrades.Value = Dec(S.Settings.Num("maxTrades", 0), gMaxTrades);
        gDayLoss.Value = Dec(S.Settings.Num("dayLoss", 0), gDayLoss);
        gRisk.Value = Dec(S.Settings.Num("risk", 0), gRisk);
        gWeek.Value = Dec(S.Settings.Num("weekTarget", 0), gWeek);
        gMonth.Value = Dec(S.Settings.Num("monthTarget", 0), gMonth);
        gBars.Invalidate();
    }

    void SaveGoals() {
        string[] lines = gRules.Text.Replace("\r", "").Split('\n');
        // Semicolons separate rules in storage, so any inside a rule become commas; blank lines
        // are dropped.
        var clean = lines.Select(x => x.Trim().Replace(";", ",")).Where(x => x != "").ToList();
        S.Settings.Set("rules", string.Join(";", clean));
        S.Settings.Set("maxTrades", Util.F((double)gMaxTrades.Value));
        S.Settings.Set("dayLoss", Util.F((double)gDayLoss.Value));
        S.Settings.Set("risk", Util.F((double)gRisk.Value));
        S.Settings.Set("weekTarget", Util.F((double)gWeek.Value));
        S.Settings.Set("monthTarget", Util.F((double)gMonth.Value));
        // Settings are written out before the forced recompute and the toast.
        S.SaveSettings();
        Recompute(force: true);
        Toast("Rules and goals saved.", false);
    }
}

}
