/*
 * Reads and writes the text files shared with the EA. ParseTrades walks a pipe-delimited history
 * file line by line: a "J" header sets the platform name and server-time offset, "T" lines become
 * Trade objects, and "B"/"C" lines become BalanceOps, all merged into the caller's dictionaries.
 * ParseOpen and ParseEquity read the open-position and comma-separated equity files using an
 * offset the caller supplies. Serialize writes history back in the same layout, header first and
 * timestamps shifted back to server time, so ParseTrades can read its output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LORVOTIA
{
    // =====================================================================================
    // EaFiles: everything that crosses the file boundary with the EA.
    // The EA writes the account, trade, open-position and equity files; this reads them.
    // =====================================================================================
    public static class EaFiles
    {
        // ---------- EA -> app ----------
        public static void ParseTrades(string text, string login, long offsetFallback,
            Dictionary<string, Trade> trades, Dictionary<string, BalanceOp> ops, out long offset, out string platform)
        {
            // Until a "J" header is seen, timestamps use offsetFallback and trades get source
            // "MT". Because lines are handled in order, a header placed after trade lines does not
            // affect them.
            offset = offsetFallback; platform = "";
            if (string.IsNullOrEmpty(text)) return;
            foreach (var line in text.Split('\n'))
            {
                var f = line.Trim().Split('|');
                if (f.Length == 0) continue;
                // Header layout is J|version|login|platform|offset, matching what Serialize
                // writes. The login in the header is not used; the login argument wins.
                if (f[0] == "J" && f.Length >= 5) { platform = f[3]; offset = Util.L(f[4]); }
                else if (f[0] == "T" && f.Length >= 18)
                {
                    var t = new Trade();
                    // A later line with the same id overwrites the earlier trade in the caller's
                    // dictionary, as does re-parsing into the same dictionary.
                    t.Id = f[1]; t.Login = login; t.Key = "T:" + login + ":" + f[1];
                    t.Source = platform == "" ? "MT" : platform;
                    t.Symbol = f[2]; t.Side = f[3] == "SELL" ? -1 : 1; t.Lots = Util.D(f[4]);
                    t.OpenUtc = ServerTime.ToUtc(Util.L(f[5]), offset); t.OpenPrice = Util.D(f[6]);
                    t.CloseUtc = ServerTime.ToUtc(Util.L(f[7]), offset); t.ClosePrice = Util.D(f[8]);
                    t.SL = Util.D(f[9]); t.TP = Util.D(f[10]);
                    t.Commission = Util.D(f[11]); t.Swap = Util.D(f[12]); t.Profit = Util.D(f[13]);
                    t.Magic = Util.L(f[14]); t.Comment = f[15];
                    t.MAE = Util.D(f[16]); t.MFE = Util.D(f[17]);
                    // Any negative excursion is folded to -1, the same value Trade uses by default
                    // for "not recorded".
                    if (t.MAE < 0) t.MAE = -1; if (t.MFE < 0) t.MFE = -1;
                    if (f.Length > 18) t.PointValue = Util.D(f[18]);        // MT tick value per 1 lot
                    // Fields 18 and 19 are optional. Without them PointValue stays 0 and Digits
                    // stays 5, and a negative digit count is clamped to 0.
                    if (f.Length > 19) t.Digits = Math.Max(0, Util.I(f[19])); // MT symbol digits for point math
                    trades[t.Key] = t;
                }
                else if ((f[0] == "B" || f[0] == "C") && f.Length >= 4)
                {
                    var o = new BalanceOp { Login = login, Id = f[1], Utc = ServerTime.ToUtc(Util.L(f[2]), offset), Amount = Util.D(f[3]), Comment = f.Length > 4 ? f[4] : "",IsCost = f[0] == "C" };
                    // The key includes the line kind, so a "B" and a "C" entry sharing an id are
                    // kept as separate operations.
                    ops[f[0] + ":" + login + ":" + f[1]] = o;
                }
            }
        }

        public static List<OpenPos> ParseOpen(string text, string login, long offset)
        {
            var list = new List<OpenPos>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (var line in text.Split('\n'))
            {
                var f = line.Trim().Split('|');
                // Lines with fewer than 13 fields or another tag are skipped, not reported.
                if (f.Length < 13 || f[0] != "O") continue;
                list.Add(new OpenPos { Login = login, Id = f[1], Symbol = f[2], Side = f[3] == "SELL" ? -1 : 1,
                    Lots = Util.D(f[4]), OpenUtc = ServerTime.ToUtc(Util.L(f[5]), offset), OpenPrice = Util.D(f[6]),
                    SL = Util.D(f[7]), TP = Util.D(f[8]), Price = Util.D(f[9]), PL = Util.D(f[10]), Magic = Util.L(f[11]), Comment = f[12] });
            }
            return list;
        }

        /// <summary>
        /// Each sample is a server-time timestamp plus two numbers, returned in file order.
        /// </summary>
        public static List<Tuple<DateTime, double, double>> ParseEquity(string text, long offset)
        {
            var list = new List<Tuple<DateTime, double, double>>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (var line in text.Split('\n'))
            {
                var f = line.Trim().Split(',');
                // samples without a timestamp are skipped
                if (f.Length >= 3 && Util.L(f[0]) > 0) list.Add(Tuple.Create(ServerTime.ToUtc(Util.L(f[0]), offset), Util.D(f[1]), Util.D(f[2])));
            }
            return list;
        }

        // ---------- app -> file ----------
        // line layout mirrors ParseTrades: T|id|symbol|side|lots|openSrv|openPx|closeSrv|closePx|sl|tp|comm|swap|profit|magic|comment|mae|mfe|pointValue|digits
        static string TradeToLine(Trade t, long offset)
        {
            // Times are written as server-side seconds (UTC seconds plus ServerTime.OffsetAt), the
            // form ParseTrades passes to ServerTime.ToUtc. Symbol and Comment go through
            // Util.Clean; Id does not.
            return string.Join("|", "T", t.Id, Util.Clean(t.Symbol), t.Side < 0 ? "SELL" : "BUY", Util.F(t.Lots),
                (Util.ToUnix(t.OpenUtc) + ServerTime.OffsetAt(t.OpenUtc, offset)).ToString(Util.Inv), Util.F(t.OpenPrice),
                (Util.ToUnix(t.CloseUtc) + ServerTime.OffsetAt(t.CloseUtc, offset)).ToString(Util.Inv), Util.F(t.ClosePrice),
                Util.F(t.SL), Util.F(t.TP), Util.F(t.Commission), Util.F(t.Swap), Util.F(t.Profit),
                t.Magic.ToString(Util.Inv), Util.Clean(t.Comment), Util.F(t.MAE), Util.F(t.MFE),
                Util.F(t.PointValue), t.Digits.ToString(Util.Inv));
        }
        public static string Serialize(string login, string platform, long offset, IEnumerable<Trade> trades, IEnumerable<BalanceOp> ops)
        {
            var sb = new StringBuilder();
            // The header must come first so that ParseTrades picks up platform and offset before
            // converting any trade or balance time.
            sb.Append("J|1|").Append(login).Append('|').Append(platform).Append('|').Append(offset.ToString(Util.Inv)).Append('\n');
            foreach (var o in ops.OrderBy(x => x.Utc))
                sb.Append(o.IsCost ? "C|" : "B|").Append(o.Id).Append('|').Append((Util.ToUnix(o.Utc) + ServerTime.OffsetAt(o.Utc, offset)).ToString(Util.Inv))
                  .Append('|').Append(Util.F(o.Amount)).Append('|').Append(Util.Clean(o.Comment)).Append('\n');
            // Trades are written in close-time order, operations before them in their own time
            // order.
            foreach (var t in trades.OrderBy(x => x.CloseUtc)) sb.Append(TradeToLine(t, offset)).Append('\n');
            return sb.ToString();
        }
    }
}
