/*
 * Builds one PDF from a JSON request, in two passes. Compose first drives PDFium under the shared
 * Pdf.Gate lock: it imports pages from a base64 source, creates blank pages, and places embedded
 * PDFs and on-disk vector files as form objects transformed from a top-left canvas into PDF space.
 * It then saves the result to bytes. Finish parses those bytes back into numbered object bodies
 * and adds link annotations, a flat outline, an Info dictionary and optional RC4 encryption. It
 * then writes a new file with a single classic xref table, so Save must always run before Finish.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DraveNor;

/// <summary>
/// Puts finished pages together without losing a byte. Pages that come from a real PDF (or an
/// embedded drawing from one) are placed as vector form objects, so the drawing and the text remain
/// exactly what they were. Outlines (bookmarks), links, the Document Information dictionary and
/// passwords (RC4 128 bit, /R=3) are done at the object level. The PDFium part runs under Pdf.Gate.
/// </summary>
internal static class PdfOut
{
    /// <summary>
    /// Library name shared by every import below; the runtime resolves it to the platform's native
    /// pdfium library.
    /// </summary>
    private const string Dll = "pdfium";

    [DllImport(Dll)] private static extern nint FPDF_CreateNewDocument();
    [DllImport(Dll, CharSet = CharSet.Ansi)] private static extern nint FPDF_LoadMemDocument(nint data, int size, string password);
    [DllImport(Dll)] private static extern void FPDF_CloseDocument(nint doc);
    [DllImport(Dll)] private static extern int FPDF_GetPageCount(nint doc);
    /// <summary>
    /// Indices are zero-based source page numbers; the last argument is the zero-based position in
    /// the destination where the page is inserted.
    /// </summary>
    [DllImport(Dll)] private static extern int FPDF_ImportPagesByIndex(nint dest, nint src, [In] int[] indices, nuint length, int index);
    [DllImport(Dll)] private static extern nint FPDFPage_New(nint doc, int index, double w, double h);
    [DllImport(Dll)] private static extern void FPDF_ClosePage(nint page);
    [DllImport(Dll)] private static extern nint FPDF_LoadPage(nint doc, int index);
    [DllImport(Dll)] private static extern int FPDFPage_GetCropBox(nint page, out float l, out float b, out float r, out float t);
    [DllImport(Dll)] private static extern int FPDFPage_GetMediaBox(nint page, out float l, out float b, out float r, out float t);
    /// <summary>
    /// Copies one page of another loaded document into dest as a reusable XObject; the handle is
    /// closed below once a form object has been made from it.
    /// </summary>
    [DllImport(Dll)] private static extern nint FPDF_NewXObjectFromPage(nint dest, nint src, int srcPage);
    [DllImport(Dll)] private static extern void FPDF_CloseXObject(nint xobj);
    [DllImport(Dll)] private static extern nint FPDF_NewFormObjectFromXObject(nint xobj);
    [DllImport(Dll)] private static extern void FPDFPage_InsertObject(nint page, nint obj);
    [DllImport(Dll)] private static extern void FPDFPageObj_Transform(nint obj, double a, double b, double c, double d, double e, double f);
    [DllImport(Dll, CharSet = CharSet.Ansi)] private static extern int FPDFPageObj_SetBlendMode(nint obj, string mode);
    /// <summary>
    /// Writes the inserted page objects and their transforms into the page's content stream; it has
    /// to run before FPDF_ClosePage or the placements are lost.
    /// </summary>
    [DllImport(Dll)] private static extern int FPDFPage_GenerateContent(nint page);
    [DllImport(Dll)] private static extern int FPDF_SaveAsCopy(nint doc, ref FileWrite fw, uint flags);
    /// <summary>
    /// Callback PDFium calls once per block while saving; a non-zero return tells it the block was
    /// accepted.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int WriteBlockFn(nint self, nint data, uint size);
    /// <summary>
    /// Mirrors PDFium's writer struct field for field: a version number followed by the callback
    /// pointer, so the layout must stay sequential.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileWrite { public int version; public nint WriteBlock; }

    /// <summary>
    /// Maps lower-case CSS-style blend names to PDF blend mode names; lookup is ordinal, so
    /// "Multiply" or an unknown name matches nothing and the object keeps normal blending.
    /// </summary>
    private static readonly Dictionary<string, string> Blend = new(StringComparer.Ordinal)
    {
        ["multiply"] = "Multiply", ["screen"] = "Screen", ["overlay"] = "Overlay", ["darken"] = "Darken",
        ["lighten"] = "Lighten", ["color-dodge"] = "ColorDodge", ["color-burn"] = "ColorBurn", ["hard-light"] = "HardLight",
        ["soft-light"] = "SoftLight", ["difference"] = "Difference", ["exclusion"] = "Exclusion",
        ["hue"] = "Hue", ["saturation"] = "Saturation", ["color"] = "Color", ["luminosity"] = "Luminosity",
    };

    /// <summary>
    /// Unmanaged copy of a byte array for FPDF_LoadMemDocument; Compose keeps every instance in a
    /// list and frees them only after all documents built on them are closed.
    /// </summary>
    private sealed class Mem : IDisposable
    {
        public readonly nint P;
        public readonly int N;
        /// <summary>
        /// Math.Max(1, ...) still allocates a valid block for an empty array, and N stays 0.
        /// </summary>
        public Mem(byte[] d) { N = d.Length; P = Marshal.AllocHGlobal(Math.Max(1, d.Length)); Marshal.Copy(d, 0, P, d.Length); }
        public void Dispose() => Marshal.FreeHGlobal(P);
    }

    /// <summary>
    /// Streams the document through the write callback into memory; an empty array means PDFium
    /// reported failure, which Compose turns into an error result.
    /// </summary>
    private static byte[] Save(nint doc)
    {
        var ms = new MemoryStream();
        // Each call copies size bytes out of PDFium's buffer before returning, because that buffer
        // is only valid during the call.
        WriteBlockFn blk = (_, data, size) =>
        {
            byte[] b = new byte[(int)size];
            Marshal.Copy(data, b, 0, (int)size);
            ms.Write(b);
            return 1;
        };
        FileWrite fw = new() { version = 1, WriteBlock = Marshal.GetFunctionPointerForDelegate(blk) };
        int ok = FPDF_SaveAsCopy(doc, ref fw, 2);
        // Keeps the delegate reachable until the native save returns; otherwise the GC could
        // collect it while PDFium still calls through its function pointer.
        GC.KeepAlive(blk);
        return ok == 0 ? [] : ms.ToArray();
    }

    /// <summary>The affine product p.q (a,b,c,d,e,f in the PDF form).</summary>
    private static double[] Mul(double[] p, double[] q) => new[]
    {
        p[0] * q[0] + p[1] * q[2],
        p[0] * q[1] + p[1] * q[3],
        p[2] * q[0] + p[3] * q[2],
        p[2] * q[1] + p[3] * q[3],
        p[4] * q[0] + p[5] * q[2] + q[4],
        p[4] * q[1] + p[5] * q[3] + q[5],
    };

    /// <summary>
    /// Returns property k as a double only when j is an object and k is a JSON number; a missing
    /// key, a string such as "612" or a non-object j all yield d.
    /// </summary>
    private static double D(JsonElement j, string k, double d)
        => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : d;

    /// <summary>
    /// Returns an Api result dictionary; on success it carries the finished file base64-encoded
    /// under "b64".
    /// </summary>
    public static Dictionary<string, object?> Compose(JsonElement j)
    {
        // A missing, non-array or empty "pages" fails before any native work or locking.
        if (!j.TryGetProperty("pages", out var pages) || pages.ValueKind != JsonValueKind.Array || pages.GetArrayLength() == 0)
            return Api.Fail("No pages.", false);
        // Without "opts" an empty object stands in, so Finish finds no outline, passwords or
        // metadata, but still writes an Info dictionary because "noinfo" is absent.
        var opts = j.TryGetProperty("opts", out var oo) && oo.ValueKind == JsonValueKind.Object
            ? oo
            : JsonDocument.Parse("{}").RootElement;
        byte[] pdf;
        // Every loaded document and buffer is recorded here so the finally block can release all
        // of them, even when an exception occurs partway through.
        var mems = new List<Mem>();
        var imported = new List<nint>();
        // All PDFium calls run inside this lock, and the library is initialised inside it before
        // the first call.
        lock (Pdf.Gate)
        {
            Pdf.InitLib();
            nint doc = FPDF_CreateNewDocument();
            try
            {
                nint src = IntPtr.Zero;
                // The optional base64 "src" document; if it fails to load, src stays zero and any
                // page entry with a "src" number falls through to the blank-page branch, using its
                // w, h and items.
                if (j.TryGetProperty("src", out var srcEl) && srcEl.GetString() is { Length: > 0 } sb)
                {
                    var m = new Mem(Convert.FromBase64String(sb));
                    mems.Add(m);
                    src = FPDF_LoadMemDocument(m.P, m.N, null);
                    if (src != IntPtr.Zero) imported.Add(src);
                }
                // Keyed by path, case-insensitively; failed loads are stored as zero too, so a
                // missing file is checked only once per Compose.
                var cache = new Dictionary<string, nint>(StringComparer.OrdinalIgnoreCase);
                // n is the destination position; it only grows when a page is really imported or
                // created, so an out-of-range source page number adds nothing.
                int n = 0;
                foreach (var pe in pages.EnumerateArray())
                {
                    // A page taken over from the source document as it is.
                    if (pe.TryGetProperty("src", out var sp) && sp.ValueKind == JsonValueKind.Number && src != IntPtr.Zero)
                    {
                        // Source page numbers are one-based; 0 or a number past the page count is
                        // skipped.
                        int pageNo = sp.GetInt32();
                        if (pageNo >= 1 && pageNo <= FPDF_GetPageCount(src))
                            FPDF_ImportPagesByIndex(doc, src, [pageNo - 1], 1, n++);
                        continue;
                    }
                    // w and h default to 612 by 792 points; x and y are this page's offset on the
                    // canvas and are subtracted from every vector placement below.
                    double w = D(pe, "w", 612), h = D(pe, "h", 792), x = D(pe, "x", 0), y = D(pe, "y", 0);
                    nint page = FPDFPage_New(doc, n++, w, h);
                    if (pe.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                        foreach (var it in items.EnumerateArray())
                        {
                            // The whole embedded PDF contributes only its first page and is
                            // inserted with no transform, so it sits at the page's lower-left
                            // origin at natural size.
                            if (it.TryGetProperty("pdf", out var pdfEl) && pdfEl.GetString() is { } pb)
                            {
                                // A whole PDF placed as one object: its first page as a form object.
                                var rm = new Mem(Convert.FromBase64String(pb));
                                mems.Add(rm);
                                nint emb = FPDF_LoadMemDocument(rm.P, rm.N, null);
                                // A document that fails to load skips only this item; the rest of
                                // the page is still built.
                                if (emb == IntPtr.Zero) continue;
                                imported.Add(emb);
                                nint xo = FPDF_NewXObjectFromPage(doc, emb, 0);
                                if (xo == IntPtr.Zero) continue;
                                nint form = FPDF_NewFormObjectFromXObject(xo);
                                if (form != IntPtr.Zero) FPDFPage_InsertObject(page, form);
                                FPDF_CloseXObject(xo);
                                continue;
                            }
                            if (!it.TryGetProperty("vec", out var vec) || vec.ValueKind != JsonValueKind.Object)
                                continue;
                            string? file = vec.GetProperty("file").GetString();
                            // "m" must be an array of exactly six numbers, the item's matrix in
                            // canvas space; otherwise the item is skipped.
                            if (file == null || !vec.TryGetProperty("m", out var me) || me.GetArrayLength() != 6) continue;
                            var m6 = me.EnumerateArray().Select(e => e.GetDouble()).ToArray();
                            // A vector reference to a PDF file on disk, optionally with "#page=N";
                            // each file is loaded once per compose.
                            string path = file;
                            int pg = 1;
                            // For "art/a.pdf#page=3" this gives path "art/a.pdf" and pg 3; hash >
                            // 0 means a file string that starts with "#page=" is left whole, and a
                            // non-numeric suffix leaves the path unsplit with pg 1.
                            int hash = file.LastIndexOf("#page=", StringComparison.Ordinal);
                            if (hash > 0 && int.TryParse(file[(hash + 6)..], out int fp)) { path = file[..hash]; pg = fp; }
                            // Forward slashes become the platform separator before the cache
                            // lookup and the disk read.
                            path = path.Replace('/', Path.DirectorySeparatorChar);
                            if (!cache.TryGetValue(path, out nint fileDoc))
                            {
                                fileDoc = IntPtr.Zero;
                                if (File.Exists(path))
                                {
                                    var fm = new Mem(File.ReadAllBytes(path));
                                    mems.Add(fm);
                                    fileDoc = FPDF_LoadMemDocument(fm.P, fm.N, null);
                                    if (fileDoc != IntPtr.Zero) imported.Add(fileDoc);
                                }
                                cache[path] = fileDoc;
                            }
                            if (fileDoc == IntPtr.Zero) continue;
                            // Out-of-range page numbers are clamped, not rejected: 0 becomes 1,
                            // and 9 in a 4-page file becomes 4.
                            pg = Math.Clamp(pg, 1, FPDF_GetPageCount(fileDoc));
                            // The source content's own visible area: the crop box (the media box
                            // when there is none), scaled to the width asked for.
                            nint filePage = FPDF_LoadPage(fileDoc, pg - 1);
                            // These letter-size defaults apply only when the page fails to load.
                            float cl = 0, cb = 0, cr = 612, ct = 792;
                            if (filePage != IntPtr.Zero)
                            {
                                // A zero return means the page has no crop box, so the media box
                                // is read into the same variables.
                                if (FPDFPage_GetCropBox(filePage, out cl, out cb, out cr, out ct) == 0)
                                    FPDFPage_GetMediaBox(filePage, out cl, out cb, out cr, out ct);
                                FPDF_ClosePage(filePage);
                            }
                            double cw = Math.Abs(cr - cl), ch = Math.Abs(ct - cb);
                            // "w0" is the width the placement should have before m6 is applied;
                            // without it the scale is 1. A crop box 300 wide with w0 150 gives s =
                            // 0.5.
                            double wantW = D(vec, "w0", cw);
                            double s = cw > 0 ? wantW / cw : 1;
                            // imported content has its origin where its lower left corner is.
                            double[] mtx = [1, 0, 0, 1, -Math.Min(cl, cr), -Math.Min(cb, ct)];
                            mtx = Mul(mtx, [1, 0, 0, -1, 0, ch]);
                            mtx = Mul(mtx, [s, 0, 0, s, 0, 0]);
                            mtx = Mul(mtx, m6);
                            // page points sit on the canvas with a top-left origin.
                            mtx = Mul(mtx, [1, 0, 0, 1, -x, -y]);
                            mtx = Mul(mtx, [1, 0, 0, -1, 0, h]);
                            // A fresh XObject is made for every placement, even when the file
                            // document comes from the cache.
                            nint xo2 = FPDF_NewXObjectFromPage(doc, fileDoc, pg - 1);
                            if (xo2 == IntPtr.Zero) continue;
                            nint form2 = FPDF_NewFormObjectFromXObject(xo2);
                            if (form2 != IntPtr.Zero)
                            {
                                FPDFPageObj_Transform(form2, mtx[0], mtx[1], mtx[2], mtx[3], mtx[4], mtx[5]);
                                // The blend mode is applied only when "blend" is a string found in
                                // Blend.
                                if (vec.TryGetProperty("blend", out var bl) && bl.GetString() is { } bm && Blend.TryGetValue(bm, out string? pm))
                                    FPDFPageObj_SetBlendMode(form2, pm);
                                FPDFPage_InsertObject(page, form2);
                            }
                            FPDF_CloseXObject(xo2);
                        }
                    // Runs for every created page, even one with no items, before the page handle
                    // is closed.
                    FPDFPage_GenerateContent(page);
                    FPDF_ClosePage(page);
                }
                // Saving happens inside the try so the output document is still open; the finally
                // block closes it afterwards.
                pdf = Save(doc);
            }
            finally
            {
                // Order matters: the output document goes first, then the imported ones, and the
                // memory buffers last, since loaded documents read from them.
                FPDF_CloseDocument(doc);
                foreach (nint d in imported) FPDF_CloseDocument(d);
                foreach (Mem m in mems) m.Dispose();
            }
        }
        // An empty array from Save is the only failure signal for the native part.
        if (pdf.Length == 0)
            return Api.Fail("The PDF could not be put together.", false);
        // Per-page links: a rectangle with either a URL or a target page number.
        var links = new List<List<(double[] R, string? Url, int Page)>>();
        // This runs outside the lock and reads only the JSON; one list is added per "pages"
        // element, including pages without links.
        foreach (var el in pages.EnumerateArray())
        {
            var pg = new List<(double[], string?, int)>();
            if (el.TryGetProperty("links", out var ls) && ls.ValueKind == JsonValueKind.Array)
                foreach (var a in ls.EnumerateArray())
                {
                    // "r" must hold four numbers (x, y, w, h). "url" takes precedence over "page",
                    // and an entry with neither is dropped.
                    if (!(a.TryGetProperty("r", out var r) && r.GetArrayLength() == 4)) continue;
                    var xywh = r.EnumerateArray().Select(e => e.GetDouble()).ToArray();
                    if (a.TryGetProperty("url", out var u) && u.GetString() is { } ul)
                        pg.Add((xywh, ul, 0));
                    else if (a.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.Number)
                        pg.Add((xywh, null, p.GetInt32()));
                }
            links.Add(pg);
        }
        try
        {
            // Any exception from Finish, such as a file with a cross-reference stream or no /Root,
            // becomes a failure result carrying its message.
            return Api.Ok(("b64", Convert.ToBase64String(Finish(pdf, opts, links))));
        }
        catch (Exception ex)
        {
            return Api.Fail("The PDF options could not be added (" + ex.Message + ").", false);
        }
    }

    // ------------------------------------------------------------------
    // Object level work. The file PDFium saved is read back into its objects; links, bookmarks
    // and the Document Information dictionary are added as objects, and the whole file is written
    // anew with a new trailer and its own xref. With a password all objects' strings and streams
    // are encrypted (standard security handler R3/V2).
    // ------------------------------------------------------------------
    private static readonly Encoding L1 = Encoding.Latin1;
    /// <summary>
    /// Fixed 32 bytes that Padded uses to fill out passwords and that Rc4Keys hashes with the file
    /// ID for the U value.
    /// </summary>
    private static readonly byte[] Pad = [0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56,
        0xFF, 0xFA, 0x01, 0x08, 0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A];

    /// <summary>
    /// One indirect object: its number and the text between "obj" and "endobj", trimmed, including
    /// any stream data.
    /// </summary>
    private sealed class Obj { public int N; public string Body = ""; }

    /// <summary>
    /// Decodes as Latin-1 so each byte is one char and string indices equal file offsets. It reads
    /// only the xref table that the last startxref points to, up to the next "trailer", so earlier
    /// tables chained by /Prev are not followed.
    /// </summary>
    private static (SortedDictionary<int, Obj> Objs, int Root) Parse(byte[] pdf)
    {
        string t = L1.GetString(pdf);
        int sx = t.LastIndexOf("startxref", StringComparison.Ordinal);
        if (sx < 0) throw new InvalidDataException("no cross-reference");
        int xref = int.Parse(Regex.Match(t[(sx + 9)..], @"\d+").Value, CultureInfo.InvariantCulture);
        // Anything other than the literal "xref" at that offset is rejected, since only classic
        // tables are read here.
        if (string.CompareOrdinal(t, xref, "xref", 0, 4) != 0)
            throw new InvalidDataException("a cross-reference stream (not written here)");
        var objs = new SortedDictionary<int, Obj>();
        int p = xref + 4;
        int trailerAt = t.IndexOf("trailer", p, StringComparison.Ordinal);
        var sub = t[p..trailerAt].Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        int i = 0;
        while (i < sub.Count)
        {
            var hdr = sub[i].Split(' ');
            // Each subsection starts with a "first count" line, followed by count entry lines
            // "offset generation n|f".
            int start = int.Parse(hdr[0], CultureInfo.InvariantCulture), count = int.Parse(hdr[1], CultureInfo.InvariantCulture);
            for (int k = 0; k < count; k++)
            {
                var e = sub[i + 1 + k].Split(' ');
                // Free entries are skipped and their numbers stay absent from objs.
                if (e.Length < 3 || !e[2].StartsWith('n')) continue;
                int off = int.Parse(e[0], CultureInfo.InvariantCulture), num = start + k;
                // The body starts just past the first "obj" at or after the recorded offset.
                int open = t.IndexOf("obj", off, StringComparison.Ordinal) + 3;
                int close = EndObj(t, open);
                objs[num] = new Obj { N = num, Body = t[open..close].Trim() };
            }
            i += 1 + count;
        }
        // Takes the catalog number from the trailer; with no /Root the empty match makes int.Parse
        // throw, which Compose reports.
        int root = int.Parse(Regex.Match(t[trailerAt..], @"/Root\s+(\d+)\s+\d+\s+R").Groups[1].Value, CultureInfo.InvariantCulture);
        return (objs, root);
    }

    /// <summary>
    /// Returns where the object's "endobj" begins. With a stream and a direct /Length it searches
    /// only after the stream data, so "endobj" bytes inside binary data are not mistaken for the
    /// end.
    /// </summary>
    private static int EndObj(string s, int from)
    {
        // endobj is only the object terminator when it comes BEFORE the stream data.
        int stream = IndexOutsideStrings(s, "stream", from), endobj = s.IndexOf("endobj", from, StringComparison.Ordinal);
        if (stream >= 0 && stream < endobj)
        {
            var m = Regex.Match(s[from..stream], @"/Length\s+(\d+)(\s+\d+\s+R)?");
            // An indirect length (/Length 12 0 R) cannot be resolved here, so the first "endobj"
            // is used.
            if (m.Success && !m.Groups[2].Success)
            {
                int data = stream + 6;
                // The stream keyword may be followed by CRLF or LF; the data starts after that
                // end-of-line.
                if (s[data] == '\r') data++;
                if (s[data] == '\n') data++;
                int len = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                return s.IndexOf("endobj", data + len, StringComparison.Ordinal);
            }
        }
        return endobj;
    }

    /// <summary>Find word where it stands in actual syntax, not inside a (string) and not on the far
    /// side of an "endobj". Strings nest with parentheses and may escape with '\'.</summary>
    private static int IndexOutsideStrings(string s, string word, int from)
    {
        // depth counts open parentheses of a literal string. A backslash skips the next char, so
        // "\)" does not close the string.
        int depth = 0;
        for (int i = from; i < s.Length - word.Length; i++)
        {
            char c = s[i];
            if (depth > 0)
            {
                if (c == '\\') i++;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
            }
            else if (c == '(') depth = 1;
            else
            {
                // Reaching "endobj" outside a string means the word is not in this object, so -1
                // stops the search at the object boundary.
                if (c == 'e' && string.CompareOrdinal(s, i, "endobj", 0, 6) == 0) return -1;
                if (c == word[0] && string.CompareOrdinal(s, i, word, 0, word.Length) == 0) return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Printable ASCII without parentheses or backslash is written as a literal string; anything
    /// else becomes UTF-16BE hex with a FEFF mark, so "Café" gives &lt;FEFF00430061006600E9&gt;.
    /// </summary>
    private static string Text(string v)
    {
        if (v.All(c => c < 128 && c >= 32 && c != '(' && c != ')' && c != '\\'))
            return "(" + v + ")";
        return "<FEFF" + string.Concat(Encoding.BigEndianUnicode.GetBytes(v).Select(b => b.ToString("X2"))) + ">";
    }

    // A URI is ASCII: bytes past it are %-escaped as UTF-8, and (, ) and \ are escaped in the string.
    private static string UriText(string v) => "(" + string.Concat(Encoding.UTF8.GetBytes(v).Select(b =>
        b >= 128 || b < 32 ? "%" + b.ToString("X2") : b is (byte)'(' or (byte)')' or (byte)'\\' ? "\\" + (char)b : ((char)b).ToString())) + ")";

    /// <summary>Page object numbers in document order from the catalog's page tree.</summary>
    private static List<int> PageList(SortedDictionary<int, Obj> objs, int root)
    {
        // Walks /Kids depth-first, so leaf pages come out in document order; trees nested deeper
        // than 30 levels are cut off there.
        var pages = new List<int>();
        void Walk(int n, int depth)
        {
            if (depth > 30 || !objs.TryGetValue(n, out var o)) return;
            // \b(?!s) accepts /Page but not /Pages, so only leaves are collected and intermediate
            // nodes are walked.
            if (Regex.IsMatch(o.Body, @"/Type\s*/Page\b(?!s)")) { pages.Add(n); return; }
            var kids = Regex.Match(o.Body, @"/Kids\s*\[([^\]]*)\]").Groups[1].Value;
            foreach (Match km in Regex.Matches(kids, @"(\d+)\s+\d+\s+R"))
                Walk(int.Parse(km.Groups[1].Value, CultureInfo.InvariantCulture), depth + 1);
        }
        // A catalog without a /Pages reference yields an empty list, and Finish then adds no links
        // or outline entries.
        var rm = Regex.Match(objs[root].Body, @"/Pages\s+(\d+)\s+\d+\s+R");
        if (rm.Success) Walk(int.Parse(rm.Groups[1].Value, CultureInfo.InvariantCulture), 0);
        return pages;
    }

    /// <summary>
    /// Inserts the entry before the last "&gt;&gt;", which for a plain dictionary body is its own
    /// closing; a body with no "&gt;&gt;" is returned unchanged.
    /// </summary>
    private static string AddKey(string dict, string add)
    {
        int at = dict.LastIndexOf(">>", StringComparison.Ordinal);
        return at >= 0 ? dict[..at] + " " + add + " " + dict[at..] : dict;
    }

    /// <summary>
    /// The string value of key k, or "" when it is missing or not a string.
    /// </summary>
    private static string S(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static byte[] Finish(byte[] pdf, JsonElement o, List<List<(double[] R, string? Url, int Page)>> links)
    {
        (var objs, int root) = Parse(pdf);
        // New objects take numbers above the highest parsed one; Add stores the body and returns
        // its number.
        int next = objs.Keys.Max() + 1;
        int Add(string body) { objs[next] = new Obj { N = next, Body = body }; return next++; }
        var pages = PageList(objs, root);
        // Links are matched to pages by position: the i-th JSON page's links go to the i-th leaf
        // of the page tree.
        for (int pi = 0; pi < pages.Count && pi < links.Count; pi++)
        {
            var refs = new List<int>();
            foreach (var l in links[pi])
            {
                var (x, y, w, h) = (l.R[0], l.R[1], l.R[2], l.R[3]);
                // x, y, w, h become the PDF rectangle corners (x, y) and (x+w, y+h); for example
                // 10, 20, 30, 40 gives [10 20 40 60].
                string rect = $"/Rect [{N(x)} {N(y)} {N(x + w)} {N(y + h)}]";
                if (l.Url != null)
                    refs.Add(Add($"<< /Type /Annot /Subtype /Link {rect} /Border [0 0 0] /A << /S /URI /URI {UriText(l.Url)} >> >>"));
                else if (l.Page >= 1 && l.Page <= pages.Count)
                    refs.Add(Add($"<< /Type /Annot /Subtype /Link {rect} /Border [0 0 0] /Dest [{pages[l.Page - 1]} 0 R /Fit] >>"));
            }
            var more = string.Join(" ", refs.Select(x => x + " 0 R"));
            // A page with no /Annots gets a new direct array holding the link references.
            if (refs.Count > 0 && !objs[pages[pi]].Body.Contains("/Annots"))
                objs[pages[pi]].Body = AddKey(objs[pages[pi]].Body, "/Annots [" + more + "]");
            // A page taken over from the source may have annotations already: the links join its
            // array, whether the page holds it or points to it.
            else if (refs.Count > 0 && Regex.Match(objs[pages[pi]].Body, @"/Annots\s*(?:(\d+)\s+\d+\s+R|\[)") is { Success: true } am
                && (am.Groups[1].Success ? objs.GetValueOrDefault(int.Parse(am.Groups[1].Value, CultureInfo.InvariantCulture)) : objs[pages[pi]]) is { } into)
                into.Body = into.Body.Insert(am.Groups[1].Success ? into.Body.IndexOf('[') + 1 : am.Index + am.Length, more + " ");
        }
        if (o.TryGetProperty("outline", out var ol) && ol.ValueKind == JsonValueKind.Array && ol.GetArrayLength() > 0)
        {
            // Outline entries form a flat list; titles default to "", and entries whose page is
            // outside 1..page count are dropped.
            var items = ol.EnumerateArray().Select(b => (Title: S(b, "title"), Page: b.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0))
                .Where(b => b.Page >= 1 && b.Page <= pages.Count).ToList();
            if (items.Count > 0)
            {
                // Numbers are reserved consecutively: the Outlines dictionary first, then one per
                // item, so each item can refer to its neighbours before all of them are stored.
                int outlines = next++;
                var ks = items.Select(_ => next++).ToList();
                for (int i = 0; i < items.Count; i++)
                {
                    // Every item points to its parent and to a /Fit destination on its page; /Prev
                    // and /Next are left out at the two ends of the chain.
                    string body = $"<< /Title {Text(items[i].Title)} /Parent {outlines} 0 R /Dest [{pages[items[i].Page - 1]} 0 R /Fit]" +
                        (i > 0 ? $" /Prev {ks[i - 1]} 0 R" : "") + (i + 1 < ks.Count ? $" /Next {ks[i + 1]} 0 R" : "") + " >>";
                    objs[ks[i]] = new Obj { N = ks[i], Body = body };
                }
                objs[outlines] = new Obj { N = outlines, Body = $"<< /Type /Outlines /First {ks[0]} 0 R /Last {ks[^1]} 0 R /Count {ks.Count} >>" };
                // Any earlier /Outlines reference is removed from the catalog before the new one
                // is added, so the key appears only once.
                objs[root].Body = Regex.Replace(objs[root].Body, @"/Outlines\s+\d+\s+\d+\s+R", "");
                objs[root].Body = AddKey(objs[root].Body, $"/Outlines {outlines} 0 R");
            }
        }
        int info = -1;
        // Only a literal JSON true for "noinfo" leaves out the Info dictionary.
        if (!o.TryGetProperty("noinfo", out var noinfo) || noinfo.ValueKind != JsonValueKind.True)
        {
            var sb = new StringBuilder("<< /Creator (KBVECTOR) /Producer (KBVECTOR for Windows)");
            foreach ((string k, string name) in new[] { ("title", "Title"), ("author", "Author"), ("subject", "Subject"), ("keywords", "Keywords") })
            {
                string v = S(o, k);
                if (v.Length > 0) sb.Append($" /{name} {Text(v)}");
            }
            // The creation time is taken in UTC at write time and written with a trailing Z.
            sb.Append($" /CreationDate (D:{DateTime.UtcNow:yyyyMMddHHmmss}Z) >>");
            info = Add(sb.ToString());
        }

        string user = S(o, "user"), owner = S(o, "owner");
        // Sixteen random bytes serve as both halves of the trailer /ID and as an input to the
        // encryption keys, so both must use this same value.
        byte[] id = RandomNumberGenerator.GetBytes(16);
        string? encDict = null;
        // Encryption is switched on by either password; with only a user password, the owner key
        // is derived from the user password.
        if (user.Length > 0 || owner.Length > 0)
        {
            bool hasOwner = owner.Length > 0;
            // Without an owner password printing and copying stay allowed.
            bool canPrint = !hasOwner || !o.TryGetProperty("print", out var pr) || pr.ValueKind != JsonValueKind.False;
            bool canCopy = !hasOwner || !o.TryGetProperty("copy", out var cp) || cp.ValueKind != JsonValueKind.False;
            // Traced: with no owner password, P is -3904 | 0xF3C = -4; with an owner password and
            // both print and copy allowed, it is -3904 | 0xA14 = -1324.
            int P = -3904 | (hasOwner ? 0x200 | (canPrint ? 0x804 : 0) | (canCopy ? 0x10 : 0) : 0xF3C);
            (byte[] oVal, byte[] uVal, byte[] key) = Rc4Keys(user, owner.Length > 0 ? owner : user, P, id);
            // All objects, including the links, outline and Info just added, are encrypted before
            // the Encrypt dictionary exists, so that dictionary is written in the clear.
            foreach (var oo in objs.Values) oo.Body = EncryptObj(oo.Body, oo.N, key);
            encDict = $"<< /Filter /Standard /V 2 /R 3 /Length 128 /P {P} /O <{Hex(oVal)}> /U <{Hex(uVal)}> >>";
        }
        int encObj = encDict == null ? -1 : Add(encDict);

        using var outS = new MemoryStream();
        void W(string t) => outS.Write(L1.GetBytes(t));
        // The second header line holds non-ASCII characters that Latin-1 writes as single high
        // bytes.
        W("%PDF-1.7\n%âãÏÓ\n");
        // Object numbers missing from objs keep offset 0 and are written as free entries in the
        // table below.
        int size = objs.Keys.Max() + 1;
        var offs = new long[size];
        foreach (var obj in objs.Values)
        {
            offs[obj.N] = outS.Position;
            W($"{obj.N} 0 obj\n");
            W(obj.Body);
            W("\nendobj\n");
        }
        long xrefOff = outS.Position;
        // One subsection from 0. Each entry is a 10-digit offset, a 5-digit generation and a type,
        // ending in space and newline, so every entry is 20 bytes.
        W($"xref\n0 {size}\n0000000000 65535 f \n");
        for (int i = 1; i < size; i++)
            W(offs[i] > 0 ? $"{offs[i]:D10} 00000 n \n" : "0000000000 00000 f \n");
        W($"trailer\n<< /Size {size} /Root {root} 0 R" + (info > 0 ? $" /Info {info} 0 R" : "") +
            (encObj > 0 ? $" /Encrypt {encObj} 0 R" : "") + $" /ID [<{Hex(id)}> <{Hex(id)}>] >>\nstartxref\n{xrefOff}\n%%EOF\n");
        return outS.ToArray();
    }

    /// <summary>
    /// Rounds to three decimals with invariant formatting: 12.34567 gives "12.346" and 5.0 gives
    /// "5".
    /// </summary>
    private static string N(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

    private static string Hex(byte[] b) => string.Concat(b.Select(x => x.ToString("X2")));

    /// <summary>
    /// Always returns 32 bytes: the password's Latin-1 bytes, cut at 32, followed by as much of Pad
    /// as fits. "abc" gives 3 bytes followed by Pad's first 29.
    /// </summary>
    private static byte[] Padded(string pw)
    {
        byte[] b = new byte[32], p = L1.GetBytes(pw);
        int n = Math.Min(32, p.Length);
        Array.Copy(p, b, n);
        Array.Copy(Pad, 0, b, n, 32 - n);
        return b;
    }

    /// <summary>
    /// Plain RC4: a key schedule over the 256-byte state, then a keystream XORed onto data. The
    /// same call both encrypts and decrypts, and the output length equals the input length.
    /// </summary>
    private static byte[] Rc4(byte[] key, byte[] data)
    {
        byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
        }
        var c = new byte[data.Length];
        for (int i = 0, j = 0, k = 0; i < data.Length; i++)
        {
            j = (j + 1) & 255;
            k = (k + s[j]) & 255;
            (s[j], s[k]) = (s[k], s[j]);
            c[i] = (byte)(data[i] ^ s[(s[j] + s[k]) & 255]);
        }
        return c;
    }

    /// <summary>R3/V2 keys: O value, U value and the 128 bit file key (Algorithm 3.2 to 3.5).</summary>
    private static (byte[] O, byte[] U, byte[] Key) Rc4Keys(string user, string owner, int P, byte[] id)
    {
        // The padded owner password is hashed, then rehashed 50 times; its first 16 bytes key the
        // 20 RC4 passes that turn the padded user password into O.
        byte[] k = MD5.HashData(Padded(owner));
        for (int i = 0; i < 50; i++) k = MD5.HashData(k);
        byte[] arc = k[..16];
        byte[] O = Rc4(arc, Padded(user));
        for (int i = 1; i <= 19; i++)
            O = Rc4(arc.Select(b => (byte)(b ^ i)).ToArray(), O);
        var seed = new List<byte>(Padded(user));
        seed.AddRange(O);
        // BitConverter writes P in the machine's byte order, so the hash depends on it.
        seed.AddRange(BitConverter.GetBytes(P));
        seed.AddRange(id);
        byte[] key = MD5.HashData(seed.ToArray());
        // Each of the 50 rounds hashes only the first 16 bytes of the previous digest.
        for (int i = 0; i < 50; i++) key = MD5.HashData(key[..16]);
        key = key[..16];
        // U is the hash of Pad and the file ID, run through 20 RC4 passes keyed from the file key,
        // then zero-filled to 32 bytes.
        byte[] U = MD5.HashData(Pad.Concat(id).ToArray());
        U = Rc4(key, U);
        for (int i = 1; i <= 19; i++)
            U = Rc4(key.Select(b => (byte)(b ^ i)).ToArray(), U);
        byte[] u32 = new byte[32];
        Array.Copy(U, u32, 16);
        return (O, u32, key);
    }

    /// <summary>R3 object key: the file key followed by the three low bytes of the object number
    /// and a zero generation.</summary>
    private static byte[] ObjKey(byte[] key, int n)
        => MD5.HashData(key.Concat<byte>([(byte)n, (byte)(n >> 8), (byte)(n >> 16), 0, 0]).ToArray())[..Math.Min(16, key.Length + 5)];

    /// <summary>Encrypt the strings of one dictionary body and the stream behind a Length. File
    /// encryption is stream cipher RC4 per object; dictionaries, names and numbers stay clear.</summary>
    private static string EncryptObj(string body, int n, byte[] fileKey)
    {
        // Every object gets its own key derived from the file key and its object number; the
        // generation is always 0, matching how the objects are written.
        byte[] k = ObjKey(fileKey, n);
        var sb = new StringBuilder(body.Length + 64);
        int i = 0;
        while (i < body.Length)
        {
            char c = body[i];
            // A literal string is unescaped to raw bytes, encrypted, and written back as a hex
            // string, so the encrypted output never needs escaping.
            if (c == '(')
            {
                var inner = new List<byte>();
                int depth = 1;
                i++;
                while (i < body.Length && depth > 0)
                {
                    char d = body[i];
                    if (d == '\\' && i + 1 < body.Length)
                    {
                        char e = body[i + 1];
                        i += 2;
                        switch (e)
                        {
                            case 'n': inner.Add(10); break;
                            case 'r': inner.Add(13); break;
                            case 't': inner.Add(9); break;
                            case 'b': inner.Add(8); break;
                            case 'f': inner.Add(12); break;
                            // A backslash before a line break continues the string and adds no
                            // byte.
                            case '\n': continue;
                            case '\r': if (i < body.Length && body[i] == '\n') i++; continue;
                            default:
                                if (e is >= '0' and <= '7')
                                {
                                    int o = e - '0';
                                    // Up to three octal digits are read, so \101 adds 65 and \7
                                    // adds 7.
                                    for (int q = 1; q < 3 && i < body.Length && body[i] is >= '0' and <= '7'; q++, i++)
                                        o = o * 8 + (body[i] - '0');
                                    inner.Add((byte)o);
                                }
                                else inner.Add((byte)e);
                                continue;
                        }
                        continue;
                    }
                    if (d == '(') depth++;
                    else if (d == ')') { depth--; if (depth == 0) { i++; break; } }
                    inner.Add((byte)d);
                    i++;
                }
                sb.Append('<').Append(Hex(Rc4(k, inner.ToArray()))).Append('>');
            }
            else if (c == '<' && i + 1 < body.Length && body[i + 1] != '<')
            {
                int e = body.IndexOf('>', i);
                string hex = new(body[(i + 1)..e].Where(Uri.IsHexDigit).ToArray());
                // An odd digit count gets a trailing 0, so <ABC> is treated as the bytes AB C0.
                if (hex.Length % 2 == 1) hex += "0";
                sb.Append('<').Append(Hex(Rc4(k, Convert.FromHexString(hex)))).Append('>');
                i = e + 1;
            }
            else if (c == '<') { sb.Append("<<"); i += 2; }
            else if (c == 's' && string.CompareOrdinal(body, i, "stream", 0, 6) == 0 && (i == 0 || !char.IsLetter(body[i - 1])))
            {
                int data = i + 6;
                if (data < body.Length && body[data] == '\r') data++;
                if (data < body.Length && body[data] == '\n') data++;
                int end = body.LastIndexOf("endstream", StringComparison.Ordinal);
                // Only a direct /Length is honoured; otherwise the data runs to endstream.
                var lm = Regex.Match(body[..i], @"/Length\s+(\d+)(?!\s+\d+\s+R)");
                // With no direct /Length, the data runs to the last "endstream"; either way, it
                // never runs past that point.
                int len = lm.Success ? int.Parse(lm.Groups[1].Value, CultureInfo.InvariantCulture) : end - data;
                len = Math.Min(len, Math.Max(0, end - data));
                byte[] chunk = L1.GetBytes(body.Substring(data, len));
                // RC4 keeps the length, so /Length stays valid. Everything after the data is
                // copied as it stands, and the loop ends here so the stream's tail is not scanned
                // again.
                sb.Append(body, i, data - i).Append(L1.GetString(Rc4(k, chunk))).Append(body, data + len, body.Length - (data + len));
                break;
            }
            else { sb.Append(c); i++; }
        }
        return sb.ToString();
    }
}
