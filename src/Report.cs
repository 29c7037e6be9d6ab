using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace LORVOTIA
{
    // A printable HTML page of the view chosen in the filter band (account and period).
    // Everything is inline, the equity curve included, so the one file can be printed or mailed.
    public static class Report
    {
        static string E(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        public static string Html(MainForm f)
        {
            Stats m = f.St;
            string ccy = f.Ccy, cur = ccy == "" ? "" : " " + ccy;
            var b = new StringBuilder();
            b.Append("<!DOCTYPE html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><title>GALBENO Trade Journal - report</title><style>\n" +
                "body{font-family:Segoe UI,Arial,sans-serif;color:#222;margin:32px auto;max-width:1000px;font-size:13px}\n" +
                "h1{margin:0;font-size:26px}h2{color:#9a7a1c;font-size:15px;text-transform:uppercase;border-bottom:2px solid #c9a227;padding-bottom:4px;margin-top:28px}\n" +
                "table{border-collapse:collapse;width:100%}td,th{padding:4px 8px;border-bottom:1px solid #ddd;text-align:left}th{background:#f4f1e8}\n" +
                ".k td:first-child{color:#666;width:40%}.g{color:#1b873f}.r{color:#c0392b}.dim,.note{color:#777}.note{font-style:italic}\n" +
                "li{margin-bottom:6px}li.good b{color:#1b873f}li.bad b{color:#c0392b}li.warn b{color:#b7791f}\n" +
                "@media print{body{margin:0}h2{page-break-after:avoid}tr{page-break-inside:avoid}}\n</style></head><body>\n");
            b.Append("<h1>GALBENO Trade Journal - trading report</h1>\n<p class=\"dim\">" + E(f.AcctKey == "" ? "All accounts" : f.H.Label(f.AcctKey)) + " · " + E(f.PeriodName) +
                " · made " + DateTime.Now.ToString("dd MMM yyyy HH:mm", Util.Inv) + "</p>\n");
            if (m.N == 0) b.Append("<p class=\"note\">There are no closed trades in this view. Choose another account or period at the top right and make the report again.</p>\n");

            // the same figures, labels and units as the dashboard and Analytics > All statistics
            string[][] figs =
            {
                new[]{"Net profit", f.Money(m.Net)},
                new[]{"Return on starting balance", Util.Pct(m.ReturnPct)},
                new[]{"Closed trades", m.N.ToString("N0", Util.Inv)},
                new[]{"Winners / losers / break-even", m.Wins + " / " + m.Losses + " / " + m.BreakEven},
                new[]{"Win rate", Util.Pct(m.WinRate)},
                new[]{"Profit factor", m.PF >= 99 ? "∞" : m.PF.ToString("0.00", Util.Inv)},
                new[]{"Expectancy per trade", f.Money(m.Expectancy)},
                new[]{"Average win", Util.Money(m.AvgWin) + cur},
                new[]{"Average loss", "−" + Util.Money(m.AvgLoss) + cur},
                new[]{"Best trade", f.Money(m.BestTrade)},
                new[]{"Worst trade", f.Money(m.WorstTrade)},
                new[]{"Max drawdown", "−" + Util.Money(m.MaxDD) + cur + "  (" + Util.Pct(m.MaxDDPct) + ")"},
                new[]{"Sharpe ratio (annualised, daily)", m.Sharpe.ToString("0.00", Util.Inv)},
                new[]{"Trading days (green / red)", m.TradingDays + " (" + m.GreenDays + " / " + m.RedDays + ")"},
                new[]{"Average time held", Util.Dur(m.AvgHold)},
            };
            b.Append("<h2>Summary</h2>\n<table class=\"k\">\n");
            foreach (var r in figs) b.Append("<tr><td>" + E(r[0]) + "</td><td><b>" + E(m.N == 0 ? "–" : r[1]) + "</b></td></tr>\n");
            b.Append("</table>\n<h2>Equity curve</h2>\n");

            var c = m.Curve.ToList();
            if (c.Count < 2) b.Append("<p class=\"note\">Not enough closed trades to draw a curve.</p>\n");
            else
            {
                // 900 x 240 drawing units, stretched to the page width; the highest value touches the top.
                double lo = c.Min(p => p.Item2), hi = c.Max(p => p.Item2), span = hi > lo ? hi - lo : 1;
                var pts = c.Select((p, i) => (900.0 * i / (c.Count - 1)).ToString("0.#", Util.Inv) + "," + (10 + 220 * (hi - p.Item2) / span).ToString("0.#", Util.Inv));
                b.Append("<svg viewBox=\"0 0 900 240\" width=\"100%\" height=\"240\" preserveAspectRatio=\"none\" style=\"background:#faf8f2\"><polyline fill=\"none\" stroke=\"#c9a227\" stroke-width=\"2\" vector-effect=\"non-scaling-stroke\" points=\"" +
                    string.Join(" ", pts) + "\"/></svg>\n<p class=\"dim\">" + f.H.Disp(c[0].Item1, "").ToString("dd MMM yyyy", Util.Inv) + " to " + f.H.Disp(c[c.Count - 1].Item1, "").ToString("dd MMM yyyy", Util.Inv) +
                    " · low " + Util.Money(lo) + cur + " · high " + Util.Money(hi) + cur + "</p>\n");
            }

            b.Append("<h2>Coach findings</h2>\n");
            if (f.Ins.Count == 0) b.Append("<p class=\"note\">No findings for this view.</p>\n");
            else
            {
                b.Append("<ul>\n");
                foreach (Insight i in f.Ins) b.Append("<li class=\"" + E(i.Level) + "\"><b>" + E(i.Title) + "</b> - " + E(i.Detail) + "</li>\n");
                b.Append("</ul>\n");
            }

            b.Append("<h2>Closed trades</h2>\n");
            if (f.SelClosed.Count == 0) b.Append("<p class=\"note\">No closed trades.</p>\n");
            else
            {
                b.Append("<table>\n<tr><th>Closed</th><th>Account</th><th>Symbol</th><th>Side</th><th>Lots</th><th>Held</th><th>Net P/L</th><th>Setup</th></tr>\n");
                foreach (Trade t in f.SelClosed)
                    b.Append("<tr><td>" + f.H.Disp(t).ToString("dd MMM yy HH:mm", Util.Inv) + "</td><td>" + E(f.H.Label(t.Login)) + "</td><td>" + E(t.Symbol) + "</td><td>" + t.SideText +
                        "</td><td>" + t.Lots.ToString("0.00", Util.Inv) + "</td><td>" + Util.Dur(t.Minutes) + "</td><td class=\"" + (t.Net >= 0 ? "g" : "r") + "\">" + Util.Signed(t.Net) +
                        "</td><td>" + E(t.J.Setup) + "</td></tr>\n");
                b.Append("</table>\n");
            }
            b.Append("<p class=\"dim\">Times are shown in " + (f.S.Settings.LocalTime ? "your PC's local time" : "broker server time") + ".</p>\n</body></html>\n");
            return b.ToString();
        }

        // Writes the report to a new file in the temp folder and returns its path.
        public static string Write(MainForm f)
        {
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HHmmss", Util.Inv);
            string path = Path.Combine(Path.GetTempPath(), "GALBENO Trade Journal report " + stamp + ".html");
            int n = 1;
            // Two reports in the same second get a numbered suffix, starting at -2, as backups do.
            while (File.Exists(path))
                path = Path.Combine(Path.GetTempPath(), "GALBENO Trade Journal report " + stamp + "-" + (++n) + ".html");
            File.WriteAllText(path, Html(f), new UTF8Encoding(false));
            return path;
        }
    }
}
