using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVOTIA
{
    // Performance figures over closed trades. Money in account currency, percentages 0-100,
    // hold times in minutes; GrossLoss, AvgLoss and MaxDD are positive magnitudes.
    public class Stats
    {
        public int N, Wins, Losses, BreakEven, WithSL, RCount, TradingDays, GreenDays, RedDays, MaxWinStreak, MaxLossStreak, CurStreak;
        public double Net, GrossWin, GrossLoss, Commission, Swap, Lots, StartBalance, Deposits, ReturnPct;
        public double WinRate, BreakEvenWinRate, PF, Payoff, Expectancy, AvgWin, AvgLoss, BestTrade, WorstTrade, StdDev;
        public double AvgR, TotalR, SQN, Kelly, MaxDD, MaxDDPct, Recovery, Sharpe, Sortino, Calmar;
        public double BestDay, WorstDay, AvgDay, BestDayShare, AvgHold, AvgHoldWin, AvgHoldLoss, AvgExitEff = double.NaN;
        // balance and drawdown % by close time (UTC), starting at the first open
        public List<Tuple<DateTime, double>> Curve = new List<Tuple<DateTime, double>>(), DDCurve = new List<Tuple<DateTime, double>>();
        public List<double> Rs = new List<double>();
        public SortedDictionary<DateTime, double> Daily = new SortedDictionary<DateTime, double>();
        public Dictionary<DateTime, int> DailyCount = new Dictionary<DateTime, int>();

        /// <summary>
        /// closed must be in close order. Deposits are the ops of the traded logins from each
        /// login's first open to the last close (earlier ones are already in startBalance).
        /// </summary>
        public static Stats Compute(List<Trade> closed, Func<Trade, DateTime> dayOf, double startBalance, List<BalanceOp> ops = null, double risk = 0)
        {
            var s = new Stats { N = closed.Count, StartBalance = startBalance };
            if (s.N == 0) return s;
            var nets = closed.Select(t => t.Net).ToList();
            var wins = closed.Where(t => t.Net > 0).ToList(); var losses = closed.Where(t => t.Net < 0).ToList();
            s.Wins = wins.Count; s.Losses = losses.Count; s.BreakEven = s.N - s.Wins - s.Losses;
            s.Net = nets.Sum(); s.GrossWin = wins.Sum(t => t.Net); s.GrossLoss = -losses.Sum(t => t.Net);
            s.Commission = closed.Sum(t => t.Commission); s.Swap = closed.Sum(t => t.Swap); s.Lots = closed.Sum(t => t.Lots);
            s.WithSL = closed.Count(t => t.HasSL);
            s.ReturnPct = startBalance > 0 ? 100 * s.Net / startBalance : 0;
            s.WinRate = 100.0 * s.Wins / s.N;
            s.AvgWin = s.Wins > 0 ? s.GrossWin / s.Wins : 0; s.AvgLoss = s.Losses > 0 ? s.GrossLoss / s.Losses : 0;
            // Payoff is 0 when there are no wins or no losses to compare.
            s.Payoff = s.AvgWin > 0 && s.AvgLoss > 0 ? s.AvgWin / s.AvgLoss : 0;
            // 100 / (1 + payoff), also defined when one side is missing
            s.BreakEvenWinRate = s.AvgWin + s.AvgLoss > 0 ? 100 * s.AvgLoss / (s.AvgWin + s.AvgLoss) : 0;
            s.PF = PFOf(s.GrossWin, s.GrossLoss);
            // Kelly % = W - (1 - W) / payoff; with no losses it is W.
            s.Kelly = s.Payoff > 0 ? s.WinRate - (100 - s.WinRate) / s.Payoff : s.Losses == 0 ? s.WinRate : 0;
            s.Expectancy = s.Net / s.N; s.StdDev = Sd(nets);
            s.BestTrade = nets.Max(); s.WorstTrade = nets.Min();
            s.AvgHold = closed.Average(t => t.Minutes);
            s.AvgHoldWin = s.Wins > 0 ? wins.Average(t => t.Minutes) : 0; s.AvgHoldLoss = s.Losses > 0 ? losses.Average(t => t.Minutes) : 0;
            var eff = wins.Select(t => t.ExitEfficiency).Where(e => !double.IsNaN(e)).ToList();
            if (eff.Count > 0) s.AvgExitEff = 100 * eff.Average();
            s.Rs = closed.Select(t => t.R(risk)).Where(r => !double.IsNaN(r)).ToList();
            s.RCount = s.Rs.Count; s.TotalR = s.Rs.Sum();
            if (s.RCount > 0) s.AvgR = s.TotalR / s.RCount;
            double sdR = Sd(s.Rs);
            if (sdR > 0) s.SQN = Math.Sqrt(s.RCount) * s.AvgR / sdR;

            // Streaks in close order; a break-even trade ends both kinds.
            foreach (var t in closed)
            {
                s.CurStreak = t.Net > 0 ? Math.Max(s.CurStreak, 0) + 1 : t.Net < 0 ? Math.Min(s.CurStreak, 0) - 1 : 0;
                s.MaxWinStreak = Math.Max(s.MaxWinStreak, s.CurStreak); s.MaxLossStreak = Math.Max(s.MaxLossStreak, -s.CurStreak);
                DateTime d = dayOf(t).Date; double v; int c;
                s.Daily.TryGetValue(d, out v); s.Daily[d] = v + t.Net;
                s.DailyCount.TryGetValue(d, out c); s.DailyCount[d] = c + 1;
            }
            var days = s.Daily.Values.ToList();
            s.TradingDays = days.Count; s.GreenDays = days.Count(v => v > 0); s.RedDays = days.Count(v => v < 0);
            s.BestDay = days.Max(); s.WorstDay = days.Min(); s.AvgDay = s.Net / days.Count;
            // prop-firm consistency: the best day as a share of the total profit
            s.BestDayShare = s.Net > 0 && s.BestDay > 0 ? 100 * s.BestDay / s.Net : 0;
            // Sharpe and Sortino from daily P/L over the start balance (which cancels out),
            // annualised over 252 days; Sortino's deviation counts only losing days.
            double sdD = Sd(days), down = Math.Sqrt(days.Sum(v => v < 0 ? v * v : 0) / days.Count);
            if (sdD > 0) s.Sharpe = s.AvgDay / sdD * Math.Sqrt(252);
            s.Sortino = down > 0 ? s.AvgDay / down * Math.Sqrt(252) : s.AvgDay > 0 ? 99 : 0;

            var first = closed.GroupBy(t => t.Login).ToDictionary(g => g.Key, g => g.Min(t => t.OpenUtc));
            DateTime last = closed[s.N - 1].CloseUtc, start = first.Values.Min();
            var dep = (ops ?? new List<BalanceOp>()).Where(o => first.ContainsKey(o.Login) && o.Utc >= first[o.Login] && o.Utc <= last).ToList();
            s.Deposits = dep.Sum(o => o.Amount);
            s.Curve.Add(Tuple.Create(start, startBalance)); s.DDCurve.Add(Tuple.Create(start, 0.0));
            // Drawdown is the fall of closed P/L from its peak, so deposits neither cause nor
            // hide one; as a % it is taken of the balance at that peak.
            double cum = 0, peak = 0;
            foreach (var t in closed)
            {
                cum += t.Net; peak = Math.Max(peak, cum);
                double bal = startBalance + dep.Where(o => o.Utc <= t.CloseUtc).Sum(o => o.Amount) + cum, dd = peak - cum;
                double pct = bal + dd > 0 ? 100 * dd / (bal + dd) : 0;
                s.MaxDD = Math.Max(s.MaxDD, dd); s.MaxDDPct = Math.Max(s.MaxDDPct, pct);
                s.Curve.Add(Tuple.Create(t.CloseUtc, bal)); s.DDCurve.Add(Tuple.Create(t.CloseUtc, pct));
            }
            if (s.MaxDD > 0) s.Recovery = s.Net / s.MaxDD;
            if (s.MaxDDPct > 0) s.Calmar = s.ReturnPct / s.MaxDDPct;
            return s;
        }

        /// <summary>
        /// Gross win over gross loss; 99 (shown as ∞) when there are wins but no losses.
        /// </summary>
        internal static double PFOf(double grossWin, double grossLoss) { return grossLoss > 0 ? grossWin / grossLoss : grossWin > 0 ? 99 : 0; }

        // sample standard deviation, 0 below two values
        static double Sd(List<double> v)
        {
            if (v.Count < 2) return 0;
            double m = v.Average();
            return Math.Sqrt(v.Sum(x => (x - m) * (x - m)) / (v.Count - 1));
        }
    }

    // Results of the trades sharing a key; an empty key is grouped as "(none)".
    public class Group
    {
        public string Key;
        public int N;
        public double Net, WinRate, PF, Avg, AvgR;

        public static List<Group> By(IEnumerable<Trade> trades, Func<Trade, string> key, double risk = 0)
        {
            return By(trades, t => new[] { key(t) }, risk);
        }
        /// <summary>
        /// A trade falls in every group it has a key for, once each; a trade with no keys falls
        /// in "(none)". Groups come in order of first appearance.
        /// </summary>
        public static List<Group> By(IEnumerable<Trade> trades, Func<Trade, IEnumerable<string>> keys, double risk = 0)
        {
            return trades.SelectMany(t => keys(t).DefaultIfEmpty("").Select(k => string.IsNullOrEmpty(k) ? "(none)" : k).Distinct().Select(k => Tuple.Create(k, t)))
                .GroupBy(p => p.Item1, p => p.Item2).Select(g => Of(g.Key, g, risk)).ToList();
        }
        public static Group Of(string key, IEnumerable<Trade> trades, double risk)
        {
            var l = trades.ToList();
            var rs = l.Select(t => t.R(risk)).Where(r => !double.IsNaN(r)).ToList();
            var g = new Group { Key = key, N = l.Count, Net = l.Sum(t => t.Net), AvgR = rs.Count > 0 ? rs.Average() : double.NaN };
            if (g.N == 0) return g;
            g.WinRate = 100.0 * l.Count(t => t.Net > 0) / g.N; g.Avg = g.Net / g.N;
            g.PF = Stats.PFOf(l.Where(t => t.Net > 0).Sum(t => t.Net), -l.Where(t => t.Net < 0).Sum(t => t.Net));
            return g;
        }
    }

    public static class Sessions
    {
        // Fixed UTC hours, no daylight-saving shift: Asia 21:00-07:00, London 07:00-12:00, the
        // London / New York overlap 12:00-16:00, New York 16:00-21:00.
        public static readonly string[] Order = { "Asia", "London", "London / New York", "New York" };
        public static string Of(DateTime utc)
        {
            int h = utc.Hour;
            return Order[h >= 21 || h < 7 ? 0 : h < 12 ? 1 : h < 16 ? 2 : 3];
        }

        public static readonly string[] HoldOrder = { "< 5 min", "5-30 min", "30 min - 2 h", "2-8 h", "8 h - 1 day", "> 1 day" };
        public static string HoldBucket(double minutes)
        {
            return HoldOrder[minutes < 5 ? 0 : minutes < 30 ? 1 : minutes < 120 ? 2 : minutes < 480 ? 3 : minutes < 1440 ? 4 : 5];
        }
    }

    // Instruments offered in the manual-trade form (named as Util.Instrument names them).
    public static class Symbols
    {
        public static readonly string[] List = {
            "EURUSD", "GBPUSD", "USDJPY", "USDCHF", "AUDUSD", "USDCAD", "NZDUSD",
            "EURGBP", "EURJPY", "GBPJPY", "EURCHF", "EURAUD", "EURCAD", "GBPCHF", "GBPAUD", "GBPCAD", "AUDJPY", "CADJPY", "CHFJPY", "NZDJPY", "AUDNZD", "AUDCAD",
            "XAUUSD", "XAGUSD", "US30", "NAS100", "SPX500", "GER40", "UK100", "JP225", "USOIL", "UKOIL", "BTCUSD", "ETHUSD" };
    }
}
