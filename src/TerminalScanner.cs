/*
 * Finds MetaTrader 4 and 5 terminals on this machine and installs the EA into them. Scan first
 * lists the data folders under Paths.MQRoot, using each one's origin.txt to link it to its install
 * folder. It then searches Program Files and ExtraFolders for terminal executables, adding
 * portable terminals and installs that have no data folder yet. Entries are deduplicated by key.
 * The running flags are set next, and the EA state comes from comparing the installed file with
 * the supplied ex4 or ex5 bytes. TerminalInfo derives the MQL, Experts and EA file paths from
 * DataDir and Platform, and InstallEa writes the file there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LORVOTIA {
/** A MetaTrader terminal that exists on this machine. */
public class TerminalInfo {
    public string Platform = "";    // MT4 / MT5
    public string Name = "";        // display name: from origin.txt, else the install folder
    public string InstallDir = "";  // the terminal's program folder
    public string DataDir = "";     // %APPDATA%\MetaQuotes\Terminal\<hash>, blank for a one-shot run
    public string Exe = "";         // terminal.exe / terminal64.exe
    public bool Portable;
    public bool Running;
    public string EaState = "";     // Installed / Update / Missing / Run once

    /// <summary>
    /// Lowercased, so the same data folder reached with different casing is only listed once.
    /// </summary>
    public string Key {
        get { return (DataDir ?? "").ToLowerInvariant(); }
    }
    /// <summary>
    /// With a blank DataDir this and the paths built on it are all blank.
    /// </summary>
    public string MqlDir {
        get {
            return DataDir == "" ? "" : Path.Combine(DataDir, Platform == "MT4" ? "MQL4" : "MQL5");
        }
    }
    public string ExpertsDir {
        get { return DataDir == "" ? "" : Path.Combine(Path.Combine(MqlDir, "Experts"), "GALBENO Technical Solutions"); }
    }
    public string EaFile {
        get {
            if (ExpertsDir == "") {
                return "";
            }
            return Path.Combine(ExpertsDir, "GALBENO Trade Journal" + (Platform == "MT4" ? ".ex4" : ".ex5"));
        }
    }
}

public static class TerminalScanner {
    /** Extra places to look for an MT4/MT5 install. */
    public static List<string> ExtraFolders = new List<string>();

    /// <summary>
    /// terminal64.exe is preferred when both executables sit in the folder.
    /// </summary>
    static string ExeIn(string dir) {
        if (string.IsNullOrEmpty(dir)) {
            return "";
        }
        foreach (string n in new[] { "terminal64.exe", "terminal.exe" }) {
            var p = Path.Combine(dir, n);
            if (File.Exists(p)) {
                return p;
            }
        }
        return "";
    }
    /// <summary>
    /// MQL5 is checked first, so a folder holding both MQL4 and MQL5 counts as MT5.
    /// </summary>
    static string PlatformOf(string dir) {
        if (Directory.Exists(Path.Combine(dir, "MQL5"))) {
            return "MT5";
        }
        if (Directory.Exists(Path.Combine(dir, "MQL4"))) {
            return "MT4";
        }
        return "";
    }

