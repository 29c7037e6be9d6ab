/*
 * Produces seeded, synthetic trading history for demo use and pushes it into the app in two ways.
 * MakeTrades steps through the weekdays before an end date and builds a chain of closed trades for
 * one account profile; prices follow a per-symbol random walk, trades after a loss can become
 * "revenge" trades, and win odds shift with symbol, weekday and hour. Load stores those trades as
 * sample manual trades with journal and diary entries, and Remove strips everything flagged
 * Sample; Load calls Remove first so that repeated loads do not pile up. WriteFakeTerminals writes
 * the same kind of trades as text files under Paths.Common, and JournalFake then adds journal,
 * diary, metadata and settings on top of the trades the DataHub holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace LORVOTIA
{
    public static class Sample
    {
        /// <summary>
        /// Weighted random choice: draws t in [0, sum of weights) and subtracts each weight until t
        /// drops to zero or below. With weights {0.55, 0.15, 0.15, 0.15} and a draw of 0.62, t goes
        /// 0.62, then 0.07, then -0.08, so the second symbol wins. If rounding leaves t slightly
        /// positive, the last entry is returned.
        /// </summary>
        static string Pick(Random r, string[] s, double[] w) { double t = r.NextDouble() * w.Sum(); for (int i = 0; i < s.Length; i++) { t -= w[i]; if (t <= 0) return s[i]; } return s[s.Length - 1]; }

        /// <summary>
        /// Covers the `days` calendar days before endUtc's date and skips weekends. Each trade's
        /// close time becomes the anchor for the next trade, so a day's trades never overlap. The
        /// same profile, seed and end date always give the same list.
        /// </summary>
        public static List<Trade> MakeTrades(Gen a, int seed, DateTime endUtc, int days)
        {
            var r = new Random(seed); var result = new List<Trade>();
            // Working copy of the starting prices that the random walk mutates; Px itself is left
            // unchanged.
            var px = Px.ToDictionary(k => k.Key, k => k.Value[0]);
            // The ID base depends on the seed, so accounts get distinct IDs (seed 2 starts at
            // 100002000).
            long tk = 100000000 + seed * 1000; var start = endUtc.Date.AddDays(-days);
            for (var day = start; day < endUtc.Date; day = day.AddDays(1))
            {
                if (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday) continue;
                // Usually 0–4 trades a day; about 15% of days add 2–4 more, for up to 8.
                int n = r.Next(0, 5) + (r.NextDouble() < 0.15 ? r.Next(2, 5) : 0);
                // The first anchor falls between 07:00 and 10:00 on the day's clock.
                var t = day.AddHours(7 + r.NextDouble() * 3); bool lossy = false;
                for (int i = 0; i < n; i++)
                {
                    var sym = Pick(r, a.Syms, a.Weights); var meta = Px[sym];
                    // Each trade moves the symbol's price by up to ±0.5%.
                    px[sym] = px[sym] * (1 + (r.NextDouble() - 0.5) * 0.01);
                    // meta[0] is the start price, meta[1] the typical stop distance, meta[2] the
                    // digits used for rounding.
                    double entry = Math.Round(px[sym], (int)meta[2]);
                    double dist = meta[1] * (0.6 + r.NextDouble() * 0.9);
                    // After a losing trade there is a 45% chance of a revenge trade: it opens 3–12
                    // minutes after the previous close instead of 20–169, gets 1.5× size and loses
                    // 0.2 of win probability.
                    bool revenge = lossy && r.NextDouble() < 0.45;
                    var open = revenge ? t.AddMinutes(3 + r.Next(10)) : t.AddMinutes(20 + r.Next(150));
                    // Once an open time spills into the next day, the rest of that day's count is
                    // dropped.
                    if (open.Date != day) break;
                    bool noSl = r.NextDouble() < 0.12;
                    // Base odds before adjustments. US30 on a Friday after 17:00 as a revenge
                    // trade gives 0.52 − 0.12 − 0.12 − 0.08 − 0.2 = 0, so it always loses.
                    double winp = 0.52;
                    if (sym == "XAUUSD") winp += 0.07; if (sym == "US30") winp -= 0.12; if (sym == "BTCUSD") winp -= 0.05;
                    if (day.DayOfWeek == DayOfWeek.Friday) winp -= 0.12; if (open.Hour >= 17) winp -= 0.08; if (revenge) winp -= 0.2;
                    bool win = r.NextDouble() < winp;
                    // R multiple: wins land at 0.8–2.7R, losses at −0.6 to −1.05R.
                    double R = win ? 0.8 + r.NextDouble() * 1.9 : -(0.6 + r.NextDouble() * 0.45);
                    // Half of the losing trades without a stop widen to −1.5 to −3.7R.
                    if (!win && noSl && r.NextDouble() < 0.5) R = -(1.5 + r.NextDouble() * 2.2);
                    // Size makes a full stop cost about Risk. EURUSD with Risk 100 and dist 0.0018
                    // gives 100 / (0.0018 × 100000) = 0.555…, rounded to 0.56.
                    double lots = Math.Round(a.Risk / (dist * PointValueGuess(sym)), 2);
                    if (revenge) lots *= 1.5;
                    lots = Math.Max(0.01, Math.Round(lots, 2));
                    // Value per price unit is worked back from the rounded lots, so one stop
                    // distance times pt times lots is exactly Risk (1.5× Risk on revenge trades)
                    // and lot rounding or the 0.01 floor does not skew P/L.
                    double pt = a.Risk / (dist * lots) * (revenge ? 1.5 : 1);
                    int side = r.NextDouble() < 0.55 ? 1 : -1;
                    double move = R * dist;
                    // side is 1 or −1, so a negative R moves the exit against the trade's
                    // direction.
                    double exit = Math.Round(entry + side * move, (int)meta[2]);
                    double hold = win ? 10 + r.NextDouble() * 120 : 25 + r.NextDouble() * 260;
                    var close = open.AddMinutes(hold);
                    // Equals R × Risk apart from price rounding; R = 2 with Risk 100 on a normal
                    // trade gives about 200.
                    double profit = Math.Round((exit - entry) * side * pt * lots, 2);
                    // Gold and the currency pairs (the symbols with a contract value) pay 7 per lot,
                    // index and crypto symbols 1.5 per lot; the sign is negative because it is a cost.
                    double comm = -Math.Round(lots * (PointValueGuess(sym) > 1 ? 7.0 : 1.5), 2);
                    // Winners run at least their final move plus up to 60% more; losers reach up
                    // to 1.3 stop distances of favourable excursion.
                    double mfe = win ? Math.Abs(move) * (1 + r.NextDouble() * 0.6) : dist * r.NextDouble() * 1.3;
                    double mae = win ? dist * r.NextDouble() * 0.8 : Math.Abs(move) * (1 + r.NextDouble() * 0.1);
                    // tk was already incremented for Id, so tk − 1 puts the same number into Key.
                    var tr = new Trade{ Id = (tk++).ToString(), Login = a.Login, Key = "T:" + a.Login + ":" + (tk - 1), Source = a.Platform, Symbol = sym,
                        Side = side, Lots = lots, OpenUtc = open, CloseUtc = close, OpenPrice = entry, ClosePrice = exit,
                        SL = noSl ? 0 : Math.Round(entry - side * dist, (int)meta[2]), TP = r.NextDouble() < 0.6 ? Math.Round(entry + side * dist * 2, (int)meta[2]) : 0,
                        Commission = comm, Swap = hold > 600 ? -Math.Round(lots * 3, 2) : 0, Profit = profit, Magic = r.NextDouble() < 0.2 ? 777 : 0,
                        MAE = Math.Round(mae, (int)meta[2]), MFE = Math.Round(mfe, (int)meta[2]), PointValue = Math.Round(pt, 4), Digits = (int)meta[2] };
                    // Whether Net is negative decides the revenge chance for the next trade, and
                    // the anchor moves to this close.
                    result.Add(tr); lossy = tr.Net < 0; t = close;
                }
            }
            return result;
        }
        /// <summary>
        /// Contract-size guess used for lot sizing and the commission rate; any symbol not listed
        /// gets 1.
        /// </summary>
        static double PointValueGuess(string sym) => sym == "XAUUSD" ? 100 : (sym == "EURUSD" || sym == "GBPUSD" ? 100000 : sym == "USDJPY" ? 660 : 1);

        /// <summary>
        /// Per symbol: start price, typical stop distance, and price digits stored as a double and
        /// cast to int where used.
        /// </summary>
        static readonly Dictionary<string, double[]> Px = new Dictionary<string, double[]> {
            {"XAUUSD", new[]{2650.0, 6.0, 2}}, {"EURUSD", new[]{1.085, 0.0018, 5}}, {"GBPUSD", new[]{1.27, 0.0022, 5}},
            {"US30", new[]{42500.0, 60.0, 1}}, {"NAS100", new[]{20100.0, 45.0, 1}}, {"BTCUSD", new[]{68000.0, 650.0, 2}}, {"USDJPY", new[]{151.2, 0.25, 3}}
        };
        /// <summary>
        /// Syms and Weights pair up by index for Pick; Risk is the money lost on one full stop.
        /// </summary>
        public static readonly Gen[] Accounts =
        {
            new Gen { Login = "52184391", Name = "Gold Main", Platform = "MT5", Server = "DemoBroker-Live05", Company = "Demo Broker Ltd", Ccy = "USD", Start = 10000, Syms = new[]{ "XAUUSD", "EURUSD", "US30", "NAS100" }, Weights = new[]{ 0.55, 0.15, 0.15, 0.15 }, Risk = 100, Demo = false },
            new Gen { Login = "1520447862", Name = "Prop 100k Challenge", Platform = "MT5", Server = "PropFirm-Demo", Company = "Prop Firm Demo Ltd", Ccy = "USD", Start = 100000, Syms = new[]{ "XAUUSD", "GBPUSD", "NAS100", "USDJPY" }, Weights = new[]{ 0.5, 0.2, 0.2, 0.1 }, Risk = 500, Demo = true },
            new Gen { Login = "7031255", Name = "Indices MT4", Platform = "MT4", Server = "DemoBroker-MT4-02", Company = "Demo Broker Ltd", Ccy = "GBP", Start = 5000, Syms = new[]{ "US30", "NAS100", "XAUUSD", "BTCUSD" }, Weights = new[]{ 0.4, 0.3, 0.2, 0.1 }, Risk = 50, Demo = false }
        };

        public class Gen { public string Login, Name, Platform, Server, Company, Ccy; public double Start; public string[] Syms; public double[] Weights; public double Risk; public bool Demo; }

        /// <summary>
        /// Indexes 0, 1, 4, 7 and 9 are drawn for winning trades and the rest for losing ones, see
        /// MakeEntry.
        /// </summary>
        static readonly string[] Notes = { "Waited for the retest of the London high and entered on the first rejection candle. Stop above the wick.", "Clean break of the Asian range with volume. Took it as planned and let it run to target.", "Entered early before confirmation - price came back to my level and stopped me out by a few points.",
            "News spike against me. Should have been flat 10 minutes before the release.", "Pullback into the 50% of the impulse, lined up with the H1 trend. Textbook.", "Chased the move after missing the first entry. Bad fill and no real setup.", "Moved stop to break-even at +1R, got stopped at BE then it went to target. Need patience.",
            "Liquidity sweep of the previous day low, strong reclaim. Held to TP2.", "Revenge trade after the last loss. Knew it was wrong while clicking.", "Range day - faded the top of the range with a tight stop." };
        static readonly string[] Lessons = { "Wait for the close, not the wick.", "No trades 10 minutes either side of red news.", "After a loss, step away for 15 minutes.", "Let the stop do its job.", "Only A+ setups on Fridays.", "Size stays the same, win or lose." };
        static readonly string[] Plans = { "Bias bullish on gold above 2640. Only longs from the London pullback. No trades into CPI at 13:30.", "Range day expected. Fade extremes only, max 3 trades.", "FOMC tonight - flat by 18:00. Focus on EURUSD reaction at the open.", "Trend day setup on NAS100, buy pullbacks to VWAP. Daily loss limit is firm." };
        static readonly string[] Reviews = { "Followed the plan, two clean trades, stopped after hitting target. Good day.", "Took one trade outside the plan after a loss. Need to respect the 15-minute rule.", "Choppy session, small loss, rules kept. Fine.", "Overtraded in the afternoon when bored. Morning was great, gave half of it back." };

        /// <summary>
        /// The entry's tone follows the trade's Net: wins get high ratings, calm emotions and
        /// positive notes, while losses get low ratings, likely mistakes and negative notes. Draws
        /// come from r in a fixed order, so the same r state gives the same entry.
        /// </summary>
        public static JournalEntry MakeEntry(Trade t, Random r)
        {
            var j = new JournalEntry { Key = t.Key };
            string[] setups = "Breakout;Pullback;Reversal;Range;Trend continuation;Liquidity sweep;News;Scalp;EA / automated".Split(';');
            bool win = t.Net > 0;
            j.Setup = setups[r.Next(0, 6)];
            // Next's upper bound is exclusive: wins rate 3–5 and losses 1–3.
            j.Rating = win ? r.Next(3, 6) : r.Next(1, 4);
            j.Confidence = r.Next(2, 6);
            j.FollowedPlan = win ? (r.NextDouble() < 0.85 ? "Yes" : "Partly") : (r.NextDouble() < 0.5 ? "No" : (r.NextDouble() < 0.5 ? "Partly" : "Yes"));
            j.EmotionsBefore.Add(win ? (new[] { "Calm", "Confident", "Patient", "Focused" })[r.Next(4)] : (new[] { "FOMO", "Anxious", "Revenge", "Bored", "Calm" })[r.Next(5)]);
            j.EmotionsAfter.Add(win ? "Calm" : (new[] { "Frustrated", "Calm", "Anxious" })[r.Next(3)]);
            if (!win && r.NextDouble() < 0.7) j.Mistakes.Add((new[] { "Entered too early", "Chased price", "Moved stop loss", "Revenge trade", "Traded the news", "Ignored my plan", "Oversized" })[r.Next(7)]);
            // Added regardless of outcome, so a losing trade can carry two mistakes.
            if (!t.HasSL) j.Mistakes.Add("No stop loss");
            // Any session name containing "London" maps to London, exactly "New York" to New York,
            // and everything else to Asia.
            j.Tags.Add(Sessions.Of(t.OpenUtc).Contains("London") ? "London" : Sessions.Of(t.OpenUtc) == "New York" ? "New York" : "Asia");
            if (r.NextDouble() < 0.3) j.Tags.Add(win ? "A+ setup" : "Counter-trend");
            j.Notes = Notes[win ? (new[] { 0, 1, 4, 7, 9 })[r.Next(5)] : (new[] { 2, 3, 5, 6, 8 })[r.Next(5)]];
            if (r.NextDouble() < 0.5) j.Lessons = Lessons[r.Next(Lessons.Length)];
            j.Updated = t.CloseUtc.AddHours(1);
            return j;
        }
        /// <summary>
        /// A day with pl of zero counts as not profitable. Mood is 3–5 on profitable days and 1–3
        /// otherwise; Focus is mood or mood − 1 but never below 1; Sleep is 5–8.5 hours, cut by 1.5
        /// on half of losing days.
        /// </summary>
        public static DiaryEntry MakeDiary(DateTime day, Random r, double pl)
        {
            int mood = pl > 0 ? r.Next(3, 6) : r.Next(1, 4);
            return new DiaryEntry { Date = day, Mood = mood, Energy = r.Next(2, 6), Focus = Math.Max(1, mood - r.Next(0, 2)),
                Sleep = Math.Round(5 + r.NextDouble() * 3.5, 1) - (pl < 0 && r.NextDouble() < 0.5 ? 1.5 : 0),
                Plan = Plans[r.Next(Plans.Length)], Review = Reviews[pl > 0 ? r.Next(0, 3) : r.Next(1, 4)], Lessons = Lessons[r.Next(Lessons.Length)],
                Wins = pl > 0 ? "Patient entries, let winners run." : "Stopped when I hit my limit.", Rules = pl > 0 ? "0;1;2;3;5" : "1;2;5" };
        }

        /// <summary>
        /// Every profile gets 160 days of trades ending now, stored as closed manual trades under
        /// the account name "Sample - " plus the profile name, with about 60% journaled. Diaries
        /// are then added for about 55% of close dates, and everything is saved once at the end.
        /// </summary>
        public static void Load(Store s)
        {
            Remove(s);
            // r drives journal and diary choices; trade generation uses its own seeds 1, 2 and 3.
            var r = new Random(11); var now = DateTime.UtcNow; int seed = 1;
            foreach (var acc in Accounts)
            {
                var trades = MakeTrades(acc, seed++, now, 160);
                foreach (var t in trades)
                {
                    // The "S" prefix keeps these IDs apart from the generated ones, and Fees
                    // combine commission and swap.
                    var m = new ManualTrade { Id = "S" + t.Id, Account = "Sample - " + acc.Name, Symbol = t.Symbol, Status = "Closed", Source = acc.Platform,
                        Side = t.Side, Lots = t.Lots, OpenPrice = t.OpenPrice, ClosePrice = t.ClosePrice, SL = t.SL, TP = t.TP,
                        Fees = t.Commission + t.Swap, NetPL = Math.Round(t.Net, 2), OpenUtc = t.OpenUtc, CloseUtc = t.CloseUtc, Sample = true };
                    s.Manual.Add(m);
                    var tr = m.ToTrade();
                    // The entry is re-keyed with the manual trade's Key so that Remove can find
                    // and delete it.
                    if (r.NextDouble() < 0.6) { var j = MakeEntry(tr, r); j.Key = m.Key; s.Journal[m.Key] = j; }
                }
                var meta = s.Meta("Sample - " + acc.Name); meta.StartBalance = acc.Start;
                if (acc.Name.Contains("Prop")) meta.ApplyPreset("2-Step evaluation");
            }
            // Daily net P/L grouped by the local calendar date of the close.
            var byDay = s.Manual.Where(m => m.Sample).GroupBy(m => m.CloseUtc.ToLocalTime().Date).ToDictionary(g => g.Key, g => g.Sum(m => m.NetPL));
            // An existing diary entry for a date is never overwritten.
            foreach (var kv in byDay)
                if (r.NextDouble() < 0.55 && !s.Diary.ContainsKey(kv.Key)) { var d = MakeDiary(kv.Key, r, kv.Value); d.Sample = true; s.Diary[kv.Key] = d; }
            s.SaveAll();
        }
        /// <summary>
        /// Returns removed manual trades plus removed diary entries; removed journal entries and
        /// account records are not counted. Keys are captured before RemoveAll, because the
        /// matching trades are gone afterwards.
        /// </summary>
        public static int Remove(Store s)
        {
            var keys = s.Manual.Where(m => m.Sample).Select(m => m.Key).ToList();
            var n = keys.Count; s.Manual.RemoveAll(m => m.Sample);
            foreach (var k in keys) s.Journal.Remove(k);
            // ToList copies the dates first, so the dictionary is not modified while it is being
            // enumerated.
            foreach (var d in s.Diary.Values.Where(x => x.Sample).Select(x => x.Date).ToList()) { s.Diary.Remove(d); n++; }
            // Only account records whose name starts with "Sample - " are removed; records keyed
            // by login, as set in JournalFake, stay.
            foreach (var k in s.Accounts.Keys.Where(k => k.StartsWith("Sample - ")).ToList()) s.Accounts.Remove(k);
            s.SaveAll(); return n;
        }
        /// <summary>
        /// For each profile, writes trade, open-position, account and equity files into
        /// Paths.Common, plus a stub file and origin.txt in a per-login folder under Paths.MQRoot.
        /// It uses the same seeds as Load but 230 days, so the trades differ from Load's.
        /// </summary>
        public static void WriteFakeTerminals(DateTime endUtc, bool online)
        {
            Directory.CreateDirectory(Paths.Common);
            int seed = 1;
            foreach (var a in Accounts)
            {
                // This offset goes into the header and is added to open-position and equity times;
                // deal times each get their own ServerTime.OffsetAt value, which takes this offset
                // as its second argument.
                var offset = ServerTime.OffsetAt(endUtc, 7200);
                var trades = MakeTrades(a, seed, endUtc, 230);
                var tsv = new StringBuilder();
                // Records are '|'-separated lines tagged by their first field: J for the header, B
                // for the starting deposit, T for each closed trade.
                tsv.Append("J|1|").Append(a.Login).Append('|').Append(a.Platform).Append('|').Append(offset).Append('\n');
                // The deposit sits two days before the first trade, or 200 days before endUtc when
                // there are none.
                var anchor = trades.Count > 0 ? trades[0].OpenUtc.AddDays(-2) : endUtc.AddDays(-200);
                tsv.Append("B|1|").Append(Util.ToUnix(anchor) + ServerTime.OffsetAt(anchor, offset)).Append('|').Append(Util.F(a.Start)).Append("|Deposit\n");
                // An empty field sits between Magic and MAE.
                foreach (var t in trades)
                    tsv.Append("T|").Append(t.Id).Append('|').Append(t.Symbol).Append('|').Append(t.SideText).Append('|')
                       .Append(t.Lots.ToString("0.00", Util.Inv)).Append('|').Append(Util.ToUnix(t.OpenUtc) + ServerTime.OffsetAt(t.OpenUtc, offset)).Append('|')
                       .Append(Util.F(t.OpenPrice)).Append('|').Append(Util.ToUnix(t.CloseUtc) + ServerTime.OffsetAt(t.CloseUtc, offset)).Append('|').Append(Util.F(t.ClosePrice)).Append('|')
                       .Append(Util.F(t.SL)).Append('|').Append(Util.F(t.TP)).Append('|').Append(Util.F(t.Commission)).Append('|').Append(Util.F(t.Swap)).Append('|')
                       .Append(Util.F(t.Profit)).Append('|').Append(t.Magic).Append("||").Append(Util.F(t.MAE)).Append('|').Append(Util.F(t.MFE)).Append('|').Append(Util.F(t.PointValue)).Append('|').Append(t.Digits).Append('\n');
                File.WriteAllText(Path.Combine(Paths.Common, "trades_" + a.Login + ".txt"), tsv.ToString());

                double balance = a.Start + trades.Sum(t => t.Net);
                var open = new StringBuilder(); double floating = 0;
                // Only the first two profiles get one open 0.50 buy, with a fixed floating P/L;
                // the third profile's open file is empty.
                if (seed <= 2)
                {
                    var sym = a.Syms[0]; var px = Px[sym];
                    // The open entry sits 0.4% above the symbol's start price, followed by prices
                    // one stop distance below and 0.3 stop distances above it.
                    double entry = Math.Round(px[0] * 1.004, (int)px[2]);
                    double pl = seed == 1 ? 86.40 : -212.50; floating += pl;
                    open.Append("O|").Append(900000 + seed).Append('|').Append(sym).Append("|BUY|0.50|")
                        .Append(Util.ToUnix(endUtc.AddMinutes(-42)) + offset).Append('|').Append(Util.F(entry)).Append('|').Append(Util.F(entry - px[1])).Append("|0|")
                        .Append(Util.F(entry + px[1] * 0.3)).Append('|').Append(Util.F(pl)).Append("|0|\n");
                }
                File.WriteAllText(Path.Combine(Paths.Common, "open_" + a.Login + ".txt"), open.ToString());

                // OpenCount is 1 or 0, counted from the open text's newlines. Heartbeat is 0 for
                // the third profile or when offline, so that account reads as not running.
                var info = new AcctInfo { Login = a.Login, Platform = a.Platform, Server = a.Server, Company = a.Company, Name = "Sample Trader",
                    Currency = a.Ccy, Balance = Math.Round(balance, 2), Equity = Math.Round(balance + floating, 2), Margin = 420, FreeMargin = balance + floating - 420, Leverage = 500,
                    Demo = a.Demo, DataPath = Path.Combine(Paths.MQRoot, "FAKE" + a.Login), EaVer = "1.00", Heartbeat = online && seed != 3 ? Util.LocalUnix() : 0,
                    Offset = offset, OpenCount = open.ToString().Count(c => c == '\n'), Floating = floating, Trades = trades.Count };
                File.WriteAllText(Path.Combine(Paths.Common, "acct_" + a.Login + ".txt"), info.ToLine());

                var folder = a.Platform == "MT4" ? "MQL4" : "MQL5";
                var exDir = Path.Combine(Path.Combine(Path.Combine(info.DataPath, folder), "Experts"), "GALBENO Technical Solutions");
                Directory.CreateDirectory(exDir);
                // Placeholder file named like the expert for the platform, with a short text body.
                File.WriteAllText(Path.Combine(exDir, "GALBENO Trade Journal" + (a.Platform == "MT4" ? ".ex4" : ".ex5")), "demo");
                File.WriteAllText(Path.Combine(info.DataPath, "origin.txt"), "C:\\Program Files\\" + a.Company.Replace(" Ltd", "") + " " + a.Platform + (seed == 2 ? " Prop" : ""));

                var eq = new StringBuilder(); double bal = a.Start;
                // One line per closed trade: time plus offset and the running balance, written
                // twice.
                foreach (var t in trades) { bal += t.Net; eq.Append(Util.ToUnix(t.CloseUtc) + offset).Append(',').Append(Util.F(Math.Round(bal, 2))).Append(',').Append(Util.F(Math.Round(bal, 2))).Append('\n'); }
                File.WriteAllText(Path.Combine(Paths.Common, "eq_" + a.Login + ".csv"), eq.ToString());
                seed++;
            }
        }
        /// <summary>
        /// Tops up the data the hub has read. About 25% of closed, non-manual trades from the last
        /// seven days get journal entries and about 70% of older ones do; 60% of close dates get a
        /// diary entry, overwriting any entry already there. It also sets nicknames and settings
        /// and adds one planned trade two hours ahead.
        /// </summary>
        public static void JournalFake(Store s, DataHub h)
        {
            var r = new Random(5);
            foreach (var t in h.All.Where(x => x.Closed && x.Manual == null))
            {
                double fill = t.CloseUtc > DateTime.UtcNow.AddDays(-7) ? 0.25 : 0.7;
                if (r.NextDouble() < fill) s.Journal[t.Key] = MakeEntry(t, r);
            }
            foreach (var g in h.All.Where(x => x.Closed).GroupBy(x => x.CloseUtc.ToLocalTime().Date))
                if (r.NextDouble() < 0.6) s.Diary[g.Key] = MakeDiary(g.Key, r, g.Sum(x => x.Net));
            s.Meta(Accounts[0].Login).Nickname = "Gold Main";
            var p = s.Meta(Accounts[1].Login); p.Nickname = "Prop 100k Challenge"; p.ApplyPreset("2-Step evaluation"); p.StartBalance = 100000;
            s.Meta(Accounts[2].Login).Nickname = "Indices MT4";
            s.Settings.Set("maxTrades", "6"); s.Settings.Set("dayLoss", "400"); s.Settings.Set("welcomed", "1");
            s.Manual.Add(new ManualTrade { Id = "P1", Account = Accounts[0].Login, Symbol = "XAUUSD", Status = "Planned", Side = 1, Lots = 0.5,
                OpenPrice = 2662.5, SL = 2656, TP = 2675, OpenUtc = DateTime.UtcNow.AddHours(2), Comment = "London pullback long" });
            s.SaveAll();
        }
    }
}
