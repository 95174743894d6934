namespace DraveNor;

// The start window: version, recent files, new and open, settings and the licence.
sealed class StartForm : WebWindow
{
    public static StartForm? Main;

    public StartForm() : base("start.html")
    {
        Main = this;
        Text = "ALRAVIO";
    }

    // While drawings are open it only hides: other programs reach the app through this window's thread.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing && Application.OpenForms.OfType<DocForm>().Any(f => f.Visible)) { e.Cancel = true; Hide(); }
        base.OnFormClosing(e);
    }
}
