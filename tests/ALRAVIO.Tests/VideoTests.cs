/*
 * Tests the video features end to end with real media. ffmpeg makes a yellow clip, a copy tagged
 * as turned 90 degrees, and a five-second tone once, in the static constructor. Ask sends one
 * message on the window thread, answers any file dialog, and polls the page's received messages
 * until the one without a step arrives. It can also send stop at the first progress. Outputs are
 * checked with ffprobe and by sampling single frames through FrameAt and Near. WinFeed is opened
 * directly to check its frame reuse.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;

namespace DraveNor.Tests;

public class VideoTests
{
    /// <summary>
    /// A new temp folder per run, so files never clash with another run's.
    /// </summary>
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "alravio-video-" + Guid.NewGuid().ToString("N"));
    static readonly string Clip = Path.Combine(Dir, "clip.mp4"), Turned = Path.Combine(Dir, "turned.mp4"), Tone = Path.Combine(Dir, "tone.m4a");

    static VideoTests()
    {
        Directory.CreateDirectory(Dir);
        // One second of solid yellow at 160 x 120.
        App.Sh("ffmpeg", $"-v error -f lavfi -i color=c=yellow:s=160x120:d=1 -c:v libx264 -pix_fmt yuv420p {Clip}");
        // -c copy re-muxes without re-encoding and only adds the rotate tag to the video stream.
        App.Sh("ffmpeg", $"-v error -i {Clip} -c copy -metadata:s:v:0 rotate=90 {Turned}");
        App.Sh("ffmpeg", $"-v error -f lavfi -i sine=frequency=440:duration=5 -c:a aac {Tone}");
    }

    static string B64(byte[] b) => Convert.ToBase64String(b);

    // One page message, sent on the running program's window thread (where Mono sends every await
    // back); a dialog is answered as a person would, with xdotool: find it by title, type the path,
    // Return. With stop, the page asks to stop at the first progress. The final answer.
    static JsonElement Ask(object msg, string? title = null, string? typed = null, bool stop = false)
    {
        // Serialized once; t is the id that every reply to this message carries.
        var json = JsonSerializer.Serialize(msg);
        var t = JsonDocument.Parse(json).RootElement.GetProperty("t").GetString();
        var ui = StartForm.Main!;
        // The Page is made on the window thread and Handle is queued there with BeginInvoke,
        // leaving the test thread free to answer the dialog.
        var page = App.On(ui, () => new Page());
        ui.BeginInvoke(() => Api.Handle(page, json));
        // The dialog, when there is one, is answered before polling begins.
        if (title != null) App.Answer(title, typed!);
        JsonElement end = default;
        bool asked = false;
        App.Until(() =>
        {
            // Got is locked because replies arrive on the window thread while this thread reads
            // them. Replies with step are progress, and one without is the answer. Stop is sent
            // once, under its own t ("s" plus the id), naming the job in of.
            lock (page.Got)
                foreach (var m in page.Got.Where(m => m.GetProperty("t").GetString() == t))
                    if (!m.TryGetProperty("step", out _)) end = m;
                    else if (stop && !asked) { asked = true; ui.BeginInvoke(() => Api.Handle(page, JsonSerializer.Serialize(new { op = "stop", t = "s" + t, of = t }))); }
            // A default JsonElement has kind Undefined, so this turns true once an answer was
            // seen.
            return end.ValueKind != JsonValueKind.Undefined;
        }, 180);
        return end;
    }

    static Color FrameAt(string mp4, double t, int x, int y)
    {
        var png = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".png");
        // -ss before -i seeks the input; the invariant format keeps a comma decimal from reaching
        // ffmpeg.
        App.Sh("ffmpeg", $"-v error -ss {t.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i {mp4} -frames:v 1 {png}");
        using var b = new Bitmap(png);
        return b.GetPixel(x, y);
    }

    /// <summary>
    /// Each channel may differ by up to tol, 40 by default, which allows for lossy encoding.
    /// </summary>
    static void Near(Color want, Color got, int tol = 40)
        => Assert.True(Math.Abs(want.R - got.R) <= tol && Math.Abs(want.G - got.G) <= tol && Math.Abs(want.B - got.B) <= tol, $"{got} is not near {want}");

    /// <summary>
    /// A scene layer at x, y, sized w x h, with b 0 and the optional mv passed through.
    /// </summary>
    static object Layer(int x, int y, int w, int h, byte[] png, object? mv = null) => new { png = B64(png), x, y, w, h, b = 0, mv };

    [Fact]
    public void SaveAsVideoMakesTheFilmWithMusic()
    {
        var app = App.Start();
        try
        {
            var colours = new[] { Color.Red, Color.Lime, Color.Blue };
            // Pages of 1, 1.5 and 1 seconds add up to the 3.5 seconds checked against the probed
            // duration.
            var opts = new
            {
                w = 640, h = 360, fps = 30, durs = new[] { 1, 1.5, 1 }, transition = "slide", build = "fadeup", music = Tone,
                scenes = colours.Select(c => new { layers = new[] { Layer(20, 20, 60, 60, App.Png(60, 60, Color.White)) } }).ToArray(),
            };
            var file = Path.Combine(Dir, "film.mp4");
            // The title must match the dialog exactly for App.Answer to find it; file is the path
            // typed.
            var r = Ask(new { op = "video.save", t = "v1", name = "film", folder = Dir, pages = colours.Select(c => B64(App.Png(320, 180, c))).ToArray(), opts }, "Save the pages as a video", file);
            Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            Assert.Equal(file, r.GetProperty("path").GetString());
            Assert.True(r.GetProperty("music").GetBoolean());
            Assert.Empty(r.GetProperty("lost").EnumerateArray());

            var probe = JsonDocument.Parse(App.Sh("ffprobe", $"-v error -print_format json -show_format -show_streams {file}")).RootElement;
            var v = probe.GetProperty("streams").EnumerateArray().First(s => s.GetProperty("codec_type").GetString() == "video");
            Assert.Equal("h264", v.GetProperty("codec_name").GetString());
            Assert.Equal(640, v.GetProperty("width").GetInt32());
            Assert.Equal(360, v.GetProperty("height").GetInt32());
            Assert.Equal("30/1", v.GetProperty("r_frame_rate").GetString());
            // Compared at one decimal place.
            Assert.Equal(3.5, double.Parse(probe.GetProperty("format").GetProperty("duration").GetString()!, System.Globalization.CultureInfo.InvariantCulture), 1);
            Assert.Contains(probe.GetProperty("streams").EnumerateArray(), s => s.GetProperty("codec_name").GetString() == "aac");
            // At 0.2 s the first page is showing, and a point far from the white layer is red.
            Near(Color.Red, FrameAt(file, 0.2, 500, 300));
            // The second page starts at 1 s, so it shows at 1.2 s.
            Near(Color.Lime, FrameAt(file, 1.2, 500, 300));
            Near(Color.White, FrameAt(file, 1.2, 100, 100));
        }
        finally { App.Stop(app); }
    }

    [Fact]
    public void ClipsPlayInsideTheirShapeAndWhatCannotBeReadIsNamed()
    {
        var app = App.Start();
        try
        {
            // A round shape with the clip laid over its box; a second layer's clip is missing.
            var round = App.Png(80, 80, Color.Transparent, g => g.FillEllipse(Brushes.White, 0, 0, 80, 80));
            var mv = new { path = Clip, m = new[] { 1.0, 0, 0, 1, 20, 20 }, w0 = 80, h0 = 80, loop = true };
            var gone = new { path = Path.Combine(Dir, "gone.mp4"), m = new[] { 1.0, 0, 0, 1, 0, 0 }, w0 = 10, h0 = 10 };
            // Named .mp3 but holding text, so it is reported in musicLost and the film is made
            // without music.
            var bad = Path.Combine(Dir, "bad.mp3");
            File.WriteAllText(bad, "not a song");
            var opts = new { w = 160, h = 120, fps = 10, durs = new[] { 1 }, music = bad, scenes = new[] { new { layers = new[] { Layer(20, 20, 80, 80, round, mv), Layer(120, 0, 10, 10, App.Png(10, 10, Color.Black), gone) } } } };
            var file = Path.Combine(Dir, "clip-film.mp4");
            var r = Ask(new { op = "video.save", t = "v2", name = "clip", folder = Dir, pages = new[] { B64(App.Png(160, 120, Color.Blue)) }, opts }, "Save the pages as a video", file);
            Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            Assert.Equal("bad.mp3", r.GetProperty("musicLost").GetString());
            Assert.False(r.GetProperty("music").GetBoolean());
            Assert.Equal(new[] { "gone.mp4" }, r.GetProperty("lost").EnumerateArray().Select(x => x.GetString()).ToArray());
            // (60, 60) lies inside the circle, so the yellow clip shows.
            Near(Color.Yellow, FrameAt(file, 0.5, 60, 60));
            // (23, 23) is inside the 20 to 100 box but outside the circle, so the blue page shows
            // through.
            Near(Color.Blue, FrameAt(file, 0.5, 23, 23));

            // Stopped at the first progress: cancelled, and no file left.
            var stopped = Path.Combine(Dir, "stopped.mp4");
            // 20 seconds at 30 fps is 600 frames, long enough for stop to arrive first.
            var s = Ask(new { op = "video.save", t = "v3", name = "stopped", folder = Dir, pages = new[] { B64(App.Png(160, 120, Color.Blue)) }, opts = new { w = 160, h = 120, fps = 30, durs = new[] { 20 } } }, "Save the pages as a video", stopped, stop: true);
            Assert.True(s.GetProperty("cancelled").GetBoolean());
            // A cancelled save leaves no partial file at the chosen path.
            Assert.False(File.Exists(stopped));
        }
        finally { App.Stop(app); }
    }

    [Fact]
    public void PlaceVideoDescribesTheMovieAndTheMusic()
    {
        var app = App.Start();
        try
        {
            // The turned clip, stored as 160 x 120, is reported as 120 wide and 160 high, with the
            // rotate tag applied.
            var r = Ask(new { op = "movie.pick", t = "m1" }, "Video: choose a movie to place", Turned);
            Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            Assert.Equal(1, r.GetProperty("dur").GetDouble(), 1);
            Assert.Equal(120, r.GetProperty("w").GetDouble());
            Assert.Equal(160, r.GetProperty("h").GetDouble());
            var poster = Convert.FromBase64String(r.GetProperty("poster").GetString()!);
            // A JPEG starts with the bytes FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, poster.Take(2));
            File.WriteAllBytes(Path.Combine(Dir, "poster.jpg"), poster);
            Assert.True(Ask(new { op = "file", t = "f1", path = Turned }).GetProperty("ok").GetBoolean());

            var txt = Path.Combine(Dir, "notes.txt");
            File.WriteAllText(txt, "hello");
            var f = Ask(new { op = "movie.pick", t = "m2" }, "Video: choose a movie to place", txt);
            // A text file is refused with a message that names it and the accepted types.
            Assert.Equal("Place Video: notes.txt is not a movie file ALRAVIO can play (MP4, MOV, M4V).", f.GetProperty("error").GetString());

            var a = Ask(new { op = "audio.pick", t = "m3" }, "Music: choose a track for the video", Tone);
            Assert.Equal(5, a.GetProperty("dur").GetDouble(), 1);
        }
        finally { App.Stop(app); }
    }

    [Fact]
    public void ClipFramesAreKeptForASixtiethOfASecond()
    {
        // A missing file gives null.
        Assert.Null(WinFeed.Open(Path.Combine(Dir, "none.mp4"), 1920));
        var f = WinFeed.Open(Clip, 1920)!;
        Assert.Equal(1, f.Dur, 1);
        var a = f.Frame(.1)!;
        // 0.105 is 0.005 s after 0.1, less than a sixtieth of a second, so the stored frame object
        // is returned again.
        Assert.Same(a, f.Frame(.105));
        var b = f.Frame(.5)!;
        Assert.NotSame(a, b);
        Assert.Equal((160, 120), (b.W, b.H));
        // Yellow has full red and green and no blue, which these checks read as index 0 blue, 1
        // green, 2 red and 3 alpha, each from 0 to 1.
        Assert.True(b.P[2] > .9 && b.P[1] > .9 && b.P[0] < .1 && b.P[3] == 1);
    }
}
