namespace NorriVik.Core.Player;

/// <summary>Опция за аудио-дублаж / субтитри за меню (id от LibVLC).</summary>
public class TrackOption
{
    public int Id { get; set; }
    public string Label { get; set; } = "";
    public bool IsCurrent { get; set; }
    /// <summary>
    /// Menus that list items by ToString show Label, so Id stays hidden from the user.
    /// </summary>
    public override string ToString() => Label;
}
