/*
 * Each window hosts one WebView2 that fills it. Once OnLoad has initialised the core, every
 * message from the page goes to Api.Handle together with this window. Post and Eval work in the
 * other direction, from the program to the page. When the last other visible WebWindow is already
 * gone, closing this one ends the program.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace DraveNor;

// A window showing one page of web/, whose messages go to Api.
class WebWindow : Form
{
    public static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALNOVIK", "ALRAVIO");

    readonly WebView2 Web = new() { Dock = DockStyle.Fill };
    readonly string Url;

    public WebWindow(string page, string? id = null)
    {
        // A page file under the app's web folder becomes a file URI. An id, if given, is escaped
        // into the query, so "start.html" with id "a b" gives ".../web/start.html?id=a%20b".
        Url = new Uri(Path.Combine(AppContext.BaseDirectory, "web", page)).AbsoluteUri + (id == null ? "" : "?id=" + Uri.EscapeDataString(id));
        ClientSize = new Size(1100, 700);
        Controls.Add(Web);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try { await Web.EnsureCoreWebView2Async(); }
        catch (Exception x) { MessageBox.Show(this, x.Message, "ALRAVIO"); Close(); return; }
        Web.CoreWebView2.WebMessageReceived += (_, m) => _ = Api.Handle(this, m.WebMessageAsJson);
        Web.CoreWebView2.Navigate(Url);
    }

    public virtual void Post(string json)
    {
        // BeginInvoke needs a window handle, so a post made before the handle exists, or after
        // disposal, is dropped. The null-conditional skips it while the core is not yet ready.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(() => Web.CoreWebView2?.PostWebMessageAsJson(json));
    }

    // Runtime.evaluate's answer as JSON text; null while the page is not there.
    public async Task<string?> Eval(string expr)
        => Web.CoreWebView2 is { } c
            ? await c.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new { expression = expr, awaitPromise = true, returnByValue = true }))
            : null;

    // The program ends with its last window.
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        if (!Application.OpenForms.OfType<WebWindow>().Any(f => f != this && f.Visible)) Application.Exit();
    }
}
