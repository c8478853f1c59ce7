using System.Net.Http;
using NorriVik.Core.Update;
using NorriVik.Core.Xtream;

namespace NorriVik.Core;

/// <summary>
/// The provider's settings document ({UpdateHost}/whitelabel.json: {"active": bool, "hosts": [...]}):
/// the panel hosts and whether the provider has stopped the app. The last good document is cached in Store.Dir.
/// </summary>
public static class Whitelabel
{
    private sealed class Document
    {
        public bool active { get; set; } = true;
        public List<string> hosts { get; set; } = new();
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static Document _doc = new();

    private static string CachePath => Path.Combine(Store.Dir, "whitelabel.json");

    /// <summary>False only when the document in force says "active": false.</summary>
    public static bool Active => _doc.active;

    public static List<string> Hosts => _doc.hosts;

    /// <summary>The host chosen by SelectReachableHostAsync.</summary>
    public static string Host { get; private set; } = "";

    public static void LoadCache()
    {
        try
        {
            if (File.Exists(CachePath)) _doc = Json.Parse<Document>(File.ReadAllText(CachePath)) ?? _doc;
        }
        catch { }
    }

    /// <summary>Fetches the document; on success takes and caches it, on failure keeps what it had.</summary>
    public static async Task RefreshAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(AppUpdater.UpdateHost + "/whitelabel.json").ConfigureAwait(false);
            var doc = Json.Parse<Document>(json);
            if (doc == null) return;
            _doc = doc;
            Directory.CreateDirectory(Store.Dir);
            File.WriteAllText(CachePath, json);
        }
        catch { }
    }

    /// <summary>The first host that answers HTTP at all, else the first listed, "" when there are none.</summary>
    public static async Task SelectReachableHostAsync()
    {
        foreach (var host in Hosts)
        {
            try
            {
                using var resp = await Http.GetAsync(XtreamClient.NormalizeHost(host), HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);
                Host = host;
                return;
            }
            catch { }
        }
        Host = Hosts.FirstOrDefault() ?? "";
    }
}
