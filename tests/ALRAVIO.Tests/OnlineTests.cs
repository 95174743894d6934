using System.Drawing;
using System.Net;
using System.Net.Sockets;

namespace DraveNor.Tests;

public class OnlineTests
{
    static readonly Services S = Services.Shared;
    static readonly Page Pg = Page.New();

    static void Keys(string claude = "", string gemini = "", string google = "", string model = "", string effort = "")
    {
        _ = App.Data;
        foreach (var (k, v) in new[] { ("claudeKey", claude), ("geminiKey", gemini), ("googleKey", google), ("claudeModel", model), ("claudeEffort", effort) })
            Store.SetKey(k, v);
    }

    static string Error(JsonElement a) { Assert.False(a.GetProperty("ok").GetBoolean(), a.ToString()); return a.GetProperty("error").GetString()!; }
    static JsonElement Ok(JsonElement a) { Assert.True(a.GetProperty("ok").GetBoolean(), a.ToString()); return a; }

    // Points the online origins somewhere else for one call, then back at the stand-in services.
    static T Through<T>(string origin, Func<T> f)
    {
        Environment.SetEnvironmentVariable("ALRAVIO_SERVICES", origin);
        try { return f(); } finally { Environment.SetEnvironmentVariable("ALRAVIO_SERVICES", S.Origin); }
    }

