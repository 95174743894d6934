using System.Collections;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DraveNor.Tests;

public class LocalAITests
{
    // A protobuf message written field by field: enough of ONNX's ModelProto for a tiny model.
    sealed class Pb
    {
        readonly MemoryStream m = new();
        void Var(ulong v) { for (; v >= 0x80; v >>= 7) m.WriteByte((byte)(v | 0x80)); m.WriteByte((byte)v); }
        public Pb I(int f, long v) { Var((ulong)f << 3); Var((ulong)v); return this; }
        public Pb B(int f, byte[] b) { Var((ulong)f << 3 | 2); Var((ulong)b.Length); m.Write(b, 0, b.Length); return this; }
        public Pb S(int f, string s) => B(f, System.Text.Encoding.UTF8.GetBytes(s));
        public Pb M(int f, Pb p) => B(f, p.Bytes);
        public byte[] Bytes => m.ToArray();
    }

    const int F32 = 1, F16 = 10;

    // A graph input or output: element type and dims (a name for a free one).
    static Pb Value(string name, int type, params object[] dims)
    {
        var shape = new Pb();
        foreach (var d in dims) shape.M(1, d is string s ? new Pb().S(2, s) : new Pb().I(1, (int)d));
        return new Pb().S(1, name).M(2, new Pb().M(1, new Pb().I(1, type).M(2, shape)));
    }

    static Pb Floats(string name, params float[] v)
    {
        var raw = new byte[v.Length * 4];
        Buffer.BlockCopy(v, 0, raw, 0, raw.Length);
        return new Pb().I(1, v.Length).I(2, F32).S(8, name).B(9, raw);
    }

    static Pb Node(string op, string[] ins, string output, Pb? attr = null)
    {
        var n = new Pb();
        foreach (var i in ins) n.S(1, i);
        n.S(2, output).S(4, op);
        return attr == null ? n : n.M(5, attr);
    }

    // The model written where LocalAI looks, padded with an unknown field to the real one's size so Have takes it;
    // the session LocalAI keeps for the last one is dropped.
    static void Write(LocalAI.Model m, Pb graph)
    {
        var head = new Pb().I(1, 8).M(8, new Pb().I(2, 13)).M(7, graph).Bytes;
        long pad = m.Bytes - head.Length - 2 - 4; // field 999's tag, the length's four bytes
        var all = new Pb().B(999, new byte[pad]).Bytes;
        Directory.CreateDirectory(LocalAI.Dir);
        using (var f = File.Create(LocalAI.PathOf(m))) { f.Write(head, 0, head.Length); f.Write(all, 0, all.Length); }
        Assert.True(LocalAI.Have(m));
        Fresh();
    }

