/*
 * Runs two image models on this machine: one enlarges a picture four times, tile by tile, and the
 * other makes a mask that becomes the picture's alpha. Each public entry point decodes the PNG,
 * takes the single-run gate, gets a cached inference session from Session, runs the model and
 * encodes the result back to PNG. Session first calls Ensure, which downloads and checksums the
 * model file if the local copy is missing or the wrong size. It then builds a session on the GPU
 * provider, or on the CPU if that fails. Sessions are cached by file name under a lock, and a
 * timer that fires every minute disposes them all once five minutes pass with no run and the gate
 * is free.
 */
using System.Buffers;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace DraveNor;

/// On-device AI: each model is fetched once, checked, and then run on this machine.
internal static class LocalAI
{
    /// The two models, each pinned by checksum.
    internal static readonly Model Upscaler = new(
        "realesrgan-x4plus.onnx",
        "https://huggingface.co/jonathanst29/tinier-upscale-models/resolve/899dc1e4b22bbf1955c2f1739c085edc080cb366/realesrgan-x4plus.onnx",
        "4ed6a45a8185bde6c8d7c7790a6e80e3c5b9f608946f634021068dd0fd0473c8",
        67051618, "AI Enhance");

    internal static readonly Model Cutter = new(
        "birefnet-lite-fp16.onnx",
        "https://huggingface.co/onnx-community/BiRefNet_lite-ONNX/resolve/de15b22ba131738a16dff04aab8bdf8dc32e3ac1/onnx/model_fp16.onnx",
        "d39b897ceb16ae654c1731f3dba0cf9b368d9cae74b5a57459b455cc8bfec402",
        114538221, "AI Cut-out");

    /// LOCALAPPDATA, because it is writable without elevation (Program Files is not).
    internal static string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VALNOVIK", "AI Models");

    /// The GPU is tried first. A model DirectML cannot take still runs on the CPU.
    internal static bool TryGpu = OperatingSystem.IsWindows();

    /// <summary>
    /// File is the name under Dir, and only the path and query of Url are used for the download.
    /// Sha256 is the lowercase hex digest and Bytes the exact size that Ensure checks, and What is
    /// the name shown in messages.
    /// </summary>
    internal sealed record Model(string File, string Url, string Sha256, long Bytes, string What);

    public static string PathOf(Model m) => Path.Combine(Dir, m.File);

    public static bool Have(Model m)
    {
        // Only the size is compared here; the checksum is checked once, in Ensure, before the file
        // is moved into place.
        var fi = new FileInfo(PathOf(m));
        return fi.Exists && fi.Length == m.Bytes;
    }

    public static Dictionary<string, object?> Status()
    {
        bool gpu;
        // A loaded upscaler session reports whether it really got the GPU; before one exists, the
        // planned TryGpu setting is used.
        lock (Lock)
            gpu = Sessions.TryGetValue(Upscaler.File, out var s) ? s.Gpu : TryGpu;
        // secsPerMP is 40 when the GPU is in use and 200 otherwise; model tells whether the
        // upscaler file is already on disk.
        return new() { ["ok"] = true, ["secsPerMP"] = gpu ? 40 : 200, ["model"] = Have(Upscaler) };
    }

    /// One run at a time.
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Guards only Sessions and _sweeper; whole runs are serialised by Gate.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Loaded sessions, keyed by model file name, each with whether it went to the GPU.
    /// </summary>
    private static readonly Dictionary<string, (InferenceSession S, bool Gpu)> Sessions = new();
    /// <summary>
    /// End time of the last run; Sweep frees the sessions five minutes after it.
    /// </summary>
    private static DateTime _used = DateTime.UtcNow;
    /// <summary>
    /// Made with the first cached session and never stopped.
    /// </summary>
    private static System.Threading.Timer? _sweeper;

    /// Turn a failure into words that name what the person can do about it.
    public static string Why(Exception e, Model m) => e switch
    {
        HttpRequestException or TaskCanceledException when !Have(m)
            => $"{m.What} needs the internet once, to get its model ({m.Bytes >> 20} MB) - connect and try again.",
        InvalidDataException => e.Message,
        OutOfMemoryException => m.What + ": not enough memory for this picture - try a smaller one.",
        _ => $"{m.What}: {e.Message}"
    };

