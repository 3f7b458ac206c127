#!/usr/bin/python3
"""Stand-in for the outside HTTP services the programs call (Python 3, standard library only).

Stands in for: AI chat services (OpenAI-compatible chat/completions, Anthropic messages, OpenAI
responses, model lists), LM Studio's server (api/v0/models with loaded state), Ollama (`ollama serve`),
whisper.cpp's whisper-server and online transcription (audio/transcriptions, heard by Debian's
pocketsphinx), and speech services: OpenAI-compatible audio/speech + audio/voices, ElevenLabs (speak,
voices, models), kie.ai (createTask, recordInfo, file download), fal.ai (model path -> audio URL),
Google interactions. Speech is the request's text said by Debian's espeak-ng (MP3 made by Debian's lame).

Listens on 127.0.0.1 only (any --host is ignored). The form is chosen by the arguments:
  server.py --port N [--models a,b]
  whisper-server -m ggml-NAME.bin --host 127.0.0.1 --port 8080 --inference-path /v1/audio/transcriptions [-pp] ...
  ollama serve                  (port from OLLAMA_HOST, default 11434)
  lms server start [--port N]   (LM Studio, default 1234)
Models: --models, else the -m file's name, else "standin-chat"; the first is loaded, and a model a chat
request names becomes loaded. Chat replies "You said: <first line of the last user turn>" (+ the number
of instruction words), cut at max_tokens, with token usage (words and signs counted).
Auth: a key starting with "bad" is refused; a missing key only where the real service always needs one
(Anthropic, ElevenLabs, Google, kie.ai, fal.ai). Refusals and missing required fields answer in each
service's error shape: OpenAI {"error":{"message"}}, Anthropic {"type":"error","error":{...}}, Google
{"error":{"code","message","status"}} (a bad key is 400 "API key not valid"), ElevenLabs/fal.ai
{"detail":{"status","message"}} (422 for a missing field), kie.ai HTTP 200 {"code":401|422,"msg"}.
"""
import base64, email, email.policy, json, os, re, subprocess, sys, tempfile, threading, time, uuid, wave
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

args = sys.argv[1:]
def opt(name, default=None):
    return args[args.index(name) + 1] if name in args[:-1] else default

if args[:1] == ["serve"]:
    host = os.environ.get("OLLAMA_HOST", "")
    form, port = "ollama", host.rsplit(":", 1)[1] if ":" in host else 11434
elif args[:2] == ["server", "start"]:
    form, port = "lmstudio", opt("--port", 1234)
elif "-m" in args:
    form, port = "whisper", opt("--port", 8080)
else:
    form, port = "plain", opt("--port")
if port is None:
    sys.exit("usage: server.py --port N [--models a,b]")
MODELS = (opt("--models") or (re.sub(r"^ggml-|\.bin$", "", os.path.basename(opt("-m", ""))) if form == "whisper" else "")
          or "standin-chat").split(",")
LOADED = {MODELS[0]}
INFERENCE = opt("--inference-path", "/inference")
VOICES = [(l.split()[1], l.split()[2][-1], l.split()[3])   # (id, M/F/-, name)
          for l in subprocess.run(["espeak-ng", "--voices"], capture_output=True, text=True).stdout.splitlines()[1:]]
AUDIO = {"wav": "audio/wav", "mp3": "audio/mpeg", "pcm": "audio/pcm"}
TOKEN = re.compile(r"\w+|[^\w\s]")
FILES, TASKS = {}, {}


def text_of(content):
    return content if isinstance(content, str) else "".join(
        p.get("text") or "" for p in content if isinstance(p, dict)) if isinstance(content, list) else ""


