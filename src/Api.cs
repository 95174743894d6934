using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraveNor;

// The pages' channel to the services: one message {op, t, ...} in, one answer {t, ...} out.
static class Api
{
    // The drawings by id: what each was opened, made or recovered from.
    public static readonly ConcurrentDictionary<string, Dictionary<string, object?>> Docs = new();
    // Requests the page asked to stop, by tag.
    public static readonly ConcurrentDictionary<string, bool> Stopped = new();
    // Who asked each request still running, so Finish and Step find the window.
    static readonly ConcurrentDictionary<string, WebWindow> Asking = new();
    // Files the page may read back through op file.
    static readonly ConcurrentDictionary<string, bool> Granted = new(StringComparer.OrdinalIgnoreCase);

    public static Dictionary<string, object?> Ok(params (string, object?)[] kv)
    {
        var d = new Dictionary<string, object?> { ["ok"] = true };
        foreach (var (k, v) in kv) d[k] = v;
        return d;
    }

    public static Dictionary<string, object?> Fail(string error, bool transient = false)
        => new() { ["ok"] = false, ["error"] = error, ["transient"] = transient };

    public static Dictionary<string, object?> With(Dictionary<string, object?> d, string k, object? v) { d[k] = v; return d; }

    public static string Str(Dictionary<string, JsonElement> j, string k, string d = "")
        => j.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? d : d;

    static double Num(Dictionary<string, JsonElement> j, string k, double d)
        => j.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;

    static List<string> Strs(Dictionary<string, JsonElement> j, string k)
        => j.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new();

    static byte[] Bytes(Dictionary<string, JsonElement> j) => Convert.FromBase64String(Str(j, "b64"));

    public static byte[] AsPng(byte[] data)
    {
        using var i = Image.FromStream(new MemoryStream(data));
        using var o = new MemoryStream();
        i.Save(o, ImageFormat.Png);
        return o.ToArray();
    }

    public static void Grant(string path) => Granted[Path.GetFullPath(path)] = true;

    public static void Finish(string t, Dictionary<string, object?> result)
    {
        Stopped.TryRemove(t, out _);
        if (Asking.TryRemove(t, out var w)) w.Post(JsonSerializer.Serialize(With(result, "t", t)));
    }

    public static void Step(string t, double fraction, string text)
    {
        if (Asking.TryGetValue(t, out var w)) w.Post(JsonSerializer.Serialize(new Dictionary<string, object?> { ["t"] = t, ["step"] = fraction, ["text"] = text }));
    }

    public static string NewDocument(Dictionary<string, JsonElement> a)
    {
        var id = Guid.NewGuid().ToString();
        var name = Str(a, "name", "Untitled");
        Docs[id] = Ok(("id", id), ("kind", "new"), ("name", name),
            ("w", Num(a, "w", 960)), ("h", Num(a, "h", 540)), ("pages", (int)Num(a, "pages", 1)));
        new DocForm(id, name).Show();
        return id;
    }

    public static async Task Handle(WebWindow w, string json)
    {
        var t = "";
        Dictionary<string, object?>? r;
        try {
            var j = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json) ?? throw new JsonException("Not a message");
            t = Str(j, "t");
            Asking[t] = w;
            r = await Route(w, Str(j, "op"), j);
        } catch (Exception e) { r = Fail(e.Message); }
        // Null: the service answers later through Finish.
        if (r == null) return;
        Asking.TryRemove(t, out _);
        w.Post(JsonSerializer.Serialize(With(r, "t", t)));
    }

    static async Task<Dictionary<string, object?>?> Route(WebWindow w, string op, Dictionary<string, JsonElement> j)
    {
        var t = Str(j, "t");
        switch (op) {
        case "doc": return Docs.TryGetValue(Str(j, "id"), out var d) ? new(d) : Fail("This drawing is not open.");
        case "ready":
            if (w is DocForm f) f.LayerOpen = true;
            return Ok();
        case "new": return Ok(("id", NewDocument(j)));
        case "recent": return Ok(("files", Store.Recent()));
        case "version": return Ok(("version", Program.Product.Version));
        case "prefs": return Ok(("prefs", Store.Prefs()));
        case "setPrefs": Store.SetPrefs(j); return Ok(("prefs", Store.Prefs()));
        case "stop":
            Stopped[Str(j, "of")] = true;
            Online.Cancel(Str(j, "of"));
            return Ok();
        case "file": {
            var p = Path.GetFullPath(Str(j, "path"));
            return Granted.ContainsKey(p) ? Ok(("b64", Convert.ToBase64String(File.ReadAllBytes(p)))) : Fail("That file was not handed to this page.");
        }
        case "licence": return Ok(("value", await Licence.Handle(JsonNode.Parse(j["licence"].GetRawText())!.AsObject())));
        case "claude": Online.Claude(j["body"], t); return null;
        case "claude.app": return Online.ClaudeApp(Str(j, "text"));
        case "write": Online.Write(Strs(j, "texts"), Str(j, "mode"), t); return null;
        case "draw": Online.Draw(Str(j, "prompt"), Str(j, "aspect"), t); return null;
        case "caption": Online.Caption(Bytes(j), t); return null;
        case "translate": Online.Translate2(Strs(j, "texts"), Str(j, "from"), Str(j, "to"), Str(j, "engine"), t); return null;
        case "english": Online.English(Str(j, "text"), t); return null;
        case "ocr": Online.Ocr(Bytes(j), t); return null;
        case "deck.styles": Online.DeckStyles(t); return null;
        case "deck.create": Online.DeckCreate(Str(j, "text"), Str(j, "style"), j.TryGetValue("solid", out var so) && so.ValueKind == JsonValueKind.True, t); return null;
        default: return Fail("Unknown op: " + op);
        }
    }
}
