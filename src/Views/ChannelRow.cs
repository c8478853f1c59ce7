/*
 * Wraps a LiveStream as a list row, exposing its number, name, logo and archive flag, a favorite
 * flag read from Store when the row is built, and now/next guide text with a 0..1 progress value.
 * ApplyEpg picks the current and next program from a guide list for a given time in milliseconds
 * and keeps that list. RefreshProgress can then advance only the progress bar, re-running ApplyEpg
 * when the current program changes. Every setter raises PropertyChanged through Notifier so bound
 * views update.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using NorriVik.Core;
using NorriVik.Core.Epg;
using NorriVik.Core.Xtream;

namespace NorriVik.Views;

/// <summary>
/// Обвивка за ред канал: данни от API + „сега/следва“ от EPG с прогрес-лента и
/// флаг за любим канал.
/// </summary>
public class ChannelRow : Notifier
{
    public ChannelRow(LiveStream ch)
    {
        Ch = ch;
        // The favorite state is read only here; later changes in Store reach this row only if
        // IsFav is set.
        _isFav = Store.IsFavorite(ch.stream_id);
    }

    public LiveStream Ch { get; }
    public int Num => Ch.num;
    public string Name => Ch.name;
    public string Logo => Ch.stream_icon;
    public bool HasArchive => Ch.tv_archive == 1;
    /// <summary>
    /// A zero or negative number shows as empty text rather than "0".
    /// </summary>
    public string NumText => Ch.num > 0 ? Ch.num.ToString() : "";

    private bool _isFav;
    public bool IsFav
    {
        get => _isFav;
        // FavGlyph is derived from _isFav, so its change is raised too or its binding would keep
        // the old glyph; this setter does not write anything back to Store.
        set { _isFav = value; Raise(); Raise("FavGlyph"); }
    }
    public string FavGlyph => _isFav ? "\uE735" : "\uE734";

    // Попълва се при поискване, не при всеки списък
    private string _nowTitle = "";
    private string _nowTime = "";
    private string _nextTitle = "";
    private double _progress; // 0..1
    private List<EpgProgram>? _epg; // за обновяване на прогреса

    public string NowTitle
    {
        get => _nowTitle;
        set { _nowTitle = value; Raise(); }
    }
    public string NowTime
    {
        get => _nowTime;
        set { _nowTime = value; Raise(); }
    }
    public double Progress
    {
        get => _progress;
        set { _progress = value; Raise(); }
    }
    public void ApplyEpg(List<EpgProgram> list, long nowMs)
    {
        _epg = list;
        var (now, next) = EpgStore.PickNowNext(list, nowMs);
        NowTitle = now?.Title ?? "";
        NowTime = now != null ? now.TimeRange : "";
        // With no current program, progress falls back to 0.
        Progress = now?.Progress(nowMs) ?? 0;
        NextTitle = next != null ? "Следва: " + next.Title : "";
    }

    /// <summary>Обновява прогреса без повторно пренареждане; при смяна на предаването прилага EPG наново.</summary>
    public void RefreshProgress(long nowMs)
    {
        // Does nothing until ApplyEpg has supplied a non-empty list.
        if (_epg == null || _epg.Count == 0) return;
        var (now, _) = EpgStore.PickNowNext(_epg, nowMs);
        // In a gap between programs the bar is reset, but the title texts are left as they were.
        if (now == null) { Progress = 0; return; }
        // A different title means the current program has changed, so the full apply updates
        // title, time range and next text together.
        if (now.Title != NowTitle) { ApplyEpg(_epg, nowMs); return; }
        Progress = now.Progress(nowMs);
    }
    public string NextTitle
    {
        get => _nextTitle;
        set { _nextTitle = value; Raise(); }
    }
}
