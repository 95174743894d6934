using System.Text.Json;

namespace DraveNor;

// A copy of every open drawing that would otherwise be lost on an unexpected stop.
//
// Each drawing gets a folder in LocalAppData holding its document and its pictures. The document is written
// in pieces to a part file and renamed into place when complete; at the next start every finished copy is
// read back and opened again, and one that cannot be read is set aside.
static class Recovery
{
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALNOVIK", "ALRAVIO", "Recovery");
    static readonly object Lock = new();

    // The tag, the open part file, how many document bytes it holds and the pictures to keep, for a copy being written.
    static readonly Dictionary<string, (string t, FileStream f, long len, List<string> keep)> Writing = new();
    // ... and drawings that have closed for the last time, so a late call from a page cannot bring them back.
    static readonly HashSet<string> Gone = new();

    static readonly Dictionary<string, string> Mime = new() {
        ["png"] = "image/png", ["jpg"] = "image/jpeg", ["gif"] = "image/gif", ["webp"] = "image/webp",
        ["svg"] = "image/svg+xml", ["bmp"] = "image/bmp", ["tiff"] = "image/tiff",
    };

    // Only inside the Recovery folder, and never outside it. An id must be a guid, so there is no path
    // in one to defend against, but if there ever were it still could not get anywhere near anything else.
    static string? Folder(string id) => Guid.TryParse(id, out _) && !id.Contains('/') && !id.Contains('\\')
        ? Path.Combine(Dir, id)
        : null;

    static bool PicOk(string s) => s.Length > 0 && s.Length <= 80 && s.All(c => c < 128 && (char.IsLetterOrDigit(c) || c is '-' or '_'));

