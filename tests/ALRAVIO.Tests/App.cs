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
        Environment.SetEnvironmentVariable("ALRAVIO_SERVICES", Services.Shared.Origin);
        Data = WebWindow.Data;
        Directory.CreateDirectory(Data);
    }

    // Mono's WinForms marshals async continuations to the first UI thread it saw, so every start of the
    // program runs on this one thread, one after another.
    static readonly System.Collections.Concurrent.BlockingCollection<ManualResetEventSlim> Starts = new();
    static Thread? ui;

    // The program started, by default on an empty data folder; returns a signal set when it has ended.
    public static ManualResetEventSlim Start(bool fresh = true)
    {
        if (fresh) foreach (var f in Directory.GetFiles(Data)) File.Delete(f);
        StartForm.Main = null;
        if (ui == null) {
            ui = new Thread(() => {
                foreach (var ended in Starts.GetConsumingEnumerable()) {
                    typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
                    ended.Set();
                }
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }
        var end = new ManualResetEventSlim();
        Starts.Add(end);
        Until(() => StartForm.Main is { IsHandleCreated: true });
        return end;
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
        if (ended.IsSet) return;
        if (StartForm.Main is { IsDisposed: false } s) s.BeginInvoke(() => Application.Exit());
        ended.Wait(20000);
    }
}

// A window whose answers are kept instead of sent to a page.
sealed class Page : WebWindow
{
    public readonly List<JsonElement> Got = new();
    public Page() : base("start.html") { }
    public override void Post(string json) { lock (Got) Got.Add(JsonDocument.Parse(json).RootElement.Clone()); }

    // Sends one message and waits for its answer (not its progress steps).
    public JsonElement Ask(string op, object? args = null, int seconds = 60)
    {
        var m = JsonSerializer.SerializeToNode(args ?? new { })!.AsObject();
        string t = Guid.NewGuid().ToString("N");
        m["op"] = op;
        m["t"] = t;
        Api.Handle(this, m.ToJsonString()).GetAwaiter().GetResult();
        JsonElement a = default;
        App.Until(() => { lock (Got) return Got.Any(g => { a = g; return g.GetProperty("t").GetString() == t && !g.TryGetProperty("step", out _); }); }, seconds);
        return a;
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

    public Services(int port = 0)
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "services.py"))) dir = Path.GetDirectoryName(dir)!;
        p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(dir, "stubs", "services.py")}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true })!;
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
