/*
 * These xunit tests drive MainForm through its controls for terminal detection, the settings page,
 * the start-with-Windows switch, backups and CSV import. Each test first calls App.Fresh and then
 * builds its own data: hand-made terminal folders, the fake terminals from Sample, or
 * App.WithSample. Dialogs are answered ahead of time with App.Answer, whose handler fills in the
 * dialog before it closes. Results are checked in the window's fields, its toasts and, after a new
 * MainForm starts on the same folder, in what was saved. Two tests change process-wide statics,
 * TerminalScanner.ExtraFolders and the runtime's registry location, and put them back in finally
 * blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace LORVOTIA.Tests
{
    /// <summary>Terminals, settings, backups and import (jobs 16 to 19), used through the window.</summary>
    public class DataJobsTests
    {

        /// <summary>Types a full path into Mono's file dialog and presses its Open button.</summary>
        static void Pick(Form d, string file)
        {
            // The dialog has exactly one editable combo (DropDown style), and the full path typed
            // into it is taken as the chosen file.
            App.Find<ComboBox>(d, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            // Ampersands are stripped because a button's text can carry a mnemonic marker, so
            // "&Open" still matches.
            App.Find<Button>(d, c => c.Text.Replace("&", "") == "Open").PerformClick();
        }

        /// <summary>A terminal's data folder made by hand: origin.txt and its MQL folder.</summary>
        static string Terminal(string id, string mql)
        {
            // Each id becomes a folder under Paths.MQRoot, so two calls with the same id share one
            // folder.
            string d = Path.Combine(Paths.MQRoot, id);
            Directory.CreateDirectory(Path.Combine(d, mql));
            // The written path ends in the id, so every terminal made here has its own origin
            // text.
            File.WriteAllText(Path.Combine(d, "origin.txt"), @"C:\Program Files\Broker " + id);
            return d;
        }

        [Fact]
        public void TerminalsGetTheEaAndNewOnesAreAnnounced()
        {
            string root = App.Fresh("term");
            // The list is replaced before any MainForm starts so folders added by an earlier test
            // cannot show up as terminals here.
            TerminalScanner.ExtraFolders = new List<string>();
            // AAA gets an MQL5 folder and BBB an MQL4 folder, so both EA files are used; the
            // Portable folder is created only later, by the ADD FOLDER step.
            string mt5 = Terminal("AAA", "MQL5"), mt4 = Terminal("BBB", "MQL4"), port = Path.Combine(root, "Portable");
            // xunit runs a shadow copy of the program; the build put the EA stand-ins beside the
            // original, and Payload looks beside the copy.
            string built = Path.GetDirectoryName(new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath), beside = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
            // The copy happens only when the file is missing beside the running assembly, so later
            // runs in the same process leave it untouched.
            foreach (var ea in new[] { "GALBENO Trade Journal.ex5", "GALBENO Trade Journal.ex4" })
                if (!File.Exists(Path.Combine(beside, ea))) File.Copy(Path.Combine(built, ea), Path.Combine(beside, ea));
            try
            {
                using (var f = new MainForm())
                {
                    // Setting "welcomed" before Show keeps the first-start welcome from opening
                    // over the page.
                    f.S.Settings.Set("welcomed", "1");
                    f.Show(); f.Show("term"); App.Pump(100);
                    var grid = App.Field<DataGridView>(f, "termGrid");
                    string ea5 = Path.Combine(mt5, @"MQL5/Experts/GALBENO Technical Solutions/GALBENO Trade Journal.ex5");
                    string ea4 = Path.Combine(mt4, @"MQL4/Experts/GALBENO Technical Solutions/GALBENO Trade Journal.ex4");
                    // The start installed it quietly; INSTALL EA IN ALL puts the stand-ins back.
                    File.Delete(ea5); File.Delete(ea4);
                    App.Click(f, "INSTALL EA IN ALL");
                    // The 2 counts the two hand-made terminals, AAA and BBB.
                    Assert.Contains("Journal EA installed in 2 terminal(s).", App.Toast(f));
                    // Byte-for-byte comparison with Payload proves the files were written from the
                    // embedded payload and not copied from elsewhere.
                    Assert.Equal(Payload.Ex5, File.ReadAllBytes(ea5));
                    Assert.Equal(Payload.Ex4, File.ReadAllBytes(ea4));
                    // Column 3 holds each terminal's EA state, and at this point every row must
                    // show the installed text.
                    Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("Installed - drag onto a chart", r.Cells[3].Value));
                    // Row 0 is AAA, whose data folder is compared next; SelTerm reads the current
                    // cell's row.
                    grid.CurrentCell = grid.Rows[0].Cells[0];
                    // OPEN DATA FOLDER opens this in Explorer; START TERMINAL needs an exe, which this one lacks.
                    Assert.Equal(mt5, ((TerminalInfo)App.Call(f, "SelTerm")).DataDir);
                    // An empty Exe, not null, is what the terminal built from origin.txt alone
                    // reports.
                    Assert.Equal("", ((TerminalInfo)App.Call(f, "SelTerm")).Exe);

                    // ADD FOLDER… with a terminal that was never started.
                    Directory.CreateDirectory(Path.Combine(port, "FreshMT5"));
                    // An empty terminal64.exe is enough; only its presence marks the folder as a
                    // terminal that has never been started.
                    File.WriteAllText(Path.Combine(port, "FreshMT5", "terminal64.exe"), "");
                    // The handler reaches the FolderBrowserDialog through the private "owner"
                    // field of the dialog form and sets SelectedPath before OK closes it.
                    App.Answer(DialogResult.OK, d => ((FolderBrowserDialog)d.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(d)).SelectedPath = port);
                    App.Click(f, "ADD FOLDER…");
                    Assert.Contains("New terminal found: MT5 FreshMT5 - start it once, then drag it onto a chart there.", App.Toast(f));
                    var fresh = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[1].Value == "FreshMT5");
                    // With no data folder yet, the row asks for one run instead of reporting an
                    // install.
                    Assert.Equal("Run once", fresh.Cells[3].Value);
                    grid.CurrentCell = fresh.Cells[0];
                    // A terminal found in an added folder knows its exe, unlike the hand-made
                    // ones.
                    Assert.Equal(Path.Combine(port, "FreshMT5", "terminal64.exe"), ((TerminalInfo)App.Call(f, "SelTerm")).Exe);

                    // RESCAN announces a terminal that appeared since, after putting the EA in.
                    string late = Terminal("CCC", "MQL5");
                    App.Click(f, "RESCAN");
                    Assert.Contains("New terminal found: MT5", App.Toast(f));
                    // The same toast both announces the new terminal and reports the install, so
                    // the install runs before the announcement.
                    Assert.Contains("the journal EA is installed;", App.Toast(f));
                    Assert.True(File.Exists(Path.Combine(late, @"MQL5/Experts/GALBENO Technical Solutions/GALBENO Trade Journal.ex5")));
                    // Four rows: AAA, BBB, FreshMT5 and CCC.
                    Assert.Equal(4, grid.Rows.Count);
                    // Closing the form is what saves the added folder, which the next start reads.
                    f.Close();
                }
                // The added folder is saved and read again at the next start.
                TerminalScanner.ExtraFolders = new List<string>();
                // ExtraFolders was just emptied, so finding exactly the port folder shows that the
                // constructor loaded the saved list.
                using (new MainForm()) Assert.Equal(new[] { port }, TerminalScanner.ExtraFolders);
            }
            finally { TerminalScanner.ExtraFolders = new List<string>(); }
        }

        [Fact]
        public void SettingsEditAndForgetAccountsMoveTimesAndKeepSwitchesAndLists()
        {
            // The fake terminals give the account grid at least two accounts, one to rename and
            // one to forget.
            App.Fresh("settings");
            Sample.WriteFakeTerminals(DateTime.UtcNow, true);
            string kept, gone;
            using (var f = new MainForm())
            {
                f.S.Settings.Set("welcomed", "1");
                f.Show(); f.Show("settings"); App.Pump(100);
                var grid = App.Field<DataGridView>(f, "sAccts");
                // Rows are found by Tag, which holds the account key, because renaming changes the
                // visible text.
                Func<string, DataGridViewRow> row = l => grid.Rows.Cast<DataGridViewRow>().SingleOrDefault(r => (string)r.Tag == l);
                // kept and gone are read before any edit so they stay valid after rows are renamed
                // or removed.
                kept = (string)grid.Rows[0].Tag; gone = (string)grid.Rows[1].Tag;
                grid.CurrentCell = row(kept).Cells[0];
                // The answer handler types the nickname and presses SAVE itself; the OK result
                // only matters if the dialog is still open.
                App.Answer(DialogResult.OK, d => { App.Find<TextBox>(d).Text = "Gold Main"; App.Click(d, "SAVE"); });
                App.Click(f, "EDIT ACCOUNT");
                Assert.Equal("Gold Main", row(kept).Cells[1].Value);
                grid.CurrentCell = row(gone).Cells[0];
                // Answer returns the list of dialog texts it answered, which is checked after the
                // click.
                var asked = App.Answer(DialogResult.Yes);
                App.Click(f, "FORGET ACCOUNT");
                Assert.Contains("Forget account", asked.Single());
                Assert.Null(row(gone));
                // Forgetting removes the account from f.H.Accts as well as from the grid.
                Assert.False(f.H.Accts.ContainsKey(gone));

                f.Show("trades");
                var tg = App.Field<DataGridView>(f, "tGrid");
                // The first trade's open time is read in the default time mode to compare after
                // the switch.
                string local = (string)tg.Rows[0].Cells[0].Value;
                f.Show("settings");
                // Index 1 of sTime is stored as "server", as the saved settings checked at the end
                // show.
                App.Field<ComboBox>(f, "sTime").SelectedIndex = 1;
                f.Show("trades");
                // Going back to the trades page re-renders the times, so the same cell now shows a
                // different string.
                Assert.NotEqual(local, tg.Rows[0].Cells[0].Value);

                f.Show("settings");
                // Each click flips one box; the saved values at the end are prompt 0, autolink 0
                // and tray 1.
                foreach (var box in new[] { "sPrompt", "sAutoLink", "sTray" }) App.Click(App.Field<CheckBox>(f, box));
                var tags = App.Field<TextBox>(f, "sTags");
                // The text has a line break, a semicolon inside a tag and trailing blank lines, to
                // check how tags are split and cleaned.
                tags.Text = "Alpha\r\nBeta;Gamma\r\n\r\n";
                App.Click(f, "SAVE LISTS");
                // RESET TO DEFAULTS fills the box with the default tags but does not save them, as
                // leaving and coming back shows.
                App.Click(f, "RESET TO DEFAULTS");
                Assert.StartsWith("A+ setup\r\nLondon", tags.Text);
                f.Show("dash"); f.Show("settings");
                // Trailing blank lines are dropped and the semicolon inside a tag becomes a comma,
                // so "Beta;Gamma" is read back as one tag.
                Assert.Equal("Alpha\r\nBeta,Gamma", tags.Text);
                f.Close();
            }
            // Store.Load reads the data folder afresh, so these checks see only what was written
            // to disk.
            var s = Store.Load();
            Assert.Equal("Gold Main", s.Meta(kept).Nickname);
            // Tags are stored joined by semicolons, which is why the semicolon typed inside a tag
            // had to become a comma.
            Assert.Equal(new[] { "server", "0", "0", "1", "Alpha;Beta,Gamma" }, new[] { "time", "prompt", "autolink", "tray", "tags" }.Select(k => s.Settings.Get(k, "")));
        }

        [Fact]
        public void StartWithWindowsStaysTickedAfterItWasSet()
        {
            string root = App.Fresh("startup");
            // Mono keeps HKEY_CURRENT_USER under ~/.mono/registry, its folder read once per process:
            // it is pointed into the test's folder so the real home is not written.
            var kh = typeof(Microsoft.Win32.Registry).Assembly.GetType("Microsoft.Win32.KeyHandler");
            // On a runtime without KeyHandler the test fails here instead of touching the real
            // registry.
            Assert.True(kh != null, "Mono's registry is needed so the real one is not written.");
            Action<string> store = dir =>
            {
                // The cached key and folder handlers are cleared so keys opened under the old
                // folder are not reused.
                foreach (var n in new[] { "key_to_handler", "dir_to_handler" }) ((Hashtable)kh.GetField(n, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
                // user_store is the private static holding the folder that HKEY_CURRENT_USER is
                // kept in.
                kh.GetField("user_store", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, dir);
            };
            store(Path.Combine(root, "registry"));
            try
            {
                using (var f = new MainForm())
                {
                    f.S.Settings.Set("welcomed", "1");
                    f.Show(); f.Show("settings");
                    var box = App.Field<CheckBox>(f, "sStartup");
                    // A fresh registry has no startup entry, so the box starts unticked.
                    Assert.False(box.Checked);
                    App.Click(box);
                    // Leaving and returning makes the page re-read the registry, so the tick shows
                    // what was stored and not just the click.
                    f.Show("dash"); f.Show("settings");
                    Assert.True(box.Checked);
                    // The second click removes the entry, which the re-read after that confirms.
                    App.Click(box);
                    f.Show("dash"); f.Show("settings");
                    Assert.False(box.Checked);
                    f.Close();
                }
            }
            finally { store(null); }
        }

        [Fact]
        public void BackupsAreMadeAtStartAndOnRequestAndRestoreBringsTheDataBack()
        {
            string root = App.Fresh("backup");
            int trades;
            // Counts only the .zip files in the backups folder; any other file there is ignored.
            Func<int> zips = () => Directory.GetFiles(Paths.Backups, "*.zip").Length;
            using (var f = App.WithSample())
            {
                // The sample's manual trade count is kept to compare after restore and restart.
                trades = f.S.Manual.Count;
                // Starting the program made one backup.
                Assert.Equal(1, zips());
                f.Show("settings");
                App.Click(f, "BACK UP NOW");
                Assert.Equal(2, zips());
                // The toast text after "Backup saved: " is the zip's file name, which is joined to
                // Paths.Backups.
                string zip = Path.Combine(Paths.Backups, App.Toast(f).Split(new[] { "Backup saved: " }, StringSplitOptions.None)[1]);
                App.Click(f, "REMOVE SAMPLE DATA");
                // Removing the sample data empties f.S.Manual, so the trade count seen after the
                // restart can only come from the restore.
                Assert.Empty(f.S.Manual);

                // An empty zip is no backup: RESTORE BACKUP… says so and touches nothing.
                string other = Path.Combine(root, "other.zip");
                File.WriteAllBytes(other, new byte[] { 0x50, 0x4B, 5, 6 }.Concat(new byte[18]).ToArray());
                List<string> asked = null;
                // The Yes is queued inside the file dialog's handler, before the file is picked,
                // because the restore question only opens after the pick.
                App.Answer(DialogResult.OK, d => { asked = App.Answer(DialogResult.Yes); Pick(d, other); });
                App.Click(f, "RESTORE BACKUP…");
                // The question names the picked file before anything is read from it.
                Assert.Contains("Restore other.zip?", asked.Single());
                Assert.Contains("Restore failed: That zip is not a GALBENO Trade Journal backup.", App.Toast(f));
                // Still two zips: the failed restore added no backup.
                Assert.Equal(2, zips());

                // After the Yes, RestoreBackup unpacks the backup and restarts the program, which a
                // test cannot; the unpacking is done here and the restart is a new window.
                Backup.Restore(zip);
                // A third zip after the restore shows that Backup.Restore also leaves a new zip in
                // the backups folder.
                Assert.Equal(3, zips());
            }
            // The new window reads the restored folder, so it sees the trade count from before the
            // sample was removed.
            using (var f = new MainForm()) Assert.Equal(trades, f.S.Manual.Count);
        }

        [Fact]
        public void ImportTakesTheOwnExportAndAnotherPlatformsCsvSkipsDuplicatesAndExplainsBadFiles()
        {
            string root = App.Fresh("import");
            using (var f = App.WithSample())
            {
                f.Show("settings");
                // Imports a file; the account prompt keeps its name unless one is given, and a
                // second dialog is the message about the file.
                Func<string, string, int, List<string>> import = (file, account, dialogs) =>
                {
                    List<string> seen = null;
                    App.Answer(DialogResult.OK, d =>
                    {
                        // Answers the next dialogs, the number given by the dialogs argument, with
                        // OK; any with a text box gets the account name typed in, and the texts
                        // seen are kept for the caller.
                        seen = App.Answer(DialogResult.OK, p => { var tb = App.All(p).OfType<TextBox>().FirstOrDefault(); if (tb != null && account != null) tb.Text = account; }, dialogs);
                        // Picking the file is the last step of the file dialog's handler, so the
                        // follow-up dialogs are already queued when they open.
                        Pick(d, Path.Combine(root, file));
                    });
                    App.Click(f, "IMPORT CSV…");
                    return seen;
                };

                // The program's own export, as EXPORT ALL TRADES writes it.
                var all = f.H.All.Where(t => !t.IsPlanned).ToList();
                // The file is written with a byte order mark, as the export itself writes it, so
                // the reader must cope with one.
                File.WriteAllText(Path.Combine(root, "journal.csv"), f.TradesCsv(all), new UTF8Encoding(true));
                import("journal.csv", null, 1);
                // The imported count equals the exported count, with planned trades left out.
                Assert.StartsWith("Imported " + all.Count + " trades.", App.Toast(f).Substring(11));
                // With no account name typed, the trades land on account "journal", the file's
                // name; a trade is matched by symbol and net rounded to two decimals.
                var a = all.First(); var b = f.S.Manual.First(m => m.Account == "journal" && m.Symbol == a.Symbol && m.NetPL == Math.Round(a.Net, 2));
                // Open times are compared to the second, the precision the CSV keeps.
                Assert.Equal(a.OpenUtc.ToString("yyyy-MM-dd HH:mm:ss"), b.OpenUtc.ToString("yyyy-MM-dd HH:mm:ss"));
                Assert.Equal(new object[] { a.Side, a.Lots, "Import" }, new object[] { b.Side, b.Lots, b.Source });
                import("journal.csv", null, 1);
                // A second import of the same file adds nothing and counts each row as a
                // duplicate.
                Assert.Contains("Imported 0 trades (" + all.Count + " duplicates skipped).", App.Toast(f));

                // Another platform's history export: account lines first, a deposit row, gross profit.
                File.WriteAllText(Path.Combine(root, "history.csv"), "Trade History Report\nAccount: 5012345 (USD)\n" +
                    "Open Time,Close Time,Action,Symbol,Size,Open Price,Close Price,Take Profit,Stop Loss,Commission,Swap,Profit\n" +
                    "2024.03.01 10:00:00,,Deposit,,,,,,,,,5000.00\n" +
                    "2024.03.04 09:15:00,2024.03.04 11:40:00,Buy,EURUSD,0.50,1.08410,1.08650,1.08810,1.08210,-3.50,0.00,120.00\n" +
                    "2024.03.05 14:02:00,2024.03.05 15:30:00,Sell,XAUUSD,1.00,2101.50,2104.20,2090.00,2106.00,-7.00,-1.20,-270.00\n");
                import("history.csv", "FX Live", 1);
                // The deposit row has no symbol or close, so it is the one skipped row; the two
                // trades are imported.
                Assert.Contains("Imported 2 trades. 1 row(s) skipped", App.Toast(f));
                var x = f.S.Manual.Single(m => m.Account == "FX Live" && m.Symbol == "XAUUSD");
                // Sell gives Side -1; net is profit -270 plus commission -7 plus swap -1.20, which
                // is -278.2; the times 14:02 to 15:30 give 88 minutes.
                Assert.Equal(new object[] { -1, 1.0, -278.2, 2104.2, 88.0 }, new object[] { x.Side, x.Lots, Math.Round(x.NetPL, 2), x.ClosePrice, (x.CloseUtc - x.OpenUtc).TotalMinutes });

                // The count is kept to show that neither bad file adds trades.
                int n = f.S.Manual.Count;
                File.WriteAllText(Path.Combine(root, "notes.csv"), "hello,world\n1,2\n");
                // With two dialogs, [1] is the message about the file; here the needed columns are
                // missing.
                Assert.Contains("No trades found.\n\nCould not find the Symbol, Profit and Open time columns.", import("notes.csv", null, 2)[1]);
                File.WriteAllText(Path.Combine(root, "empty.csv"), "Symbol,Open Time,Profit\n");
                // A header with the right columns but no data rows gets its own reason.
                Assert.Contains("No trades found.\n\nThe file has no rows.", import("empty.csv", null, 2)[1]);
                Assert.Equal(n, f.S.Manual.Count);
            }
        }
    }
}
