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

        static AiProvider P(string id) { return Ai.All.Single(p => p.Id == id); }

        // The journal context as the coach page builds it: 3 trades, net +60, one loss.
        static string Context()
        {
            var d = new DateTime(2024, 1, 8, 9, 0, 0, DateTimeKind.Utc);
            var trades = new[] { 100.0, -50, 10 }.Select((net, i) => new Trade { Login = "A", Symbol = "EURUSD", Lots = 1, OpenUtc = d.AddHours(i), CloseUtc = d.AddHours(i).AddMinutes(30), Profit = net }).ToList();
            return Coach.Context(trades, new DataHub(new Store()), t => t.CloseUtc.Date, new List<Insight>());
        }

        [Fact]
        public void AskSpeaksEachProvidersRequestShape()
        {
            string ctx = Context();
            Assert.Contains("Trades: 3, net P/L 60, win rate 66.7%", ctx);
            using (new StandIn())
                foreach (string id in new[] { "groq", "claude", "gemini", "ollama" })
                {
                    AiProvider p = P(id);
                    string used = Ai.Model(new Settings(), p);
                    string ans = Ai.Ask(p, p.NeedsKey ? "test-key" : "", ref used, ctx, Q);
                    Assert.StartsWith("[stand-in " + id + ", model " + p.DefModel, ans);
                    Assert.Contains("You asked: " + Q, ans);
                    Assert.Contains("Your journal shows 3 trades, net 60, win rate 66.7%.", ans);
                    Assert.Contains("Coach instructions received.", ans);
                    Assert.Equal(p.DefModel, used);
                }
        }

        [Fact]
        public void AskHandlesRefusalsAndRetiredModels()
        {
            using (new StandIn())
            {
                string used = "claude-sonnet-4-5";
                var ex = Assert.Throws<Exception>(() => Ai.Ask(P("claude"), "", ref used, "Trades: 1", Q));
                Assert.Contains("Claude refused the key (401)", ex.Message);
                Assert.Contains("Settings > AI coach", ex.Message);

                // A model the service no longer lists is swapped for one it does, handed back in used.
                used = "gemini-1.0-pro";
                string ans = Ai.Ask(P("gemini"), "test-key", ref used, "Trades: 1", Q);
                Assert.Equal("gemini-2.5-flash", used);
                Assert.StartsWith("[stand-in gemini, model gemini-2.5-flash] You asked: " + Q, ans);
                used = "retired-model";
                Ai.Ask(P("openrouter"), "test-key", ref used, "Trades: 1", Q);
                Assert.Equal("meta-llama/llama-3.3-70b-instruct:free", used);

                // Without a licence the relay refuses before sending: the stand-in's own refusal
                // would read otherwise.
                var relay = Ai.All.Single(p => p.IsRelay);
                Assert.False(Licence.Valid);
                used = Ai.Model(new Settings(), relay);
                ex = Assert.Throws<Exception>(() => Ai.Ask(relay, "", ref used, "Trades: 1", Q));
                Assert.Equal("The GALBENO AI Coach comes with a valid licence on this PC: Help > Licence.", ex.Message);
            }
        }

        [Fact]
        public void SettingsSavedByTheAiCardReadBack()
        {
            Environment.SetEnvironmentVariable("LORVOTIA_ROOT", Path.Combine(Path.GetTempPath(), "lorvotia_ai_" + Guid.NewGuid().ToString("N")));
            var s = Store.Load();
            // Nothing saved and no licence: a provider that needs a key, so the page asks for one.
            Assert.True(Ai.Current(s.Settings).NeedsKey);
            Assert.Equal("", Ai.Key(s.Settings, Ai.Current(s.Settings)));
            // As the card's SAVE stores them: a pinned model for Claude, then Ollama with its default.
            s.Settings.Set("aiprov", "claude"); s.Settings.Set("aikey.claude", "sk-test"); s.Settings.Set("aimodel.claude", "claude-haiku-4-5");
            s.SaveSettings();
            var r = Store.Load().Settings;
            Assert.Same(P("claude"), Ai.Current(r));
            Assert.Equal("sk-test", Ai.Key(r, Ai.Current(r)));
            Assert.Equal("claude-haiku-4-5", Ai.Model(r, Ai.Current(r)));
            s.Settings.Set("aiprov", "ollama"); s.Settings.Set("aikey.ollama", ""); s.Settings.Set("aimodel.ollama", "");
            s.SaveSettings();
            r = Store.Load().Settings;
            Assert.Same(P("ollama"), Ai.Current(r));
            Assert.Equal("llama3.2", Ai.Model(r, Ai.Current(r)));
            Assert.Equal("sk-test", Ai.Key(r, P("claude")));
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
