using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using NorriVik.Core;

namespace NorriVik.Views;

/// <summary>Универсален елемент за афишния грид (филм/сериал/търсене).</summary>
public class PosterItem : Notifier
{
    public string Title { get; init; } = "";
    public string Poster { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Key { get; init; } = "";

    /// <summary>
    /// Платформен рейтинг 0–10. Xtream го дава като текст — реален 7.3 или нула при непопълнен
    /// каталог. Парсира се инвариантно (и „7,3“, и „7.3“) и се фиксира към [0;10].
    /// </summary>
    public double Rating { get; init; }
    /// <summary>
    /// Anything up to 0.05, including the 0 given for unparsable or empty input, counts as no
    /// rating.
    /// </summary>
    public bool HasRating => Rating > 0.05;
    public string RatingText => Rating <= 0.05 ? ""
        : Rating.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

    public static double ParseRating(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0;
        // The comma is replaced before the invariant parse, so both "7,3" and "7.3" give 7.3.
        raw = raw.Trim().Replace(',', '.');
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v)) return 0;
        // Clamped to [0;10]: for example 12 becomes 10 and -1 becomes 0.
        return v < 0 ? 0 : (v > 10 ? 10 : v);
    }
    public object? Tag { get; init; }

    private double _progress;
    /// <summary>Запазен прогрес на гледане 0..1.</summary>
    public double Progress
    {
        get => _progress;
        set { _progress = value; Raise(); Raise("HasProgress"); }
    }
    public bool HasProgress => _progress > 0.01;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; Raise(); }
    }

    /// <summary>Ширина на карта; височината на постера е 1.45 пъти ширината.</summary>
    private double _cardW = 164;
    /// <summary>
    /// PosterH depends on the width, so it is raised together with CardW.
    /// </summary>
    public double CardW { get => _cardW; set { _cardW = value; Raise(); Raise("PosterH"); } }
    /// <summary>
    /// For the default width of 164: 164 * 1.45 = 237.8, which rounds to 238.
    /// </summary>
    public double PosterH => Math.Round(_cardW * 1.45);
}
