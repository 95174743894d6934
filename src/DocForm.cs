/*
 * A drawing window loads index.html for one drawing id. Front follows the drawing window most
 * recently shown or activated, and PenForm.Main hands it out. Closing the window removes its
 * drawing from Api.Docs and from Recovery.
 */
using System.Text.Json;

namespace DraveNor;

// A drawing window.
sealed class DocForm : WebWindow
{
    public static DocForm? Front;

    public readonly string Id;
    public bool LayerOpen;

    public DocForm(string id, string title) : base("index.html", id)
    {
        Id = id;
        Text = title;
        Bridge.Start();
    }

    protected override void OnShown(EventArgs e) { base.OnShown(e); Front = this; }
    protected override void OnActivated(EventArgs e) { base.OnActivated(e); Front = this; }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Api.Docs.TryRemove(Id, out _);
        Recovery.Drop(Id, true);
        // When the front window closes, the last other open drawing window becomes the front, or
        // none if there is none.
        if (Front == this) Front = Application.OpenForms.OfType<DocForm>().LastOrDefault(f => f != this && !f.IsDisposed);
        base.OnFormClosed(e);
    }

    // One command from another program, answered by the page.
    public async Task<string> Command(string json)
    {
        // The JSON is passed as a JavaScript string literal so its quotes survive. A null reply,
        // or one without result.value, gives handled false.
        var raw = await Eval("PenDoc.command(" + JsonSerializer.Serialize(json) + ")");
        if (raw == null) return "{\"handled\":false}";
        using var d = JsonDocument.Parse(raw);
        return d.RootElement.TryGetProperty("result", out var r) && r.TryGetProperty("value", out var v) ? v.GetRawText() : "{\"handled\":false}";
    }
}

// The drawing window as Bridge names it.
static class PenForm
{
    public static DocForm? Main => DocForm.Front;
}
