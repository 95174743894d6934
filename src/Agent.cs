using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DraveNor;

// A handle for other programs on this computer - they run the very same KBTUP functions as this
// app's own panel.  Nobody else can reach it: bound to this computer alone, and it refuses anything
// arriving from a web page (Origin header).
static class Agent
{
	const int Port = 3916;

	// Picture files handed out to the drawing, by token.  A token lasts 30 minutes at most.
	static readonly ConcurrentDictionary<string, (string p, DateTime t)> Offered = new();

	static TcpListener? _listener;
	public static void Start()
	{
		// A second Start while listening does nothing.
		if (_listener != null) return;
		try { _listener = new TcpListener(IPAddress.Loopback, Port); _listener.Start(); }
		catch (SocketException) { _listener = null; return; }	// something else has the port - carry on
		Task.Run(async () => {
			// Stops once accepting throws, such as when the listener is stopped.
			while (_listener != null) {
				TcpClient c;
				try { c = await _listener.AcceptTcpClientAsync(); }
				catch (Exception) { break; }
				// Each client is served on its own task without waiting, so one slow client does
				// not hold up the rest.
				_ = Task.Run(() => Serve(c));
			}
		});
	}

	static async Task Serve(TcpClient c)
	{
		using (c) {
		c.SendTimeout = c.ReceiveTimeout = 15000;
		var s = c.GetStream();

		// The request line and headers, up to the blank line.
		var head = new StringBuilder();
		var one = new byte[1];
		while (head.Length < 32768) {
			// Reads one byte at a time so that nothing past the blank line is consumed, and the
			// body read below starts exactly at its first byte. With no blank line within 32768
			// characters, whatever arrived is parsed as the head.
			if (await s.ReadAsync(one, 0, 1) == 0) return;
			head.Append((char)one[0]);
			if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") break;
		}
		var lines = head.ToString().Split("\r\n");
		var first = lines[0].Split(' ');
		if (first.Length < 2) return;
		// The query string is dropped; routing is on the path alone.
		string method = first[0], path = first[1].Split('?')[0];
		var hdr = lines.Skip(1).Where(l => l.Contains(':')).ToDictionary(
			l => l[..l.IndexOf(':')].Trim().ToLowerInvariant(),
			l => l[(l.IndexOf(':') + 1)..].Trim(),
			StringComparer.Ordinal);
		// A missing or unreadable Content-Length means no body. Larger values are capped at 8 MiB,
		// so a POST without it leaves j undefined and Route refuses it.
		int len = hdr.TryGetValue("content-length", out var cl) && int.TryParse(cl, out var n) ? Math.Clamp(n, 0, 8 * 1024 * 1024) : 0;
		var body = new byte[len];
		int got = 0;
		while (got < len) {
			int r = await s.ReadAsync(body, got, len - got);
			// If the client closes early the body is short. Only the `got` bytes are parsed below.
			if (r == 0) break;
			got += r;
		}

		int code = 200;
		object res;
		if (hdr.TryGetValue("host", out var host)
			&& !new[] { "127.0.0.1", "localhost", $"127.0.0.1:{Port}", $"localhost:{Port}" }.Contains(host.ToLowerInvariant())) {
			// DNS rebinding: a web page points its own name at 127.0.0.1 and reaches this port with
			// that name in the Host header (which it cannot change - the browser sets it).  Genuine
			// local clients always say localhost or the bare loopback address.
			code = 403;
			res = No($"Only programs on this PC may use KBVECTOR (Host {host} refused)");
		} else if (hdr.ContainsKey("origin")) {
			// A web page cannot send a request that is not a "simple" one, and so cannot carry a body
			// or custom headers as a MCP client must - so refusing Origin closes off drive-by calls.
			code = 403;
			res = No("Not allowed from a web page");
		}
		else if (method == "POST" && !(hdr.GetValueOrDefault("content-type") ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
			// An HTML form posts as text/plain; a working client sends JSON.
			res = No("Send the request as JSON, with the header Content-Type: application/json");
		else {
			JsonElement j = default;
			// Bad JSON leaves j undefined (ValueKind Undefined) rather than failing. Every POST
			// route then refuses it by its kind check.
			if (method == "POST") try { j = JsonDocument.Parse(body.AsMemory(0, got)).RootElement.Clone(); } catch (JsonException) { j = default; }
			try { res = await Route(method, path, j); }
			catch (Exception ex) { res = No(ex.Message); }
		}
		var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(res));
		// Only 200 and 403 are ever sent. Errors inside a 200 are carried by "ok": false in the
		// body.
		await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {(code == 200 ? "OK" : "Forbidden")}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
		await s.WriteAsync(bytes);
		}
	}

	static Dictionary<string, object?> No(string msg) => new() { ["ok"] = false, ["error"] = msg };

	// The same calls as the panel's.
	static async Task<Dictionary<string, object?>> Route(string method, string path, JsonElement j)
	{
		// An expired licence shuts every route, the tools list included.
		if (Licence.Mode == "expired")
			return No("KBVECTOR's free trial has ended. Enter a licence key in Help > Licence…");
		switch (method) {
		case "GET" when path == "/api/kbtup/tools": {
			var f = Path.Combine(AppContext.BaseDirectory, "web", "agent-tools.json");
			if (!File.Exists(f)) return No("KBVECTOR's actions list is missing - install KBVECTOR again");
			return new() { ["ok"] = true, ["tools"] = JsonDocument.Parse(File.ReadAllText(f)).RootElement.Clone(), ["version"] = Program.Product.Version };
		}
		case "GET" when path == "/api/kbtup/status":
			return await Status();
		case "POST" when path == "/api/kbtup/call":
			if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty("name", out var cn) || cn.GetString() == null)
				return No("Send {\"name\": action, \"input\": {...}}");
			// A missing or non-object input becomes {}.
			return await Call(cn.GetString()!, j.TryGetProperty("input", out var inp) && inp.ValueKind == JsonValueKind.Object ? inp : JsonDocument.Parse("{}").RootElement);
		case "GET" when path == "/api/place/info":
			if (DocForm.Front is not DocForm doc) return No("No drawing is open");
			var pi = await Ask(doc, "return window.PenDoc && PenDoc.placeInfo ? PenDoc.placeInfo() : null", new(), 20);
			if (pi.GetValueOrDefault("ok") is JsonElement { ValueKind: JsonValueKind.True }) pi["version"] = Program.Product.Version;
			return pi;
		case "POST" when path == "/api/place":
			if (j.ValueKind != JsonValueKind.Object) return No("The request is not a JSON object - send {\"files\": [\"C:\\\\full\\\\path\\\\picture.jpg\"]}");
			return await Place(j);
		default:
			return No("Use GET /api/kbtup/tools, GET /api/kbtup/status, POST /api/kbtup/call, GET /api/place/info or POST /api/place");
		}
	}

