/*
 * Turns a trader's closed trades, settings and daily diary into ranked coaching findings, a
 * one-paragraph summary and a plain-text context for a chat model. It also supplies the string
 * helpers that chat traffic needs. Analyse runs a fixed series of independent checks over the
 * selected trades, and each check adds an Insight only when its group sizes and thresholds are
 * met; the findings are then sorted by severity and size. Summary and Context both read that
 * sorted list from its front, so they depend on Analyse's order. QuoteOfDay picks a quote from a
 * fixed bank by date, Json escapes one string as a JSON literal, and ExtractText scans a JSON
 * reply for every text field without a full parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORVOTIA {
    // Recommendations, summary and quote-of-the-day, plus the text and JSON helpers for the chat.
    public static class Coach {
        /// <summary>
        /// Fixed instruction text for the chat model. It sets the coaching role, asks for advice
        /// drawn only from the trader's figures, and rules out trade calls and market predictions.
        /// The per-trader numbers come separately from Context, so this string never changes with
        /// the data.
        /// </summary>
        public const string SystemPrompt =
            "You are the GALBENO Trade Journal coach, a calm, direct trading performance coach. "
            + "You get a summary of one trader's journal. Give specific, practical advice "
            + "based only on their numbers and notes: what to keep doing, what to stop, and one or two concrete rules to try next. Use short paragraphs or bullet points, plain English, no hype. Never tell them which trades to take or predict markets, and do not give financial advice; focus on process, risk and behaviour. Keep it under 350 words unless asked for more.";

        /// <summary>
        /// Smallest group size most comparisons accept: the revenge and non-revenge sets,
        /// instruments, weekdays, sessions, hours, sides, setups, post-streak trades, winners with
        /// an exit efficiency, and diary days. The emotion, mistake, plan, give-back and sleep or
        /// mood checks use their own smaller minimums.
        /// </summary>
        const int MinGroup = 5;

        /// <summary>
        /// Money text for insight details: the signed value from Util.Signed, then a space and the
        /// currency code when one is known. With ccy "USD" the result is Util.Signed(v) plus "
        /// USD". With an empty ccy, as in mixed-currency views, the number stands alone.
        /// </summary>
        static string M(double v, string ccy) { return Util.Signed(v) + (string.IsNullOrEmpty(ccy) ? "" : " " + ccy); }

        /// <summary>
        /// Runs every check in turn on the closed trades in sel and returns the findings sorted for
        /// display. dayOf maps a trade to the calendar day it counts toward, and is used for daily
        /// grouping, weekdays and diary matching. hub supplies currencies, settings, the diary and
        /// the display time used by the hour check. Each check reads the shared stats or its own
        /// grouping and appends at most one or two insights, so checks can be reordered without
        /// changing the result, because the final sort sets the order.
        /// </summary>
        public static List<Insight> Analyse(List<Trade> sel, DataHub hub, Func<Trade, DateTime> dayOf) {
            // Findings are collected in the order the checks run. The final sort is stable, so
            // this order survives only among findings with equal level and equal absolute impact.
            var outl = new List<Insight>();
            // Open trades are dropped, and the rest are put in close-time order so that later
            // steps needing chronology, such as the context's period and last trades, can rely on
            // it.
            var trades = sel.Where(x => x.Closed).OrderBy(x => x.CloseUtc).ToList();
            // Currencies of the accounts involved, with empty results from hub.Currency left out
            // and duplicates removed.
            var currs = trades.Select(x => hub.Currency(x.Login)).Where(c => c != "").Distinct().ToList();
            // A currency suffix is shown only when every account with a known currency uses the
            // same one. A view that mixes two account currencies gets plain numbers, so summed
            // totals are not labelled with a single currency.
            string ccy = currs.Count == 1 ? currs[0] : "";
            // The default risk amount from settings is passed to Stats and to every Group.By call
            // in this method, so figures derived from it are consistent across checks.
            double risk = hub.S.Settings.DefaultRisk;
            // Below 10 closed trades the method returns just this one info finding and runs no
            // checks. Everything after this point relies on at least 10 trades, which also keeps
            // the later percentage divisions by st.N and trades.Count away from zero.
            if (trades.Count < 10) {
                outl.Add(new Insight { Level = "info", Area = "Data", Title = "Not enough trades yet",
                    Detail = "The coach needs at least 10 closed trades in this view to spot patterns. You have " + trades.Count + ". Widen the period or pick All accounts." });
                return outl;
            }
            // Aggregate statistics for the whole view, computed once and read by most checks: net,
            // profit factor, win rate, averages, hold times, day counts, costs and more. The edge
            // check that follows reports a working edge when net is positive and profit factor is
            // at least 1.3, or a losing period when net is negative. A net of exactly zero, or a
            // positive net with a lower profit factor, adds nothing there.
            var st = Stats.Compute(trades, dayOf, hub.StartFor(trades), risk: risk);

            // ---------------- Edge
            if (st.Net > 0 && st.PF >= 1.3)
                outl.Add(new Insight { Level = "good", Area = "Edge", Impact = st.Net,
                    Title = "You have a working edge",
                    Detail = "Profit factor " + st.PF.ToString("0.00", Util.Inv) + ", " + Util.Pct(st.WinRate) + " win rate, "
                        + M(st.Expectancy, ccy) + " per trade on average. Protect it: keep risk steady and keep doing what is in your best setups." });
            else if (st.Net < 0)
                outl.Add(new Insight { Level = "bad", Area = "Edge", Impact = st.Net,
                    Title = "This period is losing money",
                    Detail = "You need a " + Util.Pct(st.BreakEvenWinRate) + " win rate to break even with your current average win and loss; you are at " + Util.Pct(st.WinRate)
                        + ". Either raise the win rate (fewer, better trades) or let winners run further than " + M(st.AvgWin, ccy) + "." });

            // Flags winners that are small relative to losers, but only when payoff is positive
            // and under 0.8 and the win rate is below 65 percent. Example: average win 50 and
            // average loss 80 give a payoff of 0.625; with 20 wins the impact is -(80 - 50) * 20 =
            // -600. AvgLoss is used here as a positive size, which is why the detail negates it
            // for display.
            if (st.Payoff > 0 && st.Payoff < 0.8 && st.WinRate < 65)
                outl.Add(new Insight { Level = "warn", Area = "Exits", Impact = -(st.AvgLoss - st.AvgWin) * st.Wins,
                    Title = "Your losers are bigger than your winners",
                    Detail = "Average win " + M(st.AvgWin, ccy) + " vs average loss " + M(-st.AvgLoss, ccy) + " (payoff " + st.Payoff.ToString("0.00", Util.Inv)
                        + "). Cutting losers sooner or holding winners to target fixes this faster than finding new setups." });

            // ---------------- Revenge trading: entries within 15 min of a losing close, per account
            var rev = new List<Trade>(); var nonRev = new List<Trade>();
            // Revenge detection runs per account login, so a loss on one account never marks a
            // trade on another account as a revenge entry.
            foreach (var g in trades.GroupBy(x => x.Login)) {
                // Open order only decides the order in which trades land in rev and nonRev; the
                // test itself scans the whole account group.
                var byOpen = g.OrderBy(x => x.OpenUtc).ToList();
                // A trade counts as revenge when any trade of the same account closed at a loss in
                // the 15 minutes up to and including its open time. Example: a loss closes at
                // 10:00. A trade opened at 10:12 goes into rev. One opened at 10:16 goes into
                // nonRev, unless another loss closed at or after 10:01.
                for (int i = 0; i < byOpen.Count; i++) {
                    // any losing close in the 15 minutes before this open
                    bool after = g.Any(p => p.CloseUtc <= byOpen[i].OpenUtc
                                         && p.CloseUtc >= byOpen[i].OpenUtc.AddMinutes(-15) && p.Net < 0);
                    (after ? rev : nonRev).Add(byOpen[i]);
                }
            }
            // Both sets need at least MinGroup trades, so a handful of trades cannot produce this
            // finding in either direction.
            if (rev.Count >= MinGroup && nonRev.Count >= MinGroup) {
                // Win rates are percentages of trades with positive net, so breakeven trades count
                // as non-wins in both sets.
                double rw = 100.0 * rev.Count(x => x.Net > 0) / rev.Count, ow = 100.0 * nonRev.Count(x => x.Net > 0) / nonRev.Count;
                double ra = rev.Average(x => x.Net), oa = nonRev.Average(x => x.Net);
                // Reported only when revenge trades average less than the rest and also either win
                // at least 5 percentage points less or lose on average. Example: rw 40 against ow
                // 50 passes because 40 < 45, while rw 48 against ow 50 passes only if ra is
                // negative. The impact is the per-trade gap times the revenge count, which is
                // negative whenever the finding is added.
                if (ra < oa && (rw < ow - 5 || ra < 0))
                    outl.Add(new Insight { Level = "bad", Area = "Discipline", Impact = (ra - oa) * rev.Count,
                        Title = "Revenge trading is costing you",
                        Detail = rev.Count + " trades were opened within 15 minutes of a loss. They win " + Util.Pct(rw) + " of the time vs " + Util.Pct(ow) + " otherwise and average "
                            + M(ra, ccy) + " vs " + M(oa, ccy) + ". Rule to add: after a loss, step away for 15 minutes before the next trade." });
            }

            // ---------------- Overtrading: trades per day vs distribution
            var byDay = trades.GroupBy(x => dayOf(x).Date).Select(g => new { n = g.Count(), pl = g.Sum(x => x.Net) }).ToList();
            // Overtrading needs at least 8 distinct trading days in byDay, which holds each day's
            // trade count and summed net.
            if (byDay.Count >= 8) {
                // Daily trade counts in ascending order, used only to find a typical day.
                var cntSorted = byDay.Select(d => d.n).OrderBy(n => n).ToList();
                // Takes the element at index Count / 2, which is the upper median for an even
                // count, and never less than 1. Example: counts 1,1,2,2,3,3,5,9 give index 4, so
                // med is 3 and a heavy day needs more than 6 trades.
                int med = Math.Max(1, cntSorted[cntSorted.Count / 2]);
                // Heavy days need more than twice the median and also at least 4 trades, so with a
                // median of 1 a day of 3 trades is not heavy.
                var heavy = byDay.Where(d => d.n > med * 2 && d.n >= 4).ToList();
                // This condition is exactly the complement of heavy, so every day lands in one of
                // the two lists.
                var normal = byDay.Where(d => d.n <= med * 2 || d.n < 4).ToList();
                // At least 3 days on each side are needed before the two kinds of day are
                // compared.
                if (heavy.Count >= 3 && normal.Count >= 3) {
                    // Averages each day's per-trade net, so every day weighs the same whatever its
                    // trade count.
                    double ha = heavy.Average(d => d.pl / d.n), na = normal.Average(d => d.pl / d.n);
                    // Flags only when heavy days are worse per trade and also lose in total. The
                    // cap suggested in the detail is twice the median.
                    if (ha < na && heavy.Sum(d => d.pl) < 0)
                        outl.Add(new Insight { Level = "bad", Area = "Discipline", Impact = heavy.Sum(d => d.pl),
                            Title = "Your busy days lose money",
                            Detail = "On " + heavy.Count + " days you took more than " + med * 2 + " trades (double your usual). Those days made "
                                + M(heavy.Sum(d => d.pl), ccy) + " in total. Set a daily trade cap of " + Math.Max(2, med * 2) + " in Goals & Rules." });
                }
            }

            // ---------------- Holding losers too long / cutting winners
            if (st.AvgHoldLoss > 0 && st.AvgHoldWin > 0 && st.AvgHoldLoss > st.AvgHoldWin * 1.5 && st.Losses >= 5)
                outl.Add(new Insight { Level = "warn", Area = "Exits", Impact = -st.AvgLoss * st.Losses * 0.2,
                    Title = "You hold losers longer than winners",
                    Detail = "Losing trades stay open " + Util.Dur(st.AvgHoldLoss) + " on average, winners only " + Util.Dur(st.AvgHoldWin)
                        + ". That is the classic 'hope' pattern. Decide the exit before you enter and let the stop do its job." });

            // ---------------- Instruments
            var byInst = Group.By(trades, x => x.Instrument, risk).Where(g => g.N >= MinGroup).ToList();
            // byInst keeps only instruments with at least MinGroup trades, and picking a best and
            // a worst needs at least two of them.
            if (byInst.Count >= 2) {
                // Best and worst are picked by total net rather than by average, so a heavily
                // traded instrument outranks a small one with the same per-trade result.
                var worst = byInst.OrderBy(g => g.Net).First(); var best = byInst.OrderByDescending(g => g.Net).First();
                // The best market is shown only when it actually made money.
                if (best.Net > 0)
                    outl.Add(new Insight { Level = "good", Area = "Instruments", Impact = best.Net,
                        Title = "Best market: " + best.Key,
                        Detail = best.N + " trades, " + Util.Pct(best.WinRate) + " win rate, profit factor " + best.PF.ToString("0.00", Util.Inv) + ", " + M(best.Net, ccy) + "." });
                // The key comparison stops one instrument from being named both best and worst
                // when the qualifying groups tie on net.
                if (worst.Net < 0 && worst.Key != best.Key)
                    outl.Add(new Insight { Level = "bad", Area = "Instruments", Impact = worst.Net,
                        Title = "Worst market: " + worst.Key,
                        Detail = worst.N + " trades lost " + M(worst.Net, ccy) + " (" + Util.Pct(worst.WinRate) + " win rate). Consider trading it on demo only until it is profitable, or dropping it." });
            }

            // ---------------- Timing: weekday and hour of open
            var byDow = Group.By(trades, x => dayOf(x).DayOfWeek.ToString(), risk).Where(g => g.N >= MinGroup).ToList();
            // Weekday groups use dayOf, so a trade's weekday follows the day it is assigned to. At
            // least three weekdays must qualify.
            if (byDow.Count >= 3) {
                var worstD = byDow.OrderBy(g => g.Net).First();
                // The worst weekday must lose, and its loss must exceed 15 percent of the absolute
                // value of net plus 1. Example: with net 999 the bar is -150, so a weekday at -100
                // is skipped and one at -200 is reported. With net -501 the bar is -75.
                if (worstD.Net < 0 && worstD.Net < -0.15 * Math.Abs(st.Net + 1))
                    outl.Add(new Insight { Level = "warn", Area = "Timing", Impact = worstD.Net,
                        Title = worstD.Key + "s are your worst day",
                        Detail = worstD.N + " trades on " + worstD.Key + "s made " + M(worstD.Net, ccy) + " (" + Util.Pct(worstD.WinRate) + " wins). Try sitting " + worstD.Key + "s out, or halve size on them for a month." });
                // The best weekday is reported independently of the worst one. Its impact is
                // halved, so it ranks below good findings of similar size.
                var bestD = byDow.OrderByDescending(g => g.Net).First();
                if (bestD.Net > 0)
                    outl.Add(new Insight { Level = "good", Area = "Timing", Impact = bestD.Net * 0.5,
                        Title = bestD.Key + "s are your best day",
                        Detail = M(bestD.Net, ccy) + " from " + bestD.N + " trades, profit factor " + bestD.PF.ToString("0.00", Util.Inv) + "." });
            }
            // Sessions come from Sessions.Of applied to the open time in UTC. At least two
            // sessions must each have MinGroup trades.
            var bySess = Group.By(trades, x => Sessions.Of(x.OpenUtc), risk).Where(g => g.N >= MinGroup).ToList();
            if (bySess.Count >= 2) {
                // bs is only used in the detail text, to contrast the losing session with the best
                // one.
                var ws = bySess.OrderBy(g => g.Net).First(); var bs = bySess.OrderByDescending(g => g.Net).First();
                if (ws.Net < 0)
                    outl.Add(new Insight { Level = "warn", Area = "Timing", Impact = ws.Net,
                        Title = "The " + ws.Key + " session loses money",
                        Detail = ws.N + " trades opened in the " + ws.Key + " session made " + M(ws.Net, ccy) + ". Your best session is " + bs.Key + " (" + M(bs.Net, ccy) + ")." });
            }
            // Hour keys are the hour of hub.Disp(x), formatted with two digits such as 09 for the
            // title. The list is sorted ascending by net, so index 0 is the worst hour.
            var byHour = Group.By(trades, x => hub.Disp(x).Hour.ToString("00", Util.Inv), risk).Where(g => g.N >= MinGroup).OrderBy(g => g.Net).ToList();
            // Needs at least four qualifying hours and a losing worst hour. The impact is scaled
            // by 0.7.
            if (byHour.Count >= 4 && byHour[0].Net < 0)
                outl.Add(new Insight { Level = "warn", Area = "Timing", Impact = byHour[0].Net * 0.7,
                    Title = "Worst hour: " + byHour[0].Key + ":00",
                    Detail = "Trades closed between " + byHour[0].Key + ":00 and " + byHour[0].Key + ":59 made " + M(byHour[0].Net, ccy) + " over " + byHour[0].N + " trades." });

            // ---------------- Direction bias
            var bySide = Group.By(trades, x => x.SideText, risk).Where(g => g.N >= MinGroup).ToList();
            // Needs exactly two qualifying sides, each with at least MinGroup trades.
            if (bySide.Count == 2) {
                var wsd = bySide.OrderBy(g => g.Net).First(); var bsd = bySide.OrderByDescending(g => g.Net).First();
                // Reported only when one side loses and the other side wins. Keys are compared
                // with "BUY"; any other key is worded as shorts or sells.
                if (wsd.Net < 0 && bsd.Net > 0) outl.Add(new Insight { Level = "warn", Area = "Direction", Impact = wsd.Net,
                    Title = "You lose on " + (wsd.Key == "BUY" ? "longs" : "shorts"),
                    Detail = (wsd.Key == "BUY" ? "Buys" : "Sells") + " made " + M(wsd.Net, ccy) + " while " + (bsd.Key == "BUY" ? "buys" : "sells") + " made " + M(bsd.Net, ccy) + ". Check whether you are fighting the trend on that side." });
            }

            // ---------------- Revenge sizing: next-trade lots after a loss vs after a win
            var aftL = new List<double>(); var aftW = new List<double>();
            // Revenge sizing is also counted per account, with trades taken in open order.
            foreach (var g in trades.GroupBy(x => x.Login)) {
                var byOpen = g.OrderBy(x => x.OpenUtc).ToList();
                // Each trade after the first goes into aftL when the trade opened just before it
                // lost, and into aftW otherwise. A breakeven previous trade therefore counts as
                // after a win.
                for (int i = 1; i < byOpen.Count; i++) (byOpen[i - 1].Net < 0 ? aftL : aftW).Add(byOpen[i].Lots);
            }
            // Flags when average lots after losses exceed 1.25 times the average after wins, with
            // at least five trades in each list. Example: 1.0 against 0.7 is flagged because 0.7 *
            // 1.25 = 0.875; 0.85 against 0.7 is not.
            if (aftL.Count >= 5 && aftW.Count >= 5 && aftL.Average() > aftW.Average() * 1.25)
                outl.Add(new Insight { Level = "bad", Area = "Risk", Impact = -st.AvgLoss * 2,
                    Title = "You size up after losses",
                    Detail = "Average size after a loss is " + aftL.Average().ToString("0.00", Util.Inv) + " lots vs " + aftW.Average().ToString("0.00", Util.Inv) + " after a win. Trying to win it back is how accounts blow up. Keep the size fixed." });

            // ---------------- Stop loss discipline
            double slPct = 100.0 * st.WithSL / st.N;
            // slPct is the share of trades that Stats counted as having a stop loss. The finding
            // appears below 80 percent and becomes bad below 40 percent.
            if (slPct < 80) {
                // The trades without a stop are taken from the same trade list, using HasSL.
                var noSl = trades.Where(x => !x.HasSL).ToList();
                // Impact is 30 percent of the summed net of losing no-stop trades, held at zero or
                // below by Math.Min. Example: no-stop losses of -120 and -80 give an impact of
                // -60.
                outl.Add(new Insight { Level = slPct < 40 ? "bad" : "warn", Area = "Risk", Impact = Math.Min(0, noSl.Where(x => x.Net < 0).Sum(x => x.Net)) * 0.3,
                    Title = Util.Pct(100 - slPct) + " of trades had no stop loss",
                    Detail = noSl.Count + " trades were opened without a stop. Their worst loss was " + M(noSl.Count > 0 ? noSl.Min(x => x.Net) : 0, ccy) + ". A stop on every trade also lets the journal work out R multiples for you." });
            }

            // ---------------- Big losses dominate
            var losers = trades.Where(x => x.Net < 0).OrderBy(x => x.Net).ToList();
            // Needs at least 10 losing trades, which are sorted biggest loss first.
            if (losers.Count >= 10) {
                // k is the worst tenth of losers, rounded down but at least one; 25 losers give k
                // = 2.
                int k = Math.Max(1, losers.Count / 10);
                // Both sums are negative, so their ratio is a positive share of total losses.
                double topLoss = losers.Take(k).Sum(x => x.Net), totalLoss = losers.Sum(x => x.Net);
                // Example: topLoss -700 out of totalLoss -1500 is a share of about 0.47, above the
                // 0.35 bar, so the finding is reported with an impact of -350.
                if (topLoss / totalLoss > 0.35)
                    outl.Add(new Insight { Level = "bad", Area = "Risk", Impact = topLoss * 0.5,
                        Title = "A few big losses do most of the damage",
                        Detail = "Your worst " + k + " trades (" + Util.Pct(100.0 * k / losers.Count) + " of losers) caused " + Util.Pct(100.0 * topLoss / totalLoss) + " of all losses (" + M(topLoss, ccy) + "). Capping each loss at your normal size would change the whole picture." });
            }

            // ---------------- Losing streak: trades taken after 3+ losses in a row
            var afterStreak = new List<Trade>();
            // Streaks are counted per account, with trades in close order.
            foreach (var g in trades.GroupBy(x => x.Login)) {
                var byC = g.OrderBy(x => x.CloseUtc).ToList();
                // run is the number of consecutive losses immediately before the current trade.
                int run = 0;
                for (int i = 0; i < byC.Count; i++) {
                    // The test comes before run is updated, so a trade joins afterStreak when the
                    // three or more trades before it all lost. Example: L L L W adds the W, and L
                    // L L L L adds the fourth and fifth trades.
                    if (run >= 3) afterStreak.Add(byC[i]);
                    // Any trade with a net of zero or more resets the run.
                    run = byC[i].Net < 0 ? run + 1 : 0;
                }
            }
            // Needs MinGroup post-streak trades. Their average must be below the overall
            // expectancy and their sum must be negative.
            if (afterStreak.Count >= MinGroup) {
                double a = afterStreak.Average(x => x.Net);
                if (a < st.Expectancy && afterStreak.Sum(x => x.Net) < 0)
                    outl.Add(new Insight { Level = "warn", Area = "Discipline", Impact = afterStreak.Sum(x => x.Net),
                        Title = "Trades after 3 losses in a row lose",
                        Detail = afterStreak.Count + " trades taken after a 3-loss streak made " + M(afterStreak.Sum(x => x.Net), ccy) + ". Make 3 losses in a row your stop-for-the-day signal." });
            }

            // ---------------- Journal-driven insights (if the trader has tagged trades)
            var followed = trades.Where(x => x.J != null && x.J.FollowedPlan == "Yes").ToList();
            // 'Partly' counts as breaking the plan. Any other FollowedPlan value, and any trade
            // without journal data, is left out of both lists.
            var broke = trades.Where(x => x.J != null && (x.J.FollowedPlan == "No" || x.J.FollowedPlan == "Partly")).ToList();
            // Level is bad when plan-breaking trades average less than plan-following ones, and
            // info otherwise. The impact is the per-trade gap times the number of plan-breaking
            // trades.
            if (followed.Count >= 3 && broke.Count >= 3) {
                outl.Add(new Insight { Level = broke.Average(x => x.Net) < followed.Average(x => x.Net) ? "bad" : "info", Area = "Journal",
                    Title = "Following your plan is worth " + M(followed.Average(x => x.Net) - broke.Average(x => x.Net), ccy) + " a trade",
                    Impact = (broke.Average(x => x.Net) - followed.Average(x => x.Net)) * broke.Count,
                    Detail = "Trades where you followed the plan average " + M(followed.Average(x => x.Net), ccy) + " (" + followed.Count + " trades). When you did not: " + M(broke.Average(x => x.Net), ccy) + " (" + broke.Count + " trades)." });
            }

            // The selector gives each trade its list of emotion tags, or an empty array when it
            // has no journal, and the "(none)" group is dropped. Groups need 3 trades and are
            // sorted by average net, so index 0 is the worst state and the last entry is the best.
            var byEmo = Group.By(trades, x => x.J == null ? new string[0] : (IEnumerable<string>)x.J.EmotionsBefore, risk).Where(g => g.N >= 3 && g.Key != "(none)").OrderBy(g => g.Avg).ToList();
            // Reported when at least two states qualify and the worst one lost money overall.
            if (byEmo.Count >= 2 && byEmo[0].Net < 0)
                outl.Add(new Insight { Level = "bad", Area = "Psychology", Impact = byEmo[0].Net,
                    Title = "Trading while '" + byEmo[0].Key + "' costs you",
                    Detail = byEmo[0].N + " trades tagged '" + byEmo[0].Key + "' before entry made " + M(byEmo[0].Net, ccy) + ". Best state: '" + byEmo[byEmo.Count - 1].Key + "' (" + M(byEmo[byEmo.Count - 1].Avg, ccy) + " per trade)." });

            // Mistake groups need only 2 trades and are sorted by total net, so the costliest
            // mistake comes first.
            var byMistake = Group.By(trades, x => x.J == null ? new string[0] : (IEnumerable<string>)x.J.Mistakes, risk).Where(g => g.N >= 2 && g.Key != "(none)").OrderBy(g => g.Net).ToList();
            // The second mistake is named in the detail only when one exists.
            if (byMistake.Count > 0 && byMistake[0].Net < 0)
                outl.Add(new Insight { Level = "bad", Area = "Mistakes", Impact = byMistake[0].Net,
                    Title = "Most expensive mistake: " + byMistake[0].Key,
                    Detail = "Logged on " + byMistake[0].N + " trades, costing " + M(byMistake[0].Net, ccy) + ". " + (byMistake.Count > 1 ? "Next: " + byMistake[1].Key + " (" + M(byMistake[1].Net, ccy) + ")." : "") });

            // Trades without a journal get an empty setup. Groups need MinGroup trades, exclude
            // "(none)" and are sorted by average net, best first.
            var bySetup = Group.By(trades, x => x.J == null ? "" : x.J.Setup, risk).Where(g => g.N >= MinGroup && g.Key != "(none)").OrderByDescending(g => g.Avg).ToList();
            if (bySetup.Count >= 2) {
                // The best setup is added whenever two setups qualify.
                outl.Add(new Insight { Level = "good", Area = "Setups", Impact = bySetup[0].Net,
                    Title = "Best setup: " + bySetup[0].Key,
                    Detail = M(bySetup[0].Avg, ccy) + " per trade over " + bySetup[0].N + " trades (" + Util.Pct(bySetup[0].WinRate) + " wins). Do more of this." });
                // The last entry has the lowest average and is reported only if its total net is
                // negative.
                var worstSetup = bySetup[bySetup.Count - 1];
                if (worstSetup.Net < 0)
                    outl.Add(new Insight { Level = "bad", Area = "Setups", Impact = worstSetup.Net,
                        Title = "Drop or fix: " + worstSetup.Key,
                        Detail = worstSetup.N + " trades, " + M(worstSetup.Net, ccy) + " total. Stop trading it live until you can show it works." });
            }

            // ---------------- Execution: exits seen on chart (MFE/MAE)
            var exitEffs = trades.Where(x => x.Net > 0 && !double.IsNaN(x.ExitEfficiency)).Select(x => x.ExitEfficiency).ToList();
            // Exit efficiency is averaged over winning trades that have a value, with NaN marking
            // none. With at least MinGroup such trades and an average below 0.45 the finding is
            // added, with an impact of a fifth of gross wins.
            if (exitEffs.Count >= MinGroup && exitEffs.Average() < 0.45)
                outl.Add(new Insight { Level = "warn", Area = "Exits", Impact = st.GrossWin * 0.2,
                    Title = "You exit winners early",
                    Detail = "On winning trades you kept only " + Util.Pct(exitEffs.Average() * 100) + " of the best open profit (MFE). A trailing stop or a partial close at target could add a lot." });

            // Selects losers whose favourable excursion reached at least the distance from entry
            // to stop, compared in the same price units. Example: open 1.1000 and SL 1.0950 give a
            // distance of 0.0050, so an MFE of 0.0060 qualifies. Trades without a stop are
            // excluded because no such distance exists.
            var givenBack = trades.Where(x => x.Net < 0 && x.MFE > 0 && x.HasSL && x.MFE >= Math.Abs(x.OpenPrice - x.SL)).ToList();
            // At least three such trades are needed, and the impact is their summed net.
            if (givenBack.Count >= 3)
                outl.Add(new Insight { Level = "warn", Area = "Exits", Impact = givenBack.Sum(x => x.Net),
                    Title = givenBack.Count + " losers were 1R in profit first",
                    Detail = "These trades went at least 1R your way and still closed as losses (" + M(givenBack.Sum(x => x.Net), ccy) + "). A move-to-break-even rule at +1R would have saved most of that." });

            // ---------------- Costs
            double costs = -(st.Commission + st.Swap), gross = st.GrossWin + st.GrossLoss;
            // costs is the negated sum of commission and swap, positive when they were charges
            // overall; gross adds GrossWin and GrossLoss as Stats reports them. Example: costs of
            // 150 over a gross of 1000 is 15 percent, above the 12 percent bar.
            if (gross > 0 && costs > 0 && costs / gross > 0.12)
                outl.Add(new Insight { Level = "warn", Area = "Costs", Impact = -costs,
                    Title = "Costs eat " + Util.Pct(100 * costs / gross) + " of your turnover",
                    Detail = "Commission and swap came to " + M(-costs, ccy) + ". Fewer, larger-target trades or a cheaper account type would help." });

            // ---------------- Prop firm consistency: one day is too much of the profit
            if (st.Net > 0 && st.BestDayShare > 40 && st.TradingDays >= 3)
                outl.Add(new Insight { Level = "warn", Area = "Prop firm", Impact = -st.BestDay * 0.2,
                    Title = "Best day is " + Util.Pct(st.BestDayShare) + " of your profit",
                    Detail = "Some prop firms have a consistency rule that limits how much of the profit can come from one day. Check yours - spreading the gains over more days keeps you safe." });

            // ---------------- Mood from the daily diary, if the trader keeps one
            var dayMood = hub.S.Diary.Values.Where(d => d.Mood > 0 || d.Sleep > 0).ToList();
            // Diary days with a mood or sleep value are read from the whole diary, not only the
            // current selection. At least MinGroup such days are needed.
            if (dayMood.Count >= MinGroup) {
                // Net per trading day, keyed by dayOf's date. A diary day counts only if its Date
                // equals one of these keys exactly.
                var plByDay = trades.GroupBy(x => dayOf(x).Date).ToDictionary(g => g.Key, g => g.Sum(x => x.Net));
                // Short sleep means more than 0 and under 6 hours; a value of zero means not
                // recorded and is left out.
                var shortSleep = dayMood.Where(d => d.Sleep > 0 && d.Sleep < 6 && plByDay.ContainsKey(d.Date)).Select(d => plByDay[d.Date]).ToList();
                // Six hours or more counts as rested.
                var okSleep = dayMood.Where(d => d.Sleep >= 6 && plByDay.ContainsKey(d.Date)).Select(d => plByDay[d.Date]).ToList();
                // Both sleep lists need two days each, and short-sleep days must average lower.
                // The impact is the per-day gap times the number of short-sleep days.
                if (shortSleep.Count >= 2 && okSleep.Count >= 2 && shortSleep.Average() < okSleep.Average())
                    outl.Add(new Insight { Level = "warn", Area = "Psychology", Impact = (shortSleep.Average() - okSleep.Average()) * shortSleep.Count,
                        Title = "Short sleep, worse results",
                        Detail = "Days after less than 6 hours of sleep average " + M(shortSleep.Average(), ccy) + " vs " + M(okSleep.Average(), ccy) + " on rested days." });
                // Mood 1 or 2 counts as low, and a mood of 3 belongs to neither list.
                var lowMood = dayMood.Where(d => d.Mood > 0 && d.Mood <= 2 && plByDay.ContainsKey(d.Date)).Select(d => plByDay[d.Date]).ToList();
                var goodMood = dayMood.Where(d => d.Mood >= 4 && plByDay.ContainsKey(d.Date)).Select(d => plByDay[d.Date]).ToList();
                // Same rule as for sleep: two days in each list, low days averaging worse, and an
                // impact equal to the gap times the number of low-mood days.
                if (lowMood.Count >= 2 && goodMood.Count >= 2 && lowMood.Average() < goodMood.Average())
                    outl.Add(new Insight { Level = "warn", Area = "Psychology", Impact = (lowMood.Average() - goodMood.Average()) * lowMood.Count,
                        Title = "Low-mood days cost you",
                        Detail = "When you rated your mood 1-2 the day averaged " + M(lowMood.Average(), ccy) + "; on 4-5 days it was " + M(goodMood.Average(), ccy) + ". On a bad day, trade smaller or not at all." });
            }

            // ---------------- Journal coverage
            int journaled = trades.Count(x => x.Journaled);
            // Share of trades marked Journaled; trades.Count is at least 10 at this point.
            double jpct = 100.0 * journaled / trades.Count;
            // Below 60 percent an info finding is added with a fixed impact of -1, since journal
            // coverage has no money value.
            if (jpct < 60)
                outl.Add(new Insight { Level = "info", Area = "Journal", Impact = -1,
                    Title = "Only " + Util.Pct(jpct) + " of trades are journaled",
                    Detail = "The more trades you tag with a setup, emotion and mistakes, the sharper these insights get. Use 'Journal now' on the Dashboard to work through them quickly." });

            // ---------------- Goals & rules the trader has set
            double maxTrades = hub.S.Settings.Num("maxTrades", 0);
            // Num reads a numeric setting with 0 as the fallback, and a value of 0 turns that goal
            // check off.
            double dayLoss = hub.S.Settings.Num("dayLoss", 0);
            if (maxTrades > 0) {
                // Reuses byDay from the overtrading check, so days are the ones assigned by dayOf.
                var busy = byDay.Where(d => d.n > maxTrades).ToList();
                // Impact is the total net of the days over the cap, held at zero or below, so busy
                // days that made money in total give an impact of 0.
                if (busy.Count > 0)
                    outl.Add(new Insight { Level = "bad", Area = "Goals", Impact = Math.Min(0, busy.Sum(d => d.pl)),
                        Title = "Trade cap broken on " + busy.Count + " day" + (busy.Count > 1 ? "s" : ""),
                        Detail = "Your cap is " + maxTrades + " trades a day. Those days made " + M(busy.Sum(d => d.pl), ccy) + "." });
            }
            if (dayLoss > 0) {
                // Selects days whose net is at or below the negative limit, so with a limit of 200
                // a day at exactly -200 is caught.
                var bad = byDay.Where(d => d.pl <= -dayLoss).ToList();
                // Impact sums only the loss beyond the limit: with a limit of 200, a -350 day adds
                // -150 and a -200 day adds nothing.
                if (bad.Count > 0)
                    outl.Add(new Insight { Level = "bad", Area = "Goals", Impact = bad.Sum(d => d.pl + dayLoss),
                        Title = "Daily loss limit hit on " + bad.Count + " day" + (bad.Count > 1 ? "s" : ""),
                        Detail = "Your limit is " + M(-dayLoss, ccy) + ". Worst day was " + M(bad.Min(d => d.pl), ccy) + "." });
            }

            // ---------------- Consistency (good news)
            if (st.TradingDays >= 10 && st.GreenDays > st.RedDays * 1.5)
                outl.Add(new Insight { Level = "good", Area = "Consistency", Impact = st.Net * 0.3,
                    Title = st.GreenDays + " green days vs " + st.RedDays + " red",
                    Detail = "That consistency is exactly what prop firms and investors look for. Average day " + M(st.AvgDay, ccy) + "." });

            // Sort order is bad, then warn, then good, then anything else such as info, and within
            // a level by absolute impact, largest first. Example: two bad findings at -500 and -80
            // list the -500 one first. The consistency check just above only adds good news: at
            // least 10 trading days and more than 1.5 green days per red day.
            return outl.OrderBy(i => i.Level == "bad" ? 0 : i.Level == "warn" ? 1 : i.Level == "good" ? 2 : 3).ThenBy(i => -Math.Abs(i.Impact)).ToList();
        }

        // One short paragraph from the strongest findings.
        public static string Summary(List<Insight> ins, Stats st) {
            // Builds the one-paragraph summary from the stats and an insight list in Analyse's
            // order. With no closed trades it returns a fixed prompt to add data instead.
            if (st.N == 0) return "No closed trades in this view yet. Attach the GALBENO Trade Journal EA to a chart (Terminals page), or add a trade by hand.";
            var sb = new StringBuilder();
            sb.Append(st.N).Append(" trades, ").Append(Util.Pct(st.WinRate)).Append(" wins, profit factor ")
              .Append(st.PF.ToString("0.00", Util.Inv)).Append(". ");
            // Because the list is sorted, the first bad finding is the largest-impact bad one.
            // When there is none, the first warning is used instead.
            var bad = ins.FirstOrDefault(i => i.Level == "bad") ?? ins.FirstOrDefault(i => i.Level == "warn");
            var good = ins.FirstOrDefault(i => i.Level == "good");
            // The strength goes before the fix, and either part is left out when no matching
            // finding exists, as with the single not-enough-trades finding.
            if (good != null) sb.Append("Strength: ").Append(good.Title).Append(". ");
            if (bad != null) sb.Append("Fix first: ").Append(bad.Title).Append(".");
            return sb.ToString();
        }

        // ---------------------------------------------------------------
        // Quote of the day: rotates deterministically through the bank.
        public static readonly string[][] Quotes = new[] {
            new[] { "Plan the trade, then trade the plan.", "Trading proverb" },
            new[] { "The goal is not to be right. The goal is to make money when you are right and lose little when you are wrong.", "GALBENO Technical Solutions" },
            new[] { "Your stop loss is the price of finding out. Pay it without arguing.", "GALBENO Technical Solutions" },
            new[] { "Protect the account first. Profits come from still being here.", "GALBENO Technical Solutions" },
            new[] { "A losing trade is not a mistake. Breaking your rules is.", "GALBENO Technical Solutions" },
            new[] { "The market rewards patience and punishes boredom.", "GALBENO Technical Solutions" },
            new[] { "Fewer trades, better trades.", "GALBENO Technical Solutions" },
            new[] { "You cannot control the outcome. You can control the risk.", "GALBENO Technical Solutions" },
            new[] { "If it is not in the plan, it is not a trade.", "GALBENO Technical Solutions" },
            new[] { "Small losses are the cost of doing business. Big losses are the cost of ego.", "GALBENO Technical Solutions" },
            new[] { "Consistency beats intensity.", "GALBENO Technical Solutions" },
            new[] { "Trade what you see, not what you hope.", "GALBENO Technical Solutions" },
            new[] { "Every A+ setup you skip because of fear is paid for by the C setup you take because of greed.", "GALBENO Technical Solutions" },
            new[] { "Revenge trading is paying the market twice for the same lesson.", "GALBENO Technical Solutions" },
            new[] { "The best trade today might be no trade.", "GALBENO Technical Solutions" },
            new[] { "Cut losers fast. Let winners breathe.", "GALBENO Technical Solutions" },
            new[] { "Risk the same, think in R, sleep at night.", "GALBENO Technical Solutions" },
            new[] { "A journal turns a bad day into a lesson instead of a habit.", "GALBENO Technical Solutions" },
            new[] { "Process over profit. The profit follows the process.", "GALBENO Technical Solutions" },
            new[] { "You do not need to catch every move. You need to catch your move.", "GALBENO Technical Solutions" },
            new[] { "Discipline is choosing what you want most over what you want now.", "GALBENO Technical Solutions" },
            new[] { "The chart does not know your position. Stop taking it personally.", "GALBENO Technical Solutions" },
            new[] { "Hope is not a strategy.", "Trading proverb" },
            new[] { "Missing a trade costs nothing. Forcing one costs money.", "GALBENO Technical Solutions" },
            new[] { "When in doubt, stay out.", "Trading proverb" },
            new[] { "Your edge only shows up over many trades. Judge the process, not one result.", "GALBENO Technical Solutions" },
            new[] { "Size kills. Keep it small enough to think clearly.", "GALBENO Technical Solutions" },
            new[] { "The trend is your friend until the end.", "Trading proverb" },
            new[] { "Prepare like a professional. Execute like a machine. Review like a scientist.", "GALBENO Technical Solutions" },
            new[] { "Do not move your stop to avoid being wrong. Move your mind to accept it.", "GALBENO Technical Solutions" },
            new[] { "Win the day by following the rules, whatever the P/L says.", "GALBENO Technical Solutions" },
            new[] { "Drawdowns are part of trading. Blow-ups are optional.", "GALBENO Technical Solutions" },
            new[] { "The market will be open tomorrow. Make sure your account is too.", "GALBENO Technical Solutions" },
            new[] { "A great trader is a great risk manager first.", "GALBENO Technical Solutions" },
            new[] { "Be fearful of big size, not of small losses.", "GALBENO Technical Solutions" },
            new[] { "Boredom is a signal to step away, not to click.", "GALBENO Technical Solutions" },
            new[] { "Data beats feelings. Check the journal before you change the strategy.", "GALBENO Technical Solutions" },
            new[] { "Take profits like a pro, take losses like a pro. Same calm both ways.", "GALBENO Technical Solutions" },
            new[] { "Your worst enemy is the trade you take to feel better.", "GALBENO Technical Solutions" },
            new[] { "Aim for a good process today. A good year is just many good days.", "GALBENO Technical Solutions" },
            new[] { "The money is made in the waiting.", "GALBENO Technical Solutions" },
            new[] { "Know your exit before you enter.", "Trading proverb" },
            new[] { "One trade will not make you. One trade can break you.", "GALBENO Technical Solutions" },
            new[] { "Simple systems, followed every time, beat clever systems followed sometimes.", "GALBENO Technical Solutions" },
            new[] { "Measure what you do and you will improve what you do.", "GALBENO Technical Solutions" },
            new[] { "You are paid to wait for your setup, not to trade all day.", "GALBENO Technical Solutions" },
            new[] { "Stop counting money mid-trade. Count R after it.", "GALBENO Technical Solutions" },
            new[] { "A red day that followed the plan is a good day.", "GALBENO Technical Solutions" },
            new[] { "A green day that broke the plan is a warning.", "GALBENO Technical Solutions" },
            new[] { "Calm mind, clear chart, small risk.", "GALBENO Technical Solutions" },
            new[] { "Expect losses. Plan for them. Then they cannot hurt you.", "GALBENO Technical Solutions" },
            new[] { "Do the boring things well: risk, routine, review.", "GALBENO Technical Solutions" },
            new[] { "Your strategy is only as good as your worst day of discipline.", "GALBENO Technical Solutions" },
            new[] { "Patience is a position.", "Trading proverb" },
            new[] { "Never add to a loser.", "Trading proverb" },
            new[] { "Let the setup come to you.", "GALBENO Technical Solutions" },
            new[] { "Trading is a business. Keep the books.", "GALBENO Technical Solutions" },
            new[] { "Results lag habits. Fix the habits.", "GALBENO Technical Solutions" },
            new[] { "You will never control the market. Control yourself and you control your results.", "GALBENO Technical Solutions" },
            new[] { "The stop loss is your friend who tells you the truth early.", "GALBENO Technical Solutions" },
            new[] { "Greed asks for more. Discipline asks if it fits the plan.", "GALBENO Technical Solutions" },
            new[] { "Protect your mental capital as much as your trading capital.", "GALBENO Technical Solutions" },
            new[] { "Review your losers to learn. Review your winners to repeat.", "GALBENO Technical Solutions" },
            new[] { "Good traders lose often. They just lose small.", "GALBENO Technical Solutions" },
            new[] { "Every rule you keep is a vote for the trader you want to be.", "GALBENO Technical Solutions" },
            new[] { "If you would not take the trade with double size, you should not take it at all.", "GALBENO Technical Solutions" },
            new[] { "A target hit is a decision made, not a fortune told.", "GALBENO Technical Solutions" },
            new[] { "Do not trade to be busy. Trade to be paid.", "GALBENO Technical Solutions" },
            new[] { "Your edge is a small advantage repeated many times.", "GALBENO Technical Solutions" },
            new[] { "The best traders are bored most of the day.", "GALBENO Technical Solutions" },
            new[] { "Write it down. Memory flatters; the journal does not.", "GALBENO Technical Solutions" },
            new[] { "Know the numbers: win rate, payoff, drawdown. Then you know the game.", "GALBENO Technical Solutions" },
            new[] { "Protect the downside and the upside takes care of itself.", "Trading proverb" },
            new[] { "Good risk management turns a coin toss into a business.", "GALBENO Technical Solutions" },
            new[] { "Slow down. The best entries are rarely rushed.", "GALBENO Technical Solutions" },
            new[] { "When you feel you must trade, that is the moment not to.", "GALBENO Technical Solutions" },
            new[] { "Stick to your size on win streaks too. Overconfidence costs as much as fear.", "GALBENO Technical Solutions" },
            new[] { "There is nothing new in Wall Street. Whatever happens today has happened before.", "Jesse Livermore (1923)" },
            new[] { "The market does not beat them. They beat themselves.", "Jesse Livermore (1923)" },
            new[] { "Victorious warriors win first and then go to war.", "Sun Tzu" },
            new[] { "In the midst of chaos, there is also opportunity.", "Sun Tzu" },
            new[] { "He will win who knows when to fight and when not to fight.", "Sun Tzu" },
            new[] { "Well begun is half done.", "Aristotle" },
            new[] { "Luck is what happens when preparation meets opportunity.", "Seneca" },
            new[] { "We suffer more often in imagination than in reality.", "Seneca" },
            new[] { "You have power over your mind, not outside events. Realise this and you will find strength.", "Marcus Aurelius" },
            new[] { "If you fail to plan, you are planning to fail.", "Benjamin Franklin" },
            new[] { "An investment in knowledge pays the best interest.", "Benjamin Franklin" },
            new[] { "We are what we repeatedly do. Excellence, then, is not an act but a habit.", "Will Durant on Aristotle" },
            new[] { "The secret of getting ahead is getting started.", "Proverb" },
            new[] { "A smooth sea never made a skilled sailor.", "Proverb" },
            new[] { "Slow and steady wins the race.", "Aesop" },
            new[] { "It does not matter how slowly you go as long as you do not stop.", "Proverb" },
            new[] { "Prepare for the worst, trade for the best, accept what comes.", "GALBENO Technical Solutions" },
            new[] { "Your first loss is your best loss.", "Trading proverb" },
            new[] { "The market can stay irrational longer than your stop can stay wide.", "GALBENO Technical Solutions" },
            new[] { "Do not marry a position.", "Trading proverb" },
            new[] { "Bulls make money, bears make money, pigs get slaughtered.", "Trading proverb" },
            new[] { "Buy the rumour, sell the news.", "Trading proverb" },
            new[] { "Volume and price tell the story. Your feelings are just noise.", "GALBENO Technical Solutions" },
            new[] { "Trade less, review more.", "GALBENO Technical Solutions" },
            new[] { "The plan protects you from yourself.", "GALBENO Technical Solutions" },
            new[] { "The best risk/reward is the one you actually follow.", "GALBENO Technical Solutions" },
            new[] { "Strong routines make strong traders.", "GALBENO Technical Solutions" },
            new[] { "A trading day starts with a plan and ends with a journal entry.", "GALBENO Technical Solutions" },
            new[] { "Celebrate discipline, not luck.", "GALBENO Technical Solutions" },
            new[] { "Get small, get calm, get clear.", "GALBENO Technical Solutions" },
            new[] { "Uncertainty is the job. Risk control is the answer.", "GALBENO Technical Solutions" },
            new[] { "Wait for price to come to your level. Do not chase it to theirs.", "GALBENO Technical Solutions" },
            new[] { "Your journal is the cheapest trading coach you will ever have.", "GALBENO Technical Solutions" },
            new[] { "The edge is in the details you write down.", "GALBENO Technical Solutions" },
            new[] { "A good loss is one you took exactly as planned.", "GALBENO Technical Solutions" },
            new[] { "Stay humble or the market will do it for you.", "Trading proverb" },
            new[] { "Focus on the next trade, not the last one.", "GALBENO Technical Solutions" },
            new[] { "You do not rise to the level of your goals; you fall to the level of your rules.", "GALBENO Technical Solutions" },
            new[] { "Compounding needs one thing above all: no big losses.", "GALBENO Technical Solutions" },
            new[] { "Good entries feel early. Bad entries feel urgent.", "GALBENO Technical Solutions" },
            new[] { "Track it, learn from it, grow from it.", "GALBENO Technical Solutions" },
            new[] { "Today's journal entry is tomorrow's edge.", "GALBENO Technical Solutions" },
        };

        /// <summary>
        /// Counts whole days from a fixed reference date to day's date, so the time of day is
        /// ignored. Every call on the same date returns the same pair of text and attribution.
        /// </summary>
        public static string[] QuoteOfDay(DateTime day) {
            // In C# the remainder keeps the sign of the dividend, so dates before the reference
            // give a negative index.
            int i = (int)((day.Date - new DateTime(2024, 1, 1)).TotalDays % Quotes.Length);
            // Shifts a negative remainder into range: a date 5 days before the reference gives -5,
            // which becomes Quotes.Length - 5.
            if (i < 0) i += Quotes.Length;
            return Quotes[i];
        }

        // ---------------------------------------------------------------
        // Context text describing the trader's journal for the chat.
        public static string Context(List<Trade> sel, DataHub hub, Func<Trade, DateTime> dayOf, List<Insight> ins) {
            // Builds the plain-text journal description for the chat from the same closed,
            // close-ordered trades and the same Stats call as Analyse, plus the findings list
            // passed in.
            var trades = sel.Where(x => x.Closed).OrderBy(x => x.CloseUtc).ToList();
            var st = Stats.Compute(trades, dayOf, hub.StartFor(trades), risk: hub.S.Settings.DefaultRisk);
            var sb = new StringBuilder();
            sb.Append("Trader's journal summary (GALBENO Trade Journal).\n");
            // Money values are rounded to two decimals before Util.F formats them.
            sb.Append("Trades: ").Append(st.N).Append(", net P/L ").Append(Util.F(Math.Round(st.Net, 2))).Append(", win rate ").Append(Util.Pct(st.WinRate))
              .Append(", profit factor ").Append(st.PF.ToString("0.00", Util.Inv)).Append(", expectancy ").Append(Util.F(Math.Round(st.Expectancy, 2)))
              .Append(", avg win ").Append(Util.F(Math.Round(st.AvgWin, 2))).Append(", avg loss ").Append(Util.F(Math.Round(st.AvgLoss, 2)))
              .Append(", max drawdown ").Append(Util.F(Math.Round(st.MaxDD, 2))).Append(" (").Append(Util.Pct(st.MaxDDPct)).Append("), Sharpe ").Append(st.Sharpe.ToString("0.00", Util.Inv))
              .Append(", avg hold win ").Append(Util.Dur(st.AvgHoldWin)).Append(" loss ").Append(Util.Dur(st.AvgHoldLoss))
              .Append(", avg R ").Append(st.AvgR.ToString("0.00", Util.Inv)).Append(".\n");
            // The period line is skipped when there are no closed trades. The first and last dates
            // come from close order mapped through dayOf.
            if (trades.Count > 0) sb.Append("Period: ").Append(dayOf(trades[0]).ToString("yyyy-MM-dd", Util.Inv)).Append(" to ")
                .Append(dayOf(trades[trades.Count - 1]).ToString("yyyy-MM-dd", Util.Inv)).Append(".\n");

            sb.Append("By instrument: ");
            // Only the eight most-traded instruments are listed. These groupings pass no risk
            // value and apply no minimum size.
            foreach (var g in Group.By(trades, x => x.Instrument).OrderByDescending(g => g.N).Take(8))
                sb.Append(g.Key).Append(" n=").Append(g.N).Append(" net=").Append(Util.F(Math.Round(g.Net, 2))).Append(" win=").Append(Util.Pct(g.WinRate)).Append("; ");
            sb.Append("\nBy weekday: ");
            // Every weekday and session present is listed, whatever its trade count.
            foreach (var g in Group.By(trades, x => dayOf(x).DayOfWeek.ToString()))
                sb.Append(g.Key).Append(" n=").Append(g.N).Append(" net=").Append(Util.F(Math.Round(g.Net, 2))).Append("; ");
            sb.Append("\nBy session: ");
            foreach (var g in Group.By(trades, x => Sessions.Of(x.OpenUtc)))
                sb.Append(g.Key).Append(" n=").Append(g.N).Append(" net=").Append(Util.F(Math.Round(g.Net, 2))).Append("; ");

            sb.Append("\nBy setup: ");
            // The setup, mistake and emotion lists all drop the "(none)" group.
            foreach (var g in Group.By(trades, x => x.J == null ? "" : x.J.Setup).Where(g => g.Key != "(none)"))
                sb.Append(g.Key).Append(" n=").Append(g.N).Append(" net=").Append(Util.F(Math.Round(g.Net, 2))).Append("; ");
            sb.Append("\nMistakes logged: ");
            foreach (var g in Group.By(trades, x => x.J == null ? new string[0] : (IEnumerable<string>)x.J.Mistakes).Where(g => g.Key != "(none)"))
                sb.Append(g.Key).Append(" n=").Append(g.N).Append(" net=").Append(Util.F(Math.Round(g.Net, 2))).Append("; ");
            sb.Append("\nEmotions before entry: ");
            foreach (var g in Group.By(trades, x => x.J == null ? new string[0] : (IEnumerable<string>)x.J.EmotionsBefore).Where(g => g.Key != "(none)"))
                sb.Append(g.Key).Append(" n=").Append(g.N).Append(" net=").Append(Util.F(Math.Round(g.Net, 2))).Append("; ");

            sb.Append("\nAutomatic findings:\n");
            // Takes up to twelve findings from the front of Analyse's sorted list, so the most
            // severe and largest ones are kept.
            foreach (var i in ins.Take(12)) sb.Append("- ").Append(i.Title).Append(": ").Append(i.Detail).Append('\n');

            sb.Append("Last 20 trades (newest last): ");
            // Skip keeps the last 20 trades by close time, or all of them when there are fewer.
            // The setup is appended in brackets when one is recorded.
            foreach (var x in trades.Skip(Math.Max(0, trades.Count - 20)))
                sb.Append(x.Instrument).Append(' ').Append(x.SideText).Append(' ').Append(Util.F(Math.Round(x.Net, 2)))
                  .Append(x.J != null && x.J.Setup != "" ? " [" + x.J.Setup + "]" : "").Append("; ");

            // Reads the trader's rules setting, with a semicolon-separated default list passed as
            // the second argument.
            var rules = hub.S.Settings.List("rules", "I only take trades that match my plan;I set a stop loss before I enter;I risk no more than my fixed amount per trade;I stop for the day after my daily loss limit;I do not move my stop loss further away;I journal every trade the same day");
            sb.Append("\nThe trader's own rules: ").Append(string.Join(" | ", rules)).Append('\n');

            // The five newest diary entries by date, taken from the whole diary rather than from
            // the selected period.
            var recent = hub.S.Diary.Values.OrderByDescending(d => d.Date).Take(5).ToList();
            if (recent.Count > 0) {
                sb.Append("Recent diary: ");
                // Each entry gives the date, mood out of 5, sleep hours, and the review text cut
                // to 160 characters on one line.
                foreach (var d in recent) sb.Append(d.Date.ToString("yyyy-MM-dd", Util.Inv)).Append(" mood ").Append(d.Mood).Append("/5 sleep ").Append(Util.F(d.Sleep)).Append("h ").Append(Trunc(d.Review, 160)).Append("; ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes empty and newlines become spaces before the length check. A 200-character
        /// review keeps its first 160 characters plus an ellipsis.
        /// </summary>
        static string Trunc(string s, int n) { s = (s ?? "").Replace("\n", " "); return s.Length > n ? s.Substring(0, n) + "…" : s; }

        // ---------------------------------------------------------------
        // Minimal JSON string escaper/unescaper.
        public static string Json(string s) {
            // Wraps s in double quotes and escapes it for use as a JSON string value; null gives
            // an empty string literal.
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "") {
                switch (c) {
                    // Backslash and double quote must be escaped, or the value would end early or
                    // carry a stray escape.
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    // Carriage returns are dropped rather than escaped, so text with CRLF line
                    // ends comes out with plain \n escapes.
                    case '\r': break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        // Pull every "text":"..." value out of a JSON blob.
        public static string ExtractText(string json) {
            // Collects the value of every "text" key by scanning the raw JSON for the quoted key
            // rather than parsing it, then joins the values with newlines.
            var sb = new StringBuilder();
            int i = 0;
            // Ordinal search for the quoted key. i is moved past each value, so the loop always
            // advances.
            while ((i = json.IndexOf("\"text\"", i, StringComparison.Ordinal)) >= 0) {
                // The colon is searched for after the six characters of the quoted key, and a
                // missing colon or opening quote ends the scan.
                int q = json.IndexOf(':', i + 6);
                if (q < 0) break;
                int a = json.IndexOf('"', q + 1);
                if (a < 0) break;
                var val = new StringBuilder();
                int j = a + 1;
                for (; j < json.Length; j++) {
                    char c = json[j];
                    if (c == '\\' && j + 1 < json.Length) {
                        char n = json[++j];
                        if (n == 'n') val.Append('\n');
                        else if (n == 't') val.Append('\t');
                        else if (n == 'r') { }
                        else if (n == 'u' && j + 4 < json.Length) { val.Append((char)Convert.ToInt32(json.Substring(j + 1, 4), 16)); j += 4; }
                        else val.Append(n);
                    } else {
                        // Only an unescaped quote ends the value, because escaped quotes were
                        // consumed in the branch above.
                        if (c == '"') break;
                        val.Append(c);
                    }
                }
                // Puts a newline between values, with none before the first.
                if (sb.Length > 0) sb.Append("\n");
                sb.Append(val);
                // Continues the search after the closing quote of this value.
                i = j + 1;
            }
            return sb.ToString();
        }
    }
}
