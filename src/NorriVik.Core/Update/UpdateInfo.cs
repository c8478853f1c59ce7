namespace NorriVik.Core.Update;

/// <summary>The version document of the update site.</summary>
public class UpdateInfo
{
    /// <summary>
    /// Property names as they appear in the document's JSON.
    /// </summary>
    public string? version { get; set; }
    public string? url { get; set; }
    public string? sha256 { get; set; }
    public long size { get; set; }
    public string? changelog { get; set; }
}
