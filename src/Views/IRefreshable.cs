namespace NorriVik.Views;

/// <summary>A section that refreshes each time MainWindow shows it.</summary>
public interface IRefreshable
{
    /// <summary>
    /// Called on every show, not once, so it must be safe to repeat.
    /// </summary>
    void OnShown();
}