    /** One data folder per terminal install. Installs without a data folder yet
     *  come back as "Run once" entries. */
    public static List<TerminalInfo> Scan(byte[] ex5, byte[] ex4) {
        var list = new List<TerminalInfo>();
        var seen = new HashSet<string>();
        // Holds the install folders named by origin.txt, compared case-insensitively, so the
        // folder search can skip installs whose data folder is already listed.
        var exeToInstall = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (Directory.Exists(Paths.MQRoot)) {
            foreach (var d in Directory.GetDirectories(Paths.MQRoot)) {
                var name = Path.GetFileName(d);
                // Skips the shared Common and Community folders, which are not terminal data
                // folders.
                if (name.Equals("Common", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Community", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                var plat = PlatformOf(d);
                if (plat == "") {
                    continue;
                }
                string install = "";
                var marker = Path.Combine(d, "origin.txt");
                if (File.Exists(marker)) {
                    try {
                        // Whitespace, NUL padding and a trailing backslash are trimmed so the path
                        // matches the d.TrimEnd('\\') form compared later. If the read fails,
                        // install stays blank, Exe is blank and the hash folder name is used as
                        // the display name.
                        install = File.ReadAllText(marker).Trim().Trim('\0').TrimEnd('\\');
                    } catch { }
                }
                var t = new TerminalInfo {
                    Platform = plat, DataDir = d, InstallDir = install, Exe = ExeIn(install),
                    Name = install != "" ? Path.GetFileName(install) : name
                };
                if (install != "") {
                    exeToInstall.Add(install);
                }
                if (seen.Add(t.Key)) {
                    list.Add(t);
                }
            }
        }
        // Portable folders, and exes sitting straight in a scanned / configured folder.
        var roots = new List<string>();
        // With LORVOTIA_ROOT set, the Program Files folders are skipped and only ExtraFolders are
        // scanned.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LORVOTIA_ROOT"))) {
            foreach (var sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }) {
                try {
                    var x = Environment.GetFolderPath(sf);
                    if (!string.IsNullOrEmpty(x) && !roots.Contains(x)) {
                        roots.Add(x);
                    }
                } catch { }
            }
        }
        foreach (var root in roots.Concat(ExtraFolders)) {
            if (!Directory.Exists(root)) {
                continue;
            }
            // Only the root itself and its direct subfolders are searched, one level deep.
            var candidates = new List<string> { root };
            try {
                candidates.AddRange(Directory.GetDirectories(root));
            } catch { }
            foreach (var d in candidates) {
                var exe = ExeIn(d);
                if (exe == "") {
                    continue;
                }
                var plat = PlatformOf(d);
                var t = new TerminalInfo {
                    InstallDir = d.TrimEnd('\\'), Exe = exe, Name = Path.GetFileName(d.TrimEnd('\\'))
                };
                if (plat != "") {                        // a portable terminal carries its own data folder
                    t.Platform = plat;
                    t.DataDir = d;
                    t.Portable = true;
                } else {
                    // No MQL folder here means the data folder lives under AppData. If origin.txt
                    // already led to this install, the entry would be a duplicate.
                    if (exeToInstall.Contains(t.InstallDir)) {
                        continue;                        // its data folder is already listed
                    }
                    // Without a data folder the platform is guessed from the executable's name.
                    t.Platform = Path.GetFileName(exe).Equals("terminal64.exe", StringComparison.OrdinalIgnoreCase) ? "MT5" : "MT4";
                    t.DataDir = "";
                    t.EaState = "Run once";
                }
                // Run-once entries have no data folder, so they are deduplicated by install path
                // under a separate prefix.
                var key = t.DataDir != "" ? t.Key : "install:" + t.InstallDir.ToLowerInvariant();
                if (seen.Add(key)) {
                    list.Add(t);
                }
            }
        }
        // Must run after the list is complete, because it matches each entry's Exe.
        MarkRunning(list);
        foreach (var t in list) {
            // Entries already marked "Run once" keep that state.
            if (t.EaState == "") {
                t.EaState = EaStateOf(t, t.Platform == "MT4" ? ex4 : ex5);
            }
        }
        // Sorts by platform descending, so MT5 comes before MT4, then by name ignoring case.
        list.Sort(delegate (TerminalInfo a, TerminalInfo b) {
            int c = string.CompareOrdinal(a.Platform, b.Platform);
            return c == 0 ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) : -c;
        });
        return list;
    }

    /// <summary>
    /// Collects the full executable paths of running terminal processes; a process whose main
    /// module cannot be read is skipped. An entry is Running when its Exe matches one of these,
    /// ignoring case.
    /// </summary>
    static void MarkRunning(List<TerminalInfo> list) {
        var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in new[] { "terminal64", "terminal" }) {
            System.Diagnostics.Process[] ps;
            try {
                ps = System.Diagnostics.Process.GetProcessesByName(n);
            } catch {
                continue;
            }
            foreach (var p in ps) {
                try {
                    running.Add(p.MainModule.FileName);
                } catch { } finally { p.Dispose(); }
            }
        }
        foreach (var t in list) {
            t.Running = t.Exe != "" && running.Contains(t.Exe);
        }
    }

    /// <summary>
    /// Without reference bytes, or when the existing file cannot be read, an existing EA counts as
    /// "Installed". "Update" is given only when the bytes differ.
    /// </summary>
    public static string EaStateOf(TerminalInfo t, byte[] ea) {
        if (t.DataDir == "") {
            return "Run once";
        }
        if (!File.Exists(t.EaFile)) {
            return "Missing";
        }
        if (ea == null) {
            return "Installed";
        }
        try {
            return File.ReadAllBytes(t.EaFile).SequenceEqual(ea) ? "Installed" : "Update";
        } catch {
            return "Installed";
        }
    }

    /// <summary>
    /// Creates the Experts folder if needed and overwrites any existing EA. On failure it returns
    /// false with the message in err and leaves EaState unchanged.
    /// </summary>
    public static bool InstallEa(TerminalInfo t, byte[] ea, out string err) {
        err = "";
        if (t.DataDir == "") {
            err = "Start this terminal once so it creates its data folder.";
            return false;
        }
        if (ea == null) {
            err = "EA file not found inside the app.";
            return false;
        }
        try {
            Directory.CreateDirectory(t.ExpertsDir);
            File.WriteAllBytes(t.EaFile, ea);
            t.EaState = "Installed";
            return true;
        } catch (Exception ex) {
            err = ex.Message;
            return false;
        }
    }
}
}
