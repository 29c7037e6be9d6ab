/*
 * Shared helpers. They parse invariant-culture numbers, with 0 on bad input, and format money,
 * signed amounts, percentages and durations. They convert Unix seconds, and read and write files
 * that another process may be using. They also reduce broker symbol names to one canonical
 * instrument name, for example so trades on differently suffixed symbols group together.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;
using System.Globalization;

namespace LORVOTIA {
/* ========================================================================= *
 *  Utility
 * ========================================================================= */
public static class Util {
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Null, blank or unparsable text gives 0.
    /// </summary>
    public static double D(string s) {
        double v;
        return double.TryParse((s ?? "").Trim(), NumberStyles.Float, Inv, out v) ? v : 0;
    }
    public static long L(string s) {
        long v;
        return long.TryParse((s ?? "").Trim(), NumberStyles.Integer, Inv, out v) ? v : 0;
    }
    /// <summary>
    /// Narrowed from long by a plain cast.
    /// </summary>
    public static int I(string s) { return (int)L(s); }

    /** Double -> invariant text. */
    public static string F(double v) { return v.ToString("0.########", Inv); }

    public static string Clean(string s) {
        return (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
    }
    public static long LocalUnix() { return (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds; }
    public static DateTime FromUnix(long s) { return Epoch.AddSeconds(s); }
    public static long ToUnix(DateTime utc) { return (long)(utc - Epoch).TotalSeconds; }

    public static string Money(double v) { return v.ToString("#,##0.00", Inv); }
    /// <summary>
    /// Uses a Unicode minus sign and no sign for zero: −1234.5 gives "−1,234.50".
    /// </summary>
    public static string Signed(double v) { return (v > 0 ? "+" : (v < 0 ? "−" : "")) + Math.Abs(v).ToString("#,##0.00", Inv); }
    public static string Pct(double v) { return v.ToString("0.0", Inv) + "%"; }
    public static string Num(double v, int d) { return v.ToString("N" + d, Inv); }
    /// <summary>
    /// Picks a unit by size: 0.5 gives "30s", 45 gives "45m", 90 gives "1h 30m", 2880 gives "2.0d".
    /// </summary>
    public static string Dur(double minutes) {
        if (minutes < 1) {
            return Math.Max(0, minutes * 60).ToString("0", Inv) + "s";
        }
        if (minutes < 60) {
            return minutes.ToString("0", Inv) + "m";
        }
        if (minutes < 1440) {
            return ((int)(minutes / 60)).ToString(Inv) + "h " + ((int)(minutes % 60)).ToString(Inv) + "m";
        }
        return (minutes / 1440).ToString("0.0", Inv) + "d";
    }

    /* ---- shared-file I/O.  Reads share the file with its writer;
     *      our own writes go through temp + rename so a reader never sees a half file. ---- */
    public static string ReadShared(string path) {
        // Up to five attempts 5 ms apart while the file is locked. A missing file, missing folder
        // or access denial returns null at once, and null is also returned if every attempt fails.
        for (int attempt = 0; attempt < 5; attempt++) {
            try {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.Default, true)) {
                    return sr.ReadToEnd();
                }
            } catch (FileNotFoundException) {
                return null;
            } catch (DirectoryNotFoundException) {
                return null;
            } catch (IOException) {
                Thread.Sleep(5);
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }
        return null;
    }
    /// <summary>
    /// Writes to path + ".tmp" and then swaps it into place, retrying up to 20 times 10 ms apart
    /// while the target is locked. After that it copies over the target and deletes the temp file.
    /// </summary>
    public static void WriteAtomic(string path, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));   // UTF-8 without a byte-order mark
        for (int attempt = 0; attempt < 20; attempt++) {
            try {
                if (File.Exists(path)) {
                    File.Replace(tmp, path, null);
                } else {
                    File.Move(tmp, path);
                }
                return;
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            Thread.Sleep(10);
        }
        File.Copy(tmp, path, true);
        File.Delete(tmp);
    }

    /* ---- instrument normalisation: strip broker suffixes, expand vendor aliases ---- */
    static readonly string[][] Alias = new string[][] {
        new[] { "XAUUSD", "GOLD" }, new[] { "XAGUSD", "SILVER" },
        new[] { "US30", "DJ30", "WS30", "DOW30", "USA30", "DJI30" },
        new[] { "NAS100", "USTEC", "NDX100", "US100", "NQ100", "NASDAQ", "USTECH" },
        new[] { "SPX500", "US500", "SP500", "USA500" },
        new[] { "GER40", "DE40", "GER30", "DE30", "DAX40" }, new[] { "UK100", "FTSE100" },
        new[] { "USOIL", "WTI", "XTIUSD", "USOUSD" }, new[] { "UKOIL", "BRENT", "XBRUSD", "UKOUSD" },
        new[] { "BTCUSD", "BITCOIN", "BTCUSDT" }, new[] { "ETHUSD", "ETHEREUM", "ETHUSDT" },
        new[] { "JP225", "JPN225", "NIKKEI", "NI225" }
    };
    /// <summary>
    /// The pipes around each code let Contains match whole three-letter codes only.
    /// </summary>
    static readonly string Ccy = "|USD|EUR|GBP|JPY|CHF|CAD|AUD|NZD|XAU|XAG|XPT|XPD|BTC|ETH|LTC|XRP|SEK|NOK|DKK|SGD|HKD|ZAR|MXN|TRY|PLN|CNH|HUF|CZK|";
    /// <summary>
    /// Uppercases the text and keeps only ASCII letters and digits: "eur/usd.m" gives "EURUSDM".
    /// </summary>
    public static string Norm(string s) {
        var sb = new StringBuilder();
        string u = (s ?? "").ToUpperInvariant();
        foreach (char c in u) {
            if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
    public static string Instrument(string sym) {
        string t = Norm(sym);
        // When the first two three-letter groups are both currency codes, everything after them is
        // dropped, so "EURUSDm" gives "EURUSD".
        if (t.Length >= 6 && Ccy.Contains("|" + t.Substring(0, 3) + "|") && Ccy.Contains("|" + t.Substring(3, 3) + "|")) {
            t = t.Substring(0, 6);
        }
        foreach (var grp in Alias) {
            foreach (var a in grp) {
                // Aliases of four or more characters also match as a prefix, so "US30.cash" gives
                // "US30". Shorter ones such as WTI must match exactly, and the first name in each
                // group is returned.
                if (t == a || (a.Length >= 4 && t.StartsWith(a, StringComparison.Ordinal))) {
                    return grp[0];
                }
            }
        }
        // If nothing alphanumeric remains, the input is returned unchanged rather than as an empty
        // string.
        return t == "" ? (sym ?? "") : t;
    }
}
}
