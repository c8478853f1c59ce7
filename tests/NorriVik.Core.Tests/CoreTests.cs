/*
 * Checks the core classes against data read back from the disk. The Store test writes to the real
 * data folder under ApplicationData and shares Store's static state, so its exact favourite and
 * resume lists assume none were saved there before. The other tests cover now/next selection in a
 * programme list, the loose JSON reading of panel replies, EpgProgram's decoding and the parental
 * PIN check.
 */
using System.Text;
using NorriVik.Core.Epg;
using NorriVik.Core.Xtream;

namespace NorriVik.Core.Tests;

public class CoreTests
{
    /// <summary>
    /// Reads the file itself, so the asserts test what reached disk rather than what Store holds in
    /// memory.
    /// </summary>
    static T FromDisk<T>(string file) => Json.Parse<T>(File.ReadAllText(Path.Combine(Store.Dir, file)))!;

    [Fact]
    public void Store_keeps_settings_account_favourites_and_resume_on_disk()
    {
        Store.Settings.Volume = 40;
        Store.SaveSettings();
        // Toggling 5 adds it, 7 adds it, 5 removes it again and 9 adds it, which leaves [7, 9].
        foreach (var id in new[] { 5, 7, 5, 9 }) Store.ToggleFavorite(id);
        Store.SaveResume(new ResumeEntry { Key = "movie:1", PositionMs = 1000 });
        Store.SaveResume(new ResumeEntry { Key = "movie:2", PositionMs = 2000 });
        // Re-saving movie:1 replaces its 1000 entry with 3000 and moves it to the front. movie:3
        // is then added and removed, which leaves [movie:1, movie:2].
        Store.SaveResume(new ResumeEntry { Key = "movie:1", PositionMs = 3000 });
        Store.SaveResume(new ResumeEntry { Key = "movie:3" });
        Store.RemoveResume("movie:3");
        Store.SaveAccount("panel.example", "ana", "secret");

        var s = FromDisk<AppSettings>("settings.json");
        Assert.Equal(40, s.Volume);
        Assert.Equal(new[] { 7, 9 }, s.Favorites);
        Assert.Equal(new[] { "movie:1", "movie:2" }, s.Resume.Select(r => r.Key));
        Assert.Equal(3000, s.Resume[0].PositionMs);
        Assert.True(s.Resume[0].UpdatedMs > 0);
        Assert.True(Store.IsFavorite(7) && !Store.IsFavorite(5));
        Assert.Equal(3000, Store.GetResume("movie:1")!.PositionMs);
        var a = FromDisk<Account>("account.json");
        Assert.Equal(("panel.example", "ana", "secret"), (a.Host, a.Username, a.Password));
        Assert.True(Store.HasAccount);

        Store.ClearAccount();
        Assert.False(Store.HasAccount);
        Assert.False(File.Exists(Path.Combine(Store.Dir, "account.json")));
    }

    /// <summary>
    /// Builds a programme from minute bounds turned into milliseconds.
    /// </summary>
    static EpgProgram P(int fromMin, int toMin) => new() { StartMs = fromMin * 60000L, StopMs = toMin * 60000L };

    [Fact]
    public void PickNowNext_at_a_boundary_and_in_a_gap()
    {
        var a = P(0, 10); var b = P(10, 20); var c = P(30, 40);
        var list = new List<EpgProgram> { a, b, c };
        // At exactly minute 10, b is on air and a is not, so a stop time is exclusive. Next is c,
        // the first programme starting at or after b's stop (20). At 10 minutes less 1 ms, a is
        // live and b is next. At 25, nothing is live and the search starts from now, giving c. At
        // 50 both are null.
        Assert.Equal((b, c), EpgStore.PickNowNext(list, 10 * 60000L));
        Assert.Equal((a, b), EpgStore.PickNowNext(list, 10 * 60000L - 1));
        Assert.Equal((null, c), EpgStore.PickNowNext(list, 25 * 60000L));
        Assert.Equal((null, null), EpgStore.PickNowNext(list, 50 * 60000L));
    }

