using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LORVOTIA {
    // The licence: a key that the vendor's licence server has accepted. Only that server's yes
    // makes Valid true. The key is kept in the data folder and checked with the server again on
    // first use after each start.
    public static class Licence {
        const string Server = "https://vendor.example/api/licence";
        static bool? valid;
        static string status;

        static string FileName { get { return Path.Combine(Paths.Data, "licence.txt"); } }

        // The stored key, "" when none.
        internal static string Key { get { return (Util.ReadShared(FileName) ?? "").Trim(); } }

        public static bool Valid { get { Check(); return valid == true; } }
        public static string Status { get { Check(); return status; } }

        static void Check() {
            if (valid != null) return;
            string key = Key, why = "";
            valid = key != "" && Ask(key, out why);
            status = key == "" ? "No licence activated on this PC." : valid == true ? "Licence active on this PC. " + why : "Licence not confirmed: " + why;
        }

        // Sends key to the licence server. On its yes the key is stored and the licence is valid;
        // on no, a licence already active stays as it was. answer is the server's reason.
        public static bool Activate(string key, out string answer) {
            Check();
            key = (key ?? "").Trim();
            bool ok = Ask(key, out answer);
            if (ok) { Util.WriteAtomic(FileName, key); valid = true; status = "Licence active on this PC. " + answer; }
            else if (valid != true) status = "Not activated: " + answer;
            return ok;
        }

        // True only for a 200 answer of the licence server that says "valid":true.
        static bool Ask(string key, out string why) {
            try {
                string text;
                int code = Web.Call(Server, "{\"product\":\"GALBENO Trade Journal\",\"key\":" + Coach.Json(key) + "}", new string[0], 15000, out text);
                why = Ai.Field(text, "message");
                if (why == "") why = "the licence server answered " + code + ".";
                return code == 200 && text.Replace(" ", "").Contains("\"valid\":true");
            }
            catch (Exception ex) { why = "could not reach the licence server (" + ex.Message + ")."; return false; }
        }
    }

    // Help > LICENCE: the licence state and the activation of a key.
    public class LicenceForm : DarkForm {
        public LicenceForm(bool startup) : base("Licence", 540, 280) {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            var card = new CardPanel("GALBENO Trade Journal licence") { Location = new Point(14, 14), Size = new Size(512, 206) };
            var state = new Label { Text = Licence.Status, Location = new Point(18, 46), Size = new Size(476, 40), ForeColor = Theme.Text, Font = Theme.Body, UseMnemonic = false };
            var key = MainForm.Box(330, false);
            key.Location = new Point(150, 96);
            var answer = new Label {
                Text = "Paste the licence key from your purchase e-mail. ACTIVATE checks it with the GALBENO licence server.",
                Location = new Point(18, 136), Size = new Size(476, 56), ForeColor = Theme.Dim, Font = Theme.Small, UseMnemonic = false
            };
            card.Controls.AddRange(new Control[] { state, L("Licence key", 18, 99), key, answer });

            var act = BButton.Primary("ACTIVATE", 130);
            act.Location = new Point(396, 234);
            act.Click += delegate {
                if (key.Text.Trim() == "") { answer.ForeColor = Theme.Red; answer.Text = "Type or paste your licence key first."; key.Focus(); return; }
                act.Enabled = false;
                answer.ForeColor = Theme.Dim; answer.Text = "Asking the licence server…"; answer.Update();
                string msg;
                bool ok = Licence.Activate(key.Text, out msg);
                answer.ForeColor = ok ? Theme.Green : Theme.Red;
                answer.Text = (ok ? "Activated. " : "Not activated: ") + msg;
                state.Text = Licence.Status;
                act.Enabled = true;
            };
            var close = new BButton("CLOSE", 110);
            close.Location = new Point(276, 234);
            close.Click += delegate { Close(); };
            Controls.Add(card);
            Controls.Add(act);
            Controls.Add(close);
        }
    }
}
