/*
 * Converts PDF bytes, through the pdfium native library, into one SVG per page plus a shared set
 * of pictures stored once per distinct content. It also offers whole-page raster renders, plain
 * text, page sizes, a page summary and cached thumbnails. For each page, Convert collects the
 * top-level objects and runs Patterns first, which pre-renders paths and measures text whose
 * painted colour differs from the stated fill. Walk then writes paths, images, shadings and clip
 * groups, leaving a marker wherever a text object sits, and Lines rebuilds text lines character by
 * character and swaps them in at those markers. Convert, Render, Text, Peek and PagePoints hold
 * the Gate lock while a document is open, and a Doc owns the unmanaged copy of the input for that
 * time.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DraveNor;

/// <summary>
///     A PDF becomes what it is printed as: each page’s drawn shapes as one SVG (paths, text,
///     images, clips), the text kept as real text, each image as one picture.
/// </summary>
internal static class Pdf
{
    /// <summary>
    /// Init skips the native initialisation call once this is set; every Doc constructor goes
    /// through Init before loading.
    /// </summary>
    private static bool _ready;
    /// <summary>
    /// Lock held by the conversion, render, text, peek and page-size entry points for as long as
    /// they have a document open; being internal, it is reachable from the rest of the assembly.
    /// </summary>
    internal static readonly object Gate = new();
    /// <summary>
    /// Library name shared by every import below and matched by the resolver in the static
    /// constructor.
    /// </summary>
    private const string Dll = "pdfium";
    /// <summary>
    /// Maps a random token handed out by Peek to the file path it was made for, so Thumb and
    /// PickFile can find the file from the token alone; no code here removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Picks = new();
    /// <summary>
    /// Rendered thumbnail bytes keyed by file path, last write time ticks, page number and pixel
    /// size; Thumb empties the whole cache once it holds more than 400 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> Thumbs = new();

    [DllImport(Dll, EntryPoint = "FPDF_InitLibrary")]
    private static extern void FPDF_InitLibrary();

    [DllImport(Dll, EntryPoint = "FPDF_LoadMemDocument", CharSet = CharSet.Ansi)]
    private static extern nint FPDF_LoadMemDocument(nint data, int size, string? password);

    [DllImport(Dll, EntryPoint = "FPDF_CloseDocument")]
    private static extern void FPDF_CloseDocument(nint doc);

    [DllImport(Dll, EntryPoint = "FPDF_GetPageCount")]
    private static extern int FPDF_GetPageCount(nint doc);

    [DllImport(Dll, EntryPoint = "FPDF_LoadPage")]
    private static extern nint FPDF_LoadPage(nint doc, int index);

    [DllImport(Dll, EntryPoint = "FPDF_ClosePage")]
    private static extern void FPDF_ClosePage(nint page);

    [DllImport(Dll, EntryPoint = "FPDFPage_GetRotation")]
    private static extern int FPDFPage_GetRotation(nint page);

    [DllImport(Dll, EntryPoint = "FPDFPage_GetCropBox")]
    private static extern int FPDFPage_GetCropBox(nint page, out float l, out float b, out float r, out float t);

    [DllImport(Dll, EntryPoint = "FPDFPage_GetMediaBox")]
    private static extern int FPDFPage_GetMediaBox(nint page, out float l, out float b, out float r, out float t);

    [DllImport(Dll, EntryPoint = "FPDFPage_CountObjects")]
    private static extern int FPDFPage_CountObjects(nint page);

    [DllImport(Dll, EntryPoint = "FPDFPage_GetObject")]
    private static extern nint FPDFPage_GetObject(nint page, int index);

    [DllImport(Dll, EntryPoint = "FPDFPageObj_GetType")]
    private static extern int FPDFPageObj_GetType(nint obj);

    /// <summary>
    /// GetMatrix and SetMatrix are paired in Walk to give an image object a temporary pixel-sized
    /// matrix while its rendered bitmap is read, then restore the original.
    /// </summary>
    [DllImport(Dll, EntryPoint = "FPDFPageObj_GetMatrix")]
    private static extern int FPDFPageObj_GetMatrix(nint obj, out M m);

    [DllImport(Dll, EntryPoint = "FPDFPageObj_SetMatrix")]
    private static extern int FPDFPageObj_SetMatrix(nint obj, ref M m);

    [DllImport(Dll, EntryPoint = "FPDFPageObj_GetBounds")]
    private static extern int FPDFPageObj_GetBounds(nint obj, out float l, out float b, out float r, out float t);

    [DllImport(Dll, EntryPoint = "FPDFPageObj_GetFillColor")]
    private static extern int FPDFPageObj_GetFillColor(nint obj, out uint r, out uint g, out uint b, out uint a);

    [DllImport(Dll, EntryPoint = "FPDFPageObj_GetStrokeColor")]
    private static extern int FPDFPageObj_GetStrokeColor(nint obj, out uint r, out uint g, out uint b, out uint a);

    [DllImport(Dll, EntryPoint = "FPDFPageObj_GetStrokeWidth")]
    private static extern int FPDFPageObj_GetStrokeWidth(nint obj, out float w);

    [DllImport(Dll, EntryPoint = "FPDFPageObj_GetLineJoin")]
    private static extern int FPDFPageObj_GetLineJoin(nint obj);

    [DllImport(Dll, EntryPoint = "FPDFPageObj_GetLineCap")]
    private static extern int FPDFPageObj_GetLineCap(nint obj);

    [DllImport(Dll, EntryPoint = "FPDFPageObj_GetDashCount")]
    private static extern int FPDFPageObj_GetDashCount(nint obj);

    [DllImport(Dll, EntryPoint = "FPDFPageObj_GetDashArray")]
    private static extern int FPDFPageObj_GetDashArray(nint obj, [Out] float[] dash, nuint size);

    [DllImport(Dll, EntryPoint = "FPDFPath_CountSegments")]
    private static extern int FPDFPath_CountSegments(nint path);

    [DllImport(Dll, EntryPoint = "FPDFPath_GetPathSegment")]
    private static extern nint FPDFPath_GetPathSegment(nint path, int index);

    [DllImport(Dll, EntryPoint = "FPDFPath_GetDrawMode")]
    private static extern int FPDFPath_GetDrawMode(nint path, out int fillmode, out int stroke);

    [DllImport(Dll, EntryPoint = "FPDFPathSegment_GetPoint")]
    private static extern int FPDFPathSegment_GetPoint(nint seg, out float x, out float y);

    [DllImport(Dll, EntryPoint = "FPDFPathSegment_GetType")]
    private static extern int FPDFPathSegment_GetType(nint seg);

    [DllImport(Dll, EntryPoint = "FPDFPathSegment_GetClose")]
    private static extern int FPDFPathSegment_GetClose(nint seg);

    [DllImport(Dll, EntryPoint = "FPDFPageObj_GetClipPath")]
    private static extern nint FPDFPageObj_GetClipPath(nint obj);

    [DllImport(Dll, EntryPoint = "FPDFClipPath_CountPaths")]
    private static extern int FPDFClipPath_CountPaths(nint clip);

    [DllImport(Dll, EntryPoint = "FPDFClipPath_CountPathSegments")]
    private static extern int FPDFClipPath_CountPathSegments(nint clip, int path);

    [DllImport(Dll, EntryPoint = "FPDFClipPath_GetPathSegment")]
    private static extern nint FPDFClipPath_GetPathSegment(nint clip, int path, int seg);

    [DllImport(Dll, EntryPoint = "FPDFFormObj_CountObjects")]
    private static extern int FPDFFormObj_CountObjects(nint form);

    [DllImport(Dll, EntryPoint = "FPDFFormObj_GetObject")]
    private static extern nint FPDFFormObj_GetObject(nint form, uint index);

    [DllImport(Dll, EntryPoint = "FPDFText_LoadPage")]
    private static extern nint FPDFText_LoadPage(nint page);

    [DllImport(Dll, EntryPoint = "FPDFText_ClosePage")]
    private static extern void FPDFText_ClosePage(nint tp);

    [DllImport(Dll, EntryPoint = "FPDFTextObj_GetText")]
    private static extern uint FPDFTextObj_GetText(nint obj, nint textPage, [Out] byte[] buffer, uint length);

    [DllImport(Dll, EntryPoint = "FPDFTextObj_GetFontSize")]
    private static extern int FPDFTextObj_GetFontSize(nint obj, out float size);

    [DllImport(Dll, EntryPoint = "FPDFTextObj_GetTextRenderMode")]
    private static extern int FPDFTextObj_GetTextRenderMode(nint obj);

    [DllImport(Dll, EntryPoint = "FPDFTextObj_GetFont")]
    private static extern nint FPDFTextObj_GetFont(nint obj);

    [DllImport(Dll, EntryPoint = "FPDFFont_GetBaseFontName")]
    private static extern nuint FPDFFont_GetBaseFontName(nint font, [Out] byte[] buffer, nuint length);

    [DllImport(Dll, EntryPoint = "FPDFFont_GetFamilyName")]
    private static extern nuint FPDFFont_GetFamilyName(nint font, [Out] byte[] buffer, nuint length);

    [DllImport(Dll, EntryPoint = "FPDFFont_GetWeight")]
    private static extern int FPDFFont_GetWeight(nint font);

    [DllImport(Dll, EntryPoint = "FPDFFont_GetFlags")]
    private static extern int FPDFFont_GetFlags(nint font);

    [DllImport(Dll, EntryPoint = "FPDFImageObj_GetRenderedBitmap")]
    private static extern nint FPDFImageObj_GetRenderedBitmap(nint doc, nint page, nint img);

    [DllImport(Dll, EntryPoint = "FPDFImageObj_GetImagePixelSize")]
    private static extern int FPDFImageObj_GetImagePixelSize(nint img, out uint w, out uint h);

    [DllImport(Dll, EntryPoint = "FPDFBitmap_Create")]
    private static extern nint FPDFBitmap_Create(int w, int h, int alpha);

    [DllImport(Dll, EntryPoint = "FPDFBitmap_Destroy")]
    private static extern void FPDFBitmap_Destroy(nint bmp);

    [DllImport(Dll, EntryPoint = "FPDFBitmap_GetWidth")]
    private static extern int FPDFBitmap_GetWidth(nint bmp);

    [DllImport(Dll, EntryPoint = "FPDFBitmap_GetHeight")]
    private static extern int FPDFBitmap_GetHeight(nint bmp);

    [DllImport(Dll, EntryPoint = "FPDFBitmap_GetStride")]
    private static extern int FPDFBitmap_GetStride(nint bmp);

    [DllImport(Dll, EntryPoint = "FPDFBitmap_GetBuffer")]
    private static extern nint FPDFBitmap_GetBuffer(nint bmp);

    [DllImport(Dll, EntryPoint = "FPDFBitmap_GetFormat")]
    private static extern int FPDFBitmap_GetFormat(nint bmp);

    [DllImport(Dll, EntryPoint = "FPDFBitmap_FillRect")]
    private static extern int FPDFBitmap_FillRect(nint bmp, int l, int t, int w, int h, uint color);

    /// <summary>
    /// Renders the page through a matrix from the page space described at PageSpace into bitmap
    /// pixels, limited to a pixel clip rectangle; the last argument carries pdfium render flags.
    /// </summary>
    [DllImport(Dll, EntryPoint = "FPDF_RenderPageBitmapWithMatrix")]
    private static extern void FPDF_RenderPageBitmapWithMatrix(nint bmp, nint page, ref M m, ref RectF clip, int flags);

    /// <summary>
    /// Inactive objects are left out of page renders; Picture and Alone switch objects off with
    /// this so that only the objects they want end up in the bitmap.
    /// </summary>
    [DllImport(Dll, EntryPoint = "FPDFPageObj_SetIsActive")]
    private static extern int FPDFPageObj_SetIsActive(nint obj, int active);

    [DllImport(Dll, EntryPoint = "FPDFText_CountChars")]
    private static extern int FPDFText_CountChars(nint tp);

    [DllImport(Dll, EntryPoint = "FPDFText_GetUnicode")]
    private static extern uint FPDFText_GetUnicode(nint tp, int i);

    [DllImport(Dll, EntryPoint = "FPDFText_IsGenerated")]
    private static extern int FPDFText_IsGenerated(nint tp, int i);

    [DllImport(Dll, EntryPoint = "FPDFText_GetFontSize")]
    private static extern double FPDFText_GetFontSize(nint tp, int i);

    [DllImport(Dll, EntryPoint = "FPDFText_GetFontInfo")]
    private static extern uint FPDFText_GetFontInfo(nint tp, int i, [Out] byte[] buffer, uint length, out int flags);

    [DllImport(Dll, EntryPoint = "FPDFText_GetFontWeight")]
    private static extern int FPDFText_GetFontWeight(nint tp, int i);

    [DllImport(Dll, EntryPoint = "FPDFText_GetFillColor")]
    private static extern int FPDFText_GetFillColor(nint tp, int i, out uint r, out uint g, out uint b, out uint a);

    [DllImport(Dll, EntryPoint = "FPDFText_GetCharAngle")]
    private static extern float FPDFText_GetCharAngle(nint tp, int i);

    [DllImport(Dll, EntryPoint = "FPDFText_GetCharBox")]
    private static extern int FPDFText_GetCharBox(nint tp, int i, out double l, out double r, out double b, out double t);

    [DllImport(Dll, EntryPoint = "FPDFText_GetCharOrigin")]
    private static extern int FPDFText_GetCharOrigin(nint tp, int i, out double x, out double y);

    [DllImport(Dll, EntryPoint = "FPDFText_GetTextObject")]
    private static extern nint FPDFText_GetTextObject(nint tp, int i);

    [DllImport(Dll, EntryPoint = "FPDFText_GetMatrix")]
    private static extern int FPDFText_GetMatrix(nint tp, int i, out M m);

    /// <summary>
    /// Writes UTF-16 code units and returns a count that includes the terminating NUL, which Text
    /// drops.
    /// </summary>
    [DllImport(Dll, EntryPoint = "FPDFText_GetText")]
    private static extern int FPDFText_GetText(nint tp, int start, int count, [Out] ushort[] result);

    /// <summary>Brings the pdfium native library in without running a conversion.</summary>
    internal static void InitLib()
    {
        // Runs the same one-time native setup that a Doc performs before its first load.
        Init();
    }

    /// <summary>
    /// Affine matrix in pdfium's FS_MATRIX order, mapping (x, y) to (a x + c y + e, b x + d y + f);
    /// the double arrays used throughout this class keep the same six-number order.
    /// </summary>
    private struct M
    {
        public float a, b, c, d, e, f;
    }

    /// <summary>
    /// Field order matches pdfium's FS_RECTF; it is only used here as a clip rectangle in bitmap
    /// pixels, from 0, 0 to the bitmap's width and height.
    /// </summary>
    private struct RectF
    {
        public float left, top, right, bottom;
    }

    static Pdf()
    {
        // The resolver loads pdfium.dll from the application's base directory when that file
        // exists there; returning IntPtr.Zero, for other names or when the file is absent or fails
        // to load, hands the lookup back to the runtime's default search.
        NativeLibrary.SetDllImportResolver(typeof(Pdf).Assembly, (name, asm, path) =>
        {
            if (name != Dll) return IntPtr.Zero;
            var beside = Path.Combine(AppContext.BaseDirectory, "pdfium.dll");
            return File.Exists(beside) && NativeLibrary.TryLoad(beside, out var h) ? h : IntPtr.Zero;
        });
    }

    private static void Init()
    {
        if (_ready)
        {
            return;
        }

        FPDF_InitLibrary();
        _ready = true;
    }

    /// <summary>
    /// Scans the first 1024 bytes for the four-byte signature at any offset; an array shorter than
    /// four bytes yields false.
    /// </summary>
    public static bool IsPdf(byte[] d)
    {
        // %PDF- may be preceded by up to roughly 1KB of junk per the spec.
        var n = Math.Min(1024, d.Length);
        // The condition keeps all four compared bytes inside the scanned window, so a signature
        // that starts within the last three bytes of the window is not found.
        for (var i = 0; i + 3 < n; i++)
        {
            if (d[i] == 0x25 && d[i + 1] == 0x50 && d[i + 2] == 0x44 && d[i + 3] == 0x46)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>PNG where the page has transparency, JPEG where it doesn't and there is area enough for the smaller encode to matter.</summary>
    private static (byte[] Data, string Mime, int W, int H)? Encode(nint bmp, bool forcePng = false)
    {
        // A null handle or an empty or bufferless bitmap yields null; the caller keeps ownership
        // of the handle and destroys it in every case.
        if (bmp == IntPtr.Zero)
        {
            return null;
        }

        var w = FPDFBitmap_GetWidth(bmp);
        var h = FPDFBitmap_GetHeight(bmp);
        var st = FPDFBitmap_GetStride(bmp);
        var fmt = FPDFBitmap_GetFormat(bmp);
        var buf = FPDFBitmap_GetBuffer(bmp);
        if (w <= 0 || h <= 0 || buf == IntPtr.Zero)
        {
            return null;
        }

        // Each row is copied out on its own because the stride can be wider than the pixels it
        // holds; px is rebuilt tightly packed, four bytes per pixel in B, G, R, A order whatever
        // the source format.
        var row = new byte[st];
        var px = new byte[(long)w * h * 4];
        var alpha = false;
        for (var y = 0; y < h; y++)
        {
            Marshal.Copy(buf + (y * st), row, 0, st);
            for (var x = 0; x < w; x++)
            {
                byte r, g, b, a = 255;
                // Formats follow pdfium's bitmap format numbers: 1 gray, 2 BGR at three bytes per
                // pixel, 3 BGRx whose fourth byte is ignored, and anything else read as BGRA, so
                // only that last case can report transparency.
                switch (fmt)
                {
                    case 1:
                        var gray = row[x];
                        r = g = b = gray;
                        break;
                    case 2:
                        b = row[x * 3];
                        g = row[x * 3 + 1];
                        r = row[x * 3 + 2];
                        break;
                    case 3:
                        b = row[x * 4];
                        g = row[x * 4 + 1];
                        r = row[x * 4 + 2];
                        break;
                    default:
                        b = row[x * 4];
                        g = row[x * 4 + 1];
                        r = row[x * 4 + 2];
                        a = row[x * 4 + 3];
                        break;
                }

                // A single pixel below full alpha is enough to make the whole image PNG.
                if (a < 255)
                {
                    alpha = true;
                }

                var o = ((y * w) + x) * 4;
                px[o] = b;
                px[o + 1] = g;
                px[o + 2] = r;
                px[o + 3] = a;
            }
        }

        // JPEG is only attempted on Windows, through System.Drawing; anything with alpha, forced
        // PNG, or at most 160,000 pixels (400 by 400, say) stays PNG. Png is told the data is not
        // premultiplied, so alpha and colour pass through unchanged.
        if (alpha || forcePng || (long)w * h <= 160_000 || !OperatingSystem.IsWindows())
        {
            return (Png(px, w, h, false), "image/png", w, h);
        }

        // Format32bppArgb keeps bytes in B, G, R, A order in memory, the same as px, so whole rows
        // copy across directly; the loop steps by the locked bitmap's own stride.
        using var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        for (var y = 0; y < h; y++)
        {
            Marshal.Copy(px, y * w * 4, data.Scan0 + (y * data.Stride), w * 4);
        }

        bitmap.UnlockBits(data);
        // Finds the built-in JPEG encoder and saves at quality 90.
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
        using var ms = new MemoryStream();
        bitmap.Save(ms, codec, ep);
        return (ms.ToArray(), "image/jpeg", w, h);
    }

    /// <summary>
    /// Standard CRC-32 lookup table with the reflected polynomial that PNG chunk checksums use;
    /// entry n is n put through eight shift-and-xor rounds.
    /// </summary>
    private static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
        {
            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }

        return c;
    }).ToArray();

    /// <summary>
    /// Writes a complete PNG from tightly packed BGRA: 8-bit RGBA, a single IDAT chunk, filter type
    /// 0 on every row. With premultiplied set, partly transparent pixels are divided back by alpha;
    /// a premultiplied red of 64 at alpha 128 becomes 64 * 255 / 128 = 127.
    /// </summary>
    internal static byte[] Png(byte[] bgra, int w, int h, bool premultiplied = true)
    {
        // Each scanline starts with one filter byte ahead of its w * 4 sample bytes.
        var raw = new byte[((w * 4) + 1) * h];
        for (var y = 0; y < h; y++)
        {
            var ro = y * ((w * 4) + 1);
            raw[ro] = 0;
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                var o = ro + 1 + (x * 4);
                var aa = bgra[i + 3];
                var b = bgra[i];
                var g = bgra[i + 1];
                var r = bgra[i + 2];
                // Alpha 0 and 255 are left alone, since 0 would divide by zero and 255 needs no
                // change; Math.Min holds a channel larger than its alpha at 255.
                if (premultiplied && aa > 0 && aa < 255)
                {
                    r = (byte)Math.Min(255, r * 255 / aa);
                    g = (byte)Math.Min(255, g * 255 / aa);
                    b = (byte)Math.Min(255, b * 255 / aa);
                }

                raw[o] = r;
                raw[o + 1] = g;
                raw[o + 2] = b;
                raw[o + 3] = aa;
            }
        }

        var ms = new MemoryStream();
        // Writes length, type, data and CRC. PNG integers are big-endian, while BitConverter gives
        // the machine's byte order, little-endian on common platforms, so the bytes are reversed;
        // the CRC covers the type and data but not the length.
        void Chunk(string type, byte[] data)
        {
            var len = BitConverter.GetBytes(data.Length);
            Array.Reverse(len);
            ms.Write(len);
            var t = Encoding.ASCII.GetBytes(type);
            ms.Write(t);
            ms.Write(data);
            // PNG's CRC-32 starts from all ones and is inverted at the end.
            var crc = uint.MaxValue;
            foreach (var b in t.Concat(data))
            {
                crc = Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }

            var c = BitConverter.GetBytes(crc ^ uint.MaxValue);
            Array.Reverse(c);
            ms.Write(c);
        }

        // The fixed eight-byte PNG signature.
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        var wb = BitConverter.GetBytes(w);
        Array.Reverse(wb);
        Array.Copy(wb, 0, ihdr, 0, 4);
        var hb = BitConverter.GetBytes(h);
        Array.Reverse(hb);
        Array.Copy(hb, 0, ihdr, 4, 4);
        // Bit depth 8 and colour type 6, truecolour with alpha; the last three header bytes stay 0
        // for deflate compression, adaptive filtering and no interlacing.
        ihdr[8] = 8;
        ihdr[9] = 6;
        Chunk("IHDR", ihdr);
        using (var z = new MemoryStream())
        {
            // The zlib stream has to be disposed before z is read so its trailer is flushed;
            // leaveOpen keeps z usable after that.
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true))
            {
                zs.Write(raw);
            }

            Chunk("IDAT", z.ToArray());
        }

        Chunk("IEND", []);
        return ms.ToArray();
    }

    /// <summary>
    /// Composes two affine matrices so the result applies p first and q second, which is why Walk
    /// writes Mul(mine, parent) to place an object inside its parent's space. Translating by (10,
    /// 0) and then scaling by 2 gives e = 10 * 2 = 20.
    /// </summary>
    private static double[] Mul(double[] p, double[] q)
    {
        return
        [
            (p[0] * q[0]) + (p[1] * q[2]),
            (p[0] * q[1]) + (p[1] * q[3]),
            (p[2] * q[0]) + (p[3] * q[2]),
            (p[2] * q[1]) + (p[3] * q[3]),
            (p[4] * q[0]) + (p[5] * q[2]) + q[4],
            (p[4] * q[1]) + (p[5] * q[3]) + q[5]
        ];
    }

    private static double[] Of(M m)
    {
        return [m.a, m.b, m.c, m.d, m.e, m.f];
    }

    /// <summary>
    /// Formats a number for SVG with at most three decimals in invariant culture, dropping the
    /// fraction when the rounded value is whole: 2.0004 gives 2 and 1.23456 gives 1.235.
    /// </summary>
    private static string N(double v)
    {
        var r = Math.Round(v, 3);
        return r == Math.Round(r)
            ? ((long)r).ToString(CultureInfo.InvariantCulture)
            : r.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static string Mat(double[] m)
    {
        return $"matrix({N(m[0])} {N(m[1])} {N(m[2])} {N(m[3])} {N(m[4])} {N(m[5])})";
    }

    /// <summary>
    /// Writes lower-case #rrggbb; channel values are expected in 0 to 255 so that each prints as
    /// two digits.
    /// </summary>
    private static string Hex(uint r, uint g, uint b)
    {
        return $"#{r:x2}{g:x2}{b:x2}";
    }

    /// <summary>
    /// Output serves both text content and double-quoted attributes; &amp; is replaced first so the
    /// entities added after it are not escaped a second time.
    /// </summary>
    private static string Esc(string s)
    {
        // XML cannot hold control chars, so a line written as text when no picture could be made of
        // it, or a font name, leaves them out.
        return new string(s.Where(ch => ch >= ' ' || ch == '\t').ToArray()).Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
    }

    // The page space is what FPDF_RenderPageBitmapWithMatrix draws into: CropBox
    // (else MediaBox) put through a matrix that flips y and applies /Rotate.
    private static (double[] M, double W, double H) PageSpace(nint page)
    {
        // When no crop box can be read, the media box is used instead.
        if (FPDFPage_GetCropBox(page, out var l, out var b, out var r, out var t) == 0)
        {
            _ = FPDFPage_GetMediaBox(page, out l, out b, out r, out t);
        }

        // Box corners may come in either order; the swaps make both w0 and h0 non-negative.
        if (r < l)
        {
            (l, r) = (r, l);
        }

        if (t < b)
        {
            (b, t) = (t, b);
        }

        var w0 = r - l;
        var h0 = t - b;
        // Rotation is pdfium's count of quarter turns. Each matrix maps PDF points into a
        // top-left-origin space: for no rotation and a 612 by 792 box at the origin, (0, 792) maps
        // to (0, 0) and (612, 0) to (612, 792). Turn 1 maps (x, y) to (y - b, x - l), and turns 1
        // and 3 swap the returned width and height.
        return FPDFPage_GetRotation(page) switch
        {
            1 => (new double[] { 0, 1, 1, 0, -b, -l }, h0, w0),
            2 => (new double[] { -1, 0, 0, 1, r, -b }, w0, h0),
            3 => (new double[] { 0, -1, -1, 0, t, r }, h0, w0),
            _ => (new double[] { 1, 0, 0, -1, -l, t }, w0, h0)
        };
    }

    /// <summary>
    /// Turns a run of pdfium path segments into SVG path data in the segments' own coordinates,
    /// leaving placement to the caller's transform attribute; seg supplies the handle for index i,
    /// so page paths and clip paths share this code. Segments whose handle or point cannot be read
    /// are passed over.
    /// </summary>
    private static string PathData(nint path, Func<int, nint> seg, int n)
    {
        var d = new StringBuilder();
        var cubic = new List<(float x, float y)>();
        for (var i = 0; i < n; i++)
        {
            var s = seg(i);
            if (s == IntPtr.Zero || FPDFPathSegment_GetPoint(s, out var x, out var y) == 0)
            {
                continue;
            }

            switch (FPDFPathSegment_GetType(s))
            {
                case 2: // move
                    d.Append('M').Append(N(x)).Append(' ').Append(N(y));
                    break;
                case 0: // line
                    d.Append('L').Append(N(x)).Append(' ').Append(N(y));
                    break;
                case 1: // bezier: pdfium yields each control+end separately
                    // Bezier points are buffered until three have arrived, then written as one C
                    // command: two control points and the end point.
                    cubic.Add((x, y));
                    if (cubic.Count == 3)
                    {
                        d.Append('C').Append(string.Join(' ',
                            cubic.Select(p => N(p.x) + " " + N(p.y))));
                        cubic.Clear();
                    }

                    break;
            }

            // A close flag on a segment of any type adds Z after that segment's own command.
            if (FPDFPathSegment_GetClose(s) != 0)
            {
                d.Append('Z');
            }
        }

        return d.ToString();
    }

    /// <summary>
    /// Wraps an object in one nested clip group per clip path: each path becomes a clipPath in the
    /// page's defs, with the given space matrix as its transform, and the matching closing tags are
    /// returned for the caller to put after the object. Ids come from the page's ClipN counter, so
    /// they stay unique within one page's SVG.
    /// </summary>
    private static (string open, string close) Clip(Page p, nint obj, double[] space)
    {
        var clip = FPDFPageObj_GetClipPath(obj);
        if (clip == IntPtr.Zero)
        {
            return ("", "");
        }

        var paths = FPDFClipPath_CountPaths(clip);
        var open = new StringBuilder();
        var close = new StringBuilder();
        for (var i = 0; i < paths; i++)
        {
            var n = FPDFClipPath_CountPathSegments(clip, i);
            if (n <= 0)
            {
                continue;
            }

            var cd = PathData(IntPtr.Zero, s => FPDFClipPath_GetPathSegment(clip, i, s), n);
            if (cd.Length == 0)
            {
                continue;
            }

            // A clip that covers the whole page changes nothing - drop it.
            var nums = Regex.Matches(cd, @"-?[\d.]+").Select(m =>
                    double.Parse(m.Value, CultureInfo.InvariantCulture))
                .ToList();
            // Only simple shapes are tested, at most six segments and at least four points;
            // numbers are read back out of the path text as x, y pairs and mapped into page space,
            // so on a 612 by 792 page a rectangle reaching within half a unit of every edge is
            // skipped.
            if (n <= 6 && nums.Count >= 8)
            {
                var xs = new List<double>();
                var ys = new List<double>();
                for (var k = 0; k + 1 < nums.Count; k += 2)
                {
                    xs.Add((nums[k] * space[0]) + (nums[k + 1] * space[2]) + space[4]);
                    ys.Add((nums[k] * space[1]) + (nums[k + 1] * space[3]) + space[5]);
                }

                if (xs.Min() <= 0.5 && ys.Min() <= 0.5 && xs.Max() >= p.W - 0.5 && ys.Max() >= p.H - 0.5)
                {
                    continue;
                }
            }

            var id = "kc" + ++p.ClipN;
            p.Defs.Append($"<clipPath id=\"{id}\"><path d=\"{cd}\" transform=\"{Mat(space)}\"/></clipPath>");
            open.Append($"<g clip-path=\"url(#{id})\">");
            close.Append("</g>");
            p.Clips++;
        }

        return (open.ToString(), close.ToString());
    }

    /// <summary>
    /// Emits SVG for one page object; forms recurse into their children with the form's matrix
    /// composed onto parent, and recursion stops below depth 12. Each branch writes its own clip
    /// group around what it outputs.
    /// </summary>
    private static void Walk(Page p, nint obj, double[] parent, int depth)
    {
        if (depth > 12)
        {
            return;
        }

        var t = FPDFPageObj_GetType(obj);
        _ = FPDFPageObj_GetMatrix(obj, out var mm);
        var mine = Of(mm);
        switch (t)
        {
            case 5: // FPDF_PAGEOBJ_FORM
                // Only top-level forms are checked; when the picture cannot be made, the walk
                // falls through and handles the children one by one. After a successful picture,
                // Consume marks the form's text objects.
                if (depth == 0 && NeedsPicture(obj))
                {
                    var svg = Picture(p, [obj]);
                    if (svg is not null)
                    {
                        var (picOpen, picClose) = Clip(p, obj, parent);
                        p.Out.Append(picOpen).Append(svg).Append(picClose);
                        Consume(p, obj, 0);
                        p.Rough++;
                        break;
                    }
                }

                // Children are placed in the form's composed space, while the form's own clip
                // stays in the parent space it was drawn in.
                var space = Mul(mine, parent);
                var n = FPDFFormObj_CountObjects(obj);
                var (open, close) = Clip(p, obj, parent);
                p.Out.Append(open);
                for (var i = 0; i < n; i++)
                {
                    var child = FPDFFormObj_GetObject(obj, (uint)i);
                    if (child != IntPtr.Zero)
                    {
                        Walk(p, child, space, depth + 1);
                    }
                }

                p.Out.Append(close);
                break;

            case 2: // FPDF_PAGEOBJ_PATH
                // Paths that Patterns already rendered are written as that picture instead of
                // vector data. The picture was made at sx pixels per unit with its top-left corner
                // at x, y in page space, so scaling by 1 / sx and translating there puts it back;
                // parent is not applied because x and y are already in page space.
                if (p.Painted.TryGetValue(obj, out var picked))
                {
                    var r = p.Jar.Add(picked.Data, picked.Mime, picked.W, picked.H);
                    var (po, pc) = Clip(p, obj, parent);
                    p.Out.Append(po)
                        .Append("<image data-pic=\"").Append(r).Append("\" width=\"")
                        .Append(picked.W).Append("\" height=\"").Append(picked.H).Append("\" transform=\"")
                        .Append(Mat([
                            1d / picked.sx, 0, 0, 1d / picked.sx,
                            picked.x, picked.y
                        ]))
                        .Append("\"/>").Append(pc).Append('\n');
                    p.Pics++;
                    p.Paths++;
                    break;
                }

                var segCount = FPDFPath_CountSegments(obj);
                var d = PathData(obj, i => FPDFPath_GetPathSegment(obj, i), segCount);
                if (d.Length == 0)
                {
                    break;
                }

                // Fill mode 0 means no fill, 1 the alternate (even-odd) rule and 2 winding, which
                // matches SVG's default nonzero rule and needs no attribute; a non-zero stroke
                // value means the path is stroked.
                _ = FPDFPath_GetDrawMode(obj, out var fill, out var stroke);

                var e = new StringBuilder($"<path d=\"{d}\" transform=\"{Mat(Mul(mine, parent))}\"");
                // A failed colour read counts as no fill; alpha below 255 becomes an opacity, 128
                // giving 0.502.
                if (fill != 0 && FPDFPageObj_GetFillColor(obj, out var fr, out var fg, out var fb, out var fa) != 0)
                {
                    e.Append($" fill=\"{Hex(fr, fg, fb)}\"");
                    if (fa < 255)
                    {
                        e.Append($" fill-opacity=\"{N(fa / 255.0)}\"");
                    }

                    if (fill == 1) // alternate
                    {
                        e.Append(" fill-rule=\"evenodd\"");
                    }
                }
                else
                {
                    e.Append(" fill=\"none\"");
                }

                if (stroke != 0 && FPDFPageObj_GetStrokeColor(obj, out var sr, out var sg, out var sb, out var sa) != 0)
                {
                    _ = FPDFPageObj_GetStrokeWidth(obj, out var width);
                    // A width of zero or less is written as 0.25 units.
                    e.Append($" stroke=\"{Hex(sr, sg, sb)}\" stroke-width=\"{N(width <= 0 ? 0.25 : width)}\"");
                    if (sa < 255)
                    {
                        e.Append($" stroke-opacity=\"{N(sa / 255.0)}\"");
                    }

                    // Cap and join follow PDF numbering, 0 butt or miter, 1 round, 2 square or
                    // bevel; 0 matches SVG's defaults and adds nothing.
                    var cap = FPDFPageObj_GetLineCap(obj);
                    var join = FPDFPageObj_GetLineJoin(obj);
                    if (cap == 1)
                    {
                        e.Append(" stroke-linecap=\"round\"");
                    }
                    else if (cap == 2)
                    {
                        e.Append(" stroke-linecap=\"square\"");
                    }

                    if (join == 1)
                    {
                        e.Append(" stroke-linejoin=\"round\"");
                    }
                    else if (join == 2)
                    {
                        e.Append(" stroke-linejoin=\"bevel\"");
                    }

                    // A dash array with no positive entry is not written, so the line is drawn
                    // solid.
                    var dc = FPDFPageObj_GetDashCount(obj);
                    if (dc > 0)
                    {
                        var dash = new float[dc];
                        if (FPDFPageObj_GetDashArray(obj, dash, (nuint)dc) != 0 &&
                            dash.Any(x => x > 0))
                        {
                            e.Append($" stroke-dasharray=\"{string.Join(' ', dash.Select(x => N(x)))}\"");
                        }
                    }
                }

                e.Append("/>");
                var (ho, hc) = Clip(p, obj, parent);
                p.Out.Append(ho).Append(e).Append(hc).Append('\n');
                p.Paths++;
                break;

            // Lines later finds each marker by the two control characters around the object's
            // handle, written as a decimal number; Esc removes such characters from any text it
            // escapes.
            case 1: // FPDF_PAGEOBJ_TEXT
                // Text lines are collected after the walk and put back at this marker.
                p.Out.Append('\u0001').Append(obj.ToInt64()).Append('\u0002');
                break;

            case 3: // FPDF_PAGEOBJ_IMAGE
                // Every embedded image is one picture asset, not baked into the SVG.
                p.Images++;
                // The image is rendered at its own pixel size with the longer side capped at 4096,
                // so an 8000 by 2000 image gets ssf 0.512 and renders at 4096 by 1024. Setting the
                // object's matrix to that size for the call sizes the bitmap pdfium returns, and
                // the original matrix is restored straight after.
                _ = FPDFImageObj_GetImagePixelSize(obj, out var pw, out var ph);
                var ssf = Math.Min(1d, 4096d / Math.Max(1u, Math.Max(pw, ph)));
                var ew = Math.Max(1, (int)Math.Round(pw * ssf));
                var eh = Math.Max(1, (int)Math.Round(ph * ssf));
                var sm = new M { a = ew, b = 0, c = 0, d = eh, e = 0, f = 0 };
                _ = FPDFPageObj_SetMatrix(obj, ref sm);
                var cut = FPDFImageObj_GetRenderedBitmap(p.Doc, p.Pg, obj);
                _ = FPDFPageObj_SetMatrix(obj, ref mm);
                var ebmp = Encode(cut);
                if (cut != IntPtr.Zero)
                {
                    FPDFBitmap_Destroy(cut);
                }

                // When encoding fails, the image element is still written with an empty data-pic
                // and the requested size.
                var ipic = "";
                var iw = ew;
                var ih = eh;
                if (ebmp.HasValue && ebmp.Value.Data is { } ed && ebmp.Value.Mime is { } em)
                {
                    var (_, _, iwk, ihk) = ebmp.Value;
                    ipic = p.Jar.Add(ed, em, iwk, ihk);
                    iw = iwk;
                    ih = ihk;
                    p.Pics++;
                }

                // PDF draws an image into the unit square with its top row at y = 1; isp scales
                // the w by h picture down into that square and flips it, so pixel (0, 0) lands on
                // (0, 1) before the object and parent matrices apply.
                var isp = new[] { 1d / iw, 0, 0, -1d / ih, 0, 1 };
                var (ico, icl) = Clip(p, obj, parent);
                p.Out.Append(ico).Append("<image data-pic=\"").Append(ipic)
                    .Append("\" width=\"").Append(iw).Append("\" height=\"")
                    .Append(ih).Append("\" transform=\"")
                    .Append(Mat(Mul(isp, Mul(mine, parent)))).Append("\"/>").Append(icl).Append('\n');
                break;

            // Shading is rendered as one bitmap over its bounds.
            case 4: // FPDF_PAGEOBJ_SHADING
            {
                if (FPDFPageObj_GetBounds(obj, out var gl, out var gb, out var gr, out var gt) != 0)
                {
                    // The bounds' corners go through the parent matrix and are clamped to the
                    // page; an area less than one unit wide or tall is skipped.
                    var sc = new[] { (gl, gb), (gr, gb), (gl, gt), (gr, gt) }
                        .Select(q => (x: (q.Item1 * parent[0]) + (q.Item2 * parent[2]) + parent[4],
                            y: (q.Item1 * parent[1]) + (q.Item2 * parent[3]) + parent[5]))
                        .ToList();
                    var xl = Math.Max(0, sc.Min(q => q.x));
                    var yl = Math.Max(0, sc.Min(q => q.y));
                    var xr = Math.Min(p.W, sc.Max(q => q.x));
                    var yr = Math.Min(p.H, sc.Max(q => q.y));
                    if (xr - xl >= 1 && yr - yl >= 1)
                    {
                        const double most = 3000;
                        // The scale is at most 2 pixels per unit, and the longer side stays within
                        // 3000 pixels. For example, a box 2000 units wide gives k = 1.5.
                        var k = Math.Min(2, most / Math.Max(xr - xl, yr - yl));
                        var sw = Math.Max(1, (int)Math.Ceiling((xr - xl) * k));
                        var sh = Math.Max(1, (int)Math.Ceiling((yr - yl) * k));
                        // The bitmap starts fully transparent, and no objects are switched off
                        // first, so the picture holds everything the page draws inside that box.
                        var bmp = FPDFBitmap_Create(sw, sh, 1);
                        FPDFBitmap_FillRect(bmp, 0, 0, sw, sh, 0);
                        var rm = new M
                            { a = (float)k, b = 0, c = 0, d = (float)k, e = (float)(-xl * k), f = (float)(-yl * k) };
                        var rc = new RectF { left = 0, top = 0, right = sw, bottom = sh };
                        FPDF_RenderPageBitmapWithMatrix(bmp, p.Pg, ref rm, ref rc, 0);
                        // forcePng keeps the transparent background intact.
                        var enc = Encode(bmp, true);
                        FPDFBitmap_Destroy(bmp);
                        if (enc.HasValue && enc.Value.Data is { } sd && enc.Value.Mime is { } smime)
                        {
                            var (_, _, swk, shk) = enc.Value;
                            var pic = p.Jar.Add(sd, smime, swk, shk);
                            p.Out.Append("<image data-pic=\"").Append(pic).Append("\" width=\"")
                                .Append(swk).Append("\" height=\"").Append(shk).Append("\" transform=\"")
                                .Append(Mat([1 / k, 0, 0, 1 / k, xl, yl])).Append("\"/>\n");
                            p.Pics++;
                            p.Rough++;
                        }
                    }
                }
                break;
            }
        }
    }

    /// <summary>
    /// A form is pictured when somewhere inside it there is a shading or text that adds itself to
    /// the clip path, or when it has no visible text and nests another form directly among its
    /// children.
    /// </summary>
    private static bool NeedsPicture(nint form)
    {
        return HasHardContent(form, 0) || (!Words(form, 0) && Nested(form));
    }

    /// <summary>
    /// Looks only at direct children, and at most the first 5000 of them.
    /// </summary>
    private static bool Nested(nint form)
    {
        var n = FPDFFormObj_CountObjects(form);
        for (var i = 0; i < n && i < 5000; i++)
        {
            if (FPDFPageObj_GetType(FPDFFormObj_GetObject(form, (uint)i)) == 5)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>A non-hidden text object, anywhere in the tree.</summary>
    private static bool Words(nint form, int depth)
    {
        // Text in render modes 3 and 7 draws nothing and is not counted; nesting deeper than depth
        // 4 counts as having no text.
        if (depth > 4)
        {
            return false;
        }

        var n = FPDFFormObj_CountObjects(form);
        for (var i = 0; i < n && i < 5000; i++)
        {
            var o = FPDFFormObj_GetObject(form, (uint)i);
            var t = FPDFPageObj_GetType(o);
            if ((t == 1 && FPDFTextObj_GetTextRenderMode(o) is not (3 or 7)) ||
                (t == 5 && Words(o, depth + 1)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when a shading, or text with render mode 4 to 7 (those add glyphs to the clipping
    /// path), appears within five levels of nesting, looking at the first 5000 children of each
    /// form.
    /// </summary>
    private static bool HasHardContent(nint form, int depth)
    {
        if (depth > 4)
        {
            return false;
        }

        var n = FPDFFormObj_CountObjects(form);
        for (var i = 0; i < n && i < 5000; i++)
        {
            var o = FPDFFormObj_GetObject(form, (uint)i);
            var t = FPDFPageObj_GetType(o);
            if (t == 4 || (t == 1 && FPDFTextObj_GetTextRenderMode(o) >= 4) ||
                (t == 5 && HasHardContent(o, depth + 1)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Must walk the same depth and child limits as HasHardContent and Words, otherwise text inside a
    /// pictured form would be written a second time as live text.
    /// </summary>
    private static void Consume(Page p, nint form, int depth)
    {
        if (depth > 4)
        {
            return;
        }

        var n = FPDFFormObj_CountObjects(form);
        for (var i = 0; i < n && i < 5000; i++)
        {
            var o = FPDFFormObj_GetObject(form, (uint)i);
            var t = FPDFPageObj_GetType(o);
            // Only text objects are recorded; Lines skips every character whose object is in
            // Consumed.
            if (t == 1)
            {
                p.Consumed.Add(o);
            }
            else if (t == 5)
            {
                Consume(p, o, depth + 1);
            }
        }
    }

    /// <summary>One page object on its own (with its form's transform), rendered in page space.</summary>
    private static (byte[] Data, int W, int H, double X, double Y, double SX)? Alone(
        Page p,
        nint obj,
        nint form,
        double maxSide,
        double scale)
    {
        // Objects with no readable bounds give null; otherwise the bounds pass through the form's
        // matrix, when there is one, and then the page space.
        if (FPDFPageObj_GetBounds(obj, out var l, out var b, out var r, out var t) == 0)
        {
            return null;
        }

        var space = p.Space;
        if (form != IntPtr.Zero && FPDFPageObj_GetMatrix(form, out var fm) != 0)
        {
            space = Mul(Of(fm), p.Space);
        }

        var corners = new[] { (l, b), (r, b), (l, t), (r, t) }
            .Select(q => (x: (q.Item1 * space[0]) + (q.Item2 * space[2]) + space[4],
                y: (q.Item1 * space[1]) + (q.Item2 * space[3]) + space[5]))
            .ToList();
        var x = Math.Max(0, corners.Min(q => q.x));
        var y = Math.Max(0, corners.Min(q => q.y));
        var x2 = Math.Min(p.W, corners.Max(q => q.x));
        var y2 = Math.Min(p.H, corners.Max(q => q.y));
        if (x2 - x < 0.5 || y2 - y < 0.5)
        {
            return null; // nothing left in page space
        }

        // The scale is scale pixels per unit unless the longer side would pass maxSide: a 600 by
        // 200 area probed with 48 and 2 gets 0.08, a 48 by 16 bitmap, while the 2400 and 2 render
        // keeps 2 pixels per unit, giving 1200 by 400.
        var s = Math.Min(scale, maxSide / Math.Max(x2 - x, y2 - y));
        var w = Math.Max(1, (int)Math.Ceiling((x2 - x) * s));
        var h = Math.Max(1, (int)Math.Ceiling((y2 - y) * s));

        // Every other top-level object, and inside the form every sibling of obj, is switched off,
        // so the render holds the object on its own; all top-level objects and the hidden siblings
        // are switched back on right after the render.
        foreach (var q in p.Top)
        {
            if (q != obj && q != form)
            {
                _ = FPDFPageObj_SetIsActive(q, 0);
            }
        }

        var hid = new List<nint>();
        if (form != IntPtr.Zero)
        {
            var fn = FPDFFormObj_CountObjects(form);
            for (var i = 0; i < fn; i++)
            {
                var o = FPDFFormObj_GetObject(form, (uint)i);
                if (o != obj)
                {
                    hid.Add(o);
                    _ = FPDFPageObj_SetIsActive(o, 0);
                }
            }
        }

        // Alpha enabled with a zero fill gives a transparent background, so the probe's mean only
        // sees pixels the object itself painted.
        var bmp = FPDFBitmap_Create(w, h, 1);
        FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0);
        var am = new M
            { a = (float)s, b = 0, c = 0, d = (float)s, e = (float)(-x * s), f = (float)(-y * s) };
        var ac = new RectF { left = 0, top = 0, right = w, bottom = h };
        FPDF_RenderPageBitmapWithMatrix(bmp, p.Pg, ref am, ref ac, 0);
        foreach (var q in p.Top)
        {
            _ = FPDFPageObj_SetIsActive(q, 1);
        }

        foreach (var h0 in hid)
        {
            _ = FPDFPageObj_SetIsActive(h0, 1);
        }

        // Rows are repacked to w * 4 bytes with pdfium's BGRA left as is; Mean and the Png call in
        // Patterns both treat these pixels as premultiplied.
        var stride = FPDFBitmap_GetStride(bmp);
        var buf = new byte[stride * h];
        Marshal.Copy(FPDFBitmap_GetBuffer(bmp), buf, 0, buf.Length);
        FPDFBitmap_Destroy(bmp);
        var packed = new byte[w * h * 4];
        for (var yy = 0; yy < h; yy++)
        {
            Array.Copy(buf, yy * stride, packed, yy * w * 4, w * 4);
        }

        return (packed, w, h, x, y, s);
    }

    /// <summary>
    /// Average colour and spread of the pixels with alpha 200 or more, after dividing alpha out.
    /// Spread is the square root of the summed per-channel variances, so one flat colour gives 0
    /// and half black, half white gives about 221; fewer than four such pixels give null.
    /// </summary>
    private static (double R, double G, double B, double Spread)? Mean(byte[] px)
    {
        double n = 0, sr = 0, sg = 0, sb = 0, qr = 0, qg = 0, qb = 0;
        for (var i = 0; i + 3 < px.Length; i += 4)
        {
            var a = px[i + 3];
            if (a < 200)
            {
                continue;
            }

            double b = px[i] * 255.0 / a, g = px[i + 1] * 255.0 / a, r = px[i + 2] * 255.0 / a;
            n++;
            sr += r;
            sg += g;
            sb += b;
            qr += r * r;
            qg += g * g;
            qb += b * b;
        }

        if (n < 4)
        {
            return null;
        }

        sr /= n;
        sg /= n;
        sb /= n;
        var spread = Math.Sqrt(
            Math.Max(0, (qr / n) - (sr * sr)) + Math.Max(0, (qg / n) - (sg * sg)) + Math.Max(0, (qb / n) - (sb * sb)));
        return (sr, sg, sb, spread);
    }

    /// <summary>
    /// Renders each filled path and each text object on its own to compare the colour actually
    /// painted with the fill colour pdfium reports. Text only has its measured colour stored in
    /// TextColour, while paths that differ, or that are not one flat colour, get a picture in
    /// Painted that Walk writes in their place.
    /// </summary>
    private static void Patterns(Page p)
    {
        var cands = new List<(nint Obj, nint Form, double Area)>();

        // Keeps filled paths and all text from the top level or one form level down; unfilled
        // paths, other types and objects without bounds are left out.
        void Consider(nint o, nint form)
        {
            var type = FPDFPageObj_GetType(o);
            if (type == 2)
            {
                _ = FPDFPath_GetDrawMode(o, out var fillMode, out _);
                if (fillMode == 0)
                {
                    return;
                }
            }
            else if (type != 1)
            {
                return;
            }

            if (FPDFPageObj_GetBounds(o, out var l, out var b, out var r, out var t) == 0)
            {
                return;
            }

            // The area is only used to rank candidates.
            cands.Add((o, form, Math.Abs((r - l) * (t - b))));
        }

        foreach (var top in p.Top)
        {
            if (FPDFPageObj_GetType(top) == 5)
            {
                var n = FPDFFormObj_CountObjects(top);
                // At most 4000 children are considered per top-level form.
                for (var i = 0; i < n && i < 4000; i++)
                {
                    Consider(FPDFFormObj_GetObject(top, (uint)i), top);
                }
            }
            else
            {
                Consider(top, IntPtr.Zero);
            }
        }

        // Only the 400 largest candidates are probed, each probe being a full-page render.
        foreach (var (obj, form, _) in cands.OrderByDescending(c => c.Area).Take(400))
        {
            var isText = FPDFPageObj_GetType(obj) == 1;
            // When no fill colour can be read, black is assumed for the comparison.
            if (FPDFPageObj_GetFillColor(obj, out var fr, out var fg, out var fb, out _) == 0)
            {
                fr = fg = fb = 0;
            }

            // A small probe comes first; only objects that fail the colour test below get the
            // large render.
            var small = Alone(p, obj, form, 48, 2);
            if (!small.HasValue)
            {
                continue;
            }

            double off, spread;
            var mean = Mean(small.Value.Data);
            if (mean.HasValue)
            {
                var (r, g, b, meanSpread) = mean.Value;
                // off is the largest channel difference, so a stated black fill measured as (40,
                // 10, 10) gives 40, over the 28 threshold.
                off = Math.Max(Math.Abs(r - fr), Math.Max(Math.Abs(g - fg), Math.Abs(b - fb)));
                spread = meanSpread;
                if (isText)
                {
                    // For text, a measured colour 28 or more away from the stated fill replaces it
                    // in the output; text never reaches the picture render below.
                    if (off >= 28)
                    {
                        p.TextColour[obj] = Hex((uint)Math.Round(r), (uint)Math.Round(g), (uint)Math.Round(b));
                    }

                    continue;
                }
            }
            else
            {
                // A path with too few opaque pixels to measure is pictured, because off 255 passes
                // the test below.
                if (isText)
                {
                    continue;
                }

                off = 255;
                spread = 0;
            }

            // A path within 28 of its stated colour and flat within a spread of 22 stays vector.
            if (off < 28 && spread < 22)
            {
                continue;
            }

            var big = Alone(p, obj, form, 2400, 2);
            if (big.HasValue && big.Value.Data is { } data)
            {
                var (_, w, h, x, y, sx) = big.Value;
                p.Painted[obj] = (Png(data, w, h, true), "image/png", w, h, x, y, sx);
                p.Rough++;
            }
        }
    }

    /// <summary>
    /// Tests only the first character, against the Arabic, Arabic Supplement, Arabic Extended-A and
    /// both Arabic Presentation Forms blocks.
    /// </summary>
    private static bool Arabic(string u)
    {
        return u.Length > 0 && u[0] is (>= '\u0600' and <= '\u06FF') or (>= '\u0750' and <= '\u077F')
            or (>= '\u08A0' and <= '\u08FF') or (>= '\uFB50' and <= '\uFDFF') or (>= '\uFE70' and <= '\uFEFF');
    }

    /// <summary>
    /// Digits, Arabic-Indic ones included, and letters outside the Arabic ranges count as
    /// left-to-right; punctuation and spaces do not.
    /// </summary>
    private static bool Ltr(string u)
    {
        return u.Length > 0 && (char.IsDigit(u[0]) || (char.IsLetter(u[0]) && !Arabic(u)));
    }

    /// <summary>
    /// Rebuilds the page's text from pdfium's character list: each character is read with its box,
    /// font, size, weight, colour and angle, grouped into runs sharing style and baseline, and
    /// handed to Line. Line files its output under a text object handle, and the markers Walk left
    /// are then swapped for that output, with anything unplaced appended at the end.
    /// </summary>
    private static void Lines(Page p)
    {
        var lines = new Dictionary<nint, StringBuilder>();
        if (p.Text != IntPtr.Zero)
        {
            var count = FPDFText_CountChars(p.Text);
            var chars = new List<Ch>();
            var info = new byte[512];
            for (var i = 0; i < count; i++)
            {
                // Line breaks become a generated newline entry that ends the current run; NUL and
                // the two non-characters are dropped.
                var code = FPDFText_GetUnicode(p.Text, i);
                var gen = FPDFText_IsGenerated(p.Text, i) == 1;
                if (code is 10 or 13)
                {
                    chars.Add(new Ch { U = "\n", Gen = true });
                    continue;
                }

                if (code is 0 or 0xFFFE or 0xFFFF)
                {
                    continue;
                }

                // Code points above 0xFFFF become surrogate pairs; Arabic presentation-form
                // characters are folded by NFKC to their ordinary letters.
                var u = code > 0xFFFF ? char.ConvertFromUtf32((int)code) : ((char)code).ToString();
                if (u[0] is (>= '\uFB50' and <= '\uFDFF') or (>= '\uFE70' and <= '\uFEFF'))
                {
                    u = u.Normalize(NormalizationForm.FormKC);
                }

                var c = new Ch
                {
                    U = u,
                    Gen = gen,
                    Obj = gen ? IntPtr.Zero : FPDFText_GetTextObject(p.Text, i),
                    Size = FPDFText_GetFontSize(p.Text, i),
                    Angle = FPDFText_GetCharAngle(p.Text, i)
                };
                // The reported size is multiplied by the square root of the character matrix's
                // determinant, its uniform scale, so a matrix scaling both axes by 2 turns size 6
                // into 12; scales near 0 or within 0.001 of 1 leave the size as it is.
                if (!gen && FPDFText_GetMatrix(p.Text, i, out var cm) != 0)
                {
                    var k = Math.Sqrt(Math.Abs(((double)cm.a * cm.d) - ((double)cm.b * cm.c)));
                    if (k > 0.01 && Math.Abs(k - 1) > 0.001)
                    {
                        c.Size *= k;
                    }
                }

                // Characters from pictured forms and from the invisible render modes 3 and 7 are
                // skipped.
                if (c.Obj != IntPtr.Zero &&
                    (p.Consumed.Contains(c.Obj) || FPDFTextObj_GetTextRenderMode(c.Obj) is 3 or 7))
                {
                    continue;
                }

                _ = FPDFText_GetCharOrigin(p.Text, i, out c.X, out c.Y);
                // Only the left and right box edges are kept, ordered so L is not greater than R;
                // without a box both fall back to the origin's x.
                if (FPDFText_GetCharBox(p.Text, i, out var lo, out var hi, out _, out _) != 0)
                {
                    c.L = Math.Min(lo, hi);
                    c.R = Math.Max(lo, hi);
                }
                else
                {
                    c.L = c.R = c.X;
                }

                // The returned length counts the terminating NUL, hence len - 1, capped at the
                // 512-byte buffer; when that yields no name, the text object's font base name is
                // tried.
                var len = FPDFText_GetFontInfo(p.Text, i, info, (uint)info.Length, out var flags);
                c.Font = len > 1 ? Encoding.UTF8.GetString(info, 0, (int)Math.Min((long)len - 1, info.Length)) : "";
                if (c.Font.Length == 0 && c.Obj != IntPtr.Zero)
                {
                    var font = FPDFTextObj_GetFont(c.Obj);
                    if (font != IntPtr.Zero)
                    {
                        c.Font = Str((buf, size) => FPDFFont_GetBaseFontName(font, buf!, size));
                    }
                }

                // A real character with no object of its own inherits the previous character's
                // object, style and position, so it joins the same run; it is added here, before
                // the remaining lookups.
                if (!gen && c.Obj == IntPtr.Zero && chars.Count > 0)
                {
                    var prev = chars[^1];
                    if (prev.Obj != IntPtr.Zero)
                    {
                        c.Obj = prev.Obj;
                        c.Size = prev.Size;
                        c.Fill = prev.Fill;
                        c.A = prev.A;
                        c.Font = prev.Font;
                        c.Weight = prev.Weight;
                        c.Italic = prev.Italic;
                        c.Y = prev.Y;
                        c.L = prev.L;
                        c.R = prev.R;
                        c.Angle = prev.Angle;
                        chars.Add(c);
                        continue;
                    }
                }

                // A subset font name has a six-letter tag and a plus sign in front of the real
                // name; the tag is cut off.
                if (c.Font.IndexOf('+') == 6)
                {
                    c.Font = c.Font.Substring(7);
                }

                // A weight below 100 counts as unknown: the per-character weight comes first, then
                // the font object's weight, then words in the name, checked heaviest first so
                // ExtraBold and SemiBold are matched before Bold.
                c.Weight = FPDFText_GetFontWeight(p.Text, i);
                if (c.Weight < 100 && c.Obj != IntPtr.Zero)
                {
                    var font = FPDFTextObj_GetFont(c.Obj);
                    if (font != IntPtr.Zero)
                    {
                        c.Weight = FPDFFont_GetWeight(font);
                    }
                }

                if (c.Weight < 100)
                {
                    var f = c.Font;
                    c.Weight = f.Contains("Black", StringComparison.OrdinalIgnoreCase) ||
                               f.Contains("Heavy", StringComparison.OrdinalIgnoreCase) ? 900
                        : f.Contains("ExtraBold", StringComparison.OrdinalIgnoreCase) ? 800
                        : f.Contains("SemiBold", StringComparison.OrdinalIgnoreCase) ||
                          f.Contains("DemiBold", StringComparison.OrdinalIgnoreCase) ? 600
                        : f.Contains("Bold", StringComparison.OrdinalIgnoreCase) ? 700
                        : f.Contains("Medium", StringComparison.OrdinalIgnoreCase) ? 500
                        : f.Contains("Light", StringComparison.OrdinalIgnoreCase) ? 300
                        : 400;
                }

                // 64 is the italic bit of the PDF font descriptor flags; the name is checked as
                // well.
                c.Italic = (flags & 64) != 0 || c.Font.Contains("Italic", StringComparison.OrdinalIgnoreCase) ||
                           c.Font.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
                if (FPDFText_GetFillColor(p.Text, i, out var fillR, out var fillG, out var fillB, out var fillA) != 0)
                {
                    // Fill is packed as 0xRRGGBB for Line's x6 format; a failed read leaves black
                    // at full opacity.
                    c.Fill = (fillR << 16) | (fillG << 8) | fillB;
                    c.A = fillA;
                }
                else
                {
                    c.A = 255;
                }

                chars.Add(c);
            }

            // cur is the run being built and first its first real character, which each newcomer
            // is compared against.
            var cur = new List<Ch>();
            Ch? first = null;

            // Hands a non-empty run to Line and starts a new one; called at each line break, at
            // each style or position break and once after the loop.
            void Flush()
            {
                if (cur.Count > 0)
                {
                    Line(p, cur, lines);
                }

                cur = new List<Ch>();
                first = null;
            }

            foreach (var ch in chars)
            {
                if (ch.U == "\n")
                {
                    Flush();
                }
                else if (ch.Gen)
                {
                    // A generated character other than a line break becomes one space placed at
                    // the previous character's right edge; at the start of a run it is dropped.
                    if (cur.Count > 0)
                    {
                        var last = cur[^1];
                        cur.Add(new Ch
                        {
                            U = " ", Gen = true, X = last.X, Y = last.Y, L = last.R, R = last.R, Size = last.Size
                        });
                    }
                }
                else
                {
                    if (first != null)
                    {
                        // A character joins the run when font, colour and angle match the first
                        // character, size is within 2 percent, baseline within a quarter of its
                        // size, and its box lies within 1.2 sizes of the run's horizontal extent:
                        // at size 10, a character starting 11 units past the right edge joins, one
                        // at 13 does not.
                        var left = cur.Where(q => !q.Gen).Min(q => q.L);
                        var right = cur.Where(q => !q.Gen).Max(q => q.R);
                        var same = ch.Font == first.Font && ch.Fill == first.Fill &&
                                   Math.Abs(ch.Size - first.Size) <= 0.02 * Math.Max(1, first.Size) &&
                                   Math.Abs(ch.Angle - first.Angle) < 0.01 &&
                                   Math.Abs(ch.Y - first.Y) <= 0.25 * Math.Max(1, ch.Size) &&
                                   ch.L <= right + (ch.Size * 1.2) && ch.R >= left - (ch.Size * 1.2);
                        if (!same)
                        {
                            Flush();
                        }
                    }

                    first ??= ch;
                    cur.Add(ch);
                }
            }

            Flush();
        }

        // Markers are replaced in output order; a text object with no line filed under its own
        // handle leaves its marker empty.
        var s = p.Out.ToString();
        var result = new StringBuilder(s.Length);
        var at = 0;
        while (at < s.Length)
        {
            var start = s.IndexOf('\u0001', at);
            if (start < 0)
            {
                result.Append(s, at, s.Length - at);
                break;
            }

            result.Append(s, at, start - at);
            var end = s.IndexOf('\u0002', start);
            // The digits between the two control characters are parsed back into the handle they
            // were written from.
            nint obj = new IntPtr(long.Parse(s.AsSpan(start + 1, end - start - 1), CultureInfo.InvariantCulture));
            if (lines.Remove(obj, out var found))
            {
                result.Append(found);
            }

            at = end + 1;
        }

        // Lines filed under a handle that had no marker in the output are appended after
        // everything else.
        foreach (var rest in lines.Values)
        {
            result.Append(rest);
        }

        p.Out.Clear().Append(result);
    }

    /// <summary>
    /// Renders a set of top-level objects, with the rest of the page switched off, into one PNG
    /// added to the jar and returns an SVG image element for it. An empty set, or one holding any
    /// object that is not top-level, gives null so the caller can fall back. The box is the
    /// objects' combined bounds grown by one unit and clamped to the page.
    /// </summary>
    private static string? Picture(Page p, HashSet<nint> objs)
    {
        if (objs.Count == 0 || !objs.All(o => p.Top.Contains(o)))
        {
            return null;
        }

        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var o in objs)
        {
            // Objects without bounds are left out of the box; if none has bounds, the box stays
            // inverted and the size test returns null.
            if (FPDFPageObj_GetBounds(o, out var l, out var b, out var r, out var t) == 0)
            {
                continue;
            }

            foreach (var (cx, cy) in new[] { (l, b), (r, b), (l, t), (r, t) })
            {
                var px = (cx * p.Space[0]) + (cy * p.Space[2]) + p.Space[4];
                var py = (cx * p.Space[1]) + (cy * p.Space[3]) + p.Space[5];
                x0 = Math.Min(x0, px);
                y0 = Math.Min(y0, py);
                x1 = Math.Max(x1, px);
                y1 = Math.Max(y1, py);
            }
        }

        x0 = Math.Max(0, x0 - 1);
        y0 = Math.Max(0, y0 - 1);
        x1 = Math.Min(p.W, x1 + 1);
        y1 = Math.Min(p.H, y1 + 1);
        if (x1 - x0 < 0.5 || y1 - y0 < 0.5)
        {
            return null;
        }

        // Up to 4 pixels per unit, with the longer side capped at 4000: a box 500 units wide gets
        // 4 and 2000 pixels, one 2000 units wide gets 2 and 4000 pixels.
        var k = Math.Min(4, 4000 / Math.Max(x1 - x0, y1 - y0));
        var w = Math.Max(1, (int)Math.Ceiling((x1 - x0) * k));
        var h = Math.Max(1, (int)Math.Ceiling((y1 - y0) * k));
        // Everything outside the set is switched off for the render, and all top-level objects are
        // switched back on afterwards.
        foreach (var q in p.Top)
        {
            if (!objs.Contains(q))
            {
                _ = FPDFPageObj_SetIsActive(q, 0);
            }
        }

        var bmp = FPDFBitmap_Create(w, h, 1);
        FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0);
        var m = new M { a = (float)k, b = 0, c = 0, d = (float)k, e = (float)(-x0 * k), f = (float)(-y0 * k) };
        var clip = new RectF { left = 0, top = 0, right = w, bottom = h };
        FPDF_RenderPageBitmapWithMatrix(bmp, p.Pg, ref m, ref clip, 0);
        foreach (var q in p.Top)
        {
            _ = FPDFPageObj_SetIsActive(q, 1);
        }

        var stride = FPDFBitmap_GetStride(bmp);
        var pixels = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        {
            Marshal.Copy(FPDFBitmap_GetBuffer(bmp) + (y * stride), pixels, y * w * 4, w * 4);
        }

        FPDFBitmap_Destroy(bmp);
        // The rendered pixels are treated as premultiplied, so Png divides alpha back out.
        var id = p.Jar.Add(Png(pixels, w, h, true), "image/png", w, h);
        p.Pics++;
        var transform = Mat([1 / k, 0, 0, 1 / k, x0, y0]);
        return $"<image data-pic=\"{id}\" width=\"{w}\" height=\"{h}\" transform=\"{transform}\"/>\n";
    }

    /// <summary>
    /// Maps a PDF font name to a family name and reports through known whether the font lookup
    /// recognises it; an empty name gives the fixed fallback family and known false.
    /// </summary>
    private static string Family(string ps, out bool known)
    {
        known = false;
        if (ps.Length == 0)
        {
            return "Arial";
        }

        if (Fonts.Describe(ps)?.family is { } described)
        {
            known = true;
            return described;
        }

        // The part before the first hyphen or comma is split into words at case changes and MT is
        // removed, so NorthHillSansMT-Bold becomes North Hill Sans.
        var stem = ps.Split('-', ',')[0];
        var sb = new StringBuilder();
        for (var i = 0; i < stem.Length; i++)
        {
            if (i > 0 && char.IsUpper(stem[i]) &&
                (char.IsLower(stem[i - 1]) ||
                 (i + 1 < stem.Length && char.IsLower(stem[i + 1]) && char.IsUpper(stem[i - 1]))))
            {
                sb.Append(' ');
            }

            sb.Append(stem[i]);
        }

        var family = sb.ToString().Replace("MT", "").Trim();
        // A derived name counts as known only when resolving it at weight 400 leads to a font
        // whose described family equals it, ignoring case.
        var resolved = Fonts.Resolve(null, family, 400, false);
        if (resolved != null && Fonts.Describe(resolved)?.family is { } found &&
            string.Equals(found, family, StringComparison.OrdinalIgnoreCase))
        {
            known = true;
        }

        return family;
    }

    /// <summary>
    /// Turns one run of characters into a text element, or into a picture when the text would come
    /// out garbled, and files the markup in lines under the first real text object of the run.
    /// </summary>
    private static void Line(Page p, List<Ch> line, Dictionary<nint, StringBuilder> lines)
    {
        var vis = line.Where(c => !c.Gen && c.U.Trim().Length > 0).ToList();
        if (vis.Count == 0)
        {
            return;
        }

        var head = vis[0];
        int forward = 0, backward = 0;
        Ch? prev = null;
        // Logical Arabic text advances leftward; this counts how often successive Arabic letters
        // step right or left by more than 5 percent of the size.
        foreach (var ch in vis.Where(c => Arabic(c.U) && !char.IsDigit(c.U[0])))
        {
            if (prev != null)
            {
                var step = (ch.L + ch.R - prev.L - prev.R) / 2;
                if (step > 0.05 * prev.Size)
                {
                    forward++;
                }
                else if (step < -0.05 * prev.Size)
                {
                    backward++;
                }
            }

            prev = ch;
        }

        // At least two rightward steps, more than twice as many as leftward ones, mark the run as
        // stored in visual order: 5 forward and 2 backward qualifies, since 5 > 4.
        var visual = forward >= 2 && forward > backward * 2;
        var order = visual ? line.Where(c => !c.Gen).ToList() : line.ToList();
        if (visual)
        {
            // A visual-order run is re-sorted right to left by box centre, without generated
            // spaces, and each stretch of left-to-right characters is then flipped back to read
            // forwards; a single . , % : or / between two such characters stays in the stretch, so
            // 3.5 stays together.
            order = order.OrderByDescending(c => (c.L + c.R) / 2).ToList();
            var i = 0;
            while (i < order.Count)
            {
                if (!Ltr(order[i].U))
                {
                    i++;
                    continue;
                }

                var j = i;
                while (j + 1 < order.Count &&
                       (Ltr(order[j + 1].U) ||
                        (order[j + 1].U is "." or "," or "%" or ":" or "/" && j + 2 < order.Count &&
                         Ltr(order[j + 2].U))))
                {
                    j++;
                }

                order.Reverse(i, j - i + 1);
                i = j + 1;
            }
        }

        // TypeShaper.Rtl decides the direction of the joined text, which then steers gap
        // measurement, the fallback family and the dir attribute.
        var rtl = TypeShaper.Rtl(string.Concat(order.Select(c => c.U)), "auto");
        var text = new StringBuilder();
        for (var k = 0; k < order.Count; k++)
        {
            // Spaces come from geometry: the gap between neighbouring boxes, measured right to
            // left for Arabic or right-to-left text, must exceed 0.12 of the size before an Arabic
            // character and 0.22 otherwise. At size 10, Latin letters 2.5 units apart get a space
            // and 2 units apart do not.
            if (k > 0 && order[k].U != " " && order[k - 1].U != " ")
            {
                var a = order[k - 1];
                var b = order[k];
                var gap = Arabic(b.U) || (rtl && !Ltr(b.U)) ? a.L - b.R : b.L - a.R;
                if (rtl && Ltr(a.U) && !Ltr(b.U))
                {
                    gap = a.L - b.R;
                }

                if (gap > (Arabic(b.U) ? 0.12 : 0.22) * Math.Max(1, b.Size))
                {
                    text.Append(' ');
                }
            }

            text.Append(order[k].U);
        }

        // Runs of spaces collapse to one and the ends are trimmed.
        var s = Regex.Replace(text.ToString(), " {2,}", " ").Trim();
        if (s.Length == 0)
        {
            return;
        }

        // The line is pictured when it holds a replacement character, control or private-use
        // characters, or when Arabic text has a real space wider than 5 percent of its size with
        // Arabic letters overlapping both of its edges.
        var rough = s.Contains('\uFFFD') ||
                    s.Any(ch => (ch < ' ' && ch != '\t') || (ch >= '\uE000' && ch <= '\uF8FF')) ||
                    (vis.Any(c => Arabic(c.U)) &&
                     line.Where(c => !c.Gen && c.U == " " && c.Obj != IntPtr.Zero).Any(sp =>
                         vis.Any(c => Arabic(c.U) && c.R > sp.L + 0.3 && c.L < sp.L) &&
                         vis.Any(c => Arabic(c.U) && c.L < sp.R - 0.3 && c.R > sp.R) &&
                         sp.R - sp.L > 0.05 * Math.Max(1, sp.Size)));
        if (rough)
        {
            // Picture gives null for characters inside forms, and the line then falls through to
            // ordinary text.
            var svg = Picture(p, vis.Select(c => c.Obj).Where(o => o != IntPtr.Zero).ToHashSet());
            if (svg != null)
            {
                var key = vis.Select(c => c.Obj).FirstOrDefault(o => o != IntPtr.Zero);
                if (!lines.TryGetValue(key, out var into))
                {
                    lines[key] = into = new StringBuilder();
                }

                into.Append(svg);
                p.Rough++;
                return;
            }
        }

        // The anchor is the leftmost box edge on the first character's baseline, mapped into page
        // space; data-w records the run's width in PDF units.
        var left = vis.Min(c => c.L);
        var right = vis.Max(c => c.R);
        var baseY = head.Y;
        var x = (left * p.Space[0]) + (baseY * p.Space[2]) + p.Space[4];
        var y = (left * p.Space[1]) + (baseY * p.Space[3]) + p.Space[5];
        var family = Family(head.Font, out var known);
        // Right-to-left text in a family the lookup does not know gets a fixed fallback family.
        if (!known && rtl)
        {
            family = "Segoe UI";
        }

        var weight = head.Weight >= 100 ? head.Weight : 400;
        // A colour measured by Patterns takes precedence over the stated fill.
        var fill = head.Obj != IntPtr.Zero && p.TextColour.TryGetValue(head.Obj, out var colour)
            ? colour
            : $"#{head.Fill:x6}";
        var e = new StringBuilder(
            $"<text x=\"{N(x)}\" y=\"{N(y)}\" font-family=\"{Esc(family)}\" font-size=\"{N(head.Size)}\" font-weight=\"{weight}\"");
        if (head.Italic)
        {
            e.Append(" font-style=\"italic\"");
        }

        e.Append($" fill=\"{fill}\"");
        if (head.A < 255)
        {
            e.Append($" fill-opacity=\"{N(head.A / 255.0)}\"");
        }

        // The angle is in radians, and the y axis here points down, so the sign flips: 0.5236
        // radians becomes rotate(-30) about the anchor.
        var deg = -head.Angle * 180 / Math.PI;
        if (Math.Abs(deg) > 0.01)
        {
            e.Append($" transform=\"rotate({N(deg)} {N(x)} {N(y)})\"");
        }

        var dir = rtl ? "rtl" : "ltr";
        var knownFlag = known ? 1 : 0;
        e.Append(
            $" data-ps=\"{Esc(head.Font)}\" data-w=\"{N(right - left)}\" data-dir=\"{dir}\" data-known=\"{knownFlag}\" xml:space=\"preserve\">{Esc(s)}</text>\n");
        // The markup is filed under the run's first non-zero object handle, where Walk left a
        // marker when that object was reached during the walk.
        var owner = vis.Select(c => c.Obj).FirstOrDefault(o => o != IntPtr.Zero);
        if (!lines.TryGetValue(owner, out var sb))
        {
            lines[owner] = sb = new StringBuilder();
        }

        sb.Append(e);
        p.Texts++;
        p.Words++;
    }

    /// <summary>
    /// Calls a pdfium string getter twice, first without a buffer to learn the byte length
    /// including the terminating NUL, then into a buffer of that size, returning the UTF-8 text
    /// without the NUL; a length of 0 or 1 gives an empty string.
    /// </summary>
    private static string Str(Func<byte[]?, nuint, nuint> get)
    {
        var n = (int)get(null, 0);
        if (n <= 1)
        {
            return "";
        }

        var buf = new byte[n];
        get(buf, (nuint)n);
        return Encoding.UTF8.GetString(buf, 0, n - 1);
    }

    /// <summary>
    /// Converts the wanted pages to SVG: only lists 1-based page numbers, kept when they exist and
    /// cut to maxPages, and defaults to every page. stop is checked before each page and, when
    /// true, ends with the pages done so far and Stopped set; progress gets the 1-based position
    /// and total.
    /// </summary>
    public static (List<Dictionary<string, object?>> Pages, Dictionary<string, Dictionary<string, object?>> Pics, bool Stopped)
        Convert(byte[] data, int maxPages, int[]? only = null, Func<bool>? stop = null, Action<int, int>? progress = null)
    {
        var pages = new List<Dictionary<string, object?>>();
        var jar = new Jar();
        lock (Gate)
        {
            using var doc = new Doc(data);
            if (doc.H == IntPtr.Zero)
            {
                return (pages, jar.Pics, false);
            }

            var count = FPDF_GetPageCount(doc.H);
            // For a 10-page document, only [0, 3, 12, 5] with maxPages 1 keeps just page 3.
            var wanted = (only ?? Enumerable.Range(1, count).ToArray())
                .Where(n => n >= 1 && n <= count)
                .Take(maxPages)
                .ToList();
            for (var c = 0; c < wanted.Count; c++)
            {
                if (stop != null && stop())
                {
                    return (pages, jar.Pics, true);
                }

                progress?.Invoke(c + 1, wanted.Count);
                var pg = FPDF_LoadPage(doc.H, wanted[c] - 1);
                if (pg == IntPtr.Zero)
                {
                    continue;
                }

                // The text page must stay open until Lines has run; both handles are closed in
                // finally even when a step throws.
                var tp = FPDFText_LoadPage(pg);
                try
                {
                    var (space, w, h) = PageSpace(pg);
                    var page = new Page { Doc = doc.H, Pg = pg, Text = tp, Jar = jar, W = w, H = h, Space = space };
                    var objects = FPDFPage_CountObjects(pg);
                    for (var i = 0; i < objects; i++)
                    {
                        var obj = FPDFPage_GetObject(pg, i);
                        if (obj != IntPtr.Zero)
                        {
                            page.Top.Add(obj);
                        }
                    }

                    // Patterns runs first because Walk reads Painted and Lines reads TextColour;
                    // Lines comes last because it replaces the markers Walk wrote.
                    Patterns(page);
                    foreach (var top in page.Top)
                    {
                        Walk(page, top, space, 0);
                    }

                    Lines(page);
                    var svg = new StringBuilder(
                        $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{N(w)}pt\" height=\"{N(h)}pt\" viewBox=\"0 0 {N(w)} {N(h)}\">");
                    if (page.Defs.Length > 0)
                    {
                        svg.Append("<defs>").Append(page.Defs).Append("</defs>");
                    }

                    svg.Append(page.Out).Append("</svg>");
                    pages.Add(new Dictionary<string, object?>
                    {
                        ["w"] = w, ["h"] = h, ["svg"] = svg.ToString(), ["paths"] = page.Paths,
                        ["text"] = page.Texts, ["words"] = page.Words, ["images"] = page.Images,
                        ["clips"] = page.Clips, ["pics"] = page.Pics, ["rough"] = page.Rough, ["cut"] = true,
                        ["n"] = wanted[c], ["of"] = count
                    });
                }
                finally
                {
                    if (tp != IntPtr.Zero)
                    {
                        FPDFText_ClosePage(tp);
                    }

                    FPDF_ClosePage(pg);
                }
            }
        }

        return (pages, jar.Pics, false);
    }

    public static (byte[] Data, string Mime, int W, int H, int Pages)? Render(byte[] data, int n, int px, bool onWhite,
        bool jpegOk = true)
    {
        lock (Gate)
        {
            using var doc = new Doc(data);
            if (doc.H == IntPtr.Zero)
            {
                return null;
            }

            var count = FPDF_GetPageCount(doc.H);
            // n is clamped into 1 to the page count; a document reporting no pages still asks for
            // page 1.
            var pg = FPDF_LoadPage(doc.H, Math.Clamp(n, 1, Math.Max(1, count)) - 1);
            if (pg == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var (_, w, h) = PageSpace(pg);
                // Scale so the longer side is px pixels: a 612 by 792 page at 1000 gives k of
                // about 1.2626 and a 773 by 1000 bitmap.
                var k = px / Math.Max(1, Math.Max(w, h));
                var bw = Math.Max(1, (int)Math.Round(w * k));
                var bh = Math.Max(1, (int)Math.Round(h * k));
                var bmp = FPDFBitmap_Create(bw, bh, 1);
                // A white fill ends opaque and can become JPEG; a zero fill stays transparent and
                // so ends as PNG.
                FPDFBitmap_FillRect(bmp, 0, 0, bw, bh, onWhite ? 0xFFFFFFFFu : 0u);
                var m = new M { a = (float)k, b = 0, c = 0, d = (float)k, e = 0, f = 0 };
                var clip = new RectF { left = 0, top = 0, right = bw, bottom = bh };
                // Flag 1 also draws annotations.
                FPDF_RenderPageBitmapWithMatrix(bmp, pg, ref m, ref clip, 1);
                var enc = Encode(bmp, !jpegOk);
                FPDFBitmap_Destroy(bmp);
                if (enc.HasValue && enc.Value.Data is { } bytes && enc.Value.Mime is { } mime)
                {
                    return (bytes, mime, enc.Value.W, enc.Value.H, count);
                }

                return null;
            }
            finally
            {
                FPDF_ClosePage(pg);
            }
        }
    }

    /// <summary>
    /// Converts only the first page, then adds a PNG render of it when png is above 0 and either
    /// need is set or the page is not plain.
    /// </summary>
    public static Dictionary<string, object?> Read(byte[] d, int png, bool need)
    {
        var (pages, pics, _) = Convert(d, 1);
        if (pages.Count == 0)
        {
            return Api.Fail("not a PDF that can be read", false);
        }

        var res = Api.Ok(("pages", pages), ("pics", pics));
        var first = pages[0];

        int Count(string key)
        {
            return first.TryGetValue(key, out var o) && o is int v ? v : 0;
        }

        // Plain means no clips, text lines or pictured parts, and every image turned into a
        // picture.
        var plain = Count("clips") == 0 && Count("text") == 0 && Count("words") == 0 && Count("rough") == 0 &&
                    Count("images") == Count("pics");
        if (png > 0 && (need || !plain))
        {
            var r = Render(d, 1, png, false, false);
            if (r.HasValue && r.Value.Data is { } bytes && r.Value.Mime is { } mime)
            {
                res["png"] = new Dictionary<string, object?>
                {
                    ["b64"] = System.Convert.ToBase64String(bytes), ["mime"] = mime, ["w"] = r.Value.W,
                    ["h"] = r.Value.H
                };
            }
        }

        return res;
    }

    public static Dictionary<string, object?> PagePicture(string path, int page)
    {
        var name = Path.GetFileName(path);
        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (Exception)
        {
            return Api.Fail(name + " could not be read as a PDF.", true);
        }

        var r = Render(data, page, 3000, false, true);
        if (!r.HasValue || r.Value.Data is not { } bytes || r.Value.Mime is not { } mime)
        {
            return Api.Fail(name + " could not be read as a PDF.", true);
        }

        var pages = r.Value.Pages;
        // The requested page is clamped the same way Render clamps it, so name and path match the
        // page that was drawn.
        var n = Math.Clamp(page, 1, pages);
        var ext = mime == "image/jpeg" ? ".jpg" : ".png";
        var stem = Path.GetFileNameWithoutExtension(name);
        return Api.Ok(
            ("done", true),
            ("kind", "image"),
            ("mime", mime),
            ("name", pages > 1 ? $"{stem} - page {n}{ext}" : stem + ext),
            ("path", (n > 1 ? $"{path}#page={n}" : path).Replace('\\', '/')),
            ("pages", pages),
            ("page", n),
            ("b64", System.Convert.ToBase64String(bytes)));
    }

    /// <summary>
    /// Plain text of up to the first 500 pages, each followed by a blank line; pages that fail to
    /// load are passed over.
    /// </summary>
    public static string Text(byte[] data)
    {
        var sb = new StringBuilder();
        lock (Gate)
        {
            using var doc = new Doc(data);
            if (doc.H == IntPtr.Zero)
            {
                return "";
            }

            var count = FPDF_GetPageCount(doc.H);
            for (var i = 0; i < count && i < 500; i++)
            {
                var pg = FPDF_LoadPage(doc.H, i);
                if (pg == IntPtr.Zero)
                {
                    continue;
                }

                var tp = FPDFText_LoadPage(pg);
                if (tp != IntPtr.Zero)
                {
                    var n = FPDFText_CountChars(tp);
                    if (n > 0)
                    {
                        // One extra slot holds the terminating NUL, which the returned count
                        // includes and the Take drops.
                        var buf = new ushort[n + 1];
                        var got = FPDFText_GetText(tp, 0, n, buf);
                        sb.Append(new string(buf.Take(Math.Max(0, got - 1)).Select(u => (char)u).ToArray()))
                            .Append("\n\n");
                    }

                    FPDFText_ClosePage(tp);
                }

                FPDF_ClosePage(pg);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Summarises a document of two or more pages for choosing among them: per page its size in
    /// points, the object count divided by 10, and image megapixels to one decimal, with zeros for
    /// pages that fail to load. The file is remembered under a new random token that Thumb and
    /// PickFile accept.
    /// </summary>
    public static Dictionary<string, object?>? Peek(string file, byte[] data)
    {
        var pw = new List<double>();
        var ph = new List<double>();
        var kb = new List<int>();
        var mp = new List<double>();
        int count;
        lock (Gate)
        {
            using var doc = new Doc(data);
            if (doc.H == IntPtr.Zero)
            {
                return null;
            }

            count = FPDF_GetPageCount(doc.H);
            if (count <= 1)
            {
                return null;
            }

            for (var i = 0; i < count; i++)
            {
                var pg = FPDF_LoadPage(doc.H, i);
                if (pg == IntPtr.Zero)
                {
                    pw.Add(0);
                    ph.Add(0);
                    kb.Add(0);
                    mp.Add(0);
                    continue;
                }

                var (_, w, h) = PageSpace(pg);
                pw.Add(w);
                ph.Add(h);
                double pixels = 0;
                var n = FPDFPage_CountObjects(pg);
                for (var k = 0; k < n; k++)
                {
                    var obj = FPDFPage_GetObject(pg, k);
                    if (FPDFPageObj_GetType(obj) == 3 && FPDFImageObj_GetImagePixelSize(obj, out var iw, out var ih) != 0)
                    {
                        pixels += (double)iw * ih;
                    }
                }

                kb.Add(n / 10);
                // Total image pixels in tenths of a megapixel: 2,340,000 pixels round to 23 and
                // give 2.3.
                mp.Add(Math.Round(pixels / 100000) / 10);
                FPDF_ClosePage(pg);
            }
        }

        var pick = Guid.NewGuid().ToString("N");
        Picks[pick] = file;
        return new Dictionary<string, object?>
        {
            ["pick"] = pick, ["count"] = count, ["pw"] = pw, ["ph"] = ph, ["kb"] = kb, ["mp"] = mp
        };
    }

    public static string? PickFile(string t)
    {
        return Picks.TryGetValue(t, out var file) ? file : null;
    }

    /// <summary>
    /// Returns a render for a token from Peek, rendered on white with JPEG allowed; failures
    /// reading or rendering give null.
    /// </summary>
    public static byte[]? Thumb(string t, int n, int px)
    {
        var file = PickFile(t);
        if (file == null)
        {
            return null;
        }

        // The file's last write time is part of the key, so a changed file gets a fresh render.
        var key = $"{file}|{File.GetLastWriteTimeUtc(file).Ticks}|{n}|{px}";
        if (Thumbs.TryGetValue(key, out var hit))
        {
            return hit;
        }

        try
        {
            var r = Render(File.ReadAllBytes(file), n, px, true, true);
            if (!r.HasValue || r.Value.Data is not { } bytes)
            {
                return null;
            }

            // When the cache holds more than 400 entries it is emptied before the new one goes in.
            if (Thumbs.Count > 400)
            {
                Thumbs.Clear();
            }

            Thumbs[key] = bytes;
            return bytes;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Page size in PDF units after the crop box and rotation, with the page number clamped into
    /// range.
    /// </summary>
    public static (double W, double H)? PagePoints(byte[] data, int n)
    {
        lock (Gate)
        {
            using var doc = new Doc(data);
            if (doc.H == IntPtr.Zero)
            {
                return null;
            }

            var count = FPDF_GetPageCount(doc.H);
            var pg = FPDF_LoadPage(doc.H, Math.Clamp(n, 1, Math.Max(1, count)) - 1);
            if (pg == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var (_, w, h) = PageSpace(pg);
                return (w, h);
            }
            finally
            {
                FPDF_ClosePage(pg);
            }
        }
    }

    /// <summary>
    /// Per-page state shared by Patterns, Walk, Lines and the picture helpers: native handles, the
    /// SVG body and defs under construction, the counters reported in the page entry, and tables
    /// filled by Patterns and Consume.
    /// </summary>
    private sealed class Page
    {
        public required nint Doc;
        public required nint Pg;
        public required nint Text;
        public required Jar Jar;
        public readonly StringBuilder Out = new();
        public readonly StringBuilder Defs = new();
        /// <summary>
        /// ClipN numbers clip ids while Clips counts clip groups written; Texts and Words both
        /// count text lines written.
        /// </summary>
        public int Paths, Texts, Words, Images, Clips, Pics, Rough, ClipN;
        public double W, H;
        /// <summary>
        /// Maps PDF points to the page's top-left SVG space; Convert replaces this identity default
        /// with PageSpace's matrix.
        /// </summary>
        public double[] Space = [1, 0, 0, 1, 0, 0];

        /// <summary>
        /// Pictures Patterns made for paths, keyed by object handle, with their page-space origin
        /// and pixels-per-unit scale.
        /// </summary>
        public readonly Dictionary<nint, (byte[] Data, string Mime, int W, int H, double x, double y, double sx)>
            Painted = new();

        public readonly Dictionary<nint, string> TextColour = new();
        /// <summary>
        /// Top-level objects in page order; Picture and Alone switch these off and back on around
        /// their renders.
        /// </summary>
        public readonly List<nint> Top = [];
        /// <summary>
        /// Text objects inside pictured forms, whose characters Lines skips.
        /// </summary>
        public readonly HashSet<nint> Consumed = [];
    }

    /// <summary>
    /// Holds encoded pictures for a whole conversion, keyed by the first 24 hex digits of the
    /// SHA-256 of their bytes, so identical pictures across pages are stored once; the key is what
    /// data-pic attributes refer to, and the first mime and size seen for a content are kept.
    /// </summary>
    private sealed class Jar
    {
        public readonly Dictionary<string, Dictionary<string, object?>> Pics = new();

        public string Add(byte[] data, string mime, int w, int h)
        {
            var hash = System.Convert.ToHexString(SHA256.HashData(data)).Substring(0, 24).ToLowerInvariant();
            if (!Pics.ContainsKey(hash))
            {
                Pics[hash] = new Dictionary<string, object?>
                {
                    ["b64"] = System.Convert.ToBase64String(data), ["mime"] = mime, ["w"] = w, ["h"] = h
                };
            }

            return hash;
        }
    }

    /// <summary>
    /// Owns an unmanaged copy of the PDF bytes that pdfium reads from while the document is open,
    /// so the memory is freed only after the document is closed; H is zero when pdfium cannot load
    /// the data, and Dispose still frees the memory then.
    /// </summary>
    private sealed class Doc : IDisposable
    {
        private readonly nint _mem;
        public readonly nint H;

        public Doc(byte[] data)
        {
            Init();
            // pdfium keeps reading from this memory after loading, so the managed array cannot be
            // passed in directly.
            _mem = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, _mem, data.Length);
            // No password is passed, so a document that needs one does not load.
            H = FPDF_LoadMemDocument(_mem, data.Length, null);
        }

        public void Dispose()
        {
            if (H != IntPtr.Zero)
            {
                FPDF_CloseDocument(H);
            }

            Marshal.FreeHGlobal(_mem);
        }
    }

    // ---- text, read per character ----

    private sealed class Ch
    {
        public string U = "";
        /// <summary>
        /// X and Y are the glyph origin in PDF units, L and R the left and right edges of its box.
        /// </summary>
        public double X, Y, L, R;
        public double Size, Angle;
        public int Weight;
        public string Font = "";
        public bool Italic;
        /// <summary>
        /// Fill is 0xRRGGBB and A its alpha from 0 to 255.
        /// </summary>
        public uint Fill;
        public uint A;
        public nint Obj;
        /// <summary>
        /// Gen marks characters pdfium generated rather than read from a text object, plus the
        /// newline entries Lines adds itself.
        /// </summary>
        public bool Gen;
    }
}