    [Fact]
    public void Json_reads_the_panels_loose_types()
    {
        // The numbers arrive as strings ("12", "7.0"), tv_archive as true and name as a number,
        // yet all read as the expected types: tv_archive becomes 1 and name becomes "123".
        var ch = Json.Parse<List<LiveStream>>("[{\"num\":\"12\",\"stream_id\":\"7.0\",\"tv_archive\":true,\"name\":123,\"category_id\":4}]")![0];
        Assert.Equal((12, 7, 1, "123", "4"), (ch.num, ch.stream_id, ch.tv_archive, ch.name, ch.category_id));

        var auth = Json.Parse<AuthResponse>(
            "{\"user_info\":{\"auth\":1,\"exp_date\":1700000000,\"max_connections\":\"2\"},\"server_info\":{\"timestamp_now\":\"1700000123\"}}")!;
        Assert.Equal((1, "1700000000", "2"), (auth.UserInfo!.auth, auth.UserInfo.exp_date, auth.UserInfo.max_connections));
        Assert.Equal(1700000123, auth.ServerInfo!.timestamp_now);

        // Values of the wrong shape become null or 0 without failing the whole parse. Text that is
        // not JSON, such as an HTML error page, gives null.
        var odd = Json.Parse<VodInfo>("{\"info\":{\"genre\":[\"Драма\"],\"duration\":{\"h\":1},\"plot\":\"Сюжет\"}}")!.info!;
        Assert.Equal((null, null, "Сюжет"), (odd.genre, odd.duration, odd.plot));
        var ls = Json.Parse<LiveStream>("{\"num\":{\"n\":1},\"stream_id\":8}")!;
        Assert.Equal((0, 8), (ls.num, ls.stream_id));
        Assert.Null(Json.Parse<AuthResponse>("<html>502</html>"));
    }

    [Fact]
    public void EpgProgram_decodes_base64_and_falls_back_to_the_literals()
    {
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        var e = new EpgEntry
        {
            title = B64("Новини"), description = "Plain text, not base64", start = "2026-03-01 20:00:00", end = "2026-03-01 20:45:00",
        };
        var p = EpgProgram.FromEntry(e, channelHasArchive: false);
        Assert.Equal("Новини", p.Title);
        // A description that is not valid base64 is kept as the literal text. The 45 minutes come
        // from the start and end literals.
        Assert.Equal("Plain text, not base64", p.Description);
        Assert.Equal(new DateTime(2026, 3, 1, 20, 0, 0), p.StartLocal);
        Assert.Equal(45, p.DurationMinutes);
        Assert.False(p.HasArchive);
        // The archive flag is set either by the entry itself or by the channel.
        Assert.True(EpgProgram.FromEntry(new EpgEntry { has_archive = 1 }, false).HasArchive);
        Assert.True(EpgProgram.FromEntry(new EpgEntry(), true).HasArchive);

        var stamped = EpgProgram.FromEntry(new EpgEntry { start = "2026-03-01 20:00:00", start_timestamp = 1000, stop_timestamp = 1600 }, false);
        // Second timestamps take precedence over the literals and are multiplied by 1000: 1000 s
        // becomes 1,000,000 ms.
        Assert.Equal((1000_000L, 1600_000L), (stamped.StartMs, stamped.StopMs));
    }

    [Fact]
    public void Adult_categories_need_the_pin_until_unlocked()
    {
        var adult = new Category { category_id = "99", category_name = "XXX | Adult" };
        var news = new Category { category_id = "1", category_name = "Новини" };
        try
        {
            // The finally block resets the PIN because Store.Settings is static and shared with
            // the other tests. It is changed in memory only and never saved.
            Store.Settings.ParentalPin = "";
            Assert.False(AppState.NeedsPin(adult));
            Store.Settings.ParentalPin = "1234";
            Assert.True(AppState.NeedsPin(adult));
            Assert.False(AppState.NeedsPin(news));
            AppState.UnlockAdult(adult);
            Assert.False(AppState.NeedsPin(adult));
        }
        finally { Store.Settings.ParentalPin = ""; }
    }
}