    // --- Real-ESRGAN x4plus ----------------------------------------------------
    //
    // The picture is run as a grid of overlapping tiles, each four times larger on the
    // way out.

    private const int Tile = 128, Chop = 12;

    /// <summary>
    /// Each 128 x 128 tile is fed with a 12-pixel border on every side (152 x 152), the model
    /// returns 608 x 608, and only the central 512 x 512 is kept, so the model's own edge effects
    /// never reach tile seams.
    /// </summary>
    public static byte[] Upscale(byte[] png, Action<double, string> step, CancellationToken ct = default)
    {
        // Decoding happens before the gate, so an unreadable PNG fails without waiting behind
        // another run.
        var src = Img.FromPng(png) ?? throw new InvalidDataException("Could not read the picture.");
        // If cancelled while queued this throws before the try, so Release is not called for a
        // slot never taken.
        Gate.Wait(ct);
        try
        {
            var session = Session(Upscaler, step, ct);
            int w = src.W, h = src.H, ow = w * 4, oh = h * 4;
            var rgb = src.Bgra(1, 1, 1);
            // Tile counts round up: a 300-pixel-wide picture gives (300 + 127) / 128 = 3 columns,
            // the last only partly filled.
            int tw = (w + Tile - 1) / Tile, th = (h + Tile - 1) / Tile, n = tw * th, done = 0;
            const int inSz = Tile + 2 * Chop;
            // The long product keeps the buffer size from overflowing int on large outputs.
            var @out = new byte[(long)ow * oh * 4];
            // One tensor is reused for every tile; each pass overwrites all of its 3 x 152 x 152
            // values.
            var input = new DenseTensor<float>(new[] { 1, 3, inSz, inSz });
            string name = session.InputMetadata.Keys.First();
            for (int ty = 0; ty < th; ty++)
            for (int tx = 0; tx < tw; tx++)
            {
                ct.ThrowIfCancellationRequested();
                // Tile origins are shifted back by Chop, so the first tile starts at -12 and the
                // clamping below repeats the edge rows and columns into the border.
                int ox = tx * Tile - Chop, oy = ty * Tile - Chop;
                var buf = input.Buffer.Span;
                const int plane = inSz * inSz;
                for (int j = 0; j < inSz; j++)
                {
                    int sy = Math.Clamp(oy + j, 0, h - 1);
                    for (int i = 0; i < inSz; i++)
                    {
                        int sx = Math.Clamp(ox + i, 0, w - 1); // edge pixels repeat outwards
                        int o = (sy * w + sx) * 4, t = j * inSz + i;
                        // The source is BGRA, so byte 2 is red; the model takes planar RGB scaled
                        // to 0..1.
                        buf[t] = rgb[o + 2] / 255f; // R, G, B planes
                        buf[plane + t] = rgb[o + 1] / 255f;
                        buf[2 * plane + t] = rgb[o] / 255f;
                    }
                }
                using var res = session.Run(new[] { NamedOnnxValue.CreateFromTensor(name, input) });
                var d = Floats(res.First()); // 608 x 608
                // so is the border at four times scale (48); plane2 is 608 x 608 = 369664, one
                // colour plane of the output.
                const int so = Chop * 4, plane2 = (Tile * 4 + 2 * so) * (Tile * 4 + 2 * so);
                int rx = tx * Tile * 4, ry = ty * Tile * 4;
                // Edge tiles copy only what remains: for w = 300, ow = 1200, and the third tile
                // starts at 1024, so it copies 176 columns.
                int cw = Math.Min(Tile * 4, ow - rx), ch = Math.Min(Tile * 4, oh - ry);
                for (int y = 0; y < ch; y++)
                for (int x = 0; x < cw; x++)
                {
                    // Offsetting by so skips the 48-pixel border the model produced around each
                    // tile.
                    int s = (y + so) * (Tile * 4 + 2 * so) + x + so;
                    int o = ((ry + y) * ow + rx + x) * 4;
                    // The output planes are R, G, B, so plane 2 goes to byte 0 to write BGRA;
                    // alpha is always opaque.
                    @out[o] = B(d[2 * plane2 + s]); // BGRA
                    @out[o + 1] = B(d[plane2 + s]);
                    @out[o + 2] = B(d[s]);
                    @out[o + 3] = 255;
                }
                done++;
                step(done / (double)n, $"AI Enhance… {done * 100 / n}%");
            }
            return Pdf.Png(@out, ow, oh);
        }
        finally
        {
            // Stamped even when the run fails, so Sweep measures idle time from the end of every
            // run.
            _used = DateTime.UtcNow;
            Gate.Release();
        }
    }

