/*
 * Drives a running app from outside. Raw HTTP requests to the agent on port 3916 create a drawing,
 * move between pages and place pictures, and script run in the drawing's web view checks what
 * landed on the page. Requests to port 3911 test when the bridge claims a command and when it
 * passes. Other tests cover the agent's refusals, saving through the save dialog, reopening from
 * the start window's recent list and open dialog, and how the recent list trims itself. Each test
 * that starts the app stops it in a finally block.
 */
namespace DraveNor.Tests;

// The open drawing as other programs, the start window and the recovery copy reach it.
public class DrawingTests
{
    /// <summary>
    /// The "files" folder beside App.Data, created if needed; FullName resolves the ".." so paths
    /// sent to the agent are full paths.
    /// </summary>
    static readonly string Files = Directory.CreateDirectory(Path.Combine(App.Data, "..", "files")).FullName;

    /// <summary>
    /// Sends one raw request to the agent's port with a local Host and a JSON content type, and
    /// parses the whole reply as JSON.
    /// </summary>
    static JsonElement Agent(string method, string path, string body = "")
        => JsonDocument.Parse(App.Http(3916, $"{method} {path} HTTP/1.1\nHost: 127.0.0.1:3916\nContent-Type: application/json", body)).RootElement;

    /// <summary>
    /// Every tool call goes through the same endpoint as a {name, input} object; the reply is the
    /// tool's own JSON.
    /// </summary>
    static JsonElement Call(string name, object input) => Agent("POST", "/api/kbtup/call", JsonSerializer.Serialize(new { name, input }));

    /// <summary>
    /// The caller supplies every header after the request line, so tests can leave out or repeat
    /// headers. The raw reply text is returned for exact comparison.
    /// </summary>
    static string Bridge(string head, string body = "{\"name\":\"kbtup_status\"}")
        => App.Http(3911, "POST /api/cmd HTTP/1.1\n" + head, body);

    /// <summary>
    /// Counts every image element inside the drawing's svg, across whatever the page currently
    /// shows.
    /// </summary>
    static int Images(DocForm d) => App.Js(d, "document.querySelectorAll('svg image').length").GetInt32();

