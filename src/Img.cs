/*
 * Holds a picture as floats, four per pixel in B, G, R, A order, with colour premultiplied by
 * alpha. Pictures come in from PNG bytes, raw BGRA bytes or a solid colour, and go out as opaque
 * BGRA bytes flattened over a colour. Draw and DrawAffine composite one Img onto another through
 * Paint, which maps each target pixel back into the source, supersamples it, and applies
 * source-over or a CSS blend mode through Mix. Blur, Motion and Zoom return new pictures built
 * from weighted samples. Crop, Fade and Mask change this one in place.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DraveNor;

// The picture the film and the local AI draw with: BGRA, premultiplied, 0..1 floats.
internal sealed class Img : ICloneable
{
    public readonly int W, H;
    public readonly float[] P;

    /// <summary>
    /// Sizes below 1 become 1, so Img(0, 0) is a single clear pixel.
    /// </summary>
    public Img(int w, int h) { W = Math.Max(1, w); H = Math.Max(1, h); P = new float[W * H * 4]; }

    public object Clone() { var o = new Img(W, H); Array.Copy(P, o.P, P.Length); return o; }

    public static Img Solid(int w, int h, float r, float g, float b, float a = 1)
    {
        var o = new Img(w, h);
        // Stored premultiplied: Solid(w, h, 1, 0, 0, .5) gives B 0, G 0, R .5, A .5.
        for (int i = 0; i < o.P.Length; i += 4) { o.P[i] = b * a; o.P[i + 1] = g * a; o.P[i + 2] = r * a; o.P[i + 3] = a; }
        return o;
    }

    public static Img FromBgra(byte[] d, int w, int h)
    {
        var o = new Img(w, h);
        // Scales each byte to 0..1 as it stands, without premultiplying. FromPng premultiplies
        // afterwards.
        for (int i = 0; i < o.P.Length; i++) o.P[i] = d[i] / 255f;
        return o;
    }

    // Null when the bytes are not a picture System.Drawing can read.
    public static Img? FromPng(byte[] png)
    {
        try
        {
            using var bm = new Bitmap(new MemoryStream(png));
            // In memory, Format32bppArgb is laid out B, G, R, A, which matches P. Rows are copied
            // one at a time because Stride can exceed the width times 4.
            var bd = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var d = new byte[bm.Width * bm.Height * 4];
            for (int y = 0; y < bm.Height; y++) Marshal.Copy(bd.Scan0 + y * bd.Stride, d, y * bm.Width * 4, bm.Width * 4);
            bm.UnlockBits(bd);
            var o = FromBgra(d, bm.Width, bm.Height);
            // GDI+ hands out straight colour.
            for (int i = 0; i < o.P.Length; i += 4) { float a = o.P[i + 3]; o.P[i] *= a; o.P[i + 1] *= a; o.P[i + 2] *= a; }
            return o;
        }
        catch (Exception) { return null; }
    }

    // Flattened over the colour, opaque.
    public byte[] Bgra(float r, float g, float b)
    {
        var o = new byte[P.Length];
        for (int i = 0; i < P.Length; i += 4)
        {
            // k is the share of the backdrop that shows through. A pixel with A .25 and
            // premultiplied R .25, over white, gives .25 + .75 = 1, so R is 255.
            float k = 1 - P[i + 3];
            o[i] = B8(P[i] + b * k); o[i + 1] = B8(P[i + 1] + g * k); o[i + 2] = B8(P[i + 2] + r * k); o[i + 3] = 255;
        }
        return o;
    }

    /// <summary>
    /// Clamps to 0..1, then rounds to the nearest of 0..255.
    /// </summary>
    static byte B8(float v) => (byte)(v <= 0 ? 0 : v >= 1 ? 255 : v * 255 + .5f);

    public void Draw(Img src, double x, double y, double w, double h, double alpha = 1, string? blend = null, (double x0, double y0, double x1, double y1)? clip = null)
        => Paint(src, new[] { w / src.W, 0, 0, h / src.H, x, y }, true, alpha, blend, clip);

    public void DrawAffine(Img src, double[] m) => Paint(src, m, false, 1, null, null);

    // Source-over through a row-vector matrix from source pixels to these; each pixel averages
    // enough samples to cover its footprint when shrinking. Axis-aligned draws clamp at the
    // source's edge (its box is the edge); turned ones fade out past it.
    void Paint(Img s, double[] m, bool edge, double alpha, string? blend, (double x0, double y0, double x1, double y1)? clip)
    {
        double det = m[0] * m[3] - m[1] * m[2];
        if (Math.Abs(det) < 1e-12 || alpha <= 0) return;
        // Inverts the 2 by 2 part and the translation, so a target point maps back to source
        // pixels.
        double i0 = m[3] / det, i1 = -m[1] / det, i2 = -m[2] / det, i3 = m[0] / det, i4 = -(m[4] * i0 + m[5] * i2), i5 = -(m[4] * i1 + m[5] * i3);
        // The source's four corners in target space. Their bounds, cut to the clip and the
        // picture, decide which pixels are visited.
        double[] cx = { m[4], m[4] + s.W * m[0], m[4] + s.H * m[2], m[4] + s.W * m[0] + s.H * m[2] };
        double[] cy = { m[5], m[5] + s.W * m[1], m[5] + s.H * m[3], m[5] + s.W * m[1] + s.H * m[3] };
        var c = clip ?? (0, 0, W, H);
        int xa = Math.Max(0, (int)Math.Floor(Math.Max(cx.Min(), c.x0))), xb = Math.Min(W, (int)Math.Ceiling(Math.Min(cx.Max(), c.x1)));
        int ya = Math.Max(0, (int)Math.Floor(Math.Max(cy.Min(), c.y0))), yb = Math.Min(H, (int)Math.Ceiling(Math.Min(cy.Max(), c.y1)));
        // n is samples per axis: how many source pixels one target pixel spans, rounded up, from 1
        // to 8. Drawing 1000 pixels into 250 gives 4, so 16 samples. The 1e-9 keeps an exact 2
        // that float error nudges up from becoming 3.
        int n = Math.Min(8, Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Sqrt(i0 * i0 + i1 * i1), Math.Sqrt(i2 * i2 + i3 * i3)) - 1e-9)));
        float al = (float)Math.Min(1, alpha);
        Parallel.For(ya, Math.Max(ya, yb), py =>
        {
            var q = new float[4];
            for (int px = xa; px < xb; px++)
            {
                q[0] = q[1] = q[2] = q[3] = 0;
                for (int sy = 0; sy < n; sy++)
                    for (int sx = 0; sx < n; sx++)
                    {
                        double dx = px + (sx + .5) / n, dy = py + (sy + .5) / n;
                        // Samples outside the clip add nothing, so pixels cut by the clip get
                        // partial coverage.
                        if (dx < c.x0 || dx >= c.x1 || dy < c.y0 || dy >= c.y1) continue;
                        double u = dx * i0 + dy * i2 + i4, v = dx * i1 + dy * i3 + i5;
                        // Samples outside the source box are skipped, so the clamp inside Sample
                        // only reaches bilinear neighbours at the border.
                        if (edge && (u < 0 || v < 0 || u >= s.W || v >= s.H)) continue;
                        s.Sample(u, v, edge, q, 1f / (n * n));
                    }
                float sa = q[3] * al;
                if (sa <= 0) continue;
                int o = (py * W + px) * 4;
                float da = P[o + 3];
                if (blend == null || da <= 0 || !Modes.Contains(blend))
                    for (int k = 0; k < 4; k++) P[o + k] = q[k] * al + P[o + k] * (1 - sa);
                else
                {
                    // Blend modes work on straight colour, so both sides are divided by their
                    // alpha; da and q[3] are above zero here. A mode outside Modes falls back to
                    // source-over.
                    var (r, g, b) = Mix(blend, (P[o + 2] / da, P[o + 1] / da, P[o] / da), (q[2] / q[3], q[1] / q[3], q[0] / q[3]));
                    float[] bm = { (float)b, (float)g, (float)r };
                    // Three shares: the source where the backdrop is clear, the blend where both
                    // are present, and the backdrop where the source is clear.
                    for (int k = 0; k < 3; k++) P[o + k] = q[k] * al * (1 - da) + sa * da * bm[k] + P[o + k] * (1 - sa);
                    P[o + 3] = sa + da * (1 - sa);
                }
            }
        });
    }

    // Adds w times the bilinear sample at (u, v) (pixel units, centres at .5) to q; past the edge
    // it repeats the border pixels, or counts as clear.
    void Sample(double u, double v, bool clamp, float[] q, float w)
    {
        // The .5 shift puts pixel centres on whole numbers, so u = .5 reads pixel 0 alone.
        double x = u - .5, y = v - .5;
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        float fx = (float)(x - x0), fy = (float)(y - y0);
        for (int j = 0; j < 2; j++)
            for (int i = 0; i < 2; i++)
            {
                int xi = x0 + i, yi = y0 + j;
                float k = w * (i == 0 ? 1 - fx : fx) * (j == 0 ? 1 - fy : fy);
                // Zero weights are skipped, so a sample exactly on a centre never reads a
                // neighbour past the edge.
                if (k == 0) continue;
                if (clamp) { xi = Math.Min(W - 1, Math.Max(0, xi)); yi = Math.Min(H - 1, Math.Max(0, yi)); }
                else if (xi < 0 || yi < 0 || xi >= W || yi >= H) continue;
                int o = (yi * W + xi) * 4;
                q[0] += P[o] * k; q[1] += P[o + 1] * k; q[2] += P[o + 2] * k; q[3] += P[o + 3] * k;
            }
    }

    // The CSS blend modes PdfOut knows, on straight colour (r, g, b): backdrop b, source s.
    static readonly HashSet<string> Modes = new() { "multiply", "screen", "overlay", "darken", "lighten", "color-dodge", "color-burn", "hard-light", "soft-light", "difference", "exclusion", "hue", "saturation", "color", "luminosity" };

    static (double, double, double) Mix(string mode, (double r, double g, double b) cb, (double r, double g, double b) cs)
    {
        switch (mode)
        {
            // These four modes work on the whole colour. All the others go channel by channel
            // through One.
            case "hue": return Lum(Sat(cs, SatOf(cb)), LumOf(cb));
            case "saturation": return Lum(Sat(cb, SatOf(cs)), LumOf(cb));
            case "color": return Lum(cs, LumOf(cb));
            case "luminosity": return Lum(cb, LumOf(cs));
        }
        return (One(mode, cb.r, cs.r), One(mode, cb.g, cs.g), One(mode, cb.b, cs.b));
    }

    /// <summary>
    /// overlay is hard-light with backdrop and source swapped.
    /// </summary>
    static double One(string mode, double b, double s) => mode switch
    {
        "multiply" => b * s,
        "screen" => b + s - b * s,
        "overlay" => One("hard-light", s, b),
        "darken" => Math.Min(b, s),
        "lighten" => Math.Max(b, s),
        "color-dodge" => b <= 0 ? 0 : s >= 1 ? 1 : Math.Min(1, b / (1 - s)),
        "color-burn" => b >= 1 ? 1 : s <= 0 ? 0 : 1 - Math.Min(1, (1 - b) / s),
        "hard-light" => s <= .5 ? b * 2 * s : One("screen", b, 2 * s - 1),
        "soft-light" => s <= .5 ? b - (1 - 2 * s) * b * (1 - b) : b + (2 * s - 1) * ((b <= .25 ? ((16 * b - 12) * b + 4) * b : Math.Sqrt(b)) - b),
        "difference" => Math.Abs(b - s),
        _ => b + s - 2 * b * s,   // exclusion
    };

    static double LumOf((double r, double g, double b) c) => .3 * c.r + .59 * c.g + .11 * c.b;
    static double SatOf((double r, double g, double b) c) => Math.Max(c.r, Math.Max(c.g, c.b)) - Math.Min(c.r, Math.Min(c.g, c.b));

    static (double, double, double) Lum((double r, double g, double b) c, double l)
    {
        // Moves every channel by the same amount to reach luminosity l, then pulls the result back
        // into range.
        double d = l - LumOf(c), r = c.r + d, g = c.g + d, b = c.b + d;
        double n = Math.Min(r, Math.Min(g, b)), x = Math.Max(r, Math.Max(g, b));
        // Brought back into 0..1 keeping the luminosity.
        double F(double v) => n < 0 ? l + (v - l) * l / (l - n) : x > 1 ? l + (v - l) * (1 - l) / (x - l) : v;
        return (F(r), F(g), F(b));
    }

    static (double, double, double) Sat((double r, double g, double b) c, double s)
    {
        double n = Math.Min(c.r, Math.Min(c.g, c.b)), x = Math.Max(c.r, Math.Max(c.g, c.b));
        // A grey colour, whose channels are all equal, gives 0 in every channel.
        double F(double v) => x > n ? (v - n) * s / (x - n) : 0;
        return (F(c.r), F(c.g), F(c.b));
    }

    // Clears everything whose centre lies outside the box.
    public void Crop(double x0, double y0, double x1, double y1)
    {
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                if (x + .5 < x0 || x + .5 >= x1 || y + .5 < y0 || y + .5 >= y1) Array.Clear(P, (y * W + x) * 4, 4);
    }

    /// <summary>
    /// Because colour is premultiplied, scaling all four channels fades the picture evenly. An a of
    /// 1 or more leaves it unchanged.
    /// </summary>
    public void Fade(double a) { if (a < 1) for (int i = 0; i < P.Length; i++) P[i] *= (float)a; }

    public void Mask(Func<int, int, float> m)
    {
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++) { float k = m(x, y); int o = (y * W + x) * 4; for (int c = 0; c < 4; c++) P[o + c] *= k; }
    }

    public static Img Dissolve(Img a, Img b, double t) => Masked(a, b, (_, _) => (float)t);

    // a where m is 0, b where it is 1.
    public static Img Masked(Img a, Img b, Func<int, int, float> m)
    {
        // The result takes a's size, and b is read at a's indices, so b must be at least as large.
        var o = new Img(a.W, a.H);
        for (int y = 0; y < a.H; y++)
            for (int x = 0; x < a.W; x++)
            {
                float k = m(x, y); int i = (y * a.W + x) * 4;
                for (int c = 0; c < 4; c++) o.P[i + c] = a.P[i + c] * (1 - k) + b.P[i + c] * k;
            }
        return o;
    }

    // Gaussian with the radius as its sigma, across then down; outside counts as clear.
    public Img Blur(double radius)
    {
        // The kernel reaches three sigmas on each side: radius 2 gives 6, so 13 taps scaled to sum
        // to 1. A zero or negative radius returns a copy.
        int r = (int)Math.Ceiling(radius * 3);
        if (r < 1) return (Img)Clone();
        var k = Enumerable.Range(-r, 2 * r + 1).Select(i => Math.Exp(-i * i / (2 * radius * radius))).ToArray();
        double sum = k.Sum();
        var kf = k.Select(v => (float)(v / sum)).ToArray();
        Img Pass(Img s, int dx, int dy)
        {
            var o = new Img(s.W, s.H);
            Parallel.For(0, s.H, y =>
            {
                for (int x = 0; x < s.W; x++)
                    for (int i = -r; i <= r; i++)
                    {
                        int xi = x + i * dx, yi = y + i * dy;
                        // Taps that fall outside are dropped without rescaling the rest, so edges
                        // fade toward clear.
                        if (xi < 0 || yi < 0 || xi >= s.W || yi >= s.H) continue;
                        int a = (yi * s.W + xi) * 4, b = (y * s.W + x) * 4;
                        for (int c = 0; c < 4; c++) o.P[b + c] += s.P[a + c] * kf[i + r];
                    }
            });
            return o;
        }
        // A horizontal pass followed by a vertical one makes the two-dimensional Gaussian.
        return Pass(Pass(this, 1, 0), 0, 1);
    }

    // Streak of the given length (pixels) along the angle (radians, y down), centred on each pixel.
    public Img Motion(double length, double angle)
    {
        double dx = Math.Cos(angle) * length, dy = Math.Sin(angle) * length;
        // f runs from 0 to 1 and moves the sample from half the length behind to half ahead.
        // Length 10 gives 11 samples, about one per pixel.
        return Streak((int)Math.Ceiling(length) + 1, (x, y, f) => (x + dx * (f - .5), y + dy * (f - .5)));
    }

    // Radial streaks from the centre, the amount (pixels) long at the corners.
    public Img Zoom(double amount)
    {
        // k is the share of the distance to the centre removed at f = 1, so the streak at a corner
        // is amount long. k is capped at .9 and the sample count at 48.
        double cx = W / 2.0, cy = H / 2.0, k = Math.Min(.9, amount / Math.Max(1, Math.Sqrt(cx * cx + cy * cy)));
        return Streak(Math.Min(48, (int)Math.Ceiling(amount / 2) + 2), (x, y, f) => (cx + (x - cx) * (1 - k * f), cy + (y - cy) * (1 - k * f)));
    }

    // Each pixel the average of n samples along at(centre x, centre y, 0..1).
    Img Streak(int n, Func<double, double, double, (double, double)> at)
    {
        // At least two samples, so n - 1 is never zero.
        n = Math.Max(2, n);
        var o = new Img(W, H);
        Parallel.For(0, H, y =>
        {
            var q = new float[4];
            for (int x = 0; x < W; x++)
            {
                q[0] = q[1] = q[2] = q[3] = 0;
                // Samples past the edge count as clear.
                for (int j = 0; j < n; j++) { var (u, v) = at(x + .5, y + .5, (double)j / (n - 1)); Sample(u, v, false, q, 1f / n); }
                Array.Copy(q, 0, o.P, (y * W + x) * 4, 4);
            }
        });
        return o;
    }
}
