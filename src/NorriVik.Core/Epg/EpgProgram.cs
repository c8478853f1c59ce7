/*
 * Builds one EPG programme from a provider entry and answers time questions about it. FromEntry
 * turns the entry's second-based timestamps into epoch milliseconds; when those are zero it falls
 * back to parsing the start/end literals as local time. It also base64-decodes the title and
 * description when they decode to readable text. The live, past, progress and duration members all
 * compare against those millisecond values. The timeshift methods instead reuse the raw start
 * literal, so the string they build stays in the provider's own clock.
 */
using System.Globalization;
using NorriVik.Core.Xtream;

namespace NorriVik.Core.Epg;

public class EpgProgram
{
    /// <summary>
    /// ParseLiteral tries these formats after cutting its input to 19 characters, which is the
    /// length of the longest one.
    /// </summary>
    private static readonly string[] LiteralFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss" };

    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public long StartMs { get; set; }
    public long StopMs { get; set; }
    public string StartRaw { get; set; } = ""; // "yyyy-MM-dd HH:mm:ss" in provider time
    public bool HasArchive { get; set; }

    /// <summary>
    /// Whole minutes, truncated: StartMs 0 and StopMs 5,430,000 give 90. Missing or reversed times
    /// give 0.
    /// </summary>
    public int DurationMinutes => StopMs <= StartMs ? 0 : (int)((StopMs - StartMs) / 60000);
    public bool IsPast(long nowMs) => StopMs <= nowMs;
    /// <summary>
    /// The interval is half-open: when nowMs equals StopMs, IsLive is false and IsPast is true.
    /// </summary>
    public bool IsLive(long nowMs) => StartMs <= nowMs && nowMs < StopMs;
    /// <summary>
    /// This is true as soon as the programme has started, including while it is still live.
    /// </summary>
    public bool IsArchivable(long nowMs) => HasArchive && StartMs <= nowMs;
    public DateTime StartLocal => DateTimeOffset.FromUnixTimeMilliseconds(StartMs).LocalDateTime;
    public DateTime StopLocal => DateTimeOffset.FromUnixTimeMilliseconds(StopMs).LocalDateTime;
    public string TimeRange => $"{StartLocal:HH:mm} - {StopLocal:HH:mm}";
    public string StartTime => StartLocal.ToString("HH:mm");
    public double Progress(long nowMs)
    {
        // Guards the division below against a zero or negative span.
        if (StopMs <= StartMs) return 0;
        // Example: start 1000, stop 3000, now 2500 gives 0.75. Values before the start or after
        // the stop are clamped to 0 and 1.
        var p = (double)(nowMs - StartMs) / (StopMs - StartMs);
        return p < 0 ? 0 : p > 1 ? 1 : p;
    }

    /// <summary>yyyy-MM-dd:HH-mm in the panel's own timezone (from the provider's start/end literals).</summary>
    public string TimeshiftStart()
    {
        DateTime d = ParseLiteral(StartRaw);
        // MinValue means StartRaw was empty or unparseable, so the machine-local start time is
        // used instead.
        if (d == DateTime.MinValue) d = StartLocal;
        return d.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Start of this programme as offered by the panel: literal base plus <paramref name="minutes"/>.</summary>
    public string TimeshiftStartPlus(int minutes)
    {
        DateTime d = ParseLiteral(StartRaw);
        if (d == DateTime.MinValue) d = StartLocal;
        return d.AddMinutes(minutes).ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture);
    }

    public static DateTime ParseLiteral(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return DateTime.MinValue;
        s = s.Trim();
        // Extra trailing text, such as fractional seconds or a zone suffix, is dropped so the
        // exact formats can still match.
        if (s.Length > 19) s = s[..19];
        return DateTime.TryParseExact(s, LiteralFormats,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
    }

    public static string MaybeBase64(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var t = s.Trim();
        // A length that isn't a multiple of 4, or an inner space, cannot be base64. The original
        // untrimmed string is returned unchanged.
        if (t.Length % 4 != 0 || t.Contains(' ')) return s;
        try
        {
            var bytes = Convert.FromBase64String(t);
            var txt = System.Text.Encoding.UTF8.GetString(bytes);
            // Control characters other than newline, carriage return and tab mean the bytes
            // weren't text, so the original is kept.
            foreach (var ch in txt)
                if (char.IsControl(ch) && ch != '\n' && ch != '\r' && ch != '\t') return s;
            return txt;
        }
        catch { return s; }
    }

    public static EpgProgram FromEntry(EpgEntry e, bool channelHasArchive)
    {
        // Provider timestamps are in seconds. Zero is treated as absent, which triggers the
        // literal fallback below.
        long start = e.start_timestamp * 1000L;
        long stop = e.stop_timestamp * 1000L;
        if (start == 0)
        {
            var d = ParseLiteral(e.start);
            // The literal is read as local time, using the local UTC offset at that moment.
            if (d != DateTime.MinValue) start = new DateTimeOffset(d, TimeZoneInfo.Local.GetUtcOffset(d)).ToUnixTimeMilliseconds();
        }
        if (stop == 0)
        {
            var d = ParseLiteral(e.end);
            if (d != DateTime.MinValue) stop = new DateTimeOffset(d, TimeZoneInfo.Local.GetUtcOffset(d)).ToUnixTimeMilliseconds();
        }
        // HasArchive is set when either the entry's own flag equals 1 or the whole channel has an
        // archive.
        return new EpgProgram
        {
            Title = MaybeBase64(e.title),
            Description = MaybeBase64(e.description),
            StartMs = start,
            StopMs = stop,
            StartRaw = string.IsNullOrEmpty(e.start) ? "" : e.start,
            HasArchive = e.has_archive == 1 || channelHasArchive
        };
    }
}
