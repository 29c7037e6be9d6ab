/*
 * Refreshes the list of trading terminals and installs the journal EA into them. It also builds
 * the analytics page, where each tab's charts and tables are recreated from the selected closed
 * trades. Rescanning replaces `terms`, adds to `knownTerms` to spot newcomers, and may call
 * `InstallAll` before announcing anything. `BuildAnalytics` must run before `RefreshAnalytics`,
 * since the refresh uses `aTabs` and `aBody`. Every chart goes through `Add` into `blocks`, which
 * `LayoutFlow` then places in rows by each block's width share. `anaSig` keeps a rebuild from
 * happening while neither the selection nor the tab has changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTIA
{
    public partial class MainForm : Form
    {
        // -------------------------------------------------------------------- terminals
        bool RescanTerminals(bool quiet)
        {
            // On a failed scan the method returns before `knownTerms` changes, so terminals found
            // later are still compared against the last good scan.
            try { terms = TerminalScanner.Scan(ex5, ex4); }
            catch (Exception e) { if (!quiet) Toast("Scan failed: " + e.Message, true); return false; }
            // Detect terminals that appeared after the last scan (e.g. the user started one)
            var fresh = terms.Where(delegate(TerminalInfo t) { return !knownTerms.Contains(t.Key + t.InstallDir); }).ToList();
            // The first filled scan only seeds `knownTerms` and announces nothing; a scan that
            // finds no terminals leaves the set empty, so the next scan is still treated as the
            // first.
            bool first = knownTerms.Count == 0;
            foreach (TerminalInfo t in terms) knownTerms.Add(t.Key + t.InstallDir);
            // Install runs quietly whenever any terminal lacks the add-on or has an older copy.
            // Quiet mode skips terminals that already have it. It runs before the announcement,
            // so its toast does not replace it. Returns whether a new terminal was announced.
            if (terms.Any(delegate(TerminalInfo t) { return t.EaState == "Missing" || t.EaState == "Update"; })) InstallAll(true);
            bool told = !first && fresh.Count > 0;
            if (told)
                Toast("New terminal found: " + string.Join(", ", fresh.Select(delegate(TerminalInfo t) { return t.Platform + " " + t.Name; })) +
                    (fresh.Any(delegate(TerminalInfo t) { return t.DataDir == ""; }) ? " - start it once, then" : " - the journal EA is installed;") +
                    " drag it onto a chart there.", false);
            // The grid is only redrawn while the terminal page is showing.
            if (page == "term") FillTerminalGrid();
            return told;
        }

        void InstallAll(bool quiet)
        {
            int ok = 0, fail = 0; string err = "";
            foreach (TerminalInfo t in terms)
            {
                // An empty data folder gives the EA nowhere to be copied.
                if (t.DataDir == "") continue;                 // never started yet
                if (quiet && t.EaState == "Installed") continue;
                string e;
                // Terminals marked MT4 get `ex4`, and every other platform gets `ex5`; `err` keeps
                // only the last failure's message.
                if (TerminalScanner.InstallEa(t, t.Platform == "MT4" ? ex4 : ex5, out e)) ok++; else { fail++; err = e; }
            }
            // In quiet mode, if either EA file is null and nothing was installed, the method
            // returns with no toast at all.
            if (quiet) { if ((ex5 == null || ex4 == null) && ok == 0) { return; } }
            // A quiet run that neither installed nor failed anything stays silent; an explicit run
            // always reports, even "0 terminal(s)".
            if (!quiet || ok > 0 || fail > 0) Toast(fail == 0
                ? "Journal EA installed in " + ok + " terminal(s). Drag it onto one chart in each terminal."
                : ok + " installed, " + fail + " failed: " + err, fail > 0);
            // After an explicit install the terminals are rescanned so the grid shows the new EA
            // state; a failed rescan is ignored and the old list is kept.
            if (!quiet) { try { terms = TerminalScanner.Scan(ex5, ex4); } catch { } FillTerminalGrid(); }
        }

        // -------------------------------------------------------------------- analytics plumbing
        void BuildAnalytics()
        {
            Panel p = NewPage("analytics", false);
            aTabs = new Tabs(new[] { "Overview", "Instruments", "Time", "Setups & psychology", "Behaviour", "All statistics" });
            aTabs.Dock = DockStyle.Top;
            // Clearing the signature forces a rebuild even when the same tab is picked again.
            aTabs.Picked += delegate(int i) { anaSig = ""; RefreshAnalytics(); };
            Panel gap = new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Theme.Bg };
            aBody = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true };
            DoubleBuffer(aBody);
            // Resizing only reflows the existing blocks; nothing is rebuilt.
            aBody.Resize += delegate { if (aBody.Controls.Count > 0) LayoutFlow(); };
            // WinForms docks the most recently added control first, so adding the fill body first
            // and the tabs last leaves the tabs on top, the gap below them, and the body filling
            // the rest.
            p.Controls.Add(aBody);
            p.Controls.Add(gap);
            p.Controls.Add(aTabs);
        }

        /// <summary>
        /// The order of calls is the layout order, because `LayoutFlow` walks `blocks` in sequence.
        /// </summary>
        void Add(Control c, double share) { blocks.Add(Tuple.Create(c, share)); aBody.Controls.Add(c); }

        void LayoutFlow()
        {
            // The usable width never drops below 800 and always leaves room for a vertical
            // scrollbar, so narrow windows scroll sideways rather than squeeze blocks.
            int W = Math.Max(800, aBody.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
            // Positions are relative to the visible area of the scrolled panel, so y starts at
            // minus the scroll offset.
            int gap = 14, x = 0, y = -aBody.VerticalScroll.Value, rowH = 0;
            foreach (var b in blocks)
            {
                // A share s is taken to mean about 1/s blocks per row, and the gaps between them
                // are removed first. With W=1000 and shares 0.6 and 0.4, Math.Round gives 2 for
                // both, so the widths are 986*0.6=591 and 986*0.4=394, and 591+14+394=999 fits.
                int w = b.Item2 >= 0.99 ? W : (int)((W - gap * (Math.Round(1 / b.Item2) - 1)) * b.Item2);
                // The first block in a row never wraps; a 2px tolerance absorbs rounding.
                if (x > 0 && x + w > W + 2) { x = 0; y += rowH + gap; rowH = 0; }
                b.Item1.SetBounds(x, y, w, b.Item1.Height);
                // The row height is its tallest block, so the blocks in the next row clear all of
                // the current one.
                x += w + gap; rowH = Math.Max(rowH, b.Item1.Height);
            }
        }

        void RefreshAnalytics()
        {
            // The tab index is included so that switching tabs changes the signature even when the
            // trade selection is the same.
            string sig = selSig + "|" + aTabs.Index;
            if (sig == anaSig) return;
            anaSig = sig;
            aBody.SuspendLayout();
            // The old blocks are disposed, not just detached, because each refresh creates new
            // controls.
            foreach (var b in blocks) { aBody.Controls.Remove(b.Item1); b.Item1.Dispose(); }
            blocks.Clear();
            // Scrolling back to the top before layout makes the offset in `LayoutFlow` zero.
            aBody.AutoScrollPosition = new Point(0, 0);
            List<Trade> t = SelClosed; double risk = S.Settings.DefaultRisk;
            if (t.Count == 0)
            {
                var none = new CardPanel("No closed trades") { Height = 120 };
                // An empty account key reads as all accounts.
                none.Controls.Add(new Label { Text = "There are no closed trades for " + (AcctKey == "" ? "your accounts" : H.Label(AcctKey)) + " in '" + PeriodName + "'. Pick a longer period at the top right.",
                    Dock = DockStyle.Fill, ForeColor = Theme.Dim, UseMnemonic = false });
                Add(none, 1);
            }
            else switch (aTabs.Index)
            {
                case 0: AnaOverview(t, risk); break;
                case 1: AnaInstruments(t, risk); break;
                case 2: AnaTime(t, risk); break;
                case 3: AnaPsych(t, risk); break;
                case 4: AnaBehaviour(t, risk); break;
                // The last tab, and any index past it, calls `AnaStats`, which takes neither the
                // trades nor the risk.
                default: AnaStats(); break;
            }
            LayoutFlow();
            aBody.ResumeLayout();
        }

        // -------------------------------------------------------------------- Overview
        void AnaOverview(List<Trade> t, double risk)
        {
            {
                LineChart eq = new LineChart("Equity curve") { Height = 300 };
                eq.SetData(St.Curve.Select(delegate(Tuple<DateTime, double> c) { return Tuple.Create(H.Disp(c.Item1, ""), c.Item2); }).ToList());
                Add(eq, 1);

                // drawdown
                LineChart dd = new LineChart("Drawdown %") { Height = 220, Negative = true, Suffix = "%" };
                dd.SetData(St.DDCurve.Select(delegate(Tuple<DateTime, double> c) { return Tuple.Create(H.Disp(c.Item1, ""), c.Item2); }).ToList());
                Add(dd, 0.5);

                // R-multiple distribution
                BarChart rm = new BarChart("R-multiple distribution") { Height = 220, Signed = false, Single = Theme.Gold };
                if (St.Rs.Count > 0)
                {
                    // Each label is the lower edge of a half-open bin [bins[i], bins[i+1]). For
                    // example, -0.7R falls in the "-1" bin, and the last inner bin "3" covers 3 to
                    // 5.
                    double[] bins = { -3, -2, -1.5, -1, -0.5, 0, 0.5, 1, 1.5, 2, 3, 5 };
                    var labs = new List<string>(); var vals = new List<double>();
                    labs.Add("<-3R"); vals.Add(St.Rs.Count(delegate(double r) { return r < -3; }));
                    for (int i = 0; i < bins.Length - 1; i++)
                    {
                        double lo = bins[i], hi = bins[i + 1];
                        // `lo` and `hi` are declared inside the loop body, so each counting
                        // delegate sees its own bin edges.
                        labs.Add(bins[i].ToString("0.#", Util.Inv)); vals.Add(St.Rs.Count(delegate(double r) { return r >= lo && r < hi; }));
                    }
                    labs.Add(">5R"); vals.Add(St.Rs.Count(delegate(double r) { return r >= 5; }));
                    rm.SetData(labs, vals, labs.Select(delegate(string l) { return l + " to next bin"; }));
                }
                else rm.Title = "R-multiple distribution - add stop losses or a default risk (Goals & Rules)";
                Add(rm, 0.5);

                // monthly P/L bars
                var byMonth = t.GroupBy(delegate(Trade x) { DateTime d = DayOf(x); return new DateTime(d.Year, d.Month, 1); }).OrderBy(delegate(IGrouping<DateTime, Trade> g) { return g.Key; }).ToList();
                BarChart bar = new BarChart("Monthly P/L") { Height = 240 };
                bar.SetData(byMonth.Select(delegate(IGrouping<DateTime, Trade> g) { return g.Key.ToString("MMM yy", Util.Inv); }).ToList(),
                    byMonth.Select(delegate(IGrouping<DateTime, Trade> g) { return g.Sum(delegate(Trade x) { return x.Net; }); }).ToList(),
                    byMonth.Select(delegate(IGrouping<DateTime, Trade> g) { return g.Key.ToString("MMMM yyyy", Util.Inv) + " · " + g.Count() + " trades"; }).ToList());
                Add(bar, 0.5);

                // P/L distribution
                BarChart hist = new BarChart("Trade P/L distribution") { Height = 240, Signed = false, Single = Theme.Blue };
                {
                    double lo = t.Min(delegate(Trade x) { return x.Net; }), hi = t.Max(delegate(Trade x) { return x.Net; });
                    // If every trade has the same net result, the histogram is added with no data.
                    if (hi - lo > 1e-9)
                    {
                        int nb = 14; double step = (hi - lo) / nb;
                        var labs = new List<string>(); var vals = new List<double>();
                        for (int i = 0; i < nb; i++)
                        {
                            double a = lo + i * step, b = a + step;
                            // The last bin also accepts the maximum. With lo=-100 and hi=180 the
                            // step is 20, and the final bin 160..180 includes the 180 trade.
                            labs.Add(LineChart.Short(a)); vals.Add(t.Count(delegate(Trade x) { return x.Net >= a && (x.Net < b || i == nb - 1); }));
                        }
                        hist.SetData(labs, vals, labs.Select(delegate(string l, int i) { return l + " to next bin"; }).ToList());
                    }
                }
                Add(hist, 0.5);

                Add(GroupTable("Months", byMonth.Select(delegate(IGrouping<DateTime, Trade> g) { return Group.Of(g.Key.ToString("MMM yyyy", Util.Inv), g, risk); }).ToList(), false, 320), 1);
            }
        }

        // -------------------------------------------------------------------- Instruments
        void AnaInstruments(List<Trade> t, double risk)
        {
            // A single list sorted by net P/L feeds the bar chart, the donut and the table, so all
            // three list instruments in the same order.
            var byInst = Group.By(t, delegate(Trade x) { return x.Instrument; }, risk).OrderByDescending(delegate(Group x) { return x.Net; }).ToList();
            BarChart ib = new BarChart("Net P/L by instrument") { Height = 280 };
            ib.SetData(byInst.Select(delegate(Group x) { return x.Key; }).ToList(), byInst.Select(delegate(Group x) { return x.Net; }).ToList(),
                byInst.Select(delegate(Group x) { return x.Key + " · " + x.N + " trades"; }).ToList());
            Add(ib, 0.6);
            Donut dn = new Donut("Share of trades") { Height = 280 };
            dn.Slices = byInst.Select(delegate(Group x) { return Tuple.Create(x.Key, (double)x.N); }).ToList();
            Add(dn, 0.4);
            Add(GroupTable("Instruments", byInst, true, 340), 1);
            // A positive `Side` counts as a buy; zero or negative counts as a sell.
            var byInstDir = Group.By(t, delegate(Trade x) { return x.Instrument + " " + (x.Side > 0 ? "buys" : "sells"); }, risk).OrderByDescending(delegate(Group x) { return x.Net; }).ToList();
            Add(GroupTable("Instrument by direction", byInstDir, true, 300), 1);

        }

        // -------------------------------------------------------------------- Time
        void AnaTime(List<Trade> t, double risk)
        {
            string[] order = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
            // `DayOfWeek.ToString` gives English day names that match the `order` array used as
            // dictionary keys.
            var byWd = Group.By(t, delegate(Trade x) { return DayOf(x).DayOfWeek.ToString(); }, risk).ToDictionary(delegate(Group x) { return x.Key; });
            BarChart wdb = new BarChart("By weekday (close time)") { Height = 240 };
            // Only weekdays that have trades become bars, and these same keys later order the
            // weekdays table.
            var keys = order.Where(delegate(string d) { return byWd.ContainsKey(d); }).ToList();
            wdb.SetData(keys.Select(delegate(string d) { return d.Substring(0, 3); }).ToList(), keys.Select(delegate(string d) { return byWd[d].Net; }).ToList(),
                keys.Select(delegate(string d) { return d + " · " + byWd[d].N + " trades · " + Util.Pct(byWd[d].WinRate); }).ToList());
            Add(wdb, 0.5);
            var bySess = Group.By(t, delegate(Trade x) { return Sessions.Of(x.OpenUtc); }, risk).ToDictionary(delegate(Group x) { return x.Key; });
            BarChart ssb = new BarChart("By session (open time, UTC)") { Height = 240 };
            var sk = Sessions.Order.Where(delegate(string s) { return bySess.ContainsKey(s); }).ToList();
            ssb.SetData(sk, sk.Select(delegate(string s) { return bySess[s].Net; }).ToList(),
                sk.Select(delegate(string s) { return s + " · " + bySess[s].N + " trades · " + Util.Pct(bySess[s].WinRate); }).ToList());
            Add(ssb, 0.5);
            // Two-digit hour keys let the 0-23 range below find each hour by string.
            var byHour = Group.By(t, delegate(Trade x) { DateTime d = H.DispOpen(x); return d.Hour.ToString("00"); }, risk).ToDictionary(delegate(Group x) { return x.Key; });
            BarChart hb = new BarChart("By hour opened (" + (S.Settings.LocalTime ? "your time" : "server time") + ")") { Height = 240 };
            var hk = Enumerable.Range(0, 24).Select(delegate(int h) { return h.ToString("00"); }).Where(delegate(string h) { return byHour.ContainsKey(h); }).ToList();
            hb.SetData(hk, hk.Select(delegate(string h) { return byHour[h].Net; }).ToList(), hk.Select(delegate(string h) { return h + ":00 · " + byHour[h].N + " trades"; }).ToList());
            Add(hb, 1);
            // weekday x hour heatmap
            HeatGrid hg = new HeatGrid("Weekday × hour opened - net P/L") { Height = 260 };
            foreach (Trade x in t)
            {
                // Moves Sunday from index 0 to 6, so Monday is row 0. This grid uses `H.DispOpen`,
                // whereas the weekday bars use `DayOf`, so a trade may land on different days in
                // the two views.
                DateTime d = H.DispOpen(x); int wd = ((int)d.DayOfWeek + 6) % 7;
                hg.V[wd, d.Hour] += x.Net; hg.N[wd, d.Hour]++;
            }
            Add(hg, 0.6);
            var byHold = Group.By(t, delegate(Trade x) { return Sessions.HoldBucket(x.Minutes); }, risk).ToDictionary(delegate(Group x) { return x.Key; });
            BarChart holdb = new BarChart("By time held") { Height = 260 };
            var holdKeys = Sessions.HoldOrder.Where(delegate(string h) { return byHold.ContainsKey(h); }).ToList();
            holdb.SetData(holdKeys, holdKeys.Select(delegate(string h) { return byHold[h].Net; }).ToList(), holdKeys.Select(delegate(string h) { return h + " · " + byHold[h].N + " trades · " + Util.Pct(byHold[h].WinRate); }).ToList());
            Add(holdb, 0.4);
            // The tables reuse the ordered weekday and session key lists, so their rows match the
            // bar order above.
            Add(GroupTable("Weekdays", keys.Select(delegate(string d) { return byWd[d]; }).ToList(), false, 260), 0.5);
            Add(GroupTable("Sessions", sk.Select(delegate(string s) { return bySess[s]; }).ToList(), false, 260), 0.5);
        }
    }
}
