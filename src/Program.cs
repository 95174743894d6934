namespace DraveNor;

static class Program
{
    public static class Product { public const string Version = "1.75"; }

    // ALRAVIO_SERVICES takes the place of every online service's https origin (a stand-in on this machine).
    public static string Origin(string https) => Environment.GetEnvironmentVariable("ALRAVIO_SERVICES") ?? https;

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Agent.Start();
        var start = new StartForm();
        // Recovery hands its windows to the start window's thread, so it needs a handle first.
        start.HandleCreated += (_, _) => Recovery.Reopen(start);
        if (Store.Prefs()["startWindow"] is true) start.Show();
        else {
            _ = start.Handle;
            Api.NewDocument(new());
        }
        Application.Run();
    }
}
