using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace LORVOTIA
{
    // The per-user installer (started with --install): copies the program and the files it
    // brings along into Paths.LocalApp, then starts the installed copy. Opening it writes nothing.
    public class InstallForm : DarkForm
    {
        private readonly Label err;

        public InstallForm() : base("Install GALBENO Trade Journal", 560, 300)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            // It is the only window when started with --install.
            StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true;

            int y = 20;
            byte[] logo = Payload.BigLogo;
            if (logo != null)
            {
                try
                {
                    Controls.Add(new PictureBox { Image = Image.FromStream(new MemoryStream(logo)), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(20, y), Size = new Size(520, 140), BackColor = Theme.Bg });
                    y += 156;
                }
                catch { }
            }
            Controls.Add(MainForm.Lbl("Install GALBENO Trade Journal", Theme.H2, Theme.Text, 20, y));
            y += 42;
            Controls.Add(L("It is installed for your Windows user only - no administrator rights needed.", 20, y));
            y += 34;
            Controls.Add(H("Install folder", 20, y));
            y += 22;
            Controls.Add(new Label { Text = Paths.LocalApp, Location = new Point(20, y), Size = new Size(520, 40), ForeColor = Theme.Text, Font = Theme.Body, UseMnemonic = false });
            y += 44;
            err = MainForm.Lbl("", Theme.Small, Theme.Red, 20, y);
            err.MaximumSize = new Size(520, 0);
            Controls.Add(err);
            y += 30;

            var ok = BButton.Primary("INSTALL", 130);
            ok.Location = new Point(410, y);
            ok.Click += delegate { Install(); };
            var cancel = new BButton("CANCEL", 110);
            cancel.Location = new Point(288, y);
            cancel.Click += delegate { Close(); };
            Controls.Add(ok);
            Controls.Add(cancel);
            ClientSize = new Size(560, y + 56);
        }

        private void Install()
        {
            try
            {
                // The program is the assembly this code runs in, taken from where it was loaded
                // (CodeBase, not a shadow copy); the payload files sit beside it (see Payload),
                // the EA files possibly in its EA subfolder.
                string exe = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath, from = Path.GetDirectoryName(exe), to = Paths.LocalApp, name = Path.GetFileName(exe);
                foreach (string n in new[] { name, name + ".config", "GALBENO Trade Journal.ex5", "GALBENO Trade Journal.ex4",
                    "GALBENO Trade Journal - User Guide.pdf", "logo.png", "biglogo.png" })
                    Copy(Path.Combine(from, n), Path.Combine(to, n));
                string ea = Path.Combine(from, "EA");
                if (Directory.Exists(ea))
                    foreach (string p in Directory.GetFiles(ea, "*", SearchOption.AllDirectories))
                        Copy(p, Path.Combine(Path.Combine(to, "EA"), p.Substring(ea.Length + 1)));
                // Mono runs a started .exe itself, so this works there as well as on Windows.
                Process.Start(new ProcessStartInfo(Path.Combine(to, name)) { WorkingDirectory = to });
                Close();
            }
            catch (Exception ex) { err.Text = "Install failed: " + ex.Message; }
        }

        private static void Copy(string src, string dst)
        {
            // Files that are not there are skipped, and so is a file onto itself, which happens
            // when the installed copy is asked to install again.
            if (!File.Exists(src) || string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(src, dst, true);
        }
    }
}
