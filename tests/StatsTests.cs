/*
 * Checks the statistics, grouping and coaching code against figures worked out by hand.
 * Stats.Compute runs over five trades on two days with a deposit, Group.By over symbols and over
 * tag lists, and Coach.Analyse over trades whose close hours are read through a DataHub's server
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORVOTIA;
using Xunit;

namespace LORVOTIA.Tests
{
    public class StatsTests
    {
        static readonly DateTime D1 = new DateTime(2024, 1, 8, 0, 0, 0, DateTimeKind.Utc), D2 = D1.AddDays(1);

        /// <summary>
        /// Builds a one-lot EURUSD trade on account A that closes the given minutes after it opens,
        /// with profit as given; each call gets its own JournalEntry holding the tags.
        /// </summary>
        static Trade T(DateTime open, double minutes, double net, params string[] tags)
        {
            return new Trade { Login = "A", Symbol = "EURUSD", Lots = 1, OpenUtc = open, CloseUtc = open.AddMinutes(minutes), Profit = net,
                J = new JournalEntry { Tags = tags.ToList() } };
        }

        [Fact]
        public void ComputeMatchesHandFigures()
        {
            // day 1: +100 (win, with SL and MFE), -50, 0; deposit of 500; day 2: -150, +250
            var t1 = T(D1.AddHours(9), 30, 110);
            // Profit 110 with commission -10 makes this trade net 100, as Net 150 = 100 - 50 + 0 -
            // 150 + 250 shows; MFE 0.02 against the 0.01 move gives the exit efficiency of 50.
            t1.Commission = -10; t1.OpenPrice = 1.1; t1.ClosePrice = 1.11; t1.SL = 1.095; t1.PointValue = 10000; t1.MFE = 0.02;
            var closed = new List<Trade> { t1, T(D1.AddHours(10), 60, -50), T(D1.AddHours(12), 10, 0), T(D2.AddHours(9), 60, -150), T(D2.AddHours(11), 120, 250) };
            // Only account A's operation counts: Deposits comes out 500, not 500 + 9999.
            var ops = new List<BalanceOp> { new BalanceOp { Login = "A", Utc = D2.AddHours(8), Amount = 500 }, new BalanceOp { Login = "B", Utc = D2, Amount = 9999 } };
            var s = Stats.Compute(closed, t => t.CloseUtc.Date, 1000, ops, 50);

            Assert.Equal(new[] { 5, 2, 2, 1, 1 }, new[] { s.N, s.Wins, s.Losses, s.BreakEven, s.WithSL });
            // For example ReturnPct 15 = 150 / 1000, PF 1.75 = 350 / 200, Expectancy 30 = 150 / 5
            // and Payoff 1.75 = 175 / 100.
            Assert.Equal(new[] { 150, 350, 200, -10, 500, 15, 40, 1.75, 30, 175, 100, 1.75, 250, -150 },
                new[] { s.Net, s.GrossWin, s.GrossLoss, s.Commission, s.Deposits, s.ReturnPct, s.WinRate, s.PF, s.Expectancy, s.AvgWin, s.AvgLoss, s.Payoff, s.BestTrade, s.WorstTrade });
            Assert.Equal(100 / 2.75, s.BreakEvenWinRate, 6);
            Assert.Equal(40 - 60 / 1.75, s.Kelly, 6);
            // Deviations from the mean of 30 are 70, -80, -30, -180 and 220, whose squares sum to
            // 93000; dividing by n - 1 = 4 gives the sample variance.
            Assert.Equal(Math.Sqrt(93000 / 4.0), s.StdDev, 6);
            // drawdown: -50 from a 1100 peak, then -200 from the peak of 1100 + 500 deposited
            Assert.Equal(200, s.MaxDD, 6);
            Assert.Equal(12.5, s.MaxDDPct, 6);
            Assert.Equal(0.75, s.Recovery, 6);
            Assert.Equal(1.2, s.Calmar, 6);
            // The curve has one point more than there are trades: it starts with 1000 at the first
            // trade's open, and the deposit is folded into the 1400 after the -150 trade (1050 +
            // 500 - 150).
            Assert.Equal(new[] { 1000.0, 1100, 1050, 1050, 1400, 1650 }, s.Curve.Select(c => Math.Round(c.Item2, 6)));
            Assert.Equal(new[] { D1.AddHours(9), D1.AddHours(9.5) }, s.Curve.Take(2).Select(c => c.Item1));
            Assert.Equal(new[] { 0, 0, 100 * 50 / 1100.0, 100 * 50 / 1100.0, 12.5, 0 }.Select(v => Math.Round(v, 6)), s.DDCurve.Select(c => Math.Round(c.Item2, 6)));
            // R: the SL trade risks 0.005 * 10000 * 1 lot = 50, the rest use the default 50
            Assert.Equal(new[] { 2, -1, 0, -3, 5.0 }, s.Rs.Select(r => Math.Round(r, 6)));
            Assert.Equal(new[] { 5, 3, 0.6 }, new[] { s.RCount, Math.Round(s.TotalR, 6), Math.Round(s.AvgR, 6) });
            // R values deviate from 0.6 by 1.4, -1.6, -0.6, -3.6 and 4.4, whose squares sum to
            // 37.2, so SQN is the square root of 5 times the mean, over that sample deviation.
            Assert.Equal(Math.Sqrt(5) * 0.6 / Math.Sqrt(37.2 / 4), s.SQN, 6);
            // days: +50 (3 trades) and +100 (2 trades)
            Assert.Equal(new[] { D1, D2 }, s.Daily.Keys);
            // The deposit stays out of the daily figures: day 2 is -150 + 250 = 100.
            Assert.Equal(new[] { 50.0, 100 }, s.Daily.Values);
            Assert.Equal(new[] { 3, 2 }, s.Daily.Keys.Select(k => s.DailyCount[k]));
            Assert.Equal(new[] { 2, 2, 0 }, new[] { s.TradingDays, s.GreenDays, s.RedDays });
            Assert.Equal(new[] { 100.0, 50, 75 }, new[] { s.BestDay, s.WorstDay, s.AvgDay });
            Assert.Equal(100 * 100 / 150.0, s.BestDayShare, 6);
            // The mean day of 75 with deviations of 25 either way gives a sample variance of 1250
            // over n - 1 = 1, scaled by the square root of 252; with no red day, Sortino sits at
            // the cap of 99.
            Assert.Equal(75 / Math.Sqrt(1250) * Math.Sqrt(252), s.Sharpe, 6);
            Assert.Equal(99, s.Sortino);
            // +, -, 0, -, +: the break-even trade ends the losing run
            Assert.Equal(new[] { 1, 1, 1 }, new[] { s.MaxWinStreak, s.MaxLossStreak, s.CurStreak });
            // Holds are 30, 60, 10, 60 and 120 minutes, averaging 56; winners 30 and 120 give 75,
            // losers 60 and 60 give 60, and the break-even trade is in neither group.
            Assert.Equal(new[] { 56.0, 75, 60 }, new[] { s.AvgHold, s.AvgHoldWin, s.AvgHoldLoss });
            Assert.Equal(50, s.AvgExitEff, 6);
            Assert.Equal(5, s.Lots);

            // no losses: PF and Sortino read as infinite, break-even win rate 0
            var w = Stats.Compute(closed.Take(1).ToList(), t => t.CloseUtc.Date, 1000);
            Assert.Equal(new[] { 99, 99, 0, 0, 100.0 }, new[] { w.PF, w.Sortino, w.BreakEvenWinRate, w.MaxDD, w.WinRate });
            var none = Stats.Compute(new List<Trade>(), t => t.CloseUtc.Date, 1000);
            // With no trades the counters are zero and the curve is empty, but exit efficiency
            // reads as NaN.
            Assert.True(none.N == 0 && none.PF == 0 && none.Curve.Count == 0 && double.IsNaN(none.AvgExitEff));
        }

        [Fact]
        public void GroupBySingleAndSeveralKeys()
        {
            // Trade a has an empty symbol and tags A and B; the second trade repeats tag A yet
            // must join group A only once, giving N 2.
            var a = T(D1.AddHours(9), 5, 100, "A", "B"); a.Symbol = "";
            var trades = new List<Trade> { a, T(D1.AddHours(10), 5, -40, "A", "A"), T(D1.AddHours(11), 5, 20) };

            var bySym = Group.By(trades, t => t.Symbol);
            Assert.Equal(new[] { "(none)", "EURUSD" }, bySym.Select(g => g.Key));
            var eu = bySym[1];
            // EURUSD holds -40 and +20: PF 20 / 40 = 0.5 and Avg -10; no trade has a stop and
            // Group.By is given no default risk, so AvgR is NaN.
            Assert.Equal(new[] { 2, -20, 50, 0.5, -10 }, new[] { eu.N, eu.Net, eu.WinRate, eu.PF, eu.Avg });
            Assert.True(double.IsNaN(eu.AvgR));

            // a trade counts once in each of its tags; a trade with none goes to "(none)"
            var byTag = Group.By(trades, t => (IEnumerable<string>)t.J.Tags).ToDictionary(g => g.Key);
            Assert.Equal(new[] { "A", "B", "(none)" }, byTag.Keys);
            Assert.Equal(new[] { 2, 60, 50, 2.5 }, new[] { byTag["A"].N, byTag["A"].Net, byTag["A"].WinRate, byTag["A"].PF });
            Assert.Equal(new[] { 1, 100, 99.0 }, new[] { byTag["B"].N, byTag["B"].Net, byTag["B"].PF });
            Assert.Equal(20, byTag["(none)"].Net);
        }

        [Fact]
        public void CoachFindsWorstHourInDisplayTime()
        {
            var store = new Store();
            store.Settings.Set("time", "server");
            var hub = new DataHub(store);
            // The offset is in seconds: 3600 puts server time one hour ahead of UTC, so with the
            // time setting on server the losers' 14:10 UTC close shows as 15:10.
            hub.Offsets["A"] = 3600;
            var trades = new List<Trade>();
            // winners closing at 09, 10 and 11 UTC, losers at 14 UTC (15:00 on a UTC+1 server)
            for (int d = 0; d < 5; d++)
            {
                foreach (int h in new[] { 9, 10, 11 }) trades.Add(T(D1.AddDays(d).AddHours(h), 20, 10));
                trades.Add(T(D1.AddDays(d).AddHours(13.5), 40, -30));
            }
            var ins = Coach.Analyse(trades, hub, t => hub.Disp(t).Date);
            var worst = ins.Single(i => i.Title.StartsWith("Worst hour"));
            Assert.Equal("Worst hour: 15:00", worst.Title);
            // Five losers of -30 each make the -150; the expected text uses a typographic minus
            // sign, not a hyphen.
            Assert.Contains("between 15:00 and 15:59 made −150.00 over 5 trades", worst.Detail);
        }
    }
}
