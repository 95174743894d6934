/*
 * Scans the Windows system font folder and the per-user font folder once, parses each
 * .ttf/.otf/.ttc/.otc file into face records, and caches the list under a lock. Every public
 * lookup goes through All(), so the first call reads the matching font files and later calls reuse
 * the cached list. Read() parses one SFNT offset table. The name table supplies family, style and
 * PostScript name, OS/2 supplies weight, italic, Arabic coverage and class, and post marks fixed
 * pitch. Data() rebuilds a standalone font from a collection member by copying its table directory
 * and tables with new offsets.
 */
namespace DraveNor;

using System.Text;

// Local system font inventory: find installed fonts by PostScript name and read minimal properties.
internal static class Fonts
{
    /// <summary>
    /// Serializes the first build of _faces, so concurrent first callers scan the folders only
    /// once.
    /// </summary>
    private static readonly object Lock = new object();

    /// <summary>
    /// Offset is where this face's offset table starts in its file. Collection marks a TTC/OTC
    /// member, which Data() must extract.
    /// </summary>
    private sealed record Face(string Family, string Style, string Ps, int Weight, bool Italic,
        bool Arabic, string Cls, bool Vary, string Path, uint Offset, bool Collection);

    /// <summary>
    /// Stays null until the first All() completes. After that the same list is returned and is not
    /// rebuilt.
    /// </summary>
    private static List<Face>? _faces;

