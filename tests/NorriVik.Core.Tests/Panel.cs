namespace NorriVik.Core.Tests;

/// <summary>The panel stand-in of stubs/, started once in-process on a free loopback port.</summary>
static class Panel
{
    public const string User = "demo", Pass = "demo123";
    public static readonly string Root = FindRoot();
    /// <summary>The stand-in's static folder (the update site in tests).</summary>
    public static readonly string Site = Directory.CreateTempSubdirectory("norrivik-site-").FullName;
    /// <summary>
    /// Field initialisers run in textual order. Start uses Root and Site, so this field must stay
    /// after them.
    /// </summary>
    public static readonly string Url = Start();

    public static void SignIn(string user = User, string pass = Pass) => AppState.Client.SetCredentials(Url, user, pass);

    static string Start()
    {
        // Port 0 lets the system pick a free port. app.Urls gives the real address once the server
        // has started.
        var app = XtreamPanel.PanelServer.Build(Path.Combine(Root, "stubs", "XtreamPanel", "panel.json"), Site, "http://127.0.0.1:0");
        // Blocks because a static initialiser cannot await.
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
