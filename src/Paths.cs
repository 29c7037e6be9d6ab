using System;
using System.IO;

namespace LORVOTIA {
/* ========================================================================= *
 *  Shared paths.  The MetaQuotes tree stays authoritative - these are just
 *  where the app looks for it.
 * ========================================================================= */
public static class Paths {
    public static string AppData {
        // LORVOTIA_ROOT replaces the roaming AppData folder for every path below, including where
        // MetaTrader folders are looked for.
        get { string o = Environment.GetEnvironmentVariable("LORVOTIA_ROOT"); return string.IsNullOrEmpty(o) ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) : o; }
    }
    public static string MQRoot {
        get { return Path.Combine(Path.Combine(AppData, "MetaQuotes"), "Terminal"); }
    }
    public static string Common {
        // The folder the EA and app share through the terminals' common Files folder.
        get { return Path.Combine(Path.Combine(Path.Combine(MQRoot, "Common"), "Files"), "BHJournal"); }
    }
    public static string Data {
        get { return Path.Combine(AppData, "GALBENO Trade Journal"); }
    }
    public static string Cache {
        get { return Path.Combine(Data, "cache"); }
    }
    public static string Shots {
        get { return Path.Combine(Data, "screenshots"); }
    }
    public static string Backups {
        get { return Path.Combine(Data, "backups"); }
    }
    public static string Errors {
        get { return Path.Combine(Data, "app_errors.txt"); }
    }
    /** Where the application itself lives. */
    public static string LocalApp {
        get {
            string o = Environment.GetEnvironmentVariable("LORVOTIA_LOCAL");
            // LORVOTIA_LOCAL replaces only the local AppData base of the app's own folder.
            string lad = string.IsNullOrEmpty(o) ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : o;
            return Path.Combine(Path.Combine(lad, "Programs"), "GALBENO Trade Journal");
        }
    }
    /// <summary>
    /// Errors is a file, not a folder, so it is not created here.
    /// </summary>
    public static void Ensure() {
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Cache);
        Directory.CreateDirectory(Shots);
        Directory.CreateDirectory(Backups);
    }
}
}
