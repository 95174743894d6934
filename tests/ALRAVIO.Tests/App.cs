using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using DraveNor;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraveNor.Tests;

// Starts the program's own Main on a thread of its own, with its data in a folder of the test's.
static class App
{
    public static readonly string Data;

    static App()
    {
        var root = Path.Combine(Path.GetTempPath(), "alravio-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        // What xdg-open hands a deck to when no app takes it: nothing, rather than a real browser.
        Environment.SetEnvironmentVariable("BROWSER", "true");
        Environment.SetEnvironmentVariable("ALRAVIO_SERVICES", Services.Shared.Origin);
        Data = WebWindow.Data;
        Directory.CreateDirectory(Data);
        // Mono's file dialogs open on the Desktop, and stop at an error where it is missing.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
    }

    // Mono's WinForms marshals async continuations to the first UI thread it saw, so every start of the
    // program, and every window a test makes, runs on this one thread, one after another.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();
    static Thread? ui;

    static void Queue(Action a)
    {
        lock (Work) if (ui == null) {
            ui = new Thread(() => { foreach (var w in Work.GetConsumingEnumerable()) w(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }
        Work.Add(a);
    }

    // The value of f made on that thread while the program is not running; what f throws is thrown here, as the
    // thread goes on to the next work.
    public static T Ui<T>(Func<T> f)
    {
        T r = default!;
        Exception? failed = null;
        using var done = new ManualResetEventSlim();
        Queue(() => { try { r = f(); } catch (Exception x) { failed = x; } finally { done.Set(); } });
        done.Wait();
        if (failed != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failed).Throw();
        return r;
    }

    // The program started, by default on an empty data folder; returns a signal set when it has ended.
    public static ManualResetEventSlim Start(bool fresh = true)
    {
        if (fresh) Clear();
        // What a new process starts without.
        StartForm.Main = null;
        DocForm.Front = null;
        Api.Docs.Clear();
        var end = new ManualResetEventSlim();
        Queue(() => {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            end.Set();
        });
        Until(() => StartForm.Main is { IsHandleCreated: true });
        return end;
    }

    // One HTTP request as another program sends it, written out by hand; the answer's body.
    public static string Http(int port, string head, string body = "")
    {
        using var c = new System.Net.Sockets.TcpClient("127.0.0.1", port);
        var s = c.GetStream();
        var b = System.Text.Encoding.UTF8.GetBytes(body);
        var h = System.Text.Encoding.ASCII.GetBytes(head.Replace("\n", "\r\n") + $"\r\nContent-Length: {b.Length}\r\n\r\n");
        s.Write(h, 0, h.Length);
        s.Write(b, 0, b.Length);
        var all = new StreamReader(s).ReadToEnd();
        return all.Substring(all.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
    }

    public static string Sh(string exe, string args)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return o;
    }

    // A dialog found by its title and focused, then what follows done in it; a window that shows a moment
    // before it can take the focus is tried again.
    public static void Focus(string title, string then = "") => Until(() => {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("timeout", $"5 xdotool search --sync --onlyvisible --name \"^{title}$\" windowfocus --sync %1 {then}") { UseShellExecute = false })!;
        p.WaitForExit();
        return p.ExitCode == 0;
    }, 30);

    // A dialog answered as a person would: found by its title, the path typed, Return.
    public static void Answer(string title, string typed)
    {
        Focus(title);
        Sh("xdotool", $"type --delay 5 \"{typed}\"");
        Key("Return");
    }

    public static void Key(string key) => Sh("xdotool", "key " + key);

    // A PNG file of one colour.
    public static string Png(string path, Color c, int w = 200, int h = 100)
    {
        File.WriteAllBytes(path, Png(w, h, c));
        return path;
    }

    // A picture of one colour, drawn on as asked, as PNG bytes.
    public static byte[] Png(int w, int h, System.Drawing.Color c, Action<System.Drawing.Graphics>? more = null)
    {
        using var b = new System.Drawing.Bitmap(w, h);
        using (var g = System.Drawing.Graphics.FromImage(b)) { g.Clear(c); more?.Invoke(g); }
        var m = new MemoryStream();
        b.Save(m, System.Drawing.Imaging.ImageFormat.Png);
        return m.ToArray();
    }

    // The data folder emptied, as on a first start.
    public static void Clear()
    {
        foreach (var f in Directory.GetFiles(Data)) File.Delete(f);
        if (Directory.Exists(Path.Combine(Data, "Recovery"))) Directory.Delete(Path.Combine(Data, "Recovery"), true);
    }

    public static T On<T>(Control c, Func<T> f) => (T)c.Invoke(f);
    public static void On(Control c, Action f) => c.Invoke(f);

    public static void Until(Func<bool> done, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) {
            if (DateTime.UtcNow > end) throw new TimeoutException("Still waiting");
            Thread.Sleep(100);
        }
    }

    // The value of a page expression, once the page is there to answer it.
    public static JsonElement Js(WebWindow w, string expr, int seconds = 60)
    {
        JsonElement v = default;
        Until(() => {
            var raw = On(w, () => w.Eval(expr)).GetAwaiter().GetResult();
            if (raw == null) return false;
            var r = JsonDocument.Parse(raw).RootElement;
            if (!r.TryGetProperty("result", out var res) || !res.TryGetProperty("value", out var val) || val.ValueKind == JsonValueKind.Null) return false;
            v = val.Clone();
            return true;
        }, seconds);
        return v;
    }

    public static DocForm[] Drawings(Control c) => On(c, () => Application.OpenForms.OfType<DocForm>().Where(f => f.Visible).ToArray());

    // Ends a program still running after a test.
    public static void Stop(ManualResetEventSlim ended)
    {
        for (int i = 0; i < 10 && !ended.IsSet; i++) {
            if (StartForm.Main is { IsDisposed: false, IsHandleCreated: true } s) s.BeginInvoke(() => Application.Exit());
            ended.Wait(3000);
        }
        if (!ended.IsSet) throw new TimeoutException("The program did not end");
    }
}

// A window whose answers are kept instead of sent to a page.
sealed class Page : WebWindow
{
    public readonly List<JsonElement> Got = new();
    public Page() : base("start.html") { }
    public static Page New() => App.Ui(() => new Page());
    public override void Post(string json) { lock (Got) Got.Add(JsonDocument.Parse(json).RootElement.Clone()); }

    // The answer to one message once it has come (progress left out); with ui, asked on that window's thread as a dialog op is.
    public JsonElement Ask(object msg, Control? ui = null, int seconds = 60)
    {
        var t = Guid.NewGuid().ToString("N");
        var d = JsonSerializer.SerializeToElement(msg).EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
        d["t"] = t;
        var json = JsonSerializer.Serialize(d);
        if (ui == null) Task.Run(() => Api.Handle(this, json)); else ui.BeginInvoke(() => { _ = Api.Handle(this, json); });
        JsonElement r = default;
        App.Until(() => { lock (Got) return Got.Any(g => g.GetProperty("t").GetString() == t && !g.TryGetProperty("step", out _) && (r = g).ValueKind != 0); }, seconds);
        return r;
    }

    public JsonElement Ask(string op, object? args = null)
    {
        var m = JsonSerializer.SerializeToNode(args ?? new { })!.AsObject();
        m["op"] = op;
        return Ask(m);
    }

    public JsonElement[] Steps { get { lock (Got) return Got.Where(g => g.TryGetProperty("step", out _)).ToArray(); } }
}

// The stand-in web services (stubs/services.py) on this machine; every request they got is kept.
sealed class Services : IDisposable
{
    public static readonly Services Shared = new();
    readonly Process p;
    public readonly int Port;
    public readonly List<JsonElement> Sent = new();

    // A file in the checkout's stubs folder, found by walking up from the test build's folder.
    public static string Stub(string name)
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", name))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "stubs", name);
    }

    public Services(int port = 0)
    {
        p = Process.Start(new ProcessStartInfo("python3", $"\"{Stub("services.py")}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true })!;
        var first = new TaskCompletionSource<string>();
        p.OutputDataReceived += (_, e) => {
            if (e.Data == null) return;
            if (e.Data.StartsWith("listening ")) first.TrySetResult(e.Data);
            else lock (Sent) Sent.Add(JsonDocument.Parse(e.Data).RootElement.Clone());
        };
        p.BeginOutputReadLine();
        Port = int.Parse(first.Task.Result.Split(' ')[1]);
    }

    public string Origin => "http://127.0.0.1:" + Port;

    public JsonElement Last(string path) { lock (Sent) return Sent.Last(s => s.GetProperty("path").GetString()!.StartsWith(path)); }

    public void Dispose() { p.StandardInput.Close(); p.WaitForExit(); }
}