    [Fact]
    public void OtherProgramsDriveTheDrawing()
    {
        var red = App.Png(Path.Combine(Files, "red.png"), Color.Red);
        var blue = App.Png(Path.Combine(Files, "blue.png"), Color.Blue, 100, 100);
        var t = App.Start();
        try {
            var tools = Agent("GET", "/api/kbtup/tools");
            // The tool list is compared in order, so a new tool or a reordering fails here.
            Assert.Equal(["kbtup_new_document", "kbtup_place_picture", "kbtup_status", "kbtup_go_to_page"],
                tools.GetProperty("tools").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
            Assert.Equal("1.75", tools.GetProperty("version").GetString());
            var none = Agent("GET", "/api/kbtup/status");
            // Before any drawing exists, status reports open=false; the JSON is shown if the
            // assertion fails.
            Assert.False(none.GetProperty("open").GetBoolean(), none.ToString());

            var st = Call("kbtup_new_document", new { width = 800, height = 600, pages = 3 });
            Assert.True(st.GetProperty("open").GetBoolean());
            Assert.Equal((800, 600, 3), (st.GetProperty("width").GetInt32(), st.GetProperty("height").GetInt32(), st.GetProperty("pages").GetInt32()));
            // Page 2 of 3 is current from here on, which the info and bridge checks below rely on.
            Assert.Equal(2, Call("kbtup_go_to_page", new { page = 2 }).GetProperty("page").GetInt32());
            Assert.True(Call("kbtup_place_picture", new { path = red, x = 100, y = 150, width = 400, height = 200 }).GetProperty("ok").GetBoolean());
            var d = DocForm.Front!;
            // Collects the values of the attributes whose names appear in the listed string,
            // joined with commas. The picture keeps the pixel box it was given: 100,150 sized
            // 400x200.
            Assert.Equal("100,150,400,200", App.Js(d, "[...document.querySelector('svg image').attributes].filter(a => 'x y width height'.includes(a.name)).map(a => a.value).join()").GetString());

            // Here boxes are fractions of the page, one per file, as x, y, width and height: red
            // at the centre a quarter wide, blue at the left edge 60% down.
            var placed = Agent("POST", "/api/place", JsonSerializer.Serialize(new { files = new[] { red, blue }, boxes = new[] { new[] { .5, .5, .25, .25 }, new[] { 0, .6, .2, .2 } } }));
            Assert.Equal(2, placed.GetProperty("placed").GetInt32());
            // One picture from the tool call plus two from /api/place gives three.
            Assert.Equal(3, Images(d));
            var info = Agent("GET", "/api/place/info");
            Assert.Equal((2, 3, 800), (info.GetProperty("page").GetInt32(), info.GetProperty("pages").GetInt32(), info.GetProperty("width").GetInt32()));

            // With the X-KPenLab header and a single local Host, the bridge answers itself and
            // reports the current page.
            var ours = JsonDocument.Parse(Bridge("Host: 127.0.0.1:3911\nX-KPenLab: 1")).RootElement;
            Assert.True(ours.GetProperty("handled").GetBoolean());
            Assert.Equal(2, ours.GetProperty("page").GetInt32());
            // Without the header, or with Host given twice, the bridge declines with
            // handled=false.
            Assert.Equal("{\"handled\":false}", Bridge("Host: 127.0.0.1:3911"));
            Assert.Equal("{\"handled\":false}", Bridge("Host: 127.0.0.1:3911\nHost: 127.0.0.1:3911\nX-KPenLab: 1"));
            // The form is closed on its UI thread; once no drawing is open, even a proper request
            // is declined.
            App.On(d, () => d.Close());
            Assert.Equal("{\"handled\":false}", Bridge("Host: 127.0.0.1:3911\nX-KPenLab: 1"));
        } finally { App.Stop(t); }
    }

    [Fact]
    public void TheAgentRefusesWhatItMayNotDo()
    {
        // Only the agent is started, not the whole app, since each request here is refused before
        // a drawing is needed.
        DraveNor.Agent.Start();
        var pic = App.Png(Path.Combine(Files, "pic.png"), Color.Green);
        // Returns the error text of any refusal; the request head is written in full so each check
        // can vary one header.
        string No(string head, string body = "") => JsonDocument.Parse(App.Http(3916, head, body)).RootElement.GetProperty("error").GetString()!;
        string Place(object o) => No("POST /api/place HTTP/1.1\nHost: localhost\nContent-Type: application/json", JsonSerializer.Serialize(o));

        // A Host that is not local is refused, and so is a request carrying an Origin header.
        Assert.StartsWith("Only programs on this PC", No("GET /api/kbtup/status HTTP/1.1\nHost: evil.example:3916"));
        Assert.Equal("Not allowed from a web page", No("GET /api/kbtup/status HTTP/1.1\nHost: 127.0.0.1\nOrigin: http://evil.example"));
        // A body that is not sent as JSON is refused before it is read.
        Assert.StartsWith("Send the request as JSON", No("POST /api/place HTTP/1.1\nHost: 127.0.0.1\nContent-Type: text/plain", "files=a"));
        // Each file is checked in turn: it must exist, not be a folder, be a picture and be given
        // as a full path.
        Assert.StartsWith("No such file", Place(new { files = new[] { Path.Combine(Files, "none.png") } }));
        Assert.StartsWith("A folder", Place(new { files = new[] { Files } }));
        var text = Path.Combine(Files, "notes.txt");
        File.WriteAllText(text, "words");
        Assert.StartsWith("Not a picture file", Place(new { files = new[] { text } }));
        Assert.StartsWith("Not a full path", Place(new { files = new[] { "files/pic.png" } }));
        // Box values out of range, such as a width of 3.5 or an x of -1.5, are refused, and the
        // count of boxes must match the count of files.
        Assert.StartsWith("boxes:", Place(new { files = new[] { pic }, boxes = new[] { new[] { 0, 0, 3.5, 1 } } }));
        Assert.StartsWith("boxes:", Place(new { files = new[] { pic }, boxes = new[] { new[] { -1.5, 0, 1, 1 } } }));
        Assert.StartsWith("boxes: one per file", Place(new { files = new[] { pic, pic }, boxes = new[] { new[] { 0, 0, 1, 1 } }, selected_first = false }));
        // An unknown fit mode is refused.
        Assert.StartsWith("fit:", Place(new { files = new[] { pic }, fit = "stretch" }));
    }

    [Fact]
    public void SavedDrawingsAreListedAndOpenAgain()
    {
        var kb = Path.Combine(Files, "mine.kbtup");
        // Removed first so the wait for the file below can only be met by this save.
        File.Delete(kb);
        var red = App.Png(Path.Combine(Files, "red.png"), Color.Red);
        var t = App.Start();
        try {
            var s = StartForm.Main!;
            var made = Call("kbtup_new_document", new { pages = 2 });
            Assert.True(made.TryGetProperty("open", out var open) && open.GetBoolean(), made.ToString());
            Call("kbtup_place_picture", new { path = red, x = 10, y = 10, width = 100, height = 50 });
            var d = DocForm.Front!;
            // The trailing ", true" makes the script's value true, so the click is not mistaken
            // for a script that returned nothing.
            App.Js(d, "document.querySelector('#save').click(), true");
            App.Answer("Save the drawing", kb);
            App.Until(() => File.Exists(kb));
            // "|| null" makes the script return null rather than false until the drawing's name
            // shows the saved file's stem.
            App.Js(d, "document.querySelector('#name').textContent == 'mine' || null");

            // As when the start window is opened again.
            App.Js(s, "location.reload(), true");
            // After the reload, the recent list's first entry names the saved file.
            App.Js(s, "document.querySelector('#recent li')?.textContent.includes('mine.kbtup') || null");
            App.Js(s, "document.querySelector('#recent li').click(), true");
            App.Until(() => App.Drawings(s).Length == 2);
            // The reopened drawing is the window that is not the original form.
            var again = App.Drawings(s).Single(f => f != d);
            Assert.Equal(1, App.Js(again, "document.querySelectorAll('svg image').length || null").GetInt32());
            // The reopened copy keeps its one picture and its two pages.
            Assert.Equal("Page 1 of 2", App.Js(again, "document.querySelector('#pageNo').textContent").GetString());

            App.Js(s, "document.querySelector('#open').click(), true");
            App.Answer("Open a drawing", kb);
            // Opening the same file through the open dialog adds a third window rather than
            // reusing one.
            App.Until(() => App.Drawings(s).Length == 3);
        } finally { App.Stop(t); }
    }

    [Fact]
    public void RecentFilesHideMissingOnesAndKeepSixteen()
    {
        // 17 files, r0 to r16, noted in order, so r16 is the newest.
        var paths = Enumerable.Range(0, 17).Select(i => Path.Combine(Files, $"r{i}.kbtup")).ToList();
        foreach (var p in paths) { File.WriteAllText(p, "{}"); Store.Note(p); }
        File.Delete(paths[16]);
        // Of the sixteen newest kept, r1 to r16, the deleted r16 is hidden, leaving 15 names. The
        // newest remaining, r15, comes first, and r0, the oldest, fell off.
        var names = Store.Recent().Select(r => (string)r["name"]).ToList();
        Assert.Equal(15, names.Count);
        Assert.Equal("r15.kbtup", names[0]);
        Assert.DoesNotContain("r0.kbtup", names);
    }
}
