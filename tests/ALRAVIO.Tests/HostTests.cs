/*
 * Exercises the page's host operations through Page.Ask, which takes an anonymous object naming an
 * op and returns a JSON answer carrying either results or an error string. Most tests lay out
 * inputs on disk under folders beside App.Data, ask, then check both the reply and the files left
 * behind. The dialog test starts the whole app and answers native dialogs with xdotool while each
 * ask waits on a worker task. A few tests use reflection to clear a cache or call a helper
 * directly.
 */
using System.Drawing;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace DraveNor.Tests;

// The page's host services: pictures, documents, PowerPoint, icons and logos, flags, fonts.
public class HostTests
{
    /// <summary>
    /// Two folder levels above App.Data; test folders for sheets, documents, icons and fonts are
    /// created under it.
    /// </summary>
    static readonly string Local = Path.GetDirectoryName(Path.GetDirectoryName(App.Data))!;
    /// <summary>
    /// xUnit makes a new test-class instance per test, so each test gets its own Page.
    /// </summary>
    readonly Page p = Page.New();

    static string B64(byte[] b) => Convert.ToBase64String(b);
    /// <summary>
    /// Binary answers come back base64-encoded in the "b64" property.
    /// </summary>
    static byte[] Bytes(JsonElement r) => Convert.FromBase64String(r.GetProperty("b64").GetString()!);
    static string Error(JsonElement r) => r.GetProperty("error").GetString()!;

    [Fact]
    public void EditImageComesBackOnceAndAppliedStaysInItsFolder()
    {
        // The file name is built from the picture's name without its extension and the key, with
        // spaces turned into hyphens: "My pic.png" and "pic 1" give My-pic-pic-1.png in the
        // retouch folder.
        var r = p.Ask(new { op = "picture.edit", doc = "d1", key = "pic 1", name = "My pic.png", data = B64(App.Png(4, 4, Color.Red)) });
        var file = r.GetProperty("file").GetString()!;
        Assert.Equal("app", r.GetProperty("how").GetString());
        Assert.EndsWith("retouch/My-pic-pic-1.png", file);
        // The desktop's picture app shows it; closed then, as its window would take the typing meant for the next dialogs.
        App.Sh("timeout", "30 xdotool search --sync --onlyvisible --name My-pic-pic-1.png windowkill");
        // An empty data string is refused before any file is written.
        Assert.Equal("Edit Image: nothing to edit.", Error(p.Ask(new { op = "picture.edit", doc = "d1", key = "k", data = "" })));

        // Waiting over a second before rewriting keeps the new write time clearly later than the
        // first.
        Thread.Sleep(1100);
        File.WriteAllBytes(file, App.Png(4, 4, Color.Blue));
        // The edited file is reported with its hyphenated key, polled for up to 10.
        App.Until(() => p.Ask(new { op = "picture.updates", doc = "d1" }).GetProperty("items") is var i && i.GetArrayLength() == 1
            && i[0].GetProperty("key").GetString() == "pic-1", 10);
        // Asking again at once returns nothing, because each update is handed out a single time.
        Assert.Equal(0, p.Ask(new { op = "picture.updates", doc = "d1" }).GetProperty("items").GetArrayLength());

        var outside = Path.Combine(Path.GetTempPath(), "outside.png");
        File.WriteAllBytes(outside, App.Png(2, 2, Color.Green));
        // The source must be the file made for editing: a picture elsewhere is not found, and an
        // unknown target path is no longer known.
        Assert.Equal("Pen Lab could not find the edited picture.", Error(p.Ask(new { op = "picture.applied", src = outside, @for = file })));
        Assert.Equal("Pen Lab does not know that picture any more (Edit Image it again).", Error(p.Ask(new { op = "picture.applied", src = file, @for = "/x.png" })));
        Assert.True(p.Ask(new { op = "picture.applied", src = file, @for = file }).GetProperty("ok").GetBoolean());
        // Once applied, the pending update names the retouch app as where it came from.
        Assert.Equal("JALLELIN Retouch", p.Ask(new { op = "picture.updates", doc = "d1" }).GetProperty("items")[0].GetProperty("from").GetString());
    }

