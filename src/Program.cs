using System;
using System.Windows.Forms;

namespace LORVOTIA
{
    static class Program
    {
        /// <summary>
        /// The start. --uitest runs the UI self-test before anything touches Paths or Store;
        /// --install opens the per-user installer.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (Array.IndexOf(args, "--uitest") >= 0) return UiTest.Run();
            Application.ThreadException += (s, e) => Crash.Report(e.Exception, true);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash.Report(e.ExceptionObject as Exception, true);
            Application.Run(Array.IndexOf(args, "--install") >= 0 ? (Form)new InstallForm() : new MainForm());
            return 0;
        }
    }
}