    /// <summary>
    /// Returns a flat float copy of an output; half-precision values are converted so either model
    /// file is read the same way. Dense tensors are read straight from their buffer, and other
    /// layouts by enumeration.
    /// </summary>
    private static float[] Floats(DisposableNamedOnnxValue v)
    {
        if (v.ElementType == TensorElementType.Float16)
        {
            var h = v.AsTensor<Float16>();
            if (h is DenseTensor<Float16> dh)
            {
                var bufH = dh.Buffer.Span;
                var outArr = new float[bufH.Length];
                for (int i = 0; i < outArr.Length; i++)
                    outArr[i] = (float)bufH[i];
                return outArr;
            }
            return h.Select(x => (float)x).ToArray();
        }
        var t = v.AsTensor<float>();
        return t is DenseTensor<float> d ? d.Buffer.ToArray() : t.ToArray();
    }

    /// <summary>
    /// Maps 0..1 to a byte with rounding: 0.5 gives 0.5 * 255 + 0.5 = 128 after truncation. Values
    /// outside 0..1 clamp, and NaN becomes 0.
    /// </summary>
    private static byte B(float v) => (byte)(float.IsNaN(v) ? 0
        : Math.Clamp(v, 0f, 1f) * 255f + .5f);

    // --- Cut-out ----------------------------------------------------------------