def chat(model, system, turns, limit):
    """The reply to a conversation: (text, cut at the limit, prompt tokens, reply tokens)."""
    if model in MODELS: LOADED.add(model)
    users = [text_of(t.get("content")) for t in turns if isinstance(t, dict) and t.get("role") == "user"]
    question = next((l.strip() for l in (users[-1] if users else "").splitlines() if l.strip()), "")[:200]
    reply = "You said: " + question + (f" (instructions: {len(system.split())} words)" if system.strip() else "")
    ends = [m.end() for m in TOKEN.finditer(reply)]
    cut = isinstance(limit, int) and 0 < limit < len(ends)
    prompt = len(TOKEN.findall(system + " " + " ".join(text_of(t.get("content")) for t in turns if isinstance(t, dict))))
    return (reply[:ends[limit - 1]] if cut else reply), cut, prompt, limit if cut else len(ends)


def speak(text, voice="", lang="", speed=1.0, fmt="wav", rate=None):
    """The text said by espeak-ng, as WAV, MP3 or raw 16-bit PCM (resampled to rate when given)."""
    ids = {v[0] for v in VOICES}
    voice = next((v for v in ((voice or "").strip().lower(), (lang or "").lower()) if v in ids), "en-us")
    with tempfile.TemporaryDirectory() as d:
        said, out = os.path.join(d, "said.wav"), os.path.join(d, "out." + fmt)
        subprocess.run(["espeak-ng", "-b", "1", "-v", voice, "-s", str(max(80, min(450, round(175 * speed)))),
                        "-w", said, "--stdin"], input=text.encode(), check=True)
        if fmt == "mp3":
            subprocess.run(["lame", "--quiet", said, out], check=True)
        else:
            subprocess.run(["sox", said, *(["-r", str(rate)] if rate else []),
                            *(["-t", "raw", "-e", "signed", "-b", "16"] if fmt == "pcm" else []), out], check=True)
        with open(out, "rb") as f:
            return f.read()


def keep(data, ext, base):
    name = uuid.uuid4().hex + "." + ext
    FILES[name] = data
    return f"{base}/files/{name}"


