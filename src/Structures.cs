/*
 * Plain data shapes for broker data: account status from the EA, balance operations, trades with
 * derived metrics, and open positions. AcctInfo has its own pipe-delimited Parse/ToLine pair
 * tagged "1". Trade combines broker values with an optional attached JournalEntry (J) to compute
 * risk, R-multiple, slippage and exit efficiency. These derived values return 0 or NaN when their
 * inputs are missing rather than throwing.
 */
using System;
using System.Linq;

namespace LORVOTIA
{
    public class AcctInfo
    {
        public string Login = "", Platform = "", Server = "", Company = "", Name = "", Currency = "", DataPath = "", EaVer = "";
        public double Balance, Equity, Margin, FreeMargin, Floating;
        public long Leverage, Heartbeat, Offset;
        public int OpenCount, Trades, Shots;
        public bool Demo;

        // demo runs treat any account with a heartbeat as online, however old it is.
        // always off outside demo runs
        static readonly bool demoOnline = Environment.GetEnvironmentVariable("LORVOTIA_DEMO_ONLINE") == "1";
        /// <summary>
        /// Online means the heartbeat is under 20 seconds old, or up to 59 seconds ahead to allow
        /// for clock differences. Example: now 1000, heartbeat 985 gives 15, online; heartbeat 975
        /// gives 25, offline. The environment switch is read once, when the class is first used.
        /// </summary>
        public bool Online { get { long now = Util.LocalUnix(); return Heartbeat > 0 && (((now - Heartbeat) < 20 && (now - Heartbeat) > -60) || demoOnline); } }
        public string Broker { get { return string.IsNullOrEmpty(Company) ? Server : Company; } }

        public static AcctInfo Parse(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            var f = line.Trim().Split('|');
            // Needs 20 fields (0 to 19) with "1" in field 0. Field 20 is optional.
            if (f.Length < 20 || f[0] != "1") return null;
            var a = new AcctInfo();
            a.Login = f[1]; a.Platform = f[2]; a.Server = f[3]; a.Company = f[4]; a.Name = f[5];
            a.Currency = f[6]; a.Balance = Util.D(f[7]); a.Equity = Util.D(f[8]); a.Margin = Util.D(f[9]);
            a.FreeMargin = Util.D(f[10]); a.Leverage = Util.L(f[11]); a.Demo = f[12] == "1";
            a.DataPath = f[13]; a.EaVer = f[14]; a.Heartbeat = Util.L(f[15]); a.Offset = Util.L(f[16]);
            a.OpenCount = Util.I(f[17]); a.Floating = Util.D(f[18]); a.Trades = Util.I(f[19]);
            // optional 21st field with screenshot count
            if (f.Length > 20) a.Shots = Util.I(f[20]);
            // An empty or "0" login is treated as no account.
            if (a.Login == "" || a.Login == "0") return null;
            return a;
        }
        public string ToLine()
        {
            // Always writes 21 fields, including Shots, so Parse reads the optional field back.
            return string.Join("|", new[]{"1", Login, Platform, Util.Clean(Server), Util.Clean(Company), Util.Clean(Name),
              Currency, Util.F(Balance), Util.F(Equity), Util.F(Margin), Util.F(FreeMargin),
              Leverage.ToString(Util.Inv), Demo ? "1" : "0", Util.Clean(DataPath), EaVer,
              Heartbeat.ToString(Util.Inv), Offset.ToString(Util.Inv), OpenCount.ToString(Util.Inv), Util.F(Floating), Trades.ToString(Util.Inv), Shots.ToString(Util.Inv)});
        }
    }

    public class BalanceOp
    {
        public string Login = "", Id = "", Comment = "";
        public DateTime Utc;
        public double Amount;
        public bool IsCost; // C entry: platform fee category
    }