    /// BiRefNet-lite's mask is multiplied into the picture's own alpha, so no pixel ends
    /// up more opaque than it was drawn.
    public static byte[] Cutout(byte[] png, Action<double, string> step, CancellationToken ct = default)
    {
        var src = Img.FromPng(png) ?? throw new InvalidDataException("Could not read the picture.");
        Gate.Wait(ct);
        try
        {
            var session = Session(Cutter, step, ct);
            // The model runs in one pass, so progress jumps straight to half.
            step(.5, "AI Cut-out…");
            int w = src.W, h = src.H;
            // Drawing onto an opaque white base fills transparent areas with white, so the model
            // sees a fully opaque picture.
            var back = Img.Solid(w, h, 1, 1, 1); // the model sees the picture over white
            back.Draw(src, 0, 0, w, h);
            var scaled = new Img(1024, 1024);
            // Stretched to the fixed 1024 x 1024 input whatever the aspect ratio; the mask is
            // stretched back the same way below.
            scaled.Draw(back, 0, 0, 1024, 1024);
            // Per-channel means and spreads; each straight colour is shifted and divided by them.
            const float r = .485f, g = .456f, b = .406f, sr = .229f, sg = .224f, sb = .225f;
            var input = new float[1024 * 1024 * 3];
            for (int i = 0; i < 1024 * 1024; i++)
            {
                // Dividing by alpha undoes premultiplication; zero alpha gives zeros instead of a
                // division by zero.
                float a = scaled.P[i * 4 + 3], s = a > 0 ? 1 / a : 0; // premultiplied -> straight
                input[i] = (scaled.P[i * 4 + 2] * s - r) / sr;
                input[1024 * 1024 + i] = (scaled.P[i * 4 + 1] * s - g) / sg;
                input[2 * 1024 * 1024 + i] = (scaled.P[i * 4] * s - b) / sb;
            }
            var meta = session.InputMetadata.First();
            // The tensor type follows the model's declared input, converting to half precision
            // when the model asks for it.
            var feed = meta.Value.ElementType == typeof(Float16)
                ? NamedOnnxValue.CreateFromTensor(meta.Key,
                    new DenseTensor<Float16>(input.Select(v => (Float16)v).ToArray(), new[] { 1, 3, 1024, 1024 }))
                : NamedOnnxValue.CreateFromTensor(meta.Key, new DenseTensor<float>(input, new[] { 1, 3, 1024, 1024 }));
            using var res = session.Run(new[] { feed });
            // Only the last 1024 x 1024 values are read, so if the output holds several maps the
            // final one is used.
            var m = Floats(res.First());
            if (m.Length < 1024 * 1024) throw new InvalidDataException("AI Cut-out: the model gave no mask.");
            var alpha = new float[1024 * 1024]; int kept = 0;
            for (int i = 0; i < alpha.Length; i++)
            {
                // The logistic function turns each raw score into an opacity between 0 and 1.
                alpha[i] = 1 / (1 + MathF.Exp(-m[m.Length - 1024 * 1024 + i]));
                if (alpha[i] > .5f) kept++;
            }
            // At least 1024 * 1024 * 0.002 = 2097 mask pixels must be over half opaque, or the
            // picture counts as having no subject.
            if (kept < (int)(1024 * 1024 * .002f)) throw new InvalidDataException(
                "No subject was found in this picture - try Background: Transparent instead.");
            var px = new byte[(long)w * h * 4];
            for (int y = 0; y < h; y++)
            {
                // Maps pixel centres into mask space for bilinear sampling: with h = 512, row 0
                // lands at 0.5 and blends mask rows 0 and 1 equally.
                float mfy = (y + .5f) * 1024f / h - .5f;
                int my0 = Math.Clamp((int)MathF.Floor(mfy), 0, 1023), my1 = Math.Min(1023, my0 + 1);
                float fy = Math.Clamp(mfy - my0, 0, 1);
                for (int x = 0; x < w; x++)
                {
                    float mfx = (x + .5f) * 1024f / w - .5f;
                    int mx0 = Math.Clamp((int)MathF.Floor(mfx), 0, 1023), mx1 = Math.Min(1023, mx0 + 1);
                    float fx = Math.Clamp(mfx - mx0, 0, 1);
                    float a = (alpha[my0 * 1024 + mx0] * (1 - fx) + alpha[my0 * 1024 + mx1] * fx) * (1 - fy)
                            + (alpha[my1 * 1024 + mx0] * (1 - fx) + alpha[my1 * 1024 + mx1] * fx) * fy;
                    int o = (y * w + x) * 4;
                    // Colour comes from the original picture, not the white-backed copy, made
                    // straight again; only alpha takes the mask.
                    float srcA = src.P[o + 3], invA = srcA > 0 ? 1 / srcA : 0;
                    px[o] = B(src.P[o] * invA); // straight = what the person drew
                    px[o + 1] = B(src.P[o + 1] * invA);
                    px[o + 2] = B(src.P[o + 2] * invA);
                    px[o + 3] = B(srcA * a); // never more opaque than what was drawn
                }
            }
            step(1, "AI Cut-out…");
            return Pdf.Png(px, w, h, false);
        }
        finally
        {
            _used = DateTime.UtcNow;
            Gate.Release();
        }
    }

    // --- One session, kept warm ------------------------------------------------

