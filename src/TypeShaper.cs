/*
 * Shapes text with HarfBuzz into positioned glyph outlines as SVG path data, and reads font files
 * for coverage, variable axes, glyph names and alternate glyphs. Faces are loaded once per
 * PostScript name: the font bytes go to a temp file so both a HarfBuzz blob and a WPF
 * GlyphTypeface open the same file. Shape and OutlineItem both go through Line, which assigns
 * per-character styles, computes embedding levels with Levels, reverses pieces by level, then
 * shapes each piece and takes outlines from the Outline cache. GlyphSet, AxesOf and Alternates
 * parse the raw bytes for cmap runs, 'fvar' axes and 'post' names. The two static caches are each
 * guarded by a lock on the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using HarfBuzzSharp;
using Buffer = HarfBuzzSharp.Buffer;
using Direction = HarfBuzzSharp.Direction;
using Feature = HarfBuzzSharp.Feature;
using Font = HarfBuzzSharp.Font;
using Tag = HarfBuzzSharp.Tag;

namespace DraveNor;

internal static class TypeShaper
{
/// <summary>
/// Keyed by PostScript name; a failed load is stored as null, so later requests get null without
/// retrying.
/// </summary>
static readonly Dictionary<string, FaceData> Faces = new();
/// <summary>
/// Path data at the 1000-unit reference, keyed by face name and glyph id; an outline that threw is
/// stored as an empty string.
/// </summary>
static readonly Dictionary<(string Ps, ushort Gid), string> Outlines = new();
/// <summary>
/// Font bytes are written here so HarfBuzz can read them from a file and GlyphTypeface can open
/// them by Uri.
/// </summary>
static readonly string Temp = Path.Combine(Path.GetTempPath(), "VALNOVIK-fonts");

/// <summary>
/// Font is scaled to units per em, so HarfBuzz positions come back in font units; Asc and Desc are
/// fractions of the em, which callers multiply by the point size.
/// </summary>
sealed class FaceData
{
    public required string Ps;
    public required Font Font;
    public required GlyphTypeface Glyphs;
    public required int Upem;
    public required byte[] Bytes;
    public double Asc, Desc;
}

// Parse once per face and cache it by its PostScript name.
static FaceData Load(string ps)
{
    // An empty name returns null before the cache is consulted.
    if (string.IsNullOrEmpty(ps)) return null;
    lock (Faces)
    {
        if (Faces.TryGetValue(ps, out var cached)) return cached;
        FaceData f = null;
        try
        {
            var data = Fonts.Data(ps);
            if (data is not null)
            {
                Directory.CreateDirectory(Temp);
                // Any character other than a letter, digit, '-' or '_' becomes '_', e.g. "My
                // Font+Bold" gives "My_Font_Bold.ttf".
                var path = Path.Combine(Temp, new string(ps.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray()) + ".ttf");
                // The file is written when absent or when its length differs from the bytes in
                // hand.
                if (!File.Exists(path) || new FileInfo(path).Length != data.Length) File.WriteAllBytes(path, data);
                var face = new Face(Blob.FromFile(path), 0);
                var font = new Font(face);
                int upem = face.UnitsPerEm;
                // Scaling to upem makes shaped advances and offsets come out in font units; Line
                // converts them with size / upem.
                font.SetScale(upem, upem);
                var glyphs = new GlyphTypeface(new Uri(path));
                f = new FaceData { Ps = ps, Font = font, Glyphs = glyphs, Upem = upem, Bytes = data };
                // HarfBuzz's descender is negative below the baseline, hence the negation; e.g.
                // upem 2048, ascender 1900, descender -500 gives Asc ≈ 0.928 and Desc ≈ 0.244. The
                // fallback uses GlyphTypeface metrics, which are already em fractions.
                if (font.TryGetHorizontalFontExtents(out var ext)) { f.Asc = ext.Ascender / (double)upem; f.Desc = -ext.Descender / (double)upem; }
                else                                               { f.Asc = glyphs.Baseline; f.Desc = glyphs.Height - glyphs.Baseline; }
            }
        }
        catch (Exception) { f = null; }
        // Cached even when null, including after an exception, so a face that failed is not
        // reloaded.
        Faces[ps] = f;
        return f;
    }
}

/// <summary>
/// Resolves the request's ps, family, weight (default 400) and italic flag to a face name, then
/// loads it through the cache.
/// </summary>
private static FaceData Face(JsonElement j, double size = 12.0)
{
    var spec = S(j, "ps");
    var family = S(j, "family");
    return Load(Fonts.Resolve(spec, family, I(j, "weight", 400), B(j, "italic")));
}

// One glyph's outline, cached at the 1000-unit reference and scaled per call.
private static string Outline(FaceData f, ushort gid, double size)
{
    string d;
    lock (Outlines)
    {
        if (!Outlines.TryGetValue((f.Ps, gid), out d))
        {
            // The outline is taken at a 1000 em size with k = 1, so the cached path is in
            // 1000-unit WPF coordinates with y growing downward.
            try { d = Svg(f.Glyphs.GetGlyphOutline(gid, 1000, 1000), 1); }
            catch (Exception) { d = ""; }
            Outlines[(f.Ps, gid)] = d;
        }
    }
    // Other sizes scale every number, e.g. size 12 multiplies each coordinate by 0.012.
    return size == 1000 ? d : Scale(d, size / 1000.0);
}

/// <summary>
/// Rounds to three decimals and formats with invariant culture and no trailing zeros, e.g. 12.5000
/// → "12.5" and 3.0 → "3", so Scale and Translate can parse it back.
/// </summary>
private static string N(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

// WPF geometry as SVG path data; arcs are approximated by a line to their end point.
private static string Svg(Geometry g, double k)
{
    // Multiplies both coordinates by k and writes them as "x y".
    string P(System.Windows.Point u) => N(u.X * k) + " " + N(u.Y * k);
    // Converting to PathGeometry turns any Geometry into figures and segments, so one walk handles
    // every shape.
    var path = PathGeometry.CreateFromGeometry(g);
    var sb = new StringBuilder();
    foreach (PathFigure fig in path.Figures)
    {
        // Every command written is absolute and uppercase, followed only by coordinate pairs;
        // Translate relies on that pairing.
        sb.Append('M').Append(P(fig.StartPoint));
        foreach (PathSegment seg in fig.Segments)
        {
            switch (seg)
            {
                case LineSegment ls:
                    sb.Append('L').Append(P(ls.Point));
                    break;
                case PolyLineSegment pl:
                    foreach (var q in pl.Points) sb.Append('L').Append(P(q));
                    break;
                case BezierSegment bz:
                    sb.Append('C').Append(P(bz.Point1)).Append(' ').Append(P(bz.Point2)).Append(' ').Append(P(bz.Point3));
                    break;
                case PolyBezierSegment pb:
                    // Points come in triples per cubic; a trailing incomplete group is left out by
                    // the r + 2 bound.
                    for (int r = 0; r + 2 < pb.Points.Count; r += 3)
                        sb.Append('C').Append(P(pb.Points[r])).Append(' ').Append(P(pb.Points[r + 1])).Append(' ').Append(P(pb.Points[r + 2]));
                    break;
                case QuadraticBezierSegment qb:
                    sb.Append('Q').Append(P(qb.Point1)).Append(' ').Append(P(qb.Point2));
                    break;
                case PolyQuadraticBezierSegment pq:
                    // Points come in pairs per quadratic curve.
                    for (int s = 0; s + 1 < pq.Points.Count; s += 2)
                        sb.Append('Q').Append(P(pq.Points[s])).Append(' ').Append(P(pq.Points[s + 1]));
                    break;
                case ArcSegment arc:
                    sb.Append('L').Append(P(arc.Point));
                    break;
            }
        }
        // Only closed figures get Z.
        if (fig.IsClosed) sb.Append('Z');
    }
    return sb.ToString();
}

/// <summary>
/// Copies letters and spaces and multiplies each number by k, e.g. "M-12.5 3L4 0" with k = 0.5
/// becomes "M-6.25 1.5L2 0".
/// </summary>
private static string Scale(string d, double k)
{
    // Empty path data, as cached for a failed outline, stays empty.
    if (d.Length == 0) return d;
    var sb = new StringBuilder(d.Length);
    for (int i = 0; i < d.Length;)
    {
        char c = d[i];
        if (char.IsLetter(c)) { sb.Append(c); i++; }
        else if (c == ' ')    { sb.Append(c); i++; }
        else
        {
            // The first character is always taken into the number, which is how a leading minus
            // sign is kept; a later '-' counts only after 'e'.
            int j = i + 1;
            while (j < d.Length && (char.IsDigit(d[j]) || d[j] == '.' || d[j] == 'e' || (d[j] == '-' && d[j - 1] == 'e'))) j++;
            sb.Append(N(double.Parse(d.AsSpan(i, j - i), CultureInfo.InvariantCulture) * k));
            i = j;
        }
    }
    return sb.ToString();
}

// SVG path data is x,y pairs: x is scaled and shifted, y only shifted.
private static string Translate(string d, double dx, double dy, double sx = 1)
{
    // n counts numbers since the last command letter, so even positions are x and odd ones y; e.g.
    // dx 100, dy 50, sx 2 turns "M3 -4" into "M106 46".
    if (d.Length == 0) return d;
    var sb = new StringBuilder(d.Length);
    for (int i = 0, n = 0; i < d.Length;)
    {
        char c = d[i];
        // Resetting n at each letter restarts the x/y parity for every command.
        if (char.IsLetter(c)) { sb.Append(c); i++; n = 0; if (c == 'Z') sb.Append(' '); }
        else if (c == ' ')    { sb.Append(c); i++; }
        else
        {
            int j = i + 1;
            while (j < d.Length && (char.IsDigit(d[j]) || d[j] == '.' || d[j] == 'e' || (d[j] == '-' && d[j - 1] == 'e'))) j++;
            double v = double.Parse(d.AsSpan(i, j - i), CultureInfo.InvariantCulture);
            sb.Append(N(n % 2 == 0 ? dx + v * sx : dy + v));
            n++;
            i = j;
        }
    }
    return sb.ToString();
}

/// <summary>
/// Hebrew through the Arabic extended blocks, plus the Hebrew and Arabic presentation forms;
/// &amp;&amp; binds tighter than ||, so each pair is one range.
/// </summary>
private static bool IsR(int c) => c >= 0x0590 && c <= 0x08FF || c >= 0xFB1D && c <= 0xFDFF || c >= 0xFE70 && c <= 0xFEFF;
/// <summary>
/// ASCII, Arabic-Indic and extended Arabic-Indic digits; the latter two sit inside IsR's ranges, so
/// callers test !IsNum alongside IsR.
/// </summary>
private static bool IsNum(int c) => c >= 0x0030 && c <= 0x0039 || c >= 0x0660 && c <= 0x0669 || c >= 0x06F0 && c <= 0x06F9;

// "auto" follows the string's first strong character.
public static bool Rtl(string s, string dir)
{
    // Any value other than "rtl" or "ltr", including null, scans the text.
    if (dir == "rtl") return true;
    if (dir == "ltr") return false;
    foreach (var c in s)
    {
        // Digits, spaces and punctuation are skipped; e.g. "12 שלום abc" is RTL because the Hebrew
        // letter is the first strong one met.
        if (IsR(c) && !IsNum(c)) return true;
        if (char.IsLetter(c)) return false;
    }
    return false;
}

/// <summary>
/// Classes per UTF-16 unit: 0 LTR letter, 1 RTL letter, 2 digit, 3 neutral, 4 combining mark;
/// levels are 0 for LTR, 1 for RTL and 2 for LTR or numbers inside RTL context.
/// </summary>
private static int[] Levels(string s, bool rtl)
{
    int n = s.Length, parl = rtl ? 1 : 0;
    var t = new int[n];
    for (int i = 0; i < n; i++)
    {
        int cp = s[i];
        // A low surrogate copies its high half's class so a pair never splits.
        if (char.IsLowSurrogate(s[i]) && i > 0) { t[i] = t[i - 1]; continue; }
        if (char.IsHighSurrogate(s[i]) && i + 1 < n) cp = char.ConvertToUtf32(s[i], s[i + 1]);
        var u = CharUnicodeInfo.GetUnicodeCategory(cp);
        t[i] = IsR(cp) && !IsNum(cp) ? 1 : IsNum(cp) ? 2
             : u == UnicodeCategory.NonSpacingMark || u == UnicodeCategory.EnclosingMark ? 4
             : char.IsLetter(s, i) ? 0 : 3;
    }
    var lv = new int[n];
    // last holds the most recent strong direction, starting from the paragraph's.
    int last = parl;
    for (int i = 0; i < n; i++)
    {
        switch (t[i])
        {
            // An LTR letter in an RTL paragraph gets level 2, so it stays left-to-right inside a
            // reversed span.
            case 0: lv[i] = parl == 0 ? 0 : 2; last = 0; break;
            case 1: lv[i] = 1; last = 1; break;
            // Digits get level 2 when the paragraph or the last strong letter is RTL; e.g. "שלום
            // 123" in an LTR paragraph puts the digits at 2, while "abc 123" leaves them at 0.
            case 2: lv[i] = parl == 1 || last == 1 ? 2 : 0; break;
            // Marks follow the level of the character before them, or the paragraph at the start.
            case 4: lv[i] = i > 0 ? lv[i - 1] : parl; break;
            // Neutrals are marked -1 and resolved from their neighbours below.
            default: lv[i] = -1; break;
        }
        if (t[i] == 2 && lv[i] == 2 && parl == 0 && last == 1) lv[i] = 2;
    }
    // Each run of neutrals takes one level from the strong directions on either side, with the
    // paragraph direction at the ends of the string.
    for (int i = 0; i < n; i++)
    {
        if (lv[i] != -1) continue;
        int e = i; while (e < n && lv[e] == -1) e++;
        int bef = i > 0 ? lv[i - 1] % 2 : parl;
        // A preceding number at level 2 counts as RTL; plain parity would read 2 as LTR.
        if (i > 0 && t[i - 1] == 2) bef = lv[i - 1] == 2 ? 1 : 0;
        // A following digit counts as RTL when the paragraph or the preceding side is RTL.
        int aft = e >= n ? parl : t[e] == 2 ? (parl == 1 || bef == 1 ? 1 : 0) : lv[e] % 2;
        // Both sides RTL gives 1, both LTR gives 2 in an RTL paragraph or 0 in an LTR one, and
        // disagreement takes the paragraph level; e.g. ", " between two Hebrew words becomes 1.
        int seq = bef == aft ? bef == 1 ? 1 : parl == 1 ? 2 : 0 : parl;
        for (int k = i; k < e; k++) lv[k] = seq;
        // Jumps past the resolved run; the loop's i++ lands on its end.
        i = e - 1;
    }
    return lv;
}

public static Dictionary<string, object> Shape(JsonElement j)
{
    // Newlines become spaces, so the whole string is shaped as one line.
    var raw = (S(j, "s") ?? "").Replace('\n', ' ');
    double size = D(j, "size", 12.0);
    var st = new Style(S(j, "ps"), S(j, "family"), I(j, "weight", 400), B(j, "italic"), size,
                D(j, "track", 0), S(j, "kern") == "0", B(j, "small"));
    // This face supplies the returned ascent and descent even when runs use other faces.
    var primary = Load(Fonts.Resolve(st.Ps, st.Family, st.Weight, st.Italic));
    if (primary is null) return Api.Fail("No fonts on this PC.", transient: false);
    var (glyphs, w) = Line(raw, st, S(j, "dir") ?? "auto", j.TryGetProperty("runs", out var rn) && rn.ValueKind == JsonValueKind.Array ? rn : null);
    // Ascent and descent are em fractions scaled to the point size.
    return Api.Ok(("w", w), ("asc", primary.Asc * size), ("desc", primary.Desc * size), ("glyphs", glyphs));
}

// One display line: per-character style, embedding levels, runs reordered by level,
// then each run shaped in its own font and size.
static (List<Dictionary<string, object>>, double) Line(string s, Style main, string dir, JsonElement? runs)
{
    var glyphs = new List<Dictionary<string, object>>();
    // Empty text gives no glyphs and zero width.
    if (s.Length == 0) return (glyphs, 0);

    // 1. Per-character style.
    var eff = new Style[s.Length]; Array.Fill(eff, main);
    // Each entry covers the next n characters, with negative n read as 0; ps, family, weight, size
    // and italic inherit from main when absent, while track, kern and small do not. E.g. for 10
    // characters, runs n = 3 and n = 4 style 0–2 and 3–6, and 7–9 keep main.
    if (runs is { } rr)
    {
        int at = 0;
        foreach (var r in rr.EnumerateArray())
        {
            int nn = Math.Max(0, I(r, "n", 0));
            var rst = new Style(S(r, "ps") ?? main.Ps, S(r, "family") ?? main.Family,
                I(r, "weight", main.Weight), r.TryGetProperty("italic", out var it) ? it.ValueKind == JsonValueKind.True : main.Italic,
                D(r, "size", main.Size), D(r, "track", 0), S(r, "kern") == "0", B(r, "small"));
            for (int k = at; k < Math.Min(s.Length, at + nn); k++) eff[k] = rst;
            at += nn;
        }
    }

    // 2. Uppercase-as-small-caps, per the run's own style.
    var t = s.ToCharArray();
    var lower = new bool[s.Length];
    for (int i = 0; i < s.Length; i++)
        if (eff[i].Small && char.IsLower(t[i])) { var u = char.ToUpperInvariant(t[i]); if (u != t[i]) { t[i] = u; lower[i] = true; } }
    var cps = new string(t);
    // Direction is judged on the original text, levels on the uppercased copy.
    bool rtl = Rtl(s, dir);
    var lv = Levels(cps, rtl);
    var pieces = new List<Piece>();
    // A piece ends where the level, the style object or the small-caps flag changes; styles
    // compare by reference, so two run entries with equal values still split.
    for (int i = 0; i < s.Length;)
    {
        int e = i + 1;
        while (e < s.Length && lv[e] == lv[i] && ReferenceEquals(eff[e], eff[i]) && lower[e] == lower[i]) e++;
        // Small-caps pieces shrink to 70%, e.g. a 10-point run shapes its flagged letters at 7.
        pieces.Add(new Piece { Start = i, Len = e - i, Level = lv[i], St = eff[i], Size = eff[i].Size * (lower[i] ? 0.7 : 1) });
        i = e;
    }
    // Starting at the highest level and working down to the lowest odd one, each pass reverses
    // every maximal stretch of pieces at or above that level; e.g. levels [0,1,1,2,1] end in order
    // p0, p4, p3, p2, p1. With no odd level, low exceeds max and nothing is reversed.
    int max = pieces.Max(p => p.Level), low = Math.Min(pieces.Where(p => p.Level % 2 == 1).Select(p => p.Level).DefaultIfEmpty(max + 1).Min(), max + 1);
    for (int lvl = max; lvl >= Math.Max(1, low); lvl--)
        for (int i = 0; i < pieces.Count;)
        {
            if (pieces[i].Level < lvl) { i++; continue; }
            int e = i; while (e < pieces.Count && pieces[e].Level >= lvl) e++;
            pieces.Reverse(i, e - i);
            i = e;
        }

    // 3. Shape each style run in its own font, at its own size - and emit it.
    double x = 0;
    foreach (var p in pieces)
    {
        // Odd levels shape right-to-left.
        bool rtl_p = p.Level % 2 == 1;
        var f = Load(Fonts.Resolve(p.St.Ps, p.St.Family, p.St.Weight, p.St.Italic));
        // A piece whose face cannot load adds no glyphs and no width.
        if (f is null) continue;
        // A run the face does not cover borrows the first fallback family that does.
        if (!Covers(f, cps, p.Start, p.Len))
            foreach (var alt in rtl_p || HasR(cps, p.Start, p.Len)
                ? new[] { "Segoe UI", "Arial", "Tahoma" }
                : new[] { "Segoe UI", "Segoe UI Symbol", "Arial" })
            {
                // Fallbacks resolve by family only, keeping the piece's weight and italic; if none
                // covers the text, the original face stays.
                var af = Load(Fonts.Resolve(null, alt, p.St.Weight, p.St.Italic));
                if (af is not null && Covers(af, cps, p.Start, p.Len)) { f = af; break; }
            }
        // Converts font units to the piece's size, e.g. 12 / 2048 ≈ 0.00586 per unit.
        double per = p.Size / f.Upem;
        // Tracking is in thousandths of the em, e.g. 50 at size 12 adds 0.6 to every glyph's
        // advance, the last included.
        double track = p.St.Track * p.Size / 1000.0;
        using (var buf = new Buffer())
        {
            // Only the piece's slice is shaped, but cluster values stay indices into the whole
            // string, so they index s directly.
            buf.AddUtf16(cps, p.Start, p.Len);
            buf.Direction = rtl_p ? Direction.RightToLeft : Direction.LeftToRight;
            // Fills the script and language from the text; the direction set just above is kept.
            buf.GuessSegmentProperties();
            var feats = p.St.NoKern ? new[] { new Feature(Tag.Parse("kern"), 0) } : Array.Empty<Feature>();
            f.Font.Shape(buf, feats);
            var infos = buf.GlyphInfos; var pos = buf.GlyphPositions;
            for (int k = 0; k < infos.Length; k++)
            {
                // The cluster is read against the original s, so spaces are detected before any
                // small-caps uppercasing.
                int cl = (int)infos[k].Cluster;
                char ch = cl >= 0 && cl < s.Length ? s[cl] : '\0';
                double adv = pos[k].XAdvance * per + track;
                // Y offsets are negated because the outlines' y grows downward; each outline is
                // taken at the piece's own size.
                glyphs.Add(new() { ["x"] = x + pos[k].XOffset * per, ["y"] = -pos[k].YOffset * per, ["a"] = adv,
                                   ["d"] = Outline(f, (ushort)infos[k].Codepoint, p.Size),
                                   ["sp"] = ch == '\t' || ch == ' ' || ch == '\u00A0', ["i"] = cl, ["r"] = rtl_p ? 1 : 0 });
                // Pieces are already in visual order, and HarfBuzz returns an RTL buffer's glyphs
                // left to right, so the pen only moves right.
                x += adv;
            }
        }
    }
    // Visual order: leftmost glyph first.
    glyphs.Sort((a, b) => ((double)a["x"]).CompareTo((double)b["x"]));
    // The width is the final pen position, tracking included.
    return (glyphs, x);
}

/// <summary>
/// True when any UTF-16 unit in the slice falls in the RTL ranges, digits included.
/// </summary>
static bool HasR(string s, int a, int n)
{
    for (int i = a; i < a + n; i++) if (IsR(s[i])) return true;
    return false;
}
/// <summary>
/// Spaces, controls, no-break space and the zero-width joiners and direction marks (U+200C–U+200F)
/// need no glyph; any other missing code point fails, and an empty slice counts as covered.
/// </summary>
private static bool Covers(FaceData f, string s, int a, int n)
{
    var map = f.Glyphs.CharacterToGlyphMap;
    for (int i = a; i < a + n; i++)
    {
        int cp = s[i];
        if (char.IsLowSurrogate(s[i])) continue;                 // walked by its high half
        if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length) cp = char.ConvertToUtf32(s[i], s[i + 1]);
        if (cp > 0x20 && cp != 0xA0 && !(cp >= 0x200C && cp <= 0x200F) && !map.ContainsKey(cp)) return false;
    }
    return true;
}

// One item's text as one path: each line shaped, aligned in the box width and
// centred on its own line height.
public static string OutlineItem(JsonElement j)
{
    List<string> lines;
    if (j.TryGetProperty("lines", out var ls) && ls.ValueKind == JsonValueKind.Array)
        lines = ls.EnumerateArray().Select(x => x.GetString() ?? "").ToList();
    else
        lines = new() { S(j, "s") ?? "" };
    // La is the line box height, e.g. size 12 with lead 1.2 gives 14.4.
    double size = D(j, "size", 12.0), lead = D(j, "lead", 1.2), La = size * lead;
    // w0 is the box width for alignment; hs stretches widths, glyph positions and the paths' x
    // coordinates.
    double w0 = D(j, "w0", 0), hs = D(j, "hs", 1);
    string align = S(j, "align") ?? "auto", linedir = S(j, "dir") ?? "auto";
    // Kerning and small caps are off for outlined items.
    var st = new Style(S(j, "ps"), S(j, "family"), I(j, "weight", 400), B(j, "italic"), size, D(j, "track", 0), false, false);
    var fd = Load(Fonts.Resolve(st.Ps, st.Family, st.Weight, st.Italic));
    if (fd is null) return "";
    double asc = fd.Asc * size, desc = fd.Desc * size;
    var seg = new StringBuilder();
    // Empty lines are skipped but keep their slot, since the baseline is computed from the index
    // i.
    for (int i = 0; i < lines.Count; i++)
        if (lines[i].Length != 0)
        {
            bool rtl_line = Rtl(lines[i], linedir);
            var (gs, w) = Line(lines[i], st, linedir, null);
            w *= hs;
            string ali = align == "auto" ? (rtl_line ? "right" : "left") : align;
            // E.g. w0 200 and a line width 150 shift right-aligned text by 50 and centred text by
            // 25.
            double dx = ali == "right" ? w0 - w : ali == "center" ? (w0 - w) / 2 : 0;
            // Each line box is La tall, and the ascent-plus-descent band is centred in it; the
            // baseline sits asc below that band's top.
            double baseline = i * La + (La - (asc + desc)) / 2 + asc;
            // Glyphs with empty path data, such as spaces, add nothing to the result.
            foreach (var gl in gs) { if (gl["d"] is string p && p.Length > 0) seg.Append(Translate(p, dx + (double)gl["x"]! * hs, baseline + (double)gl["y"]!, hs)); }
        }
    return seg.ToString();
}

/// <summary>
/// The Windows character-name lookup; it writes the name into the buffer and returns its length.
/// </summary>
[DllImport("getuname.dll", CharSet = CharSet.Unicode)]
static extern int GetUName(ushort wCharCode, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpBuf);

static string UName(int c)
{
    // Code points above the BMP cannot be passed as a ushort and get no name.
    if (c > ushort.MaxValue) return "";
    try
    {
        var b = new StringBuilder(256);
        // A failed or unavailable lookup yields an empty name rather than an exception.
        return GetUName((ushort)c, b) > 0 ? b.ToString().ToUpperInvariant() : "";
    }
    catch (Exception) { return ""; }
}

// Every code point in one face's cmap, grouped into runs, with Windows' character names.
public static Dictionary<string, object> GlyphSet(JsonElement j)
{
    var face = Face(j, 12);
    if (face is null) return Api.Fail("That font is not on this PC.", transient: false);
    var cmap = face.Glyphs.CharacterToGlyphMap;
    var cps = cmap.Keys.OrderBy(c => c).ToList();
    var runs = new List<int[]>();
    // Consecutive code points merge into [first, last] pairs, e.g. 65, 66, 67, 70 gives [65,67]
    // and [70,70].
    foreach (var c in cps)
        if (runs.Count > 0 && runs[runs.Count - 1][1] == c - 1) runs[runs.Count - 1][1] = c;
        else runs.Add(new[] { c, c });
    // Above this many code points the names list is sent empty.
    const int AnnotateLimit = 12000;
    var name = cps.Count <= AnnotateLimit ? cps.Select(UName).ToList() : new List<string>();
    return Api.Ok(("ps", face.Ps), ("family", Fonts.Describe(face.Ps)?.family ?? ""), ("glyphs", face.Glyphs.GlyphCount), ("chars", cps.Count), ("runs", runs), ("names", name), ("vary", Axes(face.Bytes).Count > 0));
}

// A variable font's axes, read out of the font's own 'fvar' table.
static int U16(byte[] d, int o) => o + 1 >= d.Length ? 0 : (d[o] << 8) | d[o + 1];
/// <summary>
/// A signed 16.16 fixed-point value, e.g. 0x00018000 reads as 1.5.
/// </summary>
static double Fixed(byte[] d, int o) => ((d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3]) / 65536.0;
/// <summary>
/// The table count is at offset 4 and 16-byte records start at 12; a record whose tag matches
/// returns its offset field at +8, otherwise -1.
/// </summary>
static int Table(byte[] d, string tag)
{
    int n = U16(d, 4);
    for (int i = 0; i < n; i++) { int at = 12 + i * 16; if (Encoding.ASCII.GetString(d, at, 4) == tag) return (d[at + 8] << 24) | (d[at + 9] << 16) | (d[at + 10] << 8) | d[at + 11]; }
    return -1;
}
/// <summary>
/// Name records are 12 bytes from +6; the first Windows-platform record with the id wins, read as
/// UTF-16 big-endian from string storage.
/// </summary>
static string NameOf(byte[] d, int id)
{
    int t = Table(d, "name"); if (t < 0) return "";
    int n = U16(d, t + 2), strings = t + U16(d, t + 4);
    for (int i = 0; i < n; i++)
    {
        int r = t + 6 + i * 12;
        if (U16(d, r + 6) != id || U16(d, r) != 3) continue;          // Windows platform only
        int len = U16(d, r + 8), at = U16(d, r + 10);
        return Encoding.BigEndianUnicode.GetString(d, strings + at, len);
    }
    return "";
}
/// <summary>
/// The header gives the axis array offset (+4), count (+8) and record size (+10); each record holds
/// tag, min, default and max as 16.16, flags at +16 with bit 0 meaning hidden, and a name id at
/// +18.
/// </summary>
static List<Dictionary<string, object>> Axes(byte[] d)
{
    var l = new List<Dictionary<string, object>>();
    int t = Table(d, "fvar"); if (t < 0) return l;
    int at = t + U16(d, t + 4), n = U16(d, t + 8), sz = U16(d, t + 10);
    for (int i = 0; i < n; i++)
    {
        int r = at + i * sz;
        string tag = Encoding.ASCII.GetString(d, r, 4), nm = NameOf(d, U16(d, r + 18));
        l.Add(new() { ["tag"] = tag, ["name"] = nm.Length > 0 ? nm : tag, ["min"] = Fixed(d, r + 4),
                      ["def"] = Fixed(d, r + 8), ["max"] = Fixed(d, r + 12), ["hidden"] = (U16(d, r + 16) & 1) != 0 });
    }
    return l;
}
/// <summary>
/// "at" maps each axis tag to its default value.
/// </summary>
public static Dictionary<string, object> AxesOf(JsonElement j)
{
    var face = Face(j, 12); if (face is null) return Api.Fail("That font is not on this PC.", transient: false);
    var axis = Axes(face.Bytes);
    return Api.Ok(("ps", face.Ps), ("axes", axis),
        ("at", axis.ToDictionary(k => (string)k["tag"]!, k => k["def"]!)));
}

// A glyph's name out of the face's own 'post' table (format 2.0); blank otherwise.
static string GlyphName(FaceData f, int gid)
{
    var d = f.Bytes;
    // Reads the major version, so only format 2 tables are walked.
    int t = Table(d, "post"); if (t < 0 || U16(d, t) != 2) return "";
    // numGlyphs is at +32 and the 16-bit index array starts at +34.
    int n = U16(d, t + 32); if (gid >= n) return "";
    int idx = U16(d, t + 34 + gid * 2);
    if (idx < 258) return "";                                            // below that, the index names one of the 258 standard Macintosh glyphs
    int pascal = t + 34 + n * 2;
    // Each Pascal string is a length byte plus that many bytes; index 260, for example, skips two
    // strings.
    for (int k = 258; k < idx && pascal < d.Length; pascal += 1 + d[pascal], k++) { }    // the pascal strings begin after the glyph name index array
    if (pascal >= d.Length) return "";
    return Encoding.ASCII.GetString(d, pascal + 1, d[pascal]);
}

// Every rendition of one character the font offers: its Arabic joining forms,
// the glyphs each stylistic feature selects, and the 'aalt' cycle, each kept once.
public static Dictionary<string, object> Alternates(JsonElement j)
{
    var ch = S(j, "ch") ?? "";
    if (ch.Length == 0) return Api.Fail("No character.", transient: false);
    var face = Face(j, 12); if (face is null) return Api.Fail("That font is not on this PC.", transient: false);
    // Shapes the whole string with the given features and returns the first non-zero glyph whose
    // cluster is at, or null.
    static uint? Glyph(string s, int at, Feature[] feats, ref FaceData f)
    {
        using var b = new Buffer();
        b.AddUtf16(s);
        b.GuessSegmentProperties();
        f.Font.Shape(b, feats);
        foreach (var g in b.GlyphInfos) if ((int)g.Cluster == at && g.Codepoint != 0) return g.Codepoint;
        return null;
    }
    // Outline at 1000 units; the advance, an em fraction in WPF, is scaled to the same 1000 units.
    Dictionary<string, object> Enc(uint g, ref FaceData f) => new()
    {
        ["g"] = (int)g,
        ["d"] = Outline(f, (ushort)g, 1000),
        ["a"] = f.Glyphs.AdvanceWidths.TryGetValue((ushort)g, out double aw) ? aw * 1000 : 0.0,
        ["n"] = GlyphName(f, (int)g),
    };
    // With no plain glyph for the character, the reply says "has" false and lists no alternates.
    var baseG = Glyph(ch, 0, Array.Empty<Feature>(), ref face);
    if (baseG is null) return Api.Ok(("ch", ch), ("has", false), ("ps", face.Ps), ("alts", new List<object>()));
    // Every glyph already reported, starting with the base, is skipped later.
    var seen = new HashSet<uint> { baseG.Value };
    var list = new List<Dictionary<string, object>>();
    int code = char.ConvertToUtf32(ch, 0);
    bool arabic = code >= 0x0620 && code <= 0x06FF || code >= 0x0750 && code <= 0x077F || code >= 0x08A0 && code <= 0x08FF;
    if (arabic)
        foreach (var (f, pre, post) in new[] { ("Initial", "", "\u0644"), ("Medial", "\u0644", "\u0644"), ("Final", "\u0644", "") })
            foreach (var join in new[] { "\u200D", "\u0640" })        // ZWJ, then tatweel as the joining neighbour
            {
                var seq = pre.Replace("\u0644", join) + ch + post.Replace("\u0644", join);
                var g = Glyph(seq, pre.Length == 0 ? 0 : join.Length, Array.Empty<Feature>(), ref face);
                // No new glyph with ZWJ moves on to try tatweel.
                if (g is null || g.Value == baseG.Value) continue;
                // A joining form already reported ends that form's search.
                if (!seen.Add(g.Value)) break;
                var alt = Enc(g.Value, ref face); alt["f"] = f; alt["s"] = seq;
                // At most one glyph is kept per form.
                list.Add(alt); break;
            }
    var named = new List<string>();                                  // the features that changed the glyph
    foreach (var ft in Features)
    {
        // No more than 60 alternates are collected.
        if (list.Count >= 60) break;
        var g = Glyph(ch, 0, new[] { new Feature(Tag.Parse(ft), 1) }, ref face);
        if (g is null || g.Value == baseG.Value) continue;
        named.Add(ft);
        // A feature that changes the glyph is listed even when its glyph was already reported.
        if (!seen.Add(g.Value)) continue;
        var alt = Enc(g.Value, ref face); alt["f"] = ft;
        list.Add(alt);
    }
    for (uint k = 1; k <= 24 && list.Count < 60; k++)                 // cycle aalt until it stops yielding new forms
    {
        var g = Glyph(ch, 0, new[] { new Feature(Tag.Parse("aalt"), k) }, ref face);
        if (g is null) break;
        if (g.Value == baseG.Value && k > 1) break;
        if (!seen.Add(g.Value)) continue;
        var alt = Enc(g.Value, ref face); alt["f"] = "Alternate " + k;
        list.Add(alt);
    }
    return Api.Ok(("ch", ch), ("has", true), ("ps", face.Ps), ("base", Enc(baseG.Value, ref face)),
        ("asc", face.Asc * 1000), ("desc", face.Desc * 1000), ("alts", list), ("features", named));
}
private static string S(JsonElement j, string k) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
private static double D(JsonElement j, string k, double d) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;
private static int I(JsonElement j, string k, int d) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (int)Math.Round(v.GetDouble()) : d;
private static bool B(JsonElement j, string k) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

/// <summary>
/// OpenType feature tags tried one by one in this order by Alternates.
/// </summary>
static readonly string[] Features = ["salt", "swsh", "cswh", "ss01", "ss02", "ss03", "ss04", "ss05", "ss06", "ss07", "ss08", "ss09", "ss10", "ss11", "ss12", "ss13", "ss14", "ss15", "ss16", "ss17", "ss18", "ss19", "ss20", "smcp", "c2sc", "pcap", "c2pc", "unic", "titl", "onum", "lnum", "pnum", "tnum", "zero", "sups", "subs", "sinf", "numr", "dnom", "ordn", "ornm", "hist", "nalt", "case"];

/// <summary>
/// Equal values make equal records, but Line groups pieces by reference.
/// </summary>
private sealed record Style(string Ps, string Family, int Weight, bool Italic, double Size, double Track, bool NoKern, bool Small);
/// <summary>
/// Start and Len index the line's string; Size already includes the small-caps factor.
/// </summary>
private sealed class Piece { public int Start, Len, Level; public required Style St; public double Size; }
}
