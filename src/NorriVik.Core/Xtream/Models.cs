/*
 * Plain data classes that JSON deserialisation fills from the panel's player API answers. Property
 * names are the JSON keys themselves; only AuthResponse maps user_info and server_info onto
 * PascalCase properties through JsonPropertyName. The numeric ids are what XtreamClient and
 * EpgStore use to build URLs and cache keys.
 */
using System.Text.Json.Serialization;

namespace NorriVik.Core.Xtream;

// Answers of the panel's player API, with the panel's own field names.

public class Category
{
    public string? category_id { get; set; }
    public string? category_name { get; set; }
}

public class LiveStream
{
    public int num { get; set; }
    public string? name { get; set; }
    /// <summary>
    /// Key of EpgStore's memory and disk cache ({id}.json), and the id passed to EpgAsync.
    /// </summary>
    public int stream_id { get; set; }
    public string? stream_icon { get; set; }
    public string? category_id { get; set; }
    /// <summary>
    /// EpgStore passes tv_archive == 1 to EpgProgram.FromEntry, so only the value 1 marks a
    /// channel's programmes as archived.
    /// </summary>
    public int tv_archive { get; set; }
    /// <summary>Set by the radio section for stations of a radio category.</summary>
    public bool IsRadio { get; set; }
}

public class VodStream
{
    public int stream_id { get; set; }
    public string? name { get; set; }
    public string? stream_icon { get; set; }
    public string? rating { get; set; }
    public string? added { get; set; }
    public string? category_id { get; set; }
    /// <summary>
    /// The extension the caller passes to MovieUrl; it is interpolated there as given.
    /// </summary>
    public string? container_extension { get; set; }
}

public class SeriesItem
{
    public int series_id { get; set; }
    public string? name { get; set; }
    public string? cover { get; set; }
    public string? rating { get; set; }
}

public class VodInfo
{
    public VodInfoBlock? info { get; set; }
}

public class VodInfoBlock
{
    public string? releasedate { get; set; }
    public string? genre { get; set; }
    public string? duration { get; set; }
    public string? rating { get; set; }
    public string? plot { get; set; }
    public string? movie_image { get; set; }
}

public class SeriesInfo
{
    /// <summary>Episodes keyed by season number.</summary>
    public Dictionary<string, List<Episode>>? episodes { get; set; }
}

public class Episode
{
    public int id { get; set; }
    public int episode_num { get; set; }
    public string? title { get; set; }
    public string? container_extension { get; set; }
    public int season { get; set; }
}

public class EpgTable
{
    /// <summary>
    /// When this field or the whole answer is null, EpgAsync returns an empty list.
    /// </summary>
    public List<EpgEntry>? epg_listings { get; set; }
}

public class EpgEntry
{
    public string? title { get; set; }
    public string? description { get; set; }
    public string? start { get; set; }
    public string? end { get; set; }
    public long start_timestamp { get; set; }
    public long stop_timestamp { get; set; }
    public int has_archive { get; set; }
}

public class AuthResponse
{
    [JsonPropertyName("user_info")] public UserInfo? UserInfo { get; set; }
    [JsonPropertyName("server_info")] public ServerInfo? ServerInfo { get; set; }
}

public class UserInfo
{
    /// <summary>
    /// A 200 answer arrives even for wrong credentials, so success must be judged by this value and
    /// not by an exception.
    /// </summary>
    public int auth { get; set; }
    public string? status { get; set; }
    public string? exp_date { get; set; }
    public string? username { get; set; }
    /// <summary>
    /// Connection counts arrive as strings and are kept unparsed.
    /// </summary>
    public string? active_cons { get; set; }
    public string? max_connections { get; set; }
}

public class ServerInfo
{
    public long timestamp_now { get; set; }
    public string? time_now { get; set; }
    public string? timezone { get; set; }
}
