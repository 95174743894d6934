/*
 * Api carries every request from a page window to the service that handles it, and carries the
 * answer back as JSON stamped with the request's tag t. Handle reads the message, records the
 * asking window in Asking under t, and awaits Route. When Route gives a result, Handle posts it at
 * once. When Route gives null, the service answers later through Finish, and can report progress
 * through Step; both use Asking to find the window. A stop request marks its tag in Stopped,
 * Granted lists the paths that op file may return, and Docs holds what each drawing's page asks
 * for with op doc.
 */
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

    /// <summary>
    /// "ok" is written before the pairs, so a pair named "ok" would replace it, and a key that
    /// appears twice keeps its last value.
    /// </summary>
    public static Dictionary<string, object?> Ok(params (string, object?)[] kv)
    {
        var d = new Dictionary<string, object?> { ["ok"] = true };
        foreach (var (k, v) in kv) d[k] = v;
        return d;
    }

    /// <summary>
    /// The page uses transient to tell a failure worth retrying from a final one.
    /// </summary>
    public static Dictionary<string, object?> Fail(string error, bool transient = false)
        => new() { ["ok"] = false, ["error"] = error, ["transient"] = transient };

    /// <summary>
    /// Sets the key in place and returns the same dictionary, so a caller can stamp t and serialize
    /// in one expression.
    /// </summary>
    public static Dictionary<string, object?> With(Dictionary<string, object?> d, string k, object? v) { d[k] = v; return d; }

    /// <summary>
    /// Anything other than a JSON string gives the default: a number 5 under "name" gives
    /// "Untitled" in NewDocument, not "5".
    /// </summary>
    public static string Str(Dictionary<string, JsonElement> j, string k, string d = "")
        => j.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? d : d;

    /// <summary>
    /// Only JSON numbers count, so a string "960" falls back to the default.
    /// </summary>
    static double Num(Dictionary<string, JsonElement> j, string k, double d)
        => j.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;

    /// <summary>
    /// Null items become empty strings. A key that is missing or is not an array gives an empty
    /// list.
    /// </summary>
    static List<string> Strs(Dictionary<string, JsonElement> j, string k)
        => j.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new();

    /// <summary>
    /// The "take" op uses this to turn any picture System.Drawing can load into PNG.
    /// Image.FromStream throws on data it cannot read, and Handle's catch turns that into a Fail.
    /// </summary>
    public static byte[] AsPng(byte[] data)
    {
        using var i = Image.FromStream(new MemoryStream(data));
        using var o = new MemoryStream();
        i.Save(o, ImageFormat.Png);
        return o.ToArray();
    }

    /// <summary>
    /// The full path is stored and compared without regard to case, so the same file still matches
    /// when "file" asks for it by another spelling, such as with ..\ segments or different
    /// capitals.
    /// </summary>
    public static void Grant(string path) => Granted[Path.GetFullPath(path)] = true;

    /// <summary>
    /// Asking is removed rather than read, so only the first Finish for a tag posts anything; a
    /// second Finish, or one for a tag that was never asked, is silent. Clearing Stopped first
    /// keeps a stop from lingering for the next request that reuses the tag.
    /// </summary>
    public static void Finish(string t, Dictionary<string, object?> result)
    {
        Stopped.TryRemove(t, out _);
        if (Asking.TryRemove(t, out var w)) w.Post(JsonSerializer.Serialize(With(result, "t", t)));
    }

    /// <summary>
    /// Asking is only read here, so any number of steps can come before Finish. Once Finish or
    /// Handle has removed the tag, later steps are dropped.
    /// </summary>
    public static void Step(string t, double fraction, string text)
    {
        if (Asking.TryGetValue(t, out var w)) w.Post(JsonSerializer.Serialize(new Dictionary<string, object?> { ["t"] = t, ["step"] = fraction, ["text"] = text }));
    }

    /// <summary>
    /// Defaults are 960 by 540 with one page, and pages is cut to an int, so 2.7 gives 2. The entry
    /// is stored before the window is shown, so the window's "doc" request can find it.
    /// </summary>
    public static string NewDocument(Dictionary<string, JsonElement> a)
    {
        var id = Guid.NewGuid().ToString();
        var name = Str(a, "name", "Untitled");
        Docs[id] = Ok(("id", id), ("kind", "new"), ("name", name),
            ("w", Num(a, "w", 960)), ("h", Num(a, "h", 540)), ("pages", (int)Num(a, "pages", 1)));
        new DocForm(id, name).Show();
        return id;
    }

    /// <summary>
    /// A missing b64 reads as "", which decodes to an empty array.
    /// </summary>
    static byte[] Bytes(Dictionary<string, JsonElement> j) => Convert.FromBase64String(Str(j, "b64"));

    /// <summary>
    /// A failure that is flagged cancelled, so the page can tell a dismissed dialog from an error.
    /// </summary>
    static Dictionary<string, object?> Cancelled() => With(Fail("Cancelled."), "cancelled", true);

    // A .kbtup is one JSON object {"text", "images"}.
    static Dictionary<string, object?> Open(WebWindow w, string path)
    {
        // An empty path means the page named no file, so the person picks one.
        if (path.Length == 0) {
            using var d = new OpenFileDialog { Title = "Open a drawing", Filter = "Drawings (*.kbtup)|*.kbtup" };
            if (d.ShowDialog(w) != DialogResult.OK) return Cancelled();
            path = d.FileName;
        }
        // Throws when the file is not JSON or lacks "text" or "images", and Handle reports the
        // exception. The images element is cloned because it must outlive k, which is disposed
        // when the method returns.
        using var k = JsonDocument.Parse(File.ReadAllBytes(path));
        var id = Guid.NewGuid().ToString();
        var name = Path.GetFileNameWithoutExtension(path);
        // Paths go to the page with forward slashes only.
        Docs[id] = Ok(("id", id), ("kind", "penlab"), ("name", name), ("ext", "kbtup"),
            ("text", k.RootElement.GetProperty("text").GetString()), ("images", k.RootElement.GetProperty("images").Clone()),
            ("path", path.Replace('\\', '/')), ("folder", (Path.GetDirectoryName(path) ?? "").Replace('\\', '/')));
        Store.Note(path);
        // The window is created after its Docs entry exists, so its page can ask for it by id.
        new DocForm(id, name).Show();
        return Ok(("id", id));
    }

    static Dictionary<string, object?> Save(WebWindow w, Dictionary<string, JsonElement> j)
    {
        var path = Str(j, "path");
        // With no path, the person picks one, starting from the drawing's name or Untitled.
        if (path.Length == 0) {
            using var d = new SaveFileDialog { Title = "Save the drawing", Filter = "Drawings (*.kbtup)|*.kbtup", FileName = Str(j, "name", "Untitled") + ".kbtup" };
            if (d.ShowDialog(w) != DialogResult.OK) return Cancelled();
            path = d.FileName;
        }
        // The page's images element is written back exactly as given. When it is missing, an empty
        // object is written instead. Any existing file at the path is overwritten.
        File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, object?> {
            ["text"] = Str(j, "text"), ["images"] = j.TryGetValue("images", out var im) ? im : new Dictionary<string, string>() }));
        Store.Note(path);
        // The saved path and name go back so the page can use them for later saves and its title.
        return Ok(("path", path.Replace('\\', '/')), ("name", Path.GetFileNameWithoutExtension(path)));
    }

    /// <summary>
    /// t starts empty, so a message that cannot be parsed is still answered, with an empty t.
    /// </summary>
    public static async Task Handle(WebWindow w, string json)
    {
        var t = "";
        Dictionary<string, object?>? r;
        try {
            var j = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json) ?? throw new JsonException("Not a message");
            t = Str(j, "t");
            // The window is recorded before routing so that services which answer later through
            // Finish or Step can reach it.
            Asking[t] = w;
            r = await Route(w, Str(j, "op"), j);
        } catch (Exception e) { r = Fail(e.Message); }
        // Null: the service answers later through Finish.
        if (r == null) return;
        // Removed before posting, so Steps that arrive after this answer are dropped.
        Asking.TryRemove(t, out _);
        w.Post(JsonSerializer.Serialize(With(r, "t", t)));
    }

    // A picked movie or track, described and handed to the page to read back.
    static async Task<Dictionary<string, object?>> Pick(WebWindow w, string[] exts, string prompt, Func<string, Task<Dictionary<string, object?>>> info)
    {
        // A null path means the dialog was dismissed, which is answered as done and cancelled
        // rather than as a failure.
        var p = Movies.Pick(w, exts, prompt);
        if (p == null) return Ok(("done", true), ("cancelled", true));
        var r = await info(p);
        // The path is granted for "file" reads only when its description succeeded.
        if (r["ok"] is true) Grant(p);
        return r;
    }

    /// <summary>
    /// With no data, this fails with the given text. Local passes an empty text because its jobs
    /// report failures by throwing.
    /// </summary>
    static Dictionary<string, object?> B64(byte[]? data, string none) => data == null ? Fail(none) : Ok(("b64", Convert.ToBase64String(data)));

    // Each part: {spec, k, col, l, t, w, h, rot, fh, fv}, the box in points.
    static Dictionary<string, object?> Gradient(JsonElement parts)
    {
        // A missing or non-number value reads as 0, and a missing or non-true flag reads as false.
        static double N(JsonElement p, string k) => p.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        static bool B(JsonElement p, string k) => p.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        static string S(JsonElement p, string k) => p.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";
        // Parts keep their order. Rotation and the two flips travel as one nested tuple.
        var (zip, log) = GradTemplate.Build(parts.EnumerateArray().Select(p => (S(p, "spec"), (int)N(p, "k"), S(p, "col"),
            N(p, "l"), N(p, "t"), N(p, "w"), N(p, "h"), (N(p, "rot"), B(p, "fh"), B(p, "fv")))).ToList());
        // A null zip still gives an ok answer, with b64 null and the build log, so the page can
        // show what went wrong.
        return Ok(("b64", zip == null ? null : Convert.ToBase64String(zip)), ("log", log));
    }

    // A local AI job on a worker: a stop trips its token at the next step; failures are worded for the person.
    static async Task<Dictionary<string, object?>> Local(string t, LocalAI.Model m, Func<byte[], Action<double, string>, CancellationToken, byte[]> job, byte[] png)
    {
        // Every progress report both forwards a Step and checks Stopped, so a stop only takes
        // effect when the job next reports and next checks its token.
        using var cts = new CancellationTokenSource();
        try { return B64(await Task.Run(() => job(png, (f, s) => { Step(t, f, s); if (Stopped.ContainsKey(t)) cts.Cancel(); }, cts.Token)), ""); }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { return Cancelled(); }
        catch (Exception e) { return Fail(LocalAI.Why(e, m)); }
        finally { Stopped.TryRemove(t, out _); }
    }

    // Apart from Route: TypeShaper needs WPF, and where that is missing only these ops fail to load.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static Dictionary<string, object?> Shaper(string op, JsonElement j) => op switch {
        "shape" => TypeShaper.Shape(j),
        "outline" => Ok(("d", TypeShaper.OutlineItem(j))),
        "glyphs" => TypeShaper.GlyphSet(j),
        "axes" => TypeShaper.AxesOf(j),
        _ => TypeShaper.Alternates(j),
    };

    /// <summary>
    /// Returns null for the ops that answer later through Finish: video.save, doc.read and the
    /// Online calls from claude to deck.create. Every other op answers here.
    /// </summary>
    static async Task<Dictionary<string, object?>?> Route(WebWindow w, string op, Dictionary<string, JsonElement> j)
    {
        var t = Str(j, "t");
        switch (op) {
        // The stored entry is copied so that Handle's stamping of t does not change what Docs
        // holds.
        case "doc": return Docs.TryGetValue(Str(j, "id"), out var d) ? new(d) : Fail("This drawing is not open.");
        case "ready":
            // Only a drawing window records that its page is ready; any other window just gets ok.
            if (w is DocForm f) f.LayerOpen = true;
            return Ok();
        case "new": return Ok(("id", NewDocument(j)));
        case "recent": return Ok(("files", Store.Recent()));
        case "version": return Ok(("version", Program.Product.Version));
        case "prefs": return Ok(("prefs", Store.Prefs()));
        case "setPrefs": Store.SetPrefs(j); return Ok(("prefs", Store.Prefs()));
        case "stop":
            // The tag is marked for local AI jobs and also passed to Online. The stop itself is
            // answered at once, and the stopped job sends its own answer later.
            Stopped[Str(j, "of")] = true;
            Online.Cancel(Str(j, "of"));
            return Ok();
        case "file": {
            // Only paths handed out through Grant can be read. Any other path fails, even when the
            // file exists.
            var p = Path.GetFullPath(Str(j, "path"));
            return Granted.ContainsKey(p) ? Ok(("b64", Convert.ToBase64String(File.ReadAllBytes(p)))) : Fail("That file was not handed to this page.");
        }
        case "take": {
            if (Agent.Take(Str(j, "token")) is not string p) return Fail("That picture is no longer on offer.");
            // PNG and JPEG go out unchanged; anything else is re-encoded. A .gif, for example,
            // comes back as PNG bytes with the type image/png, while the name keeps the .gif file
            // name.
            var x = Path.GetExtension(p).ToLowerInvariant();
            var keep = x is ".png" or ".jpg" or ".jpeg";
            var b = File.ReadAllBytes(p);
            return Ok(("b64", Convert.ToBase64String(keep ? b : AsPng(b))), ("mime", x is ".jpg" or ".jpeg" ? "image/jpeg" : "image/png"), ("name", Path.GetFileName(p)));
        }
        case "open": return Open(w, Str(j, "path"));
        case "save": return Save(w, j);
        case "recovery.begin": {
            // The copy's tag would clash with the message's t.
            var r = Recovery.Begin(j);
            if (r.Remove("t", out var tag)) r["tag"] = tag;
            return r;
        }
        case "recovery.pic": return Recovery.Pic(Str(j, "id"), Str(j, "tag"), Str(j, "pid"), Str(j, "type"), Bytes(j));
        case "recovery.part": return Recovery.Part(Str(j, "id"), Str(j, "tag"), Bytes(j));
        case "recovery.end": return Recovery.End(Str(j, "id"), Str(j, "tag"));
        case "recovery.drop":
            // The drawing counts as gone only when "gone" is JSON true.
            Recovery.Drop(Str(j, "id"), j.TryGetValue("gone", out var g) && g.ValueKind == JsonValueKind.True);
            return Ok();
        case "video.save":
            // Each page arrives as a base64 string. A missing "pages" or "opts" throws
            // KeyNotFoundException, which Handle reports. VideoSave gets t so it can answer
            // through Finish.
            VideoSave.Save(w, Str(j, "name"), j["pages"].EnumerateArray().Select(p => Convert.FromBase64String(p.GetString()!)).ToList(), j["opts"], Str(j, "folder"), Str(j, "t"));
            return null;
        case "movie.pick": return await Pick(w, Movies.Exts, "Video: choose a movie to place", Movies.Info);
        case "audio.pick": return await Pick(w, Movies.Audio, "Music: choose a track for the video", Movies.AudioInfo);
        // The licence element is parsed again from its raw text because Licence.Handle takes a
        // JsonObject.
        case "licence": return Ok(("value", await Licence.Handle(JsonNode.Parse(j["licence"].GetRawText())!.AsObject())));
        case "picture.edit": return PicLinks.Edit(j);
        case "picture.applied": return PicLinks.Applied(j);
        case "picture.updates": return PicLinks.Updates(Str(j, "doc"));
        case "sheet.read": return DocFiles.SheetRead(Str(j, "path"));
        case "doc.read": DocFiles.ReadDoc(w, Str(j, "t")); return null;
        case "colour.pick": return Ok(("hex", ColorPicker.Pick(w)));
        case "ppt.stage": return PlaceFile.Stage(Bytes(j));
        case "ppt.done": PlaceFile.Done(); return Ok();
        case "ppt.deck": return PlaceFile.NewDeck(Bytes(j), Str(j, "name"));
        case "ppt.gradient": return Gradient(j["parts"]);
        case "icons": return Library.Icons();
        case "icon": return Library.IconFile(Str(j, "id"), Str(j, "kind")) is { } ic ? Ok(("b64", Convert.ToBase64String(ic.data)), ("mime", ic.mime)) : Fail("No such icon.");
        case "logo.add": return Logos.Add(j);
        case "logo.rename": return Logos.Rename(Str(j, "id"), Str(j, "name"));
        case "logo.delete": return Logos.Delete(Str(j, "id"));
        case "logos.restore": return Logos.Restore(Library.Entries(), Str(j, "kind"));
        case "flags": return Library.Flags();
        case "flag": return B64(Library.Flag(Str(j, "style"), Str(j, "name"), (int)Num(j, "thumb", 0)), "No such flag.");
        case "flags.choose": return Library.ChooseFlags(w);
        case "fonts": return Ok(("fonts", Fonts.List()));
        case "fonts.info": return Ok(("fonts", Fonts.Info(j["ps"].EnumerateArray().Select(x => x.GetString() ?? ""))));
        case "font.data": return B64(Fonts.Data(Str(j, "ps")), "That font is not on this PC.");
        // The whole message is passed to the shaper as a single JsonElement.
        case "shape" or "outline" or "glyphs" or "axes" or "alternates": return Shaper(op, JsonSerializer.SerializeToElement(j));
        // The PDF work runs on the thread pool, and Handle awaits it.
        case "pdf.read": return await Task.Run(() => Pdf.Read(Bytes(j), (int)Num(j, "png", 0), j.TryGetValue("need", out var nd) && nd.ValueKind == JsonValueKind.True));
        case "pdf.page": return await Task.Run(() => Pdf.PagePicture(Str(j, "path"), (int)Num(j, "page", 1)));
        case "pdf.peek": { var p = Str(j, "path"); return Ok(("peek", await Task.Run(() => Pdf.Peek(p, File.ReadAllBytes(p))))); }
        case "pdf.thumb": return B64(await Task.Run(() => Pdf.Thumb(Str(j, "pick"), (int)Num(j, "n", 1), (int)Num(j, "px", 200))), "No picture of that page.");
        // A null from PagePoints means the bytes or page could not be read.
        case "pdf.points": return Pdf.PagePoints(Bytes(j), (int)Num(j, "n", 1)) is { } pt ? Ok(("w", pt.W), ("h", pt.H)) : Fail("not a PDF that can be read");
        case "pdf.compose": { var e = JsonSerializer.SerializeToElement(j); return await Task.Run(() => PdfOut.Compose(e)); }
        // These Online calls get the tag and answer later through Finish.
        case "claude": Online.Claude(j["body"], t); return null;
        case "claude.app": return Online.ClaudeApp(Str(j, "text"));
        case "write": Online.Write(Strs(j, "texts"), Str(j, "mode"), t); return null;
        case "draw": Online.Draw(Str(j, "prompt"), Str(j, "aspect"), t); return null;
        case "caption": Online.Caption(Bytes(j), t); return null;
        case "translate": Online.Translate(Strs(j, "texts"), Str(j, "from"), Str(j, "to"), Str(j, "engine"), t); return null;
        case "english": Online.English(Str(j, "text"), t); return null;
        case "ocr": Online.Ocr(Bytes(j), t); return null;
        case "deck.styles": Online.DeckStyles(t); return null;
        case "deck.create": Online.DeckCreate(Str(j, "text"), Str(j, "style"), j.TryGetValue("solid", out var so) && so.ValueKind == JsonValueKind.True, t); return null;
        case "ai.status": return LocalAI.Status();
        case "ai.enhance": return await Local(t, LocalAI.Upscaler, LocalAI.Upscale, Bytes(j));
        case "ai.cutout": return await Local(t, LocalAI.Cutter, LocalAI.Cutout, Bytes(j));
        // An unknown op is answered as a failure, so the page always gets a reply.
        default: return Fail("Unknown op: " + op);
        }
    }
}