    private static InferenceSession Session(Model m, Action<double, string> step, CancellationToken ct)
    {
        // A cached session returns at once. Loading happens outside the lock because only Upscale
        // and Cutout call this, and both hold Gate.
        lock (Lock)
            if (Sessions.TryGetValue(m.File, out var hit)) return hit.S;
        // May download the model first, reporting progress through step.
        Ensure(m, step, ct);
        step(0, m.What + ": starting its model…");
        InferenceSession? s = null;
        bool gpu = false;
        if (TryGpu)
        {
            // Any failure building the GPU session leaves s null, so the CPU session below is
            // built instead.
            try
            {
                PreloadDirectML();
                var so = new SessionOptions
                {
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    EnableMemoryPattern = false,
                    ExecutionMode = ExecutionMode.ORT_SEQUENTIAL
                };
                so.AppendExecutionProvider_DML(0);
                s = new InferenceSession(PathOf(m), so);
                gpu = true;
            }
            catch (Exception) { s = null; }
        }
        if (s == null)
            s = new InferenceSession(PathOf(m), new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
            });
        lock (Lock)
        {
            Sessions[m.File] = (s, gpu);
            // The sweeper is made only once; its first tick comes 60 seconds after the first
            // session is cached.
            _sweeper ??= new System.Threading.Timer(_ => Sweep(), null, 60_000, 60_000);
        }
        return s;
    }

    /// DirectML.dll is loaded from onnxruntime.dll's own directory before a session is
    /// made, so the GPU provider finds it there.
    private static void PreloadDirectML()
    {
        try
        {
            // Make sure onnxruntime.dll is loaded, so its directory can be found.
            OrtEnv.Instance();
            // Scans the process's loaded modules for onnxruntime.dll to learn the folder it was
            // loaded from.
            foreach (System.Diagnostics.ProcessModule mod
                in System.Diagnostics.Process.GetCurrentProcess().Modules)
                if (string.Equals(mod.ModuleName, "onnxruntime.dll", StringComparison.OrdinalIgnoreCase))
                {
                    string dml = Path.Combine(Path.GetDirectoryName(mod.FileName) ?? "", "DirectML.dll");
                    if (!File.Exists(dml)) break; // CPU-only package
                    // Loading by full path puts the DLL in the process before the GPU provider
                    // looks for it.
                    NativeLibrary.Load(dml);
                    break;
                }
        }
        catch (Exception) { } // best effort: a session failure still falls back to CPU
    }

    private static void Sweep()
    {
        // Skips if a run ended under five minutes ago or a run holds the gate; Wait(0) takes the
        // gate without blocking, so sessions are not disposed during a run.
        if ((DateTime.UtcNow - _used).TotalMinutes < 5 || !Gate.Wait(0)) return;
        try
        {
            lock (Lock)
            {
                // After this, the next Session call builds a fresh session.
                foreach (var s in Sessions.Values) s.S.Dispose();
                Sessions.Clear();
            }
        }
        finally { Gate.Release(); }
    }

    private static void Ensure(Model m, Action<double, string> step, CancellationToken ct)
    {
        // A file of the right size skips the download entirely.
        if (Have(m)) return;
        Directory.CreateDirectory(Dir);
        // Bytes go to a .part file, so an interrupted download never sits under the name that Have
        // checks.
        var part = PathOf(m) + ".part";
        int mb = (int)(m.Bytes >> 20);
        step(0, $"{m.What}: getting its model, once ({mb} MB)…");
        using var hc = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        hc.DefaultRequestHeaders.UserAgent.ParseAdd("ALRAVIO/1.75 (Windows)");
        // Only Url's path and query are used, joined to the origin from Program.Origin. Reading
        // headers first lets the body stream instead of being buffered in memory.
        using var resp = hc.GetAsync(Program.Origin("https://huggingface.co") + new Uri(m.Url).PathAndQuery, HttpCompletionOption.ResponseHeadersRead, ct).GetAwaiter().GetResult();
        resp.EnsureSuccessStatusCode();
        using var sin = resp.Content.ReadAsStream(ct);
        using var @out = File.Create(part);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[1 << 20];
        long total = 0;
        int pct = -1;
        for (; ; )
        {
            int n = sin.Read(buf, 0, buf.Length);
            if (n == 0) break;
            // Cancellation is checked after every read, so at most one more 1 MiB chunk is
            // written.
            ct.ThrowIfCancellationRequested();
            @out.Write(buf, 0, n);
            hash.AppendData(buf, 0, n);
            total += n;
            // Progress is reported only when the whole percent changes, about a hundred times per
            // download; Max(1, …) guards a zero size.
            if ((int)(total * 100 / Math.Max(1, m.Bytes)) is var p && p != pct)
            {
                pct = p;
                step(Math.Min(1, total / (double)m.Bytes), $"{m.What}: getting its model, once ({total >> 20} of {mb} MB)…");
            }
        }
        // Lowercased so it compares equal to the stored lowercase digest.
        string got = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        if (total != m.Bytes || got != m.Sha256)
        {
            // The file is closed first so that the .part file can be deleted; a failed delete is
            // ignored because File.Create overwrites it on the next try.
            @out.Close();
            try { File.Delete(part); } catch (Exception) { }
            throw new InvalidDataException(m.What + ": its model did not arrive whole - try again.");
        }
        @out.Close();
        // Moved into place only after size and hash match; overwrite replaces any wrong-size file
        // that Have rejected.
        File.Move(part, PathOf(m), overwrite: true);
    }
}
