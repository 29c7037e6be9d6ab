#!/usr/bin/env python3
"""Stand-in for the AI providers' web services, for runs and tests on this machine. It is not any
of those services: it answers only what the journal reads of them.

    python3 stubs/stand_in_server.py [port]      (port 0 or none: any free port)

Serves on 127.0.0.1 and prints "READY <port>" once it listens. Point the journal at it with
LORVOTIA_HOST=http://127.0.0.1:<port>: that replaces the scheme, host and port of the AI
services' addresses (never the licence server's), so the paths below are the services' paths.

  Groq        POST /openai/v1/chat/completions   GET /openai/v1/models   (Bearer key)
  OpenRouter  POST /api/v1/chat/completions      GET /api/v1/models      (Bearer key)
  Claude      POST /v1/messages                  GET /v1/models          (x-api-key, anthropic-version)
  Gemini      POST /v1beta/models/<m>:generateContent?key=   GET /v1beta/models?key=
  Ollama      POST /api/chat                     GET /api/tags           (no key)

Every refusal is {"error": {"message": ...}}: 401 for a missing key, 404 for a model not in the
list. An answer carries only the fields the journal reads, written from the request: the
question and the figures read from the journal context.
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

MODELS = {
    "groq": ["llama-3.3-70b-versatile", "llama-3.1-8b-instant"],
    "openrouter": ["meta-llama/llama-3.3-70b-instruct:free", "deepseek/deepseek-chat-v3-0324:free"],
    "claude": ["claude-sonnet-4-5", "claude-haiku-4-5"],
    "gemini": ["gemini-2.5-flash", "gemini-2.5-pro"],
    "ollama": ["llama3.2:latest", "qwen2.5:7b"],
}
OPENAI = {"/openai/v1": "groq", "/api/v1": "openrouter"}


def answer(who, model, system, user):
    """The reply: the question asked and what the context says."""
    m = re.search(r"Question:\s*(.*)\s*$", user, re.S)
    q = (m.group(1) if m else user).strip()
    lines = ["[stand-in %s, model %s] You asked: %s" % (who, model, q)]
    m = re.search(r"Trades: (\d+), net P/L (-?[\d.]+), win rate ([\d.]+%)", user)
    if m:
        lines.append("Your journal shows %s trades, net %s, win rate %s." % m.groups())
    else:
        lines.append("I found no trade figures in the context (%d characters)." % len(user))
    for w in re.findall(r"\b(\w[\w/.]*) n=(\d+) net=(-?[\d.]+) win=([\d.]+%)", user)[:3]:
        lines.append("%s: %s trades, net %s, win rate %s." % w)
    lines.append("Coach instructions received." if "coach" in system.lower() else "No coach instructions were sent.")
    return "\n".join(lines)


def known(who, model):
    names = MODELS[who]
    return model in names or (who == "ollama" and model + ":latest" in names)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("stand-in: " + (fmt % args) + "\n")

    def send(self, code, obj):
        b = json.dumps(obj).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def refuse(self, code, message):
        self.send(code, {"error": {"message": message}})

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(n).decode("utf-8")) if n else {}
        except ValueError:
            return None

    def bearer(self):
        h = self.headers.get("Authorization") or ""
        return h[7:].strip() if h.startswith("Bearer ") else ""

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        u = urlsplit(self.path)
        path, query = u.path, parse_qs(u.query)
        data = self.body() if method == "POST" else {}
        if data is None:
            return self.refuse(400, "The request body is not valid JSON.")
        for base, who in OPENAI.items():
            if path.startswith(base + "/"):
                return self.openai(who, method, path[len(base):], data)
        if path.startswith("/v1beta/"):
            return self.gemini(method, path[len("/v1beta"):], query, data)
        if path.startswith("/v1/"):
            return self.claude(method, path[len("/v1"):], data)
        if path in ("/api/chat", "/api/tags"):
            return self.ollama(method, path, data)
        self.refuse(404, "No such path on the stand-in: " + path)

    def openai(self, who, method, path, data):
        if not self.bearer():
            return self.refuse(401, "No API key was sent.")
        if method == "GET" and path == "/models":
            return self.send(200, {"data": [{"id": n} for n in MODELS[who]]})
        if method != "POST" or path != "/chat/completions":
            return self.refuse(404, "Unknown endpoint " + path)
        msgs = data.get("messages") or []
        roles = [m.get("role") for m in msgs]
        if "user" not in roles:
            return self.refuse(400, "messages must hold a user message")
        model = data.get("model", "")
        if not known(who, model):
            return self.refuse(404, "No model " + model)
        system = "".join(m.get("content", "") for m in msgs if m.get("role") == "system")
        user = "".join(m.get("content", "") for m in msgs if m.get("role") == "user")
        text = answer(who, model, system, user)
        self.send(200, {"choices": [{"message": {"content": text}}]})

    def claude(self, method, path, data):
        if not (self.headers.get("x-api-key") or "").strip():
            return self.refuse(401, "No API key was sent.")
        if not self.headers.get("anthropic-version"):
            return self.refuse(400, "The anthropic-version header is missing.")
        if method == "GET" and path == "/models":
            return self.send(200, {"data": [{"id": n} for n in MODELS["claude"]]})
        if method != "POST" or path != "/messages":
            return self.refuse(404, "Unknown endpoint " + path)
        if not data.get("messages"):
            return self.refuse(400, "messages are required")
        model = data.get("model", "")
        if not known("claude", model):
            return self.refuse(404, "No model " + model)
        user = "".join(m.get("content", "") for m in data["messages"] if m.get("role") == "user")
        text = answer("claude", model, data.get("system", ""), user)
        self.send(200, {"content": [{"text": text}]})

    def gemini(self, method, path, query, data):
        if not (query.get("key") or [""])[0].strip():
            return self.refuse(401, "No API key was sent.")
        if method == "GET" and path == "/models":
            return self.send(200, {"models": [{"name": "models/" + n} for n in MODELS["gemini"]]})
        m = re.match(r"^/models/([^/:]+):generateContent$", path)
        if method != "POST" or not m:
            return self.refuse(404, "Unknown endpoint " + path)
        model = m.group(1)
        if not known("gemini", model):
            return self.refuse(404, "No model " + model)
        parts = lambda c: "".join(p.get("text", "") for p in (c or {}).get("parts", []))
        user = "".join(parts(c) for c in data.get("contents", []) if c.get("role", "user") == "user")
        if not user:
            return self.refuse(400, "contents must hold a user part")
        text = answer("gemini", model, parts(data.get("systemInstruction")), user)
        self.send(200, {"candidates": [{"content": {"parts": [{"text": text}]}}]})

    def ollama(self, method, path, data):
        if path == "/api/tags":
            return self.send(200, {"models": [{"name": n} for n in MODELS["ollama"]]})
        if method != "POST":
            return self.refuse(405, "Only POST is served on " + path)
        model = data.get("model", "")
        if not known("ollama", model):
            return self.refuse(404, "No model " + model)
        msgs = data.get("messages") or []
        system = "".join(m.get("content", "") for m in msgs if m.get("role") == "system")
        user = "".join(m.get("content", "") for m in msgs if m.get("role") == "user")
        self.send(200, {"message": {"content": answer("ollama", model, system, user)}})


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 0
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("READY %d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
