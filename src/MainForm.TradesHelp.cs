/*
 * Builds and drives the trade list page and the help page of the main form, along with the
 * account, start-up, backup-restore and CSV-import actions. BuildTrades creates the filter bar, a
 * virtual-mode grid and its context menu, and wires each filter and header click to RefreshTrades.
 * RefreshTrades filters and sorts the current selection into tRows. The grid's double-click, Enter
 * key and menu items index tRows by row number, so tRows must stay in step with tGrid.RowCount. A
 * signature held in tradesSig lets RefreshTrades skip the rebuild when nothing affecting the rows
 * has changed; clearing it forces a rebuild.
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
    public partial class MainForm
    {
        /// <summary>
        /// Lays out the trades page with controls at fixed pixel positions along a 50-pixel top
        /// bar. Every filter change calls RefreshTrades, which checks its signature before doing
        /// any work.
        /// </summary>
        void BuildTrades()
        {
            var p = NewPage("trades", false);

            var bar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Theme.Bg };
            tSearch = Box(190, false); tSearch.Location = new Point(0, 9);
            SetCue(tSearch, "Search notes, symbol, tags…");
            // Each keystroke triggers a refresh. RefreshTrades reads the box through CueText, so
            // the placeholder text never acts as a query.
            tSearch.TextChanged += (s, e) => RefreshTrades();
            // Index 0 is the catch-all entry. RefreshTrades treats SelectedIndex 0 as no symbol
            // filter and rebuilds the real symbols after it.
            tSym = Combo(120); tSym.Location = new Point(200, 8); tSym.Items.Add("All symbols"); tSym.SelectedIndex = 0;
            // RefreshTrades tests these combo boxes by item index, so the order of the items here
            // must match the index checks in its filter.
            tSide = Combo(96); tSide.Location = new Point(330, 8); tSide.Items.AddRange(new object[] { "Buy & sell", "Buys", "Sells" }); tSide.SelectedIndex = 0;
            tResult = Combo(104); tResult.Location = new Point(436, 8);
            tResult.Items.AddRange(new object[] { "All results", "Winners", "Losers", "Open now" }); tResult.SelectedIndex = 0;
            tJournal = Combo(132); tJournal.Location = new Point(550, 8);
            tJournal.Items.AddRange(new object[] { "Journaled or not", "Not journaled", "Journaled", "With screenshots" }); tJournal.SelectedIndex = 0;
            tSource = Combo(130); tSource.Location = new Point(692, 8);
            // Index 3 does more than filter: it switches the row source from the current selection
            // to planned trades.
            tSource.Items.AddRange(new object[] { "All sources", "From terminals", "Manual & imported", "Planned (not taken)" }); tSource.SelectedIndex = 0;
            foreach (var c in new[] { tSym, tSide, tResult, tJournal, tSource }) c.SelectedIndexChanged += (s, e) => RefreshTrades();

            var journal = BButton.Primary("JOURNAL NOW", 130); journal.Location = new Point(834, 6);
            journal.Click += (s, e) => JournalNow();
            tips.SetToolTip(journal, "Steps through every trade from the last 7 days that has no notes yet.");

            var csv = new BButton("EXPORT CSV", 112) { Location = new Point(974, 6) };
            // The lambda reads tRows at click time, so the export covers the currently filtered
            // and sorted rows.
            csv.Click += (s, e) => ExportCsv(tRows);

            bar.Controls.AddRange(new Control[] { tSearch, tSym, tSide, tResult, tJournal, tSource, journal, csv });

            tSummary = new Label { Dock = DockStyle.Bottom, Height = 30, ForeColor = Theme.Dim,
                Font = Theme.F(9, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };

            tGrid = Grid();
            tGrid.Dock = DockStyle.Fill;
            // In virtual mode the grid stores no values. It asks TradeCell for each cell by row
            // index into tRows, so RowCount must be reset whenever tRows changes.
            tGrid.VirtualMode = true;
            foreach (var c in TCols)
            {
                var col = new DataGridViewTextBoxColumn { HeaderText = c, Name = c,
                    SortMode = DataGridViewColumnSortMode.Programmatic };
                tGrid.Columns.Add(col);
            }
            // There is one weight per column in TCols order, applied by position. The loop needs
            // TCols to have at least as many columns as this array has entries.
            var w = new[] { 118f, 130f, 80f, 48f, 48f, 72f, 72f, 66f, 66f, 82f, 52f, 56f, 100f, 120f, 56f, 52f, 64f };
            for (int i = 0; i < w.Length; i++) tGrid.Columns[i].FillWeight = w[i];
            tGrid.CellValueNeeded += TradeCell;
            tGrid.CellFormatting += TradeFormat;
            // The bounds check rejects the header row (index -1) and any row past the end of
            // tRows.
            tGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0 && e.RowIndex < tRows.Count) OpenTrade(tRows[e.RowIndex], tRows); };
            tGrid.KeyDown += (s, e) =>
            {
                // Enter opens the current row. Setting Handled stops the grid's own Enter handling
                // from moving the selection down.
                if (e.KeyCode == Keys.Return && tGrid.CurrentRow != null && tGrid.CurrentRow.Index < tRows.Count)
                { OpenTrade(tRows[tGrid.CurrentRow.Index], tRows); e.Handled = true; }
            };
            // Clicking the sorted column again flips its direction, and a new column starts
            // descending. Example: column 9 is sorted descending; clicking 9 makes it ascending,
            // then clicking 4 sorts by lots descending. tradesSig is cleared so the refresh always
            // rebuilds.
            tGrid.ColumnHeaderMouseClick += (s, e) => { if (sortCol == e.ColumnIndex) sortDesc = !sortDesc;
                else { sortCol = e.ColumnIndex; sortDesc = true; } tradesSig = ""; RefreshTrades(); };

            var menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
            // Item positions matter: the Opening handler enables items 1 to 3 by index, so
            // inserting an item above the separator changes which rule applies to which item.
            menu.Items.Add("Journal this trade…", null, (s, e) => { var t = CurTrade(); if (t != null) OpenTrade(t, tRows); });
            menu.Items.Add("Edit manual trade…", null, (s, e) => { var t = CurTrade(); if (t != null && t.Manual != null) EditManual(t.Manual); });
            menu.Items.Add("Link to a terminal trade", null, (s, e) => LinkSelected());
            menu.Items.Add("Unlink plan", null, (s, e) => { var t = CurTrade(); if (t != null && t.LinkedPlan != null) { H.Unlink(t); Recompute(true); Toast("Plan unlinked.", false); } });
            menu.Items.Add(new ToolStripSeparator());
            var del = new ToolStripMenuItem("Delete manual trade", null, (s, e) =>
            {
                var t = CurTrade(); if (t == null || t.Manual == null) return;
                if (MessageBox.Show(this, "Delete this manual trade and its notes?", "BH Trade Journal",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // Both the manual entry and its journal entry under t.Key are removed and saved
                // before H.Build and Recompute rebuild the rows.
                S.Manual.Remove(t.Manual);
                S.Journal.Remove(t.Key);
                S.SaveManual(); S.SaveJournal(); H.Build(); Recompute(true);
            });
            del.Tag = "danger";
            menu.Items.Add(del);
            menu.Opening += (s, e) => { var t = CurTrade();
                menu.Items[1].Enabled = t != null && t.Manual != null;
                // Linking is offered only for a manual trade whose LinkedKey is empty.
                menu.Items[2].Enabled = t != null && t.Manual != null && t.Manual.LinkedKey == "";
                menu.Items[3].Enabled = t != null && t.LinkedPlan != null;
                del.Enabled = t != null && t.Manual != null; };
            tGrid.ContextMenuStrip = menu;
            // A right-click moves the current cell to the clicked row first, so CurTrade in the
            // menu handlers sees the row under the mouse. Math.Max maps the row-header column (-1)
            // to column 0.
            tGrid.CellMouseDown += (s, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) tGrid.CurrentCell = tGrid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)]; };

            p.Controls.Add(tGrid);
            p.Controls.Add(bar);
            p.Controls.Add(tSummary);
        }

        /// <summary>
        /// Fakes placeholder text by writing the cue into Text in the dim colour and keeping it in
        /// Tag. Focus clears the cue, and leaving the box empty puts it back.
        /// </summary>
        static void SetCue(TextBox t, string cue)
        {
            t.ForeColor = Theme.Dim; t.Text = cue; t.Tag = cue;
            t.GotFocus += (s, e) => { if (t.Text == cue) { t.Text = ""; t.ForeColor = Theme.Text; } };
            t.LostFocus += (s, e) => { if (t.Text == "") { t.Text = cue; t.ForeColor = Theme.Dim; } };
        }

        /// <summary>
        /// Text equal to the stored cue counts as empty. This also means typing exactly the cue
        /// text gives an empty query.
        /// </summary>
        static string CueText(TextBox t) => t.Text == (t.Tag as string) ? "" : t.Text;

        /// <summary>
        /// Returns null when no row is current or the current index lies past the end of tRows.
        /// </summary>
        Trade CurTrade() => tGrid.CurrentRow != null && tGrid.CurrentRow.Index < tRows.Count ? tRows[tGrid.CurrentRow.Index] : null;

        /// <summary>
        /// Only acts on a manual row. It finds a matching terminal trade, shows that trade's
        /// details for confirmation, then links the two and recomputes.
        /// </summary>
        void LinkSelected()
        {
            var t = CurTrade();
            if (t == null || t.Manual == null) return;
            var m = H.FindMatch(t.Manual);
            if (m == null)
            {
                MessageBox.Show(this, "No terminal trade found for " + t.Symbol + " " + t.SideText + " within 20 minutes of " +
                    H.DispOpen(t).ToString("dd MMM HH:mm", Util.Inv) + ".\n\nCheck the open time and direction of your manual trade.",
                    "BH Trade Journal");
                return;
            }
            if (MessageBox.Show(this, "Link to " + m.Symbol + " " + m.SideText + " " + m.Lots.ToString("0.00", Util.Inv) +
                " lots on " + H.Label(m.Login) + ", opened " + H.DispOpen(m).ToString("dd MMM HH:mm", Util.Inv) +
                ", " + Util.Signed(m.Net) + "?", "BH Trade Journal",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            H.Link(t.Manual, m);
            Recompute(true);
            Toast("Linked. Your notes and plan are now on the terminal trade.", false);
        }

        /// <summary>
        /// Refreshes the symbol list, then builds a signature of every input. If the signature
        /// changed, it filters, sorts, resets the grid's row count and rewrites the summary line.
        /// </summary>
        void RefreshTrades()
        {
            // Rebuild the symbol list from the trades that are actually here.
            var syms = Sel.Select(t => t.Instrument).Distinct().OrderBy(x => x).ToList();
            var pick = tSym.SelectedItem as string;
            // The list is rebuilt only when the distinct symbols change, and the old pick is
            // restored at its new position. Example: with EURUSD picked and a new list of AUDUSD,
            // EURUSD, GBPUSD, IndexOf gives 1, plus 1 for the catch-all entry, so index 2 is
            // selected. If the pick is gone, selection falls back to index 0.
            if (tSym.Items.Count != syms.Count + 1 || !syms.SequenceEqual(tSym.Items.Cast<object>().Skip(1).Select(o => (string)o)))
            {
                tSym.Items.Clear(); tSym.Items.Add("All symbols");
                foreach (var s in syms) tSym.Items.Add(s);
                tSym.SelectedIndex = (pick != null && syms.Contains(pick)) ? syms.IndexOf(pick) + 1 : 0;
            }

            string q = CueText(tSearch).Trim().ToLowerInvariant();
            // Combines everything that can change the rows: selection, query, filter indexes,
            // sort, H.Version and the journal count. If it matches the previous signature, the
            // grid is only repainted.
            string key = selSig + "|" + q + tSym.SelectedIndex + tSide.SelectedIndex + tResult.SelectedIndex + tJournal.SelectedIndex + tSource.SelectedIndex
                + sortCol + sortDesc + H.Version + S.Journal.Count;
            if (key == tradesSig) { tGrid.Invalidate(); return; }
            tradesSig = key;

            IEnumerable<Trade> src = Sel;
            // Planned trades come from H.All rather than from the selection. They are limited to
            // the selected logins unless AcctKey is empty.
            if (tSource.SelectedIndex == 3)
            {
                var logins = new HashSet<string>(SelLogins());
                src = H.All.Where(t => t.IsPlanned && (AcctKey == "" || logins.Contains(t.Login)));
            }
            var rows = src.Where(t =>
            {
                if (tSym.SelectedIndex > 0 && t.Instrument != (string)tSym.SelectedItem) return false;
                // Side is compared by sign: Buys hides negative sides and Sells hides positive
                // ones.
                if (tSide.SelectedIndex == 1 && t.Side < 0) return false;
                if (tSide.SelectedIndex == 2 && t.Side > 0) return false;
                // Winners and Losers consider closed trades only, so a closed trade with Net
                // exactly 0 appears in neither.
                if (tResult.SelectedIndex == 1 && !(t.Closed && t.Net > 0)) return false;
                if (tResult.SelectedIndex == 2 && !(t.Closed && t.Net < 0)) return false;
                if (tResult.SelectedIndex == 3 && !t.IsOpen) return false;
                if (tJournal.SelectedIndex == 1 && t.Journaled) return false;
                if (tJournal.SelectedIndex == 2 && !t.Journaled) return false;
                // With screenshots keeps a trade that has either journal shots or any shots from
                // H.AutoShots.
                if (tJournal.SelectedIndex == 3 && t.J.Shots.Count == 0 && !H.AutoShots(t).Any()) return false;
                if (tSource.SelectedIndex == 1 && t.Manual != null) return false;
                if (tSource.SelectedIndex == 2 && t.Manual == null) return false;
                if (q != "")
                {
                    // Search is a lower-case substring match over these fields joined by spaces,
                    // so a query can match across two adjacent fields.
                    var txt = (t.Symbol + " " + t.Comment + " " + H.Label(t.Login) + " " +
                        t.J.Setup + " " + t.J.Notes + " " + t.J.Lessons + " " +
                        string.Join(" ", t.J.Tags) + " " + string.Join(" ", t.J.Mistakes) + " " + string.Join(" ", t.J.EmotionsBefore)).ToLowerInvariant();
                    if (!txt.Contains(q)) return false;
                }
                return true;
            }).ToList();

            Func<Trade, IComparable> order;
            // Each listed column index picks a sort key, and any other index falls back to
            // SortTime.
            switch (sortCol)
            {
                case 1: order = t => H.Label(t.Login); break;
                case 2: order = t => t.Symbol; break;
                case 3: order = t => t.Side; break;
                case 4: order = t => t.Lots; break;
                case 9: order = t => t.Net; break;
                // Trades whose R is NaN get -1e9, which sorts them with the lowest values.
                case 10: order = t => { var r = t.R(S.Settings.DefaultRisk); return double.IsNaN(r) ? -1e9 : r; }; break;
                case 11: order = t => t.Minutes; break;
                case 12: order = t => t.J.Setup; break;
                case 14: order = t => t.J.Rating; break;
                case 16: order = t => t.Source; break;
                default: order = t => t.SortTime; break;
            }
            // LINQ OrderBy is stable, so trades with equal keys keep their filtered order.
            rows = sortDesc ? rows.OrderByDescending(order).ToList() : rows.OrderBy(order).ToList();
            tRows = rows;

            foreach (DataGridViewColumn c in tGrid.Columns)
                c.HeaderCell.SortGlyphDirection = c.Index == sortCol ? (sortDesc ? SortOrder.Descending : SortOrder.Ascending) : SortOrder.None;
            // RowCount drops to 0 before taking the new count, so existing rows are discarded even
            // when the count is unchanged.
            tGrid.RowCount = 0; tGrid.RowCount = tRows.Count; tGrid.Invalidate();

            var closed = rows.Where(t => t.Closed).ToList();
            int unj = closed.Count(t => !t.Journaled);
            // Net and win rate use closed trades only. Example: of 10 rows, 8 are closed and 5 of
            // those have Net above 0, so Util.Pct gets 62.5. With no closed rows the winners part
            // is left empty.
            tSummary.Text = rows.Count + " trades   ·   net " + Money(closed.Sum(t => t.Net)) +
                "   ·   " + (closed.Count > 0 ? Util.Pct(100.0 * closed.Count(t => t.Net > 0) / closed.Count) + " winners" : "") +
                "   ·   " + unj + " without notes   ·   right-click for more";
        }

        /// <summary>
        /// Builds a fixed row of buttons, then one card per help section. The cards get their real
        /// size and position in the Resize handler.
        /// </summary>
        void BuildHelp()
        {
            var p = NewPage("help", true);

            var top = new Panel { Location = new Point(0, 0), Size = new Size(1100, 50), BackColor = Theme.Bg };
            var site = BButton.Primary("VISIT OUR WEBSITE", 190); site.Location = new Point(0, 4);
            site.Click += (s, e) => OpenUrl("https://vendor.example/");
            var pdf = new BButton("OPEN THE PDF GUIDE", 190) { Location = new Point(202, 4) };
            pdf.Click += (s, e) =>
            {
                // If the embedded guide bytes exist, they are written to a temp file and opened
                // with the default program. Otherwise the button opens the website.
                var b = Payload.Guide;
                if (b == null) { OpenUrl("https://vendor.example/"); return; }
                try { var f = Path.Combine(Path.GetTempPath(), "BH Trade Journal - User Guide.pdf");
                    File.WriteAllBytes(f, b); Process.Start(f); } catch (Exception ex) { Toast(ex.Message, true); }
            };
            var log = new BButton("ERROR LOG", 130) { Location = new Point(404, 4) };
            // The log path is quoted so paths with spaces still open in Notepad. Launch errors are
            // ignored.
            log.Click += (s, e) => { if (File.Exists(Paths.Errors)) { try { Process.Start("notepad.exe", "\"" + Paths.Errors + "\""); } catch { } } else Toast("No errors logged.", false); };
            var lic = new BButton("LICENCE", 120) { Location = new Point(546, 4) };
            lic.Click += (s, e) => { using (var f = new LicenceForm(false)) f.ShowDialog(this); };
            tips.SetToolTip(lic, Licence.Status);
            top.Controls.AddRange(new Control[] { site, pdf, log, lic });
            p.Controls.Add(top);

            int y = 64;
            foreach (var sec in HelpText.Sections)
            {
                // sec[0] is passed to the CardPanel constructor and sec[1] becomes the body label.
                var card = new CardPanel(sec[0]) { Location = new Point(0, y), Width = 1100 };
                var body = new Label { Text = sec[1], Location = new Point(16, 40), ForeColor = Theme.Text, Font = Theme.F(9.5f),
                    UseMnemonic = false, AutoSize = false,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                card.Controls.Add(body);
                p.Controls.Add(card);
                // These starting positions are provisional, because the Resize handler below
                // restacks every card.
                y += 10;
            }
            // Size each card to its text so nothing is cut off however wide the window is.
            p.Resize += (s, e) =>
            {
                // The width leaves room for the vertical scrollbar and never drops below 800.
                int w = Math.Max(800, p.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                // Child locations in a scrolled panel are relative to the visible area, so the
                // start is shifted up by the scroll value.
                int yy = 64 - p.VerticalScroll.Value;
                foreach (Control c in p.Controls)
                {
                    if (!(c is CardPanel)) continue;
                    // The body label must be each card's first child control.
                    var b = c.Controls[0];
                    // Example: at w = 1000, the text wraps at 960 pixels. A measured height of 200
                    // gives a 260-pixel card, and the next card starts 12 pixels below it.
                    var sz = TextRenderer.MeasureText(b.Text, b.Font, new Size(w - 40, 4000), TextFormatFlags.WordBreak);
                    c.SetBounds(0, yy, w, sz.Height + 60);
                    b.SetBounds(16, 40, w - 36, sz.Height + 10);
                    yy += c.Height + 12;
                }
            };
        }

        /// <summary>
        /// Adds or removes the per-user Run registry value that holds the quoted executable path.
        /// Removing a value that is absent is not an error, because DeleteValue gets throwOnMissing
        /// set to false.
        /// </summary>
        void SetStartup(bool on)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (on) k.SetValue("GALBENO Trade Journal", "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue("GALBENO Trade Journal", false);
                }
            }
            catch (Exception ex) { Toast("Could not change start-up: " + ex.Message, true); }
        }

        /// <summary>
        /// After a confirmed edit, clears the account and portfolio signatures and increments
        /// H.Version, which is part of tradesSig. It then refreshes the settings or terminal page
        /// if that page is showing.
        /// </summary>
        public void EditAccount(string login)
        {
            if (string.IsNullOrEmpty(login)) return;
            using (var f = new AccountForm(this, login))
                if (f.ShowDialog(this) == DialogResult.OK) { S.SaveAccounts(); acctSig = ""; folioSig = ""; H.Version++; Recompute(true); if (page == "settings") RefreshSettings(); if (page == "term") FillTerminalGrid(); }
        }

        void ForgetAccount()
        {
            if (sAccts.CurrentRow == null) return;
            // The row's Tag holds the login string.
            string login = (string)sAccts.CurrentRow.Tag;
            if (MessageBox.Show(this, "Forget account " + H.Label(login) + "?\n\nIts cached trade history is removed from the journal. Your notes are kept and come back if the account's EA reports again.",
                "BH Trade Journal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Only the account's cached data and cache files are dropped. The S.Journal entries
            // stay untouched.
            H.TermTrades.Remove(login); H.Ops.Remove(login); H.Accts.Remove(login); H.Open.Remove(login);
            // Delete failures are swallowed, so the rest of the forget still runs.
            try { File.Delete(Path.Combine(Paths.Cache, "trades_" + login + ".txt")); File.Delete(Path.Combine(Paths.Cache, "acct_" + login + ".txt")); } catch { }
            S.Accounts.Remove(login); S.SaveAccounts(); H.Build(); acctSig = ""; Recompute(true); RefreshSettings();
        }

        void RestoreBackup()
        {
            using (var f = new OpenFileDialog { Filter = "BH Trade Journal backup|*.zip", InitialDirectory = Paths.Backups })
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                if (MessageBox.Show(this, "Restore " + Path.GetFileName(f.FileName) + "?\n\nYour current journal is backed up first, then replaced.",
                    "BH Trade Journal", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                try
                {
                    // After a successful restore the application restarts and the current process
                    // exits at once. On failure the current session carries on.
                    Backup.Restore(f.FileName);
                    MessageBox.Show(this, "Restored. BH Trade Journal will now restart.", "BH Trade Journal");
                    System.Windows.Forms.Application.Restart();
                    Environment.Exit(0);
                }
                catch (Exception ex) { Toast("Restore failed: " + ex.Message, true); }
            }
        }

        void ImportCsv()
        {
            using (var f = new OpenFileDialog { Filter = "CSV files|*.csv;*.txt|All files|*.*" })
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The account name defaults to the file name without its extension. Cancelling or
                // leaving it empty aborts the import.
                string acct = Prompt.Ask(this, "Import trades", "Account name for these trades (e.g. 'cTrader 25k'):", Path.GetFileNameWithoutExtension(f.FileName));
                if (string.IsNullOrEmpty(acct)) return;
                try
                {
                    string why;
                    // why carries the parser's explanation. It is shown when no rows come back and
                    // appended to the success message.
                    var rows = Importer.Parse(File.ReadAllText(f.FileName), acct, out why);
                    if (rows.Count == 0) { MessageBox.Show(this, "No trades found.\n\n" + why, "BH Trade Journal"); return; }
                    int dup = 0;
                    // A row counts as a duplicate when S.Manual already has the same account,
                    // symbol and open time with lots within 1e-9. Accepted rows are added at once,
                    // so later rows in the same file are checked against them too.
                    foreach (var t in rows)
                        if (S.Manual.Any(x => x.Account == t.Account && x.Symbol == t.Symbol && x.OpenUtc == t.OpenUtc && Math.Abs(x.Lots - t.Lots) < 1e-9)) dup++;
                        else { t.Id = string.Concat(S.NewId(), S.Manual.Count); S.Manual.Add(t); }
                    S.SaveManual(); H.Build(); acctSig = ""; Recompute(true);
                    // Example: 12 parsed rows with 3 duplicates reports "Imported 9 trades (3
                    // duplicates skipped)".
                    Toast("Imported " + (rows.Count - dup) + " trades" + (dup > 0 ? " (" + dup + " duplicates skipped)" : "") + ". " + why, false);
                }
                catch (Exception ex) { Toast("Import failed: " + ex.Message, true); }
            }
        }
    }
}
