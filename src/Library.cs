using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DraveNor;

// JALLELIN Icon Library: the user's installed library plus the app's logos. Reads the library's own
// icons/library.json and user-icons/user.json, leaving out the ids in user-icons/hidden.json; searching
// is done in the page, this only serves the data and the image bytes. Also serves the flag pictures.
internal static class Library
{
    /// <summary>
    /// Per-user local app data, which is the base for the standard library install and one of the
    /// flag roots.
    /// </summary>
    static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    static JsonElement? Json(string path)
    {
        // A missing or unreadable file and bad JSON all give null; the root is cloned so it
        // outlives the disposed-free document.
        try { return File.Exists(path) ? JsonDocument.Parse(File.ReadAllBytes(path)).RootElement.Clone() : null; } catch { return null; }
    }

    // Folder where the library is installed (a found folder is kept for 30 seconds): the library's startup
    // registry entry, the standard install, then library folders in Documents/Desktop/Downloads.
    static string? _icons;
    static DateTime _iconsAt;
    public static string? IconsRoot()
    {
        // A failed search is never cached, so every call looks again until a folder is found.
        if (_icons != null && (DateTime.Now - _iconsAt).TotalSeconds < 30) return _icons;
        var cands = new List<string>();
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            foreach (var n in run?.GetValueNames() ?? [])
                if (run!.GetValue(n) is string v && v.Contains("JALLELIN Icon Library", StringComparison.OrdinalIgnoreCase))
                {
                    var exe = v.Trim().Trim('"');
                    // A quoted command line ends at the closing quote; an unquoted one is cut just
                    // after ".exe", dropping any arguments.
                    var q = v.Trim().StartsWith('"') ? v.IndexOf('"', 1) : -1;
                    if (q > 0) exe = v.Substring(1, q - 1); else { var px = exe.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); if (px > 0) exe = exe[..(px + 4)]; }
                    var d = Path.GetDirectoryName(exe);
                    if (d != null) cands.Add(d);
                }
        }
        catch { }
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Candidates are tried in order, so the registry folder wins over the standard install and
        // the searched folders.
        cands.Add(Path.Combine(Local, "Programs", "VALNOVIK", "JALLELIN Icon Library"));
        foreach (var root in new[] { docs, desk, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") })
        {
            try { cands.AddRange(Directory.EnumerateDirectories(root, "JALLELIN*Icon*Library*")); } catch { }
        }
        // A folder counts only if it holds icons/library.json.
        _icons = cands.FirstOrDefault(c => File.Exists(Path.Combine(c, "icons", "library.json")));
        _iconsAt = DateTime.Now;
        return _icons;
    }

    // Entries of the library and user lists that are not hidden; g-prefixed ids are left out.
    internal static List<Dictionary<string, object>> Entries()
    {
        var root = IconsRoot();
        if (root == null) return [];
        // A hidden.json that is missing or is not an array hides nothing.
        var hidden = Json(Path.Combine(root, "user-icons", "hidden.json")) is { ValueKind: JsonValueKind.Array } h
            ? h.EnumerateArray().Select(x => x.GetString() ?? "").ToHashSet()
            : new HashSet<string>();
        var list = new List<Dictionary<string, object>>();
        foreach (var f in new[] { Path.Combine(root, "icons", "library.json"), Path.Combine(root, "user-icons", "user.json") })
        {
            if (Json(f) is { ValueKind: JsonValueKind.Array } arr)
                foreach (var e in arr.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("id", out var idp)
                        && idp.GetString() is { } id && !hidden.Contains(id) && !id.StartsWith('g'))
                        list.Add(JsonSerializer.Deserialize<Dictionary<string, object>>(e.GetRawText())!);
        }
        return list;
    }

    /// <summary>
    /// A missing id or a null value gives an empty string, so it never matches a gone id.
    /// </summary>
    static string IdOf(Dictionary<string, object?> e) => e.TryGetValue("id", out var v) ? v?.ToString() ?? "" : "";

    // The app's logos followed by the library's entries that are not gone, with renames applied and an
    // svg flag; also how many logos and how many other icons were deleted.
    public static Dictionary<string, object?> Icons()
    {
        var items = Logos.Items();
        var entries = Entries();
        var gone = Logos.HiddenIds(entries);
        var renamed = Logos.Renamed();
        var mineGone = entries.Count(e => Logos.IsLogo(e) && gone.Contains(IdOf(e)));
        var deleted = mineGone + Logos.DeletedMine();
        var deletedIcons = gone.Count - mineGone;
        var root = IconsRoot();
        // With no library the logos are still listed, and the count of other deleted icons is
        // reported as 0.
        if (root == null) return Api.Ok(("installed", false), ("items", items), ("deleted", deleted), ("deletedIcons", 0));
        var list = new List<Dictionary<string, object?>>(items);
        foreach (var e in entries)
        {
            var id = IdOf(e);
            if (gone.Contains(id)) continue;
            if (renamed.TryGetValue(id, out var nm)) e["name"] = nm;
            // Ids starting with 'u' are user icons and never get the svg flag.
            e["svg"] = !id.StartsWith('u') && File.Exists(Path.Combine(root, "icons-svg", id + ".svg"));
            list.Add(e);
        }
        return Api.Ok(("installed", true), ("items", list), ("deleted", deleted), ("deletedIcons", deletedIcons));
    }

    /// <summary>
    /// One lowercase letter then four digits; this is also what keeps separators out of the file
    /// paths below.
    /// </summary>
    internal static readonly Regex Id = new(@"^[a-z][0-9]{4}$");

    public static (byte[] data, string mime)? IconFile(string id, string kind)
    {
        if (!Id.IsMatch(id)) return null;
        // 'k' ids are served from the app's logos whether or not the library is installed, and an
        // svg request needs an svg logo.
        if (id.StartsWith('k'))
        {
            var f = Logos.File(id);
            if (f is not ({ } path, { } ext) || (kind == "svg" && ext != "svg")) return null;
            try { return (File.ReadAllBytes(path), ext == "svg" ? "image/svg+xml" : ext == "jpg" ? "image/jpeg" : "image/png"); } catch { return null; }
        }
        var root = IconsRoot();
        if (root == null) return null;
        var p = kind == "svg" ? Path.Combine(root, "icons-svg", id + ".svg")
              : Path.Combine(root, id.StartsWith('u') ? "user-icons" : "icons", id + ".png");
        try { return File.Exists(p) ? (File.ReadAllBytes(p), kind == "svg" ? "image/svg+xml" : "image/png") : null; } catch { return null; }
    }

    // ------------------------------------------------------------------ Flags: the app's flag-picking
    // page reads flag pictures out of style folders (one folder per set of flags: <style>/<Country>.png).
    // The folder the user chose comes first; the choice is remembered across runs.
    static IEnumerable<string> FlagRoots()
    {
        var chosen = Store.Key("flagsFolder");
        // An empty stored choice is skipped, leaving only the fixed roots.
        if (chosen is { Length: > 0 }) yield return chosen;
        yield return Path.Combine(Local, "VALNOVIK", "ALRAVIO", "Flags");
        yield return Path.Combine(AppContext.BaseDirectory, "flags");
        yield return Path.Combine(Local, "Programs", "VALNOVIK", "ALRAVIO", "flags");
    }

    static List<string> Styles(string root)
    {
        // Only folders holding a visible .png count as styles; dot folders and dot files are
        // ignored, and an unreadable root gives none.
        try { return Directory.EnumerateDirectories(root).Where(d => !Path.GetFileName(d).StartsWith('.') && Directory.EnumerateFiles(d, "*.png").Any(f => !Path.GetFileName(f).StartsWith('.'))).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal).ToList(); }
        catch { return []; }
    }

    // [style, directory] for each style across the candidate roots, first root wins for a duplicate name.
    static List<(string id, string dir)> StyleDirs()
    {
        var r = new List<(string, string)>();
        var seen = new HashSet<string>();
        foreach (var root in FlagRoots())
            foreach (var s in Styles(root)) if (seen.Add(s)) r.Add((s, Path.Combine(root, s)));
        return r;
    }

    // File names may come in decomposed form (accents, the middle dot); normal form makes names compare equal.
    static string Nfc(string s) => s.Normalize(NormalizationForm.FormC);

    public static Dictionary<string, object?> Flags()
    {
        var styles = StyleDirs();
        if (styles.Count == 0) return Api.Ok(("root", ""), ("styles", new List<object?>()), ("names", new List<string>()));
        // Each style with its names, plus the sorted union of all names.
        var set = new SortedSet<string>(StringComparer.Ordinal);
        var list = new List<Dictionary<string, object?>>();
        foreach (var (id, dir) in styles)
        {
            var names = Directory.EnumerateFiles(dir, "*.png").Select(Path.GetFileName).OfType<string>()
                .Where(n => !n.StartsWith('.')).Select(n => Nfc(Path.GetFileNameWithoutExtension(n))).Order(StringComparer.Ordinal).ToList();
            set.UnionWith(names);
            list.Add(new Dictionary<string, object?> { ["id"] = id, ["count"] = names.Count, ["names"] = names });
        }
        // The reported root is the first one with any style, which is the chosen folder when it
        // has styles.
        var folder = FlagRoots().FirstOrDefault(r => Styles(r).Count > 0) ?? "";
        return Api.Ok(("root", folder.Replace('\\', '/')), ("styles", list), ("names", set.ToList()));
    }

    // One flag picture as stored, or as a thumbnail of at most 512 pixels when thumb is given.
    public static byte[]? Flag(string style, string name, int thumb)
    {
        // Names with separators or a leading dot are refused, so a request cannot reach outside
        // the style folder.
        if (name.Contains('/') || name.Contains('\\') || name.StartsWith('.')) return null;
        var dir = StyleDirs().FirstOrDefault(d => d.id == style).dir;
        if (dir == null) return null;
        // Both sides are normalised, so a decomposed file name matches a composed request.
        var file = Directory.EnumerateFiles(dir, "*.png").FirstOrDefault(p => Nfc(Path.GetFileNameWithoutExtension(p)) == Nfc(name));
        if (file == null) return null;
        // Thumbnails are capped at 512 px whatever size is asked for; 0 or less returns the file
        // unchanged.
        try { return thumb > 0 ? Thumb(file, Math.Min(512, thumb)) : File.ReadAllBytes(file); } catch { return null; }
    }

    /// <summary>
    /// The thumbnail cache grows without limit and is shared across calls, so each access is
    /// locked.
    /// </summary>
    static readonly Dictionary<string, byte[]> Thumbs = [];

    // PNG thumbnail under `side` pixels on the longest edge, cached per path+size; no upscaling past 100%.
    static byte[]? Thumb(string path, int side)
    {
        var key = side + ":" + path;
        // The lock is released during decoding, so two requests for the same key may both build
        // it; the later one overwrites.
        lock (Thumbs) if (Thumbs.TryGetValue(key, out var hit)) return hit;
        using var src = Image.FromFile(path);
        // The factor never goes above 1. Example: a 1024x512 image at side 256 gives f 0.25 and
        // 256x128.
        var f = Math.Min(1.0, (double)side / Math.Max(src.Width, src.Height));
        // Each edge is at least 1 px, so a very thin image still gives a valid bitmap.
        var w = Math.Max(1, (int)Math.Round(src.Width * f));
        var h = Math.Max(1, (int)Math.Round(src.Height * f));
        using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(src, 0, 0, w, h);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        var png = ms.ToArray();
        lock (Thumbs) Thumbs[key] = png;
        return png;
    }

    // Folder picker for the flags folder: it must hold at least one style folder of flag pictures.
    public static Dictionary<string, object?> ChooseFlags(IWin32Window owner)
    {
        using var dlg = new FolderBrowserDialog { Description = "Flags: choose the folder of flag styles (each style a folder of <Country>.png)", UseDescriptionForTitle = true };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return Api.Ok(("done", true), ("cancelled", true));
        // The folder is saved only if it holds at least one style, so a bad choice keeps the
        // previous setting.
        if (Styles(dlg.SelectedPath).Count == 0) return Api.Fail("That folder has no folders of flag pictures (.png) in it.", true);
        Store.SetKey("flagsFolder", dlg.SelectedPath);
        return Api.Ok(("done", true));
    }
}
