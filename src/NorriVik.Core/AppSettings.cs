namespace NorriVik.Core;

/// <summary>The user's settings (Store.Settings); defaults are the first choices of the settings view.</summary>
public class AppSettings
{
    public string Decoder { get; set; } = "auto";
    public int NetworkCachingMs { get; set; } = 1500;
    public string SubtitleLanguage { get; set; } = "";
    public string Accent { get; set; } = "#26C6DA";
    public int Volume { get; set; } = 100;
    public bool AutoUpdate { get; set; } = true;
    public long LastUpdateCheckMs { get; set; }
    public long EpgUpdatedMs { get; set; }
    public bool StartLastChannel { get; set; }
    public bool StartWithWindows { get; set; }
    public bool StartOnWake { get; set; }
    public string ParentalPin { get; set; } = "";
    public int LastChannelId { get; set; }
    public int LastRadioId { get; set; }
    public string LastSection { get; set; } = "";
    public string MoviesSort { get; set; } = "added";
    /// <summary>Favourite channel ids, in the order added.</summary>
    public List<int> Favorites { get; set; } = new();
    /// <summary>Resume points, newest first.</summary>
    public List<ResumeEntry> Resume { get; set; } = new();
}
