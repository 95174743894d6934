/*
 * Drives the running app through its windows: page scripts run with App.Js, and forms are touched
 * on their own thread with App.On. The cases cover the start page loading, drawings outliving the
 * start window, saving keys and the start-window pref, and the trial running out. Several start
 * twice, the second time with fresh: false, so files written by the first run are read back.
 */
using System.Net.Http;

namespace DraveNor.Tests;

public class StartTests
{
    /// <summary>
    /// Missing or empty text comes back as null.
    /// </summary>
    static string Text(WebWindow w, string sel) => App.Js(w, $"document.querySelector('{sel}')?.textContent.trim() || null").GetString()!;
    // The version once the host has answered, which means the page is loaded and talking.
    static string Version(WebWindow w) => App.Js(w, "document.querySelector('#version')?.textContent.match(/\\d+\\.\\d+/)?.[0] || null").GetString()!;
    /// <summary>
    /// Wraps the statements so the script returns true, a value App.Js can hand back.
    /// </summary>
    static void Run(WebWindow w, string js) => App.Js(w, "(() => { " + js + "; return true; })()");

    [Fact]
    public void StartWindowShowsVersionAndNewDrawing()
    {
        var t = App.Start();
        try {
            var s = StartForm.Main!;
            Assert.True(App.On(s, () => s.Visible));
            Assert.Equal("1.75", Version(s));
            Assert.Equal("New drawing", Text(s, "#new"));
        } finally { App.Stop(t); }
    }

    [Fact]
    public void DrawingsOutliveTheStartWindowAndTheLastCloseEnds()
    {
        var t = App.Start();
        try {
            var s = StartForm.Main!;
            // The value is unused; the version is read before the page is driven.
            Version(s);
            Run(s, "document.querySelector('#new').click()");
            App.Until(() => App.Drawings(s).Length == 1);
            var d = App.Drawings(s)[0];
            // A new drawing is 960 x 540 and has no pictures.
            Assert.Equal("0 0 960 540", App.Js(d, "document.querySelector('svg')?.getAttribute('viewBox') || null").GetString());
            Assert.Equal(0, App.Js(d, "document.querySelectorAll('svg image').length").GetInt32());
            Run(s, "document.querySelector('#new').click()");
            App.Until(() => App.Drawings(s).Length == 2);

            // Closing the start window only hides it, and both drawings stay open.
            App.On(s, () => s.Close());
            Assert.False(App.On(s, () => s.Visible));
            Assert.Equal(2, App.Drawings(s).Length);
            foreach (var f in App.Drawings(s)) {
                // t is the app's end signal, which must stay unset until the last drawing closes.
                Assert.False(t.IsSet);
                App.On(f, () => f.Close());
            }
            // Up to 20 seconds for the app to end after the last close.
            Assert.True(t.Wait(20000));
        } finally { App.Stop(t); }
    }

    [Fact]
    public void KeysAreSavedAndTheStartWindowPrefDecidesTheStart()
    {
        var t = App.Start();
        try {
            var s = StartForm.Main!;
            Version(s);
            // Setting value from script fires no event, so the save click is what reads the field.
            Run(s, "document.querySelector('#claudeKey').value = 'sk-one'; document.querySelector('#saveKeys').click()");
            var keys = Path.Combine(App.Data, "keys.json");
            App.Until(() => File.Exists(keys) && File.ReadAllText(keys).Contains("sk-one"));
            // Prefs reports key presence only as booleans.
            Assert.Equal(true, Store.Prefs()["claudeKeySet"]);
            Assert.Equal(false, Store.Prefs()["googleKeySet"]);

            // change is dispatched by hand, because setting checked from script fires no event.
            Run(s, "const c = document.querySelector('#startWindow'); c.checked = false; c.dispatchEvent(new Event('change'))");
            App.Until(() => Store.Prefs()["startWindow"] is false);
        } finally { App.Stop(t); }

        t = App.Start(fresh: false);
        try {
            var s = StartForm.Main!;
            // With the pref off, the next start opens one drawing and keeps the start window
            // hidden.
            App.Until(() => App.Drawings(s).Length == 1);
            Assert.False(App.On(s, () => s.Visible));
        } finally { App.Stop(t); }
    }

    [Fact]
    public void TrialStartsThenExpiresAndTheAgentRefuses()
    {
        var file = Path.Combine(App.Data, "licence.json");
        // Cleared so the wait below sees Mode set by this start.
        Licence.Mode = "";
        var t = App.Start();
        try {
            App.Until(() => Licence.Mode == "trial");
            Assert.Contains("trialStart", File.ReadAllText(file));
        } finally { App.Stop(t); }

        // Ended, and only the drawing window opens: its page checks the trial too.
        Licence.Mode = "";
        // A trial that started 15 days ago.
        File.WriteAllText(file, JsonSerializer.Serialize(new { trialStart = DateTime.UtcNow.AddDays(-15).ToString("o") }));
        File.WriteAllText(Path.Combine(App.Data, "prefs.json"), "{\"startWindow\": false}");
        t = App.Start(fresh: false);
        try {
            App.Until(() => Licence.Mode == "expired");
            Assert.False(App.On(StartForm.Main!, () => StartForm.Main!.Visible));
            using var http = new HttpClient();
            // .Result blocks the test thread on the app's status endpoint.
            var answer = http.GetStringAsync("http://127.0.0.1:3916/api/kbtup/status").Result;
            Assert.Contains("free trial has ended", answer);
        } finally { App.Stop(t); Licence.Mode = ""; }
    }
}
