/*
 * Search page with three modes chosen by chips: channels, movies and series. Typing restarts a 300
 * ms timer, and its tick (or a chip change) calls RunSearchAsync. Each run takes a new number from
 * _searchRun, and a run whose awaits finish after a newer run has started drops its results.
 * Channels are filtered from AppState.AllLiveAsync with cached guide data applied. Movie and
 * series catalogs are fetched once into static fields shared by all instances and filtered by
 * name. Activating a movie poster plays it from its saved position; a series only shows a hint.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NorriVik.Core;
using NorriVik.Core.Epg;
using NorriVik.Core.Xtream;

namespace NorriVik.Views;

/// <summary>
/// Търсене: по канали (списък с „сега свири“) и по филми/сериали (постер-грид).
/// Дебаунсва стартирането, за да не търси при всеки натиснат клавиш.
/// </summary>
public partial class SearchView : UserControl, IRefreshable
{
    /// <summary>
    /// Static, so after the first fetch the catalogs are kept for the process lifetime and this
    /// code never refetches them.
    /// </summary>
    private static List<VodStream>? _allMovies;
    private static List<SeriesItem>? _allSeries;
    private readonly System.Windows.Threading.DispatcherTimer _debounce = new()
        { Interval = TimeSpan.FromMilliseconds(300) };
    private string _mode = "channels"; // channels | movies | series
    private int _searchRun;                // последното пуснато търсене

    public SearchView()
    {
        InitializeComponent();
        // Stopping in the tick makes the timer fire once per burst; the discarded task cannot
        // fault unseen because RunSearchAsync catches its own errors.
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = RunSearchAsync(); };
        Posters.ItemActivated += PlayPoster;
        KeyDown += (_, e) =>
        {
            // Enter plays the selected channel only while the channel list is visible, not the
            // poster grid.
            if (e.Key == System.Windows.Input.Key.Enter && ChannelResults.IsVisible) PlayChannel();
        };
    }

    public void OnShown()
    {
        // Queued at Input priority instead of run at once, so the focus calls happen after the
        // work of showing the view has been processed.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            SearchBox.Focus();
            System.Windows.Input.Keyboard.Focus(SearchBox);
            // Puts the caret after any previous query so typing continues it.
            SearchBox.CaretIndex = SearchBox.Text?.Length ?? 0;
        }));
    }

    private void Chip_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still building the chips, before the other
        // named elements exist.
        if (!IsInitialized) return;
        if (sender is not ToggleButton tb) return;
        // Keeps exactly one chip checked; unchecking the others raises Unchecked, not Checked, so
        // this handler does not re-enter.
        ChipChannels.IsChecked = tb == ChipChannels;
        ChipMovies.IsChecked = tb == ChipMovies;
        ChipSeries.IsChecked = tb == ChipSeries;
        _mode = tb == ChipMovies ? "movies" : tb == ChipSeries ? "series" : "channels";
        ChannelResults.Visibility = _mode == "channels" ? Visibility.Visible : Visibility.Collapsed;
        Posters.Visibility = _mode == "channels" ? Visibility.Collapsed : Visibility.Visible;
        // A mode change searches at once, without waiting for the timer.
        _ = RunSearchAsync();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Restarting the timer delays the search to 300 ms after the last keystroke, e.g. letters
        // typed 100 ms apart give one search after the final letter.
        _debounce.Stop();
        _debounce.Start();
    }

    private async Task RunSearchAsync()
    {
        var query = (SearchBox.Text ?? "").Trim();
        // The counter moves on even for short queries, so an older run still waiting cannot fill
        // the lists after they are cleared below.
        int run = ++_searchRun;
        // Fewer than two characters clears every result list and the count.
        if (query.Length < 2)
        {
            ChannelResults.ItemsSource = null;
            Posters.SetItems(new List<PosterItem>());
            CountText.Text = "";
            return;
        }

        try
        {
            switch (_mode)
            {
                case "channels":
                {
                    // Case-insensitive substring match in the current culture, capped at 400
                    // channels.
                    var list = (await AppState.AllLiveAsync())
                        .Where(c => (c.name ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase))
                        .Take(400).ToList();
                    if (run != _searchRun) return;
                    var rows = list.Select(c => new ChannelRow(c)).ToList();
                    // Само кеширан EPG (без HTTP заявка на ред при набиране на буква)
                    var nowMs = AppState.NowMs();
                    foreach (var r in rows)
                        if (AppState.Epg.GetLocal(r.Ch) is { } ep) r.ApplyEpg(ep, nowMs);
                    ChannelResults.ItemsSource = rows;
                    // Channel switching during playback then moves within these search results.
                    MainWindow.Instance.SetPlaybackList(list, AppState.CurrentChannel);
                    CountText.Text = $"{rows.Count} канала";
                    break;
                }
                case "movies":
                {
                    CountText.Text = "търсене…";
                    // A null catalog is stored as an empty list, so it is not fetched again; the
                    // cache is filled even if this run turns stale.
                    _allMovies ??= await AppState.Client.VodStreamsAsync() ?? new List<VodStream>();
                    if (run != _searchRun) return;
                    var res = _allMovies.Where(m => (m.name ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase))
                                .Take(500)
                                .Select(m => new PosterItem
                                {
                                    Title = m.name,
                                    Poster = m.stream_icon,
                                    Rating = PosterItem.ParseRating(m.rating),
                                    Key = "movie:" + m.stream_id,
                                    Tag = m,
                                }).ToList();
                    // At most 500 posters; the "movie:" + id key is also the lookup key for the
                    // saved resume position.
                    Posters.SetItems(res);
                    CountText.Text = $"{res.Count} филма";
                    break;
                }
                // Covers the "series" mode.
                default:
                {
                    CountText.Text = "търсене…";
                    _allSeries ??= await AppState.Client.SeriesAsync() ?? new List<SeriesItem>();
                    if (run != _searchRun) return;
                    var res = _allSeries.Where(s => (s.name ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase))
                                .Take(500)
                                .Select(s => new PosterItem
                                {
                                    Title = s.name,
                                    Poster = s.cover,
                                    Rating = PosterItem.ParseRating(s.rating),
                                    Key = "series:" + s.series_id,
                                    Tag = s,
                                }).ToList();
                    Posters.SetItems(res);
                    CountText.Text = $"{res.Count} сериала";
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.Instance.ShowToast("Грешка при търсенето: " + ex.Message, 3);
        }
    }

    private void ChannelResults_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => PlayChannel();

    private void PlayChannel()
    {
        if (ChannelResults.SelectedItem is not ChannelRow row) return;
        MainWindow.Instance.PlayLive(row.Ch, goFullscreen: true);
    }

    private void PlayPoster(PosterItem item)
    {
        if (item == null) return;
        if (item.Tag is VodStream vs)
        {
            var url = AppState.Client.MovieUrl(vs.stream_id, vs.container_extension);
            // With no saved entry for the key, playback starts at position 0.
            var resume = Store.GetResume(item.Key);
            MainWindow.Instance.PlayVod(url, vs.name, vs.stream_icon, item.Key, resume?.PositionMs ?? 0);
        }
        else if (item.Tag is SeriesItem)
        {
            // Сериалите се отварят от секцията „Сериали“ — тук само се показва подсказка.
            MainWindow.Instance.ShowToast("Отвори сериала от секция „Сериали“ за избор на епизод", 3);
        }
    }
}