    public class Trade
    {
        public string Key = "";          // T:<login>:<position_id>
        public string Source = "";       // platform name
        public string Login = "";
        public string Symbol = "";
        public int Side = 1;
        public double Lots;
        public DateTime OpenUtc, CloseUtc;
        /// <summary>
        /// MAE and MFE default to -1, which marks them as not recorded. ExitEfficiency treats any
        /// value at or below 0 as missing.
        /// </summary>
        public double OpenPrice, ClosePrice, SL, TP, Commission, Swap, Profit, MAE = -1, MFE = -1;
        public double PointValue;
        public int Digits = 5;
        public long Magic;
        public string Comment = "", Id = "";
        public bool IsOpen;
        public bool IsPlanned;
        /// <summary>
        /// Breakeven (Net == 0) does not count as a win.
        /// </summary>
        public double Net { get { return Profit + Commission + Swap; } }
        public bool Win { get { return Net > 0; } }
        public string Instrument { get { return Util.Instrument(Symbol); } }
        public string SideText { get { return Side > 0 ? "BUY" : "SELL"; } }
        /// <summary>
        /// Open trades, and any trade whose close time is earlier than its open (such as an unset
        /// CloseUtc), report 0 minutes.
        /// </summary>
        public double Minutes { get { return (IsOpen || CloseUtc < OpenUtc) ? 0 : (CloseUtc - OpenUtc).TotalMinutes; } }
        public bool IsSample; // demo/sample items labelled so nobody mistakes them for real data
        public JournalEntry J;           // attached by the report layer
        public ManualTrade Manual;       // attached for manual trades
        public Trade LinkedPlan;
        public bool Closed { get { return !IsOpen && !IsPlanned; } }

        // risk in money: the stored risk, else the stop-loss distance valued by the symbol spec
        public double RiskMoney
        {
            get
            {
                // A planned risk from the journal takes priority over anything derived from the
                // stop.
                if (J != null && J.PlannedRisk > 0) return J.PlannedRisk;
                if (HasSL)
                {
                    double d = Math.Abs(OpenPrice - SL);
                    // With a symbol spec, risk is stop distance × PointValue × Lots.
                    if (PointValue > 0 && Lots > 0) return d * PointValue * Lots;

                    // approximation: scale the realised profit by stop distance over price move
                    double fav = Math.Abs(ClosePrice - OpenPrice);
                    // Example: |Profit| 200, open 1.1000, SL 1.0950 (d 0.0050), close 1.1100 (move
                    // 0.0100) gives 200 × 0.005 / 0.01 = 100. With no price move or zero profit
                    // there is nothing to scale, so it falls through to 0.
                    if (fav > 1e-12 && Math.Abs(Profit) > 0) return Math.Abs(Profit) * d / fav;
                }
                return 0;
            }
        }
        public double R(double defaultRisk)
        {
            double risk = RiskMoney;
            if (risk <= 0) risk = defaultRisk;
            // Example: Net 150 with risk 100 gives 1.5R. With neither a derived nor a default risk
            // the result is NaN, so callers must skip it in averages.
            return risk > 0 ? Net / risk : double.NaN;
        }

        // entry slippage in price, positive = unfavourable
        public double Slippage
        {
            get
            {
                double e = (J != null && J.PlanEntry > 0) ? J.PlanEntry : 0;
                if (e <= 0) return double.NaN;
                // Example: buy planned at 1.1000, filled at 1.1005, gives +0.0005 (worse). The
                // sell branch flips the sign so that positive always means a worse fill.
                return Side > 0 ? OpenPrice - e : e - OpenPrice;
            }
        }

        // how much of the best excursion the trade actually kept
        public double ExitEfficiency
        {
            get
            {
                if (MFE <= 0 || IsOpen) return double.NaN;
                double kept = Side > 0 ? ClosePrice - OpenPrice : OpenPrice - ClosePrice;
                // The kept price move is divided by MFE as stored. A losing close gives a negative
                // ratio.
                return kept / MFE;
            }
        }
        public bool Journaled { get { return J != null && J.HasContent; } }
        /// <summary>
        /// A stop at the entry price (breakeven) counts as no stop, so RiskMoney cannot divide by a
        /// zero distance.
        /// </summary>
        public bool HasSL { get { return SL > 0 && Math.Abs(SL - OpenPrice) > 1e-12; } }

        // closed trades sort by close time, planned orders after them and open trades last
        public DateTime SortTime { get { return !IsOpen ? (!IsPlanned ? CloseUtc : DateTime.MaxValue.AddDays(-1)) : DateTime.MaxValue; } }
    }

    public class OpenPos
    {
        public string Login = "", Id = "", Symbol = "", Comment = "";
        public int Side;
        public double Lots, OpenPrice, SL, TP, Price, PL;
        public long Magic;
        public DateTime OpenUtc;
    }
}
