using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DraveNor;

/// <summary>Picture links from the WebView: Edit Image writes a picture to a temp
/// folder and opens it in JALLELIN Retouch when that is installed, otherwise in the
/// system's picture app. A watcher pushes the saved file back onto the very same
/// picture. Several pictures at once are fine - one watch per file, keyed by the
/// document it came from.</summary>
internal static class PicLinks {
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "jallelin-penlab", "retouch");
    private static readonly object Lock = new();
    private static readonly Dictionary<string, (string Doc, string Key, string Name)> Links = new();
    private static readonly Dictionary<string, DateTime> Stamps = new(); // path -> last write seen
    private static readonly Dictionary<string, List<Dictionary<string, object?>>> Pending = new(); // doc -> picked-up updates
    private static System.Threading.Timer? _timer;

    /// <summary>
    /// Every character other than a letter, digit, '-' or '_' becomes '-'. The result is cut to n
    /// characters and then stripped of leading and trailing dashes, so it can be shorter than n or
    /// empty. For example, "my pic!" becomes "my-pic".
    /// </summary>
    private static string Clean(string s, int n) => new string([.. s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-')
        .Take(n)])
        .Trim('-');

    private static string? InDir(string p) {
        try {
            var full = Path.GetFullPath(p);
            // The root gets a trailing separator so that a sibling folder such as "retouch2" does
            // not pass the prefix test.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Dir)) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        } catch (Exception) { return null; }
    }

    public static Dictionary<string, object?> Edit(Dictionary<string, JsonElement> j) {
        var doc = Api.Str(j, "doc");
        var key = Clean(Api.Str(j, "key"), 40);
        var named = Api.Str(j, "name", "Picture");
        // Any extension other than "jpg" is written as png.
        var ext = Api.Str(j, "ext") == "jpg" ? "jpg" : "png";
        byte[] data;
        try { data = Convert.FromBase64String(Api.Str(j, "data")); } catch (FormatException) { data = []; }
        // Base64 that does not decode is treated as no data, so it fails the same way as an empty
        // picture.
        if (doc.Length == 0 || key.Length == 0 || data.Length == 0) return Api.Fail("Edit Image: nothing to edit.", false);
        Directory.CreateDirectory(Dir);
        var label = Clean(Path.GetFileNameWithoutExtension(named), 40);
        // The file name is the label plus the key. Editing the same picture again reuses the file
        // and replaces its link.
        var path = Path.Combine(Dir, (label.Length == 0 ? "picture" : label) + "-" + key + "." + ext);
        try { File.WriteAllBytes(path, data); }
        catch (Exception e) { return Api.Fail("Edit Image: could not write the picture (" + e.Message + ").", false); }
        // Recording the current write time here is what stops Watch from reporting this very
        // write.
        lock (Lock) { Links[path] = (doc, key, named); Stamps[path] = File.GetLastWriteTimeUtc(path); }
        // A single timer serves every link, ticking every 1500 ms. Links are never removed, so
        // once a picture is linked it is watched for the rest of the run.
        _timer ??= new(_ => Watch(), null, 1500, 1500);
        // Prefer JALLELIN Retouch when it is installed; it is started with the picture's path.
        string[] retouch = [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "VALNOVIK", "JALLELIN Retouch Boost", "JALLELIN Retouch Boost.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "VALNOVIK", "JALLELIN Retouch", "JALLELIN Retouch.exe")];
        var editor = retouch.FirstOrDefault(File.Exists);
        try {
            if (editor != null) {
                // The path is quoted so that spaces in the temp folder survive as a single
                // argument.
                Process.Start(new ProcessStartInfo(editor, "\"" + path + "\"") { UseShellExecute = false });
                return Api.Ok(("how", "retouch"), ("file", path.Replace('\\', '/')), ("msg", named + " is open in JALLELIN Retouch - save it over the same file and it comes back here."));
            }
            Process.Start(Compat.ShellOpen(path));   // fallback: the app Windows knows for .png/.jpg
        } catch (Exception e) { return Api.Fail("Edit Image: " + e.Message, false); }
        return Api.Ok(("how", "app"), ("file", path.Replace('\\', '/')), ("msg", named + " is open in your picture app - save it (same file) and it comes back here."));
    }

    private static Dictionary<string, object?>? Item(string path, string key, string name, string from) {
        try {
            var data = File.ReadAllBytes(path);
            var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            // Only png and jpg bytes pass through unchanged. Anything else, which the src given to
            // Applied can be, is converted to png.
            var png = ext is "png" or "jpg" or "jpeg" ? data : Api.AsPng(data);
            return new Dictionary<string, object?> {
                ["key"] = key, ["b64"] = Convert.ToBase64String(png),
                ["mime"] = ext is "jpg" or "jpeg" ? "image/jpeg" : "image/png",
                ["name"] = name, ["from"] = from
            };
        } catch (Exception) { return null; }
    }

    private static void Watch() {
        List<KeyValuePair<string, (string Doc, string Key, string Name)>> links;
        // The links are copied so the file checks and reads below run outside the lock.
        lock (Lock) links = [.. Links];
        foreach (var (path, link) in links) {
            if (!File.Exists(path)) continue;
            var w = File.GetLastWriteTimeUtc(path);
            // A write time no newer than the recorded stamp is skipped. This includes the stamp
            // taken right after the picture was first written, so the original is never sent back
            // as an edit.
            lock (Lock) { if (Stamps.TryGetValue(path, out var s) && w <= s) continue; }   // unchanged - nothing new
            // A file written less than a second ago may still be half saved. The stamp is left
            // untouched so the next tick, 1.5 s later, looks at it again.
            if ((DateTime.UtcNow - w).TotalSeconds < 1) continue;                          // may still be mid-write
            // The stamp moves before the read. If Item fails, that save is dropped and only a
            // later write is picked up.
            lock (Lock) Stamps[path] = w;
            var item = Item(path, link.Key, link.Name, "your picture app");
            if (item == null) continue;
            lock (Lock) { if (!Pending.TryGetValue(link.Doc, out var p)) Pending[link.Doc] = p = []; p.Add(item); }
        }
    }

    /// <summary>Takes the edited picture back from JALLELIN Retouch - it has to lie
    /// inside our own folder, so nothing outside it can be pushed onto an open
    /// picture. It joins the same queue the watcher feeds, so Updates() delivers
    /// it like any picture-app save.</summary>
    public static Dictionary<string, object?> Applied(Dictionary<string, JsonElement> j) {
        // Paths went out to the page with forward slashes. Turning them back gives the exact
        // string used as the key in Links, and the lookup is case-sensitive.
        var src = Api.Str(j, "src").Replace('/', Path.DirectorySeparatorChar);
        var forPath = Api.Str(j, "for").Replace('/', Path.DirectorySeparatorChar);
        (string Doc, string Key, string Name) link;
        lock (Lock) if (!Links.TryGetValue(forPath, out link))
            return Api.Fail("Pen Lab does not know that picture any more (Edit Image it again).", false);
        var full = InDir(src);
        if (full == null || !File.Exists(full))
            return Api.Fail("Pen Lab could not find the edited picture.", false);
        var item = Item(full, link.Key, link.Name, "JALLELIN Retouch");
        if (item == null) return Api.Fail("Pen Lab could not read the edited picture.", false);
        lock (Lock) { if (!Pending.TryGetValue(link.Doc, out var p)) Pending[link.Doc] = p = []; p.Add(item); }
        return Api.Ok(("msg", "Done - Pen Lab has the new picture"));
    }

    public static Dictionary<string, object?> Updates(string doc) {
        // Removing the queue means each pending picture is handed over only once. A document with
        // nothing waiting gets an empty list.
        lock (Lock) return Api.Ok(("items", Pending.Remove(doc, out var p) ? p : []));
    }
}
