/*
 * Converts records to tab-separated text lines and back. Join turns each value into invariant text
 * (doubles through Util.F, bools as 1 or 0, null as empty) and escapes it before joining with
 * tabs. Split reverses this, and ReadFile feeds it the kept lines of a file read through
 * Util.ReadShared. SplitList and JoinList handle value lists held inside a single field.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace LORVOTIA {
/* ========================================================================= *
 *  File format.  Tab-separated fields, one record per line; blank lines and
 *  lines starting with '#' are skipped; a missing field reads as empty;
 *  inside a field \t \n \r \\ are escaped.
 * ========================================================================= */
public static class Rec {
    /// <summary>
    /// Null and empty both become "". Each backslash, tab, newline or carriage return becomes a
    /// two-character escape, so a raw tab can only ever be a field separator.
    /// </summary>
    public static string Esc(string s) {
        if (string.IsNullOrEmpty(s)) {
            return "";
        }
        var sb = new StringBuilder(s.Length + 8);
        foreach (char c in s) {
            if (c == '\\') {
                sb.Append("\\\\");
            } else if (c == '\t') {
                sb.Append("\\t");
            } else if (c == '\n') {
                sb.Append("\\n");
            } else if (c == '\r') {
                sb.Append("\\r");
            } else {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// Text without a backslash is returned as is, and null becomes "". After a backslash, t, n and
    /// r map back to control characters and any other character stands for itself, so \\ yields one
    /// backslash.
    /// </summary>
    public static string Unesc(string s) {
        if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) {
            return s ?? "";
        }
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            if (c == '\\' && i + 1 < s.Length) {
                char n = s[++i];
                sb.Append(n == 't' ? '\t' : (n == 'n' ? '\n' : (n == 'r' ? '\r' : n)));
            } else {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
    public static string Join(params object[] f) {
        var parts = new string[f.Length];
        for (int i = 0; i < f.Length; i++) {
            object o = f[i];
            string t = o == null ? "" : (o is double ? Util.F((double)o) : (o is bool ? ((bool)o ? "1" : "0") : Convert.ToString(o, Util.Inv)));
            parts[i] = Esc(t);
        }
        return string.Join("\t", parts);
    }
    public static string[] Split(string line) {
        // The line is split on raw tabs before unescaping, because escaped tabs no longer contain
        // a tab character.
        var f = line.Split('\t');
        for (int i = 0; i < f.Length; i++) {
            f[i] = Unesc(f[i]);
        }
        return f;
    }
    /// <summary>
    /// Short records read as empty past their last field rather than failing.
    /// </summary>
    public static string Get(string[] f, int i) { return i < f.Length ? f[i] : ""; }

    /** Semicolon-separated value lists. */
    public static List<string> SplitList(string s) {
        // Newlines split as well as semicolons. Items are trimmed, empty ones dropped, and
        // duplicates removed in first-seen order: "a; b;;a" gives a, b.
        return new List<string>((s ?? "").Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x != "").Distinct());
    }
    public static string JoinList(IEnumerable<string> l) {
        // Semicolons inside items become commas so that SplitList gives back the same number of
        // items.
        return string.Join(";", (l ?? new string[0]).Select(x => (x ?? "").Replace(";", ",").Trim()).Where(x => x != ""));
    }

    /// <summary>
    /// A lazy iterator: a file that cannot be read yields nothing. Stripping the \r makes CRLF
    /// files behave like LF ones.
    /// </summary>
    public static IEnumerable<string[]> ReadFile(string path) {
        string text = Util.ReadShared(path);
        if (text == null) {
            yield break;
        }
        foreach (var line in text.Split('\n')) {
            string l = line.TrimEnd('\r');
            if (l.Length == 0 || l[0] == '#') {
                continue;
            }
            yield return Split(l);
        }
    }
}
}