    static void Fresh() => ((IDictionary)typeof(LocalAI).GetField("Sessions", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();

    // Real-ESRGAN's shape: [1,3,h,w] in, [1,3,4h,4w] out; each pixel repeated 4x4.
    static void Upscaler() => Write(LocalAI.Upscaler, new Pb()
        .M(1, Node("Resize", new[] { "input", "", "scales" }, "output"))
        .M(5, Floats("scales", 1, 1, 4, 4))
        .M(11, Value("input", F32, 1, 3, "h", "w")).M(12, Value("output", F32, 1, 3, "H", "W")));

    // BiRefNet's shape: [1,3,1024,1024] in, a [1,1,1024,1024] score out, high where the picture is darker than white.
    static void Cutter(int type)
    {
        var g = new Pb();
        string x = "input_image";
        if (type == F16) { g.M(1, Node("Cast", new[] { x }, "x", new Pb().S(1, "to").I(3, F32).I(20, 2))); x = "x"; }
        g.M(1, Node("ReduceMean", new[] { x }, "mean", new Pb().S(1, "axes").I(8, 1).I(20, 7)))
         .M(1, Node("Mul", new[] { "mean", "k" }, "n")).M(1, Node("Add", new[] { "n", "c" }, type == F16 ? "o" : "mask"));
        if (type == F16) g.M(1, Node("Cast", new[] { "o" }, "mask", new Pb().S(1, "to").I(3, F16).I(20, 2)));
        Write(LocalAI.Cutter, g.M(5, Floats("k", -8)).M(5, Floats("c", 12))
            .M(11, Value("input_image", type, 1, 3, 1024, 1024)).M(12, Value("mask", type, 1, 1, 1024, 1024)));
    }

    // A picture's pixels as straight BGRA bytes.
    static (int W, int H, byte[] P) Pixels(byte[] png)
    {
        using var b = new Bitmap(new MemoryStream(png));
        var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var p = new byte[b.Width * b.Height * 4];
        for (int y = 0; y < b.Height; y++) Marshal.Copy(d.Scan0 + y * d.Stride, p, y * b.Width * 4, b.Width * 4);
        b.UnlockBits(d);
        return (b.Width, b.Height, p);
    }

    // Every pixel a colour of its own place.
    static byte[] Noise(int w, int h)
    {
        using var b = new Bitmap(w, h);
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) b.SetPixel(x, y, Color.FromArgb((x * 37 + y * 11) & 255, (x * 5 ^ y * 13) & 255, (x + y * 7) * 3 & 255));
        var m = new MemoryStream();
        b.Save(m, ImageFormat.Png);
        return m.ToArray();
    }

    static JsonElement Ok(JsonElement a) { Assert.True(a.GetProperty("ok").GetBoolean(), a.ToString()); return a; }
    static byte[] B64(JsonElement a) => Convert.FromBase64String(Ok(a).GetProperty("b64").GetString()!);

    [Fact]
    public void EnhanceGivesFourTimesThePictureInSixTiles()
    {
        Upscaler();
        var p = Page.New();
        var src = Pixels(Noise(300, 200));
        var got = Pixels(B64(p.Ask("ai.enhance", new { b64 = Convert.ToBase64String(Noise(300, 200)) })));
        Assert.Equal((1200, 800), (got.W, got.H));
        Assert.Equal(src.P.Skip((199 * 300 + 299) * 4).Take(4), got.P.Skip((799 * 1200 + 1199) * 4).Take(4));
        var steps = p.Steps;
        // Starting the model, then one step a tile.
        Assert.Equal(Enumerable.Range(0, 7).Select(k => k / 6.0), steps.Select(s => s.GetProperty("step").GetDouble()));
        Assert.Equal("AI Enhance… 100%", steps[6].GetProperty("text").GetString());

        // A stop asked before a run ends it at the next tile.
        _ = Api.Handle(p, JsonSerializer.Serialize(new { op = "stop", t = "s", of = "e" }));
        _ = Api.Handle(p, JsonSerializer.Serialize(new { op = "ai.enhance", t = "e", b64 = Convert.ToBase64String(Noise(300, 200)) }));
        App.Until(() => { lock (p.Got) return p.Got.Any(g => g.GetProperty("t").GetString() == "e" && g.TryGetProperty("ok", out _)); });
        Assert.Equal("Cancelled.", p.Got.Last(g => g.GetProperty("t").GetString() == "e").GetProperty("error").GetString());
        Assert.Equal(1, p.Steps.Count(s => s.GetProperty("t").GetString() == "e"));
    }

    [Fact]
    public void TilesCoverThePictureToItsEdges()
    {
        Upscaler();
        // Smaller than one tile, exactly two, and one past a tile each way.
        foreach (var (w, h) in new[] { (5, 3), (256, 128), (129, 257) }) {
            var src = Pixels(Noise(w, h));
            var got = Pixels(LocalAI.Upscale(Noise(w, h), (_, _) => { }));
            Assert.Equal((w * 4, h * 4), (got.W, got.H));
            for (int y = 0; y < got.H; y++)
            for (int x = 0; x < got.W; x++)
            for (int k = 0; k < 4; k++)
                if (got.P[(y * got.W + x) * 4 + k] != src.P[(y / 4 * w + x / 4) * 4 + k]) Assert.Fail($"{w}x{h}: pixel {x},{y}");
        }
    }

    [Fact]
    public void CutoutKeepsTheSubjectOrFindsNone()
    {
        Cutter(F16);
        var p = Page.New();
        var png = App.Png(120, 80, Color.White, g => {
            g.FillRectangle(Brushes.Black, 30, 20, 60, 40);
            using var half = new SolidBrush(Color.FromArgb(128, 100, 50, 0));
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.FillRectangle(half, 50, 30, 20, 20);
        });
        var got = Pixels(B64(p.Ask("ai.cutout", new { b64 = Convert.ToBase64String(png) })));
        Assert.Equal((120, 80), (got.W, got.H));
        byte[] At(int x, int y) => got.P.Skip((y * 120 + x) * 4).Take(4).ToArray();
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, At(35, 25));
        Assert.Equal(0, At(10, 10)[3]);
        Assert.Equal(0, At(110, 70)[3]);
        // Colour stays as drawn, alpha at most the drawing's own.
        Assert.Equal(Pixels(png).P.Skip((40 * 120 + 60) * 4).Take(4), At(60, 40));
        Assert.Equal(128, At(60, 40)[3]);
        Assert.Equal(1.0, p.Steps.Last().GetProperty("step").GetDouble());

        var none = p.Ask("ai.cutout", new { b64 = Convert.ToBase64String(App.Png(120, 80, Color.White)) });
        Assert.Equal("No subject was found in this picture - try Background: Transparent instead.", none.GetProperty("error").GetString());
    }

    [Fact]
    public void MaskIsScaledBackToThePicture()
    {
        // A float model this time: the mask comes back at 1024x1024 whatever the picture's shape.
        Cutter(F32);
        var png = App.Png(300, 12, Color.White, g => g.FillRectangle(Brushes.Black, 0, 0, 100, 12));
        var got = Pixels(LocalAI.Cutout(png, (_, _) => { }));
        Assert.Equal((300, 12), (got.W, got.H));
        for (int y = 0; y < 12; y++)
        for (int x = 0; x < 300; x++) {
            int a = got.P[(y * 300 + x) * 4 + 3];
            if (x < 98 ? a < 250 : x > 101 && a > 5) Assert.Fail($"alpha {a} at {x},{y}");
        }
    }

    [Fact]
    public void WithoutItsModelStatusSaysSoAndTheJobsAskForTheInternet()
    {
        var p = Page.New();
        foreach (var m in new[] { LocalAI.Upscaler, LocalAI.Cutter }) File.Delete(LocalAI.PathOf(m));
        Fresh();
        var st = Ok(p.Ask("ai.status"));
        Assert.False(st.GetProperty("model").GetBoolean());
        Assert.Equal(200, st.GetProperty("secsPerMP").GetInt32());

        // The model site here is the stand-in services, which know no model.
        var b64 = Convert.ToBase64String(App.Png(8, 8, Color.Black));
        Assert.Equal("AI Enhance needs the internet once, to get its model (63 MB) - connect and try again.", p.Ask("ai.enhance", new { b64 }).GetProperty("error").GetString());
        Services.Shared.Last("/jonathanst29/tinier-upscale-models/resolve/");

        Upscaler();
        Assert.True(Ok(p.Ask("ai.status")).GetProperty("model").GetBoolean());
    }
}