def run_task(tid, body, base):
    """A kie.ai speech task: Gemini (google/...) gives WAV, ElevenLabs models give MP3."""
    inp = body.get("input") if isinstance(body.get("input"), dict) else {}
    turns = inp.get("dialogue_turns") or []
    text = " ".join(t.get("text") or "" for t in turns) if turns else inp.get("text") or ""
    voice = (inp.get("speakers") or [{}])[0].get("voice_name") if turns else inp.get("voice")
    TASKS[tid]["state"] = "generating"
    try:
        if not text.strip():
            raise ValueError("text is required")
        ext = "wav" if body["model"].startswith("google/") else "mp3"
        url = keep(speak(text, voice, inp.get("language_code"), float(inp.get("speed") or 1), ext), ext, base)
        TASKS[tid].update(state="success", resultJson=json.dumps({"resultUrls": [url]}))
    except Exception as e:
        TASKS[tid].update(state="fail", failCode="422" if isinstance(e, ValueError) else "500", failMsg=str(e))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body, ctype="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        return True

    def fail(self, fam, status, msg, kind="invalid_request_error"):
        body = {"openai": {"error": {"message": msg, "type": kind}},
                "anthropic": {"type": "error", "error": {"type": kind, "message": msg}},
                "google": {"error": {"code": status, "message": msg,
                                      "status": "INVALID_ARGUMENT" if kind == "invalid_request_error" else kind}},
                "kie": {"code": status, "msg": msg}}.get(fam, {"detail": {"status": kind, "message": msg}})
        return self.send(200 if fam == "kie" else status, body)

    def denied(self, fam, needed):
        h, auth = self.headers, self.headers.get("Authorization", "")
        key = (h.get("x-api-key") or h.get("xi-api-key") or h.get("x-goog-api-key") or auth.partition(" ")[2]).strip()
        if key.startswith("bad"):
            return self.fail(fam, 400 if fam == "google" else 401, "API key not valid. Please pass a valid API key.",
                             {"google": "INVALID_ARGUMENT", "anthropic": "authentication_error"}.get(fam, "invalid_api_key"))
        if needed and not key:
            return self.fail(fam, 403 if fam == "google" else 401, "No API key was given.",
                             {"google": "PERMISSION_DENIED", "anthropic": "authentication_error"}.get(fam, "missing_api_key"))

    def check(self, fam, body, required):
        """Missing required fields; True once an error was sent."""
        for f in required:
            if body.get(f) in (None, "", [], b""):
                return self.fail(fam, 422 if fam in ("eleven", "fal", "kie") else 400, f"Missing required parameter: '{f}'.")

    def do_GET(self):
        self.guard("openai", self.get)

    def do_POST(self):
        self.guard("openai", self.post)

    def guard(self, fam, route):
        try:
            u = urlsplit(self.path)
            route(u.path.rstrip("/"), parse_qs(u.query))
        except Exception as e:
            self.fail(fam, 500, f"{type(e).__name__}: {e}", "server_error")

    def get(self, p, q):
        if p.startswith("/files/") and p[7:] in FILES:
            return self.send(200, FILES[p[7:]], AUDIO[p.rsplit(".", 1)[1]])
        eleven = "xi-api-key" in self.headers or p.endswith("/v2/voices")
        fam = "eleven" if eleven else "kie" if "/api/v1/jobs/" in p else \
            "anthropic" if "anthropic-version" in self.headers else "openai"
        if self.denied(fam, fam != "openai"): return
        if p.endswith("/api/v0/models"):
            return self.send(200, {"object": "list", "data": [{"id": m, "object": "model", "type": "llm", "publisher": "stand-in",
                                   "state": "loaded" if m in LOADED else "not-loaded"} for m in MODELS]})
        if p.endswith("/api/v1/jobs/recordInfo"):
            task = TASKS.get((q.get("taskId") or [""])[0])
            return self.send(200, {"code": 200, "msg": "success", "data": task}) if task else self.fail(fam, 404, "No such task.")
        if p.endswith("/v2/voices"):
            start, size = int((q.get("next_page_token") or ["0"])[0]), int((q.get("page_size") or ["10"])[0])
            more = start + size < len(VOICES)
            return self.send(200, {"voices": [{"voice_id": i, "name": n, "category": "premade", "labels": {"language": i,
                                   "gender": {"M": "male", "F": "female"}.get(g, "")}} for i, g, n in VOICES[start:start + size]],
                                   "has_more": more, "next_page_token": str(start + size) if more else None, "total_count": len(VOICES)})
        if p.endswith("/models") and eleven:
            return self.send(200, [{"model_id": "espeak-ng", "name": "espeak-ng", "can_do_text_to_speech": True}])
        if p.endswith("/models"):
            return self.send(200, {"object": "list", "data": [{"id": m, "object": "model", "owned_by": "stand-in"} for m in MODELS]})
        if p.endswith("/audio/voices"):
            return self.send(200, {"voices": [{"id": i, "name": n, "language": i} for i, g, n in VOICES]})
        self.fail(fam, 404, f"Unknown path: {p}", "not_found")

    def post(self, p, q):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if p == INFERENCE or p.endswith("/audio/transcriptions"):
            return self.transcribe(raw)
        fam = "anthropic" if p.endswith("/messages") else "google" if p.endswith("/interactions") else \
            "kie" if "/api/v1/jobs/" in p else "eleven" if "/text-to-speech/" in p else \
            "fal" if p.startswith("/fal-ai/") or self.headers.get("Authorization", "").startswith("Key ") else "openai"
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            body = None
        if not isinstance(body, dict):
            return self.fail(fam, 400, "The request body is not valid JSON.")
        if self.denied(fam, fam != "openai"): return
        base = "http://" + (self.headers.get("Host") or f"127.0.0.1:{port}")

        if p.endswith("/chat/completions"):
            if self.check(fam, body, ["model", "messages"]): return
            msgs = [m for m in body["messages"] if isinstance(m, dict)]
            system = "\n\n".join(text_of(m.get("content")) for m in msgs if m.get("role") in ("system", "developer"))
            text, cut, pt, ct = chat(body["model"], system, [m for m in msgs if m.get("role") not in ("system", "developer")],
                                     body.get("max_completion_tokens") or body.get("max_tokens"))
            return self.send(200, {"id": "chatcmpl-" + uuid.uuid4().hex, "object": "chat.completion", "created": int(time.time()),
                                   "model": body["model"], "choices": [{"index": 0, "message": {"role": "assistant", "content": text},
                                   "finish_reason": "length" if cut else "stop"}],
                                   "usage": {"prompt_tokens": pt, "completion_tokens": ct, "total_tokens": pt + ct}})
        if p.endswith("/responses"):
            if self.check(fam, body, ["model", "input"]): return
            turns = body["input"] if isinstance(body["input"], list) else [{"role": "user", "content": body["input"]}]
            text, cut, pt, ct = chat(body["model"], text_of(body.get("instructions")), turns, body.get("max_output_tokens"))
            return self.send(200, {"id": "resp_" + uuid.uuid4().hex, "object": "response", "created_at": int(time.time()),
                                   "status": "incomplete" if cut else "completed", "model": body["model"],
                                   "output": [{"type": "message", "id": "msg_" + uuid.uuid4().hex, "status": "completed", "role": "assistant",
                                               "content": [{"type": "output_text", "text": text, "annotations": []}]}],
                                   "usage": {"input_tokens": pt, "output_tokens": ct, "total_tokens": pt + ct}})
        if fam == "anthropic":
            if not self.headers.get("anthropic-version"):
                return self.fail(fam, 400, "anthropic-version: header is required")
            if self.check(fam, body, ["model", "max_tokens", "messages"]): return
            text, cut, pt, ct = chat(body["model"], text_of(body.get("system")), body["messages"], body["max_tokens"])
            return self.send(200, {"id": "msg_" + uuid.uuid4().hex, "type": "message", "role": "assistant", "model": body["model"],
                                   "content": [{"type": "text", "text": text}], "stop_reason": "max_tokens" if cut else "end_turn",
                                   "stop_sequence": None, "usage": {"input_tokens": pt, "output_tokens": ct}})
        if p.endswith("/audio/speech"):
            if self.check(fam, body, ["model", "input"]): return
            fmt = body.get("response_format") or "mp3"
            if fmt not in AUDIO:
                return self.fail(fam, 400, f"Invalid value for 'response_format': '{fmt}'.")
            return self.send(200, speak(body["input"], body.get("voice"), "", float(body.get("speed") or 1), fmt,
                                        24000 if fmt == "pcm" else None), AUDIO[fmt])
        if fam == "eleven":
            if self.check(fam, body, ["text"]): return
            of = (q.get("output_format") or ["mp3_44100_128"])[0].split("_")
            if of[0] not in AUDIO or (of[0] != "mp3" and not of[1:]):
                return self.fail(fam, 422, f"Invalid output_format: {'_'.join(of)}", "invalid_output_format")
            return self.send(200, speak(body["text"], unquote(p.rsplit("/", 1)[1]), body.get("language_code"),
                                        float((body.get("voice_settings") or {}).get("speed") or 1), of[0],
                                        None if of[0] == "mp3" else int(of[1])), AUDIO[of[0]])
        if fam == "kie" and p.endswith("/api/v1/jobs/createTask"):
            if self.check(fam, body, ["model", "input"]): return
            tid = uuid.uuid4().hex
            TASKS[tid] = {"taskId": tid, "model": body["model"], "state": "waiting", "resultJson": "", "failCode": "", "failMsg": ""}
            threading.Thread(target=run_task, args=(tid, body, base), daemon=True).start()
            return self.send(200, {"code": 200, "msg": "success", "data": {"taskId": tid}})
        if fam == "fal":
            gemini = "gemini" in p.lower()
            if self.check(fam, body, ["prompt" if gemini else "text"]): return
            fmt = body.get("output_format") or ("wav" if gemini else "mp3")
            if fmt not in AUDIO:
                return self.fail(fam, 422, f"Invalid output_format: {fmt}")
            url = keep(speak(body["prompt" if gemini else "text"], body.get("voice"), "", float(body.get("speed") or 1), fmt), fmt, base)
            return self.send(200, {"audio": {"url": url, "content_type": AUDIO[fmt], "file_name": url.rsplit("/", 1)[1],
                                             "file_size": len(FILES[url.rsplit("/", 1)[1]])}})
        if fam == "google":
            if self.check(fam, body, ["model", "input"]): return
            text = " ".join(c.get("text") or "" for i in body["input"] if isinstance(i, dict)
                            for c in i.get("content") or [] if isinstance(c, dict) and c.get("type") == "text")
            if not text.strip():
                return self.fail(fam, 400, "The input has no text to speak.", "INVALID_ARGUMENT")
            voice = (((body.get("generation_config") or {}).get("speech_config") or [{}])[0] or {}).get("voice")
            wav = (body.get("response_format") or {}).get("mime_type") == "audio/wav"
            audio = speak(text, voice, "", 1.0, "wav" if wav else "pcm", 24000)
            return self.send(200, {"id": uuid.uuid4().hex, "status": "completed", "model": body["model"],
                                   "steps": [{"type": "model_output", "content": [{"type": "audio", "mime_type":
                                              "audio/wav" if wav else "audio/L16;rate=24000", "data": base64.b64encode(audio).decode()}]}]})
        self.fail(fam, 404, f"Unknown path: {p}", "not_found")

    def transcribe(self, raw):
        if self.denied("openai", False): return
        msg = email.message_from_bytes(b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + raw,
                                       policy=email.policy.HTTP)
        form = {part.get_param("name", header="content-disposition"): part.get_payload(decode=True)
                for part in msg.iter_parts()} if msg.is_multipart() else {}
        if self.check("openai", form, ["file"]): return
        with tempfile.TemporaryDirectory() as d:
            heard, wav, padded = os.path.join(d, "heard"), os.path.join(d, "16k.wav"), os.path.join(d, "padded.wav")
            with open(heard, "wb") as f:
                f.write(form["file"])
            if subprocess.run(["sox", heard, "-r", "16000", "-c", "1", "-b", "16", wav], capture_output=True).returncode:
                return self.fail("openai", 400, "The audio file could not be decoded or its format is not supported.")
            with wave.open(wav) as w:
                frames = w.getnframes()
            if "-pp" in args:
                print(f"processing 'question.wav' ({frames} samples, {frames / 16000:.1f} sec)", flush=True)
            # pocketsphinx hears the words at the edges better with a little silence around them.
            subprocess.run(["sox", wav, padded, "pad", "0.3", "0.3"], capture_output=True)
            text = " ".join(subprocess.run(["pocketsphinx_continuous", "-infile", padded, "-logfn", "/dev/null"],
                                           capture_output=True, text=True).stdout.split())
            if "-pp" in args:
                print("progress = 100%", flush=True)
        if (form.get("response_format") or b"json") == b"text":
            return self.send(200, text.encode(), "text/plain; charset=utf-8")
        self.send(200, {"text": text})


try:
    server = ThreadingHTTPServer(("127.0.0.1", int(port)), Handler)
except OSError as e:
    sys.exit(f"Cannot listen on 127.0.0.1:{port}: {e}")
server.daemon_threads = True
print(f"Stand-in server ({form}) listening on http://127.0.0.1:{port}, models: {', '.join(MODELS)}", flush=True)
server.serve_forever()
