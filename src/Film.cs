/*
 * Renders a list of slide pages into a stream of raw video frames. Make reads the JSON options,
 * builds one VScene per page, gives each a frame count and an outgoing transition, carries video
 * clip time across cuts, then walks every frame. Ordinary frames come from PageAt, which places
 * each element through Looks and Apply. Transition frames come from MorphAt, or from Blend mixing
 * two PageAt frames. Scene time is zero at a scene's first own frame, so an incoming scene is
 * drawn at negative times during the transition before it, and a settled frame's bytes are reused
 * instead of redrawn.
 */
using DraveNor;
using System.Drawing.Drawing2D;
using System.Text.Json;
namespace DraveNor
{
    sealed class Film
    {
        /// <summary>
        /// U scales every pixel distance in the effects to the frame size, taking 1080 on the
        /// shorter side as 1, so a 3840x2160 film gets 2. Dir is -1 for right-to-left pages and 1
        /// otherwise, and it flips horizontal motion.
        /// </summary>
        public readonly int W, H; public readonly double Fps, U, Dir; public readonly string Kind; public readonly bool Cam, Rtl;
        /// <summary>
        /// Br, Bg and Bb are the backdrop colour in 0..1. Lost collects the file names of clips
        /// whose feed could not be opened, and Pics holds decoded pictures by id for pictures that
        /// travel across a morph.
        /// </summary>
        public readonly float Br, Bg, Bb; public readonly HashSet<string> Lost = new(); public readonly Dictionary<string, Img> Pics = new();
        /// <summary>
        /// Opens a video feed for a clip path. Content keeps the result on the layer and clears the
        /// clip when it is null, so each layer asks only once.
        /// </summary>
        public Func<string, IVideoFeed> OpenFeed;
        public Film(int w, int h, double fps, string kind, bool cam, bool rtl, float r, float g, float b)
        { W = w; H = h; Fps = fps; Kind = kind; Cam = cam; Rtl = rtl; Br = r; Bg = g; Bb = b; U = Math.Min(w, h) / 1080.0; Dir = rtl ? -1 : 1; }
        /// <summary>
        /// Opaque full-frame fill in the backdrop colour, the canvas that transitions and final
        /// frames are drawn onto.
        /// </summary>
        Img Bgd() => Img.Solid(W, H, Br, Bg, Bb, 1f);
        // Page transitions that carry the pages in motion.
        public static readonly HashSet<string> Moves = new() { "slide", "whip", "push", "zoomthrough" };
        /// <summary>
        /// Works out how one build looks at scene time tau: it plays the exit once the exit has
        /// started, and the entrance otherwise. Layer also calls it one frame earlier to measure
        /// how far the layer moved.
        /// </summary>
        public Look Looks(VScene S, VBuild B, double tau)
        {
            Look l = Look.One;
            // Exit progress runs 0..1 from the exit start X0 over Xd seconds; a non-finite X0
            // means the build has no exit and leaves o at 0.
            double o = double.IsFinite(B.X0) ? Ease.Cl((tau - B.X0) / B.Xd) : 0;
            // A build of these kinds that covers the whole page is played as a gentle page move
            bool full = Kind is "fadeup" or "slide" or "scale" && B.Rect.W >= S.Page.W * 0.92 && B.Rect.H >= S.Page.H * 0.92;
            if (o > 0)
            {
                double k = Ease.InCubic(o);
                l.A = 1 - k;
                // A near-page-sized build fades out with only a 4% growth instead of flying off.
                if (full) { l.S = 1 + 0.04 * k; return l; }
                switch (Kind)
                {
                    case "scale": l.S = 1 - 0.25 * k; break;
                    case "blur": l.Blur = k * 24 * U; l.S = 1 + 0.04 * k; break;
                    case "slide": l.Dx = -Dir * k * 160 * U; break;
                    // Hiding sweeps the mask band across and keeps opacity at 1, since the mask
                    // does the vanishing.
                    case "reveal": l.Hide = Ease.InOutCubic(o); l.A = 1; break;
                    case "fadeup": l.Dy = k * 50 * U; break;
                }
                return l;
            }
            // When the scene morphs in, or builds are off, entrances are skipped and the layer is
            // shown as is.
            if (S.MorphIn || Kind == "none") return l;
            // Entrance progress runs from T0 over D seconds; the 0.01 floor keeps a zero duration
            // from dividing by zero and jumps straight to the end.
            double t = Ease.Cl((tau - B.T0) / Math.Max(0.01, B.D));
            double e = Ease.OutExpo(t);
            // A full-page entrance settles from 6% larger while fading in over the first 70% of
            // the build.
            if (full) { l.S = 1.06 - 0.06 * e; l.A = Ease.OutCubic(t / 0.7); return l; }
            switch (Kind)
            {
                case "scale": l.S = 0.6 + 0.4 * Ease.OutBack(t); l.A = Ease.OutCubic(t / 0.45); break;
                case "blur": l.Blur = (1 - e) * 28 * U; l.S = 1.06 - 0.06 * e; l.A = Ease.OutCubic(t / 0.7); break;
                // The layer starts 140*U toward the reading side (to the right for left-to-right
                // pages) and eases in, fading in over the first 40% of the build.
                case "slide": l.Dx = Dir * (1 - e) * 140 * U; l.A = Ease.OutCubic(t / 0.4); break;
                // A mask band uncovers the layer while it drifts 40*U in from the side opposite
                // the reading direction; opacity is full after the first 10%.
                case "reveal": l.Reveal = Ease.OutCubic(t); l.Dx = -Dir * (1 - Ease.OutCubic(t)) * 40 * U; l.A = Ease.Cl(t / 0.10); break;
                // Any other kind, fadeup included, rises from 60*U below: Dy is negative here, and
                // Apply subtracts Dy from Y.
                default: l.Dy = -(1 - e) * 60 * U; l.A = Ease.OutCubic(t / 0.6); break;
            }
            return l;
        }
        (Img p, R at)? Layer(VScene S, VLayer L, double tau)
        {
            // Still layers, and layers whose build index lies past the scene's builds, are drawn
            // at their frame with no animation and no fade.
            if (L.Still || L.B >= S.Builds.Length) { Img im0 = Content(S, L, tau); return im0 == null ? null : (im0, L.Fr); }
            // A nearly invisible layer is dropped before its content, and so any video frame, is
            // fetched.
            VBuild B = S.Builds[L.B]; Look l = Looks(S, B, tau); if (l.A <= 0.002) return null;
            // Mx and My are how far the layer moved over the last frame, the input for motion
            // streaks in Apply; a layer at rest gets zeros.
            l.Mx = l.Dx - Looks(S, B, tau - 1.0 / Fps).Dx; l.My = l.Dy - Looks(S, B, tau - 1.0 / Fps).Dy;
            Img im = Content(S, L, tau); if (im == null) return null;
            return Apply(im, l, L.Fr, B.Rect);
        }
        /// <summary>
        /// Places an image for a Look. The image is scaled about the centre of A, or of fr when A
        /// is null, then shifted by Dx and Dy. It returns a faded image and the rectangle where it
        /// lands.
        /// </summary>
        public (Img, R) Apply(Img im0, Look l, R fr, R A)
        {
            R a = A.IsNull ? fr : A;
            double cx = a.MidX, cy = a.MidY, s = l.S;                 // every yank anchors to the layer's own content box
            // Example: fr at X 100, width 200, centred at 200, with s 1.1 gives X = 200 - 100*1.1
            // = 90 and width 220. A positive Dy moves the layer up.
            R at = new(cx + (fr.X - cx) * s + l.Dx, cy + (fr.Y - cy) * s - l.Dy, fr.W * s, fr.H * s);
            Img im = im0;
            // The room left around the image is the larger of three times the blur radius and the
            // streak length, plus one pixel. The streak length is 40% of the per-frame move,
            // capped at 26*U.
            double halo = Math.Ceiling(Math.Max(l.Blur * 3, Math.Min(Math.Sqrt(l.Mx * l.Mx + l.My * l.My) * 0.4, 26 * U)) + 1);
            bool blurred = l.Blur > 0.4, moving = Math.Sqrt(l.Mx * l.Mx + l.My * l.My) > 1.5;
            // The buffered path is taken only when something spreads pixels, masks or changes
            // size; the small tolerances let a settled layer skip it.
            if (blurred || moving || Math.Abs(s - 1) > 5e-4 || l.Reveal < 0.999 || l.Hide > 0.001)
            {
                int bw = (int)Math.Ceiling(at.W + 2 * halo), bh = (int)Math.Ceiling(at.H + 2 * halo);   // the halo keeps blur and streaks from clipping at the buffer's edge
                var buf = new Img(bw, bh);
                buf.Draw(im0, halo, halo, at.W, at.H, 1);
                im = buf;
                at = new R(at.X - halo, at.Y - halo, bw, bh);
                if (l.Reveal < 0.999 || l.Hide > 0.001) im.Mask(RevealMask(at, a, l));  // after the move, before the blur and the fade
                if (blurred) im = im.Blur(l.Blur);
                // The angle negates My because screen Y runs opposite to Dy.
                if (moving) im = im.Motion(Math.Min(Math.Sqrt(l.Mx * l.Mx + l.My * l.My) * 0.4, 26 * U), Math.Atan2(-l.My, l.Mx));
            }
            else im = (Img)im0.Clone();
            // Fade works on the image it is called on, which is why an untouched layer is cloned
            // first rather than faded in place.
            im.Fade(l.A);
            return (im, at);
        }
        // A soft band sweeps across the layer's box: it uncovers the layer when revealing and clears it when hiding.
        Func<int, int, float> RevealMask(R att, R fr, Look l)
        {
            // The soft band is 22% of the box width, and at least 4 pixels.
            double band = Math.Max(4, fr.W * 0.22);
            bool hiding = l.Hide > 0.001, rtl = Rtl;
            // Example: a box from 0 to 100 with band 22 and Reveal 0.5 gives edge = -22 + 122*0.5
            // = 39. The band then spans 39..61, and a pixel at 50 gets 0.5. At progress 0 the band
            // sits wholly left of the box; at 1 it sits wholly right.
            double edge = fr.X - band + (fr.W + band) * (hiding ? l.Hide : l.Reveal), p0 = edge, p1 = edge + band;
            // Right-to-left mirrors both ends within the box, which makes p1 smaller than p0 and
            // flips the direction of the ramp below.
            if (rtl) { p0 = fr.X + fr.MaxX - p0; p1 = fr.X + fr.MaxX - p1; }
            return (px, py) =>
            {
                // att is where the buffer lands, so this turns a buffer pixel centre into page X
                // before placing it along the band.
                double pos = (att.X + px + 0.5 - p0) / (p1 - p0);
                double d = 1 - Ease.Cl(pos);
                // Revealing keeps the pixels behind the band, and hiding keeps those ahead of it.
                return (float)(hiding ? 1 - d : d);
            };
        }
        /// <summary>
        /// Returns the layer's image. For a layer with a video clip, it returns the current video
        /// frame warped into the layer's shape and blended over that image. Whenever the clip can't
        /// be used, the plain image comes back.
        /// </summary>
        Img Content(VScene S, VLayer L, double tau)
        {
            Img im = L.Im; if (im == null) return null;
            if (L.Mv is JsonElement mv && mv.TryGetProperty("path", out var p0) && p0.GetString() is string fp)
            {
                // The feed is opened once and kept on the layer. A failed open clears the clip, so
                // later frames take the plain path, and the file name is recorded for the caller.
                L.Feed ??= OpenFeed?.Invoke(fp);
                if (L.Feed == null) { L.Mv = null; Lost.Add(Path.GetFileName(fp)); return im; }
                // The clip needs a six-number affine transform, a positive source size w0 by h0
                // and a positive duration; if any is missing, the still image is used.
                if (!mv.TryGetProperty("m", out var mm) || mm.GetArrayLength() != 6) return im;
                var m = mm.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                double w0 = mv.TryGetProperty("w0", out var z1) ? z1.GetDouble() : 0, h0 = mv.TryGetProperty("h0", out var z2) ? z2.GetDouble() : 0;
                if (L.Feed.Dur <= 0 || w0 <= 0 || h0 <= 0) return im;
                // Clip time continues a carried offset Mt0 from the previous scene; otherwise the
                // clip starts when the layer's build starts. Negative times clamp to 0.
                double ts = Math.Max(0, L.Mt0 > 0 ? tau + L.Mt0 : tau - Start(S, L));
                // Looping clips wrap by duration; other clips hold a frame 0.05 s before their
                // end.
                ts = mv.TryGetProperty("loop", out var lp) && lp.ValueKind == JsonValueKind.True ? ts % L.Feed.Dur : Math.Min(ts, Math.Max(0, L.Feed.Dur - 0.05));
                var vim = L.Feed.Frame(ts);
                if (vim == null) return im;
                // Video frame -> source size, through the stored transform, then through the layer's own scale and offset.
                double[] M = Mul(Mul(new double[] { w0 / vim.W, 0, 0, h0 / vim.H, 0, 0 }, m),
                               new double[] { L.S, 0, 0, L.S, L.Ox - L.Fr.X, L.Oy - L.Fr.Y });
                // The warp target matches the layer image size, so pixel indices line up in the
                // blend below.
                var warped = new Img(im.W, im.H);
                warped.DrawAffine(vim, M);
                // Inside the layer's own shape only, as given by the mask's alpha.
                double op = mv.TryGetProperty("op", out var opv) && opv.ValueKind == JsonValueKind.Number ? opv.GetDouble() : 1;
                // Coverage comes from the layer mask's alpha scaled by the clip opacity op.
                // Without a mask, the image's own alpha is used and op is ignored.
                var mask = L.MaskIm ?? im;
                var res = (Img)im.Clone();
                for (int i = 0; i < res.P.Length; i += 4)
                {
                    float cover = mask.P[i + 3] * (L.MaskIm == null ? 1 : (float)op), inv = 1 - cover;
                    // All four channels, alpha included, are mixed, so uncovered pixels keep the
                    // image exactly.
                    for (int c = 0; c < 4; c++) res.P[i + c] = warped.P[i + c] * cover + im.P[i + c] * inv;
                }
                return res;
            }
            return im;
        }
        /// <summary>
        /// Composes two affine transforms stored as a b c d e f, each mapping (x, y) to (a x + c y
        /// + e, b x + d y + f); the result applies p first, then q.
        /// </summary>
        static double[] Mul(double[] p, double[] q) => new double[] { p[0] * q[0] + p[1] * q[2], p[0] * q[1] + p[1] * q[3], p[2] * q[0] + p[3] * q[2], p[2] * q[1] + p[3] * q[3], p[4] * q[0] + p[5] * q[2] + q[4], p[4] * q[1] + p[5] * q[3] + q[5] };
        /// <summary>
        /// Gives the scene time when a layer's entrance begins, used as the clip start; layers that
        /// don't animate in start at 0.
        /// </summary>
        public double Start(VScene S, VLayer L) => !L.Still && !S.MorphIn && Kind != "none" && L.B < S.Builds.Length ? Math.Max(0, S.Builds[L.B].T0) : 0;
        // Camera move: a slow push-in across each scene, starting during the incoming transition.
        double Camera(VScene S, double tau) { double pre = S.Tin / Fps; return 1 + 0.06 * Ease.Cl((tau + pre) / Math.Max(0.01, S.Nf / Fps + pre)); }
        /// <summary>
        /// Scales a frame about its centre onto a new W by H canvas; a scale within 5e-4 of 1
        /// returns the input itself, not a copy.
        /// </summary>
        Img Zoomed(Img a, double s) { if (Math.Abs(s - 1) < 5e-4) return a; var o = new Img(W, H); o.Draw(a, W / 2.0 - W / 2.0 * s, H / 2.0 - H / 2.0 * s, W * s, H * s, 1); return o; }
        Img OverBg(Img im) { var o = Bgd(); o.Draw(im, 0, 0, W, H, 1); return o; }   // composite over the backdrop colour
        /// <summary>
        /// Draws one scene frame in order: the base, then each layer with its blend mode clipped to
        /// the page, then the crop, an optional camera push and the backdrop beneath.
        /// </summary>
        public Img PageAt(VScene S, double tau)
        {
            var im = (Img)S.Base.Clone();
            foreach (var L in S.Layers)
            {
                var lp = Layer(S, L, tau);
                if (lp is (Img p, R at) && p != null) im.Draw(p, at.X, at.Y, at.W, at.H, 1, L.Bl, (S.Page.X, S.Page.Y, S.Page.MaxX, S.Page.MaxY));
            }
            im.Crop(S.Page.X, S.Page.Y, S.Page.MaxX, S.Page.MaxY);
            // Camera scale runs from 1 at the start of the incoming transition to 1.06 at the
            // scene's end. With 24 incoming frames, 90 frames and 30 fps, tau -0.8 gives 1 and tau
            // 3.0 gives 1.06.
            if (Cam) im = Zoomed(im, Camera(S, tau));
            return OverBg(im);
        }
        // One morph frame: the objects in Morph travel and resize into the next layout on ONE shared timeline; the rest dissolve.
        public Img MorphAt(VScene A, VScene B, double p, double ta, double tb, double dp)
        {
            // ea is the eased progress, and eb is the same one frame step earlier; positions mixed
            // with ea and with eb differ by the per-frame travel that streaks use.
            double ea = Ease.InOutCubic(p), eb = Ease.InOutCubic(p - dp);
            // Paired objects that are not one shared picture swap their look in the middle 60% of
            // the morph.
            double crossfade = Ease.Smooth(0.2, 0.8, p);
            var im = (Img)A.Base.Clone();
            // The next page's base fades in over the current base with the shared progress.
            var nb = (Img)B.Base.Clone(); nb.Fade(ea);
            im.Draw(nb, 0, 0, W, H, 1);
            // Morph and Keep pairs are (A index, B index). These A-side indices have a partner, so
            // they are drawn from the B loop instead of being faded out.
            var matched = new HashSet<int>(B.Morph.Concat(B.Keep).Select(x => x.Item1));
            var bm = new Dictionary<int, int>();
            // Maps each B layer to its A partner; if a B layer appears in more than one pair, the
            // first pair wins.
            foreach (var (i, j) in B.Morph.Concat(B.Keep)) bm.TryAdd(j, i);
            // While the morph runs, layers are clipped to the union of both pages.
            var page = (Math.Min(A.Page.X, B.Page.X), Math.Min(A.Page.Y, B.Page.Y), Math.Max(A.Page.MaxX, B.Page.MaxX), Math.Max(A.Page.MaxY, B.Page.MaxY));
            for (int i = 0; i < A.Layers.Count; i++)
            {
                if (matched.Contains(i)) continue;
                var L = A.Layers[i];
                // Unpaired A layers fade out, stills over the whole morph and animated ones by 55%
                // of it; fully faded ones are skipped.
                double a = L.Still ? ea : Ease.Smooth(0, 0.55, p);
                if (a >= 0.999) continue;
                var im0 = Content(A, L, ta);
                if (im0 == null) continue;
                // A fading layer also shrinks by up to 4%, anchored on its build box.
                var l = Look.One; l.A = 1 - a; l.S = L.Still ? 1 : 1 - 0.04 * a;
                var ap = Apply(im0, l, L.Fr, !L.Still && L.B < A.Builds.Length ? A.Builds[L.B].Rect : L.Fr);
                im.Draw(ap.Item1, ap.Item2.X, ap.Item2.Y, ap.Item2.W, ap.Item2.H, 1, L.Bl, page);
            }
            for (int j = 0; j < B.Layers.Count; j++)
            {
                var L = B.Layers[j];
                // The partner index is range-checked against A; a pair out of range falls through
                // to an ordinary fade-in.
                if (bm.TryGetValue(j, out int i) && i >= 0 && i < A.Layers.Count)
                {
                    var a0 = Content(A, A.Layers[i], ta);
                    var b0 = a0 == null ? null : Content(B, L, tb);
                    if (a0 != null && b0 != null)
                    {
                        // Same object across the cut. A picture the two pages share moves as one picture rather than
                        // crossfading between two copies.
                        var ka = A.Layers[i].Pic is JsonElement pa && pa.TryGetProperty("id", out var ia) ? ia.GetString() : null;
                        var kb = L.Pic is JsonElement pb && pb.TryGetProperty("id", out var ib) ? ib.GetString() : null;
                        // Both layers must name the same picture id, that picture must be in Pics,
                        // and both must give picture rectangles; otherwise the two renderings are
                        // dissolved instead.
                        if (ka != null && ka == kb && Pics.TryGetValue(ka, out Img pic) && A.Layers[i].PicRects() is { } ra && L.PicRects() is { } rb)
                        {
                            var (sa, clipA) = ra;
                            var (sb, clipB) = rb;
                            // at and da are the picture and clip boxes at this step, and bt is
                            // where the picture was one step earlier.
                            R at = R.Mix(sa, sb, ea), bt = R.Mix(sa, sb, eb), da = R.Mix(clipA, clipB, ea);
                            var frame = new Img(W, H);
                            frame.Draw(pic, at.X, at.Y, at.W, at.H, 1, null, (da.X, da.Y, da.MaxX, da.MaxY));
                            double m = Math.Sqrt((at.MidX - bt.MidX) * (at.MidX - bt.MidX) + (at.MidY - bt.MidY) * (at.MidY - bt.MidY));
                            // The streak is 35% of the per-step travel, capped at 24*U, and runs
                            // along the travel direction.
                            if (m > 1.5) frame = frame.Motion(Math.Min(m * 0.35, 24 * U), Math.Atan2(at.MidY - bt.MidY, at.MidX - bt.MidX));
                            im.Draw(frame, 0, 0, W, H, 1, L.Bl);
                            continue;
                        }
                        // Otherwise draw BOTH renderings of the shared object and dissolve between them as they travel,
                        // so the cross-fade happens on the moving object rather than on a fully-formed second frame.
                        R fa = R.Mix(A.Layers[i].Fr, L.Fr, ea), fb = R.Mix(A.Layers[i].Fr, L.Fr, eb);
                        // The buffer covers the mixed frame plus a one-pixel border. Both
                        // renderings are squeezed to that size, then dissolved and streaked as
                        // one.
                        var buf = new Img((int)Math.Ceiling(fa.W) + 2, (int)Math.Ceiling(fa.H) + 2);      // fit region
                        buf.Draw(a0, 1, 1, fa.W, fa.H, 1);
                        var acc = new Img(buf.W, buf.H);
                        acc.Draw(b0, 1, 1, fa.W, fa.H, 1);
                        var blended = Img.Dissolve(buf, acc, crossfade);
                        double mm = Math.Sqrt((fa.MidX - fb.MidX) * (fa.MidX - fb.MidX) + (fa.MidY - fb.MidY) * (fa.MidY - fb.MidY));
                        if (mm > 1.5) blended = blended.Motion(Math.Min(mm * 0.35, 24 * U), Math.Atan2(fa.MidY - fb.MidY, fa.MidX - fb.MidX));
                        im.Draw(blended, fa.X - 1, fa.Y - 1, buf.W, buf.H, 1, L.Bl, page);
                        continue;
                    }
                }
                // Unpaired B layers, and paired ones whose content is missing, fade in: stills
                // with the whole morph, animated ones over its last 55%.
                double a = L.Still ? ea : Ease.Smooth(0.45, 1, p);
                if (a <= 0.001) continue;
                var b = Content(B, L, tb);
                if (b == null) continue;
                // They grow from 96% to full size as they appear.
                var l = Look.One; l.A = a; l.S = L.Still ? 1 : 0.96 + 0.04 * Ease.OutCubic(a);
                var ap = Apply(b, l, L.Fr, !L.Still && L.B < B.Builds.Length ? B.Builds[L.B].Rect : L.Fr);
                im.Draw(ap.Item1, ap.Item2.X, ap.Item2.Y, ap.Item2.W, ap.Item2.H, 1, L.Bl, page);
            }
            // The visible page area and the camera scale both move from A's values to B's with the
            // shared progress.
            var pr = R.Mix(A.Page, B.Page, ea);
            im.Crop(pr.X, pr.Y, pr.MaxX, pr.MaxY);
            if (Cam) im = Zoomed(im, Camera(A, ta) * (1 - ea) + Camera(B, tb) * ea);
            return OverBg(im);
        }
        // Page transition between two finished frames; p runs 0..1, dp is one frame's step.
        public Img Blend(string kind, Img a, Img b, double p, double dp)
        {
            double Wd = W, Hd = H;
            switch (kind)
            {
                case "slide":
                case "whip":
                {
                    bool whip = kind == "whip";
                    Func<double, double> ease = whip ? Ease.InOutExpo : Ease.InOutCubic;
                    double e = ease(p);
                    // Pixels travelled in the last step, used to size the motion streak.
                    double speed = Math.Abs(e - ease(p - dp)) * Wd;
                    double shift = Dir * Wd * e;
                    double s = whip ? 1 + 0.05 * Math.Sin(Math.PI * p) : 1;
                    var o = Bgd();
                    // Example: W 1920, left to right, e 0.5 puts a at x -960 and b at x 960, so
                    // both pages move left together. Whip also enlarges both pages by up to 5% at
                    // the midpoint.
                    o.Draw(a, W / 2.0 - W / 2.0 * s - shift, H / 2.0 - H / 2.0 * s, W * s, H * s, 1);
                    o.Draw(b, W / 2.0 - W / 2.0 * s + Dir * Wd - shift, H / 2.0 - H / 2.0 * s, W * s, H * s, 1);
                    // Streaks are capped at 6% of the width for whip and 3% for slide, and are
                    // skipped below one pixel.
                    double streak = Math.Min(whip ? 0.06 * Wd : 0.03 * Wd, speed * (whip ? 0.8 : 0.45));
                    return streak > 1 ? o.Motion(streak, 0) : o;
                }
                case "zoomthrough":
                {
                    // Scale climbs from 1 to 1.6 in the first half and falls back to 1 in the
                    // second, so b arrives from the same zoom that a went into.
                    double s = p < 0.5 ? 1 + 0.6 * Ease.InCubic(p * 2) : 1.6 - 0.6 * Ease.OutCubic((p - 0.5) * 2);
                    // Radial zoom blur strength follows sin squared: zero at both ends, largest at
                    // the middle.
                    double amt = 30 * U * Math.Pow(Math.Sin(Math.PI * p), 2);
                    Img Through(Img im) { var z = Zoomed(im, s); return amt > 0.5 ? z.Zoom(amt * 6) : z; }
                    // The swap from a to b happens only between 40% and 60%.
                    double q = Ease.Smooth(0.4, 0.6, p);
                    if (q <= 0) return Through(a);
                    if (q >= 1) return Through(b);
                    return Img.Dissolve(Through(a), Through(b), q);
                }
                case "blur":
                {
                    double e = Ease.InOutCubic(p), r = 26 * U;
                    Img Soft(Img im, double s, double rad) { var z = Zoomed(im, s); return rad > 0.3 ? z.Blur(rad) : z; }
                    // a blurs out over the first 65% while growing 3%, and b sharpens over the
                    // last 65% while settling from 3% larger. The two dissolve by the eased
                    // progress.
                    return Img.Dissolve(Soft(a, 1 + 0.03 * e, r * Ease.Smooth(0, 0.65, p)), Soft(b, 1.03 - 0.03 * e, r * (1 - Ease.Smooth(0.35, 1, p))), e);
                }
                case "wipe":
                {
                    // A band 20% of the width sweeps from just off the leading edge until it has
                    // cleared the far edge.
                    double e = Ease.InOutCubic(p), band = 0.2 * Wd, edge = -band + (Wd + band) * e;
                    double q0 = edge, q1 = edge + band;
                    if (Rtl) { q0 = Wd - q0; q1 = Wd - q1; }
                    var o = Bgd();
                    // b sits on a backdrop canvas, starting 4% of the width back against the
                    // reading direction and sliding into place.
                    o.Draw(b, -Dir * 0.04 * Wd * (1 - e), 0, W, H, 1);
                    // The mask is 1 behind the band and 0 ahead of it, with a linear ramp across
                    // the band.
                    return Img.Masked(a, o, (x, y) => (float)(1 - Ease.Cl((x + 0.5 - q0) / (q1 - q0))));
                }
                case "circle":
                {
                    // The radius grows from 0 to half the diagonal plus the soft edge, so the soft
                    // ring has cleared the corners by the end.
                    double e = Ease.InOutCubic(p), soft = 0.06 * Wd, rr = (Math.Sqrt(Wd * Wd + Hd * Hd) / 2 + soft) * e;
                    var o = Zoomed(b, 1.08 - 0.08 * e);
                    return Img.Masked(a, o, (x, y) =>
                    {
                        double d = Math.Sqrt((x + 0.5 - Wd / 2) * (x + 0.5 - Wd / 2) + (y + 0.5 - Hd / 2) * (y + 0.5 - Hd / 2));
                        // The mask is 1 inside rr - soft and 0 beyond rr, ramping across a soft
                        // edge of 6% of the width.
                        return (float)(1 - Ease.Cl((d - (rr - soft)) / Math.Max(0.5, soft)));
                    });
                }
                case "dip":
                {
                    var bg = Bgd();
                    // Dips to the backdrop colour at the midpoint, then rises into b.
                    return p < 0.5 ? Img.Dissolve(a, bg, Ease.Smooth(0, 0.5, p)) : Img.Dissolve(bg, b, Ease.Smooth(0.5, 1, p));
                }
                default:
                    return Classic(kind, a, b, p);
            }
        }
        /// <summary>
        /// Transitions driven by a smoothstep curve or by linear p0; names it doesn't know fall
        /// through to a plain dissolve.
        /// </summary>
        Img Classic(string kind, Img a, Img b, double p0)
        {
            // Smoothstep: p0 0.5 gives 0.5, and p0 0.25 gives 0.15625.
            double e = p0 * p0 * (3 - 2 * p0);
            double w = W;
            switch (kind)
            {
                case "push":
                {
                    var o = Bgd();
                    o.Draw(a, -Dir * w * e, 0, W, H, 1);
                    o.Draw(b, Dir * w * (1 - e), 0, W, H, 1);
                    return o;
                }
                case "zoom":
                    return Img.Dissolve(Zoomed(a, 1 + 0.12 * e), b, e);
                case "pagecurl":
                {
                    // The fold line moves from the far edge across the frame with linear p0,
                    // mirrored for right-to-left.
                    double fx = Rtl ? w * p0 : w * (1 - p0);
                    var o = Img.Masked(a, b, (x, y) => (Rtl ? x < fx : x > fx) ? 1 : 0);
                    // A shading band w/14 pixels to each side of the fold lightens pixels toward
                    // 0.85, by up to 35% at the line and by nothing at the band's edges.
                    int shade = (int)(w / 14);
                    for (int y = 0; y < H; y++)
                        for (int x = Math.Max(0, (int)fx - shade); x < Math.Min(W, (int)fx + shade); x++)
                        {
                            float k = (float)(0.35 * (1 - Math.Abs(x - fx) / shade));
                            int i = (y * W + x) * 4;
                            for (int c = 0; c < 3; c++) o.P[i + c] = o.P[i + c] * (1 - k) + k * 0.85f;
                        }
                    return o;
                }
                case "bars":
                {
                    int n = 24;
                    double bw = w / n;
                    return Img.Masked(a, b, (x, y) =>
                    {
                        int col = (int)(x / bw);
                        // Each of the 24 columns opens in turn: column 0 from p0 0 to 0.625,
                        // column 23 from about 0.36 to about 0.98. Right-to-left reverses the
                        // order.
                        return (float)Ease.Cl(p0 * 1.6 - (double)(Rtl ? n - 1 - col : col) / n * 0.6);
                    });
                }
                case "copymachine":
                {
                    // A bright lamp bar w/8 wide follows the scan line, pulling colour up to 80%
                    // toward white at its centre.
                    double bx = Rtl ? w * (1 - p0) : w * p0, lamp = w / 8;
                    var o = Img.Masked(a, b, (x, y) => (Rtl ? x >= bx : x <= bx) ? 1 : 0);
                    for (int y = 0; y < H; y++)
                        for (int x = Math.Max(0, (int)(bx - lamp / 2)); x < Math.Min(W, (int)(bx + lamp / 2)); x++)
                        {
                            float k = (float)(0.8 * (1 - Math.Abs(x - bx) / (lamp / 2)));
                            int i = (y * W + x) * 4;
                            for (int c = 0; c < 3; c++) o.P[i + c] = o.P[i + c] * (1 - k) + k;
                        }
                    return o;
                }
                case "flash":
                {
                    var white = Img.Solid(W, H, 1f, 1f, 1f, 1f);
                    // Flash dips through pure white at the midpoint.
                    return p0 < 0.5 ? Img.Dissolve(a, white, Ease.Smooth(0, 0.5, p0)) : Img.Dissolve(white, b, Ease.Smooth(0.5, 1, p0));
                }
                default:
                    return Img.Dissolve(a, b, e);
            }
        }
        /// <summary>
        /// Reads width, height and fps. Sizes are rounded down to even and clamped, so 1921 becomes
        /// 1920 and 20000 becomes 7680; fps is clamped to 1..60.
        /// </summary>
        public static (int, int, int) Size(JsonElement o)
        {
            int Int(string k, int d) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : d;
            return (Math.Clamp(Int("w", 1920) / 2 * 2, 16, 7680), Math.Clamp(Int("h", 1080) / 2 * 2, 16, 4320), Math.Clamp(Int("fps", 30), 1, 60));
        }
        // A frame stops changing once every build has landed, no exit is under way, and nothing moves on its own.
        bool Settled(VScene S, double tau) =>
            !Cam && S.Layers.All(L => L.Mv == null) &&
            S.Builds.All(B => (S.MorphIn || Kind == "none" || tau >= B.T0 + B.D + 1.0 / Fps) && (!double.IsFinite(B.X0) || !(tau > B.X0)));
        /// <summary>
        /// Renders the whole film and returns the frame count and the lost clip names. write
        /// receives each frame's bytes and index in order. progress gets the frames done and the
        /// total, and a true answer cancels with OperationCanceledException.
        /// </summary>
        public static (int, HashSet<string>) Make(List<byte[]> pages, JsonElement o, Func<string, IVideoFeed> feeds, Action<byte[], int> write, Func<int, int, bool> progress)
        {
            double Num(string k, double d) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;
            string Str(string k, string d) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? d : d;
            bool Flag(string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

            var (w, h, fps) = Size(o);
            // Per-page durations in seconds; non-numeric entries count as 3.
            var durs = o.TryGetProperty("durs", out var dv) && dv.ValueKind == JsonValueKind.Array
                ? dv.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : 3).ToList()
                : new List<double>();
            string trans = Str("transition", "fade");
            double tdur = Math.Max(0.1, Num("tdur", 0.8));
            // The backdrop is hex RGB, with or without a leading #, and unparsable text falls back
            // to 0, which is black. For FF8000, red is 1, green 128/255 and blue 0.
            int bg = int.TryParse(Str("bg", "#000000").TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out int bv) ? bv : 0;
            var film = new Film(w, h, fps, Str("build", "none"), Flag("camera"), Flag("rtl"), (bg >> 16 & 255) / 255f, (bg >> 8 & 255) / 255f, (bg & 255) / 255f) { OpenFeed = feeds };
            // Pictures arrive as base64 PNG keyed by id; entries that aren't strings, or for which
            // FromPng gives null, are left out.
            if (o.TryGetProperty("pics", out var pv) && pv.ValueKind == JsonValueKind.Object)
                foreach (var pp in pv.EnumerateObject())
                    if (pp.Value.GetString() is string b64 && Img.FromPng(Convert.FromBase64String(b64)) is Img pic)
                        film.Pics[pp.Name] = pic;
            var sj = o.TryGetProperty("scenes", out var sv) && sv.ValueKind == JsonValueKind.Array ? sv.EnumerateArray().ToList() : new List<JsonElement>();
            // Each page gets the scene JSON at its own index; pages beyond the array get none.
            var scenes = pages.Select((pg, i) => new VScene(pg, i < sj.Count ? sj[i] : default(JsonElement?))).ToList();

            // Frame budget per scene; the transition frames are taken from the end of the outgoing scene.
            int tframes = trans == "none" ? 0 : (int)Math.Round(tdur * fps);
            for (int i = 0; i < scenes.Count; i++)
            {
                var sc = scenes[i];
                // Example at 30 fps: a 3 s page gets 90 frames. Durations below 0.2 s count as
                // 0.2, and every scene gets at least one frame.
                sc.Nf = Math.Max(1, (int)Math.Round((i < durs.Count ? Math.Max(0.2, durs[i]) : 3) * fps));
                sc.Last = i == scenes.Count - 1;
                // Outgoing transition frames come out of the scene's own budget, at most Nf - 1,
                // and the last scene has none; the next scene's Tin mirrors this count.
                sc.Tout = sc.Last ? 0 : Math.Min(tframes, sc.Nf - 1);
                if (i > 0) sc.Tin = scenes[i - 1].Tout;
                // A morph happens only when morph is asked for, there are transition frames and
                // the incoming scene lists morph pairs; both neighbours are then flagged.
                if (i > 0 && trans == "morph" && sc.Tin > 0 && sc.Morph.Count > 0)
                {
                    sc.MorphIn = true;
                    scenes[i - 1].MorphOut = true;
                }
            }
            for (int i = 0; i + 1 < scenes.Count; i++)
            {
                var sc = scenes[i];
                // Where morph was chosen but two scenes can't morph, the cut falls back to a fade.
                sc.Kout = sc.MorphOut ? "morph" : trans == "morph" ? "fade" : trans;
                scenes[i + 1].Kin = sc.Kout;
            }
            // Called once per scene, after frame counts, transition kinds and morph flags are set
            // for every scene.
            foreach (var sc in scenes) sc.Time(film.Kind, Flag("exit"), fps);

            // A clip carried across a cut keeps playing from where it was instead of restarting.
            for (int i = 1; i < scenes.Count; i++)
            {
                VScene prev = scenes[i - 1], cur = scenes[i];
                foreach (var (pi, ci) in (cur.MorphIn ? cur.Morph : new List<(int, int)>()).Concat(cur.Keep))
                {
                    if (pi >= prev.Layers.Count || ci >= cur.Layers.Count) continue;
                    string pathA = prev.Layers[pi].Mv is JsonElement ma && ma.TryGetProperty("path", out var pa) ? pa.GetString() : null;
                    string pathB = cur.Layers[ci].Mv is JsonElement mb && mb.TryGetProperty("path", out var pb) ? pb.GetString() : null;
                    // Example at 30 fps: the previous layer started at 1 s and its scene ran 90
                    // frames, so its clip ended at 3 - 1 = 2 s. Mt0 becomes 2, and the new scene
                    // resumes the clip there.
                    if (pathA != null && pathA == pathB)
                        cur.Layers[ci].Mt0 = Math.Max(0, (prev.Layers[pi].Mt0 > 0 ? prev.Layers[pi].Mt0 : -film.Start(prev, prev.Layers[pi])) + (double)prev.Nf / fps);
                }
            }

            // done counts frames across all scenes and is the index passed to write.
            int total = scenes.Sum(s => s.Nf), done = 0;
            for (int i = 0; i < scenes.Count; i++)
            {
                VScene sc = scenes[i], next = i + 1 < scenes.Count ? scenes[i + 1] : null;
                sc.Load(w, h);
                // The next scene is loaded early only when this scene's last frames draw it in a
                // transition.
                if (next != null && sc.Tout > 0) next.Load(w, h);
                byte[] still = null;
                for (int f = 0; f < sc.Nf; f++)
                {
                    double t = (double)f / fps;
                    byte[] px;
                    // The last Tout frames of a scene are transition frames.
                    if (next != null && sc.Tout > 0 && f >= sc.Nf - sc.Tout)
                    {
                        // p runs from 1/(Tout+1) to Tout/(Tout+1) and never reaches 0 or 1: with
                        // Tout 24, it goes from 1/25 up to 24/25.
                        double p = (double)(f - (sc.Nf - sc.Tout) + 1) / (sc.Tout + 1);
                        // The incoming scene is drawn at negative time, reaching -1/fps on the
                        // last transition frame so that its own frame 0 follows.
                        double tn = -(double)(sc.Nf - f) / fps;
                        double dp = 1.0 / (sc.Tout + 1);
                        px = (sc.MorphOut ? film.MorphAt(sc, next, p, t, tn, dp) : film.Blend(sc.Kout, film.PageAt(sc, t), film.PageAt(next, tn), p, dp)).Bgra(film.Br, film.Bg, film.Bb);
                    }
                    else if (still != null && film.Settled(sc, t)) px = still;
                    else
                    {
                        // Once the scene is settled, this frame's bytes are kept and reused for
                        // the rest of the scene.
                        px = film.PageAt(sc, t).Bgra(film.Br, film.Bg, film.Bb);
                        if (film.Settled(sc, t)) still = px;
                    }
                    write(px, done);
                    done++;
                    // Progress is reported every fourth frame; a true return stops the render by
                    // throwing, once this scene and the next have let go of their feeds and pictures.
                    if (done % 4 == 0 && progress(done, total)) { sc.Unload(); next?.Unload(); throw new OperationCanceledException(); }
                }
                // Releases the scene after its last frame; a next scene loaded early stays loaded
                // until its own turn.
                sc.Unload();
            }
            // Lost holds clip file names, not paths, with duplicates merged.
            return (total, film.Lost);
        }
    }
}
