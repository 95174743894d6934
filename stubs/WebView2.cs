// Stand-in for Microsoft's WebView2 control. The real package drives only Windows' Edge runtime;
// this one hands the page to Debian's chromium (headless) over the Chrome DevTools Protocol and
// paints the page's screencast frames into a plain WinForms control, forwarding mouse and keys.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment { }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json, string source)
        {
            WebMessageAsJson = json;
            Source = source;
        }

        public string WebMessageAsJson { get; }
        public string Source { get; }

        // The real one throws for non-strings; null is friendlier and callers check for it anyway.
        public string? TryGetWebMessageAsString()
        {
            try
            {
                using var doc = JsonDocument.Parse(WebMessageAsJson);
                return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString() : null;
            }
            catch (JsonException) { return null; }
        }
    }

    public class CoreWebView2
    {
        const string Binding = "__wv2post";

        // Runs in every document before its own scripts; the binding itself is injected by chromium.
        const string Bootstrap = @"(() => {
  if (window.chrome && window.chrome.webview) return;
  const ls = [];
  window.chrome = window.chrome || {};
  const wv = window.chrome.webview = {
    postMessage(m) { window." + Binding + @"(JSON.stringify(m === undefined ? null : m)); },
    addEventListener(t, f) { if (t === 'message' && typeof f === 'function' && !ls.includes(f)) ls.push(f); },
    removeEventListener(t, f) { const i = ls.indexOf(f); if (i >= 0) ls.splice(i, 1); }
  };
  Object.defineProperty(window, '__wv2dispatch', { value: d => {
    const e = { type: 'message', data: d, source: wv };
    for (const f of ls.slice()) try { f.call(wv, e); } catch (x) { setTimeout(() => { throw x; }); }
  } });
})();";

        readonly WinForms.WebView2 owner;
        readonly Cdp page, browser;
        readonly string targetId;
        volatile string url = "about:blank";
        int closed;

        internal CoreWebView2(WinForms.WebView2 owner, Cdp page, Cdp browser, string targetId)
        {
            this.owner = owner;
            this.page = page;
            this.browser = browser;
            this.targetId = targetId;
            page.Event += OnEvent;
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void Navigate(string uri) => page.Post("Page.navigate", new { url = uri });

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            // Parsing first keeps arbitrary script out of the evaluate below: valid JSON is a JS literal.
            try { using (JsonDocument.Parse(webMessageAsJson)) { } }
            catch (JsonException e) { throw new ArgumentException("Not valid JSON: " + e.Message, nameof(webMessageAsJson), e); }
            page.Post("Runtime.evaluate", new { expression = "window.__wv2dispatch && window.__wv2dispatch(" + webMessageAsJson + ")" });
        }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) =>
            page.SendAsync(methodName, string.IsNullOrWhiteSpace(parametersAsJson) ? "{}" : parametersAsJson);

        internal async Task InitAsync(Size size)
        {
            await page.SendAsync("Runtime.addBinding", new { name = Binding }).ConfigureAwait(false);
            await page.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = Bootstrap }).ConfigureAwait(false);
            await page.SendAsync("Page.enable", new { }).ConfigureAwait(false);
            await page.SendAsync("Runtime.enable", new { }).ConfigureAwait(false);
            await page.SendAsync("Runtime.evaluate", new { expression = Bootstrap }).ConfigureAwait(false);
            await SetViewportAsync(size).ConfigureAwait(false);
            await page.SendAsync("Page.startScreencast", new { format = "png", everyNthFrame = 1 }).ConfigureAwait(false);
        }

        internal Task SetViewportAsync(Size s) => page.SendAsync("Emulation.setDeviceMetricsOverride",
            new { width = Math.Max(1, s.Width), height = Math.Max(1, s.Height), deviceScaleFactor = 1, mobile = false });

        // Chromium sends no screencast frame for a bare viewport change, so restart it to get one at the new size.
        internal async void SetViewport(Size s)
        {
            try
            {
                await SetViewportAsync(s).ConfigureAwait(false);
                await page.SendAsync("Page.stopScreencast", new { }).ConfigureAwait(false);
                await page.SendAsync("Page.startScreencast", new { format = "png", everyNthFrame = 1 }).ConfigureAwait(false);
            }
            catch (Exception) { }
        }

        internal void Mouse(object prms) => page.Post("Input.dispatchMouseEvent", prms);
        internal void InsertText(string text) => page.Post("Input.insertText", new { text });
        internal void Key(string key, int vk, string? text, int modifiers)
        {
            var code = key; // true for every key the control forwards
            page.Post("Input.dispatchKeyEvent", new { type = text != null ? "keyDown" : "rawKeyDown", key, code, windowsVirtualKeyCode = vk, nativeVirtualKeyCode = vk, text, unmodifiedText = text, modifiers });
            page.Post("Input.dispatchKeyEvent", new { type = "keyUp", key, code, windowsVirtualKeyCode = vk, nativeVirtualKeyCode = vk, modifiers });
        }

        // Runs on the socket's receive thread; anything touching the UI goes through owner.RunOnUi.
        void OnEvent(string method, JsonElement p)
        {
            switch (method)
            {
                case "Runtime.bindingCalled" when p.GetProperty("name").GetString() == Binding:
                    var args = new CoreWebView2WebMessageReceivedEventArgs(p.GetProperty("payload").GetString() ?? "null", url);
                    owner.RunOnUi(() => WebMessageReceived?.Invoke(this, args));
                    break;
                case "Page.frameNavigated" when !p.GetProperty("frame").TryGetProperty("parentId", out _):
                    url = p.GetProperty("frame").GetProperty("url").GetString() ?? url;
                    break;
                case "Page.navigatedWithinDocument" when p.GetProperty("frameId").GetString() == targetId:
                    url = p.GetProperty("url").GetString() ?? url;
                    break;
                case "Page.screencastFrame":
                    page.Post("Page.screencastFrameAck", new { sessionId = p.GetProperty("sessionId").GetInt32() });
                    if (Decode(p.GetProperty("data").GetString()) is { } bmp) owner.SetFrame(bmp);
                    break;
            }
        }

        static Bitmap? Decode(string? base64)
        {
            if (string.IsNullOrEmpty(base64)) return null;
            try
            {
                // GDI+ needs a stream-backed image's stream alive, so copy into a standalone bitmap.
                using var ms = new MemoryStream(Convert.FromBase64String(base64));
                using var img = Image.FromStream(ms);
                return new Bitmap(img);
            }
            catch (Exception) { return null; }
        }

        internal void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            page.Event -= OnEvent;
            try { browser.SendAsync("Target.closeTarget", new { targetId }).Wait(1000); } catch (Exception) { }
            page.Dispose();
        }
    }

    /// <summary>One DevTools websocket: numbered requests matched to replies, everything else is an event.</summary>
    internal sealed class Cdp : IDisposable
    {
        static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        readonly ClientWebSocket ws = new();
        readonly SemaphoreSlim sendLock = new(1, 1); // ClientWebSocket allows one send at a time
        readonly ConcurrentDictionary<int, TaskCompletionSource<string>> pending = new();
        int lastId;
        volatile bool closed;

        /// <summary>Raised on the receive thread; the JsonElement is only valid during the call.</summary>
        public event Action<string, JsonElement>? Event;

        public static async Task<Cdp> ConnectAsync(string url)
        {
            var c = new Cdp();
            await c.ws.ConnectAsync(new Uri(url), CancellationToken.None).ConfigureAwait(false);
            _ = Task.Run(c.ReceiveLoop);
            return c;
        }

        public Task<string> SendAsync(string method, object prms) => SendAsync(method, JsonSerializer.Serialize(prms, Options));

        public async Task<string> SendAsync(string method, string paramsJson)
        {
            int id = Interlocked.Increment(ref lastId);
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = tcs;
            if (closed) Fail(id);
            var bytes = Encoding.UTF8.GetBytes("{\"id\":" + id + ",\"method\":" + JsonSerializer.Serialize(method) + ",\"params\":" + paramsJson + "}");
            await sendLock.WaitAsync().ConfigureAwait(false);
            try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { Fail(id); }
            finally { sendLock.Release(); }
            return await tcs.Task.ConfigureAwait(false);
        }

        /// <summary>Fire and forget; failures are observed so they don't surface as unobserved task exceptions.</summary>
        public void Post(string method, object prms) =>
            SendAsync(method, prms).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);

        void Fail(int id)
        {
            if (pending.TryRemove(id, out var t)) t.TrySetException(new InvalidOperationException("WebView2 stand-in: the DevTools connection to chromium is closed."));
        }

        async Task ReceiveLoop()
        {
            var buf = new byte[64 * 1024];
            var msg = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue; // screenshots span many frames
                    Dispatch(new ReadOnlyMemory<byte>(msg.GetBuffer(), 0, (int)msg.Length));
                    msg.SetLength(0);
                }
            }
            catch (Exception) { }
            closed = true;
            foreach (var id in pending.Keys) Fail(id);
        }

        void Dispatch(ReadOnlyMemory<byte> data)
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            if (root.TryGetProperty("id", out var idEl))
            {
                if (!pending.TryRemove(idEl.GetInt32(), out var tcs)) return;
                if (root.TryGetProperty("error", out var err))
                    tcs.TrySetException(new InvalidOperationException(err.TryGetProperty("message", out var m) ? m.GetString() : err.GetRawText()));
                else
                    tcs.TrySetResult(root.TryGetProperty("result", out var res) ? res.GetRawText() : "{}");
            }
            else if (root.TryGetProperty("method", out var method) && root.TryGetProperty("params", out var p))
            {
                try { Event?.Invoke(method.GetString()!, p); }
                catch (Exception e) { Debug.WriteLine("WebView2 stand-in: " + method + " handler failed: " + e); }
            }
        }

        public void Dispose()
        {
            closed = true;
            try { ws.Abort(); } catch (Exception) { }
            ws.Dispose();
        }
    }

    /// <summary>The single headless chromium shared by every control; started on first use, ended with the last one or at exit.</summary>
    internal static class ChromiumHost
    {
        static readonly object Gate = new();
        static Task<Cdp>? starting;
        static Process? proc;
        static string? dir;
        static int users;
        static bool hooked;

        public static int Port { get; private set; }

        public static Task<Cdp> AcquireAsync()
        {
            lock (Gate)
            {
                users++;
                if (!hooked)
                {
                    hooked = true;
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
                }
                return starting ??= Task.Run(StartAsync);
            }
        }

        public static void Release()
        {
            lock (Gate)
                if (--users > 0) return;
            Stop();
        }

        static async Task<Cdp> StartAsync()
        {
            var exe = Environment.GetEnvironmentVariable("ALRAVIO_CHROMIUM") is { Length: > 0 } e ? e : "/usr/bin/chromium";
            if (!File.Exists(exe))
                throw new InvalidOperationException($"WebView2 stand-in: chromium not found at {exe}. Install it (apt-get install chromium) or set ALRAVIO_CHROMIUM.");
            var d = Path.Combine(Path.GetTempPath(), "alravio-wv2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            // Through sh, which ends chromium once this process is gone and its stdin pipe closes (even on SIGKILL).
            var psi = new ProcessStartInfo("/bin/sh",
                $"-c 'exec 3<&0; \"$@\" & c=$!; {{ cat <&3 >/dev/null; kill $c 2>/dev/null; }} & wait $c' sh \"{exe}\" " +
                "--headless --no-sandbox --disable-gpu --disable-background-networking --disable-component-update --disable-sync " +
                $"--no-first-run --allow-file-access-from-files --remote-debugging-port=0 \"--user-data-dir={d}\" about:blank")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true };
            var tail = new Queue<string>(); // last stderr lines, for the error message if it dies
            Process p;
            lock (Gate)
            {
                dir = d;
                try { proc = p = Process.Start(psi)!; }
                catch (Exception ex) { throw new InvalidOperationException($"WebView2 stand-in: could not start chromium ({exe}): {ex.Message}", ex); }
            }
            p.ErrorDataReceived += (_, a) => { if (a.Data != null) lock (tail) { tail.Enqueue(a.Data); if (tail.Count > 8) tail.Dequeue(); } };
            p.OutputDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();

            var portFile = Path.Combine(d, "DevToolsActivePort");
            var clock = Stopwatch.StartNew();
            while (true)
            {
                if (p.HasExited)
                    lock (tail) throw new InvalidOperationException($"WebView2 stand-in: {exe} exited at start (code {p.ExitCode}):\n" + string.Join("\n", tail));
                if (clock.Elapsed > TimeSpan.FromSeconds(30))
                    throw new TimeoutException("WebView2 stand-in: chromium did not open its DevTools port within 30 s.");
                string[] lines = [];
                try { if (File.Exists(portFile)) lines = File.ReadAllLines(portFile); } catch (IOException) { }
                if (lines.Length >= 2 && int.TryParse(lines[0], out var port) && lines[1].StartsWith("/"))
                {
                    Port = port;
                    return await Cdp.ConnectAsync($"ws://127.0.0.1:{port}{lines[1].Trim()}").ConfigureAwait(false);
                }
                await Task.Delay(50).ConfigureAwait(false);
            }
        }

        static void Stop()
        {
            Task<Cdp>? s;
            Process? p;
            string? d;
            lock (Gate)
            {
                (s, p, d) = (starting, proc, dir);
                (starting, proc, dir, users) = (null, null, null, 0);
            }
            var browser = s is { Status: TaskStatus.RanToCompletion } ? s.Result : null;
            if (p != null)
            {
                try { browser?.SendAsync("Browser.close", new { }).Wait(2000); } catch (Exception) { }
                try { if (!p.WaitForExit(3000)) { p.StandardInput.Close(); p.WaitForExit(2000); } } catch (Exception) { }
                p.Dispose();
            }
            browser?.Dispose();
            for (int i = 0; d != null && i < 5; i++)
            {
                try { if (Directory.Exists(d)) Directory.Delete(d, true); break; }
                catch (Exception) { Thread.Sleep(200); } // chromium's helpers may still be closing files
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        static readonly Dictionary<Keys, (string key, int vk, string? text)> SpecialKeys = new()
        {
            [Keys.Enter] = ("Enter", 13, "\r"), [Keys.Back] = ("Backspace", 8, null), [Keys.Tab] = ("Tab", 9, null),
            [Keys.Escape] = ("Escape", 27, null), [Keys.Delete] = ("Delete", 46, null),
            [Keys.Left] = ("ArrowLeft", 37, null), [Keys.Up] = ("ArrowUp", 38, null),
            [Keys.Right] = ("ArrowRight", 39, null), [Keys.Down] = ("ArrowDown", 40, null),
            [Keys.Home] = ("Home", 36, null), [Keys.End] = ("End", 35, null),
            [Keys.PageUp] = ("PageUp", 33, null), [Keys.PageDown] = ("PageDown", 34, null),
        };

        Task? ensuring;
        int acquired; // 1 while this control holds a share of the chromium process
        Bitmap? frame;
        int clicks = 1;

        public WebView2()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                     ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
        }

        /// <summary>Null until EnsureCoreWebView2Async has finished, as with the real control.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// The environment argument is ignored in this stub, and every control shares one headless
        /// chromium. The real control uses the environment to pick the browser runtime and the user
        /// data folder.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (IsDisposed) throw new ObjectDisposedException(nameof(WebView2));
            return ensuring ??= EnsureCoreAsync();
        }

        async Task EnsureCoreAsync()
        {
            var size = ClientSize;
            acquired = 1;
            CoreWebView2? core = null;
            try
            {
                var browser = await ChromiumHost.AcquireAsync().ConfigureAwait(false);
                using var created = JsonDocument.Parse(await browser.SendAsync("Target.createTarget", new { url = "about:blank" }).ConfigureAwait(false));
                var targetId = created.RootElement.GetProperty("targetId").GetString()!;
                Cdp page;
                try { page = await Cdp.ConnectAsync($"ws://127.0.0.1:{ChromiumHost.Port}/devtools/page/{targetId}").ConfigureAwait(false); }
                catch (Exception) { browser.Post("Target.closeTarget", new { targetId }); throw; }
                core = new CoreWebView2(this, page, browser, targetId);
                await core.InitAsync(size).ConfigureAwait(false);
                if (IsDisposed) throw new ObjectDisposedException(nameof(WebView2));
                CoreWebView2 = core;
            }
            catch (Exception e)
            {
                core?.Close();
                ensuring = null; // let a later call retry
                ReleaseBrowser();
                if (e is InvalidOperationException or TimeoutException or ObjectDisposedException) throw;
                throw new InvalidOperationException("WebView2 stand-in: could not open a chromium page: " + e.Message, e);
            }
        }

        void ReleaseBrowser()
        {
            if (Interlocked.Exchange(ref acquired, 0) == 1) ChromiumHost.Release();
        }

        /// <summary>Raises on this control's UI thread (or the form's while this has no handle).</summary>
        internal void RunOnUi(Action a)
        {
            // If neither this control nor its form has a handle yet, the action runs at once on
            // the socket's receive thread. In that case WebMessageReceived can fire off the UI
            // thread, whereas the real control raises its events on the UI thread.
            Control? target = IsHandleCreated ? this : FindForm() is { IsHandleCreated: true } f ? f : null;
            if (target == null) { a(); return; }
            try { target.BeginInvoke(a); }
            catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException) { }
        }

        internal void SetFrame(Bitmap bmp)
        {
            RunOnUi(() =>
            {
                if (IsDisposed) { bmp.Dispose(); return; }
                var old = frame;
                frame = bmp;
                old?.Dispose();
                Invalidate();
            });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // In this stub the page shows only as the last screencast picture, drawn unscaled at
            // the top-left corner; the real control hosts the browser's own window instead. Before
            // the first frame arrives only the white background shows. After a resize the old
            // picture stays until the restarted screencast sends a frame at the new size.
            if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            CoreWebView2?.SetViewport(ClientSize);
        }

        static int Modifiers()
        {
            var m = ModifierKeys;
            return ((m & Keys.Alt) != 0 ? 1 : 0) | ((m & Keys.Control) != 0 ? 2 : 0) | ((m & Keys.Shift) != 0 ? 8 : 0);
        }

        static string ButtonName(MouseButtons b) =>
            b.HasFlag(MouseButtons.Left) ? "left" : b.HasFlag(MouseButtons.Right) ? "right" : b.HasFlag(MouseButtons.Middle) ? "middle" : "none";

        static int ButtonMask(MouseButtons b) =>
            (b.HasFlag(MouseButtons.Left) ? 1 : 0) | (b.HasFlag(MouseButtons.Right) ? 2 : 0) | (b.HasFlag(MouseButtons.Middle) ? 4 : 0);

        void SendMouse(string type, MouseEventArgs e, string button, int clickCount, int deltaY = 0) =>
            CoreWebView2?.Mouse(new { type, x = e.X, y = e.Y, button, buttons = ButtonMask(MouseButtons), clickCount, modifiers = Modifiers(), deltaX = 0, deltaY });

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!Focused) Focus();
            clicks = Math.Min(3, Math.Max(1, e.Clicks)); // a double click arrives as Clicks == 2 and selects a word
            SendMouse("mousePressed", e, ButtonName(e.Button), clicks);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            SendMouse("mouseReleased", e, ButtonName(e.Button), clicks);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            SendMouse("mouseMoved", e, ButtonName(e.Button), 0);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            SendMouse("mouseWheel", e, "none", 0, -e.Delta); // WinForms: positive = away from user = scroll up
        }

        protected override bool IsInputKey(Keys keyData) =>
            (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Tab or Keys.Enter or Keys.Escape
            || base.IsInputKey(keyData);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // This stub forwards only the keys in SpecialKeys as key events, and OnKeyPress
            // forwards only non-control characters as inserted text. Function keys, and Ctrl
            // shortcuts whose character is a control character (Ctrl+A gives 0x01), never reach
            // the page. In the real control the browser receives the keyboard directly.
            if (e.Handled || CoreWebView2 == null || !SpecialKeys.TryGetValue(e.KeyCode, out var k)) return;
            CoreWebView2.Key(k.key, k.vk, k.text, Modifiers());
            e.Handled = e.SuppressKeyPress = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (e.Handled || CoreWebView2 == null || char.IsControl(e.KeyChar)) return;
            CoreWebView2.InsertText(e.KeyChar.ToString());
            e.Handled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CoreWebView2?.Close();
                ReleaseBrowser();
                frame?.Dispose();
                frame = null;
            }
            base.Dispose(disposing);
        }
    }
}