	// Runs a snippet in the drawing, on the form's own thread.  `args` become constants of the same
	// name in it.
	static async Task<Dictionary<string, object?>> Ask(DocForm d, string body, Dictionary<string, object?> args, int seconds = 20)
	{
		// Values go in as JSON literals. Keys are used verbatim as names in the snippet.
		var head = string.Concat(args.Select(kv => $"const {kv.Key} = {JsonSerializer.Serialize(kv.Value)};"));
		var expr = "(async () => { " + head + body + " })()";
		var tcs = new TaskCompletionSource<string?>();
		// Eval has to run on the form's thread. TrySet* is used because after a timeout the result
		// still arrives, and by then nothing is waiting for it.
		d.BeginInvoke(async () => { try { tcs.TrySetResult(await d.Eval(expr)); } catch (Exception ex) { tcs.TrySetException(ex); } });
		// On timeout the snippet keeps running in the drawing. Only the reply is given up.
		if (await Task.WhenAny(tcs.Task, Task.Delay(seconds * 1000)) != tcs.Task)
			return No("The drawing did not finish in time - it may still be at it");
		var raw = await tcs.Task;
		if (raw == null) return No("The drawing did not answer - it may still be opening");
		try {
			var v = JsonDocument.Parse(raw).RootElement;
			if (v.TryGetProperty("exceptionDetails", out var details))
				return No("The drawing did not answer (" + (details.TryGetProperty("exception", out var exc) && exc.TryGetProperty("description", out var desc) ? desc.GetString() : "an error") + ")");
			// Only an object value counts as an answer. A null (for example from placeInfo when
			// there is nothing to place into) ends up as "did not answer".
			if (v.TryGetProperty("result", out var r) && r.TryGetProperty("value", out var val) && val.ValueKind == JsonValueKind.Object)
				return JsonSerializer.Deserialize<Dictionary<string, object?>>(val.GetRawText()) ?? No("The drawing did not answer");
		} catch (JsonException) { }
		return No("The drawing did not answer - it may still be opening");
	}

