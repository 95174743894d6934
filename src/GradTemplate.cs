using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace DraveNor;

// Builds a drawing as gradient-filled PowerPoint shapes, using the bundled PPTX template whose slide
// shapes are replaced by the parts. Part spec keeps the original G tokens; the box is the part bbox in
// points. Missing template -> null.
internal static class GradTemplate
{
    /// <summary>
    /// 12700 EMU per point, so a 72 pt edge becomes 914400 EMU, one inch.
    /// </summary>
    const double Emu = 12700.0; // 1 pt in EMU

    public static (byte[]? zip, string log) Build(List<(string spec, int k, string col, double l, double t, double w, double h, (double rot, bool fh, bool fv) tr)> parts)
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "app", "gradtpl");
        var slidePath = Path.Combine(dir, "ppt", "slides", "slide1.xml");
        if (!File.Exists(slidePath)) return (null, "");
        var sp = new StringBuilder();
        var log = new List<string>();
        // Ids start at 2, leaving 1 free for the slide's root group; each written shape takes the
        // next one.
        int id = 2; // cNvPr ids are unique within the slide
        foreach (var part in parts)
        {
            var fill = Fill(part.spec, part.l, part.t, part.w, part.h, part.tr.rot, part.tr.fh, part.tr.fv);
            // Parts with a linear gradient or unusable tokens are skipped and get no line in the
            // log.
            if (fill == null) continue;
            var name = "k" + part.k.ToString(CultureInfo.InvariantCulture);
            // Width and height are kept at 1 EMU or more, so a part thinner than 1/12700 pt still
            // gets a valid extent.
            var cx = Math.Max(1L, (long)(part.w * Emu));
            var cy = Math.Max(1L, (long)(part.h * Emu));
            // The frame is turned and flipped as the part is; Fill's centre is measured in that frame.
            var turn = (part.tr.rot != 0 ? $" rot=\"{(long)Math.Round(part.tr.rot * 60000)}\"" : "") + (part.tr.fh ? " flipH=\"1\"" : "") + (part.tr.fv ? " flipV=\"1\"" : "");
            sp.Append($"<p:sp><p:nvSpPr><p:cNvPr id=\"{id++}\" name=\"{name}\"/><p:cNvSpPr/><p:nvPr/></p:nvSpPr><p:spPr>")
                .Append($"<a:xfrm{turn}><a:off x=\"{(long)(part.l * Emu)}\" y=\"{(long)(part.t * Emu)}\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm>")
                .Append($"<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom>")
                .Append(fill)
                .Append($"<a:ln><a:noFill/></a:ln></p:spPr></p:sp>");
            log.Add($"{part.col}\t{name}\t-");
        }
        // With no shape written there is nothing to export, so the template is not packaged.
        if (log.Count == 0) return (null, "");
        var slide = File.ReadAllText(slidePath, new UTF8Encoding(false));
        // Everything from the first shape to the end of the last shape is replaced by the new
        // shapes; any non-shape elements between them go too.
        var open = slide.IndexOf("<p:sp>", StringComparison.Ordinal);
        var close = slide.LastIndexOf("</p:sp>", StringComparison.Ordinal);
        // A template slide with no shape has no place to insert the parts, so no file is built.
        if (open < 0 || close < 0) return (null, "");
        slide = slide[..open] + sp + slide[(close + "</p:sp>".Length)..];
        using var zm = new MemoryStream();
        using (var zip = new ZipArchive(zm, ZipArchiveMode.Create, true))
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
                // Mac metadata entries ("._" files, .DS_Store) anywhere in the path are left out
                // of the package.
                if (rel.Split('/').Any(x => x.StartsWith("._", StringComparison.Ordinal) || x == ".DS_Store")) continue;
                using var o = zip.CreateEntry(rel, CompressionLevel.Optimal).Open();
                // Only the slide is taken from the edited text; every other template file is
                // copied byte for byte.
                var data = rel == "ppt/slides/slide1.xml" ? new UTF8Encoding(false).GetBytes(slide) : File.ReadAllBytes(f);
                o.Write(data);
            }
        }
        return (zm.ToArray(), string.Join("\n", log));
    }

    // Path gradient (circle, rect or shape) for a part's G tokens; a linear gradient gives null.
    internal static string? Fill(string spec, double l, double t, double w, double h, double rot, bool fh, bool fv)
    {
        var tok = spec.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var g = Array.IndexOf(tok, "G");
        // The G token needs at least six following tokens: mode, centre x y, a radius point x y,
        // and the stop count.
        if (g < 0 || g + 6 >= tok.Length || w <= 0 || h <= 0) return null;
        var mode = tok[g + 1].ToUpperInvariant();
        if (mode == "L") return null;
        // A missing or unparsable token reads as 0 rather than failing.
        double num(int i) => i < tok.Length && double.TryParse(tok[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        // point rotated back about the shape centre, then flipped, as a fraction of the shape box
        (double x, double y) toBox(double x, double y)
        {
            var cx = l + w / 2; var cy = t + h / 2;
            var th = -rot * Math.PI / 180.0;
            var dx = x - cx; var dy = y - cy;
            var x2 = dx * Math.Cos(th) - dy * Math.Sin(th);
            var y2 = dx * Math.Sin(th) + dy * Math.Cos(th);
            if (fh) x2 = -x2;
            if (fv) y2 = -y2;
            return ((x2 + w / 2) / w, (y2 + h / 2) / h);
        }
        // Each stop takes three tokens (colour, position, alpha), so n stops need the tokens up to
        // g+6+3n.
        var n = (int)num(g + 6);
        if (n < 1 || g + 6 + 3 * n >= tok.Length) return null;
        var (ux, uy) = toBox(num(g + 2), num(g + 3));
        var (ax, ay) = toBox(num(g + 4), num(g + 5));
        // Only the centre is clamped into the box; the radius point may lie outside it.
        ux = Math.Clamp(ux, 0, 1); uy = Math.Clamp(uy, 0, 1);
        var radius = Math.Sqrt(Math.Pow((ax - ux) * w, 2) + Math.Pow((ay - uy) * h, 2));
        // For "X" the extent is the longest edge distance from the centre, otherwise the farthest
        // corner. Example: a 100x50 box with its centre in the middle gives 50 for X and about
        // 55.9 otherwise.
        var extent = mode == "X"
            ? Math.Max(Math.Max(ux, 1 - ux) * w, Math.Max(uy, 1 - uy) * h)
            : new[] { (0.0, 0.0), (1.0, 0.0), (0.0, 1.0), (1.0, 1.0) }.Max(c => Math.Sqrt(Math.Pow((c.Item1 - ux) * w, 2) + Math.Pow((c.Item2 - uy) * h, 2)));
        // A radius of 40 against an extent of 80 gives rs 0.5, so a stop at 1.0 lands at 50000.
        var rs = radius > 0 && extent > 0 ? radius / extent : 1.0;
        // Stop positions are scaled by the gradient's radius relative to the path's full extent.
        var sb = new StringBuilder();
        string lastCol = "000000"; double lastAlpha = 1;
        // Stops are sorted by position because the output list must run in order.
        foreach (var s in Enumerable.Range(0, n).Select(i => (col: tok[g + 7 + 3 * i].TrimStart('#'), p: num(g + 8 + 3 * i), a: num(g + 9 + 3 * i))).OrderBy(x => x.p).ToList())
        {
            // A colour that is not six hex digits falls back to black.
            var col = s.col.Length == 6 ? s.col : "000000";
            var p = Math.Clamp(s.p * rs, 0, 1);
            var a = Math.Clamp(s.a, 0, 1);
            sb.Append($"<a:gs pos=\"{(int)Math.Round(p * 100000)}\"><a:srgbClr val=\"{col.ToUpperInvariant()}\">")
              .Append(a < 1 ? $"<a:alpha val=\"{(int)Math.Round(a * 100000)}\"/>" : "")
              .Append("</a:srgbClr></a:gs>");
            lastCol = col; lastAlpha = a;
        }
        // When the stops were squeezed, the last colour is held out to the end of the path.
        if (rs < 1)
            sb.Append($"<a:gs pos=\"100000\"><a:srgbClr val=\"{lastCol.ToUpperInvariant()}\">")
              .Append(lastAlpha < 1 ? $"<a:alpha val=\"{(int)Math.Round(lastAlpha * 100000)}\"/>" : "")
              .Append("</a:srgbClr></a:gs>");
        var path = mode == "X" ? "rect" : mode == "P" ? "shape" : "circle";
        // The fill rect collapses to the centre point: l=30000 gives r=70000, both measured from
        // their own edge.
        var ix = (int)Math.Round(ux * 100000);
        var iy = (int)Math.Round(uy * 100000);
        return $"<a:gradFill rotWithShape=\"1\"><a:gsLst>{sb}</a:gsLst>"
            + $"<a:path path=\"{path}\"><a:fillToRect l=\"{ix}\" t=\"{iy}\" r=\"{100000 - ix}\" b=\"{100000 - iy}\"/></a:path>"
            + "<a:tileRect/></a:gradFill>";
    }
}
