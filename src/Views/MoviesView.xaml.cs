/*
 * Shows VOD movies as a poster grid beside a category column, with a search box, a sort toggle and
 * a detail panel for the selected title. Categories load on the first Loaded. Picking a category,
 * after a PIN for protected ones, fetches its streams into _raw. Apply then filters and sorts them
 * and hands PosterItems to the grid. Grid selection drives OnSelected, which fills the details
 * asynchronously, and activation or the buttons call Play. Key handling switches between the
 * category zone and the grid zone, and keys the view does not use are returned unhandled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorriVik.Core;
using NorriVik.Core.Xtream;
using NorriVik.Ui;

namespace NorriVik.Views
{
    public partial class MoviesView : UserControl, IRefreshable, IKeyNav
    {
        // --- D-pad navigation -------------------------------------------
        // Two zones: 0 = category list (left), 1 = poster grid (right).
        private int _zone = 1;

        /// <summary>
        /// Entering the view always resets to the grid zone, whatever zone was active before.
        /// </summary>
        public void FocusEnter()
        {
            _zone = 1;                // default to the posters
            Posters.Focus();
        }

        /// <summary>Returns false when the key was NOT handled, so it falls through
        /// to the main window and bubbles on to the main menu.</summary>
        public bool HandleKey(Key key)
        {
            // While the search box has focus, every key is left to the text box so arrows and
            // Backspace edit the query.
            if (Keyboard.FocusedElement is TextBox) return false;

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

            // zone 1: arrow Left crosses into the category column once the
            // selection sits at the start of its row; Escape/Back do the same.
            if (key == Key.Left && Posters.AtRowStart)
            { _zone = 0; KeyNavHelp.FocusList(CategoryList); return true; }

            // Unlike Left, which needs AtRowStart, Escape and Back jump to the categories from any
            // cell.
            if (key == Key.Escape || key == Key.Back)
            { _zone = 0; KeyNavHelp.FocusList(CategoryList); return true; }

            // The grid returns false when it has no items or the key is unmapped. Left inside a
            // row moves one cell, and Enter activates the selection.
            return Posters.HandleKey(key);
        }

        /// <summary>
        /// The most recently requested category, compared in LoadMoviesAsync to discard responses
        /// that arrive late.
        /// </summary>
        private Category _category;
        /// <summary>
        /// WPF raises Loaded again each time the control re-enters the visual tree; this flag
        /// limits the category fetch to the first time.
        /// </summary>
        private bool _loaded;

        public MoviesView()
        {
            InitializeComponent();
            Posters.SelectionChanged += OnSelected;
            // Double click or Enter plays with fromStart false, so it resumes when a saved
            // position exists.
            Posters.ItemActivated += _ => Play(false);
            // Stopping the timer in its own tick makes Apply run once per pause in typing, not
            // every 250 ms.
            _searchDebounce.Tick += (_, __) => { _searchDebounce.Stop(); Apply(); };

            // Keys raised directly on this control go straight to the grid, whatever _zone is.
            KeyDown += (_, e) =>
            {
                if (Keyboard.FocusedElement is TextBox) return;
                if (Posters.HandleKey(e.Key)) e.Handled = true;
            };

            Loaded += async (_, __) =>
            {
                if (!_loaded) { _loaded = true; await LoadCategoriesAsync(); }
            };
            UpdateSortButton();
        }

        public void OnShown()
        {
            Focus();
        }

        private async Task LoadCategoriesAsync()
        {
            try
            {
                // Cached on AppState, so later loads reuse it; if the fetch throws, it stays null
                // and the next load tries again.
                if (AppState.VodCategories == null)
                    AppState.VodCategories = await AppState.Client.VodCategoriesAsync();

                var list = new List<Category>();
                // A leading entry with an empty id, passed as is to VodStreamsAsync.
                list.Add(new Category { category_id = "", category_name = "Всички филми (бавно)" });
                list.AddRange(AppState.VodCategories ?? new List<Category>());

                CategoryList.ItemsSource = list;
                // Setting SelectedIndex raises CategoryList_SelectionChanged, which starts loading
                // movies. Index 1 skips the leading entry unless there are no real categories.
                CategoryList.SelectedIndex = list.Count > 1 ? 1 : 0;   // pick the first real category
            }
            catch (Exception ex) { MainWindow.Instance.ShowToast("Грешка: " + ex.Message, 3); }
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CategoryList.SelectedItem is not Category cat) return;
            // For a protected category, movies load only from the dialog's callback, after
            // UnlockAdult.
            if (AppState.NeedsPin(cat))
            {
                MainWindow.Instance.ShowPinDialog(cat.category_name,
                    () => { AppState.UnlockAdult(cat); _ = LoadMoviesAsync(cat); });
                return;
            }
            // Not awaited; LoadMoviesAsync catches its own exceptions.
            _ = LoadMoviesAsync(cat);
        }

        private async Task LoadMoviesAsync(Category cat)
        {
            _category = cat;
            CountText.Text = "зареждане…";
            try
            {
                var movies = await AppState.Client.VodStreamsAsync(cat.category_id);
                // Example: pick A, then B before A's reply arrives; _category is now B, so A's
                // list is dropped instead of being shown under B.
                if (_category != cat) return;                 // category changed in the meantime
                _raw = movies ?? new List<VodStream>();
                Apply();
            }
            catch (Exception ex)
            {
                CountText.Text = "";
                MainWindow.Instance.ShowToast("Грешка при филмите: " + ex.Message, 3);
            }
        }

        // Data lives here, the filtering / sorting / rebuild pass runs at most
        // every 250 ms while typing.
        private List<VodStream> _raw = new List<VodStream>();
        /// <summary>
        /// Restarted on every keystroke, so Apply fires 250 ms after the last change.
        /// </summary>
        private readonly DispatcherTimer _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

        private void Apply()
        {
            var query = (SearchBox.Text ?? "").Trim();
            IEnumerable<VodStream> movies = _raw;
            // Null names count as empty, so they never match a non-empty query.
            if (query.Length > 0)
                movies = movies.Where(m => (m.name ?? "")
                    .Contains(query, StringComparison.CurrentCultureIgnoreCase));

            // Sort: by name, or by date added (newest first).
            movies = Store.Settings.MoviesSort == "name"
                ? movies.OrderBy(m => m.name, StringComparer.CurrentCultureIgnoreCase)
                : movies.OrderByDescending(m => ParseAdded(m.added));

            // Any MoviesSort value other than "name" sorts by added, newest first, and unparsable
            // values sort last as 0. The "movie:" key is shared with the resume store and Play;
            // progress is 0 without a resume entry.
            var items = movies.Select(m =>
            {
                var key = "movie:" + m.stream_id;
                var resume = Store.GetResume(key);
                return new PosterItem
                {
                    Title = m.name,
                    Poster = m.stream_icon,
                    Rating = PosterItem.ParseRating(m.rating),
                    Key = key,
                    Tag = m,
                    Progress = resume?.Progress ?? 0
                };
            }).ToList();

            // SetItems selects the first poster and notifies, so OnSelected fills the detail panel
            // for it.
            Posters.SetItems(items);
            CountText.Text = $"{items.Count} филма";
        }

        /// <summary>
        /// Null or non-numeric input gives 0, e.g. "" → 0, "123" → 123.
        /// </summary>
        private static long ParseAdded(string s)
            => long.TryParse(s, out var v) ? v : 0;

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        { _searchDebounce.Stop(); _searchDebounce.Start(); }   // debounce - see Apply()

        private void BtnSort_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between "name" and "added"; any other stored value becomes "name".
            Store.Settings.MoviesSort = Store.Settings.MoviesSort == "name" ? "added" : "name";
            Store.SaveSettings();
            UpdateSortButton();
            Apply();
        }

        private void UpdateSortButton()
        { BtnSort.Content = Store.Settings.MoviesSort == "name" ? "Подредба: По име" : "Подредба: Последно добавени"; }

        /// <summary>
        /// Old details are cleared first, so the previous title's metadata does not remain while
        /// the fetch runs.
        /// </summary>
        private async void OnSelected(PosterItem item)
        {
            if (item?.Tag is not VodStream m) return;
            DetailTitle.Text = m.name;
            ImageEx.SetUrl(DetailPoster, m.stream_icon);
            DetailMeta.Text = "";
            DetailPlot.Text = "";

            var resume = Store.GetResume(item.Key);
            BtnResume.Visibility = resume != null ? Visibility.Visible : Visibility.Collapsed;
            if (resume != null) BtnResume.Content = "Продължи от " + MainWindow.FmtTime(resume.PositionMs);

            // details: release date, genre, duration, rating, plot
            try
            {
                var info = await AppState.Client.VodInfoAsync(m.stream_id);
                // Reference check against the grid's current selection; a reply for an earlier
                // poster is ignored.
                if (Posters.Selected != item) return;           // selection changed in the meantime
                var block = info?.info;
                if (block == null) return;

                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(block.releasedate)) parts.Add(block.releasedate);
                if (!string.IsNullOrWhiteSpace(block.genre)) parts.Add(block.genre);
                if (!string.IsNullOrWhiteSpace(block.duration)) parts.Add(block.duration);
                // A rating of "0" is left out, along with blank values.
                if (!string.IsNullOrWhiteSpace(block.rating) && block.rating != "0") parts.Add("★ " + block.rating);
                DetailMeta.Text = string.Join("  •  ", parts);
                DetailPlot.Text = block.plot ?? "";
                // A non-blank movie_image replaces the stream icon shown above.
                if (!string.IsNullOrWhiteSpace(block.movie_image))
                    ImageEx.SetUrl(DetailPoster, block.movie_image);
            }
            catch { /* no metadata - not critical */ }
        }

        /// <summary>
        /// Play ignores the saved position; Resume uses it.
        /// </summary>
        private void BtnPlay_Click(object sender, RoutedEventArgs e) => Play(true);
        private void BtnResume_Click(object sender, RoutedEventArgs e) => Play(false);

        /// <summary>
        /// Play the selected movie. From the beginning unless it has a saved resume
        /// position.
        /// </summary>
        private void Play(bool fromStart)
        {
            // Uses the grid's current selection; with no VodStream selected, nothing plays.
            var item = Posters.Selected;
            if (item?.Tag is not VodStream m) return;

            var url = AppState.Client.MovieUrl(m.stream_id, m.container_extension);
            long start = 0;
            if (!fromStart)
            {
                var r = Store.GetResume(item.Key);
                if (r != null) start = r.PositionMs;
            }
            MainWindow.Instance.ClearVodQueue();
            // item.Key is the same "movie:" key Apply reads progress from.
            MainWindow.Instance.PlayVod(url, m.name, m.stream_icon, item.Key, start);
        }
    }
}