	// Unlike the panel's version of this, never opens a document: `kbtup_new_document` does that.
	static async Task<Dictionary<string, object?>> Status()
	{
		var d = DocForm.Front;
		if (d is null) return new() { ["ok"] = true, ["open"] = false, ["version"] = Program.Product.Version, ["note"] = "No document is open - kbtup_new_document opens one." };
		var s = await Ask(d, "return window.PenDoc && PenDoc.api ? await PenDoc.api('kbtup_status', {}) : {ok: false, error: 'The drawing is still opening'}", new(), 20);
		// True only when the drawing itself answered ok.
		s["open"] = s.GetValueOrDefault("ok") is JsonElement { ValueKind: JsonValueKind.True };
		s["version"] = Program.Product.Version;
		return s;
	}

	// A number from the input, or d when it is missing or not a number.
	static double N(JsonElement j, string k, double d)
		=> j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;

	// One action from the list: a new document and a picture file are handled here, the rest run in
	// the drawing's form.
	static async Task<Dictionary<string, object?>> Call(string name, JsonElement input)
	{
		if (name == "kbtup_new_document") {
			var a = new Dictionary<string, JsonElement> {
				["w"] = JsonSerializer.SerializeToElement(Math.Clamp(N(input, "width", 960), 1, 16000)),
				["h"] = JsonSerializer.SerializeToElement(Math.Clamp(N(input, "height", 540), 1, 16000)),
				["pages"] = JsonSerializer.SerializeToElement((int)Math.Clamp(N(input, "pages", 1), 1, 999)),
			};
			if (input.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String) a["name"] = nm;
			// Without a main form nothing is started and the loop below simply runs out.
			if (StartForm.Main is Form s) s.BeginInvoke(() => Api.NewDocument(a));
			// NewDocument opens a form of its own and hands it over asynchronously - poll until the
			// document is there rather than report back before it is.
			for (int i = 0; i < 60; i++) {
				await Task.Delay(250);
				var st = await Status();
				// "open" is the bool set by Status, not a JsonElement.
				if (st.GetValueOrDefault("open") is bool o && o) return st;
			}
			return No("The new document did not open in time");
		}
		if (DocForm.Front is not DocForm d) return No("No document is open in KBVECTOR - kbtup_new_document opens one");
		// A picture file is placed the same way as through POST /api/place, in a box given in page units.
		if (name == "kbtup_place_picture") {
			if (!input.TryGetProperty("path", out var pp) || pp.GetString() is not string path) return No("path: the picture file's full path");
			if (input.TryGetProperty("page", out var pg)) await Ask(d, "return await PenDoc.api('kbtup_go_to_page', {page: p})", new() { ["p"] = pg });
			var status = await Ask(d, "return await PenDoc.api('kbtup_status', {})", new());
			// Falls back to 960×540 when the status has no numeric size.
			double pw = status.GetValueOrDefault("width") is JsonElement a && a.ValueKind == JsonValueKind.Number ? a.GetDouble() : 960;
			double ph = status.GetValueOrDefault("height") is JsonElement b && b.ValueKind == JsonValueKind.Number ? b.GetDouble() : 540;
			// The page-unit box becomes fractions of the page, e.g. x 480 on a 960-wide page gives
			// 0.5. A missing width gives pw/pw = 1, the whole page. Each value is clamped to 0-1.
			var box = new[] { N(input, "x", 0) / pw, N(input, "y", 0) / ph, N(input, "width", pw) / pw, N(input, "height", ph) / ph }.Select(v => Math.Clamp(v, 0, 1)).ToArray();
			return await Place(JsonSerializer.SerializeToElement(new Dictionary<string, object?> {
				["files"] = new[] { path }, ["boxes"] = new[] { box }, ["selected_first"] = false,
				["fit"] = input.TryGetProperty("fit", out var fi) && fi.ValueKind == JsonValueKind.String ? fi.GetString() : null!}));
		}
		// Everything else runs in the drawing, which may take a while.
		return await Ask(d, "return window.PenDoc && PenDoc.api ? await PenDoc.api(name, input) : {ok: false, error: 'This document is still opening'}",
			new() { ["name"] = name, ["input"] = input }, 600);
	}

	// "fill"/"fit" decide how a picture takes up its box; "boxes" gives each picture a box of its own,
	// in the order given.

	static readonly string[] Images = { "png", "jpg", "jpeg", "gif", "bmp", "tif", "tiff", "webp", "heic", "psd" };

	// A token for a picture file, by which the drawing gets its path back through Take.  Tokens older
	// than 30 minutes are dropped.
	public static string Offer(string path) {
		// Expired tokens are only swept here, when a new one is made.
		foreach (var (k, v) in Offered) if ((DateTime.UtcNow - v.t).TotalMinutes > 30) Offered.TryRemove(k, out _);
		var t = Guid.NewGuid().ToString("N");
		Offered[t] = (path, DateTime.UtcNow);
		return t;
	}
	/// <summary>
	/// Removing on Take makes every token single-use.
	/// </summary>
	public static string? Take(string t) => Offered.TryRemove(t, out var v) ? v.p : null;

