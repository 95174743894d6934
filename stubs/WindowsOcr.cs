// Stand-in for the Windows Runtime's OCR and the streams Online.Ocr feeds it (the bitmap decoder is
// WinRT.cs's): pictures are read by Debian's tesseract (eng, ara) as TSV word boxes.

namespace Windows.Foundation
{
    public struct Rect
    {
        public double X, Y, Width, Height;
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string tag) => LanguageTag = tag;
        public string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : MemoryStream, IRandomAccessStream
    {
        public Stream Body => this;
        public void Seek(ulong position) => Position = (long)position;
    }

    public sealed class DataWriter : IDisposable
    {
        Stream? s;
        public DataWriter(Stream stream) => s = stream;
        public void WriteBytes(byte[] b) => s!.Write(b, 0, b.Length);
        public Task<uint> StoreAsync() => Task.FromResult(0u);
        public Task<bool> FlushAsync() { s!.Flush(); return Task.FromResult(true); }
        public Stream? DetachStream() { var d = s; s = null; return d; }
        // The real writer closes a stream it still holds.
        public void Dispose() => s?.Dispose();
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrWord
    {
        public string Text { get; init; } = "";
        public Rect BoundingRect { get; init; }
    }

    public sealed class OcrLine
    {
        public List<OcrWord> Words { get; } = new();
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    public sealed class OcrResult
    {
        public List<OcrLine> Lines { get; } = new();
    }

    public sealed class OcrEngine
    {
        // Windows' language tags for the tesseract languages this reader hands on to.
        static readonly Dictionary<string, string> Tags = new() { ["eng"] = "en-US", ["ara"] = "ar-SA" };
        readonly string lang;
        OcrEngine(string lang, Language l) { this.lang = lang; RecognizerLanguage = l; }

        public Language RecognizerLanguage { get; }

        // tesseract's stdout as text; the picture, when given, fed on its stdin.
        static string Run(byte[]? png, params string[] args)
            => System.Text.Encoding.UTF8.GetString(Ff.Run("tesseract", default, png == null ? null : i => i.Write(png, 0, png.Length), args));

        // The languages tesseract has installed, as Windows names them; none when tesseract is missing.
        public static IReadOnlyList<Language> AvailableRecognizerLanguages
        {
            get
            {
                try { return Run(null, "--list-langs").Split('\n').Select(l => l.Trim()).Where(Tags.ContainsKey).Select(l => new Language(Tags[l])).ToList(); }
                catch (Exception) { return new List<Language>(); }
            }
        }

        public static OcrEngine? TryCreateFromLanguage(Language l)
        {
            var code = Tags.FirstOrDefault(t => t.Value == l.LanguageTag).Key;
            return code != null && AvailableRecognizerLanguages.Any(a => a.LanguageTag == l.LanguageTag) ? new OcrEngine(code, l) : null;
        }

        // The user's own language when tesseract reads it, else none.
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            var mine = AvailableRecognizerLanguages.FirstOrDefault(l => l.LanguageTag.StartsWith(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase));
            return mine == null ? null : TryCreateFromLanguage(mine);
        }

        // tesseract's TSV: level 5 rows are words, grouped into lines by block, paragraph and line number.
        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
        {
            var r = new OcrResult();
            string key = "";
            // Windows' Arabic reader also reads the Latin letters among Arabic ones.
            foreach (var row in Run(DraveNor.Pdf.Png(bitmap.Px, bitmap.PixelWidth, bitmap.PixelHeight), "stdin", "stdout", "-l", lang == "ara" ? "ara+eng" : lang, "tsv").Split('\n').Skip(1).Select(l => l.TrimEnd('\r').Split('\t')))
            {
                if (row.Length < 12 || row[0] != "5" || row[11].Trim().Length == 0) continue;
                string k = row[2] + "/" + row[3] + "/" + row[4];
                if (k != key) { r.Lines.Add(new OcrLine()); key = k; }
                r.Lines[^1].Words.Add(new OcrWord { Text = row[11], BoundingRect = new Rect { X = double.Parse(row[6]), Y = double.Parse(row[7]), Width = double.Parse(row[8]), Height = double.Parse(row[9]) } });
            }
            return r;
        });
    }
}