    // ({ id, info, pics })  ->  { t, need } or a refusal.
    public static Dictionary<string, object?> Begin(Dictionary<string, JsonElement> j)
    {
        var id = Api.Str(j, "id");
        if (Folder(id) is not { } dir) return Api.With(Api.Fail("No recovery copies here."), "off", true);
        // Only a drawing that is still open gets one, and the one still writing is finished first.
        if (!Api.Docs.ContainsKey(id)) return Api.Fail("This drawing is no longer open.");
        // A missing or non-array pics gives an empty list; null entries become empty strings,
        // which PicOk then drops.
        var keep = !j.TryGetValue("pics", out var pp) || pp.ValueKind != JsonValueKind.Array ? Array.Empty<string>() : pp.EnumerateArray().Select(x => x.GetString() ?? "");
        // Sorted and deduplicated so the stored list is the same for the same set of pictures,
        // whatever order they were sent in.
        var pics = keep.Where(PicOk).Distinct().OrderBy(x => x).ToList();
        // The drawing's own descriptor travels over as-is, with the time, the version and the picture list added.
        var info = j.TryGetValue("info", out var i) && i.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<Dictionary<string, object?>>(i.GetRawText()) ?? new()
            : new();
        info["at"] = DateTime.UtcNow.ToString("o");
        info["v"] = Program.Product.Version;
        info["pics"] = pics;
        lock (Lock) {
            if (Gone.Contains(id)) return Api.Fail("This drawing is closing.");
            try {
                var pdir = Path.Combine(dir, "pics"); var part = Path.Combine(dir, "drawing.part");
                Directory.CreateDirectory(pdir);
                // A new Begin for the same id abandons the copy in progress; its tag is replaced
                // below, so late Part or End calls carrying the old tag are refused.
                if (Writing.TryGetValue(id, out var o)) o.f.Dispose();
                // The tag names this copy; a later call carrying another tag is refused.
                var f = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.Read);
                // The file starts as {"info":...\n,"doc": and End appends \n,"end":len}. Read
                // relies on exactly these two newlines, so info must serialize onto a single line.
                var head = System.Text.Encoding.UTF8.GetBytes("{\"info\":" + JsonSerializer.Serialize(info) + "\n,\"doc\":");
                f.Write(head);
                var tag = Guid.NewGuid().ToString("N");
                Writing[id] = (tag, f, 0L, pics);
                // Which of them are already here; the rest are sent one message each and this need not wait.
                var have = new HashSet<string>(Directory.EnumerateFiles(pdir).Select(Path.GetFileNameWithoutExtension)!);
                return Api.Ok(("t", tag), ("need", pics.Where(p => !have.Contains(p)).ToList()));
            } catch (Exception e) { return Api.Fail("Recovery copy: " + e.Message); }
        }
    }

    // One picture of the drawing. The extension follows its mime type; the name is checked by PicOk,
    // so it cannot point beyond this folder.
    public static Dictionary<string, object?> Pic(string id, string t, string pid, string type, byte[] data)
    {
        if (Folder(id) is not { } dir || !PicOk(pid) || data.Length == 0) return Api.Fail("Recovery copy: no picture.");
        var mt = type.Split(';')[0].Trim().ToLowerInvariant();
        // An unknown type is stored as .png, and Read then hands it back as image/png.
        var ext = Mime.FirstOrDefault(m => m.Value == mt).Key ?? "png";
        lock (Lock) {
            // Only a picture for the copy now being written is stored; a stale tag is refused
            // rather than mixed into a newer copy.
            if (!Writing.TryGetValue(id, out var w) || w.t != t) return Api.Fail("That recovery copy has stopped.");
            try { File.WriteAllBytes(Path.Combine(dir, "pics", pid + "." + ext), data); return Api.Ok(); }
            catch (Exception e) { return Api.Fail("Recovery copy: " + e.Message); }
        }
    }

    // The next chunk of the document, in the order it was sent.
    public static Dictionary<string, object?> Part(string id, string t, byte[] data)
    {
        lock (Lock) {
            if (!Writing.TryGetValue(id, out var w) || w.t != t) return Api.Fail("That recovery copy has stopped.");
            try {
                w.f.Write(data);
                // The tuple is a value, so the running length only changes by putting a new entry
                // back.
                Writing[id] = (w.t, w.f, w.len + data.Length, w.keep);
                return Api.Ok();
            } catch (Exception e) { w.f.Dispose(); Writing.Remove(id); return Api.Fail("Recovery copy: " + e.Message); }
        }
    }

    // Rename last, so the drawing folder either has the old copy or the new one and never a half-made one.
    // Anything in pics the drawing no longer points at (pictures it deleted, since this is the whole truth
    // now) is deleted in the same breath.
    public static Dictionary<string, object?> End(string id, string t)
    {
        if (Folder(id) is not { } dir) return Api.Fail("No recovery copies here.");
        lock (Lock) {
            if (!Writing.TryGetValue(id, out var w) || w.t != t) return Api.Fail("That recovery copy has stopped.");
            Writing.Remove(id); // before anything throws, since this id cannot be written to any further either way
            try {
                // The length recorded is the document bytes alone; for example, chunks of 4096 and
                // 1000 bytes give "end":5096.
                w.f.Write(System.Text.Encoding.UTF8.GetBytes("\n,\"end\":" + w.len + "}"));
                w.f.Flush(true); // on disk before the rename
                w.f.Dispose();
                // Overwrites the previous drawing.json, so a finished copy is replaced only by
                // another finished one.
                File.Move(Path.Combine(dir, "drawing.part"), Path.Combine(dir, "drawing.json"), true);
                var keep = new HashSet<string>(w.keep);
                foreach (var f in Directory.EnumerateFiles(Path.Combine(dir, "pics")).ToList())
                    if (!keep.Contains(Path.GetFileNameWithoutExtension(f)))
                        try { File.Delete(f); } catch (IOException) { }
                return Api.Ok(("at", DateTime.UtcNow.ToString("o")), ("bytes", w.len));
            } catch (Exception e) { w.f.Dispose(); return Api.Fail("Recovery copy: " + e.Message); }
        }
    }

    public static void Drop(string id, bool gone)
    {
        if (Folder(id) is not { } dir) return;
        lock (Lock) {
            if (Writing.Remove(id, out var w)) w.f.Dispose();
            if (gone) Gone.Add(id); // no later Begin may start another copy of it
            // Removing the folder also drops the finished copy, so nothing is reopened for this
            // drawing at the next start.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch (Exception) { }
        }
    }

    // A finished copy read back in the shape opening a file gives: { id, kind, text, images }, with the folder
    // taken from the original path in the descriptor, and "newer" set when that file has been written since
    // the copy was made. Anything not laid out exactly as End wrote it gives null.
    static Dictionary<string, object?>? Read(string id)
    {
        if (Folder(id) is not { } dir) return null;
        var file = Path.Combine(dir, "drawing.json");
        if (!File.Exists(file)) return null;
        // Read whole; a copy is expected to fit in memory, since each picture is turned into a
        // base64 string as well.
        var all = File.ReadAllBytes(file);
        var doc = System.Text.Encoding.UTF8.GetString(all);
        var nl1 = doc.IndexOf('\n');
        var nl2 = doc.LastIndexOf('\n');
        if (!doc.StartsWith("{\"info\":", StringComparison.Ordinal) || nl1 < 0
            || string.CompareOrdinal(doc, nl1, "\n,\"doc\":", 0, 8) != 0 || nl2 <= nl1 + 8) return null;
        var tail = doc[(nl2 + 1)..];
        // The document text is handed on exactly as stored and is only checked to be wrapped in
        // braces, never parsed.
        var mid = doc[(nl1 + 8)..nl2];
        if (!tail.StartsWith(",\"end\":") || !tail.EndsWith("}") || !mid.StartsWith('{') || !mid.EndsWith('}')) return null;
        JsonElement orig;
        try { using var x = JsonDocument.Parse(doc[8..nl1]); orig = x.RootElement.Clone(); }
        catch (JsonException) { return null; }
        var name = orig.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } v ? v : "Drawing";
        var images = new Dictionary<string, string>();
        var missing = 0;
        var pdir = Path.Combine(dir, "pics");
        // Two files share a name when a picture was stored again as another type; the newest is
        // the picture.
        var files = Directory.Exists(pdir) ? Directory.EnumerateFiles(pdir).GroupBy(p => Path.GetFileNameWithoutExtension(p)).ToDictionary(g => g.Key, g => g.OrderBy(File.GetLastWriteTimeUtc).Last()) : new();
        if (orig.TryGetProperty("pics", out var pp) && pp.ValueKind == JsonValueKind.Array)
            foreach (var e in pp.EnumerateArray()) {
                var pid = e.GetString() ?? "";
                // A picture whose file never arrived is counted and left out.
                if (!files.TryGetValue(pid, out var path)) { missing++; continue; }
                images[pid] = "data:" + (Mime.GetValueOrDefault(Path.GetExtension(path).TrimStart('.').ToLowerInvariant()) ?? "image/png")
                              + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
            }
        var recovered = new Dictionary<string, object?> {
            ["at"] = orig.TryGetProperty("at", out var a) ? a.GetString() : "",
            ["name"] = name,
            ["missing"] = missing,
        };
        var origPath = "";
        if (orig.TryGetProperty("orig", out var og) && og.ValueKind == JsonValueKind.Object) {
            recovered["orig"] = og;
            origPath = og.TryGetProperty("path", out var pe) ? (pe.GetString() ?? "").Replace('/', '\\') : "";
            if (origPath.Length > 0 && File.Exists(origPath)
                && DateTime.TryParse(recovered["at"]?.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var saved)
                && (File.GetLastWriteTimeUtc(origPath) - saved.ToUniversalTime()).TotalSeconds > 2)
                recovered["newer"] = File.GetLastWriteTimeUtc(origPath).ToString("o");
        }
        return new Dictionary<string, object?> {
            ["ok"] = true,
            ["id"] = id, ["kind"] = "penlab",
            ["name"] = name,
            ["ext"] = "kbtup",
            ["text"] = mid,
            ["images"] = images,
            ["path"] = "",
            ["folder"] = origPath.Length > 0 ? (Path.GetDirectoryName(origPath) ?? "").Replace('\\', '/') : "",
            ["recovered"] = recovered,
        };
    }

    // Every drawing a previous process had open and finished writing a copy of is opened again, a window each,
    // under its old id. A folder without a finished copy is removed; one that cannot be read is set aside in
    // a Damaged folder and not opened at all. Returns how many were opened.
    public static int Reopen(Form owner)
    {
        try { Directory.CreateDirectory(Dir); } catch (Exception) { return 0; }
        var ids = Directory.EnumerateDirectories(Dir).Select(Path.GetFileName).OfType<string>()
            .Where(n => Guid.TryParse(n, out _)).ToList();
        var damaged = Path.Combine(Dir, "Damaged");
        var bad = 0;
        var ok = new List<Dictionary<string, object?>>();
        foreach (var id in ids) {
            var dir = Path.Combine(Dir, id);
            // A folder holding only a part file is a copy that never finished and is discarded.
            if (!File.Exists(Path.Combine(dir, "drawing.json"))) { try { Directory.Delete(dir, true); } catch (Exception) { } continue; }
            if (Read(id) is { } d) { ok.Add(d); continue; }
            bad++;
            // If the move fails, the folder stays where it is and is tried again at the next
            // start.
            try { Directory.CreateDirectory(damaged); Directory.Move(dir, Path.Combine(damaged, id)); } catch (Exception) { }
        }
        // Oldest first.
        foreach (var d in ok.OrderBy(a => ((a["recovered"] as Dictionary<string, object?>)?["at"]?.ToString()) ?? "")) {
            var id = (string)d["id"]!;
            var name = (string)d["name"]!;
            // Registered before its window opens, so the window finds its document under the old
            // id.
            Api.Docs[id] = d;
            owner.BeginInvoke(() => { var f = new DocForm(id, name + " (Recovered)"); f.Show(); });
        }
        // The notice only appears when nothing at all could be reopened.
        if (ok.Count == 0 && bad > 0)
            owner.BeginInvoke(() => MessageBox.Show(owner,
                (bad == 1 ? "A drawing" : bad + " drawings") + " left by an unexpected stop could not be read. They are set aside in " + damaged + ".",
                "ALRAVIO", MessageBoxButtons.OK, MessageBoxIcon.Information));
        return ok.Count;
    }
}
