/*
 * Exercises the PDF side of the page API through Page.Ask messages. It covers reading a PDF into
 * SVG, rendering, peeking and thumbnailing pages, measuring pages in points, composing a PDF with
 * links, outline, info and a password, and writing PNGs. MakePdf builds tiny PDFs by hand so each
 * assertion knows exactly which objects a page holds. TwoPages is built once from it, and File2
 * puts it on disk for the ops that take a path. Pages calls non-public PdfOut methods by
 * reflection while holding Pdf.Gate, after Pdf.InitLib.
 */
using System.Drawing;
using System.Text;

namespace DraveNor.Tests;

// PDF in (pdfium) and out (PdfOut).
public class PdfTests
{
    /// <summary>
    /// Each test instance sends through its own page; Compose and the kept-link check make fresh
    /// pages of their own.
    /// </summary>
    readonly Page p = Page.New();
    /// <summary>
    /// Created on first use beside the data folder; FullName resolves the "..", so the path handed
    /// to the ops is absolute.
    /// </summary>
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(App.Data, "..", "pdfs")).FullName;

    static readonly Encoding L1 = Encoding.GetEncoding("ISO-8859-1");

    // A 200 x 100 pt PDF with one page per content stream; each page has Helvetica as F1, a 2 x 2 picture as Im1,
    // a form as Fm1 whose text holds a control char, and a link of its own.
    public static byte[] MakePdf(params string[] pages)
    {
        // Object 1 is the catalog and object 2 the page tree, which stays blank until all kids are
        // known; list index i becomes object number i + 1.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        var kids = new List<string>();
        foreach (var c in pages) {
            // n is this page's object number, and its content, font, picture and form follow as
            // n+1 to n+4, as the references below assume. For the first page n is 3, so Contents
            // is 4 0 R and Fm1 is 7 0 R; the second page starts at 8.
            var n = objs.Count + 1;
            kids.Add(n + " 0 R");
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Resources << /Font << /F1 {n + 2} 0 R >> /XObject << /Im1 {n + 3} 0 R /Fm1 {n + 4} 0 R >> >> /Contents {n + 1} 0 R /Annots [<< /Type /Annot /Subtype /Link /Rect [0 0 10 10] /Border [0 0 0] >>] >>");
            // Length is the char count, which is the byte count only because content strings are
            // single-byte in Latin-1.
            objs.Add($"<< /Length {c.Length} >>\nstream\n{c}\nendstream");
            objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            // Length 12 is 2 x 2 pixels times 3 RGB bytes.
            objs.Add("<< /Type /XObject /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Length 12 >>\nstream\n\u00ff\0\0\0\u00ff\0\0\0\u00ff\u00ff\u00ff\u00ff\nendstream");
            objs.Add($"<< /Type /XObject /Subtype /Form /BBox [0 0 200 100] /Resources << /Font << /F1 {n + 2} 0 R >> >> /Length 33 >>\nstream\nBT /F1 20 Tf 10 60 Td (A\u0001B) Tj ET\nendstream");
        }
        objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
        var sb = new StringBuilder("%PDF-1.4\n");
        var at = new List<int>();
        // Each offset is recorded before its object is written, and sb.Length is a byte offset
        // because every char becomes one byte.
        for (var i = 0; i < objs.Count; i++) { at.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        var xref = sb.Length;
        // Count + 1 entries, because entry 0 is the free-list head; every entry line is exactly 20
        // bytes.
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in at) sb.Append($"{o:D10} 00000 n \n");
        // startxref gives the offset of the xref keyword, captured before the table was written.
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return L1.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Text, a blue filled rectangle, and the 2 x 2 image scaled by cm to 40 x 40 pt at (150, 55).
    /// The read test expects one of each as &lt;text&gt;, &lt;path&gt; and &lt;image&gt;.
    /// </summary>
    const string Drawing = "BT /F1 20 Tf 10 60 Td (Hello) Tj ET 0 0 1 rg 120 10 50 30 re f q 40 0 0 40 150 55 cm /Im1 Do Q";
    /// <summary>
    /// Page 2 is a red fill over the whole 200 x 100 media box, so any pixel of its render is red.
    /// </summary>
    static readonly byte[] TwoPages = MakePdf(Drawing, "1 0 0 rg 0 0 200 100 re f");

    /// <summary>
    /// Rewrites two.pdf on each call and returns its path; the stem "two" comes back in pdf.page's
    /// result name.
    /// </summary>
    static string File2()
    {
        var f = Path.Combine(Dir, "two.pdf");
        File.WriteAllBytes(f, TwoPages);
        return f;
    }

    /// <summary>
    /// Decodes an answer's b64 image; the caller disposes the Bitmap.
    /// </summary>
    static Bitmap Picture(JsonElement r) => new(new MemoryStream(Convert.FromBase64String(r.GetProperty("b64").GetString()!)));

    [Fact]
    public void ReadGivesSvgWithTextPathAndPicture()
    {
        var r = p.Ask(new { op = "pdf.read", b64 = Convert.ToBase64String(MakePdf(Drawing)), png = 0 });
        var svg = r.GetProperty("pages")[0].GetProperty("svg").GetString()!;
        Assert.Matches("<text[^>]*>.*Hello.*</text>", svg);
        Assert.Contains("<path", svg);
        Assert.Contains("<image", svg);
        // Single() demands exactly one picture entry, the Im1 image.
        var pic = r.GetProperty("pics").EnumerateObject().Single().Value;
        Assert.NotEmpty(pic.EnumerateObject());
        // Input that is not a PDF gets this error text in the answer rather than an exception.
        Assert.Equal("not a PDF that can be read", p.Ask(new { op = "pdf.read", b64 = "AAAA" }).GetProperty("error").GetString());
        // Text in a form cannot be made a picture, and is written without its control char.
        var form = p.Ask(new { op = "pdf.read", b64 = Convert.ToBase64String(MakePdf("/Fm1 Do")), png = 0 }).GetProperty("pages")[0].GetProperty("svg").GetString()!;
        Assert.Contains(">AB</text>", System.Xml.Linq.XDocument.Parse(form).ToString());
    }

    [Fact]
    public void PageTwoIsRenderedAndPeekedAndThumbed()
    {
        var f = File2();
        // Pages are numbered from 1, so page = 2 is the red page.
        var r = p.Ask(new { op = "pdf.page", path = f, page = 2 });
        Assert.Equal("two - page 2.png", r.GetProperty("name").GetString());
        using (var b = Picture(r)) {
            // 3000 x 1500 is 15 pixels per point on the 200 x 100 pt page.
            Assert.Equal(new Size(3000, 1500), b.Size);
            // The centre pixel is checked against a tolerance for red, not exact values.
            var c = b.GetPixel(1500, 750);
            Assert.True(c.R > 240 && c.G < 20 && c.B < 20, c.ToString());
        }
        var pk = p.Ask(new { op = "pdf.peek", path = f }).GetProperty("peek");
        Assert.Equal(2, pk.GetProperty("count").GetInt32());
        // pw is indexed from zero, so [1] is page 2's width.
        Assert.Equal(200, pk.GetProperty("pw")[1].GetDouble());
        // The pick token from peek names the file for thumb; px = 100 gives 100 x 50, which keeps
        // the 2:1 shape.
        using (var b = Picture(p.Ask(new { op = "pdf.thumb", pick = pk.GetProperty("pick").GetString(), n = 2, px = 100 })))
            Assert.Equal(new Size(100, 50), b.Size);
        Assert.False(p.Ask(new { op = "pdf.thumb", pick = "nope", n = 1, px = 100 }).GetProperty("ok").GetBoolean());
        // points reads bytes rather than a path.
        var pt = p.Ask(new { op = "pdf.points", b64 = Convert.ToBase64String(TwoPages), n = 2 });
        Assert.Equal((200.0, 100.0), (pt.GetProperty("w").GetDouble(), pt.GetProperty("h").GetDouble()));
    }

    /// <summary>
    /// Two 300 x 200 pt pages: the first holds the Drawing PDF as an item plus one URL link, and
    /// the second is empty. opts carries the info, outline or password for each case.
    /// </summary>
    static JsonElement Compose(object opts) => Page.New().Ask(new {
        op = "pdf.compose", opts,
        pages = new object[] {
            new { w = 300, h = 200, items = new[] { new { pdf = Convert.ToBase64String(MakePdf(Drawing)) } }, links = new[] { new { r = new[] { 10, 10, 50, 20 }, url = "https://example.org/" } } },
            new { w = 300, h = 200 } } });

    [Fact]
    public void ComposeAddsLinksOutlineInfoAndAPassword()
    {
        // Latin-1 keeps every byte as one char, so the PDF can be searched as text and turned back
        // into the same bytes.
        var plain = L1.GetString(Convert.FromBase64String(Compose(new { title = "My Title", outline = new[] { new { title = "Second", page = 2 } } }).GetProperty("b64").GetString()!));
        Assert.Contains("/URI (https://example.org/)", plain);
        Assert.Contains("/Title (Second)", plain);
        Assert.Contains("/Title (My Title)", plain);
        Assert.Matches(@"/Outlines \d+ 0 R", plain);
        var back = p.Ask(new { op = "pdf.points", b64 = Convert.ToBase64String(L1.GetBytes(plain)), n = 2 });
        // 300 shows page 1 keeps the size given to compose, not the embedded PDF's 200.
        Assert.Equal(300, back.GetProperty("w").GetDouble());

        var locked = Convert.FromBase64String(Compose(new { user = "secret" }).GetProperty("b64").GetString()!);
        // V 2 R 3 of the standard security handler is RC4 encryption, so the link URL's text no
        // longer appears in the bytes.
        Assert.Contains("/Filter /Standard /V 2 /R 3", L1.GetString(locked));
        Assert.DoesNotContain("example.org", L1.GetString(locked));
        Assert.Equal("not a PDF that can be read", p.Ask(new { op = "pdf.read", b64 = Convert.ToBase64String(locked) }).GetProperty("error").GetString());
        // A wrong password fails to open the file; the right one opens both pages.
        Assert.Equal(-1, Pages(locked, "wrong"));
        Assert.Equal(2, Pages(locked, "secret"));

        // A page taken over keeps its own link beside the new one, whose URI is ASCII.
        var kept = L1.GetString(Convert.FromBase64String(Page.New().Ask(new { op = "pdf.compose", src = Convert.ToBase64String(MakePdf(Drawing)),
            pages = new[] { new { src = 1, links = new[] { new { r = new[] { 10, 10, 50, 20 }, url = "https://example.org/a(b)/\u00fc" } } } } }).GetProperty("b64").GetString()!));
        // Captures the object number of the new link. Its URI has the parentheses
        // backslash-escaped, as PDF literal strings need, and ü percent-encoded as UTF-8 %C3%BC.
        var link = System.Text.RegularExpressions.Regex.Match(kept, @"(\d+) 0 obj\s*<< /Type /Annot /Subtype /Link .* /URI \(https://example.org/a\\\(b\\\)/%C3%BC\)");
        Assert.True(link.Success, kept);
        // Annots must list the new link by reference first, then the inline link dictionary
        // MakePdf put on the page.
        Assert.Matches($@"/Annots\s*\[\s*{link.Groups[1].Value} 0 R <<", kept);
    }

    // pdfium's own page count with a password, -1 when it will not open.
    static int Pages(byte[] pdf, string password)
    {
        // Looks up a non-public static PdfOut method by name and invokes it; a name that does not
        // exist ends in a NullReferenceException.
        var call = (string name, object?[] args) => typeof(PdfOut).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, args);
        lock (Pdf.Gate) {
            Pdf.InitLib();
            // The bytes go to unmanaged memory for the native loader. The document is closed
            // before finally frees the buffer, because pdfium reads from it while the document is
            // open.
            var mem = System.Runtime.InteropServices.Marshal.AllocHGlobal(pdf.Length);
            System.Runtime.InteropServices.Marshal.Copy(pdf, 0, mem, pdf.Length);
            try {
                var doc = (nint)call("FPDF_LoadMemDocument", [mem, pdf.Length, password])!;
                // A zero handle means the password failed or the data is unreadable, so there is
                // nothing to close.
                if (doc == 0) return -1;
                var n = (int)call("FPDF_GetPageCount", [doc])!;
                call("FPDF_CloseDocument", [doc]);
                return n;
            } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(mem); }
        }
    }

    [Fact]
    public void PngWriterUnpremultipliesAndKeepsEdges()
    {
        // BGRA: opaque blue, half-alpha premultiplied red (64 of 128), clear, opaque white.
        byte[] bgra = [255, 0, 0, 255, 0, 0, 64, 128, 0, 0, 0, 0, 255, 255, 255, 255];
        // BGRA input, 2 x 2, treated as premultiplied by default.
        using var b = new Bitmap(new MemoryStream(Pdf.Png(bgra, 2, 2)));
        Assert.Equal(Color.FromArgb(255, 0, 0, 255), b.GetPixel(0, 0));
        // Unpremultiplying 64 at alpha 128 gives 64 x 255 / 128 = 127.5, stored as 127.
        Assert.Equal(Color.FromArgb(128, 127, 0, 0), b.GetPixel(1, 0));
        // Only alpha is checked, because colour carries no meaning at alpha zero.
        Assert.Equal(0, b.GetPixel(0, 1).A);
        Assert.Equal(Color.FromArgb(255, 255, 255, 255), b.GetPixel(1, 1));
        using var raw = new Bitmap(new MemoryStream(Pdf.Png(bgra, 2, 2, premultiplied: false)));
        // Without premultiplication the stored 64 passes through unchanged.
        Assert.Equal(Color.FromArgb(128, 64, 0, 0), raw.GetPixel(1, 0));
    }
}
