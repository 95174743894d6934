/*
 * Checks crash recovery of drawings. An unexpected stop leaves a copy under the Recovery folder
 * that the next start reopens, while a normal close removes it. A copy that will not parse is
 * moved to Damaged and reported, and a write carrying an outdated tag is refused. The first case
 * fakes the stop by snapshotting the Recovery folder while the drawing is open, then restoring it
 * after a normal close.
 */
namespace DraveNor.Tests;

public class RecoveryTests
{
    static readonly string Dir = Path.Combine(App.Data, "Recovery");

    /// <summary>
    /// Mirrors every file under from into to, creating folders and overwriting; from must have no
    /// trailing separator, because the relative part starts at from.Length + 1.
    /// </summary>
    static void Copy(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
            var t = Path.Combine(to, f.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(t)!);
            File.Copy(f, t, true);
        }
    }

    [Fact]
    public void AnUnexpectedStopReopensTheDrawingAndANormalCloseDoesNot()
    {
        var pic = App.Png(Path.Combine(App.Data, "..", "pic.png"), Color.Orange);
        var kept = Path.Combine(App.Data, "..", "kept");
        var t = App.Start();
        try {
            // The app's local HTTP API on port 3916: a new document first, then a picture placed
            // in it.
            App.Http(3916, "POST /api/kbtup/call HTTP/1.1\nHost: localhost\nContent-Type: application/json", "{\"name\":\"kbtup_new_document\"}");
            App.Http(3916, "POST /api/kbtup/call HTTP/1.1\nHost: localhost\nContent-Type: application/json",
                JsonSerializer.Serialize(new { name = "kbtup_place_picture", input = new { path = pic } }));
            var id = DocForm.Front!.Id;
            // Waits until the copy holds both the drawing and its one stored picture.
            App.Until(() => File.Exists(Path.Combine(Dir, id, "drawing.json")) && Directory.GetFiles(Path.Combine(Dir, id, "pics")).Length == 1);
            // What an unexpected stop leaves behind.
            Copy(Dir, kept);
            // The picture was once stored as another type before: the newer file is the picture.
            var older = Path.ChangeExtension(Directory.GetFiles(Path.Combine(kept, id, "pics"))[0], ".gif");
            File.WriteAllBytes(older, [0]);
            File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
            var d = DocForm.Front!;
            App.On(d, () => d.Close());
        } finally { App.Stop(t); }
        // A normal close has removed the recovery folder.
        Assert.Empty(Directory.GetDirectories(Dir));

        Copy(kept, Dir);
        // fresh: false keeps the data folder, so the restored copy is found at start.
        t = App.Start(fresh: false);
        try {
            var s = StartForm.Main!;
            App.Until(() => App.Drawings(s).Length == 1);
            var d = App.Drawings(s)[0];
            Assert.EndsWith(" (Recovered)", App.On(d, () => d.Text));
            // || null turns a zero count into null, so GetInt32 throws instead of passing.
            Assert.Equal(1, App.Js(d, "document.querySelectorAll('svg image').length || null").GetInt32());
            App.On(d, () => d.Close());
        } finally { App.Stop(t); }

        t = App.Start(fresh: false);
        try {
            // A fixed wait, since the expected outcome is that nothing appears.
            Thread.Sleep(2000);
            Assert.Empty(App.Drawings(StartForm.Main!));
        } finally { App.Stop(t); }
    }

    [Fact]
    public void ADamagedCopyIsSetAsideAndReported()
    {
        var id = Guid.NewGuid().ToString();
        App.Clear();
        Directory.CreateDirectory(Path.Combine(Dir, id));
        // Truncated, invalid JSON.
        File.WriteAllText(Path.Combine(Dir, id, "drawing.json"), "{\"info\":{}\n,\"doc\":not a drawing");
        var t = App.Start(fresh: false);
        try {
            var s = StartForm.Main!;
            // Waits for a non-web form titled ALRAVIO, the report.
            App.Until(() => App.On(s, () => Application.OpenForms.OfType<Form>().Any(f => f is not WebWindow && f.Text == "ALRAVIO")));
            Assert.True(Directory.Exists(Path.Combine(Dir, "Damaged", id)));
            Assert.Empty(App.Drawings(s));
            // Return dismisses the report, after which no non-web form remains.
            App.Key("Return");
            App.Until(() => App.On(s, () => !Application.OpenForms.OfType<Form>().Any(f => f is not WebWindow)));
        } finally { App.Stop(t); }
    }

    [Fact]
    public void APartWithAStaleTagIsRefused()
    {
        var p = Page.New();
        var id = Guid.NewGuid().ToString();
        // Registers the id as an open document so the recovery ops accept it.
        Api.Docs[id] = Api.Ok(("id", id));
        try {
            var first = p.Ask(new { op = "recovery.begin", id, info = new { name = "x" } }).GetProperty("tag").GetString();
            // A second begin for the same id gives a new tag and retires the first.
            var second = p.Ask(new { op = "recovery.begin", id, info = new { name = "x" } }).GetProperty("tag").GetString();
            var b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"pages\":[]}"));
            Assert.Equal("That recovery copy has stopped.", p.Ask(new { op = "recovery.part", id, tag = first, b64 }).GetProperty("error").GetString());
            Assert.True(p.Ask(new { op = "recovery.part", id, tag = second, b64 }).GetProperty("ok").GetBoolean());
            // 12 is the byte length of {"pages":[]}.
            Assert.Equal(12, p.Ask(new { op = "recovery.end", id, tag = second }).GetProperty("bytes").GetInt32());
        } finally { Api.Docs.TryRemove(id, out _); Recovery.Drop(id, true); }
    }
}
