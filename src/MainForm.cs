/*
 * Builds and runs the main window: a left navigation column, a header with page title and account
 * and period filters, a bottom status line, and a content area holding one hidden panel per page.
 * Show picks which page panel is visible and refreshes it through RefreshPage. Recompute turns the
 * current account and period choice into the shared Sel, SelClosed, St and Ins values and then
 * refreshes the open page. OnTick calls H.Poll; when that reports a change, it links planned
 * trades, announces newly closed trades through a toast and the tray balloon, and reruns
 * Recompute. The trade and manual-trade dialogs call H.Build and force a Recompute after any
 * change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTIA
{
    // ===================== Window, tray, pages and shared helpers =====================
    public partial class MainForm : Form
    {
        /// <summary>
        /// The tray icon starts hidden and only becomes visible when NotifyNewTrades shows a
        /// balloon. Clicking that balloon restores the window and opens the trade stored in
        /// balloonKey. If no trade has that key any more, the window is only restored. Exit hides
        /// the icon before closing so it does not stay behind in the tray.
        /// </summary>
        private void BuildTray()
        {
            tray = new NotifyIcon { Text = "GALBENO Trade Journal", Visible = false };
            // Falls back to the generic application icon when the form has none; if setting the
            // icon throws, the tray simply has no icon.
            try { tray.Icon = this.Icon ?? System.Drawing.SystemIcons.Application; } catch { }
            tray.DoubleClick += (s, e) => RestoreFromTray();
            tray.BalloonTipClicked += (s, e) => { RestoreFromTray(); if (balloonKey != "") { var t = H.All.FirstOrDefault(x => x.Key == balloonKey); if (t != null) OpenTrade(t, null); } };
            var m = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
            m.Items.Add("Open GALBENO Trade Journal", null, (s, e) => RestoreFromTray());
            m.Items.Add("Exit", null, (s, e) => { tray.Visible = false; Close(); });
            tray.ContextMenuStrip = m;
        }
        /// <summary>
        /// The window is shown before its state is restored, so it comes back visible and
        /// normal-sized from a minimized tray state. Mono raises Resize inside Show while the
        /// state still reads Minimized; restoring keeps HideToTray from hiding the window again.
        /// </summary>
        private void RestoreFromTray() { restoring = true; Show(); WindowState = FormWindowState.Normal; restoring = false; Activate(); }

        /// <summary>
        /// Docked controls are laid out in reverse order of adding, so the last control added to a
        /// container docks first. That is why the page content is added before the toast, header
        /// and side panel, and why the navigation list is written bottom-up.
        /// </summary>
        private void BuildShell()
        {
            side = new Panel { Dock = DockStyle.Left, Width = 232, BackColor = Theme.Side };

            var foot = new Label { Dock = DockStyle.Bottom, Height = 54, ForeColor = Theme.Dim, Font = Theme.Small,
                Padding = new Padding(22, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, Text = "v1.00  ·  vendor.example", Cursor = Cursors.Hand, UseMnemonic = false };
            foot.Click += (s, e) => OpenUrl("https://vendor.example/");
            side.Controls.Add(foot);

            // Each row is page key, icon name and caption. The rows run from bottom to top because
            // the last docked item added ends up at the top, so Dashboard shows first.
            string[][] items = {
                new[]{"help","help","Help & Guide"},
                new[]{"settings","set","Settings"},
                new[]{"term","term","Terminals"},
                new[]{"goals","goals","Goals & Rules"},
                new[]{"coach","coach","AI Coach"},
                new[]{"folio","folio","Portfolio"},
                new[]{"analytics","chart","Analytics"},
                new[]{"diary","diary","Diary"},
                new[]{"cal","cal","Calendar"},
                new[]{"trades","trades","Trades"},
                new[]{"dash","dash","Dashboard"},
            };
            foreach (var it in items)
            {
                // The page key lives in Tag; the click handler reads it back from the sender and
                // passes it to Show.
                var n = new IconNav(it[1], it[2]) { Tag = it[0] };
                n.Click += (s, e) => Show((string)((Control)s).Tag);
                side.Controls.Add(n); nav.Add(n);
            }
            // Added after the nav items, so this 12-pixel spacer docks above them, under the logo.
            side.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12, BackColor = Theme.Side });
            var logo = new Logo { Height = 100 };
            // A missing or unreadable logo image is ignored and the logo is left without an image.
            if (Payload.Logo != null) try { logo.Img = Image.FromStream(new MemoryStream(Payload.Logo)); } catch { }
            logo.Cursor = Cursors.Hand;
            logo.Click += (s, e) => OpenUrl("https://vendor.example/");
            side.Controls.Add(logo);

            header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Theme.Bg };
            title = Theme.Lbl("", Theme.H1, Theme.Text); title.Location = new Point(30, 16);
            subtitle = Theme.Lbl("", Theme.Body, Theme.Dim); subtitle.Location = new Point(32, 50);
            header.Controls.Add(title); header.Controls.Add(subtitle);

            // top-right filter band: account / period / new trade, laid out and re-anchored together
            filterBar = new Panel { Height = 40, Width = 640, BackColor = Theme.Bg, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            var addBtn = BButton.Primary("+  NEW TRADE", 132);
            // Right-to-left inside the 640-wide band: the button sits at x 508, the period box 12
            // px to its left at 640-132-12-150 = 346, and the account box another 12 px left at
            // 346-12-230 = 104.
            addBtn.Location = new Point(filterBar.Width - 132, 2); addBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            addBtn.Click += (s, e) => NewManualTrade(null);
            tips.SetToolTip(addBtn, "Type in a trade by hand, or plan one before you take it. Planned trades link to the real trade from your terminal automatically.");
            fPeriod = Combo(150);
            fPeriod.Location = new Point(filterBar.Width - 132 - 12 - 150, 6); fPeriod.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            fPeriod.Items.AddRange(new object[]{"Today","This week","This month","Last 30 days","Last 90 days","This year","All time","Custom…"});
            // The saved index is clamped to 0..7, with 6 (All time) as the default. For example, a
            // stored 9 becomes 7. The change handler is attached afterwards, so this start-up
            // selection triggers no recompute.
            fPeriod.SelectedIndex = Math.Max(0, Math.Min(7, (int)S.Settings.Num("period", 6)));
            // When Custom is picked and its dialog is cancelled, the box falls back to All time.
            // That nested change fires this handler again with index 6, which saves and
            // recomputes, so the outer call returns early to avoid doing both twice.
            fPeriod.SelectedIndexChanged += (s, e) => { if (fPeriod.SelectedIndex == 7 && !PickCustom()) { fPeriod.SelectedIndex = 6; return; } S.Settings.Set("period", fPeriod.SelectedIndex.ToString()); S.SaveSettings(); Recompute(true); };
            fAcct = Combo(230);
            fAcct.Location = new Point(fPeriod.Left - 12 - 230, 6); fAcct.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // fillingAcct is set while FillAccounts rebuilds the list, so the clearing and
            // reselecting there do not each trigger a recompute.
            fAcct.SelectedIndexChanged += (s, e) => { if (!fillingAcct) Recompute(true); };
            filterBar.Controls.AddRange(new Control[] { fAcct, fPeriod, addBtn });
            header.Controls.Add(filterBar);
            // Keeps the filter band 28 px from the header's right edge and 22 px from its top
            // whenever the header is resized.
            header.Resize += (s, e) => filterBar.Location = new Point(header.Width - filterBar.Width - 28, 22);

            toast = new Label { Dock = DockStyle.Bottom, Height = 30, BackColor = Theme.Side, ForeColor = Theme.Dim, Font = Theme.Small, Padding = new Padding(30, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(28, 4, 28, 18) };

            // Fill content is added first and the side panel last, so the side panel takes the
            // full window height and the header and toast span only the width to its right.
            Controls.Add(content); Controls.Add(toast); Controls.Add(header); Controls.Add(side);
        }

        /// <summary>
        /// Returns true only when APPLY is pressed; closing the dialog any other way returns false
        /// and leaves customFrom and customTo unchanged. Both dates drop their time part. A To
        /// earlier than From is raised to From, so the range is at least one day; for example From
        /// on the 10th and To on the 5th gives the 10th to the 10th.
        /// </summary>
        private bool PickCustom()
        {
            using (var f = new Form { Text = "Custom period", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(360, 150), BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.Body, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false })
            {
                var a = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = customFrom, Location = new Point(70, 18), Width = 140 };
                var b = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = customTo, Location = new Point(70, 54), Width = 140 };
                var la = Theme.Lbl("From", Theme.Body, Theme.Dim); la.Location = new Point(18, 21);
                var lb = Theme.Lbl("To", Theme.Body, Theme.Dim); lb.Location = new Point(18, 57);
                var ok = BButton.Primary("APPLY", 110); ok.Location = new Point(230, 100); ok.Click += (s, e) => { f.DialogResult = DialogResult.OK; f.Close(); };
                f.Controls.AddRange(new Control[] { a, b, la, lb, ok });
                if (f.ShowDialog(this) != DialogResult.OK) return false;
                customFrom = a.Value.Date; customTo = b.Value.Date < a.Value.Date ? a.Value.Date : b.Value.Date; return true;
            }
        }

        /// <summary>
        /// Unknown keys are ignored. Leaving the diary with unsaved edits saves them before
        /// switching. Every key registered through NewPage needs an entry in the titles table
        /// below, or the lookup throws KeyNotFoundException.
        /// </summary>
        public void Show(string key)
        {
            if (!pages.ContainsKey(key)) return;
            if (page == "diary" && key != "diary" && diaryDirty) SaveDiary();
            page = key;
            foreach (var n in nav) { n.Selected = (string)n.Tag == key; n.Invalidate(); }
            foreach (var kv in pages) kv.Value.Visible = kv.Key == key;
            var titles = new Dictionary<string, string[]> {
                {"dash", new[]{"Dashboard","Your trading at a glance."}},
                {"trades",new[]{"Trades","Every trade from your terminals plus the ones you add. Double-click a trade to journal it."}},
                {"cal",new[]{"Calendar","Green and red days. Click a day for its trades and diary."}},
                {"diary",new[]{"Diary","Plan the day before, review it after. Your mood and sleep feed the coach."}},
                {"analytics",new[]{"Analytics","Where you make money, where you lose it, and why."}},
                {"folio",new[]{"Portfolio","All accounts side by side, with prop-firm limits."}},
                {"coach",new[]{"AI Coach","Personal findings from your own trades - and an AI you can ask."}},
                {"goals",new[]{"Goals & Rules","Your rules and limits. The journal checks every day against them."}},
                {"term",new[]{"Terminals","Every MT4 and MT5 terminal on this PC. The journal EA is installed into each one for you."}},
                {"settings",new[]{"Settings","Accounts, prop-firm limits, lists, AI and your data."}},
                {"help",new[]{"Help & Guide","How the journal works, step by step."}},
            };
            title.Text = titles[key][0]; subtitle.Text = titles[key][1];
            // The filter band is shown only on pages that read the account and period selection.
            filterBar.Visible = key == "dash" || key == "trades" || key == "cal" || key == "analytics" || key == "folio" || key == "coach";
            // A full refresh is passed so pages that rebuild only on full refresh (diary list,
            // terminals, settings) are rebuilt when they are opened.
            RefreshPage(true);
        }

        /// <summary>
        /// The panel starts hidden and is stored under its key, replacing any earlier panel with
        /// the same key in the lookup. Show is what makes it visible.
        /// </summary>
        public Panel NewPage(string key, bool scroll)
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false, AutoScroll = scroll };
            DoubleBuffer(p);
            content.Controls.Add(p); pages[key] = p; return p;
        }

        /// <summary>
        /// The message stays until the next toast replaces it. It is prefixed with local time and
        /// shown red for problems, gold otherwise.
        /// </summary>
        public void Toast(string msg, bool bad = false)
        {
            toast.Text = DateTime.Now.ToString("HH:mm:ss") + "   " + msg;
            toast.ForeColor = bad ? Theme.Red : Theme.Gold;
        }

        /// <summary>
        /// Any failure to start the URL is silently ignored.
        /// </summary>
        public static void OpenUrl(string u) { try { System.Diagnostics.Process.Start(u); } catch { } }

        // ---------- common widgets ----------
        public static ComboBox Combo(int w)
        {
            // DropDownList style means only listed items can be chosen; free text cannot be typed.
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = w, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card2, ForeColor = Theme.Text, Font = Theme.Body };
        }
        public static TextBox Box(int w, bool multi = false)
        {
            var t = new TextBox { Width = w, BackColor = Theme.Bg, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Body, Multiline = multi };
            // Multi-line boxes get a vertical scrollbar and take Enter as a new line instead of
            // passing it to the form.
            if (multi) { t.ScrollBars = ScrollBars.Vertical; t.AcceptsReturn = true; }
            return t;
        }
        // DataGridView with double-buffering switched on
        public static DataGridView Grid()
        {
            var g = new DataGridView();
            Theme.StyleGrid(g);
            DoubleBuffer(g);
            return g;
        }
        public static Label Lbl(string t, Font f, Color c, int x, int y)
        {
            var l = Theme.Lbl(t, f, c); l.Location = new Point(x, y); return l;
        }

        /// <summary>
        /// Day key used for period filtering and for the day-based statistics: the date part of
        /// H.Disp for the trade.
        /// </summary>
        public DateTime DayOf(Trade t) { return H.Disp(t).Date; }

        /// <summary>
        /// The one currency shared by all selected accounts, with accounts reporting an empty
        /// currency ignored. For example EUR, EUR and empty gives "EUR", while EUR and USD gives
        /// "", as does an empty selection.
        /// </summary>
        public string Ccy
        {
            get
            {
                var logins = SelLogins();
                if (logins.Count == 0) return "";
                var set = logins.Select(l => H.Currency(l)).Where(x => x != "").Distinct().ToList();
                return set.Count == 1 ? set[0] : "";
            }
        }
        /// <summary>
        /// Adds the currency suffix only when Ccy finds a single currency, so mixed-currency totals
        /// are shown bare.
        /// </summary>
        public string Money(double v) { string c = Ccy; return Util.Signed(v) + (c == "" ? "" : " " + c); }

        /// <summary>
        /// A signature of the visible logins and their labels makes repeated calls on each tick
        /// cheap and leaves the user's choice untouched until accounts or labels change. On a
        /// rebuild, the current key is kept, or on first fill the saved "acct" setting; if that key
        /// is no longer listed, the choice falls back to All accounts.
        /// </summary>
        private void FillAccounts()
        {
            var logins = H.Logins().Where(l => !H.Hidden(l)).ToList();
            string sig = string.Join("|", logins.Select(l => l + "=" + H.Label(l)));
            if (sig == acctSig) return;
            acctSig = sig;
            fillingAcct = true;
            string keep = fAcct.SelectedItem is Item ? ((Item)fAcct.SelectedItem).Key : S.Settings.Get("acct", "");
            fAcct.Items.Clear(); fAcct.Items.Add(new Item("", "All accounts"));
            foreach (string l in logins) fAcct.Items.Add(new Item(l, H.Label(l)));
            int idx = 0;
            // When the key is not found, idx stays 0, the All accounts item whose empty key means
            // no account filter.
            for (int i = 0; i < fAcct.Items.Count; i++) if (((Item)fAcct.Items[i]).Key == keep) idx = i;
            fAcct.SelectedIndex = idx;
            fillingAcct = false;
        }

        /// <summary>
        /// An empty key means all accounts; this is also returned when nothing is selected.
        /// </summary>
        public string AcctKey { get { return fAcct.SelectedItem is Item ? ((Item)fAcct.SelectedItem).Key : ""; } }

        public List<string> SelLogins()
        {
            string k = AcctKey;
            // A chosen account is returned as is, without checking whether it is hidden.
            if (k != "") return new List<string> { k };
            return H.Logins().Where(l => !H.Hidden(l)).ToList();
        }

        /// <summary>
        /// from is the inclusive first day. to stays DateTime.MaxValue (open-ended) for every
        /// choice except Custom. The default branch covers All time and a missing selection (-1).
        /// </summary>
        public void PeriodRange(out DateTime from, out DateTime to)
        {
            DateTime today = DateTime.Today;
            to = DateTime.MaxValue;
            switch (fPeriod.SelectedIndex)
            {
                case 0: from = today; break;
                // Weeks start on Monday: Sunday gives (0+6)%7 = 6 days back, and Wednesday gives
                // (3+6)%7 = 2 days back.
                case 1: from = today.AddDays(-(((int)today.DayOfWeek + 6) % 7)); break;
                case 2: from = new DateTime(today.Year, today.Month, 1); break;
                // Going back 29 days rather than 30 makes today the 30th day of the range; the
                // 90-day case below works the same way.
                case 3: from = today.AddDays(-29); break;
                case 4: from = today.AddDays(-89); break;
                case 5: from = new DateTime(today.Year, 1, 1); break;
                case 7: from = customFrom; to = customTo; break;
                default: from = DateTime.MinValue; break;
            }
        }
        public string PeriodName
        {
            // Custom shows the start as day and short month and the end with a two-digit year,
            // using invariant culture; an empty selection gives "".
            get { return fPeriod.SelectedItem == null ? "" : (fPeriod.SelectedIndex == 7 ? customFrom.ToString("dd MMM", Util.Inv) + " - " + customTo.ToString("dd MMM yy", Util.Inv) : fPeriod.SelectedItem.ToString()); }
        }

        /// <summary>
        /// FillAccounts must run before AcctKey and the signature are read, so a newly appeared or
        /// removed account is reflected in this pass.
        /// </summary>
        public void Recompute(bool force)
        {
            DateTime from, to;
            FillAccounts();
            PeriodRange(out from, out to);
            // This signature covers every input that changes the selection or its stats. Without
            // force, an unchanged signature skips the whole rebuild. Any new input that affects
            // Sel, St or Ins must be added here, or a change to it won't show until something else
            // changes.
            string sig = H.Version + "|" + AcctKey + "|" + fPeriod.SelectedIndex + "|" + from.Ticks + "|" + to.Ticks + "|" + S.Settings.Get("time","") + "|" + S.Journal.Count + "|" + S.Settings.Get("risk","") + "|" + S.Settings.Get("maxTrades","") + "|" + S.Settings.Get("dayLoss","");
            if (!force && sig == selSig) return;
            selSig = sig;
            // The chosen account is stored so FillAccounts can reselect it after a restart; it is
            // only written to disk by a later SaveSettings.
            S.Settings.Set("acct", AcctKey);
            var logins = new HashSet<string>(SelLogins());
            // Planned trades are left out. Open trades are always included whatever the period;
            // all others must fall on a day inside from..to, both ends inclusive.
            Sel = H.All.Where(t => logins.Contains(t.Login) && !t.IsPlanned && (t.IsOpen || (DayOf(t) >= from && DayOf(t) <= to))).ToList();
            SelClosed = Sel.Where(t => t.Closed).OrderBy(t => t.CloseUtc).ToList();
            St = Stats.Compute(SelClosed, DayOf, H.StartFor(SelClosed), H.OpsFor(logins), S.Settings.DefaultRisk);
            // If the analysis fails, the failure becomes a single insight carrying its message, so
            // the coach page shows the error and the rest of the recompute still runs.
            try { Ins = Coach.Analyse(SelClosed, H, DayOf); } catch (Exception ex) { Ins = new List<Insight> { new Insight { Title = "Coach error", Detail = ex.Message } }; }
            RefreshPage(force);
            UpdateBadges();
        }

        private void UpdateBadges()
        {
            int n = UnjournaledRecent().Count;
            // The badge is only repainted when its count actually changes.
            foreach (var nv in nav) if ((string)nv.Tag == "trades" && nv.Badge != n) { nv.Badge = n; nv.Invalidate(); }
        }

        /// <summary>
        /// Closed within the last seven days (UTC), not yet journaled, on a visible account and not
        /// sample data, oldest first. It ignores the account and period filters, so the badge does
        /// not change with them.
        /// </summary>
        public List<Trade> UnjournaledRecent()
        {
            DateTime cut = DateTime.UtcNow.AddDays(-7);
            return H.All.Where(t => t.Closed && t.CloseUtc >= cut && !t.Journaled && !H.Hidden(t.Login) && !t.IsSample).OrderBy(t => t.CloseUtc).ToList();
        }

        // ---------- per-page refresh dispatcher ----------
        private void RefreshPage(bool full)
        {
            // Any exception from a page refresh is handed to Crash.Report instead of escaping into
            // the caller, which can be the timer tick.
            try
            {
                switch (page)
                {
                    case "dash": RefreshDashboard(); break;
                    case "trades": RefreshTrades(); break;
                    case "cal": RefreshCalendar(); break;
                    // The diary list is rebuilt only on a full refresh, so a timer pass leaves the
                    // list and any entry being edited alone.
                    case "diary": if (full) RefreshDiaryList(); break;
                    case "analytics": RefreshAnalytics(); break;
                    case "folio": RefreshPortfolio(); break;
                    case "coach": RefreshCoach(); break;
                    case "goals": RefreshGoals(); break;
                    case "term": if (full) RescanTerminals(false); break;
                    case "settings":
                        // only rebuild Settings when the page is actually being opened, otherwise a half-typed
                        // risk or a copied login gets wiped on the next tick
                        if (full) RefreshSettings();
                        break;
                }
            }
            catch (Exception ex) { Crash.Report(ex, false); }
        }

        // ---------- timer ----------
        private void OnTick()
        {
            // Poll failures show as a red toast and count as no change. Every 5th tick without a
            // change refreshes only the pages showing live values, and every 30th tick rescans
            // terminals whatever happened.
            tickCount++;
            bool changed = false;
            try { changed = H.Poll(); }
            catch (Exception ex) { Toast("Reading terminal data: " + ex.Message, true); }
            if (changed)
            {
                // Automatic linking is on unless the "autolink" setting turns it off; a toast
                // appears only when at least one planned trade was linked.
                if (S.Settings.Flag("autolink", true)) { int n = H.AutoLink(); if (n > 0) Toast("Linked " + n + " planned trade(s) to the real trades from your terminal.", false); }
                NotifyNewTrades();
                // Not forced, so the rebuild is skipped when the Recompute signature has not
                // changed.
                Recompute(false);
            }
            else if (tickCount % 5 == 0)
            {
                // floating P/L must refresh even when no new files arrived
                if (page == "dash" || page == "folio" || page == "term") RefreshPage(false);
            }
            if (tickCount % 30 == 0) RescanTerminals(true);
        }

        /// <summary>
        /// Only closed trades with no manual record count. The first pass that finds data marks all
        /// of them as seen without announcing anything. Later passes announce only the latest of
        /// the unseen trades closed within the past six hours.
        /// </summary>
        private void NotifyNewTrades()
        {
            var fresh = H.All.Where(t => t.Closed && t.Manual == null).ToList();
            if (firstBuild)
            {
                foreach (var t in fresh) seenKeys.Add(t.Key);
                // For example, a first pass with no trades but one account ends first-build mode,
                // so trades that arrive later are announced.
                firstBuild = fresh.Count == 0 && H.Accts.Count == 0; // keep trying until something is actually loaded
                return;
            }
            var newOnes = fresh.Where(t => !seenKeys.Contains(t.Key) && t.CloseUtc > DateTime.UtcNow.AddHours(-6)).ToList();
            // Every current trade is marked seen even when prompts are off, so switching prompts
            // on later does not replay old trades.
            foreach (var t in fresh) seenKeys.Add(t.Key);
            if (newOnes.Count == 0 || !S.Settings.Flag("prompt", true)) return;
            var last = newOnes.OrderBy(t => t.CloseUtc).Last();
            string msg = last.Instrument + " " + last.SideText + " closed " + Util.Signed(last.Net) + " " + H.Currency(last.Login) + " on " + H.Label(last.Login);
            Toast(msg + " - double-click it in Trades to journal it while it is fresh.", false);
            // With LORVOTIA_UITEST set to 1 the toast still appears, but no tray balloon is shown.
            if (Environment.GetEnvironmentVariable("LORVOTIA_UITEST") == "1") return;
            // balloonKey remembers the trade so clicking the balloon opens it. The tray icon is
            // made visible here, and 6000 ms is the balloon's display timeout.
            try { balloonKey = last.Key; tray.Visible = true; tray.ShowBalloonTip(6000, "Trade closed - journal it now", msg + "\nClick here to add your notes.", ToolTipIcon.Info); } catch { }
        }

        /// <summary>
        /// The welcomed flag is saved before the question is asked, so the prompt is not shown
        /// again even if the app is closed mid-dialog. Yes loads sample data, then calls H.Build
        /// and forces a Recompute. Both answers end on the Terminals page.
        /// </summary>
        private void Welcome()
        {
            S.Settings.Set("welcomed", "1"); S.SaveSettings();
            var go = MessageBox.Show(this,
                "Welcome to GALBENO Trade Journal.\n\n1. Go to Terminals - the journal EA is already installed into every MT4/MT5 terminal it found.\n2. In each terminal, drag 'GALBENO Trade Journal' from Navigator > Expert Advisors onto any one chart. It never trades; it only sends your history here.\n3. Your trades appear within seconds. Double-click any trade to journal it.\n\nWould you like to load sample data to explore the app first? (You can remove it in Settings.)",
                "GALBENO Trade Journal", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (go == DialogResult.Yes) { Sample.Load(S); H.Build(); Recompute(true); Toast("Sample data loaded. Remove it any time in Settings > Your data.", false); }
            Show("term");
        }

        // ====================================================================
        //  shared actions
        // ====================================================================
        public void OpenTrade(Trade t, List<Trade> sequence)
        {
            if (t == null) return;
            // A planned trade with a manual record opens the manual editor instead of the trade
            // dialog.
            if (t.IsPlanned && t.Manual != null) { EditManual(t.Manual); return; }
            using (var f = new TradeForm(this, t, sequence))
            {
                f.ShowDialog(this);
                // H.Build and the forced Recompute run only when the dialog reports a change.
                if (f.Changed) { H.Build(); Recompute(true); }
            }
        }
        public void NewManualTrade(string preset)
        {
            // The preset sets the status, with "Closed" as the default, and both times start at
            // the current UTC time. A cancelled dialog drops the record without saving it.
            var m = new ManualTrade { Id = S.NewId(), OpenUtc = DateTime.UtcNow, CloseUtc = DateTime.UtcNow, Status = preset ?? "Closed" };
            using (var f = new ManualForm(this, m, true))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                S.Manual.Add(m); S.SaveManual();
                // does this correspond to a real broker trade? offer to join them into one record
                H.Build();
                var match = H.FindMatch(m);
                if (match != null && MessageBox.Show(this, "This looks like your " + match.Instrument + " " + match.SideText + " from " + H.Label(match.Login) + " at " + H.DispOpen(match).ToString("dd MMM HH:mm", Util.Inv) + ".\n\nLink them? Your notes and plan move onto the real trade, and the journal shows planned vs actual.",
                    "GALBENO Trade Journal", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) H.Link(m, match);
                Recompute(true);
                // The confirmation text depends on whether the record was saved as Planned.
                Toast(m.Status == "Planned" ? "Plan saved. It links to the real trade automatically when you take it." : "Trade added.", false);
            }
        }
        /// <summary>
        /// OK saves the manual list and rebuilds. Abort means delete: the record and its journal
        /// entry under the same key are removed, both files are saved, and the history is rebuilt.
        /// </summary>
        public void EditManual(ManualTrade m)
        {
            using (var f = new ManualForm(this, m, false))
            {
                var d = f.ShowDialog(this);
                if (d == DialogResult.OK) { S.SaveManual(); H.Build(); Recompute(true); }
                else if (d == DialogResult.Abort) { S.Manual.Remove(m); S.Journal.Remove(m.Key); S.SaveManual(); S.SaveJournal(); H.Build(); Recompute(true); Toast("Trade deleted.", false); }
            }
        }

        // extra terminal folders the user adds by hand (saved locally on this PC)
        private string ExtraFile { get { return Path.Combine(Paths.Data, "terminal_folders.txt"); } }
        /// <summary>
        /// Blank lines are dropped. If the file is missing or cannot be read, the current list is
        /// left as it is.
        /// </summary>
        private void LoadExtraFolders()
        {
            try { if (File.Exists(ExtraFile)) TerminalScanner.ExtraFolders = File.ReadAllLines(ExtraFile).Where(x => x.Trim() != "").ToList(); } catch { }
        }
        private void SaveExtraFolders()
        {
            // A failed write is shown as a red toast; the in-memory list is kept.
            try { File.WriteAllLines(ExtraFile, TerminalScanner.ExtraFolders.ToArray()); } catch (Exception e) { Toast("Could not save the terminal folders: " + e.Message, true); }
        }
    }
}
