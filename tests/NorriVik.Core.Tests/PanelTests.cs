/*
 * Runs the shared Xtream client and AppState against the in-process panel, signing in with
 * accounts from its panel.json. AppState.Client is static, so each test calls Panel.SignIn first
 * and does not depend on the account a previous test left set. The tests cover sign-in and server
 * time, channel lists, fetching and refreshing the guide and its local copy, timeshift URLs,
 * movies and series. Server time is synced from the auth response before NowMs is used to compare
 * programme times.
 */
using System.Net;
using NorriVik.Core.Epg;
using NorriVik.Core.Xtream;

namespace NorriVik.Core.Tests;

public class PanelTests
{
    [Fact]
    public async Task Sign_in_takes_the_servers_time_and_tells_wrong_or_expired_accounts()
    {
        Panel.SignIn();
        var auth = await AppState.Client.AuthenticateAsync();
        // The demo account answers with auth 1 and status "Active".
        Assert.Equal((1, "Active"), (auth!.UserInfo!.auth, auth.UserInfo.status));
        // Syncing with the auth response comes before NowMs, so "now" follows the server's clock.
        AppState.SyncServerTime(auth);
        long now = AppState.NowMs();
        var sofia = TimeZoneInfo.FindSystemTimeZoneById("Europe/Sofia");
        // Literal must equal the time in Sofia, formatted yyyy-MM-dd:HH-mm; for example, 0 ms
        // gives "1970-01-01:02-00".
        Assert.Equal(TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(now), sofia).ToString("yyyy-MM-dd:HH-mm"),
            ArchiveTime.Literal(now));

        Panel.SignIn(Panel.User, "wrong");
        // A wrong password still yields an auth reply with auth 0, but data calls then throw
        // HttpRequestException.
        Assert.Equal(0, (await AppState.Client.AuthenticateAsync())!.UserInfo!.auth);
        await Assert.ThrowsAsync<HttpRequestException>(() => AppState.Client.LiveCategoriesAsync());

