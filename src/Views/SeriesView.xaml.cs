/*
 * Browses series in three steps: a category list, a poster grid and the chosen series' episode
 * list. The first Loaded event fetches the categories. Selecting a category, behind the PIN dialog
 * when required, loads its posters. Selecting a poster fetches that series' episodes, and each
 * episode shows its saved progress. Each async reply is checked against the current category or
 * poster, so a slow reply for an older choice is dropped. _zone records which of the three lists
 * HandleKey drives, and Play hands MainWindow the whole episode queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorriVik.Core;
using NorriVik.Core.Xtream;
using NorriVik.Ui;

namespace NorriVik.Views
{
    /// <summary>"Сериали": categories, the series as posters and the selected series' episodes.</summary>
    public partial class SeriesView : UserControl, IRefreshable, IKeyNav
    {
        // Three zones: 0 = category list, 1 = poster grid, 2 = episode list.
        private int _zone = 1;
        /// <summary>
        /// The category most recently asked for. LoadSeriesAsync sets it before awaiting and
        /// compares it afterwards, so the latest request wins.
        /// </summary>
        private Category? _category;
        private SeriesItem? _series;
        private List<Episode> _episodes = new List<Episode>();   // of _series, in season and episode order
        private bool _loaded;

        public SeriesView()
        {
            InitializeComponent();
            Posters.SelectionChanged += OnSelected;
            Posters.ItemActivated += _ => FocusEpisodes();
            Loaded += async (_, __) =>
            {
                // Loaded fires each time the control enters the visual tree, so the flag keeps the
                // category fetch to the first time.
                if (!_loaded) { _loaded = true; await LoadCategoriesAsync(); }
            };
        }

        /// <summary>Back from playback: the episodes show their new progress.</summary>
        public void OnShown()
        {
            // Rebuilding re-reads each episode's resume progress from Store and keeps the selected
            // row.
            ShowEpisodes();
            Focus();
        }

        private async Task LoadCategoriesAsync()
        {
            try
            {
                // The categories are cached in AppState and fetched only while that cache is null.
                AppState.SeriesCategories ??= await AppState.Client.SeriesCategoriesAsync();

                var list = new List<Category>();
                // The empty category_id stands for all series and stays at index 0.
                list.Add(new Category { category_id = "", category_name = "Всички сериали (бавно)" });
                list.AddRange(AppState.SeriesCategories ?? new List<Category>());

                CategoryList.ItemsSource = list;
                // Setting SelectedIndex raises SelectionChanged, which starts the poster load.
                // With any real category present, index 1 is chosen, so the all-series entry is
                // not loaded by default.
                CategoryList.SelectedIndex = list.Count > 1 ? 1 : 0;   // pick the first real category
            }
            catch (Exception ex) { MainWindow.Instance!.ShowToast("Грешка: " + ex.Message, 3); }
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CategoryList.SelectedItem is not Category cat) return;
            // Under a PIN the series load only from the dialog's success callback, which also
            // unlocks the category. Until then the posters stay as they were.
            if (AppState.NeedsPin(cat))
            {
                MainWindow.Instance!.ShowPinDialog(cat.category_name ?? "",
                    () => { AppState.UnlockAdult(cat); _ = LoadSeriesAsync(cat); });
                return;
            }
            _ = LoadSeriesAsync(cat);
        }

        private async Task LoadSeriesAsync(Category cat)
        {
            _category = cat;
            CountText.Text = "зареждане…";
            try
            {
                var series = await AppState.Client.SeriesAsync(cat.category_id);
                if (_category != cat) return;                 // category changed in the meantime
                // Tag carries the SeriesItem that OnSelected reads back, and Key gives each poster
                // a "series:" prefix.
                var items = series.Select(s => new PosterItem
                {
                    Title = s.name ?? "",
                    Poster = s.cover ?? "",
                    Rating = PosterItem.ParseRating(s.rating),
                    Key = "series:" + s.series_id,
                    Tag = s
                }).ToList();
                Posters.SetItems(items);
                CountText.Text = $"{items.Count} сериала";
            }
            catch (Exception ex)
            {
                CountText.Text = "";
                MainWindow.Instance!.ShowToast("Грешка при сериалите: " + ex.Message, 3);
            }
        }

        /// <summary>
        /// Clears and redraws the episode list first, so the previous series' episodes are not
        /// shown while the fetch runs. Errors are caught here because an async void handler has no
        /// caller to take them.
        /// </summary>
        private async void OnSelected(PosterItem item)
        {
            if (item?.Tag is not SeriesItem s) return;
            _series = s;
            _episodes = new List<Episode>();
            DetailTitle.Text = s.name;
            ImageEx.SetUrl(DetailPoster, s.cover ?? "");
            ShowEpisodes();
            try
            {
                var info = await AppState.Client.SeriesInfoAsync(s.series_id);
                if (Posters.Selected != item) return;           // selection changed in the meantime
                // The episode lists of every season are flattened and sorted by season, then by
                // episode number. A null info or episodes map gives an empty list.
                _episodes = (info?.episodes?.Values.SelectMany(e => e) ?? Enumerable.Empty<Episode>())
                    .OrderBy(e => e.season).ThenBy(e => e.episode_num).ToList();
                ShowEpisodes();
            }
            catch (Exception ex) { MainWindow.Instance!.ShowToast("Грешка при епизодите: " + ex.Message, 3); }
        }

        /// <summary>
        /// For example, season 1, episode 3 and title "Pilot" give "S01E03  Pilot". Numbers are
        /// padded to two digits, and larger numbers keep all their digits.
        /// </summary>
        private static string EpisodeLabel(Episode e) => $"S{e.season:00}E{e.episode_num:00}  {e.title}";

        private void ShowEpisodes()
        {
            int selected = EpisodeList.SelectedIndex;
            var items = _episodes.Select(e => new PosterItem
            {
                Title = EpisodeLabel(e),
                Key = "episode:" + e.id,
                Tag = e,
                Progress = Store.GetResume("episode:" + e.id)?.Progress ?? 0
            }).ToList();
            EpisodeList.ItemsSource = items;
            // Keeps the old row where possible. Row 7 with 5 items becomes row 4, no selection
            // (-1) with items becomes row 0, and an empty list clears the selection.
            EpisodeList.SelectedIndex = items.Count == 0 ? -1 : Math.Clamp(selected, 0, items.Count - 1);
        }

        private void EpisodeList_DoubleClick(object sender, MouseButtonEventArgs e) => Play();
        private void BtnPlay_Click(object sender, RoutedEventArgs e) => Play();

        /// <summary>
        /// Plays the selected episode from its saved position, with the series' episodes queued
        /// so the next one follows at the end.
        /// </summary>
        private void Play()
        {
            if (EpisodeList.SelectedItem is not PosterItem item || _series is not { } s) return;
            var queue = _episodes.Select(e => new MainWindow.VodQueueItem(
                AppState.Client.SeriesUrl(e.id, e.container_extension),
                s.name + "  " + EpisodeLabel(e), s.cover ?? "", "episode:" + e.id)).ToList();
            // The selected row and the queue are both built from _episodes with the same
            // "episode:"+id key, so the lookup finds the row's entry.
            var current = queue.First(q => q.Key == item.Key);
            // An episode with no resume entry starts from 0.
            long start = Store.GetResume(item.Key)?.PositionMs ?? 0;
            // The queue is set before playback starts so that MainWindow knows the current key and
            // can follow with the next episode.
            MainWindow.Instance!.SetVodQueue(queue, item.Key);
            MainWindow.Instance.PlayVod(current.Url, current.Title, current.Poster, current.Key, start);
        }

        private void FocusEpisodes()
        {
            // With no episodes there is nothing to focus, so the zone stays unchanged.
            if (EpisodeList.Items.Count == 0) return;
            _zone = 2;
            KeyNavHelp.FocusList(EpisodeList);
        }

        // --- D-pad navigation -------------------------------------------

        public void FocusEnter()
        {
            _zone = 1;                // default to the posters
            Posters.Focus();
        }

        /// <summary>Returns false when the key was NOT handled, so it falls through
        /// to the main window and bubbles on to the main menu.</summary>
        public bool HandleKey(Key key)
        {
            // Up and Down move within the categories, and Right or Enter go to the posters. Any
            // other key returns false so that it bubbles up.
            if (_zone == 0)                       // --- category list ---
            {
                switch (key)
                {
                    case Key.Up:    KeyNavHelp.Step(CategoryList, -1); return true;
                    case Key.Down:  KeyNavHelp.Step(CategoryList, +1); return true;
                    case Key.Right: case Key.Enter:
                        _zone = 1; Posters.Focus(); return true;
                    default: return false;       // Left etc -> bubble to menu
                }
            }

            if (_zone == 2)                       // --- episode list ---
            {
                switch (key)
                {
                    case Key.Up:    KeyNavHelp.Step(EpisodeList, -1); return true;
                    case Key.Down:  KeyNavHelp.Step(EpisodeList, +1); return true;
                    case Key.Enter: Play(); return true;
                    case Key.Left: case Key.Escape: case Key.Back:
                        _zone = 1; Posters.Focus(); return true;
                    default: return false;
                }
            }

            // zone 1: Right past the row's end goes to the episodes, Left at its start
            // (or Escape/Back) to the categories; Enter opens the episodes.
            if (key == Key.Right && Posters.AtRowEnd && EpisodeList.Items.Count > 0)
            { FocusEpisodes(); return true; }

            // Escape and Back leave the posters for the categories instead of bubbling. Only from
            // the category list do Left and the remaining keys reach the main menu.
            if ((key == Key.Left && Posters.AtRowStart) || key == Key.Escape || key == Key.Back)
            { _zone = 0; KeyNavHelp.FocusList(CategoryList); return true; }

            // All other keys move within the grid, and its return value decides whether the key
            // bubbles.
            return Posters.HandleKey(key);
        }
    }
}
