/*
 * Row in a program guide list, either a day header (IsHeader with Header text) or an EpgProgram P
 * whose start time and title are exposed. Refresh recomputes the live and playable flags for a
 * given time, and DayLabel builds the text for day headers.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using NorriVik.Core;
using NorriVik.Core.Epg;

namespace NorriVik.Views;

/// <summary>
/// Обвивка за ред в програмата: програма (или разделител) + дали е от настоящия миг
/// + флаг за „има запис“.
/// </summary>
public class ProgramRow : Notifier
{
    private bool _isLive;
    public EpgProgram? P { get; init; }
    public string Header { get; init; } = "";
    public bool IsHeader { get; init; }

    public string Time => P?.StartTime ?? "";
    public string Title => P?.Title ?? "";
    public string HeaderText => Header;

    public bool IsLive { get => _isLive; set { _isLive = value; Raise(); } }

    private bool _canPlay;
    public bool CanPlay { get => _canPlay; set { _canPlay = value; Raise(); } }

    public void Refresh(long nowMs, bool channelHasArchive)
    {
        // Header rows have no program, so their flags stay false.
        if (P == null) return;
        IsLive = P.IsLive(nowMs);
        // Playable only on archive channels and only once the program has started; a program that
        // begins later is never playable, even with archive.
        CanPlay = channelHasArchive && P.StartMs <= nowMs;
    }

    public static string DayLabel(DateTime d)
    {
        var today = DateTime.Today;
        if (d.Date == today) return "Днес";
        if (d.Date == today.AddDays(1)) return "Утре";
        if (d.Date == today.AddDays(-1)) return "Вчера";
        // Days other than yesterday, today and tomorrow use the current culture's weekday and
        // month names.
        return d.ToString("dddd, d MMMM");
    }
}
