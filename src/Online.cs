/*
 * Runs the app's online writing, picture and translation requests, plus offline OCR and calls to a
 * local deck service, each in the background. Results go back to the page under the caller's token
 * t through Api.Finish. Most entry points read a key from Store, build a JSON body, send it on the
 * shared HttpClient, check it with Err and end in a Done call carrying Api.Ok or Api.Fail. Claude
 * is the one request sent asynchronously, and the only one kept in Running, so Cancel can stop
 * only Claude requests. Translate and English share TranslateNow, which picks the engine from the
 * keys present.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace DraveNor;

/// <summary>
/// KBVECTOR's own online engines, done through the user's own API keys - Claude, Gemini,
/// Google Translate: key, then one request.
/// Every answer travels back to the drawing page through Api.Finish.
/// </summary>
internal static class Online
{
    /// <summary>
    /// One client is shared by every online call, so its 10-minute timeout covers slow generations;
    /// the local deck calls create their own clients with shorter timeouts.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Maps a page token to the source that cancels its Claude request; if a token is reused, the
    /// newer source replaces the older one, and Cancel can then no longer reach the older request.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> Running = new();

    /// <summary>
    /// Expression-bodied, so Program.Origin is called on every read and any change in what it
    /// returns is picked up by the next request.
    /// </summary>
    private static string GeminiBase => Program.Origin("https://generativelanguage.googleapis.com") + "/v1beta";
    /// <summary>
    /// Returned for every failure of the two deck calls, whatever the real cause: refused
    /// connection, timeout, bad JSON or a missing field.
    /// </summary>
    private const string NotThere = "Visualise with SlideSmith uses SlideSmith's engine, which is not running on this PC - install SlideSmith (it starts with Windows), then try again.";

    /// <summary>The Writing Tools' own instructions.</summary>
    private static readonly Dictionary<string, string> Modes = new()
    {
        ["proofread"] = "Correct the spelling, grammar and punctuation. Change nothing else - not the wording, not the style.",
        ["rewrite"] = "Rewrite it so it reads better: clear and natural, the same meaning and about the same length.",
        ["friendly"] = "Rewrite it in a warm, friendly, welcoming tone - the same meaning.",
        ["professional"] = "Rewrite it in a polished, professional tone for a corporate presentation - the same meaning.",
        ["concise"] = "Make it shorter and tighter - keep every fact, name and number.",
        ["simple"] = "Rewrite it in plain, simple words anyone understands at once.",
        ["summary"] = "Summarise it in one or two sentences.",
        ["keypoints"] = "Turn it into 3 to 6 short key points, one per line, each line starting with \"• \".",
        ["headline"] = "Turn it into one short, strong slide headline (at most 8 words, no full stop).",
        ["expand"] = "Develop it into a fuller paragraph for a presentation - keep its facts, add no new claims or numbers.",
    };

    // ---------------- the key and the request ----------------

    private static void Done(string t, Dictionary<string, object?> r) => Api.Finish(t, r);

    /// <summary>
    /// Sends blocking, reads the whole body whatever the status, and always returns a cloned root
    /// element that outlives its JsonDocument; network failures still throw to the caller's catch.
    /// </summary>
    private static JsonElement Post(string url, object body, params (string, string)[] headers)
    {
        using var rq = new HttpRequestMessage(HttpMethod.Post, url);
        rq.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        foreach (var (name, value) in headers) rq.Headers.TryAddWithoutValidation(name, value);
        using var resp = Http.Send(rq);
        string txt = new StreamReader(resp.Content.ReadAsStream()).ReadToEnd();
        // A body that is not JSON becomes a synthetic error object, so Err still has something to
        // report; for example, an HTML page with status 502 reads as "HTTP 502".
        try { return JsonDocument.Parse(txt).RootElement.Clone(); }
        catch (JsonException) { return JsonDocument.Parse($"{{\"error\":{{\"message\":\"HTTP {(int)resp.StatusCode}\"}}}}").RootElement.Clone(); }
    }

    /// <summary>
    /// Returns null when there is no "error" property (the success case). It returns the nested
    /// message when error is an object with one, and otherwise the error value's own text, so a
    /// bare string error comes back as that string.
    /// </summary>
    private static string? Err(JsonElement j)
    {
        if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty("error", out var e)) return null;
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty("message", out var m) ? m.GetString() : e.ToString();
    }

    // ---------------- Claude: API key ----------------

    /// <summary>The page's request sent on to Anthropic with the user's key in the x-api-key header,
    /// model + effort forced here.</summary>
    public static void Claude(JsonElement body, string t)
    {
        // The key is checked before any task starts, so a missing key fails at once and nothing is
        // added to Running.
        string key = Store.Key("claudeKey");
        if (key.Length == 0) { Done(t, Api.Fail("Claude needs your Anthropic API key: KBVECTOR > Settings… > Writing & AI.", true)); return; }

        // Round-trips the page's body into a dictionary of JsonElements so it can be reserialized
        // unchanged. output_config gets its own dictionary so effort can be set while its other
        // fields are kept; a missing or non-object output_config starts empty.
        var b = JsonSerializer.Deserialize<Dictionary<string, object?>>(body.GetRawText()) ?? new();
        var oc = b.TryGetValue("output_config", out var x) && x is JsonElement ex && ex.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<Dictionary<string, object?>>(ex.GetRawText())! : new();
        // Model and effort always overwrite whatever the page sent.
        b["model"] = Store.ClaudeModel;
        oc["effort"] = Store.ClaudeEffort;
        b["output_config"] = oc;
        // Every model except this one name gets the "fallbacks" body field here and the matching
        // beta header at 85; both follow the same flag, so they are added or left out together.
        bool fallback = Store.ClaudeModel != "claude-haiku-5-5";
        if (fallback) b["fallbacks"] = "default";

        var cts = new CancellationTokenSource();
        // Registered before the task starts, so a Cancel that arrives right away still finds the
        // source.
        Running[t] = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                using var rq = new HttpRequestMessage(HttpMethod.Post, Program.Origin("https://api.anthropic.com") + "/v1/messages");
                rq.Content = new StringContent(JsonSerializer.Serialize(b), Encoding.UTF8, "application/json");
                rq.Headers.TryAddWithoutValidation("x-api-key", key);
                rq.Headers.TryAddWithoutValidation("anthropic-version", "2026-10-21");
                if (fallback) rq.Headers.TryAddWithoutValidation("anthropic-beta", "server-side-fallback-2026-07-01");

                // The token guards both the send and the body read, so Cancel stops either stage.
                // The resulting OperationCanceledException is reported as "Stopped.", and the
                // client's own timeout also surfaces as that exception type.
                using var resp = await Http.SendAsync(rq, cts.Token);
                string txt = await resp.Content.ReadAsStringAsync(cts.Token);
                int code = (int)resp.StatusCode;
                JsonElement j;
                // An unreadable body is reported with its status, because Err cannot work without
                // parsed JSON.
                try { j = JsonDocument.Parse(txt).RootElement.Clone(); }
                catch (JsonException) { Done(t, Api.Fail($"Claude's answer could not be read (HTTP {code}).", true)); return; }

                string why;
                // On 200 the whole parsed response goes to the page. Other codes add a hint: 401
                // adds the key hint, 429 adds a retry hint, 500 and above add a busy hint, and
                // anything else, such as 404, adds nothing.
                switch (code)
                {
                    case 200: Done(t, Api.Ok(("done", true), ("response", j))); return;
                    case 401: why = " - check the API key in KBVECTOR > Settings… > Writing & AI."; break;
                    case 429: why = " - too many requests just now; try again in a moment."; break;
                    default: why = code >= 500 ? " - Claude is busy; try again in a moment." : ""; break;
                }
                // Falls back to "HTTP code" when the JSON has no error property; for example, a
                // 429 reads "Claude: <message> - too many requests just now; try again in a
                // moment."
                Done(t, Api.Fail("Claude: " + (Err(j) ?? "HTTP " + code) + why, true));
            }
            catch (OperationCanceledException) { Done(t, Api.Fail("Stopped.", true)); }
            catch (Exception ex) { Done(t, Api.Fail("Claude did not answer: " + ex.Message, true)); }
            finally { Running.TryRemove(t, out _); }
        });
    }

    /// <summary>
    /// Removing the entry first means a second Cancel for the same token does nothing, as does a
    /// token that is unknown or already finished; the cancelled task then reports "Stopped."
    /// through its catch.
    /// </summary>
    public static void Cancel(string t) { if (Running.TryRemove(t, out var cts)) cts.Cancel(); }

    /// <summary>Opens Claude's desktop app (its own exe, else the claude:// scheme), the text put on
    /// the clipboard first.</summary>
    public static Dictionary<string, object?> ClaudeApp(string text)
    {
        // The app counts as present if this executable exists or a "claude" URL scheme is
        // registered under ClassesRoot.
        string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnthropicClaude", "claude.exe");
        bool isThere = File.Exists(exe) || Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("claude") is not null;
        if (!isThere)
            return Api.Fail("Claude's desktop app is not on this PC - get it from claude.ai/download, sign in, then try again.", false);
        // Only trimmed, non-empty text is copied, and a clipboard failure is ignored so the app
        // still opens.
        if (text.Trim().Length > 0) { try { Clipboard.SetText(text.Trim()); } catch (Exception) { } }
        // The executable is preferred; the scheme is used only when the file is missing, with
        // shell execution so Windows resolves it.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(File.Exists(exe) ? exe : "claude://") { UseShellExecute = true }); }
        catch (Exception e) { return Api.Fail("Claude's desktop app did not open: " + e.Message, false); }
        // Answers directly to the caller rather than through Done; "copied" tells the page whether
        // text went to the clipboard.
        return Api.Ok(("installed", true), ("copied", text.Trim().Length > 0));
    }

    // ---------------- Gemini ----------------

    private static string GeminiText(JsonElement j)
    {
        // Returns an empty string when there are no candidates or the first candidate has no
        // content parts, which the callers treat as an unusable answer.
        if (!j.TryGetProperty("candidates", out var cs) || cs.ValueKind != JsonValueKind.Array || cs.GetArrayLength() == 0) return "";
        if (!cs[0].TryGetProperty("content", out var c) || !c.TryGetProperty("parts", out var ps)) return "";
        // Joins the text of every part of the first candidate, with parts lacking text adding
        // nothing, then trims the result.
        return string.Concat(ps.EnumerateArray().Select(p => p.TryGetProperty("text", out var t) ? t.GetString() : ""))!.Trim();
    }

    private static List<string>? JsonList(string txt)
    {
        // A reply wrapped in code fences has every fence removed; only a reply starting with a
        // fence is touched.
        if (txt.StartsWith("```")) txt = txt.Replace("```json", "").Replace("```", "").Trim();
        // Returns null for invalid JSON or JSON that is not a list of strings, so callers can tell
        // "no list" from an empty list.
        try { return JsonSerializer.Deserialize<List<string>>(txt); } catch (JsonException) { return null; }
    }

    /// <summary>Writing Tools - each item answered in its own language.</summary>
    public static void Write(List<string> texts, string mode, string t) => Task.Run(() =>
    {
        string key = Store.Key("geminiKey");
        if (key.Length == 0) { Done(t, Api.Fail("Writing Tools need a Gemini API key (free from Google AI Studio): KBVECTOR > Settings… > Writing & AI.", true)); return; }
        // An unknown or missing mode falls back to the rewrite instruction.
        string what = Modes.GetValueOrDefault(mode) ?? Modes["rewrite"];
        string prompt =
            "You are the writing assistant of KBVECTOR, a design app for presentations and print.\n" +
            "Task, for EACH text in the JSON list below: " + what + "\n" +
            "Rules: answer each text in its own language - Arabic text in Arabic " +
            "(Modern Standard Arabic, natural and correct, as a native editor writes it), " +
            "English in English; keep names, numbers, dates and brand names as they are.\n" +
            "Answer with a JSON list of strings only, the same length and order as the input.\n" +
            "Texts: " + JsonSerializer.Serialize(texts);
        try
        {
            // Proofreading runs at temperature 0.1 so corrections stay literal; every other mode
            // uses 0.6.
            var j = Post($"{GeminiBase}/models/{Store.GeminiText}:generateContent",
                new { contents = new[] { new { parts = new[] { new { text = prompt } } } },
                      generationConfig = new { responseMimeType = "application/json", temperature = mode == "proofread" ? 0.1 : 0.6 } },
                ("x-goog-api-key", key));
            if (Err(j) is { } err) { Done(t, Api.Fail("Writing Tools: " + err, true)); return; }
            string txt = GeminiText(j);
            var outTexts = JsonList(txt) ?? new List<string>();
            // Salvages a single-text request whose reply is plain text instead of a list; for
            // example, ["helo wrld"] answered with "Hello world" becomes ["Hello world"]. A reply
            // starting with '[' is not salvaged.
            if (outTexts.Count == 0 && texts.Count == 1 && txt.Length > 0 && !txt.StartsWith('[')) outTexts = new List<string> { txt };
            // A count mismatch fails the whole batch rather than pairing answers with the wrong
            // texts.
            if (outTexts.Count != texts.Count) { Done(t, Api.Fail("Writing Tools: the answer did not match the texts - try again.", true)); return; }
            Done(t, Api.Ok(("done", true), ("texts", outTexts)));
        }
        catch (Exception e) { Done(t, Api.Fail($"Writing Tools: Gemini did not answer ({e.Message}).", true)); }
    });

    public static void Draw(string prompt, string aspect, string t) => Task.Run(() =>
    {
        string key = Store.Key("geminiKey");
        if (key.Length == 0) { Done(t, Api.Fail("The online engine needs a Gemini API key: KBVECTOR > Settings… > Writing & AI.", true)); return; }

        // Any aspect outside this list, such as "2:1", is sent as "1:1".
        string[] ratios = { "1:1", "4:3", "3:4", "16:9", "9:16", "3:2", "2:3", "4:5", "5:4", "21:9" };
        try
        {
            var j = Post($"{GeminiBase}/models/{Store.GeminiModel}:generateContent",
                new { contents = new[] { new { parts = new[] { new { text = prompt } } } },
                      generationConfig = new { responseModalities = new[] { "IMAGE" }, imageConfig = new { aspectRatio = ratios.Contains(aspect) ? aspect : "1:1" } } },
                ("x-goog-api-key", key));
            if (Err(j) is { } err) { Done(t, Api.Fail("Gemini: " + err, true)); return; }

            string? data = null, note = null;
            if (j.TryGetProperty("candidates", out var cands) && cands.GetArrayLength() > 0 &&
                cands[0].TryGetProperty("content", out var c) && c.TryGetProperty("parts", out var ps))
            {
                foreach (var p in ps.EnumerateArray())
                {
                    // Accepts both camelCase and snake_case inline data, and the first image part
                    // wins. The first text part seen before it is kept as a note, so a refusal can
                    // be shown in place of the picture.
                    if ((p.TryGetProperty("inlineData", out var inl) || p.TryGetProperty("inline_data", out inl)) && inl.TryGetProperty("data", out var d))
                    { data = d.GetString(); break; }
                    if (p.TryGetProperty("text", out var tx) && note is null) note = tx.GetString();
                }
            }
            if (data is null) { Done(t, Api.Fail("Gemini: " + (note ?? "no picture came back"), true)); return; }
            // The returned base64 is decoded, passed through Api.AsPng and encoded again for the
            // page.
            Done(t, Api.Ok(("done", true), ("png", Convert.ToBase64String(Api.AsPng(Convert.FromBase64String(data))))));
        }
        catch (Exception e) { Done(t, Api.Fail("Gemini did not answer: " + e.Message, true)); }
    });

    public static void Caption(byte[] img, string t) => Task.Run(() =>
    {
        string key = Store.Key("geminiKey");
        if (key.Length == 0) { Done(t, Api.Fail("On Windows, describing a picture uses Gemini: add its API key in KBVECTOR > Settings… > Writing & AI.", true)); return; }
        try
        {
            // Loaded only for its width and height; unreadable bytes throw here, before any
            // request is sent, and end in "Could not look at it".
            using var src = Image.FromStream(new MemoryStream(img));
            var j = Post($"{GeminiBase}/models/{Store.GeminiText}:generateContent",
                new
                {
                    contents = new[]
                    {
                        new { parts = new object[]
                        {
                            new { inline_data = new { mime_type = "image/png", data = Convert.ToBase64String(Api.AsPng(img)) } },
                            new { text = "List up to 8 short English labels (one or two words each) for what this picture shows, most important first. Answer with a JSON list of strings only." },
                        } },
                    },
                    generationConfig = new { responseMimeType = "application/json", temperature = 0.2 },
                },
                ("x-goog-api-key", key));
            if (Err(j) is { } err) { Done(t, Api.Fail("Gemini: " + err, true)); return; }
            // Capped at eight labels even if more come back; an unreadable reply gives an empty
            // list, which still succeeds.
            var labels = (JsonList(GeminiText(j)) ?? new List<string>()).Take(8).ToList();
            Done(t, Api.Ok(("done", true), ("labels", labels), ("w", src.Width), ("h", src.Height)));
        }
        catch (Exception e) { Done(t, Api.Fail("Could not look at it: " + e.Message, true)); }
    });

    // ---------------- Translate ----------------

    private static List<string> Google(List<string> texts, string from, string to)
    {
        // This key goes in the query string, escaped, not in a header. The source language is left
        // out for "auto" or empty so the service detects it.
        string key = Store.Key("googleKey");
        var rq = new Dictionary<string, object?> { ["q"] = texts, ["target"] = to, ["format"] = "text" };
        if (!string.IsNullOrEmpty(from) && from != "auto") rq["source"] = from;
        var j = Post(Program.Origin("https://translation.googleapis.com") + $"/language/translate/v2?key={Uri.EscapeDataString(key)}", rq);
        if (Err(j) is { } err) throw new InvalidOperationException("Google Translate: " + err);
        // Any other response shape throws here, and the caller's catch reports it.
        return j.GetProperty("data").GetProperty("translations").EnumerateArray()
            .Select(x => x.GetProperty("translatedText").GetString() ?? "").ToList();
    }

    private static List<string> ByGemini(List<string> texts, string from, string to)
    {
        string key = Store.Key("geminiKey");
        // Adds the source hint only when a real language code was given.
        string how = string.IsNullOrEmpty(from) || from == "auto" ? "" : $" (from \"{from}\")";
        string prompt =
            $"Translate EACH text in the JSON list below into the language with the code \"{to}\"{how}. " +
            "Keep names, numbers and brand names. Answer with a JSON list of strings only, the same length and order.\n" +
            "Texts: " + JsonSerializer.Serialize(texts);
        var j = Post($"{GeminiBase}/models/{Store.GeminiText}:generateContent",
            new { contents = new[] { new { parts = new[] { new { text = prompt } } } },
                  generationConfig = new { responseMimeType = "application/json", temperature = 0.1 } },
            ("x-goog-api-key", key));
        if (Err(j) is { } err) throw new InvalidOperationException("Gemini: " + err);
        var outTexts = JsonList(GeminiText(j));
        // Unlike Write, there is no single-text salvage; anything but a list of matching length
        // throws.
        if (outTexts is null || outTexts.Count != texts.Count) throw new InvalidOperationException("The translation did not match the texts - try again.");
        return outTexts;
    }

    /// <summary>
    /// Chooses the engine as follows. "google" demands the Google key. Google is used when asked
    /// for, or when it is the only key. Otherwise Gemini is used if its key exists, else this
    /// throws. For example, engine "auto" with both keys goes to Gemini, and with only the Google
    /// key goes to Google.
    /// </summary>
    private static List<string> TranslateNow(List<string> texts, string from, string to, string engine)
    {
        bool hasGoogle = Store.Key("googleKey").Length > 0, hasGemini = Store.Key("geminiKey").Length > 0;
        if (engine == "google" && !hasGoogle) throw new InvalidOperationException("Google Translate needs the internet and its API key: KBVECTOR > Settings… > Writing & AI.");
        if (hasGoogle && (engine == "google" || !hasGemini)) return Google(texts, from, to);
        if (hasGemini) return ByGemini(texts, from, to);
        throw new InvalidOperationException("Translation on Windows uses Google Translate or Gemini: add one of their API keys in KBVECTOR > Settings… > Writing & AI.");
    }

    /// <summary>
    /// Every exception message, including TranslateNow's key messages, becomes the failure text
    /// shown to the page.
    /// </summary>
    public static void Translate(List<string> texts, string from, string to, string engine, string t) =>
        Task.Run(() => { try { Done(t, Api.Ok(("done", true), ("texts", TranslateNow(texts, from, to, engine)))); } catch (Exception e) { Done(t, Api.Fail(e.Message, true)); } });

    // ---------------- the rest ----------------

    public static void English(string s, string t) => Task.Run(() =>
    {
        // Always translates from "ar" to "en" with engine "auto", so Gemini is used whenever its
        // key exists; only the first result is returned.
        try { Done(t, Api.Ok(("done", true), ("text", TranslateNow(new List<string> { s }, "ar", "en", "auto")[0]))); }
        catch (Exception e) { Done(t, Api.Fail(e.Message, true)); }
    });

    /// <summary>
    /// Windows's own reader: the picture is read under Arabic and English and the reading
    /// with the more letters and digits wins - offline, with the OCR that ships with Windows.
    /// </summary>
    public static void Ocr(byte[] img, string t) => _ = Task.Run(async () =>
    {
        try
        {
            // Converts to PNG and copies it into a WinRT stream. DetachStream keeps the stream
            // open when the writer is disposed, and Seek(0) rewinds it before decoding.
            byte[] png = Api.AsPng(img);
            using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            using (var dw = new Windows.Storage.Streams.DataWriter(ms))
            {
                dw.WriteBytes(png);
                await dw.StoreAsync();
                await dw.FlushAsync();
                dw.DetachStream();
            }
            ms.Seek(0);
            var dec = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(ms);
            // Decoded once; the same bitmap is given to every engine.
            using var sb = await dec.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            int W = sb.PixelWidth, H = sb.PixelHeight;

            var recog = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages;
            var engines = new List<Windows.Media.Ocr.OcrEngine>();
            foreach (string code in new[] { "ar", "en" })
            {
                // Takes the first installed recognizer whose tag starts with the code, so "en-US"
                // or "en-GB" serves for "en".
                var lang = recog.FirstOrDefault(l => l.LanguageTag.StartsWith(code, StringComparison.OrdinalIgnoreCase));
                if (lang is not null) { var eg = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(lang); if (eg is not null) engines.Add(eg); }
            }
            if (engines.Count == 0)           // neither language has OCR: the user's own languages
            {
                var fallback = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
                if (fallback is not null) engines.Add(fallback);
            }
            if (engines.Count == 0) { Done(t, Api.Fail("Windows has no text reader installed: Settings > Time & language > Language > add English (or Arabic) with Optical character recognition.", true)); return; }

            // Starting at -1 lets the first engine win even with a score of zero. Since ties keep
            // the earlier engine, Arabic beats English on equal counts, for example 40 against 40.
            List<Dictionary<string, object?>>? best = null;
            int bestScore = -1;
            bool bestArabic = false;
            foreach (var eg in engines)
            {
                var r = await eg.RecognizeAsync(sb);
                var lines = new List<Dictionary<string, object?>>();
                int score = 0;
                foreach (var line in r.Lines)
                {
                    if (line.Words.Count == 0) continue;
                    double x = line.Words.Min(w => w.BoundingRect.X), y = line.Words.Min(w => w.BoundingRect.Y);
                    double right = line.Words.Max(w => w.BoundingRect.X + w.BoundingRect.Width), bottom = line.Words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);
                    // Each line's box spans all its words and is stored as fractions of the image
                    // size; a line starting at x=200 in a 1000-pixel-wide image gets x 0.2.
                    lines.Add(new Dictionary<string, object?> { ["s"] = line.Text, ["x"] = x / W, ["y"] = y / H, ["w"] = (right - x) / W, ["h"] = (bottom - y) / H });
                    score += line.Text.Count(char.IsLetterOrDigit);
                }
                // The flag tells the page whether the winning reading came from an Arabic
                // recognizer.
                if (score > bestScore) { best = lines; bestScore = score; bestArabic = eg.RecognizerLanguage.LanguageTag.StartsWith("ar", StringComparison.OrdinalIgnoreCase); }
            }
            Done(t, Api.Ok(("done", true), ("lines", best ?? new List<Dictionary<string, object?>>()), ("w", W), ("h", H), ("arabic", bestArabic)));
        }
        catch (Exception e) { Done(t, Api.Fail("Could not read its words: " + e.Message, true)); }
    });

    // Visualise with SlideSmith: SlideSmith's own engine, running on this PC.
    public static void DeckStyles(string t) => Task.Run(() =>
    {
        try
        {
            // A short-lived client with a four-second timeout; every failure below, including a
            // parse error, reports the same message.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            var j = JsonDocument.Parse(http.GetStringAsync("http://127.0.0.1:3901/api/kptstyles").Result).RootElement.Clone();
            Done(t, Api.Ok(("done", true),
                ("styles", j.TryGetProperty("styles", out var styles) ? styles : JsonDocument.Parse("[]").RootElement),
                ("default", j.TryGetProperty("default", out var def) ? def.ToString() : "")));
        }
        catch (Exception) { Done(t, Api.Fail(NotThere, true)); }
    });

    public static void DeckCreate(string text, string style, bool solid, string t) => Task.Run(() =>
    {
        try
        {
            // Allows up to three minutes for the deck to be built.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(180) };
            var resp = http.PostAsync("http://127.0.0.1:3901/api/create",
                new StringContent(JsonSerializer.Serialize(new { app = "jallelin", text, style, solid }), Encoding.UTF8, "application/json")).Result;
            var j = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result).RootElement.Clone();
            // A non-success status or a reply without "deck" gets the same message as an
            // unreachable service; a non-string deck throws on the next line and ends up there
            // too.
            if (!resp.IsSuccessStatusCode || !j.TryGetProperty("deck", out var deck)) { Done(t, Api.Fail(NotThere, true)); return; }
            Done(t, Api.Ok(("done", true), ("deck", deck.GetString()),
                ("info", j.TryGetProperty("info", out var info) ? info : JsonDocument.Parse("{}").RootElement)));
        }
        catch (Exception) { Done(t, Api.Fail(NotThere, true)); }
    });
}