	static async Task<Dictionary<string, object?>> Place(JsonElement j)
	{
		if (!j.TryGetProperty("files", out var fs) || fs.ValueKind != JsonValueKind.Array || fs.GetArrayLength() == 0)
			return No("files: the picture files to place, e.g. {\"files\": [\"C:\\\\full\\\\path\\\\picture.jpg\"]}");
		if (fs.GetArrayLength() > 200) return No($"files: at most 200 pictures in one call ({fs.GetArrayLength()} sent)");
		var files = new List<Dictionary<string, object?>>();
		foreach (var f in fs.EnumerateArray()) {
			if (f.GetString() is not string path) return No("files: each one a full path (text)");
			// Checks are done on the backslash form; the stored path is turned back to forward
			// slashes.
			var p = path.Replace('/', '\\');
			if (!Path.IsPathFullyQualified(p)) return No($"Not a full path: {path}");
			if (Directory.Exists(p)) return No($"A folder, not a picture file: {path}");
			if (!File.Exists(p)) return No($"No such file: {path}");
			if (!Images.Contains(Path.GetExtension(p).TrimStart('.').ToLowerInvariant()))
				return No($"Not a picture file (PNG, JPEG, GIF, BMP, TIFF, WebP or PSD): {path}");
			// mtime: the file's last change, in seconds.
			files.Add(new() { ["path"] = p.Replace('\\', '/'), ["name"] = Path.GetFileName(p),
				["mtime"] = new DateTimeOffset(File.GetLastWriteTimeUtc(p)).ToUnixTimeMilliseconds() / 1000.0 });
		}
		// First one selected by default, like the panel, unless selected_first is false.
		bool first = !j.TryGetProperty("selected_first", out var sf) || sf.ValueKind is not JsonValueKind.False;
		bool activate = j.TryGetProperty("activate", out var ac) && ac.ValueKind == JsonValueKind.True; // bring the drawing to the front once placed
		var req = new Dictionary<string, object?> { ["first"] = first };
		if (j.TryGetProperty("fit", out var fit) && fit.ValueKind != JsonValueKind.Null) {
			if (fit.GetString() is not ("fill" or "fit")) return No("fit: \"fill\" or \"fit\"");
			req["fit"] = fit.GetString();
		}
		if (j.TryGetProperty("boxes", out var bx) && bx.ValueKind == JsonValueKind.Array) {
			var boxes = new List<double[]>();
			foreach (var b in bx.EnumerateArray()) {
				if (b.ValueKind != JsonValueKind.Array || b.GetArrayLength() != 4) return No("boxes: [x, y, w, h] fractions 0-1 of the page (from its top left), one per file");
				var v = b.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : double.NaN).ToArray();
				// w and h must lie in (0, 3], x and y in [-1, 2]. Slightly off-page boxes pass;
				// any non-number fails.
				if (v.Any(double.IsNaN) || v[2] <= 0 || v[3] <= 0 || v[2] > 3 || v[3] > 3 || v[0] < -1 || v[0] > 2 || v[1] < -1 || v[1] > 2)
					return No("boxes: [x, y, w, h] fractions 0-1 of the page (from its top left), one per file"); // within reason
				boxes.Add(v);
			}
			// With selected_first false, every file needs a box of its own.
			if (boxes.Count < files.Count && !first) return No($"boxes: one per file ({files.Count} files, {boxes.Count} boxes)");
			req["boxes"] = boxes;
		}
		if (DocForm.Front is not DocForm d) return No("No drawing is open");
		// A token for each file, by which the drawing fetches it.
		var toks = files.Select(f => Offer(((string)f["path"]!).Replace('/', '\\'))).ToList();
		try {
			// Copies each file's entry with its token added. `files` itself is left unchanged.
			req["files"] = files.Zip(toks, (i, t) => new Dictionary<string, object?>(i) { ["t"] = t }).ToList();
			var r = await Ask(d, "return await PenDoc.place(req)", new() { ["req"] = req }, 900);
			// The window is only brought forward when placing succeeded and activate was true.
			if (r.GetValueOrDefault("ok") is JsonElement { ValueKind: JsonValueKind.True } && activate) d.BeginInvoke(() => {
				d.WindowState = d.WindowState == FormWindowState.Minimized ? FormWindowState.Normal : d.WindowState;
				d.Activate();   // SetForegroundWindow from this app's own process - always allowed
			});
			return r;
		} finally { foreach (var t in toks) Offered.TryRemove(t, out _); }
	}
}
