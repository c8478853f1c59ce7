using NorriVik.Core.Xtream;

namespace NorriVik.Core.Epg;

/// <summary>Programme guide per channel, kept in memory and on disk (Store.Dir/epg) and fetched from the panel.</summary>
public class EpgStore
{
    private const long RefreshAgeMs = 6 * 3600_000L;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, List<EpgProgram>> _mem = new();

    private static string DiskDir => Path.Combine(Store.Dir, "epg");
    private static string DiskPath(int streamId) => Path.Combine(DiskDir, streamId + ".json");

    /// <summary>The channel's programmes: the kept copy while it still reaches past now, else fetched.</summary>
    public async Task<List<EpgProgram>> GetAsync(XtreamClient client, LiveStream channel, CancellationToken ct = default)
    {
        var kept = GetLocal(channel);
        if (kept != null && kept.Count > 0 && kept[^1].StopMs > AppState.NowMs()) return kept;
        return await FetchAsync(client, channel, ct).ConfigureAwait(false);
    }

    /// <summary>Memory, else the disk copy, else null; never the network.</summary>
    public List<EpgProgram>? GetLocal(LiveStream channel)
    {
        if (_mem.TryGetValue(channel.stream_id, out var list)) return list;
        try
        {
            var path = DiskPath(channel.stream_id);
            if (!File.Exists(path)) return null;
            list = Json.Parse<List<EpgProgram>>(File.ReadAllText(path));
        }
        catch { return null; }
        if (list != null) _mem[channel.stream_id] = list;
        return list;
    }

    /// <summary>Fetches and stores every channel's EPG, unless a refresh younger than 6 hours is kept (and not forced).</summary>
    public async Task RefreshAsync(XtreamClient client, IEnumerable<LiveStream> channels, bool force)
    {
        if (!force && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Store.Settings.EpgUpdatedMs < RefreshAgeMs) return;
        await Parallel.ForEachAsync(channels, new ParallelOptions { MaxDegreeOfParallelism = 4 }, async (ch, ct) =>
        {
            try { await FetchAsync(client, ch, ct).ConfigureAwait(false); }
            catch { } // a failing channel is skipped
        }).ConfigureAwait(false);
        Store.Settings.EpgUpdatedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Store.SaveSettings();
    }

    public void ClearMemory() => _mem.Clear();

    /// <summary>The programme on air at <paramref name="nowMs"/> and the one after it.</summary>
    public static (EpgProgram? Now, EpgProgram? Next) PickNowNext(List<EpgProgram> list, long nowMs)
    {
        var now = list.FirstOrDefault(p => p.IsLive(nowMs));
        long after = now?.StopMs ?? nowMs;
        var next = list.FirstOrDefault(p => p != now && p.StartMs >= after);
        return (now, next);
    }

    private async Task<List<EpgProgram>> FetchAsync(XtreamClient client, LiveStream ch, CancellationToken ct)
    {
        var entries = await client.EpgAsync(ch.stream_id, ct).ConfigureAwait(false);
        var list = entries.Select(e => EpgProgram.FromEntry(e, ch.tv_archive == 1)).OrderBy(p => p.StartMs).ToList();
        _mem[ch.stream_id] = list;
        try
        {
            Directory.CreateDirectory(DiskDir);
            File.WriteAllText(DiskPath(ch.stream_id), Json.Write(list));
        }
        catch { }
        return list;
    }
}
