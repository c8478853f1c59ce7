/*
 * Wraps LibVLC playback for live, VOD and archive streams. Init must run before anything else,
 * because it creates LibVlc and Player and wires their events. Each Play method sets Mode, resets
 * the live retry count and stores a closure that reopens the same source. That closure is reused
 * when a live stream ends, when the retry timer fires after a live error, and when TogglePause is
 * pressed after playback ended. Live errors are retried every 2 seconds until 30 attempts pass
 * without reaching Playing. In other modes an error goes straight to the Error event. Subtitle
 * tracks VLC picks in a non-preferred language are switched off until the user chooses one.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using LibVLCSharp.Shared;

namespace NorriVik.Core.Player;

/// <summary>
/// LibVLC playback wrapper: live, VOD and archive playback, auto-reconnect for live streams,
/// seeking, audio/subtitle track switching.
/// </summary>
public class PlayerEngine : IDisposable
{
    /// <summary>
    /// Assigned only in Init, so it is null before Init runs.
    /// </summary>
    public LibVLC LibVlc { get; private set; } = null!;
    public MediaPlayer Player { get; private set; } = null!;
    public string CurrentUrl { get; private set; } = "";
    public PlayMode Mode { get; private set; } = PlayMode.None;
    /// <summary>Start of the on-screen stream timeline: epoch ms for timeshift/archive, 0 = media-relative.</summary>
    public long StreamStartMs { get; set; }

    public event Action? Playing;
    public event Action? Buffering;
    public event Action? EndReached;
    public event Action<string>? Error;
    public event Action? TracksChanged;

    public void Init()
    {
        // Loads the native LibVLC libraries. It must run before the LibVLC instance is created
        // below.
        LibVLCSharp.Shared.Core.Initialize();
        var opts = new List<string>
        {
            "--no-video-title-show",
            "--no-osd",
            "--no-snapshot-preview",
            "--quiet",
            "--audio-time-stretch",            // preserve pitch during speed change
            "--http-reconnect",
            "--no-ts-trust-pcr",
            "--adaptive-livedelay=6000",
            "--clock-jitter=0",
            "--clock-synchro=0",
            $"--network-caching={Store.Settings.NetworkCachingMs}",
        };
        // Verbose VLC diagnostics on demand (NORRIVIK_VLCLOG=1 or a vlclog.on file in the data folder).
        bool vlcLog = Environment.GetEnvironmentVariable("NORRIVIK_VLCLOG") == "1"
                      || File.Exists(Path.Combine(Store.Dir, "vlclog.on"));
        // With --quiet gone, VLC emits the messages that the Log handler below writes to file.
        if (vlcLog)
            opts.Remove("--quiet");
        // Preferred subtitle language; an empty string passes nothing. EnforceSubtitleLanguage() below
        // additionally switches the subtitle track off when VLC selects one in another language.
        var subLang = PreferredSubtitleLanguage();
        if (!string.IsNullOrEmpty(subLang)) opts.Add("--sub-language=" + subLang);
        // "software" disables hardware decoding, "hardware" forces d3d11va, and any other value
        // lets VLC choose.
        switch (Store.Settings.Decoder)
        {
            case "software": opts.Add("--avcodec-hw=none"); break;
            case "hardware": opts.Add("--avcodec-hw=d3d11va"); break;
            default: opts.Add("--avcodec-hw=any"); break;
        }
        LibVlc = new LibVLC(opts.ToArray());
        if (vlcLog)
        {
            // Append the native LibVLC log to vlc.log in the data folder.
            string logPath = Path.Combine(Store.Dir, "vlc.log");
            // Empties the log at each Init. A failure to write is ignored so logging can't stop
            // playback.
            try { File.WriteAllText(logPath, ""); } catch { }
            // Serializes appends, because log callbacks may arrive from several native threads.
            object gate = new();
            LibVlc.Log += (_, e) =>
            {
                try { lock (gate) File.AppendAllText(logPath, $"[{e.Level}] {e.Module}: {e.Message}\n"); }
                catch { }
            };
        }
        Player = new MediaPlayer(LibVlc) { EnableHardwareDecoding = Store.Settings.Decoder != "software" };
        Player.Volume = Math.Clamp(Store.Settings.Volume, 0, 100);

        // Reaching Playing resets the retry count, so the 30-attempt cap applies to each outage
        // separately.
        Player.Playing += (_, __) => { _liveRetries = 0; Playing?.Invoke(); };
        Player.Buffering += (_, __) => Buffering?.Invoke();
        // Enforce the preferred subtitle language whenever VLC adds or selects an elementary stream.
        Player.ESAdded += (_, __) => { EnforceSubtitleLanguage(); TracksChanged?.Invoke(); };
        Player.ESSelected += (_, __) => { EnforceSubtitleLanguage(); TracksChanged?.Invoke(); };
        Player.EndReached += (_, __) => OnEnd();
        Player.EncounteredError += (_, __) => OnError();
        // The timer is one-shot. Each Start from OnError schedules exactly one RetryTick 2 seconds
        // later.
        _retryTimer.Elapsed += (_, __) => RetryTick();
    }

    /// <summary>
    /// The subtitle language VLC should prefer: the explicit setting, else the Windows UI culture.
    /// </summary>
    public static string PreferredSubtitleLanguage()
    {
        string s = Store.Settings.SubtitleLanguage;
        if (!string.IsNullOrWhiteSpace(s)) return s;
        // For example, an English UI culture yields "eng". A failure gives an empty string, which
        // disables enforcement.
        try { return CultureInfo.CurrentUICulture.ThreeLetterISOLanguageName; }
        catch { return ""; }
    }

    private Media BuildMedia(string url, bool live, long startMs = 0)
    {
        // The Uri constructor throws on a relative or malformed URL, and that exception reaches
        // the Play caller.
        var media = new Media(LibVlc, new Uri(url));
        media.AddOption($":network-caching={Store.Settings.NetworkCachingMs}");
        if (live)
        {
            media.AddOption($":live-caching={Store.Settings.NetworkCachingMs}");
            media.AddOption(":clock-jitter=0");
        }
        else
        {
            media.AddOption($":file-caching={Store.Settings.NetworkCachingMs}");
            // start-time is in whole seconds, so 90,500 ms starts at 90 s.
            if (startMs > 0) media.AddOption($":start-time={startMs / 1000}");
        }
        media.AddOption(":http-reconnect");
        media.AddOption(":no-ts-trust-pcr");
        if (Store.Settings.Decoder == "software") media.AddOption(":avcodec-hw=none");
        return media;
    }

    private string? _liveFormat = "ts";
    private int _liveRetries;
    private readonly System.Timers.Timer _retryTimer = new(2000) { AutoReset = false };
    /// <summary>
    /// Set by each Play method and cleared by Stop, so pending retries and end handlers do nothing
    /// after Stop.
    /// </summary>
    private Action? _reopenSameSource;
    /// <summary>
    /// Reset for every new media, so automatic language enforcement applies again until the user
    /// picks a subtitle.
    /// </summary>
    private bool _subtitleChosenByUser;

    private void PlayInternal(string url, bool live, long startMs = 0)
    {
        CurrentUrl = url;
        _subtitleChosenByUser = false;
        using var media = BuildMedia(url, live, startMs);
        Player.Play(media);
    }

    public void PlayLive(string url, string format, bool resetFallback = true)
    {
        Mode = PlayMode.Live;
        StreamStartMs = 0;
        _liveFormat = format;
        _liveRetries = 0;
        // Live reopens always go back to the live edge; no position is kept.
        _reopenSameSource = () => PlayInternal(url, true, 0);
        PlayInternal(url, true);
    }

    /// <summary>Plays a VOD (movie / series episode) file, optionally starting at a resume position.</summary>
    public void PlayVod(string url, long startMs = 0)
    {
        Mode = PlayMode.Vod;
        StreamStartMs = 0;
        _liveRetries = 0;
        // The reopen restarts at the original resume position, not where playback reached.
        _reopenSameSource = () => PlayInternal(url, false, startMs);
        PlayInternal(url, false, startMs);
    }

    public void PlayArchive(string url, long streamStartMs)
    {
        Mode = PlayMode.Archive;
        StreamStartMs = streamStartMs; // archive streams render from the programme's own clock
        _liveRetries = 0;
        _reopenSameSource = () => PlayInternal(url, false, 0);
        PlayInternal(url, false);
    }

    public void Stop()
    {
        Mode = PlayMode.None;
        // Clearing the closure and stopping the timer means an in-flight OnEnd or RetryTick finds
        // nothing to invoke.
        _reopenSameSource = null;
        _retryTimer.Stop();
        try { Player?.Stop(); } catch { }
    }

    /// <summary>
    /// Toggles pause. When playback has already ended, reopens the stream that was originally opened.
    /// </summary>
    public void TogglePause()
    {
        if (Player == null) return;
        // An ended player can't be resumed by Pause, so the stream is reopened instead.
        if (Player.State == VLCState.Ended && _reopenSameSource != null)
        {
            _reopenSameSource();
            return;
        }
        // Player.Pause() toggles pause in libVLC.
        Player.Pause();
    }

    public bool IsPlaying => Player != null && Player.IsPlaying;
    public bool IsSeekable => Player != null && Player.IsSeekable;
    /// <summary>Current position within the media itself, in milliseconds.</summary>
    public long Time => Player?.Time ?? 0;
    /// <summary>Total media duration in milliseconds, or 0 for an unseekable live stream.</summary>
    public long Length => Player?.Length ?? 0;

    public void SeekBy(long deltaMs)
    {
        if (Player == null || !Player.IsSeekable) return;
        // Example: length 60,000, time 58,000, delta +10,000 gives 68,000, which is capped to
        // 59,000. A negative target becomes 0.
        long target = Player.Time + deltaMs;
        if (target < 0) target = 0;
        long len = Player.Length;
        if (len > 0 && target > len - 1000) target = len - 1000;
        Player.Time = target;
    }

    public void SeekTo(long ms)
    {
        if (Player == null || !Player.IsSeekable) return;
        // Unlike SeekBy, there is no upper bound against Length here.
        Player.Time = Math.Max(0, ms);
    }

    public int Volume
    {
        get => Player?.Volume ?? 100;
        set
        {
            if (Player == null) return;
            int v = Math.Clamp(value, 0, 100);
            Player.Volume = v;
            // The clamped volume is also saved to settings, and Init reapplies it on the next
            // start.
            Store.Settings.Volume = v;
        }
    }

    public bool Mute
    {
        get => Player?.Mute ?? false;
        set { if (Player != null) Player.Mute = value; }
    }

    public List<TrackOption> SubtitleTracks()
    {
        var list = new List<TrackOption>();
        if (Player == null) return list;
        try
        {
            // A track with id -1 is VLC's "disabled" entry, and it is listed with its own label.
            int current = Player.Spu;
            foreach (var t in Player.SpuDescription)
                list.Add(new TrackOption { Id = t.Id, Label = t.Id == -1 ? "Изключени" : t.Name ?? "Субтитри", IsCurrent = t.Id == current });
        }
        catch { }
        return list;
    }

    public List<TrackOption> AudioTracks()
    {
        var list = new List<TrackOption>();
        if (Player == null) return list;
        try
        {
            int current = Player.AudioTrack;
            foreach (var t in Player.AudioTrackDescription)
                list.Add(new TrackOption { Id = t.Id, Label = t.Id == -1 ? "Изключено" : t.Name ?? "Аудио", IsCurrent = t.Id == current });
        }
        catch { }
        return list;
    }

    public void SetSubtitle(int id)
    {
        // The flag stays set until the next PlayInternal, so EnforceSubtitleLanguage leaves the
        // choice alone.
        _subtitleChosenByUser = true; // the user picked it (or "Изключени"); don't auto-undo
        try { Player.SetSpu(id); } catch { }
    }

    private void EnforceSubtitleLanguage()
    {
        if (Player == null || _subtitleChosenByUser) return;
        string want = PreferredSubtitleLanguage();
        if (string.IsNullOrWhiteSpace(want)) return;
        try
        {
            int spu = Player.Spu;
            // Spu -1 means no subtitle is shown, so there is nothing to enforce.
            if (spu == -1) return; // already off
            var tracks = Player.Media?.Tracks;
            if (tracks == null) return;
            foreach (var t in tracks)
            {
                // Only the text track whose id equals the current Spu is checked. If its language
                // doesn't match, subtitles are switched off. If no such track exists, nothing
                // changes.
                if (t.TrackType != TrackType.Text || t.Id != spu) continue;
                if (!LanguageMatches(t.Language, want)) Player.SetSpu(-1);
                return;
            }
        }
        catch { }
    }

    private static bool LanguageMatches(string? trackLang, string want)
    {
        // An untagged track never matches, so EnforceSubtitleLanguage switches it off.
        if (string.IsNullOrWhiteSpace(trackLang) || string.IsNullOrWhiteSpace(want)) return false;
        string t = trackLang.Trim().ToLowerInvariant();
        string w = want.Trim().ToLowerInvariant();
        // The prefix test works both ways, so "en" matches "eng" and "english".
        if (t.StartsWith(w, StringComparison.Ordinal) || w.StartsWith(t, StringComparison.Ordinal)) return true;
        try
        {
            // Resolves the wanted code through the neutral cultures. For example, want "bul" finds
            // the culture with two-letter code "bg", so a track tagged "bg" matches.
            var c = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                .FirstOrDefault(c => string.Equals(c.ThreeLetterISOLanguageName, w, StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(c.TwoLetterISOLanguageName, w, StringComparison.OrdinalIgnoreCase));
            if (c != null)
                return t.StartsWith(c.TwoLetterISOLanguageName, StringComparison.Ordinal)
                       || t.StartsWith(c.ThreeLetterISOLanguageName, StringComparison.Ordinal)
                       || t.StartsWith(c.EnglishName.ToLowerInvariant(), StringComparison.Ordinal);
        }
        catch { }
        return false;
    }

    public void SetAudio(int id)
    {
        try { Player.SetAudioTrack(id); } catch { }
    }

    private void OnEnd()
    {
        // Mode is read now, because it may change before the background task runs.
        var mode = Mode;
        // The reaction runs on the thread pool rather than inside the LibVLC event callback.
        Task.Run(() =>
        {
            if (mode == PlayMode.Live)
            {
                // A live stream ended; reopen it.
                Thread.Sleep(800);
                // An ended live stream is reopened after 0.8 s. This path does not count toward
                // the retry cap.
                _reopenSameSource?.Invoke();
            }
            else
            {
                EndReached?.Invoke();
            }
        });
    }

    private void OnError()
    {
        if (Mode == PlayMode.Live)
        {
            // Auto-reconnect live streams transparently. Fixed wait, no backoff.
            if (_liveRetries < 30)
            {
                _liveRetries++;
                _retryTimer.Start();
            }
            else Error?.Invoke("Няма връзка със стрийминг сървъра");
        }
        else Error?.Invoke("Възпроизвеждането се провали");
    }

    /// <summary>
    /// The closure is read when the task runs, so a Stop in between makes this a no-op.
    /// </summary>
    private void RetryTick() => Task.Run(() => _reopenSameSource?.Invoke());

    public void Dispose()
    {
        // The timer is disposed first so no retry fires onto a disposed player, then the player
        // before the LibVLC instance it came from.
        try { _retryTimer.Dispose(); } catch { }
        try { Player?.Dispose(); } catch { }
        try { LibVlc?.Dispose(); } catch { }
    }
}
