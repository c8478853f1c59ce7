/*
 * Builds player_api.php requests and stream URLs from the host and credentials held by an
 * instance. SetCredentials must run first: until then the fields are empty. Credentials are
 * escaped once there and reused in both query strings and URL path segments. Every API call goes
 * through GetAsync, which throws on a non-success status and deserialises the body. ListAsync adds
 * the action and an optional category and turns a null answer into an empty list.
 */
using System.Net.Http;

namespace NorriVik.Core.Xtream;

/// <summary>
/// The panel's player API ({host}/player_api.php?username=..&amp;password=..[&amp;action=..]) and its stream URLs.
/// An HTTP error status throws; wrong credentials come back as user_info.auth 0.
/// </summary>
public class XtreamClient
{
    /// <summary>
    /// Static, so all instances share connections; a request running past 30 seconds throws.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private string _host = "", _user = "", _pass = "";

    public void SetCredentials(string host, string user, string pass)
    {
        _host = NormalizeHost(host);
        // Escaping here keeps an '&' or '/' in a name or password from splitting the query or the
        // stream path; for example, "a&b" becomes "a%26b".
        _user = Uri.EscapeDataString(user ?? "");
        _pass = Uri.EscapeDataString(pass ?? "");
    }

    /// <summary>A host without a scheme gets http://, and no trailing slash.</summary>
    public static string NormalizeHost(string? host)
    {
        // TrimEnd removes every trailing slash, so "host//" gives "host" before the scheme check.
        var h = (host ?? "").Trim().TrimEnd('/');
        return h.Contains("://") ? h : "http://" + h;
    }

    private async Task<T?> GetAsync<T>(string query, CancellationToken ct = default)
    {
        // Every query starts with '&', so the empty query of AuthenticateAsync yields just the
        // credentials.
        var url = $"{_host}/player_api.php?username={_user}&password={_pass}{query}";
        using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return Json.Parse<T>(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    private async Task<List<T>> ListAsync<T>(string action, string? categoryId = null, CancellationToken ct = default)
    {
        var query = "&action=" + action;
        // A null or empty category omits the filter, so the panel returns the whole list.
        if (!string.IsNullOrEmpty(categoryId)) query += "&category_id=" + Uri.EscapeDataString(categoryId);
        // Only a null body becomes an empty list; HTTP errors and malformed JSON still surface
        // from GetAsync.
        return await GetAsync<List<T>>(query, ct).ConfigureAwait(false) ?? new List<T>();
    }

    /// <summary>
    /// With no action the panel answers with account and server info.
    /// </summary>
    public Task<AuthResponse?> AuthenticateAsync() => GetAsync<AuthResponse>("");

    public Task<List<Category>> LiveCategoriesAsync() => ListAsync<Category>("get_live_categories");
    public Task<List<Category>> VodCategoriesAsync() => ListAsync<Category>("get_vod_categories");
    public Task<List<Category>> SeriesCategoriesAsync() => ListAsync<Category>("get_series_categories");

    public Task<List<LiveStream>> AllLiveStreamsAsync(CancellationToken ct = default)
        => ListAsync<LiveStream>("get_live_streams", null, ct);
    public Task<List<LiveStream>> LiveStreamsAsync(string? categoryId) => ListAsync<LiveStream>("get_live_streams", categoryId);

    /// <summary>A null or empty category gives all movies.</summary>
    public Task<List<VodStream>> VodStreamsAsync(string? categoryId = null) => ListAsync<VodStream>("get_vod_streams", categoryId);
    /// <summary>A null or empty category gives all series.</summary>
    public Task<List<SeriesItem>> SeriesAsync(string? categoryId = null) => ListAsync<SeriesItem>("get_series", categoryId);

    public Task<VodInfo?> VodInfoAsync(int vodId) => GetAsync<VodInfo>("&action=get_vod_info&vod_id=" + vodId);
    public Task<SeriesInfo?> SeriesInfoAsync(int seriesId) => GetAsync<SeriesInfo>("&action=get_series_info&series_id=" + seriesId);

    /// <summary>The channel's whole EPG, with archive flags.</summary>
    public async Task<List<EpgEntry>> EpgAsync(int streamId, CancellationToken ct = default)
        => (await GetAsync<EpgTable>("&action=get_simple_data_table&stream_id=" + streamId, ct).ConfigureAwait(false))?.epg_listings
           ?? new List<EpgEntry>();

    /// <summary>
    /// Credentials travel in the path, which is why SetCredentials escapes them.
    /// </summary>
    public string LiveUrl(int id, string ext) => $"{_host}/live/{_user}/{_pass}/{id}.{ext}";
    public string MovieUrl(int id, string? ext) => $"{_host}/movie/{_user}/{_pass}/{id}.{ext}";
    public string SeriesUrl(int id, string? ext) => $"{_host}/series/{_user}/{_pass}/{id}.{ext}";

    /// <summary>Archive from <paramref name="start"/> (yyyy-MM-dd:HH-mm in the panel's time, see ArchiveTime.Literal).</summary>
    public string TimeshiftUrl(int id, string start, int minutes, string ext)
        => $"{_host}/timeshift/{_user}/{_pass}/{minutes}/{start}/{id}.{ext}";
}
