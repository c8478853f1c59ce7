/*
 * Plays live, movie and archive URLs from the panel through the shared AppState.Engine, which the
 * static field initialises once for all tests. Watch attaches counters for the Playing, EndReached
 * and Error events, then starts playback. It polls every 100 ms for at most 300 rounds (30 s)
 * until the condition holds, then returns a copy of the counts. Its finally detaches the handlers
 * and stops the engine, so the next test starts from a stopped engine with no handlers left over.
 */
using NorriVik.Core.Player;

namespace NorriVik.Core.Tests;

public class PlayerTests
{
    static readonly PlayerEngine Engine = Started();

    static PlayerEngine Started()
    {
        AppState.Engine.Init();
        return AppState.Engine;
    }

    /// <summary>Plays with the engine's events counted, then stops.</summary>
    static async Task<Dictionary<string, int>> Watch(Action play, Func<Dictionary<string, int>, bool> until)
    {
        var seen = new Dictionary<string, int> { ["playing"] = 0, ["end"] = 0, ["error"] = 0 };
        // Event handlers write the counts while the polling loop reads them, so both sides lock
        // the dictionary.
        void Count(string e) { lock (seen) seen[e]++; }
        Action onPlaying = () => Count("playing"), onEnd = () => Count("end");
        Action<string> onError = _ => Count("error");
        Engine.Playing += onPlaying;
        Engine.EndReached += onEnd;
        Engine.Error += onError;
        try
        {
            play();
            for (int i = 0; i < 300; i++)
            {
                lock (seen) if (until(seen)) break;
                await Task.Delay(100);
            }
            // The copy is taken under the lock, so events that arrive during Stop cannot change
            // the result.
            lock (seen) return new Dictionary<string, int>(seen);
        }
        finally
        {
            Engine.Playing -= onPlaying;
            Engine.EndReached -= onEnd;
            Engine.Error -= onError;
            Engine.Stop();
        }
    }

    [Fact]
    public async Task Live_plays_and_is_reopened_when_the_stream_ends()
    {
        Panel.SignIn();
        // Live counts as reopened when Playing fires at least twice with no EndReached passed on.
        var seen = await Watch(() => Engine.PlayLive(AppState.Client.LiveUrl(101, "ts"), "ts"), s => s["playing"] >= 2);
        Assert.True(seen["playing"] >= 2);
        Assert.Equal(0, seen["end"]);
    }

    [Fact]
    public async Task Movie_plays_from_a_start_position_to_its_end()
    {
        Panel.SignIn();
        // A movie started at position 1000 must play once, end once and raise no error.
        var seen = await Watch(() => Engine.PlayVod(AppState.Client.MovieUrl(201, "mkv"), 1000), s => s["end"] > 0);
        Assert.Equal((1, 1, 0), (seen["playing"], seen["end"], seen["error"]));
    }

    [Fact]
    public async Task Archive_plays_from_a_timeshift_url()
    {
        Panel.SignIn();
        AppState.SyncServerTime(await AppState.Client.AuthenticateAsync());
        long start = AppState.NowMs() - 3600_000L;
        // Rounds the start down to a whole minute; for example, 3,725,500 becomes 3,720,000.
        start -= start % 60000;
        var url = AppState.Client.TimeshiftUrl(101, ArchiveTime.Literal(start), 60, "m3u8");
        var seen = await Watch(() => Engine.PlayArchive(url, start), s => s["playing"] > 0 || s["error"] > 0);
        Assert.Equal((1, 0), (seen["playing"], seen["error"]));
    }

    [Fact]
    public async Task A_missing_movie_reports_an_error()
    {
        Panel.SignIn();
        // Id 999 is not served, so the engine reports exactly one error and never plays.
        var seen = await Watch(() => Engine.PlayVod(AppState.Client.MovieUrl(999, "mkv")), s => s["error"] > 0 || s["playing"] > 0);
        Assert.Equal((1, 0), (seen["error"], seen["playing"]));
    }
}
