// Stand-in for an Xtream Codes panel, the provider's server, which can't be had here.
// It serves what NorriVik calls from a JSON data file (panel.json): the player API, the live,
// movie, episode and timeshift streams (every stream's content is the data file's clip, with
// HTTP ranges; ext m3u8 gives an HLS playlist of it) and static files from a folder.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.FileProviders;

namespace XtreamPanel;

public record Account(string username, string password, long exp_date, int max_connections);
public record Category(string category_id, string category_name);
public record Programme(string title, string description, int minutes);
public record Channel(int num, string name, int stream_id, string stream_icon, string category_id, int tv_archive,
    int tv_archive_duration, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWriting)] List<Programme> epg);
public record Movie(int stream_id, string name, string stream_icon, string category_id, string rating, string added,
    string container_extension, string releasedate, string genre, string duration, string plot);
public record Episode(int id, int episode_num, string title, string container_extension);
public record Series(int series_id, string name, string cover, string category_id, string rating,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWriting)] Dictionary<string, List<Episode>> seasons);
public record PanelData(string timezone, string clip, List<Account> accounts, List<Category> live_categories,
    List<Category> vod_categories, List<Category> series_categories, List<Channel> live, List<Movie> movies, List<Series> series);

public static class PanelServer
{
    /// <summary>The panel on <paramref name="url"/> (loopback; port 0 picks a free one), not yet started.</summary>
    public static WebApplication Build(string dataFile, string? staticDir, string url)
    {
        var data = JsonSerializer.Deserialize<PanelData>(File.ReadAllText(dataFile))!;
        var clip = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile))!, data.clip));
        var zone = TimeZoneInfo.FindSystemTimeZoneById(data.timezone);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();
        if (staticDir != null)
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(staticDir)),
                ServeUnknownFileTypes = true,
            });

        Account? Find(string? user, string? pass) => data.accounts.FirstOrDefault(a => a.username == user && a.password == pass);
        DateTime Local(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, zone).DateTime;
        DateTimeOffset FromLocal(DateTime t) => new(t, zone.GetUtcOffset(t));
        static string Lit(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        static IEnumerable<T> InCategory<T>(IEnumerable<T> all, string? cat, Func<T, string> catOf)
            => string.IsNullOrEmpty(cat) ? all : all.Where(x => catOf(x) == cat);

        app.MapGet("/player_api.php", (string? username, string? password, string? action, string? category_id,
            int? vod_id, int? series_id, int? stream_id) =>
        {
            var acc = Find(username, password);
            var now = DateTimeOffset.UtcNow;
            if (string.IsNullOrEmpty(action))
            {
                if (acc == null) return Results.Json(new { user_info = new { auth = 0 } });
                // active_cons is always "0" here, and max_connections is never checked on the
                // stream routes, whereas a real Xtream panel reports and limits the account's open
                // connections.
                return Results.Json(new
                {
                    user_info = new
                    {
                        auth = 1, acc.username,
                        status = acc.exp_date < now.ToUnixTimeSeconds() ? "Expired" : "Active",
                        exp_date = acc.exp_date.ToString(), active_cons = "0", max_connections = acc.max_connections.ToString(),
                    },
                    server_info = new { timezone = data.timezone, timestamp_now = now.ToUnixTimeSeconds(), time_now = Lit(Local(now)) },
                });
            }
            if (acc == null) return Results.StatusCode(401);
            return action switch
            {
                "get_live_categories" => Results.Json(data.live_categories),
                "get_vod_categories" => Results.Json(data.vod_categories),
                "get_series_categories" => Results.Json(data.series_categories),
                "get_live_streams" => Results.Json(InCategory(data.live, category_id, c => c.category_id)),
                "get_vod_streams" => Results.Json(InCategory(data.movies, category_id, m => m.category_id)),
                "get_series" => Results.Json(InCategory(data.series, category_id, s => s.category_id)),
                "get_vod_info" => data.movies.FirstOrDefault(m => m.stream_id == vod_id) is { } m
                    ? Results.Json(new
                    {
                        info = new { m.name, m.releasedate, m.genre, m.duration, m.rating, m.plot, movie_image = m.stream_icon },
                        movie_data = new { m.stream_id, m.name, m.container_extension },
                    })
                    : Results.Json(new { info = new { } }),
                "get_series_info" => data.series.FirstOrDefault(s => s.series_id == series_id) is { } s
                    ? Results.Json(new
                    {
                        info = new { s.name, s.cover, s.rating },
                        episodes = s.seasons.ToDictionary(kv => kv.Key, kv => kv.Value.Select(e => new
                        {
                            e.id, e.episode_num, e.title, e.container_extension, season = int.Parse(kv.Key),
                        })),
                    })
                    : Results.Json(new { episodes = new { } }),
                "get_simple_data_table" => Results.Json(new { epg_listings = Listings(stream_id, now) }),
                _ => Results.BadRequest(),
            };
        });

        // The channel's programme template laid end to end from the start of yesterday to the end of tomorrow (server time).
        List<object> Listings(int? streamId, DateTimeOffset now)
        {
            var list = new List<object>();
            var ch = data.live.FirstOrDefault(c => c.stream_id == streamId);
            if (ch == null || ch.epg.Count == 0) return list;
            var day = Local(now).Date;
            var t = day.AddDays(-1);
            for (int i = 0; t < day.AddDays(2); i++)
            {
                var p = ch.epg[i % ch.epg.Count];
                var end = t.AddMinutes(p.minutes);
                DateTimeOffset start = FromLocal(t), stop = FromLocal(end);
                bool archived = ch.tv_archive == 1 && stop <= now && start >= now.AddDays(-ch.tv_archive_duration);
                list.Add(new
                {
                    id = i.ToString(), channel_id = ch.stream_id.ToString(), title = B64(p.title), description = B64(p.description),
                    start = Lit(t), end = Lit(end),
                    start_timestamp = start.ToUnixTimeSeconds().ToString(), stop_timestamp = stop.ToUnixTimeSeconds().ToString(),
                    now_playing = start <= now && now < stop ? 1 : 0, has_archive = archived ? 1 : 0,
                });
                t = end;
            }
            return list;
        }

        // The m3u8 form is a fixed one-segment playlist ending in EXT-X-ENDLIST, so a live channel
        // looks like a finished recording, unlike a real panel's continuing live playlist.
        IResult Clip(string ext, int id) => ext == "m3u8"
            ? Results.Text($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:3\n#EXT-X-MEDIA-SEQUENCE:0\n#EXTINF:2.0,\n{id}.ts\n#EXT-X-ENDLIST\n",
                "application/vnd.apple.mpegurl")
            : Results.File(clip, "video/mp2t", enableRangeProcessing: true);

        // Only the username and password are matched, so an expired account still gets streams. A
        // real panel refuses expired accounts.
        IResult Stream(string user, string pass, int id, string ext, bool known)
            => Find(user, pass) == null ? Results.StatusCode(401) : known ? Clip(ext, id) : Results.NotFound();

        app.MapGet("/live/{user}/{pass}/{id:int}.{ext}", (string user, string pass, int id, string ext)
            => Stream(user, pass, id, ext, data.live.Any(c => c.stream_id == id)));
        app.MapGet("/movie/{user}/{pass}/{id:int}.{ext}", (string user, string pass, int id, string ext)
            => Stream(user, pass, id, ext, data.movies.Any(m => m.stream_id == id)));
        app.MapGet("/series/{user}/{pass}/{id:int}.{ext}", (string user, string pass, int id, string ext)
            => Stream(user, pass, id, ext, data.series.SelectMany(s => s.seasons.Values).Any(eps => eps.Any(e => e.id == id))));

        // The archive: the channel must keep one, and the start must lie in its past window.
        app.MapGet("/timeshift/{user}/{pass}/{minutes:int}/{start}/{id:int}.{ext}",
            (string user, string pass, int minutes, string start, int id, string ext) =>
            {
                // The minutes segment is ignored and the whole clip is returned. A real panel
                // serves that many minutes of archive from the start time.
                if (Find(user, pass) == null) return Results.StatusCode(401);
                if (!DateTime.TryParseExact(start, "yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
                    return Results.BadRequest();
                var ch = data.live.FirstOrDefault(c => c.stream_id == id);
                var from = FromLocal(local);
                var now = DateTimeOffset.UtcNow;
                if (ch == null || ch.tv_archive != 1 || from > now || from < now.AddDays(-ch.tv_archive_duration))
                    return Results.NotFound();
                return Clip(ext, id);
            });

        return app;
    }
}
