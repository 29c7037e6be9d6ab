using System;
using System.Windows.Forms;

namespace LORVOTIA {
/* ========================================================================= *
 *  Server time.  Prices and EA timestamps are in broker server time; every
 *  stored timestamp is UTC.
 * ========================================================================= */
public static class ServerTime {
    /** US rule: clocks move at 02:00 New York on the second Sunday of March and the first
     *  Sunday of November. */
    static DateTime NthSunday(int y, int m, int n) {
        var d = new DateTime(y, m, 1);
        while (d.DayOfWeek != DayOfWeek.Sunday) {
            d = d.AddDays(1);
        }
        return d.AddDays(7 * (n - 1));
    }
    public static bool UsDst(DateTime utc) {
        // With March 1 a Sunday, the second Sunday is March 8, and the switch is at 07:00 UTC.
        var start = NthSunday(utc.Year, 3, 2).AddHours(7);      // 02:00 NY = 07:00 UTC
        var end = NthSunday(utc.Year, 11, 1).AddHours(6);       // 02:00 NY = 06:00 UTC
        return utc >= start && utc < end;
    }
    /** Brokers on GMT+2 / GMT+3 follow the US daylight-saving calendar: for those offsets
     *  the offset in force at the given time is used (GMT+3 during US summer time, else
     *  GMT+2).  Other offsets pass through unchanged. */
    public static DateTime ToUtc(long serverUnix, long offsetNow) {
        if (offsetNow == 7200 || offsetNow == 10800) {
            // Rough UTC at GMT+2, used only to decide which offset applied; near a switch hour the
            // guess can pick the other side.
            var day = Util.FromUnix(serverUnix - 7200);
            return Util.FromUnix(serverUnix - (UsDst(day) ? 10800 : 7200));
        }
        // Any other offset is applied as fixed, with no daylight-saving change.
        return Util.FromUnix(serverUnix - offsetNow);
    }
    public static long OffsetAt(DateTime utc, long offsetNow) {
        if (offsetNow == 7200 || offsetNow == 10800) {
            return UsDst(utc) ? 10800 : 7200;
        }
        return offsetNow;
    }
}
}