        Panel.SignIn("old", "old123");
        // The "old" account signs in, but its status is "Expired".
        Assert.Equal("Expired", (await AppState.Client.AuthenticateAsync())!.UserInfo!.status);
    }

    [Fact]
    public async Task Channels_come_as_one_list_without_duplicates_and_by_category()
    {
        Panel.SignIn();
        var raw = await AppState.Client.AllLiveStreamsAsync();
        var all = await AppState.AllLiveAsync(force: true);
        // The raw list holds repeated ids; AllLiveAsync keeps one of each, in first-seen order, as
        // Distinct on the raw ids shows.
        Assert.True(raw.Count > all.Count);
        Assert.Equal(raw.Select(c => c.stream_id).Distinct(), all.Select(c => c.stream_id));
        Assert.Equal(4, (await AppState.Client.LiveCategoriesAsync()).Count);
        // Category "2" comes back in the server's order, 102, 103, 101, not sorted by id.
        Assert.Equal(new[] { 102, 103, 101 }, (await AppState.Client.LiveStreamsAsync("2")).Select(c => c.stream_id));
    }

    [Fact]
    public async Task Guide_decodes_titles_flags_the_archive_and_refreshes_every_channel()
    {
        Panel.SignIn();
        var channels = await AppState.AllLiveAsync(force: true);
        var news = channels.First(c => c.stream_id == 101);
        // Emptying the in-memory guide first means GetAsync starts without a held copy.
        AppState.Epg.ClearMemory();
        var list = await AppState.Epg.GetAsync(AppState.Client, news);
        long now = AppState.NowMs();
        Assert.Equal(new[] { "Новини", "Денят", "Времето" }, list.Take(3).Select(p => p.Title));
        // Programmes are back to back: each one stops where the next one starts.
        Assert.All(list.Zip(list.Skip(1)), x => Assert.Equal(x.First.StopMs, x.Second.StartMs));
        // PickNowNext returns the programme on air at now and the one after it; the two meet at
        // onAir.StopMs.
        var (onAir, next) = EpgStore.PickNowNext(list, now);
        Assert.True(onAir!.IsLive(now));
        Assert.Equal(onAir.StopMs, next!.StartMs);
        // The first programme lies in the past and is archivable; the last lies in the future and
        // is not.
        Assert.True(list[0].IsArchivable(now));
        Assert.False(list[^1].IsArchivable(now));
        Assert.DoesNotContain(await AppState.Epg.GetAsync(AppState.Client, channels.First(c => c.stream_id == 102)), p => p.HasArchive);

        // Resetting the stamp shows that a forced refresh sets it, while an unforced one straight
        // after leaves it alone.
        Store.Settings.EpgUpdatedMs = 0;
        await AppState.Epg.RefreshAsync(AppState.Client, channels, force: true);
        long stamp = Store.Settings.EpgUpdatedMs;
        Assert.True(stamp > 0);
        await AppState.Epg.RefreshAsync(AppState.Client, channels, force: false);
        Assert.Equal(stamp, Store.Settings.EpgUpdatedMs);

        // With a bad password the forced refresh must not lower the stamp.
        Panel.SignIn(Panel.User, "wrong");
        await AppState.Epg.RefreshAsync(AppState.Client, channels, force: true);
        Assert.True(Store.Settings.EpgUpdatedMs >= stamp);

        AppState.Epg.ClearMemory();
        // Even after the memory is cleared, GetLocal still finds a saved guide for every channel
        // with the same titles, and null for unknown id 999.
        Assert.All(channels, c => Assert.NotNull(AppState.Epg.GetLocal(c)));
        Assert.Equal(list.Select(p => p.Title), AppState.Epg.GetLocal(news)!.Select(p => p.Title));
        Assert.Null(AppState.Epg.GetLocal(new LiveStream { stream_id = 999 }));
    }

    [Fact]
    public async Task Catch_up_of_a_past_programme_is_answered_and_outside_the_window_refused()
    {
        Panel.SignIn();
        AppState.SyncServerTime(await AppState.Client.AuthenticateAsync());
        var news = (await AppState.AllLiveAsync(force: true)).First(c => c.stream_id == 101);
        var list = await AppState.Epg.GetAsync(AppState.Client, news);
        long now = AppState.NowMs();
        // Picks the latest programme that ended before now, so it falls inside the archive.
        var past = list.Last(p => p.StopMs < now);
        Assert.Equal(past.TimeshiftStart(), ArchiveTime.Literal(past.StartMs));

        using var http = new HttpClient();
        var url = AppState.Client.TimeshiftUrl(news.stream_id, ArchiveTime.Literal(past.StartMs), past.DurationMinutes, "m3u8");
        Assert.StartsWith("#EXTM3U", await http.GetStringAsync(url));
        // A start 4 × 86,400,000 = 345,600,000 ms ago is outside the window, and the server
        // answers 404.
        var tooOld = AppState.Client.TimeshiftUrl(news.stream_id, ArchiveTime.Literal(now - 4 * 86400_000L), 60, "ts");
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(tooOld)).StatusCode);
    }

    [Fact]
    public async Task Movies_and_series_by_category_with_details_and_playable_episodes()
    {
        Panel.SignIn();
        // Category "10" holds 201 and 202, and with no category all 3 movies come back.
        Assert.Equal(new[] { 201, 202 }, (await AppState.Client.VodStreamsAsync("10")).Select(m => m.stream_id));
        Assert.Equal(3, (await AppState.Client.VodStreamsAsync()).Count);
        var info = (await AppState.Client.VodInfoAsync(202))!.info!;
        Assert.Equal(("1988-07-15", "Полицай в небостъргач."), (info.releasedate, info.plot));

        var series = Assert.Single(await AppState.Client.SeriesAsync("20"));
        var episodes = (await AppState.Client.SeriesInfoAsync(series.series_id))!.episodes!;
        // Episodes are keyed by season number as a string; flattened in key order they give 3011,
        // 3012, 3021.
        Assert.Equal(new[] { 3011, 3012, 3021 }, episodes.SelectMany(kv => kv.Value).Select(e => e.id));
        var ep = episodes["2"][0];
        Assert.Equal(2, ep.season);
        using var http = new HttpClient();
        // ResponseHeadersRead lets the test check the status without reading the episode's body.
        using var resp = await http.GetAsync(AppState.Client.SeriesUrl(ep.id, ep.container_extension), HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
    }
}
