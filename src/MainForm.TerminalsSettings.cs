/*
 * Builds and refreshes two pages of the main form. The terminals page lists detected trading
 * terminals and the accounts reporting data. The settings page covers accounts, general options,
 * the AI provider, journal word lists and data tools. BuildTerminals and BuildSettings create the
 * controls once and keep grids and inputs in form fields; FillTerminalGrid and RefreshSettings
 * later refill them from the shared terms list, H and S. Grid rows carry their TerminalInfo or
 * login string in Tag, which selection and double-click handlers read back. RefreshSettings sets
 * loadingSettings while it writes into controls, so the change handlers skip saving during that
 * load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTIA
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates the terminals page: a button row, the terminal grid, and a bottom stack holding
        /// the accounts header, the accounts grid and the connection steps. Rows are only filled
        /// later by FillTerminalGrid.
        /// </summary>
        void BuildTerminals()
        {
            var p = NewPage("term", false);

            var btnRow = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Theme.Bg };
            var inst = BButton.Primary("INSTALL EA IN ALL", 190);
            inst.Location = new Point(0, 4); inst.Click += (s, e) => InstallAll(false);
            var rescan = new BButton("RESCAN", 110); rescan.Location = new Point(202, 4);
            // The count toast appears only when RescanTerminals returns false; a true result shows
            // nothing from this handler.
            rescan.Click += (s, e) => { if (!RescanTerminals(false)) Toast("Found " + terms.Count + " terminal(s)."); };
            var open = new BButton("START TERMINAL", 160); open.Location = new Point(324, 4);
            open.Click += (s, e) =>
            {
                var t = SelTerm();
                if (t != null && t.Exe != "")
                {
                    // A portable terminal gets the "/portable" argument, and it is started with
                    // its install folder as working directory. A start failure is shown as an
                    // error toast.
                    try { Process.Start(new ProcessStartInfo(t.Exe, t.Portable ? "/portable" : "") { WorkingDirectory = t.InstallDir }); Toast("Starting " + t.Name + "…"); }
                    catch (Exception ex) { Toast(ex.Message, true); }
                }
            };
            var folder = new BButton("OPEN DATA FOLDER", 170); folder.Location = new Point(496, 4);
            // The folder path is wrapped in quotes so a path with spaces reaches explorer as one
            // argument. Any failure to launch is swallowed without a message.
            folder.Click += (s, e) => { var t = SelTerm(); if (t != null && t.DataDir != "") { try { Process.Start("explorer.exe", "\"" + t.DataDir + "\""); } catch { } } };
            var add = new BButton("ADD FOLDER…", 140); add.Location = new Point(678, 4);
            add.Click += (s, e) =>
            {
                using (var dlg = new FolderBrowserDialog { Description = "Choose a folder that contains MetaTrader terminals (portable installs)" })
                    if (dlg.ShowDialog(this) == DialogResult.OK) { TerminalScanner.ExtraFolders.Add(dlg.SelectedPath); SaveExtraFolders(); RescanTerminals(false); }
            };
            btnRow.Controls.AddRange(new Control[] { inst, rescan, open, folder, add });

            termGrid = Grid();
            termGrid.Dock = DockStyle.Fill;
            foreach (string col in new[] { "Platform", "Terminal", "Running", "Journal EA", "Accounts sending", "Data folder" }) termGrid.Columns.Add(col, col);
            // Fill weights are relative, and unset columns keep the default of 100. The data
            // folder column (190) therefore gets the widest share and Platform (40) the narrowest.
            termGrid.Columns[0].FillWeight = 40; termGrid.Columns[2].FillWeight = 45; termGrid.Columns[3].FillWeight = 60; termGrid.Columns[5].FillWeight = 190;

            var howto = new CardPanel("How to connect a terminal - once per terminal")
            { Dock = DockStyle.Bottom, Height = 132 };
            howto.Controls.Add(new Label
            {
                Dock = DockStyle.Fill, ForeColor = Theme.Text, UseMnemonic = false,
                Font = Theme.F(9.5f),
                Text = "1.  The journal EA is installed into every terminal above automatically (Journal EA = Installed).\n" +
                       "2.  In the terminal, open Navigator (Ctrl+N) > Expert Advisors > GALBENO Technical Solutions. Right-click > Refresh if you do not see it.\n" +
                       "3.  Drag 'GALBENO Trade Journal' onto ANY one chart and press OK. It is read-only: it never opens, closes or changes trades.\n" +
                       "4.  Your full history appears here within seconds. Keep the EA on that chart so new trades, screenshots and open positions keep flowing."
            });

            var gap = new Panel { Dock = DockStyle.Bottom, Height = 12, BackColor = Theme.Bg };
            acctGrid = Grid(); acctGrid.Dock = DockStyle.Bottom;
            acctGrid.Height = 200;
            foreach (string col in new[] { "Account", "Broker / server", "Platform", "EA", "Last update", "Closed trades", "Balance", "Equity" }) acctGrid.Columns.Add(col, col);
            // RowIndex is -1 for a header double-click, which is ignored. Otherwise the login
            // stored in the row's Tag by FillTerminalGrid selects the account to edit.
            acctGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditAccount((string)acctGrid.Rows[e.RowIndex].Tag); };

            var accHdr = Lbl("ACCOUNTS SENDING DATA - double-click to set a nickname and prop-firm limits",
                Theme.F(8.5f, FontStyle.Bold), Theme.Gold, 0, 0);
            var accBar = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Theme.Bg };
            accHdr.Location = new Point(0, 10); accBar.Controls.Add(accHdr);

            var spacer = new Panel { Dock = DockStyle.Bottom, Height = 6, BackColor = Theme.Bg };

            // WinForms docks the last-added control first. So howto takes the very bottom, then
            // gap, acctGrid, accBar and spacer stack upward, btnRow takes the top, and termGrid,
            // added first with Fill, gets whatever space remains.
            p.Controls.Add(termGrid);
            p.Controls.Add(btnRow);
            p.Controls.Add(spacer);
            p.Controls.Add(accBar);
            p.Controls.Add(acctGrid);
            p.Controls.Add(gap);
            p.Controls.Add(howto);
        }

        TerminalInfo SelTerm()
        {
            // Returns null when no row is current or the row's Tag is not a TerminalInfo, so
            // callers must null-check.
            return termGrid.CurrentRow != null ? termGrid.CurrentRow.Tag as TerminalInfo : null;
        }

        /// <summary>
        /// Rebuilds both grids from scratch. Terminal rows come from terms, each matched to its
        /// reporting accounts. Account rows come from H.Accts, or a placeholder row when there are
        /// none.
        /// </summary>
        void FillTerminalGrid()
        {
            if (termGrid == null) return;
            // The current row index is captured before Clear and restored afterwards, clamped to
            // the new count. If row 4 was selected and a rescan leaves 3 terminals, Math.Min(4, 2)
            // selects the last row.
            int keep = termGrid.CurrentRow != null ? termGrid.CurrentRow.Index : 0;
            termGrid.Rows.Clear();
            foreach (var t in terms)
            {
                // Online accounts belong to a terminal when their data path equals its data
                // folder, ignoring case and trailing backslashes. "C:\T\" matches "c:\t". A
                // terminal with an empty data folder gets no accounts.
                var accts = (from a in H.Accts.Values where a.Online && t.DataDir != "" && string.Equals((a.DataPath ?? "").TrimEnd('\\'), t.DataDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) select "#" + a.Login).ToList();
                string who = t.Name;
                // With no install folder, the label becomes the broker of any account (online or
                // not) sharing the data folder. Otherwise it is built from the platform and the
                // first 8 characters of the name plus an ellipsis, e.g. "ABCDEF0123" gives
                // "ABCDEF01…".
                if (t.InstallDir == "")
                {
                    var acct = H.Accts.Values.FirstOrDefault(a => t.DataDir != "" && string.Equals((a.DataPath ?? "").TrimEnd('\\'), t.DataDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                    who = acct != null ? acct.Broker : (t.Platform + " terminal  (" + (t.Name.Length > 8 ? t.Name.Substring(0, 8) : t.Name) + "…)");
                }
                // "Installed" with no online account sending gets a hint to attach the EA; every
                // other state is shown unchanged.
                string ea = t.EaState == "Installed" && accts.Count == 0 ? "Installed - drag onto a chart" : t.EaState;
                // The last column falls back to the install folder when the terminal has no data
                // folder.
                int r = termGrid.Rows.Add(t.Platform, who + (t.Portable ? "  (portable)" : ""), t.Running ? "Yes" : "No", ea, accts.Count > 0 ? string.Join(", ", accts) : "—", t.DataDir == "" ? t.InstallDir : t.DataDir);
                termGrid.Rows[r].Tag = t;
                // Green means at least one account is sending, amber means installed but silent,
                // and red covers any other EA state.
                termGrid.Rows[r].Cells[3].Style.ForeColor = accts.Count > 0 ? Theme.Green : (t.EaState == "Installed" ? Theme.Amber : Theme.Red);
                termGrid.Rows[r].Cells[2].Style.ForeColor = t.Running ? Theme.Green : Theme.Dim;
            }
            if (termGrid.Rows.Count > 0)
                termGrid.CurrentCell = termGrid.Rows[Math.Min(keep, termGrid.Rows.Count - 1)].Cells[0];

            acctGrid.Rows.Clear();
            // Accounts are ordered by their display label, not by login.
            foreach (var a in H.Accts.Values.OrderBy(x => H.Label(x.Login)))
            {
                // Age is seconds since the last heartbeat. Under 60 shows "45 s ago"; under 3600
                // shows whole minutes, e.g. 150 s gives "2 min ago"; anything older shows the
                // heartbeat time as "dd MMM HH:mm" in invariant culture. A heartbeat of 0 shows a
                // dash.
                long age = Util.LocalUnix() - a.Heartbeat;
                int r = acctGrid.Rows.Add(
                    H.Label(a.Login) + (H.Hidden(a.Login) ? "  (hidden)" : ""),
                    a.Server, a.Platform + " · EA v" + a.EaVer,
                    a.Online ? "Online" : "Offline",
                    a.Heartbeat == 0 ? "—" : (age < 60 ? age + " s ago" : (age < 3600 ? (age / 60) + " min ago" : Util.FromUnix(a.Heartbeat).ToString("dd MMM HH:mm", Util.Inv))),
                    H.TermTrades.ContainsKey(a.Login) ? H.TermTrades[a.Login].Count : 0,
                    Util.Money(a.Balance) + " " + a.Currency,
                    Util.Money(a.Equity) + " " + a.Currency);
                acctGrid.Rows[r].Tag = a.Login;
                acctGrid.Rows[r].Cells[3].Style.ForeColor = a.Online ? Theme.Green : Theme.Dim;
            }
            // The placeholder row fills every column so the grid never looks empty before the
            // first EA connects.
            if (H.Accts.Count == 0) acctGrid.Rows.Add("No accounts yet - attach the EA to a chart (steps below)", "", "", "", "", "", "", "");
        }

        /// <summary>
        /// Lays out five cards at fixed positions on a scrolling page. The running y offset
        /// advances by the tallest card in a row plus a 14 px gap. Values are loaded separately by
        /// RefreshSettings.
        /// </summary>
        void BuildSettings()
        {
            var p = NewPage("settings", true);
            int y = 0;

            var cAcc = new CardPanel("Accounts - double-click to edit nickname, starting balance and prop-firm limits")
            { Location = new Point(0, y), Size = new Size(1120, 260) };
            sAccts = Grid(); sAccts.Location = new Point(16, 40);
            sAccts.Size = new Size(1088, 166); sAccts.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            foreach (string c in new[] { "Account", "Nickname", "Broker", "Platform", "Shown", "Starting balance", "Prop-firm rules" }) sAccts.Columns.Add(c, c);
            sAccts.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditAccount((string)sAccts.Rows[e.RowIndex].Tag); };
            var ed = BButton.Primary("EDIT ACCOUNT", 150); ed.Location = new Point(16, 214);
            ed.Click += (s, e) => { if (sAccts.CurrentRow != null) EditAccount((string)sAccts.CurrentRow.Tag); };
            var rm = BButton.Danger("FORGET ACCOUNT", 160); rm.Location = new Point(176, 214);
            rm.Click += (s, e) => ForgetAccount();
            tips.SetToolTip(rm, "Removes the account's cached history from the journal (your notes stay). If its EA is still running it will come back.");
            cAcc.Controls.AddRange(new Control[] { sAccts, ed, rm });
            // 260 px card height plus 14 px gap.
            y += 274;

            /* general */
            var cg = new CardPanel("General") { Location = new Point(0, y), Size = new Size(550, 250) };
            cg.Controls.Add(Lbl("Show times in", Theme.Body, Theme.Text, 18, 46));
            sTime = Combo(230); sTime.Location = new Point(200, 42);
            sTime.Items.AddRange(new object[] { "My PC's local time", "Broker server time" });
            // Index 1 stores "server" and anything else "local". After saving, H.Version is
            // incremented and Recompute(true) runs.
            sTime.SelectedIndexChanged += (s, e) => { if (loadingSettings) return; S.Settings.Set("time", sTime.SelectedIndex == 1 ? "server" : "local"); S.SaveSettings(); H.Version++; Recompute(true); };
            cg.Controls.Add(sTime);
            // Each Check call binds a checkbox to a settings key. The defaults passed here match
            // those RefreshSettings uses with Settings.Flag.
            sPrompt = Check(cg, "Remind me to journal each trade when it closes", 18, 86, "prompt", true);
            sAutoLink = Check(cg, "Link planned trades to terminal trades automatically", 18, 118, "autolink", true);
            sTray = Check(cg, "Minimise to the system tray (keeps reminders coming)", 18, 150, "tray", false);
            sStartup = new CheckBox { Text = "Start GALBENO Trade Journal with Windows", Location = new Point(18, 182), AutoSize = true, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat };
            // Startup is not kept in S.Settings: SetStartup applies the change, and
            // RefreshSettings reads the state back from the registry Run key.
            sStartup.CheckedChanged += (s, e) => { if (!loadingSettings) SetStartup(sStartup.Checked); };
            cg.Controls.Add(sStartup);

            /* ai */
            var ca = new CardPanel(Ai.RelayOn
                    ? "GALBENO Technical Solutions AI Coach - or use your own AI"
                    : "AI coach - free options included")
            { Location = new Point(570, y), Size = new Size(550, 300), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            ca.Controls.Add(Lbl("AI provider", Theme.Body, Theme.Text, 18, 46));
            sProv = Combo(300); sProv.Location = new Point(200, 42);
            // The combo holds the AiProvider objects themselves, so SelectedItem can be cast
            // straight back in the handlers.
            foreach (AiProvider p2 in Ai.All) sProv.Items.Add(p2);
            sProv.SelectedIndexChanged += (s, e) => ShowProvider();
            sKeyLbl = Lbl("API key", Theme.Body, Theme.Text, 18, 86);
            ca.Controls.Add(sKeyLbl);
            sKey = Box(300, false); sKey.Location = new Point(200, 83); sKey.UseSystemPasswordChar = true;
            ca.Controls.Add(Lbl("Model", Theme.Body, Theme.Text, 18, 126));
            sModel = Box(300, false); sModel.Location = new Point(200, 123);
            tips.SetToolTip(sModel, "Leave blank for the automatic choice. If a provider retires a model the journal picks a new one for you.");
            var save = BButton.Primary("SAVE", 100); save.Location = new Point(200, 164);
            save.Click += (s, e) =>
            {
                var p0 = sProv.SelectedItem as AiProvider;
                if (p0 == null) return;
                S.Settings.Set("aiprov", p0.Id);
                // Keys and models are stored per provider id ("aikey.<id>", "aimodel.<id>"), so
                // switching providers keeps each one's own key.
                S.Settings.Set("aikey." + p0.Id, sKey.Text.Trim());
                // Blank is stored when the provider takes no model or the text equals DefModel.
                // Only a model different from the default is kept, and the "automatic" text
                // ShowProvider puts in the box is never saved.
                S.Settings.Set("aimodel." + p0.Id, p0.NoModel || sModel.Text.Trim() == p0.DefModel ? "" : sModel.Text.Trim());
                S.SaveSettings(); RefreshAiChoice(); Toast("AI coach set to " + p0.Short + ".");
            };
            sGetKey = new BButton("GET A FREE KEY", 150); sGetKey.Location = new Point(310, 164);
            sGetKey.Click += (s, e) => { var p0 = sProv.SelectedItem as AiProvider; if (p0 != null) OpenUrl(p0.KeyUrl); };
            sProvNote = new Label { Location = new Point(18, 208), Size = new Size(510, 84), ForeColor = Theme.Dim, Font = Theme.Small, UseMnemonic = false };
            ca.Controls.AddRange(new Control[] { sProv, sKey, sModel, save, sGetKey, sProvNote });
            // Advances by 314 because the AI card is 300 px tall, taller than the 250 px General
            // card beside it.
            y += 314;

            /* lists */
            var cl = new CardPanel("Your lists - one per line (used in the trade journal)") { Location = new Point(0, y), Size = new Size(1120, 300) };
            sSetups = ListArea(cl, "SETUPS / STRATEGIES", 0);
            sTags = ListArea(cl, "TAGS", 1);
            sEmos = ListArea(cl, "EMOTIONS", 2);
            sMistakes = ListArea(cl, "MISTAKES", 3);
            var saveLists = BButton.Primary("SAVE LISTS", 140); saveLists.Location = new Point(16, 252);
            saveLists.Click += (s, e) => SaveLists();
            var defLists = new BButton("RESET TO DEFAULTS", 180); defLists.Location = new Point(166, 252);
            defLists.Click += (s, e) =>
            {
                // Reset only rewrites the four text boxes; nothing is stored until SAVE LISTS is
                // pressed. The strings match the fallbacks in RefreshSettings.
                sSetups.Text = "Breakout;Pullback;Reversal;Range;Trend continuation;Liquidity sweep;News;Scalp;EA / automated".Replace(";", "\r\n");
                sTags.Text = "A+ setup;London;New York;Asia;Counter-trend;With trend;Scaled in;Scaled out;Moved SL to BE;Partial close".Replace(";", "\r\n");
                sEmos.Text = "Calm;Confident;Patient;Focused;Anxious;FOMO;Greedy;Fearful;Revenge;Bored;Frustrated;Overconfident;Tired".Replace(";", "\r\n");
                sMistakes.Text = "No stop loss;Moved stop loss;Entered too early;Entered too late;Chased price;Oversized;Closed too early;Held loser too long;Ignored my plan;Traded the news;Revenge trade;Overtraded".Replace(";", "\r\n");
            };
            cl.Controls.Add(saveLists); cl.Controls.Add(defLists);
            cl.Resize += (s, e) =>
            {
                // Width per box is the card width minus 32 px of outer margin and three 12 px
                // gaps, divided by 4. For a 1120 px card, (1120 - 68) / 4 = 263, placing boxes at
                // x 16, 291, 566 and 841.
                int w = (cl.Width - 32 - 36) / 4, i = 0;
                foreach (var tb in new[] { sSetups, sTags, sEmos, sMistakes }) { tb.SetBounds(16 + i * (w + 12), 64, w, 176); i++; }
                // Only the labels created by ListArea carry an int Tag (their column index), so
                // they move to stay above their boxes.
                foreach (Control c in cl.Controls) if (c.Tag is int) c.Left = 16 + (int)c.Tag * (w + 12);
            };
            // 300 px list card plus 14 px gap.
            y += 314;

            /* data */
            var cd = new CardPanel("Your data") { Location = new Point(0, y), Size = new Size(1120, 170) };
            var bak = BButton.Primary("BACK UP NOW", 150); bak.Location = new Point(16, 44);
            // Backup.Make returns the backup's path; only its file name is shown.
            bak.Click += (s, e) => { try { string f = LORVOTIA.Backup.Make(); Toast("Backup saved: " + Path.GetFileName(f)); } catch (Exception ex) { Toast("Backup failed: " + ex.Message, true); } };
            var res = new BButton("RESTORE BACKUP…", 170); res.Location = new Point(176, 44);
            res.Click += (s, e) => RestoreBackup();
            var openf = new BButton("OPEN DATA FOLDER", 170); openf.Location = new Point(356, 44);
            openf.Click += (s, e) => { try { Process.Start("explorer.exe", "\"" + Paths.Data + "\""); } catch { } };
            var imp = new BButton("IMPORT CSV…", 140); imp.Location = new Point(536, 44);
            imp.Click += (s, e) => ImportCsv();
            var expAll = new BButton("EXPORT ALL TRADES", 180); expAll.Location = new Point(686, 44);
            // Planned trades are excluded, so only trades marked as not planned are exported.
            expAll.Click += (s, e) => ExportCsv(H.All.Where(t => !t.IsPlanned).ToList());
            var printB = new BButton("PRINTABLE REPORT", 170); printB.Location = new Point(876, 44);
            printB.Click += (s, e) =>
            {
                // Report.Write returns a file path that Process.Start opens with its associated
                // program. Any failure becomes an error toast.
                try { string f = LORVOTIA.Report.Write(this); Process.Start(f); Toast("Report opened in your browser - print it or save as PDF."); }
                catch (Exception ex) { Toast("Report failed: " + ex.Message, true); }
            };
            var sampleB = new BButton("LOAD SAMPLE DATA", 170); sampleB.Location = new Point(16, 96);
            // Both sample actions change the store S, then rebuild H with H.Build before
            // Recompute. Removal also clears acctSig and reports the count Sample.Remove returns.
            sampleB.Click += (s, e) => { LORVOTIA.Sample.Load(S); H.Build(); Recompute(true); Toast("Sample data loaded - look for 'Sample' accounts."); };
            var rmSample = BButton.Danger("REMOVE SAMPLE DATA", 190); rmSample.Location = new Point(196, 96);
            rmSample.Click += (s, e) => { int n = LORVOTIA.Sample.Remove(S); H.Build(); acctSig = ""; Recompute(true); Toast("Removed " + n + " sample items."); };
            cd.Controls.Add(new Label
            {
                Location = new Point(400, 100), Size = new Size(700, 48), ForeColor = Theme.Dim, Font = Theme.Small, UseMnemonic = false,
                Text = "Everything is stored on this PC in " + Paths.Data + ". A backup is made automatically once a day (last 14 kept). Imported CSV trades are added as manual trades."
            });
            cd.Controls.AddRange(new Control[] { bak, res, openf, imp, expAll, printB, sampleB, rmSample });

            p.Controls.AddRange(new Control[] { cAcc, cg, ca, cl, cd });
            p.Resize += (s, e) =>
            {
                // Cards never shrink below 1000 px, and room is left for the vertical scrollbar.
                // With a 1300 px client and a 17 px scrollbar, w = 1281, the General card is 630
                // wide, and the AI card starts at 650 with width 631.
                int w = Math.Max(1000, p.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                cAcc.Width = w; cl.Width = w; cd.Width = w;
                cg.Width = (w - 20) / 2;
                ca.Left = cg.Width + 20; ca.Width = w - ca.Left;
            };
        }

        /// <summary>
        /// Loads the selected provider's stored key and model first, then overrides them. The key
        /// is cleared and disabled when the provider needs none, and the model shows "automatic"
        /// when it takes none.
        /// </summary>
        void ShowProvider()
        {
            var p = sProv.SelectedItem as AiProvider;
            if (p == null) return;
            sKey.Text = Ai.Key(S.Settings, p);
            sModel.Text = Ai.Model(S.Settings, p);
            sKey.Enabled = p.NeedsKey;
            sKeyLbl.Text = p.NeedsKey ? p.Short + " API key" : "API key (not needed)";
            if (!p.NeedsKey) sKey.Text = "";
            // The key button is hidden when the provider has no key URL, so its click handler
            // never opens an empty address.
            sGetKey.Text = p.KeyButton; sGetKey.Visible = p.KeyUrl != "";
            sModel.Enabled = !p.NoModel;
            if (p.NoModel) sModel.Text = "automatic";
            sProvNote.Text = p.Note + "\r\n\r\nThe key is stored only on this PC. Nothing is sent until you press ASK on the AI Coach page. The built-in coach findings work without any AI.";
        }

        /// <summary>
        /// The setting key is kept in Tag. Every user change writes "1" or "0" and saves
        /// immediately, except while loadingSettings is set.
        /// </summary>
        CheckBox Check(Control parent, string text, int x, int y, string key, bool def)
        {
            var c = new CheckBox { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat, Tag = key };
            c.CheckedChanged += (s, e) => { if (loadingSettings) return; S.Settings.Set(key, c.Checked ? "1" : "0"); S.SaveSettings(); };
            parent.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Column i starts at 16 + i * 270 (a 258 px box plus 12 px gap) until the card's resize
        /// handler repositions it. The label's Tag records i for that handler.
        /// </summary>
        TextBox ListArea(Control parent, string label, int i)
        {
            var l = Lbl(label, Theme.F(8f, FontStyle.Bold), Theme.Gold, 16 + i * 270, 42);
            l.Tag = i;
            var tb = Box(258, true); tb.Location = new Point(16 + i * 270, 64); tb.Height = 176;
            parent.Controls.Add(l); parent.Controls.Add(tb);
            return tb;
        }

        void RefreshSettings()
        {
            // The flag stays set until every control is filled, so none of the change handlers
            // write back values that are only being loaded.
            loadingSettings = true;
            sAccts.Rows.Clear();
            foreach (string login in H.Logins())
            {
                var m = S.Meta(login); AcctInfo a;
                H.Accts.TryGetValue(login, out a);
                // A login with no AcctInfo is shown as manual or imported, with its platform from
                // H.Plat. Starting balance shows "auto" when not positive. Prop rules read "preset
                // · daily% · max%", with the target part only when TargetPct is above 0.
                int r = sAccts.Rows.Add(login, m.Nickname, a != null ? a.Broker : "manual / imported", a != null ? a.Platform : H.Plat(login),
                    m.Hidden ? "Hidden" : "Yes",
                    m.StartBalance > 0 ? Util.Money(m.StartBalance) : "auto",
                    m.HasProp ? m.Preset + " · " + Util.F(m.DailyLossPct) + "% daily · " + Util.F(m.MaxLossPct) + "% max" + (m.TargetPct > 0 ? " · " + Util.F(m.TargetPct) + "% target" : "") : "none");
                sAccts.Rows[r].Tag = login;
            }
            // LocalTime maps to index 0 and server time to index 1, mirroring how the combo
            // handler saves it.
            sTime.SelectedIndex = S.Settings.LocalTime ? 0 : 1;
            sPrompt.Checked = S.Settings.Flag("prompt", true);
            sAutoLink.Checked = S.Settings.Flag("autolink", true);
            sTray.Checked = S.Settings.Flag("tray", false);
            try
            {
                // The checkbox is ticked when the app's value exists under the current user's Run
                // key. If the registry cannot be read, the checkbox keeps its previous state.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    sStartup.Checked = k != null && k.GetValue("GALBENO Trade Journal") != null;
            }
            catch { }
            // SelectedIndexChanged fires only when the selection actually changes. The explicit
            // ShowProvider call also refreshes the fields when the same provider is selected
            // again.
            sProv.SelectedItem = Ai.Current(S.Settings);
            ShowProvider();
            // Each list falls back to the given ';'-separated defaults, the same form SaveLists
            // writes, and is shown one entry per line.
            sSetups.Text = string.Join("\r\n", S.Settings.List("setups", "Breakout;Pullback;Reversal;Range;Trend continuation;Liquidity sweep;News;Scalp;EA / automated"));
            sTags.Text = string.Join("\r\n", S.Settings.List("tags", "A+ setup;London;New York;Asia;Counter-trend;With trend;Scaled in;Scaled out;Moved SL to BE;Partial close"));
            sEmos.Text = string.Join("\r\n", S.Settings.List("emotions", "Calm;Confident;Patient;Focused;Anxious;FOMO;Greedy;Fearful;Revenge;Bored;Frustrated;Overconfident;Tired"));
            sMistakes.Text = string.Join("\r\n", S.Settings.List("mistakes", "No stop loss;Moved stop loss;Entered too early;Entered too late;Chased price;Oversized;Closed too early;Held loser too long;Ignored my plan;Traded the news;Revenge trade;Overtraded"));
            loadingSettings = false;
        }

        void SaveLists()
        {
            // Strips carriage returns and splits into lines, then trims each entry and drops
            // blanks. Any ';' inside an entry becomes ',' because ';' separates entries, so " A;B
            // \r\n\r\nScalp" is stored as "A,B;Scalp".
            Func<TextBox, string> join = t => string.Join(";", t.Text.Replace("\r", "").Split('\n').Select(x => x.Trim().Replace(";", ",")).Where(x => x != ""));
            S.Settings.Set("setups", join(sSetups)); S.Settings.Set("tags", join(sTags)); S.Settings.Set("emotions", join(sEmos)); S.Settings.Set("mistakes", join(sMistakes));
            // All four lists are set first and then written in a single save.
            S.SaveSettings();
            Toast("Lists saved.");
        }
    }
}
