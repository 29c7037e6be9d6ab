/*
 * Windows Forms dialogs and helpers for a trade journal. One dialog checks a single hand-entered
 * trade and writes it into the ManualTrade it was given. Another edits one account's metadata and
 * prop-firm limits. Backup zips and restores the data folder, and Importer turns CSV text into
 * closed trades. Both dialogs change their object only when Save goes through, and report back
 * through DialogResult: OK after a save, and Abort from the trade dialog once deletion is
 * confirmed. Importer.Parse relies on SplitCsv, Col, Date and N to pick the separator, find
 * columns by header name, and read dates and amounts written in several styles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace LORVOTIA
{
    // Add or edit one trade by hand.
    public class ManualForm : DarkForm
    {
        private readonly MainForm f;
        /// <summary>
        /// The trade being edited. OK writes into it directly, but only after every check has
        /// passed, so a failed check leaves it unchanged.
        /// </summary>
        private readonly ManualTrade m;
        private ComboBox status, acct, sym, side;
        private TextBox lots, op, cp, sl, tp, pl, fees;
        private TextBox cmt;
        private DateTimePicker od, ot, cd, ct;
        private Label err;
        /// <summary>
        /// Labels and inputs that matter only for a finished trade. ShowFields shows them when the
        /// status is Closed and hides them for Open or Planned.
        /// </summary>
        private readonly List<Control> closeOnly = new List<Control>();

        /// <summary>
        /// Returns the key of the selected account item. When acct does not exist yet or has no
        /// selection, it falls back to the trade's own account, or "" if that is null. The
        /// constructor calls it while acct is still being filled, so there it always yields the
        /// trade's account.
        /// </summary>
        private string AcctKeyOf()
        {
            var it = acct?.SelectedItem as MainForm.Item;
            return it != null ? it.Key : (m.Account ?? "");
        }

        /// <summary>
        /// A zero value is shown as an empty box rather than 0. Unset stop loss, take profit or
        /// fees therefore read as blank, and OK turns a blank optional box back into 0.
        /// </summary>
        private TextBox Num(int x, int y, double v, Control parent)
        {
            var t = MainForm.Box(120);
            t.Location = new Point(x, y);
            t.Text = v != 0 ? Util.F(v) : "";
            parent.Controls.Add(t);
            return t;
        }

        private void ShowFields()
        {
            bool closed = (status.SelectedItem as string) == "Closed";
            foreach (var c in closeOnly) c.Visible = closed;
        }

        private static bool TryNum(string s, out double v)
        {
            // Trims the text, turns every comma into a full stop and parses with Util.Inv, so
            // "1,25" reads as 1.25. Null becomes "", which fails to parse.
            return double.TryParse((s ?? "").Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float, Util.Inv, out v);
        }

        private void OK()
        {
            string st = status.SelectedItem as string;
            string sm = sym.Text.Trim();
            if (sm == "") { err.Text = "Enter a symbol."; return; }
            // The optional values start at 0, so a blank stop loss, take profit or fees box is
            // stored as 0.
            double lt, op_, cpv = 0, slv = 0, tpv = 0, plv = 0, fe = 0;
            if (!TryNum(lots.Text, out lt) || lt <= 0) { err.Text = "Lots must be a number above 0."; return; }
            if (!TryNum(op.Text, out op_) || op_ <= 0) { err.Text = "Enter the entry price."; return; }
            // Blank is allowed here; only text that is present and fails to parse is rejected.
            if (sl.Text.Trim() != "" && !TryNum(sl.Text, out slv)) { err.Text = "Stop loss is not a number."; return; }
            if (tp.Text.Trim() != "" && !TryNum(tp.Text, out tpv)) { err.Text = "Take profit is not a number."; return; }
            bool buy = side.SelectedIndex == 0;
            // A buy's stop must sit below the entry and a sell's above it. For a buy at 1.1000, a
            // stop of 1.1050 is rejected. A zero stop skips the check, and take profit is never
            // checked for side.
            if (slv > 0 && ((buy && slv >= op_) || (!buy && slv <= op_)))
            { err.Text = "Stop loss is on the wrong side of the entry for a " + (buy ? "buy" : "sell") + "."; return; }

            var it  = acct.SelectedItem as MainForm.Item;
            // The item's key is used only while the combo still shows that item's text; otherwise
            // the trimmed text itself becomes the key. The first item has key "", so choosing
            // Manual gives "" and then falls through to "Manual" below.
            string key = it != null && acct.Text == it.Text ? it.Key : acct.Text.Trim();
            if (key == "") key = "Manual";
            // Joins the date picker's date with the time picker's time of day, then passes the
            // result with the account key to f.H.FromDisp.
            var openU = f.H.FromDisp(od.Value.Date + ot.Value.TimeOfDay, key);
            DateTime closeU = default(DateTime);

            // Exit price, P/L and fees are required and read only for a closed trade; any other
            // status clears all four. P/L must parse but may be zero or negative. Fees are always
            // stored as negative, so entering 3.5 or -3.5 both store -3.5.
            if (st == "Closed")
            {
                if (!TryNum(cp.Text, out cpv) || cpv <= 0) { err.Text = "Enter the exit price."; return; }
                if (!TryNum(pl.Text, out plv)) { err.Text = "Enter the net profit or loss (use - for a loss)."; return; }
                if (fees.Text.Trim() != "" && !TryNum(fees.Text, out fe)) { err.Text = "Fees is not a number."; return; }
                closeU = f.H.FromDisp(cd.Value.Date + ct.Value.TimeOfDay, key);
                // A close equal to the open is allowed; only an earlier close is refused.
                if (closeU < openU) { err.Text = "Close time is before the open time."; return; }
                m.CloseUtc = closeU; m.ClosePrice = cpv; m.NetPL = plv; m.Fees = -Math.Abs(fe);
            }
            else { m.CloseUtc = DateTime.MinValue; m.ClosePrice = 0; m.NetPL = 0; m.Fees = 0; }

            m.Status = st;
            // The symbol is stored upper-case, and the side as 1 for Buy or -1 for Sell.
            m.Account = key; m.Symbol = sm.ToUpperInvariant(); m.Side = buy ? 1 : -1; m.Lots = lt;
            m.OpenPrice = op_; m.SL = slv; m.TP = tpv; m.OpenUtc = openU;
            m.Comment = cmt.Text.Trim();
            // A source that is already set, such as Import, is kept; only an empty source becomes
            // Manual.
            if (m.Source == "") m.Source = "Manual";
            // The caller reads DialogResult to tell a save from a cancel or a delete.
            DialogResult = DialogResult.OK;
            Close();
        }

        public ManualForm(MainForm owner, ManualTrade t, bool isNew)
            : base(isNew ? "Add a trade" : "Edit the trade", 660, 600)
        {
            f = owner; m = t;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            var card = new CardPanel(isNew ? "ADD A TRADE" : "EDIT A TRADE");
            card.Location = new Point(14, 14);
            card.Size = new Size(632, 536);
            Controls.Add(card);

            // y is the running top of the current row; each row moves it down by 38, or 42 before
            // a gap.
            int y = 52;
            status = MainForm.Combo(160); status.Location = new Point(220, y);
            status.Items.AddRange(new object[] { "Closed", "Open", "Planned" });
            status.SelectedItem = m.Status;
            // A status not in the list, such as an empty one, falls back to index 0, Closed.
            if (status.SelectedIndex < 0) status.SelectedIndex = 0;
            // Hooked after the first selection, so it does not fire before the close-only controls
            // exist; the ShowFields call at the end of the constructor sets the first visibility.
            status.SelectedIndexChanged += delegate { ShowFields(); };
            card.Controls.Add(L("Trade finished", 18, y + 3));
            card.Controls.Add(status);
            y += 38;

            card.Controls.Add(L("Account", 18, y + 3));
            acct = MainForm.Combo(220); acct.Location = new Point(220, y);
            // The Manual entry has key "", which OK turns into "Manual" when saving.
            acct.Items.Add(new MainForm.Item("", "Manual"));
            foreach (var a in f.H.Logins())
            {
                // Hidden accounts are left out unless the trade being edited already belongs to
                // one, so its own account stays selectable.
                if (f.S.Meta(a).Hidden && a != AcctKeyOf()) continue;
                acct.Items.Add(new MainForm.Item(a, f.H.Label(a)));
            }
            // A new trade preselects the owner's current AcctKey when that is not empty, and
            // otherwise the trade's account. An edit always uses the trade's account. With no
            // match, index 0 (Manual) is chosen.
            acct.SelectedItem = acct.Items.Cast<MainForm.Item>()
                .FirstOrDefault(i => i.Key == (isNew ? (f.AcctKey != "" ? f.AcctKey : m.Account) : m.Account));
            if (acct.SelectedIndex < 0) acct.SelectedIndex = 0;
            card.Controls.Add(acct);
            y += 38;

            card.Controls.Add(L("Symbol", 18, y + 3));
            sym = MainForm.Combo(220); sym.Location = new Point(220, y);
            sym.DropDownStyle = ComboBoxStyle.DropDown;   // type a symbol that is not listed
            sym.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            sym.AutoCompleteSource = AutoCompleteSource.ListItems;
            sym.Items.AddRange(Symbols.List.ToArray());
            sym.Text = m.Symbol ?? "";
            card.Controls.Add(sym);
            y += 38;

            card.Controls.Add(L("Direction", 18, y + 3));
            side = MainForm.Combo(160); side.Location = new Point(220, y);
            side.Items.AddRange(new object[] { "Buy", "Sell" });
            // Any negative Side shows Sell; zero or positive shows Buy.
            side.SelectedIndex = m.Side < 0 ? 1 : 0;
            card.Controls.Add(side);
            card.Controls.Add(L("Lots", 360, y + 3));
            lots = Num(420, y, m.Lots, card);
            y += 42;

            card.Controls.Add(L("Open time", 18, y + 3));
            od = new DateTimePicker();
            od.Format = DateTimePickerFormat.Custom; od.CustomFormat = "yyyy-MM-dd"; od.Width = 130;
            // DateTime.MinValue marks an unset open time, which shows today's date. Only the date
            // part goes into this picker.
            od.Location = new Point(220, y); od.Value = m.OpenUtc == DateTime.MinValue ? DateTime.Today : f.H.Disp(m.OpenUtc, m.Account).Date;
            card.Controls.Add(od);
            ot = new DateTimePicker();
            ot.Format = DateTimePickerFormat.Custom;
            ot.CustomFormat = "HH:mm";
            ot.ShowUpDown = true;                 // arrows, so the time cannot be typed wrongly
            ot.Width = 80;
            // OK reads only TimeOfDay from this picker. A new trade starts at Today, which is
            // midnight.
            ot.Location = new Point(360, y); ot.Value = m.OpenUtc == DateTime.MinValue ? DateTime.Today : f.H.Disp(m.OpenUtc, m.Account);
            card.Controls.Add(ot);
            y += 38;

            // The label just added is the last control on the card, so taking the last entry
            // registers it as close-only.
            card.Controls.Add(L("Close time", 18, y + 3)); closeOnly.Add(card.Controls[card.Controls.Count - 1]);
            cd = new DateTimePicker();
            cd.Format = DateTimePickerFormat.Custom; cd.CustomFormat = "yyyy-MM-dd"; cd.Width = 130;
            cd.Location = new Point(220, y); cd.Value = m.CloseUtc == DateTime.MinValue ? DateTime.Today : f.H.Disp(m.CloseUtc, m.Account).Date;
            card.Controls.Add(cd); closeOnly.Add(cd);
            ct = new DateTimePicker();
            ct.Format = DateTimePickerFormat.Custom;
            ct.CustomFormat = "HH:mm";
            ct.ShowUpDown = true;
            ct.Width = 80;
            ct.Location = new Point(360, y); ct.Value = m.CloseUtc == DateTime.MinValue ? DateTime.Today : f.H.Disp(m.CloseUtc, m.Account);
            card.Controls.Add(ct); closeOnly.Add(ct);
            y += 38;

            card.Controls.Add(L("Entry price", 18, y + 3));
            op = Num(220, y, m.OpenPrice, card);
            y += 38;

            card.Controls.Add(L("Exit price", 360, y + 3)); closeOnly.Add(card.Controls[card.Controls.Count - 1]);
            cp = Num(460, y, m.ClosePrice, card); closeOnly.Add(cp);
            y += 38;

            card.Controls.Add(L("Stop loss", 18, y + 3));
            sl = Num(220, y, m.SL, card);
            card.Controls.Add(L("Take profit", 360, y + 3));
            tp = Num(460, y, m.TP, card);
            y += 42;

            card.Controls.Add(L("Net profit or loss", 18, y + 3)); closeOnly.Add(card.Controls[card.Controls.Count - 1]);
            pl = Num(220, y, m.NetPL, card); closeOnly.Add(pl);
            card.Controls.Add(L("Fees and commission", 360, y + 3)); closeOnly.Add(card.Controls[card.Controls.Count - 1]);
            // Fees are stored negative, so the box shows their absolute value, and OK negates it
            // again on save.
            fees = Num(520, y, Math.Abs(m.Fees), card); closeOnly.Add(fees);
            y += 38;

            card.Controls.Add(L("Comment", 18, y + 3));
            cmt = MainForm.Box(590);
            cmt.Location = new Point(18, y + 22);
            cmt.Size = new Size(590, 56); cmt.Multiline = true;
            cmt.Text = m.Comment ?? "";
            card.Controls.Add(cmt);
            y += 92;

            // Stays empty until a check in OK fails and writes its message here.
            err = MainForm.Lbl("", Theme.Small, Theme.Red, 18, y);
            card.Controls.Add(err);
            card.ResizeToFit();

            var ok = BButton.Primary("SAVE", 120);
            // The buttons sit on the form below the card, not inside it.
            ok.Location = new Point(534, 560);
            ok.Click += delegate { OK(); };
            var cancel = new BButton("CANCEL", 110);
            cancel.Location = new Point(414, 560);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok);
            Controls.Add(cancel);

            if (!isNew)
            {
                var del = new BButton("DELETE", 120);
                del.Location = new Point(294, 560);
                // Deletion is only signalled as Abort after the user confirms. The trade object is
                // not touched here; the caller acts on the result.
                del.Click += delegate
                {
                    if (MessageBox.Show(this, "Delete this trade and its notes?", "GALBENO Trade Journal",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    { DialogResult = DialogResult.Abort; Close(); }
                };
                Controls.Add(del);
            }
            ShowFields();
        }
    }

    // Account settings: name, starting balance and the prop-firm limits.
    // The presets are a starting point only - every programme differs.
    public class AccountForm : DarkForm
    {
        private readonly MainForm f;
        private readonly AccountMeta m;
        private TextBox nick;
        private CheckBox hidden, trailing;
        private NumericUpDown start, daily, max, target, days, cons;
        private ComboBox preset;
        /// <summary>
        /// Set while values are changed by code. The preset and number-box handlers check it, so
        /// one handler's change does not trigger the other.
        /// </summary>
        private bool loading;

        public AccountForm(MainForm owner, string login) : base("Account settings", 640, 560)
        {
            // The metadata object for this login; Save changes it in place.
            f = owner; m = f.S.Meta(login);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            var card = new CardPanel(f.H.Label(login) + "  #" + login);
            card.Location = new Point(14, 14);
            card.Size = new Size(612, 480);
            Controls.Add(card);

            int y = 48;
            card.Controls.Add(L("Nickname", 18, y + 3));
            nick = MainForm.Box(300);
            nick.Location = new Point(200, y); nick.Text = m.Nickname;
            card.Controls.Add(nick);
            y += 38;

            hidden = new CheckBox()
            {
                Text = "Hide this account (left out of All accounts)",
                Location = new Point(200, y), AutoSize = true,
                ForeColor = Theme.Text, Checked = m.Hidden, FlatStyle = FlatStyle.Flat
            };
            card.Controls.Add(hidden);
            y += 36;

            card.Controls.Add(L("Starting balance", 18, y + 3));
            // Range 0 to 100,000,000 with two decimals. The note beside it says that 0 means the
            // balance is worked out.
            start = N(card, 200, y, m.StartBalance, 2, 100000000);
            card.Controls.Add(MainForm.Lbl("0 = work it out", Theme.Small, Theme.Dim, 360, y + 4));
            y += 50;

            card.Controls.Add(MainForm.Lbl("PROP-FIRM RULES", Theme.F(8, FontStyle.Bold), Theme.Gold, 18, y));
            y += 26;

            card.Controls.Add(L("Preset", 18, y + 3));
            preset = MainForm.Combo(220);
            preset.Location = new Point(200, y);
            preset.Items.AddRange(AccountMeta.Presets);
            preset.SelectedItem = m.Preset;
            // A preset not in the list falls back to the first one.
            if (preset.SelectedIndex < 0) preset.SelectedIndex = 0;
            // Picking a preset loads its numbers into a fresh AccountMeta and copies them into the
            // boxes through Fill. Custom leaves the current numbers alone. The loading check
            // ignores the selection change made when a number box switches the combo to Custom.
            preset.SelectedIndexChanged += delegate
            {
                if (loading) return;
                var tmp = new AccountMeta();
                tmp.ApplyPreset((string)preset.SelectedItem);
                if ((string)preset.SelectedItem != "Custom") Fill(tmp);
            };
            card.Controls.Add(preset);
            y += 38;

            card.Controls.Add(L("Daily loss limit %", 18, y + 3));
            daily = N(card, 200, y, m.DailyLossPct, 2, 100);
            y += 36;
            card.Controls.Add(L("Max loss limit %", 18, y + 3));
            max = N(card, 200, y, m.MaxLossPct, 2, 100);
            trailing = new CheckBox()
            {
                Text = "Trailing (from the highest balance)",
                Location = new Point(340, y + 2), AutoSize = true,
                ForeColor = Theme.Text, Checked = m.Trailing, FlatStyle = FlatStyle.Flat
            };
            card.Controls.Add(trailing);
            y += 36;

            card.Controls.Add(L("Profit target %", 18, y + 3));
            target = N(card, 200, y, m.TargetPct, 2, 1000);
            y += 36;
            card.Controls.Add(L("Minimum trading days", 18, y + 3));
            days = N(card, 200, y, m.MinDays, 0, 365);
            y += 36;
            card.Controls.Add(L("Consistency: best day max %", 18, y + 3));
            cons = N(card, 200, y, m.ConsistencyPct, 1, 100);
            y += 40;

            card.Controls.Add(new Label()
            {
                Text = "Presets are starting points only. Every firm and programme has its own "
                     + "rules - check yours and adjust the numbers.",
                Location = new Point(18, y), Size = new Size(496, 36), ForeColor = Theme.Dim,
                Font = Theme.Small, UseMnemonic = false
            });

            // These handlers are attached after the boxes got their starting values, so loading
            // the form does not flip the preset to Custom. After that, a hand edit switches it to
            // Custom, while changes made inside Fill are skipped because loading is set there.
            foreach (NumericUpDown c in new[] { daily, max, target, days, cons })
                c.ValueChanged += delegate
                {
                    if (!loading) { loading = true; preset.SelectedItem = "Custom"; loading = false; }
                };
            trailing.CheckedChanged += delegate
            {
                if (!loading) { loading = true; preset.SelectedItem = "Custom"; loading = false; }
            };

            var ok = BButton.Primary("SAVE", 120);
            ok.Location = new Point(506, 508);
            // Copies every field from the controls, converting the decimal box values to double,
            // or to int for the day count.
            ok.Click += delegate
            {
                m.Nickname = nick.Text.Trim();
                m.Hidden = hidden.Checked;
                m.StartBalance = (double)start.Value;
                m.Preset = (string)preset.SelectedItem;
                m.DailyLossPct = (double)daily.Value;
                m.MaxLossPct = (double)max.Value;
                m.TargetPct = (double)target.Value;
                m.MinDays = (int)days.Value;
                m.ConsistencyPct = (double)cons.Value;
                m.Trailing = trailing.Checked;
                DialogResult = DialogResult.OK;
                Close();
            };
            var cancel = new BButton("CANCEL", 110);
            cancel.Location = new Point(386, 508);
            // Nothing is written to the metadata on cancel.
            cancel.Click += delegate { Close(); };
            Controls.Add(ok);
            Controls.Add(cancel);
        }

        /// <summary>
        /// Holds loading true for all six writes, so the ValueChanged and CheckedChanged handlers
        /// leave the chosen preset selected.
        /// </summary>
        private void Fill(AccountMeta a)
        {
            loading = true;
            daily.Value = (decimal)a.DailyLossPct;
            max.Value = (decimal)a.MaxLossPct;
            target.Value = (decimal)a.TargetPct;
            days.Value = a.MinDays;
            cons.Value = (decimal)a.ConsistencyPct;
            trailing.Checked = a.Trailing;
            loading = false;
        }

        private static NumericUpDown N(Control parent, int x, int y, double v, int dec, decimal max)
        {
            var n = new NumericUpDown()
            {
                Location = new Point(x, y), Width = 130, DecimalPlaces = dec,
                Maximum = max, Minimum = 0, BackColor = Theme.Bg, ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle, ThousandsSeparator = true
            };
            // NumericUpDown throws when Value is outside Minimum and Maximum, so the stored value
            // is clamped first: 150 with a maximum of 100 shows 100, and -5 shows 0.
            n.Value = (decimal)Math.Max(0, Math.Min((double)max, v));
            parent.Controls.Add(n);
            return n;
        }
    }

    // A copy of the journal kept somewhere safe, and the way back.
    // The zip holds the whole data folder so nothing is lost if the computer is.
    public static class Backup
    {
        // Write a timestamped zip of the data folder. Returns the new file's path.
        public static string Make()
        {
            Paths.Ensure();
            // This stamp format sorts as text in time order, which the pruning step relies on when
            // it orders names descending.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HHmmss", Util.Inv);
            string path = Path.Combine(Paths.Backups, "GALBENO Trade Journal backup " + stamp + ".zip");
            // When the name is taken, suffixes -2, -3 and so on are tried. n is pre-incremented,
            // so the first suffix is -2.
            int n = 1;
            while (File.Exists(path))
                path = Path.Combine(Paths.Backups, "GALBENO Trade Journal backup " + stamp + "-" + (++n) + ".zip");

            using (var fs = new FileStream(path, FileMode.Create))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // Each file path is made relative to the data folder, so the zip mirrors the
                // folder layout that Restore writes back.
                foreach (string file in Directory.GetFiles(Paths.Data, "*", SearchOption.AllDirectories))
                {
                    string rel = file.Substring(Paths.Data.Length).TrimStart('\\', '/');
                    // The backups themselves are not worth putting inside a backup.
                    if (rel.StartsWith("backups", StringComparison.OrdinalIgnoreCase)) continue;
                    // This match is case-sensitive, unlike the backups check above it.
                    if (rel.EndsWith(".tmp")) continue;
                    // Entry names use forward slashes; Restore turns them back into the platform
                    // separator.
                    var e = zip.CreateEntry(rel.Replace('\\', '/'), CompressionLevel.Optimal);
                    // FileShare.ReadWrite lets files that are open for writing elsewhere still be
                    // read into the zip.
                    using (var dst = e.Open())
                    using (var d = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        d.CopyTo(dst);
                }
            }

            // Keep the most recent fourteen and let the oldest go.
            foreach (string old in Directory.GetFiles(Paths.Backups, "GALBENO Trade Journal backup *.zip")
                .OrderByDescending(x => x).Skip(14))
                try { File.Delete(old); } catch { }

            return path;
        }

        // Back up on its own if the last one is a day old or more and there are settings to keep.
        public static void AutoDaily()
        {
            try
            {
                // The newest backup's last-write time, or DateTime.MinValue when the folder or any
                // matching zip is missing. That makes the first run back up as soon as
                // settings.txt exists.
                var last = Directory.Exists(Paths.Backups)
                    ? Directory.GetFiles(Paths.Backups, "GALBENO Trade Journal backup *.zip")
                        .Select(x => File.GetLastWriteTime(x)).DefaultIfEmpty(DateTime.MinValue).Max()
                    : DateTime.MinValue;
                // The age is measured in hours of local time, so a backup made 23 hours ago does
                // not count as due.
                if ((DateTime.Now - last).TotalHours >= 24 && File.Exists(Path.Combine(Paths.Data, "settings.txt")))
                    Make();
            }
            catch { }
        }

        // Unpack a backup back over the data folder (after a fresh backup of the current state).
        public static void Restore(string zip)
        {
            // Work out what is in the file before it touches anything.
            byte[] bytes = File.ReadAllBytes(zip);
            // The whole zip is read into memory first. The same bytes serve both this check and
            // the extraction, even if Make later prunes the file from the backups folder.
            using (var probe = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
            {
                // Only entry names at the zip's root count, matching how Make lays out the data
                // folder.
                bool looks = probe.Entries.Any(e => e.FullName == "journal.txt" || e.FullName == "settings.txt"
                                                 || e.FullName == "diary.txt" || e.FullName == "manual.txt");
                if (!looks) throw new InvalidDataException("That zip is not a GALBENO Trade Journal backup.");
            }

            // Runs before any file is overwritten, so the current data is kept as the newest
            // backup; the oldest one may be pruned by this call.
            Make(); // the current state, whatever it is, first
            using (var z = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
            {
                foreach (var e in z.Entries)
                {
                    // Entries with an empty Name are directories, not files, and are skipped.
                    if (string.IsNullOrEmpty(e.Name)) continue;
                    string rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string dest = Path.GetFullPath(Path.Combine(Paths.Data, rel));
                    // Each destination is resolved to a full path, and entries that would land
                    // outside the data folder, such as ones climbing with "..", are skipped.
                    if (!dest.StartsWith(Path.GetFullPath(Paths.Data), StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Existing files are overwritten. Files in the data folder that the zip does
                    // not list are left as they are.
                    e.ExtractToFile(dest, true);
                }
            }
        }
    }

    // Importing a CSV export of closed trades with their P/L.
    public static class Importer
    {
        /// <summary>
        /// TryParseExact returns on the first pattern that matches. Day-first patterns come before
        /// month-first, so "03/04/2024 10:00:00" reads as 3 April.
        /// </summary>
        static readonly string[] Fmts =
        {
            "yyyy.MM.dd HH:mm:ss", "yyyy.MM.dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm",
            "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.fffZ",
            "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm",
            "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy HH:mm", "M/d/yyyy H:mm", "d/M/yyyy H:mm",
            "yyyy/MM/dd HH:mm:ss", "yyyy.MM.dd", "yyyy-MM-dd", "dd/MM/yyyy"
        };

        // Split one CSV line, keeping quoted fields whole.
        public static List<string> SplitCsv(string line, char sep)
        {
            // Quotes switch quoted mode on and off, a separator inside quotes stays in the field,
            // and a doubled quote inside quotes gives one quote. The line a,"b,c",d splits into a,
            // b,c and d. Each field is trimmed, and the last field is always added, so an empty
            // line gives one empty field.
            var outp = new List<string>();
            var cur = new StringBuilder();
            bool inq = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inq)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                        else inq = false;
                    }
                    else cur.Append(c);
                }
                else if (c == '"') inq = true;
                else if (c == sep) { outp.Add(cur.ToString().Trim()); cur.Clear(); }
                else cur.Append(c);
            }
            outp.Add(cur.ToString().Trim());
            return outp;
        }

        // Find a column by name: an exact match first, then one that contains the name.
        private static int Col(List<string> h, params string[] names)
        {
            // The exact-match pass covers every name before any partial match is tried, so the
            // order of names sets the priority. Partial matches use only names of four or more
            // characters, so "sl", "tp" and "qty" must match exactly, while "profit" can find "net
            // profit (usd)".
            for (int i = 0; i < names.Length; i++)
                for (int j = 0; j < h.Count; j++)
                    if (h[j] == names[i]) return j;
            for (int i = 0; i < names.Length; i++)
                for (int j = 0; j < h.Count; j++)
                    if (names[i].Length >= 4 && h[j].Contains(names[i])) return j;
            return -1;
        }

        // Parse a date as the broker wrote it, or as a Unix number.
        public static bool Date(string s, out DateTime d)
        {
            s = (s ?? "").Trim();
            // Times without a zone are read as local time and shifted to UTC; ones ending in Z are
            // already UTC.
            if (DateTime.TryParseExact(s, Fmts, Util.Inv, System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeLocal, out d))
                return true;
            long n;
            // Integers above this threshold go through Util.FromUnix, and ones above 99999999999
            // are divided by 1000 first, so 1700000000000 becomes 1700000000. Smaller integers and
            // other text fall through to the general parse below.
            if (long.TryParse(s, out n) && n > 946684800) { d = Util.FromUnix(n > 99999999999L ? n / 1000 : n); return true; }
            return DateTime.TryParse(s, Util.Inv, System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeLocal, out d);
        }

        // A number that may use a comma as the decimal mark and carry a currency sign.
        private static double N(string s)
        {
            // Strips spaces, no-break spaces and the dollar, pound and euro signs before reading
            // the number.
            s = (s ?? "").Replace(" ", "").Replace("$", "").Replace("£", "").Replace("€", "").Replace("\u00A0", "");
            // A comma is the decimal mark only when there is no full stop; otherwise it groups thousands.
            if (s.Contains(",") && !s.Contains(".")) s = s.Replace(',', '.');
            else s = s.Replace(",", "");
            // Under this rule "1,5" becomes 1.5 and "1,234.50" becomes 1234.50 before Util.D reads
            // it.
            return Util.D(s);
        }

        // Turn a CSV into trades. Returns the trades found; 'note' says what went wrong or was skipped.
        public static List<ManualTrade> Parse(string text, string account, out string note)
        {
            note = "";
            var outp = new List<ManualTrade>();
            // Carriage returns are dropped and blank lines removed, so at least a header and one
            // data row must remain.
            var lines = text.Replace("\r", "").Split('\n').Where(l => l.Trim() != "").ToList();
            if (lines.Count < 2) { note = "The file has no rows."; return outp; }

            // Some exports start with a few lines of account detail before the header row.
            int hdr = 0;
            for (int i = 0; i < Math.Min(10, lines.Count); i++)
                if (lines[i].ToLowerInvariant().Contains("symbol") || lines[i].ToLowerInvariant().Contains("instrument"))
                { hdr = i; break; }

            string head = lines[hdr];
            // The separator is whichever candidate appears most often in the header. Ties go to
            // the earlier one in the list, because OrderByDescending keeps that order, so
            // "Time;Symbol;Profit" picks ';'.
            char sep = new[] { ',', ';', '\t', '|' }.OrderByDescending(c => head.Count(x => x == c)).First();
            // Header names are lower-cased here, which is why every name passed to Col is
            // lower-case.
            var h = SplitCsv(head, sep).Select(x => x.ToLowerInvariant().Trim()).ToList();

            int iSym = Col(h, "symbol", "instrument", "market", "item", "pair");
            int iSide = Col(h, "type", "side", "direction", "action", "buy/sell");
            int iLots = Col(h, "volume", "lots", "size", "quantity", "qty", "amount");
            int iOpen = Col(h, "open time", "opening time", "entry time", "open date", "time", "date");
            int iOp = Col(h, "open price", "entry price", "opening price", "price");
            int iClose = Col(h, "close time", "closing time", "exit time", "close date");
            int iCp = Col(h, "close price", "exit price", "closing price");
            int iSL = Col(h, "s / l", "s/l", "sl", "stop loss", "stoploss", "stop");
            int iTP = Col(h, "t / p", "t/p", "tp", "take profit", "takeprofit", "target");
            int iComm = Col(h, "commission", "commissions", "fee", "fees");
            int iSwap = Col(h, "swap", "swaps", "rollover", "financing");
            int iPL = Col(h, "net profit", "net p/l", "net pnl", "profit", "p/l", "pnl", "p&l", "result", "realized");

            // Symbol, profit and open time are the only required columns; the others read as 0 or
            // blank when missing.
            if (iSym < 0 || iPL < 0 || iOpen < 0)
            { note = "Could not find the Symbol, Profit and Open time columns. The first row must contain column names."; return outp; }
            // The open time names include plain "time", which can partly match a header such as
            // "close time". When both indexes land on the same column, close time is dropped and
            // each trade's close equals its open.
            if (iClose == iOpen) iClose = -1;

            int skipped = 0;
            for (int r = hdr + 1; r < lines.Count; r++)
            {
                var f = SplitCsv(lines[r], sep);
                // Returns "" for a missing column or a row shorter than the header.
                Func<int, string> g = c => (c >= 0 && c < f.Count) ? f[c] : "";
                string sym = g(iSym);
                if (sym == "") { skipped++; continue; }
                string type = g(iSide).ToLowerInvariant();
                // Account cash movements, recognised by words in the type column, are counted as
                // skipped rather than imported.
                if (type.Contains("balance") || type.Contains("deposit") || type.Contains("withdraw") || type.Contains("credit")) { skipped++; continue; }
                DateTime ot;
                if (!Date(g(iOpen), out ot)) { skipped++; continue; }
                DateTime ct = ot;
                // An unreadable close time falls back to the open time instead of skipping the
                // row.
                if (iClose >= 0 && !Date(g(iClose), out ct)) ct = ot;

                double comm = iComm >= 0 ? N(g(iComm)) : 0;
                double swap = iSwap >= 0 ? N(g(iSwap)) : 0;
                double pl = N(g(iPL));
                // A column called just "profit" is gross when commission or swap is listed beside it;
                // fold them in so the P/L is net.
                bool addFees = h[iPL] == "profit" && (iComm >= 0 || iSwap >= 0);

                var mt = new ManualTrade
                {
                    Account = account,
                    Symbol = sym.ToUpperInvariant(),
                    Source = "Import",
                    Status = "Closed",
                    Side = (type.Contains("sell") || type.Contains("short") || type == "s") ? -1 : 1,
                    Lots = Math.Abs(N(g(iLots))),
                    OpenUtc = DateTime.SpecifyKind(ot, DateTimeKind.Utc),
                    CloseUtc = DateTime.SpecifyKind(ct, DateTimeKind.Utc),
                    OpenPrice = N(g(iOp)),
                    ClosePrice = N(g(iCp)),
                    SL = iSL >= 0 ? N(g(iSL)) : 0,
                    TP = iTP >= 0 ? N(g(iTP)) : 0,
                    Fees = comm + swap
                };
                mt.NetPL = addFees ? pl + comm + swap : pl;
                // Missing or zero lots are given 0.01, so every imported trade keeps a positive
                // size.
                if (mt.Lots <= 0) mt.Lots = 0.01;
                outp.Add(mt);
            }
            // Rows without a symbol, balance-type rows and rows with an unreadable open date all
            // add to this one count.
            note = skipped > 0 ? skipped + " row(s) skipped (no symbol, balance lines or unreadable date)." : "";
            return outp;
        }
    }
}