    [Fact]
    public void UpdateLinkReadsASheet()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Local, "sheets")).FullName;
        var csv = Path.Combine(dir, "prices.csv");
        File.WriteAllText(csv, "a,b\n1,2\n");
        // The sheet comes back as raw bytes, with its file name and its write time in Unix
        // seconds.
        var r = p.Ask(new { op = "sheet.read", path = csv });
        Assert.Equal("a,b\n1,2\n", Encoding.UTF8.GetString(Bytes(r)));
        Assert.Equal("prices.csv", r.GetProperty("name").GetString());
        Assert.Equal(new DateTimeOffset(File.GetLastWriteTimeUtc(csv)).ToUnixTimeSeconds(), (long)r.GetProperty("mtime").GetDouble());
        Assert.StartsWith("Update Link: gone.csv is not there any more", Error(p.Ask(new { op = "sheet.read", path = Path.Combine(dir, "gone.csv") })));
        // A .txt path gets the not-a-spreadsheet error even though no such file was written.
        Assert.Equal("Update Link: notes.txt is not a spreadsheet.", Error(p.Ask(new { op = "sheet.read", path = csv.Replace("prices.csv", "notes.txt") })));
    }

    // Design from Text, the colour picker and the flags folder, each dialog answered with xdotool.
    [Fact]
    public void DialogsAreAnsweredAsAPersonWould()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Local, "docs")).FullName;
        // One file per reader: plain text, HTML with a script, RTF, a PDF made below, and a text
        // file holding only white space.
        var files = new Dictionary<string, string> {
            ["a.txt"] = "plain words", ["b.html"] = "<p>web <b>words</b></p><script>var no = 1;</script>",
            ["c.rtf"] = @"{\rtf1\ansi rich words}", ["e.txt"] = "  \n" };
        foreach (var f in files) File.WriteAllText(Path.Combine(dir, f.Key), f.Value);
        File.WriteAllBytes(Path.Combine(dir, "d.pdf"), PdfTests.MakePdf("BT /F1 12 Tf 10 50 Td (pdf words) Tj ET"));
        var t = App.Start();
        var s = StartForm.Main!;
        // A person asks once the window shows its page; a dialog owned by a window not yet shown stays unmapped.
        App.Js(s, "document.getElementById('version').textContent || null");
        // The Page is made on the UI thread, and each ask below passes the start form as the owner
        // of its dialog.
        var page = App.On(s, () => new Page());
        Form? blue = null;
        try {
            // Design from Text: the path typed into the open dialog.
            string Read(string name)
            {
                // The ask blocks until the dialog is answered, so it runs on a worker while
                // App.Answer types the path.
                var ask = Task.Run(() => page.Ask(new { op = "doc.read" }, s));
                App.Answer("Choose a document - its words go into Design from Text", Path.Combine(dir, name));
                var r = ask.Result;
                return r.GetProperty("ok").GetBoolean() ? r.GetProperty("text").GetString()!.Trim() : Error(r);
            }
            Assert.Equal("plain words", Read("a.txt"));
            var html = Read("b.html");
            Assert.Contains("web", html);
            // Script content is dropped from HTML and only the visible words are kept.
            Assert.DoesNotContain("var no", html);
            Assert.Equal("rich words", Read("c.rtf"));
            Assert.Equal("pdf words", Read("d.pdf"));
            Assert.Equal("e.txt: no words could be read from it.", Read("e.txt"));

            // The colour picker: a click on a blue form, then Escape.
            blue = App.On(s, () => { var f = new Form { BackColor = Color.FromArgb(0x12, 0x80, 0xEF), StartPosition = FormStartPosition.Manual, Bounds = new(300, 300, 200, 200), FormBorderStyle = FormBorderStyle.None }; f.Show(); return f; });
            // Picked once it is on the screen, as a person would.
            App.Until(() => { using var b = new Bitmap(1, 1); using (var g = Graphics.FromImage(b)) g.CopyFromScreen(400, 400, 0, 0, new Size(1, 1)); return b.GetPixel(0, 0).ToArgb() == blue.BackColor.ToArgb(); }, 10);
            // The ask waits 1.5 s so the picker is up before xdotool sends its click or key.
            JsonElement Pick(string keys)
            {
                var ask = Task.Run(() => page.Ask(new { op = "colour.pick" }, s));
                Thread.Sleep(1500);
                App.Sh("xdotool", keys);
                return ask.Result;
            }
            // The screen point 400,400 lies inside the borderless form placed at 300,300 and sized
            // 200x200, so the picked colour is the form's own.
            Assert.Equal("#1280EF", Pick("mousemove 400 400 click 1").GetProperty("hex").GetString());
            // Escape cancels, and the hex comes back as JSON null rather than as an error.
            Assert.Equal(JsonValueKind.Null, Pick("key Escape").GetProperty("hex").ValueKind);

            // The flags folder: the Desktop (no styles in it) is refused; "Some flags" below it, clicked in the tree, is kept.
            var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // A style folder holding a .png below "Some flags" is what makes that folder
            // acceptable.
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(desk, "Some flags", "Round")).FullName, "Chad.png"), App.Png(30, 20, Color.Blue));
            // Keys are sent to the focused folder dialog, then Return accepts whatever is
            // selected.
            JsonElement Choose(string keys)
            {
                var ask = Task.Run(() => page.Ask(new { op = "flags.choose" }, s));
                App.Focus("Browse For Folder", keys);
                App.Key("Return");
                return ask.Result;
            }
            Assert.Equal("That folder has no folders of flag pictures (.png) in it.", Error(Choose("")));
            // A click at 110,134 in the dialog selects "Some flags" in the tree; this depends on
            // the dialog's layout.
            Assert.True(Choose("mousemove --window %1 110 134 click 1").GetProperty("ok").GetBoolean());
            Assert.Equal(Path.Combine(desk, "Some flags"), page.Ask(new { op = "flags" }).GetProperty("root").GetString());
        } finally {
            // The chosen folder is cleared so later tests find flags under App.Data again.
            Store.SetKey("flagsFolder", "");
            App.On(s, () => { blue?.Close(); page.Dispose(); });
            App.Stop(t);
        }
    }

    /// <summary>
    /// Every part sits in the same 200x100 box at 100,50 with name key 3 and a red colour; only the
    /// gradient spec varies.
    /// </summary>
    static object Part(string spec) => new { spec, k = 3, col = "#FF0000", l = 100, t = 50, w = 200, h = 100 };

    [Fact]
    public void PowerPointDecksAreBuiltStagedAndSaved()
    {
        var radial = p.Ask(new { op = "ppt.gradient", parts = new[] { Part("M 0 0 G R 200 100 300 100 2 #FF0000 0 1 #0000FF 1 1") } });
        // The log line joins the colour, the part name k3 and "-" with tabs.
        Assert.Equal("#FF0000\tk3\t-", radial.GetProperty("log").GetString());
        var deck = Bytes(radial);
        using (var zip = new ZipArchive(new MemoryStream(deck))) {
            Assert.Contains("[Content_Types].xml", zip.Entries.Select(e => e.FullName));
            var slide = new StreamReader(zip.GetEntry("ppt/slides/slide1.xml")!.Open()).ReadToEnd();
            // The single shape gets id 2 and its part name, with a circular path for the radial
            // fill.
            Assert.Contains("<p:cNvPr id=\"2\" name=\"k3\"/>", slide);
            Assert.Contains("<a:path path=\"circle\">", slide);
            Assert.Equal(1, System.Text.RegularExpressions.Regex.Matches(slide, "<p:sp>").Count);
        }
        // For this linear spec no deck is built, and b64 is null rather than an error.
        Assert.Equal(JsonValueKind.Null, p.Ask(new { op = "ppt.gradient", parts = new[] { Part("M 0 0 G L 0 0 1 1 1 #FF0000 0 1") } }).GetProperty("b64").ValueKind);
        // A turned and flipped part keeps its turn and flip, which its fill was measured in.
        var turned = p.Ask(new { op = "ppt.gradient", parts = new[] { new { spec = "M 0 0 G R 200 100 300 100 1 #FF0000 0 1", k = 4, col = "#FF0000", l = 100, t = 50, w = 200, h = 100, rot = 30, fh = true } } });
        // Rotation is written in 60000ths of a degree, so 30 degrees becomes 1800000, and fh
        // becomes flipH.
        using (var zip = new ZipArchive(new MemoryStream(Bytes(turned))))
            Assert.Contains("<a:xfrm rot=\"1800000\" flipH=\"1\">", new StreamReader(zip.GetEntry("ppt/slides/slide1.xml")!.Open()).ReadToEnd());

        // Staging writes the deck to a file, and ppt.done deletes it.
        var staged = p.Ask(new { op = "ppt.stage", b64 = B64(deck) }).GetProperty("path").GetString()!;
        Assert.Equal(deck, File.ReadAllBytes(staged));
        p.Ask(new { op = "ppt.done" });
        Assert.False(File.Exists(staged));
        Assert.Equal("Nothing to place.", Error(p.Ask(new { op = "ppt.stage", b64 = "" })));

        var docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ALRAVIO");
        // Cleared first so the numbering below starts from the bare name.
        foreach (var f in new[] { "Name.pptx", "Name 2.pptx" }) File.Delete(Path.Combine(docs, f));
        Assert.Equal("Name.pptx", p.Ask(new { op = "ppt.deck", b64 = B64(deck), name = "Name" }).GetProperty("name").GetString());
        // Saving a second deck under the same name adds " 2" rather than overwriting.
        Assert.Equal("Name 2.pptx", p.Ask(new { op = "ppt.deck", b64 = B64(deck), name = "Name" }).GetProperty("name").GetString());
        // Mono reads HOME (where Documents is) once at start, so the decks are cleared away here.
        Directory.Delete(docs, true);
    }

    [Fact]
    public void RadialStopsAreScaledByTheRadiusOverThePathsExtent()
    {
        // Radius 50 in a 200 x 100 box centred: the farthest corner is 111.8 away, the far edge 100.
        var circle = GradTemplate.Fill("G R 100 50 150 50 2 #ff0000 0 1 #00ff00 1 0.5", 0, 0, 200, 100, 0, false, false)!;
        // Stop positions are the radius over the distance to the farthest corner, in 100000ths: 50
        // / 111.8 gives 44721. The last stop is repeated at 100000, and the centre at 100,50 gives
        // fillToRect 50000 on every side.
        Assert.Contains("<a:gs pos=\"0\"><a:srgbClr val=\"FF0000\">", circle);
        Assert.Contains("<a:gs pos=\"44721\"><a:srgbClr val=\"00FF00\"><a:alpha val=\"50000\"/>", circle);
        Assert.EndsWith("<a:gs pos=\"100000\"><a:srgbClr val=\"00FF00\"><a:alpha val=\"50000\"/></a:srgbClr></a:gs></a:gsLst><a:path path=\"circle\"><a:fillToRect l=\"50000\" t=\"50000\" r=\"50000\" b=\"50000\"/></a:path><a:tileRect/></a:gradFill>", circle);
        // Kind X measures to the far edge instead: 50 / 100 gives 50000.
        Assert.Contains("<a:gs pos=\"50000\">", GradTemplate.Fill("G X 100 50 150 50 1 #ff0000 1 1", 0, 0, 200, 100, 0, false, false));
        // A radius past the extent is held at the end; a flip mirrors the centre.
        Assert.Contains("<a:gs pos=\"100000\">", GradTemplate.Fill("G X 100 50 400 50 1 #ff0000 1 1", 0, 0, 200, 100, 0, false, false));
        // A centre at x 50 in a 200-wide box is 25% in; flipped horizontally it becomes l=75000.
        Assert.Contains("l=\"75000\"", GradTemplate.Fill("G R 50 50 150 50 1 #ff0000 1 1", 0, 0, 200, 100, 0, true, false));
        // A spec that declares two stops but gives only one yields null.
        Assert.Null(GradTemplate.Fill("G R 100 50 150 50 2 #ff0000 0 1", 0, 0, 200, 100, 0, false, false));
    }

    [Fact]
    public void IconsListTheLibraryAndTheLogos()
    {
        var root = Path.Combine(Local, "Programs", "VALNOVIK", "JALLELIN Icon Library");
        foreach (var d in new[] { "icons", "icons-svg", "user-icons" }) Directory.CreateDirectory(Path.Combine(root, d));
        // Four library entries, one of them in the logo category; a0002 is then hidden by the user
        // list.
        File.WriteAllText(Path.Combine(root, "icons", "library.json"),
            "[{\"id\":\"a0001\",\"name\":\"Apple\"},{\"id\":\"a0002\",\"name\":\"Pear\"},{\"id\":\"g0001\",\"name\":\"Grid\"},{\"id\":\"l0001\",\"name\":\"Brand\",\"cat\":\"logo\"}]");
        File.WriteAllText(Path.Combine(root, "user-icons", "user.json"), "[{\"id\":\"u0001\",\"name\":\"Mine\"}]");
        File.WriteAllText(Path.Combine(root, "user-icons", "hidden.json"), "[\"a0002\"]");
        File.WriteAllText(Path.Combine(root, "icons-svg", "a0001.svg"), "<svg/>");
        File.WriteAllText(Path.Combine(root, "icons-svg", "u0001.svg"), "<svg/>");
        File.WriteAllBytes(Path.Combine(root, "icons", "a0001.png"), App.Png(2, 2, Color.Red));
        // Removed so the logo ids and counts below start from an empty store.
        var logos = Path.Combine(App.Data, "Logos");
        if (Directory.Exists(logos)) Directory.Delete(logos, true);

        Dictionary<string, JsonElement> List(out JsonElement r)
        {
            r = p.Ask(new { op = "icons" });
            return r.GetProperty("items").EnumerateArray().ToDictionary(e => e.GetProperty("id").GetString()!, e => e);
        }
        var items = List(out _);
        // Of the library, user and logo entries, only a0001, l0001 and u0001 are listed.
        Assert.Equal(["a0001", "l0001", "u0001"], items.Keys.OrderBy(k => k));
        Assert.True(items["a0001"].GetProperty("svg").GetBoolean());
        Assert.False(items["u0001"].GetProperty("svg").GetBoolean());

        var id = p.Ask(new { op = "logo.add", name = "Red dot", ext = "png", b64 = B64(App.Png(3, 3, Color.Red)) }).GetProperty("id").GetString();
        // The first logo added to an empty store gets k0001.
        Assert.Equal("k0001", id);
        Assert.Equal("ALRAVIO keeps logos as SVG, PNG or JPG - that one is none of them.", Error(p.Ask(new { op = "logo.add", ext = "gif", b64 = "AA==" })));
        p.Ask(new { op = "logo.rename", id, name = "Dot" });
        // Both an added logo and a library logo can be renamed.
        p.Ask(new { op = "logo.rename", id = "l0001", name = "Brand two" });
        items = List(out _);
        Assert.Equal("Dot", items["k0001"].GetProperty("name").GetString());
        Assert.Equal("Brand two", items["l0001"].GetProperty("name").GetString());

        Assert.Equal(App.Png(3, 3, Color.Red), Bytes(p.Ask(new { op = "icon", id = "k0001", kind = "png" })));
        Assert.Equal(App.Png(2, 2, Color.Red), Bytes(p.Ask(new { op = "icon", id = "a0001", kind = "png" })));
        Assert.Equal("<svg/>", Encoding.UTF8.GetString(Bytes(p.Ask(new { op = "icon", id = "a0001", kind = "svg" }))));
        // An id with a path in it is refused, and so is a kind the item was not stored as: k0001
        // has only a png.
        Assert.Equal("No such icon.", Error(p.Ask(new { op = "icon", id = "../a0001", kind = "png" })));
        Assert.Equal("No such icon.", Error(p.Ask(new { op = "icon", id = "k0001", kind = "svg" })));

        foreach (var gone in new[] { "a0001", "k0001", "l0001" }) p.Ask(new { op = "logo.delete", id = gone });
        items = List(out var all);
        Assert.Equal(["u0001"], items.Keys);
        // Deleting two logos and one library icon is counted separately, as deleted=2 and
        // deletedIcons=1.
        Assert.Equal(2, all.GetProperty("deleted").GetInt32());
        Assert.Equal(1, all.GetProperty("deletedIcons").GetInt32());
        // Each restore brings back only its own kind.
        p.Ask(new { op = "logos.restore", kind = "icons" });
        Assert.Equal(["a0001", "u0001"], List(out _).Keys.OrderBy(k => k));
        p.Ask(new { op = "logos.restore", kind = "logos" });
        Assert.Equal(["a0001", "k0001", "l0001", "u0001"], List(out _).Keys.OrderBy(k => k));
    }

    [Fact]
    public void LogoIdsRunPastTheHighestAndOnlyOneLetterFourDigitsPass()
    {
        var logos = Path.Combine(App.Data, "Logos");
        Directory.CreateDirectory(logos);
        // Only ids of one lowercase letter and four digits count: "kx" is skipped, so the next id
        // follows k0009.
        File.WriteAllText(Path.Combine(logos, "logos.json"), "[{\"id\":\"k0009\",\"ext\":\"png\"},{\"id\":\"kx\",\"ext\":\"png\"}]");
        // Any hidden list left by the previous test is removed so it cannot mask the ids here.
        File.Delete(Path.Combine(logos, "hidden.json"));
        var add = new { op = "logo.add", ext = "svg", b64 = B64(Encoding.UTF8.GetBytes("<svg/>")) };
        Assert.Equal("k0010", p.Ask(add).GetProperty("id").GetString());
        p.Ask(new { op = "logo.delete", id = "k0010" });
        // A deleted id is not reused: after k0010 is deleted, the next add still gets k0011.
        Assert.Equal("k0011", p.Ask(add).GetProperty("id").GetString());
        foreach (var bad in new[] { "k10000", "K0001", "k001", "../k0001" }) {
            Assert.Equal("No such logo.", Error(p.Ask(new { op = "logo.rename", id = bad, name = "x" })));
            Assert.Equal("No such logo.", Error(p.Ask(new { op = "logo.delete", id = bad })));
        }
        Assert.Equal("Type a name for it.", Error(p.Ask(new { op = "logo.rename", id = "k0011", name = " " })));

        // A list that cannot be read is left as it is rather than written over.
        File.WriteAllText(Path.Combine(logos, "logos.json"), "[{\"id\":\"k0009\"");
        // When logos.json cannot be parsed, the add fails and the file keeps its exact broken
        // text.
        Assert.False(p.Ask(add).GetProperty("ok").GetBoolean());
        Assert.Equal("[{\"id\":\"k0009\"", File.ReadAllText(Path.Combine(logos, "logos.json")));
    }

    [Fact]
    public void FlagsListStylesAndGiveThumbnails()
    {
        var root = Path.Combine(App.Data, "Flags");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        foreach (var (style, name) in new[] { ("Round", "France"), ("Round", "Japan"), ("Round", ".Hidden"), ("Square", "France"), (".Dot", "Chad"), ("Round", "Co\u0302te") })
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(root, style)).FullName, name + ".png"), App.Png(900, 600, Color.Blue));
        // A style folder with no pictures should not be listed.
        Directory.CreateDirectory(Path.Combine(root, "Empty"));

        var r = p.Ask(new { op = "flags" });
        Assert.Equal(root, r.GetProperty("root").GetString());
        // Only Round and Square are listed: Empty has no pictures and .Dot starts with a dot.
        Assert.Equal(["Round", "Square"], r.GetProperty("styles").EnumerateArray().Select(s => s.GetProperty("id").GetString()));
        // Names are sorted, France is listed once though two styles have it, and the decomposed
        // name comes back composed.
        Assert.Equal(["C\u00f4te", "France", "Japan"], r.GetProperty("names").EnumerateArray().Select(s => s.GetString()));

        Size Thumb(int px)
        {
            using var i = Image.FromStream(new MemoryStream(Bytes(p.Ask(new { op = "flag", style = "Round", name = "France", thumb = px }))));
            return i.Size;
        }
        // The width is the requested size and the height keeps the ratio: 600 × 100 / 900 = 66.7,
        // rounded to 67.
        Assert.Equal(new Size(100, 67), Thumb(100));
        // A request of 2000 is held at 512, giving 600 × 512 / 900 = 341.3, so 341.
        Assert.Equal(new Size(512, 341), Thumb(2000));
        // A thumb of 0 returns the picture at full size.
        Assert.Equal(new Size(900, 600), Thumb(0));
        // Asking with the composed name finds the file stored with the decomposed one.
        Assert.True(p.Ask(new { op = "flag", style = "Round", name = "C\u00f4te", thumb = 10 }).GetProperty("ok").GetBoolean());
        // Hidden names, relative paths, backslashes and a name that exists only under another
        // style are all refused alike.
        foreach (var bad in new[] { ".Hidden", "../Round/France", "Round\\France", "Chad" })
            Assert.Equal("No such flag.", Error(p.Ask(new { op = "flag", style = "Round", name = bad, thumb = 10 })));
        Assert.Equal("No such flag.", Error(p.Ask(new { op = "flag", style = ".Dot", name = "Chad", thumb = 10 })));
    }

    [Fact]
    public void FontsAreFoundAndServedAlsoOutOfACollection()
    {
        // A fonts folder made under Local, into which the test copies one plain font and one
        // collection.
        var dir = Directory.CreateDirectory(Path.Combine(Local, "Microsoft", "Windows", "Fonts")).FullName;
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(dir, "Sans.ttf"), true);
        // A one-face collection: a ttcf header before the font, its table offsets moved past it.
        var ttf = File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSerif.ttf");
        var ttc = new byte[16 + ttf.Length];
        Encoding.ASCII.GetBytes("ttcf").CopyTo(ttc, 0);
        // Header fields: version 1.0 at bytes 4–7, one font at 8–11, and that font's offset, 16,
        // at 12–15.
        ttc[5] = 1; ttc[11] = 1; ttc[15] = 16;
        ttf.CopyTo(ttc, 16);
        // The table count sits at bytes 4–5 of the font, and each 16-byte table record after the
        // 12-byte header holds its offset at byte 8. Each offset gets 16 added so it still points
        // at the right table once the font sits 16 bytes in.
        for (int i = 0, n = ttf[4] << 8 | ttf[5]; i < n; i++) {
            var at = 16 + 12 + i * 16 + 8;
            var off = (ttc[at] << 24 | ttc[at + 1] << 16 | ttc[at + 2] << 8 | ttc[at + 3]) + 16;
            for (int b = 0; b < 4; b++) ttc[at + b] = (byte)(off >> (24 - 8 * b));
        }
        File.WriteAllBytes(Path.Combine(dir, "Serif.ttc"), ttc);
        // The cached face list is cleared so the next ask scans the folder again and sees the new
        // files.
        typeof(Fonts).GetField("_faces", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);

        // Fonts are grouped by family name, each with its faces.
        var fams = p.Ask(new { op = "fonts" }).GetProperty("fonts").EnumerateArray().ToDictionary(f => f.GetProperty("name").GetString()!, f => f);
        Assert.Equal("DejaVuSans", fams["DejaVu Sans"].GetProperty("faces")[0].GetProperty("ps").GetString());
        var info = p.Ask(new { op = "fonts.info", ps = new[] { "DejaVuSans", "Nope" } }).GetProperty("fonts");
        Assert.Equal("Sans.ttf", info[0].GetProperty("file").GetString());
        Assert.False(info[1].GetProperty("ok").GetBoolean());
        // A plain font file is served back byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "Sans.ttf")), Bytes(p.Ask(new { op = "font.data", ps = "DejaVuSans" })));
        using var pfc = new System.Drawing.Text.PrivateFontCollection();
        // The face taken out of the collection is written to disk and loaded, which proves it
        // forms a standalone font.
        var face = Bytes(p.Ask(new { op = "font.data", ps = "DejaVuSerif" }));
        var tmp = Path.Combine(Local, "face.ttf");
        File.WriteAllBytes(tmp, face);
        pfc.AddFontFile(tmp);
        Assert.Equal("DejaVu Serif", pfc.Families[0].Name);
        // An unknown PostScript name is refused with a message.
        Assert.Equal("That font is not on this PC.", Error(p.Ask(new { op = "font.data", ps = "Nope" })));
    }

    [Fact]
    public void NumbersAfterHebrewInALeftToRightLineStayWithIt()
    {
        // Levels is private and static, so it is called by reflection.
        var levels = typeof(TypeShaper).GetMethod("Levels", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // The space between the numbers sits between them, so it reverses with the Hebrew as they do.
        Assert.Equal([1, 1, 1, 2, 2, 1, 2, 2], (int[])levels.Invoke(null, ["\u05d0\u05d1 12 34", false])!);
    }

    [Fact]
    public void ShapingOpsAnswerWithTheLoadErrorWithoutWpf()
    {
        // Each of the five shaping ops answers ok=false with an error that names PresentationCore.
        foreach (var op in new[] { "shape", "outline", "glyphs", "axes", "alternates" }) {
            var r = p.Ask(new { op, ps = "DejaVuSans", s = "Hi" });
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.Contains("PresentationCore", Error(r));
        }
    }
}
