using System.Text.Json;

namespace DraveNor;

/// <summary>The libraries a person has built themselves - together with everything they have set aside.
/// logos.json is the list, names.json a rename of one of the shipped entries, hidden.json what has
/// been set aside. Unreadable file - start from empty, but a change is refused rather than written over it.</summary>
internal static class Logos
{
    private static readonly object Lock = new();
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALNOVIK", "ALRAVIO", "Logos");

    private static T Read<T>(string name, bool keep = false) where T : new()
    {
        // A missing, empty or unparsable file, or one that holds JSON null, all give a fresh empty
        // value, so callers never see null; with keep, a file that cannot be read throws instead,
        // so a change is not written over entries that are only out of reach.
        try { var f = Path.Combine(Dir, name); return System.IO.File.Exists(f) ? JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(f)) ?? new T() : new T(); }
        catch (Exception) when (!keep) { return new T(); }
    }

    private static bool Write(string name, object o)
    {
        // Returns false rather than throwing, so each caller can turn the failure into its own
        // message.
        try { Directory.CreateDirectory(Dir); System.IO.File.WriteAllText(Path.Combine(Dir, name), JsonSerializer.Serialize(o, new JsonSerializerOptions { WriteIndented = true })); return true; }
        catch (Exception) { return false; }
    }

    private static List<Dictionary<string, string>> List(bool keep = false) => Read<List<Dictionary<string, string>>>("logos.json", keep);
    private static Dictionary<string, List<string>> State(bool keep = false) => Read<Dictionary<string, List<string>>>("hidden.json", keep);

    /// <summary>Renames of shipped logos: id => name.</summary>
    public static Dictionary<string, string> Renamed(bool keep = false) => Read<Dictionary<string, string>>("names.json", keep);

    /// <summary>True when an icon entry is a logo, and so belongs to this library.</summary>
    public static bool IsLogo(Dictionary<string, object?> e)
        => (e.TryGetValue("cat", out var c) && c?.ToString() == "logo")
           || (e.TryGetValue("id", out var i) && (i?.ToString() ?? "").StartsWith('l'));

    /// <summary>The ids of shipped logos that are set aside, for the management panel's list.</summary>
    public static HashSet<string> HiddenIds(List<Dictionary<string, object?>> all)
    {
        // Only ids that appear in the given entries are returned; set-aside ids that are not in it
        // are dropped.
        var hidden = new HashSet<string>(State().GetValueOrDefault("deleted") ?? []);
        return all.Select(e => e.TryGetValue("id", out var i) ? i?.ToString() ?? "" : "")
                  .Where(hidden.Contains).ToHashSet();
    }

    /// <summary>The logos a person has added, put into the shape the library browser expects. The file is
    /// read on every call, so an addition shows up with nothing else to do - no registry and no rebuild.</summary>
    public static List<Dictionary<string, object?>> Items()
    {
        lock (Lock)
        {
            var del = new HashSet<string>(State().GetValueOrDefault("deleted") ?? []);
            // Newest first, because Add appends to the end of the list. Set-aside ids are left out
            // here and counted by DeletedMine instead.
            return List().AsEnumerable().Reverse().Where(e => e.TryGetValue("id", out var id) && !del.Contains(id)).Select(e =>
            {
                string name = e.GetValueOrDefault("name") ?? "Logo";
                return new Dictionary<string, object?> {
                    ["id"] = e["id"],
                    ["name"] = name,
                    ["kw"] = name.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries),
                    ["cat"] = "logo",
                    ["user"] = true,                           // its files live on disk
                    ["svg"] = e.GetValueOrDefault("ext") == "svg",
                };
            }).ToList();
        }
    }

    /// <summary>How many of the logos a person has added are set aside - for the management panel.</summary>
    public static int DeletedMine()
    {
        var del = new HashSet<string>(State().GetValueOrDefault("deleted") ?? []);
        return List().Count(e => del.Contains(e.GetValueOrDefault("id") ?? ""));
    }

    /// <summary>The file for a logo and its type - never a path typed by the caller.</summary>
    public static (string Path, string Mime)? File(string id)
    {
        string? ext = List().FirstOrDefault(x => x.GetValueOrDefault("id") == id)?.GetValueOrDefault("ext");
        // Only the three kept types come back, so the path is built from a stored id and a fixed
        // extension, never from text the caller typed.
        if (ext is null or not ("svg" or "png" or "jpg")) return null;
        return (Path.Combine(Dir, id + "." + ext), ext);
    }

    /// <summary>Adds a logo a person has chosen. Nothing about it changes the app - it is there, at once.</summary>
    public static Dictionary<string, object?> Add(Dictionary<string, JsonElement> j)
    {
        string name = Api.Str(j, "name", "").Trim();
        string ext = Api.Str(j, "ext", "").ToLowerInvariant();
        byte[] data;
        try { data = Convert.FromBase64String(Api.Str(j, "b64", "")); }
        catch (FormatException) { data = []; }
        if (ext is not ("svg" or "png" or "jpg") || data.Length == 0) return Api.Fail("ALRAVIO keeps logos as SVG, PNG or JPG - that one is none of them.", false);

        lock (Lock)
        {
            var list = List(true);
            // Ids of added logos are "k" plus four digits, so the next one is one past the highest
            // number found; an empty list starts at k0001. An id whose digits do not parse counts
            // as 0.
            int n = list.Select(e => int.TryParse((e.GetValueOrDefault("id") ?? "").TrimStart('k'), out var v) ? v : 0)
                        .DefaultIfEmpty(0).Max() + 1;
            // Padded to four digits so the id passes the "^[a-z][0-9]{4}$" check that Rename and
            // Delete apply; from 10000 on it is five digits and fails that check.
            var id = "k" + n.ToString("0000");
            // The file is written before the list, so the list never names an id whose file was
            // not kept.
            try { Directory.CreateDirectory(Dir); System.IO.File.WriteAllBytes(Path.Combine(Dir, id + "." + ext), data); }
            catch (Exception e) { return Api.Fail("Could not keep the logo: " + e.Message, false); }
            list.Add(new Dictionary<string, string> { ["id"] = id,
                ["name"] = name.Length == 0 ? "Logo" : name[..Math.Min(120, name.Length)], ["ext"] = ext,
                ["added"] = DateTime.UtcNow.ToString("o") });
            // The file on disk stays even when writing the list fails; the id is reused on the
            // next Add, and its file is overwritten.
            return Write("logos.json", list) ? Api.Ok(("id", id)) : Api.Fail("Could not keep the logo.", false);
        }
    }

    /// <summary>Renames either kind of logo. An id a person has added lives in that list; a shipped one
    /// gets a row of its own in names.json, the files it points to left untouched.</summary>
    public static Dictionary<string, object?> Rename(string id, string name)
    {
        name = name.Trim();
        if (name.Length == 0) return Api.Fail("Type a name for it.", false);
        name = name[..Math.Min(120, name.Length)];
        // Ids are one lowercase letter and four digits, for example "k0042"; anything else is
        // refused before any file is touched.
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-z][0-9]{4}$")) return Api.Fail("No such logo.", false);
        lock (Lock)
        {
            var list = List(true);
            var mine = list.FirstOrDefault(e => e.GetValueOrDefault("id") == id);
            if (mine is not null) { mine["name"] = name; return Write("logos.json", list) ? Api.Ok() : Api.Fail("Could not rename it.", false); }
            var renamed = Renamed(true);
            renamed[id] = name;
            return Write("names.json", renamed) ? Api.Ok() : Api.Fail("Could not rename it.", false);
        }
    }

    /// <summary>Sets any logo or icon aside and drops it from the restored list.</summary>
    public static Dictionary<string, object?> Delete(string id)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-z][0-9]{4}$")) return Api.Fail("No such logo.", false);
        lock (Lock)
        {
            var s = State(true);
            // Kept unique and in ordinal order, so deleting the same id twice leaves hidden.json
            // unchanged.
            s["deleted"] = (s.GetValueOrDefault("deleted") ?? []).Append(id).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
            // An id set aside again leaves the restored list, so the two lists never both hold it.
            s["restored"] = (s.GetValueOrDefault("restored") ?? []).Where(x => x != id).ToList();
            return Write("hidden.json", s) ? Api.Ok() : Api.Fail("Could not delete it.", false);
        }
    }

    /// <summary>Puts back everything of one kind that was set aside: "icons" brings back the icons and
    /// leaves the logos and added ones set aside; any other kind does the reverse.</summary>
    public static Dictionary<string, object?> Restore(List<Dictionary<string, object?>> all, string kind)
    {
        lock (Lock)
        {
            var logoIds = all.Where(IsLogo).Select(e => e["id"]?.ToString() ?? "").ToHashSet();
            var s = State(true);
            var del = s.GetValueOrDefault("deleted") ?? [];
            // "icons" keeps logos and added "k" ids set aside; anything else keeps only the icons
            // set aside, which brings the logos back. The restored list is carried over as it
            // stands.
            var keep = kind == "icons" ? [.. del.Where(x => logoIds.Contains(x) || x.StartsWith('k'))] : del.Where(x => !logoIds.Contains(x) && !x.StartsWith('k')).ToList();
            return Write("hidden.json", new Dictionary<string, List<string>> {
                ["deleted"] = keep,
                ["restored"] = s.GetValueOrDefault("restored") ?? [],
            }) ? Api.Ok() : Api.Fail("Could not bring them back.", false);
        }
    }
}
