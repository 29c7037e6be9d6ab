/*
 * Holds trade journal notes, manual trades, diary days, account metadata and settings in memory,
 * and keeps each collection in its own text file under Paths.Data. Load parses every file through
 * Rec.ReadFile and each type's From, skipping records that yield null. Each Save method rewrites
 * its whole file, header line first, through Util.WriteAtomic. Callers get or create records with
 * Entry, Meta or Day, change them, then call the matching Save; PutEntry saves the journal itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LORVOTIA
{
    /// <summary>Local data store: one plain text file per data type.</summary>
    public class Store
    {
        static string FJ { get { return Path.Combine(Paths.Data, "journal.txt"); } }
        static string FM { get { return Path.Combine(Paths.Data, "manual.txt"); } }
        static string FD { get { return Path.Combine(Paths.Data, "diary.txt"); } }
        static string FA { get { return Path.Combine(Paths.Data, "accounts.txt"); } }
        static string FS { get { return Path.Combine(Paths.Data, "settings.txt"); } }

        public Dictionary<string, JournalEntry> Journal = new Dictionary<string, JournalEntry>();
        public List<ManualTrade> Manual = new List<ManualTrade>();
        public Dictionary<DateTime, DiaryEntry> Diary = new Dictionary<DateTime, DiaryEntry>();
        public Dictionary<string, AccountMeta> Accounts = new Dictionary<string, AccountMeta>();
        public Settings Settings = new Settings();

        public static Store Load()
        {
            Paths.Ensure();
            var s = new Store();
            // When several journal lines share a key, the last one read replaces the earlier ones.
            foreach (var f in Rec.ReadFile(FJ)) { var e = JournalEntry.From(f); if (e != null) s.Journal[e.Key] = e; }
            // Manual trades keep the first record for each Id instead, found by scanning the list
            // already loaded.
            foreach (var f in Rec.ReadFile(FM)) { var e = ManualTrade.From(f); if (e != null && !s.Manual.Any(x => x.Id == e.Id)) s.Manual.Add(e); }
            foreach (var f in Rec.ReadFile(FD)) { var e = DiaryEntry.From(f); if (e != null) s.Diary[e.Date] = e; }
            foreach (var f in Rec.ReadFile(FA)) { var e = AccountMeta.From(f); if (e != null) s.Accounts[e.Login] = e; }
            // Only lines with at least three fields whose first field is "S" become settings; a
            // repeated key keeps its last value.
            foreach (var f in Rec.ReadFile(FS)) { if (f.Length >= 3 && f[0] == "S") s.Settings.V[f[1]] = f[2]; }
            return s;
        }

        public void SaveJournal()
        {
            var sb = new StringBuilder("# GALBENO Trade Journal - trade notes\n");
            foreach (var e in Journal.Values) sb.Append(e.ToLine()).Append('\n');
            Util.WriteAtomic(FJ, sb.ToString());
        }
        public void SaveManual()
        {
            var sb = new StringBuilder("# GALBENO Trade Journal - manual, planned and imported trades\n");
            foreach (var e in Manual) sb.Append(e.ToLine()).Append('\n');
            Util.WriteAtomic(FM, sb.ToString());
        }
        public void SaveDiary()
        {
            var sb = new StringBuilder("# GALBENO Trade Journal - diary\n");
            // Diary lines are written in date order, while the other files follow dictionary or
            // list order.
            foreach (var e in Diary.Values.OrderBy(x => x.Date)) sb.Append(e.ToLine()).Append('\n');
            Util.WriteAtomic(FD, sb.ToString());
        }
        public void SaveAccounts()
        {
            var sb = new StringBuilder("# GALBENO Trade Journal - accounts\n");
            foreach (var e in Accounts.Values) sb.Append(e.ToLine()).Append('\n');
            Util.WriteAtomic(FA, sb.ToString());
        }
        public void SaveSettings()
        {
            var sb = new StringBuilder("# GALBENO Trade Journal - settings\n");
            foreach (var kv in Settings.V) sb.Append(Join("S", kv.Key, kv.Value)).Append('\n');
            Util.WriteAtomic(FS, sb.ToString());
        }
        public void SaveAll() { SaveJournal(); SaveManual(); SaveDiary(); SaveAccounts(); SaveSettings(); }

        static string Join(params object[] v) { return Rec.Join(v); }

        public JournalEntry Entry(string key)
        {
            // A missing key returns a new entry that is not added to Journal until PutEntry stores
            // it.
            return Journal.TryGetValue(key, out var e) ? e : new JournalEntry { Key = key };
        }
        public void PutEntry(JournalEntry j)
        {
            j.Updated = DateTime.UtcNow;
            // An entry with no content, no screenshots and no positive plan values is removed
            // rather than stored, so clearing every field deletes the note from the file.
            if (j.HasContent || j.Shots.Count > 0 || j.PlanEntry > 0 || j.PlanSL > 0 || j.PlanTP > 0 || j.PlannedRisk > 0)
                Journal[j.Key] = j;
            else Journal.Remove(j.Key);
            SaveJournal();
        }
        public AccountMeta Meta(string login)
        {
            // Unlike Entry and Day, a missing login is added to Accounts at once, though it
            // reaches the file only when SaveAccounts runs.
            if (!Accounts.TryGetValue(login, out var m)) { m = new AccountMeta { Login = login }; Accounts[login] = m; }
            return m;
        }
        public DiaryEntry Day(DateTime date)
        {
            // The lookup uses only the date part, so any time on the same day finds the same
            // entry.
            return Diary.TryGetValue(date.Date, out var d) ? d : new DiaryEntry { Date = date.Date };
        }
        /// <summary>
        /// The id is fifteen UTC timestamp digits followed by three random digits from 100 to 998,
        /// because the upper bound of Next is exclusive.
        /// </summary>
        public string NewId() { return DateTime.UtcNow.ToString("yyMMddHHmmssfff", Util.Inv) + new Random().Next(100, 999).ToString(Util.Inv); }
    }
}
