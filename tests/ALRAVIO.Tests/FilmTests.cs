using System.Drawing;
using System.Reflection;

namespace DraveNor.Tests;

// The rules the film rests on: its frame budget, build timing, transitions, the picture maths,
// the page's layers and the music.
public class FilmTests
{
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;
    static float[] Px(Img im, int x, int y) => im.P.Skip((y * im.W + x) * 4).Take(4).ToArray();
    static void Same(float[] want, float[] got, float tol = .01f) => Assert.True(want.Zip(got, (a, b) => Math.Abs(a - b) <= tol).All(x => x), $"[{string.Join(",", got)}] is not [{string.Join(",", want)}]");

    [Fact]
    public void TransitionsTakeTheirFramesFromTheOutgoingPage()
    {
        var pages = new List<byte[]> { App.Png(32, 18, Color.Red), App.Png(32, 18, Color.Blue) };
        var frames = new List<byte[]>();
        var (n, lost) = Film.Make(pages, J("{\"w\":33,\"h\":18,\"fps\":10,\"durs\":[1,0.1],\"tdur\":0.5}"), _ => null!, (px, k) => frames.Add(px), (k, t) => false);
        // 10 + 2 frames (0.1 s is raised to 0.2); the last five of the first page fade, never at 0 or 1.
        Assert.Equal(12, n);
        Assert.Empty(lost);
        Assert.Equal(32 * 18 * 4, frames[0].Length);
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, frames[4].Take(4));
        Assert.InRange(frames[5][2], 235, 237);
        Assert.InRange(frames[7][2], 127, 128);
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, frames[10].Take(4));
        Assert.Equal((16, 4320, 60), Film.Size(J("{\"w\":3,\"h\":9999,\"fps\":100}")));

        // A stop answered at the fourth frame ends the film there.
        frames.Clear();
        Assert.Throws<OperationCanceledException>(() => Film.Make(pages, J("{\"w\":32,\"h\":18,\"fps\":10,\"transition\":\"none\"}"), _ => null!, (px, k) => frames.Add(px), (k, t) => true));
        Assert.Equal(4, frames.Count);
    }

    [Fact]
    public void BuildsShrinkTheirGapThenTheirLengthWhenThePageIsShort()
    {
        var layers = string.Join(",", Enumerable.Range(0, 6).Select(i => $"{{\"b\":{i}}}"));
        VScene Scene(int nf, int tin, int tout) => new(Array.Empty<byte>(), J($"{{\"layers\":[{layers}]}}")) { Nf = nf, Tin = tin, Tout = tout, Kin = "slide" };
        var s = Scene(30, 0, 0);
        s.Time("fadeup", false, 30);
        Assert.Equal(new[] { .2, .24, .28 }, s.Builds.Take(3).Select(b => Math.Round(b.T0, 6)));
        Assert.Equal(.3, s.Builds[0].D);
        Assert.True(double.IsPositiveInfinity(s.Builds[5].X0));

        // With room: the usual gap and length; an incoming move starts them early; exits are
        // staggered to end before the outgoing transition.
        s = Scene(300, 24, 24);
        s.Time("slide", true, 30);
        Assert.Equal(-.72, s.Builds[0].T0, 6);
        Assert.Equal(-.72 + .13, s.Builds[1].T0, 6);
        Assert.Equal(.75, s.Builds[0].D);
        Assert.Equal(10 - .56 - .8 + .07, s.Builds[1].X0, 6);
        Assert.Equal(.45, s.Builds[1].Xd);
    }

    [Fact]
    public void EveryTransitionStartsOnTheOldPageAndEndsOnTheNew()
    {
        var film = new Film(32, 18, 30, "none", false, false, 0, 0, 0);
        Img a = Img.Solid(32, 18, 1, 0, 0), b = Img.Solid(32, 18, 0, 0, 1);
        foreach (var k in new[] { "slide", "whip", "zoomthrough", "blur", "wipe", "circle", "dip", "push", "zoom", "pagecurl", "bars", "copymachine", "flash", "fade" })
        {
            Same(Px(a, 16, 9), Px(film.Blend(k, a, b, 0, .1), 16, 9));
            Same(Px(b, 16, 9), Px(film.Blend(k, a, b, 1, .1), 16, 9));
        }
    }

    [Fact]
    public void ImgBlendsClipsAndTurnsAsTheFilmNeeds()
    {
        // Grey over red in each CSS mode (B, G, R, A).
        var want = new Dictionary<string, float[]>
        {
            ["multiply"] = new[] { 0, 0, .5f, 1 }, ["screen"] = new[] { .5f, .5f, 1, 1 }, ["overlay"] = new[] { 0, 0, 1f, 1 },
            ["darken"] = new[] { 0, 0, .5f, 1 }, ["lighten"] = new[] { .5f, .5f, 1, 1 }, ["color-dodge"] = new[] { 0, 0, 1f, 1 },
            ["color-burn"] = new[] { 0, 0, 1f, 1 }, ["hard-light"] = new[] { 0, 0, 1f, 1 }, ["soft-light"] = new[] { 0, 0, 1f, 1 },
            ["difference"] = new[] { .5f, .5f, .5f, 1 }, ["exclusion"] = new[] { .5f, .5f, .5f, 1 }, ["hue"] = new[] { .3f, .3f, .3f, 1 },
            ["saturation"] = new[] { .3f, .3f, .3f, 1 }, ["color"] = new[] { .3f, .3f, .3f, 1 }, ["luminosity"] = new[] { .2857f, .2857f, 1, 1 },
        };
        foreach (var kv in want)
        {
            var red = Img.Solid(1, 1, 1, 0, 0);
            red.Draw(Img.Solid(1, 1, .5f, .5f, .5f), 0, 0, 1, 1, 1, kv.Key);
            Same(kv.Value, red.P);
        }
        // At half strength: half the mix plus half the backdrop; over nothing, the source as it is.
        var half = Img.Solid(1, 1, 1, 0, 0);
        half.Draw(Img.Solid(1, 1, .5f, .5f, .5f), 0, 0, 1, 1, .5, "multiply");
        Same(new[] { 0, 0, .75f, 1 }, half.P);
        var clear = new Img(1, 1);
        clear.Draw(Img.Solid(1, 1, .5f, .5f, .5f, .5f), 0, 0, 1, 1, 1, "multiply");
        Same(new[] { .25f, .25f, .25f, .5f }, clear.P);

        // Scaled into a clip: only pixels whose centres are inside are touched.
        var c = new Img(8, 8);
        c.Draw(Img.Solid(2, 2, 1, 1, 1), 0, 0, 8, 8, 1, null, (2, 2, 6, 5));
        Assert.Equal(12, Enumerable.Range(0, 64).Count(i => c.P[i * 4 + 3] > 0));
        Same(new float[] { 1, 1, 1, 1 }, Px(c, 5, 4));

        // Row vectors: (u, v) -> (2 - v, u); the red left pixel lands at (1, 0), the blue one below it.
        var src = Img.FromBgra(new byte[] { 0, 0, 255, 255, 255, 0, 0, 255 }, 2, 1);
        var t = new Img(3, 3);
        t.DrawAffine(src, new double[] { 0, 1, -1, 0, 2, 0 });
        Same(new float[] { 0, 0, 1, 1 }, Px(t, 1, 0));
        Same(new float[] { 1, 0, 0, 1 }, Px(t, 1, 1));
        Assert.Equal(0, Px(t, 0, 0)[3]);

        // A blur keeps what it spreads within three radii; a sideways streak stays on its row.
        var dot = new Img(21, 21);
        dot.P[(10 * 21 + 10) * 4 + 3] = 1;
        var bl = dot.Blur(2);
        Assert.Equal(1, bl.P.Sum(), 2);
        Assert.Equal(0, Px(bl, 3, 10)[3]);
        Assert.True(Px(bl, 4, 10)[3] > 0);
        var st = dot.Motion(6, 0);
        Assert.Equal(1, st.P.Sum(), 2);
        Assert.Equal(0, Px(st, 10, 9)[3]);
        Assert.True(Px(st, 13, 10)[3] > 0);
    }

    [Fact]
    public void PagesReadTheirLayersAndFitThemToTheFilm()
    {
        var png = Convert.ToBase64String(App.Png(4, 4, Color.White));
        var s = new VScene(App.Png(32, 32, Color.Red), J($@"{{""layers"":[
            {{""png"":""{png}"",""x"":10,""y"":5,""w"":0,""h"":20,""b"":-2,""bl"":""multiply""}},
            {{""png"":""{png}"",""b"":3,""still"":true,""mv"":{{""path"":""a.mp4""}}}},
            {{""b"":1,""mv"":7}}],
            ""morph"":[[0,1],[2]],""keep"":[[1,0]]}}"));
        Assert.Equal(3, s.Layers.Count);
        Assert.Equal(new R(10, 5, 1, 20), s.Layers[0].Rp);
        Assert.Equal((0, "multiply"), (s.Layers[0].B, s.Layers[0].Bl));
        Assert.True(s.Layers[1].Still && s.Layers[1].Mv != null);
        Assert.True(s.Layers[2].Png == null && s.Layers[2].Mv == null);
        Assert.Equal(2, s.Builds.Length);
        Assert.Equal(new List<(int, int)> { (0, 1) }, s.Morph);
        Assert.Equal(new List<(int, int)> { (1, 0) }, s.Keep);

        // A square page in a wide film sits in the middle at the film's height.
        s.Load(64, 36);
        Assert.Equal(new R(14, 0, 36, 36), s.Page);
        Assert.Equal(new R(14 + 11.25, 5.625, 1.125, 22.5), s.Layers[0].Fr);
        Assert.Equal(s.Layers[0].Fr, s.Builds[0].Rect);
        Assert.Null(s.Layers[2].Im);
        Same(new float[] { 0, 0, 1, 1 }, Px(s.Base!, 14, 0));
        Assert.Equal(0, Px(s.Base!, 13, 0)[3]);
    }

    static byte[] Wav(int rate, short bits, int n, short v)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        void Tag(string s) => w.Write(System.Text.Encoding.ASCII.GetBytes(s));
        Tag("RIFF"); w.Write(36 + n * 2); Tag("WAVEfmt "); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write(bits);
        Tag("data"); w.Write(n * 2);
        for (int i = 0; i < n; i++) w.Write(v);
        return m.ToArray();
    }

    [Fact]
    public void MusicIsCutToTheFilmFadedAndHandedOutInTenthsOfASecond()
    {
        var pcm = typeof(VideoSave).GetNestedType("Pcm", BindingFlags.NonPublic)!;
        object? Parse(byte[] w, double film) => pcm.GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { w, film });
        Assert.Null(Parse(Wav(8000, 8, 100, 1), 3));
        Assert.Null(Parse(new byte[100], 3));

        // 4 s of a steady 10000 for a 3 s film: 24000 frames, in at 0.75 s, out over the last second.
        var p = Parse(Wav(8000, 16, 32000, 10000), 3)!;
        (byte[] d, TimeSpan t, TimeSpan dur)? Chunk(int k) => ((byte[], TimeSpan, TimeSpan)?)pcm.GetMethod("Chunk")!.Invoke(p, new object[] { k });
        var all = Enumerable.Range(0, 6).Select(k => Chunk(k)!.Value).ToList();
        Assert.Null(Chunk(6));
        Assert.Equal(TimeSpan.FromTicks(5512500), all[1].t);
        Assert.Equal(1950 * 2, all[5].d.Length);
        var s = all.SelectMany(c => c.d).ToArray();
        short At(int i) => BitConverter.ToInt16(s, i * 2);
        Assert.Equal(0, At(0));
        Assert.Equal(5000, At(3000));
        Assert.Equal(10000, At(12000));
        Assert.Equal(5000, At(20000));
        Assert.InRange(At(23999), 0, 2);
    }
}