    private static IEnumerable<string> Folders()
    {
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // GetFolderPath returns an empty string when the folder is unknown, so that entry is
        // skipped.
        if (win.Length > 0) yield return win;
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "Windows", "Fonts");
    }

    private static List<Face> All()
    {
        lock (Lock)
        {
            if (_faces != null) return _faces;
            var list = new List<Face>();
            // The first face seen with a given PostScript name wins. Later duplicates, from the
            // per-user folder or other collection members, are dropped.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string dir in Folders())
            {
                if (!Directory.Exists(dir)) continue;
                IEnumerable<string> files;
                // ToList forces the enumeration inside the try, so an IO error while listing skips
                // only this folder.
                try { files = Directory.EnumerateFiles(dir).ToList(); } catch (Exception) { continue; }
                foreach (string path in files)
                {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf" && ext != ".ttc" && ext != ".otc") continue;
                    // Any exception while reading or parsing a file, such as a truncated table,
                    // drops that file silently.
                    try
                    {
                        byte[] d = File.ReadAllBytes(path);
                        // A collection starts with the tag "ttcf", followed by a face count at
                        // byte 8 and 32-bit offset-table offsets from byte 12.
                        bool coll = d.Length > 12 && Tag(d, 0) == "ttcf";
                        var starts = new List<uint>();
                        if (coll)
                        {
                            uint n = U32(d, 8);
                            // At most 64 faces are read from one collection.
                            for (uint i = 0; i < Math.Min(n, 64u); i++) starts.Add(U32(d, 12 + (int)(i * 4)));
                        }
                        else starts.Add(0);
                        foreach (uint start in starts)
                        {
                            Face? f = Read(d, start, path, coll);
                            if (f != null && seen.Add(f.Ps)) list.Add(f);
                        }
                    }
                    catch (Exception) { }
                }
            }
            _faces = list;
            return list;
        }
    }

    // Font catalogue for UI pickers, grouped by family.
    public static List<Dictionary<string, object?>> List() =>
        All().GroupBy(f => f.Family, StringComparer.OrdinalIgnoreCase)
             .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
             .Select(g => new Dictionary<string, object?>
             {
                 ["name"] = g.First().Family,
                 ["arabic"] = g.Any(f => f.Arabic),
                 ["cls"] = g.First().Cls,
                 ["vary"] = g.Any(f => f.Vary),
                 ["faces"] = g.OrderBy(f => f.Weight).ThenBy(f => f.Italic).Select(f => new Dictionary<string, object?>
                 {
                     ["ps"] = f.Ps, ["style"] = f.Style, ["weight"] = f.Weight, ["italic"] = f.Italic, ["web"] = true
                 }).ToList()
             }).ToList();

    /// <summary>
    /// Returns one entry per requested name, in request order. Unknown names get ok=false; known
    /// ones get a forward-slash path.
    /// </summary>
    public static List<Dictionary<string, object?>> Info(IEnumerable<string> ps)
    {
        var all = All();
        return ps.Select(p =>
        {
            Face? f = all.FirstOrDefault(x => x.Ps == p);
            return f == null
                ? new Dictionary<string, object?> { ["ps"] = p, ["ok"] = false }
                : new Dictionary<string, object?>
                {
                    ["ps"] = p, ["path"] = f.Path.Replace('\\', '/'), ["file"] = Path.GetFileName(f.Path),
                    ["ok"] = true, ["embed"] = true
                };
        }).ToList();
    }

    // PostScript name for a request: exact match, else the family's face closest to weight/style,
    // else Arial/Segoe UI, else the first installed face.
    public static string? Resolve(string? ps, string? family, int weight, bool italic)
    {
        var all = All();
        if (!string.IsNullOrEmpty(ps) && all.Any(f => f.Ps == ps)) return ps;
        // The requested family is tried first, then the two fallbacks. A null family becomes empty
        // and is skipped.
        string[] asks = { family ?? "", "Arial", "Segoe UI" };
        foreach (string fam in asks)
        {
            if (fam.Length == 0) continue;
            var cand = all.Where(f => string.Equals(f.Family, fam, StringComparison.OrdinalIgnoreCase)).ToList();
            // Score is the weight distance plus 1000 for an italic mismatch, so a face with the
            // right slant beats one with the wrong slant. Example: asking for 700 upright, Regular
            // 400 scores 300 and Bold Italic 700 scores 1000, so Regular wins.
            if (cand.Count > 0)
                return cand.OrderBy(f => Math.Abs(f.Weight - weight) + (f.Italic == italic ? 0 : 1000)).First().Ps;
        }
        // Returns null when no fonts were found at all.
        return all.FirstOrDefault()?.Ps;
    }

    // (family,weight,italic) of an installed face, or null when absent.
    public static (string family, int weight, bool italic)? Describe(string ps)
    {
        Face? f = All().FirstOrDefault(x => x.Ps == ps);
        return f == null ? null : (f.Family, f.Weight, f.Italic);
    }

    // File path of an installed face.
    public static string? FileOf(string ps) => All().FirstOrDefault(x => x.Ps == ps)?.Path;

    // Font file bytes of an installed face. Copies the face out of a TTC as its own font.
    public static byte[]? Data(string ps)
    {
        Face? f = All().FirstOrDefault(x => x.Ps == ps);
        if (f == null) return null;
        // The file is reread on every call; only the face list is cached.
        byte[] d = File.ReadAllBytes(f.Path);
        if (!f.Collection) return d;
        int o = (int)f.Offset;
        int n = U16(d, o + 4);
        var ms = new MemoryStream();
        // Builds a 12-byte offset table plus a 16-byte record per table. Tables follow, so the
        // first table starts at head.Length.
        byte[] head = new byte[12 + n * 16];
        // Copies sfntVersion, numTables and the search fields unchanged from the member's offset
        // table.
        Array.Copy(d, o, head, 0, 12);
        int pos = head.Length;
        var blobs = new List<byte[]>();
        for (int i = 0; i < n; i++)
        {
            int dir = o + 12 + i * 16;
            // Offsets inside a collection are relative to the whole file, so tables are read
            // straight from d.
            uint off = U32(d, dir + 8), len = U32(d, dir + 12);
            // Tag and checksum are copied unchanged; only the offset is rewritten for the new
            // layout.
            Array.Copy(d, dir, head, 12 + i * 16, 8);
            Put32(head, 12 + i * 16 + 8, (uint)pos);      // offset
            Put32(head, 12 + i * 16 + 12, len);           // length
            // Pads each table to a 4-byte boundary, e.g. a length of 13 becomes 16, while the
            // stored length stays 13.
            byte[] b = new byte[((int)len + 3) & ~3];
            Array.Copy(d, (long)off, b, 0, (int)len);
            blobs.Add(b);
            pos += b.Length;
        }
        ms.Write(head);
        foreach (byte[] b in blobs) ms.Write(b);
        return ms.ToArray();
    }

    // ── SFNT/TTC parsing ──────────────────────────────────────────────────────

    // Single font face from one offset table.
    private static Face? Read(byte[] d, uint start, string path, bool coll)
    {
        int o = (int)start;
        // numTables sits at byte 4 of the offset table, and 16-byte table records start at byte
        // 12.
        int n = U16(d, o + 4);
        var tabs = new Dictionary<string, (int off, int len)>();
        for (int i = 0; i < n; i++)
        {
            int t = o + 12 + i * 16;
            tabs[Tag(d, t)] = ((int)U32(d, t + 8), (int)U32(d, t + 12));
        }
        if (!tabs.TryGetValue("name", out var name)) return null;
        // Name id → best string: prefer Windows US English, then any Windows, then Mac Roman.
        var names = new Dictionary<int, string>();
        // Name table layout: record count at +2, string storage offset at +4, then 12-byte records
        // from +6.
        int cnt = U16(d, name.off + 2), so = name.off + U16(d, name.off + 4);
        // Three passes: Windows US English, then any Windows, then Mac Roman. The ContainsKey
        // check keeps the first pass's string for an id, and ids above 17 are ignored.
        foreach (int pass in new[] { 0, 1, 2 })
            for (int i = 0; i < cnt; i++)
            {
                int r = name.off + 6 + i * 12;
                int plat = U16(d, r), enc = U16(d, r + 2), lang = U16(d, r + 4);
                int id = U16(d, r + 6), len = U16(d, r + 8), off = U16(d, r + 10);
                if (names.ContainsKey(id) || id > 17) continue;
                bool pick = pass == 0 ? (plat == 3 && lang == 0x409)
                    : pass == 1 ? plat == 3
                    : (plat == 1 && enc == 0);
                // Skips strings whose bytes would run past the end of the file.
                if (!pick || so + off + len > d.Length) continue;
                names[id] = plat == 3 ? Encoding.BigEndianUnicode.GetString(d, so + off, len)
                    : Encoding.Latin1.GetString(d, so + off, len);
            }
        // Typographic family (id 16) and subfamily (id 17) take precedence over ids 1 and 2.
        string fam = names.GetValueOrDefault(16) ?? names.GetValueOrDefault(1) ?? "";
        string sub = names.GetValueOrDefault(17) ?? names.GetValueOrDefault(2) ?? "Regular";
        string ps = names.GetValueOrDefault(6) ?? "";
        // Faces without a family or PostScript name are dropped, as are families starting with
        // '.'.
        if (fam.Length == 0 || ps.Length == 0 || fam.StartsWith(".", StringComparison.Ordinal)) return null;
        // OS/2 weight, italic, script and class; post fixed-pitch.
        int weight = 400;
        bool italic = sub.Contains("Italic", StringComparison.OrdinalIgnoreCase)
                   || sub.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        bool arabic = false;
        string cls = "";
        if (tabs.TryGetValue("OS/2", out var os2) && os2.len >= 64)
        {
            // Rounds usWeightClass to the nearest hundred, clamped to 100–900. For example, 380
            // becomes 400 and 0 becomes 100.
            weight = Math.Clamp((int)Math.Round(U16(d, os2.off + 4) / 100.0) * 100, 100, 900);
            // fsSelection bit 0 marks italic and bit 9 marks oblique. Either one adds to the
            // subfamily-name check.
            italic |= (U16(d, os2.off + 62) & 1) != 0 || (U16(d, os2.off + 62) & 0x200) != 0;
            arabic = (U32(d, os2.off + 42) & (1u << 13)) != 0; // ulUnicodeRange1 bit
            // Reads the high byte of sFamilyClass, the class id.
            int familyClass = d[os2.off + 30];                        // sFamilyClass
            cls = (familyClass is >= 1 and <= 7) ? "serif" : familyClass switch { 8 => "sans", 9 => "display", 10 => "script", 12 => "symbol", _ => "" };
        }
        // A nonzero isFixedPitch in post overrides any OS/2 class with "mono".
        if (tabs.TryGetValue("post", out var post) && post.len >= 16 && U32(d, post.off + 12) != 0)
            cls = "mono";
        // The presence of an fvar table marks the face as variable.
        return new Face(fam, sub, ps, weight, italic, arabic, cls, tabs.ContainsKey("fvar"), path, start, coll);
    }

    private static string Tag(byte[] d, int o) => Encoding.ASCII.GetString(d, o, 4);
    /// <summary>
    /// U16 and U32 read big-endian values, as all SFNT fields are stored.
    /// </summary>
    private static int U16(byte[] d, int o) => (d[o] << 8) | d[o + 1];
    private static uint U32(byte[] d, int o) => (uint)((d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3]);
    /// <summary>
    /// Writes a big-endian 32-bit value, used for the rewritten table offsets and lengths.
    /// </summary>
    private static void Put32(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
}
