# Stand-in for the web services the program calls (Anthropic messages, Gemini generateContent, Google
# Translate v2, the licence site, the SlideSmith engine): answers in each one's shape from what it was sent.
# python3 services.py [PORT]: port 0 (the default) picks a free one; prints "listening PORT", then one JSON line per request.
# Given a pipe for input, it ends when that closes.
import base64, json, os, re, stat, struct, sys, threading, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def png(w, h, pixel):
    rows = b"".join(b"\0" + b"".join(bytes(pixel(x, y)) for x in range(w)) for y in range(h))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b"")


def unpng(data):
    # Width, height and the mean colour of an 8-bit RGB/RGBA PNG, or a palette PNG at 1, 2, 4 or 8 bits (what the stand-in looks at in a picture).
    w, h, depth, kind = struct.unpack(">IIBB", data[16:26])
    n, i, idat, plte = {2: 3, 6: 4, 3: 1}[kind], 8, b"", b""
    while i < len(data):
        ln, t = struct.unpack(">I4s", data[i:i + 8]); idat += data[i + 8:i + 8 + ln] if t == b"IDAT" else b""; plte = data[i + 8:i + 8 + ln] if t == b"PLTE" else plte; i += 12 + ln
    raw, stride, sums = zlib.decompress(idat), (w * n * depth + 7) // 8, [0, 0, 0]
    prev = bytearray(stride)
    for y in range(h):
        f, line = raw[y * (stride + 1)], bytearray(raw[y * (stride + 1) + 1:(y + 1) * (stride + 1)])
        for x in range(stride):
            a, b, c = line[x - n] if x >= n else 0, prev[x], prev[x - n] if x >= n else 0
            p = a + b - c
            pred = [0, a, b, (a + b) // 2, a if abs(p - a) <= abs(p - b) and abs(p - a) <= abs(p - c) else b if abs(p - b) <= abs(p - c) else c][f]
            line[x] = (line[x] + pred) & 255
        for x in range(w):
            if kind == 3:
                # A palette pixel is an index packed high bits first; its colour is in PLTE.
                j = (line[x * depth // 8] >> (8 - depth - x * depth % 8)) & ((1 << depth) - 1)
                px = plte[3 * j:3 * j + 3]
            else:
                px = line[x * n:x * n + 3]
            for k in range(3): sums[k] += px[k]
        prev = line
    return w, h, [s // (w * h) for s in sums]


def colour_name(c):
    names = {"red": (200, 40, 40), "green": (40, 160, 60), "blue": (40, 70, 200), "yellow": (230, 210, 40), "black": (0, 0, 0), "white": (255, 255, 255), "grey": (128, 128, 128)}
    return min(names, key=lambda k: sum((a - b) ** 2 for a, b in zip(names[k], c)))


def gemini(body):
    parts = [p for c in body.get("contents", []) for p in c.get("parts", [])]
    text = "".join(p.get("text", "") for p in parts)
    cfg = body.get("generationConfig", {})
    if "IMAGE" in cfg.get("responseModalities", []):
        # A plain picture: the prompt's first colour word (else grey) as a disc on white, at the asked aspect.
        a, b = map(int, cfg.get("imageConfig", {}).get("aspectRatio", "1:1").split(":"))
        w, h = (256, 256 * b // a) if a >= b else (256 * a // b, 256)
        col = next((v for k, v in [("red", (200, 40, 40)), ("green", (40, 160, 60)), ("blue", (40, 70, 200)), ("yellow", (230, 210, 40))] if k in text.lower()), (128, 128, 128))
        r = min(w, h) * 0.4
        out = png(w, h, lambda x, y: col if (x - w / 2) ** 2 + (y - h / 2) ** 2 < r * r else (255, 255, 255))
        return [{"inlineData": {"mimeType": "image/png", "data": base64.b64encode(out).decode()}}]
    pic = next((p.get("inline_data") or p.get("inlineData") for p in parts if "inline_data" in p or "inlineData" in p), None)
    if pic:
        w, h, mean = unpng(base64.b64decode(pic["data"]))
        return [{"text": json.dumps([colour_name(mean), "wide" if w > h else "tall" if h > w else "square"])}]
    m = re.search(r"Texts: (\[.*\])\s*$", text, re.S)
    if not m:
        return [{"text": text}]
    texts, to = json.loads(m.group(1)), re.search(r'language with the code "([^"]+)"', text)
    # Translation marks each text with its target; the writing tools tidy spacing and capitalise.
    out = ["[%s] %s" % (to.group(1), s) for s in texts] if to else [(lambda t: t[:1].upper() + t[1:])(" ".join(s.split())) for s in texts]
    return [{"text": json.dumps(out, ensure_ascii=False)}]


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self): self.route({})

    def do_POST(self):
        self.route(json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}"))

    def route(self, body):
        path, _, query = self.path.partition("?")
        print(json.dumps({"method": self.command, "path": path, "headers": dict(self.headers), "body": body}), flush=True)
        google_key = lambda k: k.startswith("AIza")
        if path == "/v1/messages":
            if not self.headers.get("x-api-key", "").startswith("sk-ant-"):
                return self.answer(401, {"type": "error", "error": {"type": "authentication_error", "message": "invalid x-api-key"}})
            said = [m.get("content") for m in body.get("messages", []) if m.get("role") == "user"]
            last = said[-1] if said else ""
            last = last if isinstance(last, str) else "".join(p.get("text", "") for p in last)
            return self.answer(200, {"id": "msg_local", "type": "message", "role": "assistant", "model": body.get("model"),
                                     "content": [{"type": "text", "text": last}], "stop_reason": "end_turn",
                                     "usage": {"input_tokens": len(json.dumps(body)) // 4, "output_tokens": len(last) // 4}})
        if path.startswith("/v1beta/models/") and path.endswith(":generateContent"):
            if not google_key(self.headers.get("x-goog-api-key", "")):
                return self.answer(400, {"error": {"code": 400, "message": "API key not valid. Please pass a valid API key.", "status": "INVALID_ARGUMENT"}})
            return self.answer(200, {"candidates": [{"content": {"role": "model", "parts": gemini(body)}, "finishReason": "STOP"}]})
        if path == "/language/translate/v2":
            if not google_key(re.sub(r".*key=", "", query)):
                return self.answer(400, {"error": {"code": 400, "message": "API key not valid. Please pass a valid API key."}})
            q = body.get("q", []); q = [q] if isinstance(q, str) else q
            return self.answer(200, {"data": {"translations": [{"translatedText": "[%s] %s" % (body.get("target"), s), "detectedSourceLanguage": body.get("source", "und")} for s in q]}})
        if path.startswith("/api/licence/"):
            # The stand-in site knows no device or key: it always refuses.
            return self.answer(403, {"licensed": False, "error": "no licence is known for this device" if path.endswith("/check") else "this key is not known"})
        if path == "/api/kptstyles":
            return self.answer(200, {"styles": [{"id": "plain", "name": "Plain"}, {"id": "bold", "name": "Bold"}], "default": "plain"})
        if path == "/api/create":
            # One slide per paragraph: its first line the title, the rest the body.
            slides = [{"title": p.strip().split("\n")[0], "body": "\n".join(p.strip().split("\n")[1:])} for p in re.split(r"\n\s*\n", body.get("text", "")) if p.strip()]
            return self.answer(200, {"deck": json.dumps({"style": body.get("style"), "solid": body.get("solid"), "slides": slides}), "info": {"slides": len(slides), "app": body.get("app")}})
        self.answer(404, {"error": {"code": 404, "message": "Not found: " + path}})

    def log_message(self, *a): pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print("listening", server.server_address[1], flush=True)
if stat.S_ISFIFO(os.fstat(0).st_mode):
    # Started with a pipe for input (as the tests do): serve until the starter closes it or ends.
    threading.Thread(target=server.serve_forever, daemon=True).start()
    sys.stdin.read()
else:
    server.serve_forever()
