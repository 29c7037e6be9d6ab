using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LORVOTIA;
using Xunit;

namespace LORVOTIA.Tests
{
    // Runs stubs/stand_in_server.py on a free port and points LORVOTIA_HOST at it; Dispose stops it.
    sealed class StandIn : IDisposable
    {
        readonly Process p;

        public StandIn()
        {
            Environment.SetEnvironmentVariable("LORVOTIA_ROOT", Path.Combine(Path.GetTempPath(), "lorvotia_ai_" + Guid.NewGuid().ToString("N")));
            string dir = Path.GetDirectoryName(new Uri(typeof(StandIn).Assembly.CodeBase).LocalPath);
            while (!File.Exists(Path.Combine(dir, "stubs", "stand_in_server.py")))
                dir = Path.GetDirectoryName(dir) ?? throw new InvalidOperationException("stubs/stand_in_server.py not found above the test assembly");
            p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "stand_in_server.py") + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
            string ready = p.StandardOutput.ReadLine() ?? "";
            Assert.StartsWith("READY ", ready);
            Environment.SetEnvironmentVariable("LORVOTIA_HOST", "http://127.0.0.1:" + ready.Substring(6).Trim());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LORVOTIA_HOST", null);
            try { p.Kill(); p.WaitForExit(5000); } catch { }
            p.Dispose();
        }
    }

    public class AiTests
    {
        const string Q = "What is my biggest leak?";

        /// <summary>Types the question, clicks ASK THE COACH and waits (at most 20 s) until the answer is in.</summary>
        static string Ask(MainForm f)
        {
            App.Field<TextBox>(f, "cAsk").Text = Q;
            App.Click(f, "ASK THE COACH");
            var ask = App.Field<BButton>(f, "cAskBtn");
            for (int i = 0; i < 200 && !ask.Enabled; i++) App.Pump(100);
            return App.Field<TextBox>(f, "cAnswer").Text;
        }

        [Fact]
        public void TheCoachPageAsksTheAiChosenOnTheSettingsCard()
        {
            using (new StandIn())
            {
                // 3 trades: +100, -50, +10, so net 60 and 2 of 3 winners
                App.Fresh("ai");
                var s = Store.Load();
                var d = new DateTime(2024, 1, 8, 9, 0, 0, DateTimeKind.Utc);
                s.Manual.AddRange(new[] { 100.0, -50, 10 }.Select((net, i) => new ManualTrade { Id = "t" + i, Account = "Hand", Symbol = "EURUSD", Side = 1, Lots = 1,
                    OpenPrice = 1, ClosePrice = 1, OpenUtc = d.AddHours(i), CloseUtc = d.AddHours(i).AddMinutes(30), NetPL = net }));
                s.SaveAll();
                using (var f = App.Open(200))
                {
                    // nothing saved yet: the page asks for a key instead of sending
                    f.Show("coach");
                    Assert.StartsWith("Pick an AI and add its key first: Settings > AI coach.", Ask(f));

                    // one provider of each request shape, asked with its default model
                    var models = new Dictionary<string, string> { { "groq", "llama-3.3-70b-versatile" }, { "claude", "claude-sonnet-4-5" },
                        { "gemini", "gemini-2.5-flash" }, { "ollama", "llama3.2" } };
                    foreach (var m in models)
                    {
                        f.Show("settings");
                        var prov = App.Field<ComboBox>(f, "sProv");
                        prov.SelectedItem = Ai.All.Single(p => p.Id == m.Key);
                        if (App.Field<TextBox>(f, "sKey").Enabled) App.Field<TextBox>(f, "sKey").Text = "test-key";
                        // for Gemini a model it no longer lists: the page asks again with one it lists and keeps that
                        if (m.Key == "gemini") App.Field<TextBox>(f, "sModel").Text = "gemini-1.0-pro";
                        App.Click(prov.Parent, "SAVE");
                        f.Show("coach");
                        string ans = Ask(f);
                        Assert.StartsWith("[stand-in " + m.Key + ", model " + m.Value + "] You asked: " + Q, ans);
                        Assert.Contains("Your journal shows 3 trades, net 60, win rate 66.7%.", ans);
                        Assert.Contains("Coach instructions received.", ans);
                    }
                    Assert.Equal("gemini-2.5-flash", Store.Load().Settings.Get("aimodel.gemini", ""));

                    App.Click(f, "COPY ANSWER");
                    Assert.EndsWith("Copied.", App.Toast(f));
                    Assert.Equal(App.Field<TextBox>(f, "cAnswer").Text, Clipboard.GetText());

                    var link = App.Field<LinkLabel>(f, "cSwitch");
                    Assert.Equal("SWITCH AI ›", link.Text);
                    App.Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
                    Assert.True(App.Field<Dictionary<string, Panel>>(f, "pages")["settings"].Visible);
                    Assert.True(App.Field<ComboBox>(f, "sProv").Focused);
                }
            }
        }
    }

    public class HelpTests
    {
        [Fact]
        public void TheHelpPageShowsTheGuideAndTheLicenceIsRefusedWithoutTheVendorsServer()
        {
            // The stand-in runs and LORVOTIA_HOST points at it: the licence server is still called as written.
            using (new StandIn())
            {
                App.Fresh("help");
                using (var f = App.Open(200))
                {
                    f.Show("help");
                    var page = App.Field<Dictionary<string, Panel>>(f, "pages")["help"];
                    var cards = page.Controls.OfType<CardPanel>().ToList();
                    Assert.Equal(HelpText.Sections.Select(x => x[0] + "|" + x[1]), cards.Select(c => c.Title + "|" + c.Controls[0].Text));

                    App.Click(page, "ERROR LOG");
                    Assert.EndsWith("No errors logged.", App.Toast(f));

                    var said = new List<string>();
                    App.Answer(DialogResult.Cancel, d =>
                    {
                        Func<string> answer = () => App.All(d).OfType<Label>().Last().Text;
                        App.Click(d, "ACTIVATE");
                        said.Add(answer());
                        App.Find<TextBox>(d).Text = "ABCD-1234-EFGH-5678";
                        App.Click(d, "ACTIVATE");
                        said.Add(answer());
                        said.Add(App.All(d).OfType<Label>().First().Text);
                    });
                    App.Click(page, "LICENCE");
                    Assert.Equal("Type or paste your licence key first.", said[0]);
                    Assert.StartsWith("Not activated: could not reach the licence server (", said[1]);
                    Assert.Equal(said[1], said[2]);
                    Assert.False(Licence.Valid);
                    Assert.False(File.Exists(Path.Combine(Paths.Data, "licence.txt")));
                }
            }
        }
    }
}