    // A service that answers every request with the one Gemini text given.
    static JsonElement GeminiSays(string text, Func<JsonElement> ask)
    {
        var l = new HttpListener();
        int port = Free();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        _ = Task.Run(() => {
            var c = l.GetContext();
            var b = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { candidates = new[] { new { content = new { parts = new[] { new { text } } } } } }));
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        });
        try { return Through($"http://127.0.0.1:{port}", ask); } finally { l.Close(); }
    }

    static int Free() { var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); int p = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); return p; }

    [Fact]
    public void EachMissingKeyGivesItsOwnMessage()
    {
        Keys();
        var p = Pg;
        Assert.StartsWith("Claude needs your Anthropic API key", Error(p.Ask("claude", new { body = new { } })));
        Assert.StartsWith("Writing Tools need a Gemini API key", Error(p.Ask("write", new { texts = new[] { "a" } })));
        Assert.StartsWith("The online engine needs a Gemini API key", Error(p.Ask("draw", new { prompt = "a" })));
        Assert.StartsWith("On Windows, describing a picture uses Gemini", Error(p.Ask("caption", new { b64 = "" })));
        Assert.StartsWith("Translation on Windows uses Google Translate or Gemini", Error(p.Ask("translate", new { texts = new[] { "a" }, to = "en" })));
        Assert.StartsWith("Google Translate needs the internet and its API key", Error(p.Ask("translate", new { texts = new[] { "a" }, to = "en", engine = "google" })));
        Assert.StartsWith("Claude's desktop app is not on this PC", Error(p.Ask("claude.app", new { text = "hi" })));
    }

    [Fact]
    public void ClaudeAppStartsWithTheTextOnTheClipboard()
    {
        // The stand-in app installed where Online.ClaudeApp looks, in the tests' own data home.
        _ = App.Data;
        var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnthropicClaude", "claude.exe");
        App.Sh("install", $"-D -m 755 \"{Services.Stub("claude-app.sh")}\" \"{exe}\"");
        var t = App.Start();
        try {
            var s = StartForm.Main!;
            var r = App.Js(s, "call('claude.app', { text: '  Draw a cat\\n' })");
            Assert.True(r.GetProperty("installed").GetBoolean() && r.GetProperty("copied").GetBoolean(), r.ToString());
            var log = Path.Combine(Path.GetDirectoryName(exe)!, "claude.log");
            App.Until(() => File.Exists(log) && File.ReadAllText(log).StartsWith("started "));
            Assert.Equal("Draw a cat", App.Sh("timeout", "10 xclip -o -selection clipboard"));
        } finally { App.Stop(t); File.Delete(exe); }
    }

    [Fact]
    public void ClaudeForcesModelAndEffortAndAsksFallbackByModel()
    {
        var p = Pg;
        var body = new { model = "other", output_config = new { effort = "low", keep = 1 }, messages = new[] { new { role = "user", content = "Hello there" } } };
        Keys(claude: "sk-ant-1", model: "claude-sonnet-5-5", effort: "high");
        var r = Ok(p.Ask("claude", new { body })).GetProperty("response");
        Assert.Equal("claude-sonnet-5-5", r.GetProperty("model").GetString());
        Assert.Equal("Hello there", r.GetProperty("content")[0].GetProperty("text").GetString());
        var sent = S.Last("/v1/messages");
        Assert.Equal("high", sent.GetProperty("body").GetProperty("output_config").GetProperty("effort").GetString());
        Assert.Equal(1, sent.GetProperty("body").GetProperty("output_config").GetProperty("keep").GetInt32());
        Assert.Equal("default", sent.GetProperty("body").GetProperty("fallbacks").GetString());
        Assert.Equal("server-side-fallback-2026-07-01", sent.GetProperty("headers").GetProperty("anthropic-beta").GetString());

        Keys(claude: "sk-ant-1", model: "claude-haiku-5-5", effort: "nonsense");
        Ok(p.Ask("claude", new { body }));
        sent = S.Last("/v1/messages");
        Assert.Equal("medium", sent.GetProperty("body").GetProperty("output_config").GetProperty("effort").GetString());
        Assert.False(sent.GetProperty("body").TryGetProperty("fallbacks", out _));
        Assert.False(sent.GetProperty("headers").TryGetProperty("anthropic-beta", out _));
    }

    [Fact]
    public void ClaudeWordsItsErrorsAndStops()
    {
        var p = Pg;
        Keys(claude: "wrong");
        Assert.Equal("Claude: invalid x-api-key - check the API key in KBVECTOR > Settings… > Writing & AI.", Error(p.Ask("claude", new { body = new { } })));

        // A service that takes the request and never answers: only stop ends it.
        Keys(claude: "sk-ant-1");
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try {
            var a = Through("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, () => {
                string t = "slow";
                _ = Api.Handle(p, JsonSerializer.Serialize(new { op = "claude", t, body = new { } }));
                using var c = silent.AcceptTcpClient();
                Thread.Sleep(300);
                p.Ask("stop", new { of = t });
                JsonElement got = default;
                App.Until(() => { lock (p.Got) return p.Got.Any(g => { got = g; return g.GetProperty("t").GetString() == t; }); });
                return got;
            });
            Assert.Equal("Stopped.", Error(a));
        } finally { silent.Stop(); }
    }

    [Fact]
    public void WriteAnswersEachTextAndReadsGeminiAnswers()
    {
        var p = Pg;
        Keys(gemini: "AIza-1");
        var texts = Ok(p.Ask("write", new { texts = new[] { "hello   world", "second one" }, mode = "proofread" })).GetProperty("texts");
        Assert.Equal(new[] { "Hello world", "Second one" }, texts.EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(0.1, S.Last("/v1beta/models/gemini-2.5-flash:").GetProperty("body").GetProperty("generationConfig").GetProperty("temperature").GetDouble());

        JsonElement Write(string answer, params string[] ts) => GeminiSays(answer, () => p.Ask("write", new { texts = ts }));
        // A fenced list is read; one text may come back as plain prose, but not as a broken list.
        Assert.Equal("B", Ok(Write("```json\n[\"A\", \"B\"]\n```", "a", "b")).GetProperty("texts")[1].GetString());
        Assert.Equal("Just this.", Ok(Write("Just this.", "a")).GetProperty("texts")[0].GetString());
        const string mismatch = "Writing Tools: the answer did not match the texts - try again.";
        Assert.Equal(mismatch, Error(Write("[\"A\"", "a")));
        Assert.Equal(mismatch, Error(Write("[\"A\"]", "a", "b")));
        Assert.Equal("Writing Tools: API key not valid. Please pass a valid API key.", Error(Through(S.Origin, () => { Keys(gemini: "bad"); return p.Ask("write", new { texts = new[] { "a" } }); })));
    }

    [Fact]
    public void DrawReturnsAPicture()
    {
        var p = Pg;
        Keys(gemini: "AIza-1");
        var png = Convert.FromBase64String(Ok(p.Ask("draw", new { prompt = "a red ball", aspect = "16:9" })).GetProperty("png").GetString()!);
        using var b = new Bitmap(new MemoryStream(png));
        Assert.Equal((256, 144), (b.Width, b.Height));
        Assert.Equal(Color.FromArgb(200, 40, 40).ToArgb(), b.GetPixel(128, 72).ToArgb());
        // An aspect the model does not take is asked for as a square.
        Ok(p.Ask("draw", new { prompt = "x", aspect = "7:1" }));
        Assert.Equal("1:1", S.Last("/v1beta/models/gemini-2.5-flash-image:").GetProperty("body").GetProperty("generationConfig").GetProperty("imageConfig").GetProperty("aspectRatio").GetString());
    }

    [Fact]
    public void CaptionGivesLabelsAndSize()
    {
        var p = Pg;
        Keys(gemini: "AIza-1");
        var a = Ok(p.Ask("caption", new { b64 = Convert.ToBase64String(App.Png(40, 20, Color.FromArgb(40, 70, 200))) }));
        Assert.Equal(new[] { "blue", "wide" }, a.GetProperty("labels").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal((40, 20), (a.GetProperty("w").GetInt32(), a.GetProperty("h").GetInt32()));
        Assert.StartsWith("Could not look at it:", Error(p.Ask("caption", new { b64 = Convert.ToBase64String(new byte[] { 1, 2, 3 }) })));
    }

    [Fact]
    public void TranslateUsesGoogleOnlyWhenItIsTheOnlyKeyOrAskedFor()
    {
        var p = Pg;
        string Engine(object args) { int n; lock (S.Sent) n = S.Sent.Count; Ok(p.Ask("translate", args)); lock (S.Sent) return S.Sent[n].GetProperty("path").GetString()!.Contains("translate") ? "google" : "gemini"; }
        var args = new { texts = new[] { "مرحبا", "عالم" }, from = "ar", to = "en" };
        Keys(google: "AIza-g");
        Assert.Equal("google", Engine(args));
        Keys(google: "AIza-g", gemini: "AIza-1");
        Assert.Equal("gemini", Engine(args));
        Assert.Equal("google", Engine(new { args.texts, args.to, engine = "google" }));
        Assert.Equal(new[] { "[en] مرحبا", "[en] عالم" }, Ok(p.Ask("translate", args)).GetProperty("texts").EnumerateArray().Select(x => x.GetString()));
        Assert.False(S.Last("/language/translate/v2").GetProperty("body").TryGetProperty("source", out _));

        Assert.Equal("[en] صباح", Ok(p.Ask("english", new { text = "صباح" })).GetProperty("text").GetString());
        Keys(google: "AIza-g");
        Assert.Equal("[en] صباح", Ok(p.Ask("english", new { text = "صباح" })).GetProperty("text").GetString());
        Assert.Equal("ar", S.Last("/language/translate/v2").GetProperty("body").GetProperty("source").GetString());
        Keys(google: "no");
        Assert.Equal("Google Translate: API key not valid. Please pass a valid API key.", Error(p.Ask("english", new { text = "صباح" })));
    }

    [Fact]
    public void OcrReadsWordsWithBoxesAsFractions()
    {
        var b64 = Convert.ToBase64String(App.Png(600, 200, Color.White, g => {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using var f = new Font(FontFamily.GenericSansSerif, 40);
            g.DrawString("HELLO WORLD", f, Brushes.Black, 60, 60);
        }));
        var a = Ok(Pg.Ask("ocr", new { b64 }));
        var line = a.GetProperty("lines")[0];
        Assert.Equal("HELLO WORLD", line.GetProperty("s").GetString());
        Assert.Equal((600, 200), (a.GetProperty("w").GetInt32(), a.GetProperty("h").GetInt32()));
        Assert.InRange(line.GetProperty("x").GetDouble(), 0.08, 0.2);
        Assert.InRange(line.GetProperty("y").GetDouble(), 0.3, 0.5);
        Assert.InRange(line.GetProperty("w").GetDouble(), 0.4, 0.8);
        Assert.InRange(line.GetProperty("h").GetDouble(), 0.1, 0.4);
    }

    [Fact]
    public void DeckAnswersFromTheEngineOrSaysToInstallIt()
    {
        var p = Pg;
        using (new Services(3901)) {
            var st = Ok(p.Ask("deck.styles"));
            Assert.Equal("plain", st.GetProperty("default").GetString());
            Assert.Equal(2, st.GetProperty("styles").GetArrayLength());
            var d = Ok(p.Ask("deck.create", new { text = "One\nfirst\n\nTwo", style = "bold", solid = true }));
            var deck = JsonDocument.Parse(d.GetProperty("deck").GetString()!).RootElement;
            Assert.Equal("Two", deck.GetProperty("slides")[1].GetProperty("title").GetString());
            Assert.True(deck.GetProperty("solid").GetBoolean());
            Assert.Equal("jallelin", d.GetProperty("info").GetProperty("app").GetString());
        }
        Assert.StartsWith("Visualise with SlideSmith uses SlideSmith's engine, which is not running", Error(p.Ask("deck.styles")));
        Assert.StartsWith("Visualise with SlideSmith uses SlideSmith's engine, which is not running", Error(p.Ask("deck.create", new { text = "x" })));
    }

    [Fact]
    public void LicenceSiteRefusesAndTheTrialRuns()
    {
        var t = App.Start();
        try {
            var s = StartForm.Main!;
            var post = App.Js(s, "licence('post', { path: '/api/licence/check', body: { device: 'd' } })");
            Assert.Equal(403, post.GetProperty("status").GetInt32());
            Assert.False(post.GetProperty("body").GetProperty("licensed").GetBoolean());
            Assert.Equal("Trial: 14 days left", App.Js(s, "(t => t.startsWith('Trial') ? t : null)(document.querySelector('#mode').textContent)").GetString());
            Assert.True(App.Js(s, "document.querySelector('#offline').hidden").GetBoolean());
            Assert.Equal("trial", Licence.Mode);
            App.Js(s, "document.querySelector('#licenceKey').value = 'K-1'; document.querySelector('#activate').click(); true");
            Assert.Equal("The key was refused: this key is not known", App.Js(s, "(t => t.startsWith('The key') ? t : null)(document.querySelector('#licenceMsg').textContent)").GetString());
        } finally { App.Stop(t); }
    }
}
