using System;
using System.IO;
using System.Windows.Forms;

namespace LORVOTIA
{
    // The error log that Help > ERROR LOG opens. Logging must never raise a second error.
    public static class Crash
    {
        public static void Report(Exception ex, bool tell)
        {
            try
            {
                Directory.CreateDirectory(Paths.Data);
                File.AppendAllText(Paths.Errors, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Util.Inv) + "  " + ex + Environment.NewLine + Environment.NewLine);
            }
            catch { }
            // No dialog during the UI self-test, which must run unattended.
            if (!tell || Environment.GetEnvironmentVariable("LORVOTIA_UITEST") == "1") return;
            try
            {
                MessageBox.Show("Something went wrong: " + (ex == null ? "unknown error" : ex.Message) + "\n\nThe details are saved in " + Paths.Errors + " (Help > ERROR LOG).",
                    "GALBENO Trade Journal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }
    }
}
