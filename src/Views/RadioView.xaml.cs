/*
 * Radio page. On first load it takes the live categories (reusing AppState.LiveCategories when
 * already set), keeps those whose names look like radio and selects the first. Selecting a
 * category merges that category's streams from two sources, marks them as radio and shows them as
 * ChannelRow items. It also hands the list to MainWindow as the channel-switching context and
 * reselects the last played station. Play saves that station's id and starts playback. Keyboard
 * navigation moves between a category zone and a station zone.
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
/// Радио: категории с радиостанции вляво + списък със станциите вдясно.
/// Двоен клик или Enter върху станция пуска радиопотока; радио-категориите се разпознават
/// по името им.
/// </summary>
public partial class RadioView : UserControl, IRefreshable, Ui.IKeyNav
{
    public RadioView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // Loaded can fire again when the control re-enters the visual tree; the flag keeps
            // category loading to once.
            if (_loaded) return;
            _loaded = true;
            await LoadCategoriesAsync();
        };
    }

    private bool _loaded;
    /// <summary>
    /// Starts in the station zone, so the first arrow keys move through stations.
    /// </summary>
    private int _zone = 1; // 0=категории, 1=станции
    private readonly List<ChannelRow> _rows = new();

    public void OnShown()
    {
        Focus();
    }

    /// <summary>Категория е „радио“, ако името ѝ (разделено на части) съдържа RADIO/РАДИО/РАДИА/FM.</summary>
    public static bool IsRadioCategory(string? name)
    {
        // Upper-casing makes the match case-insensitive; null or blank names are never radio.
        var u = (name ?? "").ToUpperInvariant().Trim();
        if (u.Length == 0) return false;
        // Tokens are checked one by one, e.g. "BG | Radio FM" gives "BG", "RADIO", "FM" and
        // matches, while "SPORTFM" stays one token and does not.
        foreach (var part in u.Split(new[] { ' ', '|', '-', '_', '/', '\\', '.', ',', '(', ')', '[', ']', ':' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // The Latin and Cyrillic tokens match by prefix, so "RADIOS" counts, but FM must be
            // the whole token.
            if (part.StartsWith("RADIO") || part.StartsWith("РАДИО") || part.StartsWith("РАДИА") || part == "FM")
                return true;
        }
        return false;
    }

    private async Task LoadCategoriesAsync()
    {
        try
        {
            AppState.LiveCategories ??= await AppState.Client.LiveCategoriesAsync();
            var cats = (AppState.LiveCategories ?? new List<Category>()).Where(c => IsRadioCategory(c.category_name)).ToList();
            CategoryList.ItemsSource = cats;
            EmptyText.Visibility = cats.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Setting the index raises SelectionChanged, which loads that category's stations.
            if (cats.Count > 0) CategoryList.SelectedIndex = 0;
        }
        catch (Exception ex) { MainWindow.Instance.ShowToast("Грешка при радиото: " + ex.Message, 3); }
    }

    /// <summary>
    /// Async void event handler, so every failure is caught inside and shown as a toast.
    /// </summary>
    private async void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryList.SelectedItem is not Category cat) return;
        StationsHeader.Text = (cat.category_name ?? "СТАНЦИИ").ToUpperInvariant();
        try
        {
            var perCat = await AppState.Client.LiveStreamsAsync(cat.category_id) ?? new List<LiveStream>();
            // Допълнение: станции от RADIO* категории често идват само от общия списък
            // на живите канали. Обединяваме двата списъка, без дубликати.
            var all = await AppState.AllLiveAsync();
            // Both awaits may finish after the user picked another category; the stale result is
            // then dropped instead of replacing the newer list.
            if (CategoryList.SelectedItem != cat) return;   // междувременно е избрана друга категория
            var byId = new Dictionary<int, LiveStream>();
            // The per-category entries go in first and the full list only adds missing ids, so on
            // a duplicate id the per-category object is kept.
            foreach (var s in perCat) byId[s.stream_id] = s;
            foreach (var s in all.Where(c => c.category_id == cat.category_id))
                if (!byId.ContainsKey(s.stream_id)) byId[s.stream_id] = s;
            var list = byId.Values.ToList();
            // Each merged stream gets IsRadio set before rows and the playback list are built from
            // them.
            foreach (var s in list) s.IsRadio = true; // радиокатегория → станциите са радио
            _rows.Clear();
            foreach (var s in list) _rows.Add(new ChannelRow(s));
            // _rows is the same List instance every time and raises no change events, so
            // ItemsSource is cleared first to force the list to rebuild.
            StationList.ItemsSource = null;
            StationList.ItemsSource = _rows;
            StationsCount.Text = _rows.Count.ToString();

            // Превключване на канал: контекст е радио-листата.
            MainWindow.Instance.SetPlaybackList(list, AppState.CurrentChannel);

            // Маркирай последно слушаната.
            var want = Store.Settings.LastRadioId;
            // LastRadioId 0 or an id not in this category gives -1, and Math.Max then selects the
            // first row; an empty list selects nothing.
            var idx = want == 0 ? -1 : _rows.FindIndex(r => r.Ch.stream_id == want);
            StationList.SelectedIndex = _rows.Count == 0 ? -1 : Math.Max(0, idx);
            if (StationList.SelectedIndex >= 0) StationList.ScrollIntoView(StationList.SelectedItem);
        }
        catch (Exception ex) { MainWindow.Instance.ShowToast("Грешка при станциите: " + ex.Message, 3); }
    }

    private void StationList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Play();

    private void Play()
    {
        if (StationList.SelectedItem is not ChannelRow row) return;
        // The id is saved before playback starts, so the next category load can reselect it.
        Store.Settings.LastRadioId = row.Ch.stream_id;
        Store.SaveSettings();
        MainWindow.Instance.PlayLive(row.Ch, goFullscreen: true);
    }

    public void FocusEnter()
    {
        _zone = 1;
        Ui.KeyNavHelp.FocusList(StationList);
    }

    /// <summary>
    /// Returns true when the key was handled; any other key returns false so the caller can handle
    /// it. Enter or Right moves from categories to stations, and Left, Back or Escape moves back.
    /// </summary>
    public bool HandleKey(System.Windows.Input.Key key)
    {
        if (_zone == 0)
        {
            switch (key)
            {
                case System.Windows.Input.Key.Up: Ui.KeyNavHelp.Step(CategoryList, -1); return true;
                case System.Windows.Input.Key.Down: Ui.KeyNavHelp.Step(CategoryList, 1); return true;
                case System.Windows.Input.Key.Enter:
                case System.Windows.Input.Key.Right:
                    _zone = 1; Ui.KeyNavHelp.FocusList(StationList); return true;
            }
            return false;
        }
        switch (key)
        {
            case System.Windows.Input.Key.Up: Ui.KeyNavHelp.Step(StationList, -1); return true;
            case System.Windows.Input.Key.Down: Ui.KeyNavHelp.Step(StationList, 1); return true;
            case System.Windows.Input.Key.Enter: Play(); return true;
            case System.Windows.Input.Key.Left:
            case System.Windows.Input.Key.Back:
            case System.Windows.Input.Key.Escape:
                _zone = 0; Ui.KeyNavHelp.FocusList(CategoryList); return true;
        }
        return false;
    }
}
