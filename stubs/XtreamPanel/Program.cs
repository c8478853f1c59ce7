// Stand-in for an Xtream Codes panel (the provider's server): see PanelServer.
// dotnet run --project stubs/XtreamPanel -- [data file] [static folder] [address]
var data = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "panel.json");
var files = args.Length > 1 ? args[1] : null;
var url = args.Length > 2 ? args[2] : "http://127.0.0.1:8090";
XtreamPanel.PanelServer.Build(data, files, url).Run();
