using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace LORVOTIA {
    // One AI service the coach can ask. Kind is the request shape: "openai" (chat completions),
    // "anthropic" (messages), "gemini" (generateContent) or "ollama" (chat).
    public class AiProvider {
        public string Id, Short, Name, Kind, Url, DefModel = "", KeyUrl = "", KeyButton = "GET A FREE KEY", Note, Prefer = "";
        public bool NeedsKey = true, NoModel, IsRelay;
        public override string ToString() { return Name; }
    }

    // The AI coach's providers, the choice stored in Settings and the question sent to them.
    public static class Ai {
        const string NoLicence = "The GALBENO AI Coach comes with a valid licence on this PC: Help > Licence.";

        // Built once: the Settings combo selects the saved provider by reference.
        static readonly AiProvider[] all = {
            new AiProvider { Id = "galbeno", Short = "GALBENO AI Coach", Name = "GALBENO AI Coach (with your licence)", Kind = "openai", Url = "https://vendor.example/api/ai/v1",
                NeedsKey = false, NoModel = true, IsRelay = true, KeyUrl = "https://vendor.example/", KeyButton = "GET A LICENCE",
                Note = "Included with a GALBENO Trade Journal licence: no key, no account elsewhere. Activate your licence under Help > Licence." },
            new AiProvider { Id = "groq", Short = "Groq", Name = "Groq (free key, very fast)", Kind = "openai", Url = "https://api.groq.com/openai/v1",
                DefModel = "llama-3.3-70b-versatile", Prefer = "versatile", KeyUrl = "https://console.groq.com/keys",
                Note = "Free key in a minute at console.groq.com, no card needed. Fast open models; the free tier has a daily limit." },
            new AiProvider { Id = "gemini", Short = "Gemini", Name = "Google Gemini (free key)", Kind = "gemini", Url = "https://generativelanguage.googleapis.com/v1beta",
                DefModel = "gemini-2.5-flash", Prefer = "flash", KeyUrl = "https://aistudio.google.com/app/apikey",
                Note = "Free key with a Google account at aistudio.google.com, no card needed." },
            new AiProvider { Id = "openrouter", Short = "OpenRouter", Name = "OpenRouter (free models)", Kind = "openai", Url = "https://openrouter.ai/api/v1",
                DefModel = "meta-llama/llama-3.3-70b-instruct:free", Prefer = ":free", KeyUrl = "https://openrouter.ai/keys",
                Note = "One free key for many models at openrouter.ai. Models ending in :free cost nothing." },
            new AiProvider { Id = "ollama", Short = "Ollama", Name = "Ollama (free, runs on this PC)", Kind = "ollama", Url = "http://localhost:11434",
                NeedsKey = false, DefModel = "llama3.2", KeyUrl = "https://ollama.com/download", KeyButton = "GET OLLAMA",
                Note = "Free and private: the model runs on this PC and nothing leaves it. Install Ollama, then pull a model (ollama pull llama3.2)." },
            new AiProvider { Id = "claude", Short = "Claude", Name = "Claude (Anthropic, paid)", Kind = "anthropic", Url = "https://api.anthropic.com/v1",
                DefModel = "claude-sonnet-4-5", Prefer = "sonnet", KeyUrl = "https://console.anthropic.com/settings/keys", KeyButton = "GET A KEY",
                Note = "The strongest answers. Billed to your own Anthropic account, usually a fraction of a cent per question." },
        };

        public static AiProvider[] All { get { return all; } }

        // The licensed relay leads the Settings card and is the first choice once a licence is active.
        public static bool RelayOn { get { return Licence.Valid; } }

        // The saved provider. Without a saved choice it is the relay when licensed, else Groq.
        public static AiProvider Current(Settings s) {
            string id = s.Get("aiprov", "");
            return all.FirstOrDefault(p => p.Id == id) ?? (RelayOn ? all[0] : all[1]);
        }

        public static string Key(Settings s, AiProvider p) { return s.Get("aikey." + p.Id, ""); }

        // A blank saved model follows the provider's current default.
        public static string Model(Settings s, AiProvider p) {
            string m = s.Get("aimodel." + p.Id, "");
            return m == "" ? p.DefModel : m;
        }

        // Sends the coach prompt, the journal context and the question. A model the service no
        // longer has is replaced once from its model list and handed back in model.
        public static string Ask(AiProvider p, string key, ref string model, string ctx, string q) {
            if (p.IsRelay) {
                if (!Licence.Valid) throw new Exception(NoLicence);
                key = Licence.Key;
            }
            string text;
            int code = Send(p, key, model, ctx, q, out text);
            if (!p.NoModel && code == 404) {
                string m = Pick(p, key, model);
                code = Send(p, key, m, ctx, q, out text);
                if (code / 100 == 2) model = m;
            }
            if (code / 100 != 2) throw new Exception(Problem(p, code, text));
            string ans = (p.Kind == "openai" || p.Kind == "ollama" ? Field(text, "content") : Coach.ExtractText(text)).Trim();
            if (ans == "") throw new Exception(p.Short + " sent an empty answer. Try again or pick another model in Settings > AI coach.");
            return ans;
        }

        static int Send(AiProvider p, string key, string model, string ctx, string q, out string text) {
            string sys = Coach.Json(Coach.SystemPrompt), user = Coach.Json(ctx + "\n\nQuestion: " + q), url, body;
            string[] head = { };
            if (p.Kind == "anthropic") {
                url = p.Url + "/messages"; head = new[] { "x-api-key", key, "anthropic-version", "2023-06-01" };
                body = "{\"model\":" + Coach.Json(model) + ",\"max_tokens\":1024,\"system\":" + sys + ",\"messages\":[{\"role\":\"user\",\"content\":" + user + "}]}";
            } else if (p.Kind == "gemini") {
                url = p.Url + "/models/" + model + ":generateContent?key=" + Uri.EscapeDataString(key);
                body = "{\"systemInstruction\":{\"parts\":[{\"text\":" + sys + "}]},\"contents\":[{\"role\":\"user\",\"parts\":[{\"text\":" + user + "}]}]}";
            } else {
                if (p.Kind == "ollama") url = p.Url + "/api/chat";
                else { url = p.Url + "/chat/completions"; head = new[] { "Authorization", "Bearer " + key }; }
                body = "{\"model\":" + Coach.Json(model) + (p.Kind == "ollama" ? ",\"stream\":false" : "")
                    + ",\"messages\":[{\"role\":\"system\",\"content\":" + sys + "},{\"role\":\"user\",\"content\":" + user + "}]}";
            }
            return Call(p, url, body, head, out text);
        }

        // Asks the provider's model list and takes the first model with the provider's preferred
        // word, else the first one, never the model that just failed.
        static string Pick(AiProvider p, string key, string old) {
            string text, url = p.Url + (p.Kind == "ollama" ? "/api/tags" : "/models") + (p.Kind == "gemini" ? "?key=" + Uri.EscapeDataString(key) : "");
            string[] head = p.Kind == "anthropic" ? new[] { "x-api-key", key, "anthropic-version", "2023-06-01" }
                : p.Kind == "openai" ? new[] { "Authorization", "Bearer " + key } : new string[0];
            int code = Call(p, url, null, head, out text);
            if (code / 100 != 2) throw new Exception(Problem(p, code, text));
            var names = Field(text, p.Kind == "gemini" || p.Kind == "ollama" ? "name" : "id").Split('\n')
                .Select(n => n.StartsWith("models/") ? n.Substring(7) : n).Where(n => n != "" && n != old).ToList();
            if (names.Count == 0) throw new Exception(p.Short + " no longer offers the model " + old + " and lists no other. Pick a model in Settings > AI coach.");
            return names.FirstOrDefault(n => p.Prefer != "" && n.Contains(p.Prefer)) ?? names[0];
        }

        static int Call(AiProvider p, string url, string body, string[] head, out string text) {
            try { return Web.Call(Web.Url(url), body, head, 100000, out text); }
            catch (WebException ex) {
                throw new Exception("Could not reach " + p.Short + ": " + ex.Message + (p.Kind == "ollama" ? " Is Ollama running on this PC?" : " Check your internet connection."));
            }
        }

        static string Problem(AiProvider p, int code, string text) {
            string why = Field(text, "message");
            if (why == "") why = Field(text, "error");
            if (why == "") why = text.Length > 200 ? text.Substring(0, 200) : text;
            if (code == 401 || code == 403 || why.IndexOf("API key", StringComparison.OrdinalIgnoreCase) >= 0)
                return p.Short + " refused the " + (p.IsRelay ? "licence" : "key") + " (" + code + "): " + why + (p.IsRelay ? "" : "\r\nCheck the key in Settings > AI coach.");
            return p.Short + " answered with an error (" + code + "): " + why;
        }

        // Every value of the named field, read the way Coach.ExtractText reads "text".
        internal static string Field(string json, string name) {
            return Coach.ExtractText(json.Replace("\"text\"", "\"-\"").Replace("\"" + name + "\"", "\"text\""));
        }
    }

    // The way out to the AI services and the licence server. Only the AI services' addresses go
    // through Url (in Ai's Call): LORVOTIA_HOST (e.g. "http://127.0.0.1:8765") replaces their
    // scheme, host and port, so runs and tests reach the stand-in on this machine; unset, the real
    // addresses stand. The licence server is always called as written.
    static class Web {
        public static string Url(string url) {
            string h = Environment.GetEnvironmentVariable("LORVOTIA_HOST");
            return string.IsNullOrEmpty(h) ? url : h.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        // Calls url as given: GET without a body, else POST of UTF-8 JSON; head holds name, value
        // pairs. Returns the status code with the answer's body in text. A service that can't be
        // reached throws WebException.
        public static int Call(string url, string body, string[] head, int timeout, out string text) {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var rq = (HttpWebRequest)WebRequest.Create(url);
            rq.Method = body == null ? "GET" : "POST"; rq.Timeout = timeout; rq.ReadWriteTimeout = timeout;
            for (int i = 0; i + 1 < head.Length; i += 2) rq.Headers[head[i]] = head[i + 1];
            if (body != null) {
                byte[] b = Encoding.UTF8.GetBytes(body);
                rq.ContentType = "application/json";
                using (var s = rq.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse rs;
            try { rs = (HttpWebResponse)rq.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { rs = (HttpWebResponse)ex.Response; }
            using (rs) using (var r = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) { text = r.ReadToEnd(); return (int)rs.StatusCode; }
        }
    }
}
