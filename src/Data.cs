/*
 * Defines the records the journal keeps besides broker data: per-trade journal entries, manually
 * entered trades, daily diary entries, per-account settings with prop-firm limits, and a key/value
 * settings bag. Each persisted record has a ToLine/From pair that writes and reads a single
 * delimited line through Rec, with a letter tag in field 0 ("J", "M", "D", "A") that From checks
 * before building the object. A line that is too short or carries the wrong tag makes From return
 * null, so callers can try each reader in turn on a mixed file. ManualTrade.ToTrade turns a manual
 * record into the same Trade shape that EA-imported trades use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVOTIA
{
    /// <summary>
    /// Journal data attached to one trade through Key. Numeric fields use 0 for "not set".
    /// </summary>
    public class JournalEntry
    {
        public string Key = "";
        public string Setup = "";
        public string Notes = "", Lessons = "";
        public int Rating;                       // 1-5, 0 = unrated
        public string FollowedPlan = "";         // Yes/Partly/No
        public List<string> Tags = new List<string>();
        public List<string> EmotionsBefore = new List<string>(), EmotionsAfter = new List<string>(), Mistakes = new List<string>();
        public List<string> Shots = new List<string>();
        public int Confidence = 0;
        public double PlanEntry, PlanSL, PlanTP, PlannedRisk;  // prices / money
        public DateTime Updated;

        // true when the entry holds anything worth keeping
        public bool HasContent
        {
            get
            {
                // Setup and FollowedPlan are compared untrimmed, while Notes and Lessons are
                // trimmed, so whitespace-only notes do not count. Shots, Confidence and the plan
                // prices are ignored here, so an entry holding only those reads as empty.
                return Setup != "" || Notes.Trim() != "" || Lessons.Trim() != "" || FollowedPlan != "" ||
                       Tags.Count > 0 || EmotionsBefore.Count > 0 || EmotionsAfter.Count > 0 || Mistakes.Count > 0 || Rating > 0;
            }
        }
        public string ToLine()
        {
            // Field order here fixes the indexes From reads: 1 Key through 5 FollowedPlan, 6 to 10
            // the lists, 11 Rating, 12 Confidence, 13 to 16 the plan values, 17 the timestamp. An
            // entry never stamped (Updated == MinValue) is written with the current time.
            return Rec.Join("J", Key, Setup, Notes, Lessons, FollowedPlan,
                Rec.JoinList(Tags), Rec.JoinList(EmotionsBefore), Rec.JoinList(EmotionsAfter), Rec.JoinList(Mistakes), Rec.JoinList(Shots), Rating, Confidence, PlanEntry, PlanSL, PlanTP, PlannedRisk,
                Util.ToUnix(Updated == DateTime.MinValue ? DateTime.UtcNow : Updated));
        }
        public static JournalEntry From(string[] f)
        {
            // Needs all 18 fields, 0 through 17. Nothing here is optional.
            if (f.Length < 18 || f[0] != "J") return null;
            return new JournalEntry { Key = f[1], Setup = f[2], Notes = f[3], Lessons = f[4], FollowedPlan = f[5],
                Tags = Rec.SplitList(f[6]), EmotionsBefore = Rec.SplitList(f[7]), EmotionsAfter = Rec.SplitList(f[8]), Mistakes = Rec.SplitList(f[9]), Shots = Rec.SplitList(f[10]),
                Rating = Util.I(f[11]), Confidence = Util.I(f[12]), PlanEntry = Util.D(f[13]), PlanSL = Util.D(f[14]), PlanTP = Util.D(f[15]),
                PlannedRisk = Util.D(f[16]), Updated = Util.FromUnix(Util.L(f[17])) };
        }
        public JournalEntry Clone()
        {
            // Round-trips through the line format to get a deep copy of the lists, then puts
            // Updated back, because ToLine swaps MinValue for the current time.
            var e = From(Rec.Split(ToLine())); e.Updated = Updated; return e;
        }
    }

    /// <summary>
    /// Trade entered by hand instead of imported from the EA. It is stored as an "M" line and shown
    /// through ToTrade.
    /// </summary>
    public class ManualTrade
    {
        public string Id = "";
        public string Account = "Manual";
        public string Symbol = "";
        public string Status = "Closed";  // Closed / Open / Planned
        public string Source = "Manual";
        public string LinkedKey = "";
        public string Comment = "";
        public int Side = 1;
        public double Lots, OpenPrice, ClosePrice, SL, TP, Fees, NetPL;
        public DateTime OpenUtc, CloseUtc;
        public bool Sample;                // sample-data trades are labelled as such

        /// <summary>
        /// The "M:" prefix keeps manual keys apart from the "T:login:id" keys given to imported
        /// trades.
        /// </summary>
        public string Key { get { return "M:" + Id; } }
        // fields: M|id|account|symbol|status|source|linkedKey|side|lots|open|close|sl|tp|fees|netPl|openUtc|closeUtc|comment|sample
        public string ToLine()
        {
            return Rec.Join("M", Id, Account, Symbol, Status, Source, LinkedKey, Side, Lots, OpenPrice, ClosePrice,
                SL, TP, Fees, NetPL, Util.ToUnix(OpenUtc), Util.ToUnix(CloseUtc), Comment, Sample);
        }
        public static ManualTrade From(string[] f)
        {
            // 18 fields (0 to 17) are required. Index 18 is read through Rec.Get rather than
            // indexed directly because a line of exactly 18 fields is accepted.
            if (f.Length < 18 || f[0] != "M") return null;
            // Only a negative stored side gives -1. Zero, positive or unparsable values all become
            // a buy (1).
            return new ManualTrade { Id = f[1], Account = f[2], Symbol = f[3], Status = f[4], Source = f[5], LinkedKey = f[6],
                Side = Util.I(f[7]) < 0 ? -1 : 1, Lots = Util.D(f[8]), OpenPrice = Util.D(f[9]), ClosePrice = Util.D(f[10]),
                SL = Util.D(f[11]), TP = Util.D(f[12]), Fees = Util.D(f[13]), NetPL = Util.D(f[14]),
                OpenUtc = Util.FromUnix(Util.L(f[15])), CloseUtc = Util.FromUnix(Util.L(f[16])), Comment = f[17],
                Sample = Rec.Get(f, 18) == "1" };
        }
        public Trade ToTrade()
        {
            // Profit is set to NetPL - Fees and Commission to Fees, so Trade.Net (Profit +
            // Commission + Swap, with Swap left at 0) equals NetPL. Example: NetPL 95, Fees -5
            // gives Profit 100, Commission -5, Net 95. Any Status other than "Open" or "Planned"
            // counts as closed.
            return new Trade { Key = Key, Id = Id, Source = Source, Login = Account, Symbol = Symbol, Side = Side, Lots = Lots,
                OpenPrice = OpenPrice, ClosePrice = ClosePrice, SL = SL, TP = TP, Commission = Fees, Profit = NetPL - Fees,
                OpenUtc = OpenUtc, CloseUtc = CloseUtc, Comment = Comment, IsOpen = Status == "Open", IsPlanned = Status == "Planned",
                IsSample = Sample, Manual = this };
        }
    }

    /// <summary>
    /// One diary page per calendar day. Date carries only the day part when read back.
    /// </summary>
    public class DiaryEntry
    {
        public DateTime Date;
        public int Mood;   // 1..5, 0 = unset
        public int Energy;
        public int Focus;
        public double Sleep;
        public bool Sample;   // sample-data entries are labelled so nobody mistakes them for real
        public string Plan = "", Review = "", Lessons = "", Wins = "", Rules = "";

        public bool HasContent
        {
            get
            {
                // Rules is not trimmed, unlike the text fields.
                return Mood > 0 || Energy > 0 || Focus > 0 || Sleep > 0 || Plan.Trim() != "" || Review.Trim() != "" || Lessons.Trim() != "" || Wins.Trim() != "" || Rules != "";
            }
        }
        // fields: D|date|mood|energy|focus|sleep|plan|review|lessons|wins|rules|sample
        public string ToLine()
        {
            // The date is written as yyyy-MM-dd with the invariant culture, the exact pattern From
            // parses.
            return Rec.Join("D", Date.ToString("yyyy-MM-dd", Util.Inv), Mood, Energy, Focus, Sleep, Plan, Review, Lessons, Wins, Rules, Sample);
        }
        public static DiaryEntry From(string[] f)
        {
            // 11 fields (0 to 10) are required. Index 11 (Sample) is optional.
            if (f.Length < 11 || f[0] != "D") return null;
            DateTime dt;
            // An unparsable date rejects the whole line rather than keeping a default date.
            if (!DateTime.TryParseExact(f[1], "yyyy-MM-dd", Util.Inv, System.Globalization.DateTimeStyles.None, out dt)) return null;
            return new DiaryEntry { Date = dt, Mood = Util.I(f[2]), Energy = Util.I(f[3]), Focus = Util.I(f[4]), Sleep = Util.D(f[5]),
                Plan = f[6], Review = f[7], Lessons = f[8], Wins = f[9], Rules = f[10], Sample = Rec.Get(f, 11) == "1" };
        }

        // rules ticked that day, stored as a list of indices
        public HashSet<int> TickedRules
        {
            // Builds a new set on every read, so changes to it are not stored back into Rules.
            // Repeated indices collapse to one.
            get { return new HashSet<int>(Rec.SplitList(Rules).Select(x => Util.I(x))); }
        }
    }

    /// <summary>
    /// Per-account display options and prop-firm limits, keyed by login.
    /// </summary>
    public class AccountMeta
    {
        public string Login = "", Nickname = "";
        public bool Hidden;
        public double StartBalance;   // initial deposit, for prop firm drawdown
        // prop firm rules, % of start balance. 0 = not tracked
        public string Preset = "None";
        public double DailyLossPct, MaxLossPct, TargetPct, ConsistencyPct;
        public int MinDays;
        public bool Trailing;

        public string ToLine()
        {
            // MinDays is written before ConsistencyPct, and From reads them in that order (index 9
            // then 10).
            return Rec.Join("A", Login, Nickname, Hidden, StartBalance, Preset,
                DailyLossPct, MaxLossPct, TargetPct, MinDays, ConsistencyPct, Trailing);
        }
        public static AccountMeta From(string[] f)
        {
            // Trailing at index 11 is optional, so 11-field lines are still accepted.
            if (f.Length < 11 || f[0] != "A") return null;
            return new AccountMeta { Login = f[1], Nickname = f[2], Hidden = f[3] == "1", StartBalance = Util.D(f[4]), Preset = f[5],
                DailyLossPct = Util.D(f[6]), MaxLossPct = Util.D(f[7]), TargetPct = Util.D(f[8]), MinDays = Util.I(f[9]),
                ConsistencyPct = Util.D(f[10]), Trailing = Rec.Get(f, 11) == "1" };
        }
        /// <summary>
        /// ConsistencyPct and MinDays alone do not switch prop tracking on.
        /// </summary>
        public bool HasProp { get { return DailyLossPct > 0 || MaxLossPct > 0 || TargetPct > 0; } }
        public static readonly string[] Presets = { "None", "2-Step evaluation", "1-Step evaluation", "Instant funding", "Funded account", "Custom" };
        /// <summary>
        /// "Custom" or any unlisted name only records the preset name and keeps the current limit
        /// values. Each listed preset overwrites all six limit fields.
        /// </summary>
        public void ApplyPreset(string p)
        {
            Preset = p;
            if (p == "2-Step evaluation") { DailyLossPct = 5; MaxLossPct = 10; TargetPct = 8;  MinDays = 4; ConsistencyPct = 0;  Trailing = false; }
            else if (p == "1-Step evaluation") { DailyLossPct = 3; MaxLossPct = 6; TargetPct = 10; MinDays = 3; ConsistencyPct = 0;  Trailing = true; }
            else if (p == "Instant funding") { DailyLossPct = 3; MaxLossPct = 6; TargetPct = 0;  MinDays = 0; ConsistencyPct = 30; Trailing = true; }
            else if (p == "Funded account") { DailyLossPct = 5; MaxLossPct = 10; TargetPct = 0;  MinDays = 0; ConsistencyPct = 0;  Trailing = false; }
            else if (p == "None") { DailyLossPct = 0; MaxLossPct = 0; TargetPct = 0; MinDays = 0; ConsistencyPct = 0; Trailing = false; }
        }
    }

    public class Settings
    {
        /// <summary>
        /// The Def constants are semicolon-separated lists meant as the default argument to List.
        /// </summary>
        public const string DefSetups = "Breakout;Pullback;Reversal;Range;Trend continuation;Liquidity sweep;News;Scalp;EA / automated";
        public const string DefTags = "A+ setup;London;New York;Asia;Counter-trend;With trend;Scaled in;Scaled out;Moved SL to BE;Partial close";
        public const string DefEmotions = "Calm;Confident;Patient;Focused;Anxious;FOMO;Greedy;Fearful;Revenge;Bored;Frustrated;Overconfident;Tired";
        public const string DefMistakes = "No stop loss;Moved stop loss;Entered too early;Entered too late;Chased price;Oversized;Closed too early;Held loser too long;Ignored my plan;Traded the news;Revenge trade;Overtraded";
        public const string DefRules = "I only take trades that match my plan;I set a stop loss before I enter;I risk no more than my fixed amount per trade;I stop for the day after my daily loss limit;I do not move my stop loss further away;I journal every trade the same day";

        /// <summary>
        /// Raw string store for all settings. Typed access goes through Get, Num, Flag and List.
        /// </summary>
        public readonly Dictionary<string, string> V = new Dictionary<string, string>();
        public string Get(string k, string def) { string v; return V.TryGetValue(k, out v) ? v : def; }
        /// <summary>
        /// Null is stored as an empty string, so Get never returns null for a key that was Set.
        /// </summary>
        public void Set(string k, string v) { V[k] = v ?? ""; }
        /// <summary>
        /// A missing key or a blank value gives def. Any other text is parsed by Util.D.
        /// </summary>
        public double Num(string k, double def) { string s; return V.TryGetValue(k, out s) && s.Trim() != "" ? Util.D(s) : def; }
        /// <summary>
        /// A key that is present but holds anything other than "1" reads as false, not as def.
        /// </summary>
        public bool Flag(string k, bool def) { string s; return V.TryGetValue(k, out s) ? s == "1" : def; }
        public List<string> List(string k, string def) { return Rec.SplitList(Get(k, def)); }

        // display timezone: "local" (machine) or "server" (broker)
        public bool LocalTime { get { return Get("time", "local") != "server"; } }
        // default per-trade risk. 0 = unset
        public double DefaultRisk { get { return Num("risk", 0); } }
    }
}
