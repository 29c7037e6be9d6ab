using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace LORVOTIA.Tests
{
    /// <summary>
    /// Test helpers: a fresh data folder, the message pump, the control tree, clicks and answers to
    /// the program's own dialogs.
    /// </summary>
    static class App
    {
        /// <summary>A new empty LORVOTIA_ROOT (data, terminals and the common folder live under it).</summary>
        public static string Fresh(string what)
        {
            string d = Path.Combine(Path.GetTempPath(), "lorvotia_" + what + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            Environment.SetEnvironmentVariable("LORVOTIA_ROOT", d);
            Environment.SetEnvironmentVariable("LORVOTIA_UITEST", "1");
            // Mono's file dialogs open in the folder they last used, kept in ~/.mono/mwf_config. One
            // that has gone since (an earlier run's temp folder) sends them to ~/Desktop, and where
            // that is missing too an unanswered message box stops the run. Each test starts them in
            // an empty folder of its own: closing a dialog that is drawing thumbnails can hang Mono.
            var config = typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig");
            if (config != null) config.GetMethod("SetValue", BindingFlags.Static | BindingFlags.Public)
                .Invoke(null, new object[] { "FileDialog", "LastFolder", Directory.CreateDirectory(Path.Combine(d, "dialogs")).FullName });
            return d;
        }

        /// <summary>The main window on the current data folder, shown past the first-run welcome.</summary>
        public static MainForm Open(int pump)
        {
            var f = new MainForm();
            f.S.Settings.Set("welcomed", "1");
            f.Show();
            Pump(pump);
            return f;
        }

        /// <summary>A shown main window with the sample data loaded, as after the welcome's Yes.</summary>
        public static MainForm WithSample()
        {
            var f = new MainForm();
            f.S.Settings.Set("welcomed", "1");
            Sample.Load(f.S);
            f.Show();
            Pump(300);
            return f;
        }

        public static void Pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        public static IEnumerable<Control> All(Control c) { return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All)); }

        public static T Find<T>(Control root, Func<T, bool> which = null) where T : Control
        {
            return All(root).OfType<T>().First(x => which == null || which(x));
        }

        /// <summary>The button (or any control) with this text, clicked as the user clicks it.</summary>
        public static void Click(Control root, string text)
        {
            Click(Find<Control>(root, c => c.Text == text));
        }

        public static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>Reads a private field of the form, for checks only.</summary>
        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        /// <summary>The toast line under the pages.</summary>
        public static string Toast(MainForm f) { return Field<Label>(f, "toast").Text; }

        /// <summary>Calls a private method of the form, as the page's own handlers do.</summary>
        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        /// <summary>
        /// Answers the next modal dialog (a message box or one of the program's forms) once it is
        /// shown: fill may set its controls, then it closes with the given result. Returns the
        /// texts of the dialogs that were answered.
        /// </summary>
        public static List<string> Answer(DialogResult result, Action<Form> fill = null, int count = 1)
        {
            var seen = new List<string>();
            var t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                var d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible);
                if (d == null) return;
                // Mono's message box paints its text from a private field instead of a label.
                var box = d.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                seen.Add(d.Text + " | " + (box != null ? box.GetValue(d) + " | " : "") + string.Join(" | ", All(d).Select(c => c.Text).Where(x => !string.IsNullOrEmpty(x))));
                if (fill != null) fill(d);
                d.DialogResult = result;
                if (seen.Count >= count) t.Stop();
            };
            t.Start();
            return seen;
        }
    }
}
