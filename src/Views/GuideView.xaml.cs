/*
 * Shows live TV as three linked columns: categories, the channels of the chosen category, and the
 * programme guide of the selected channel, next to a small preview video slot. The first Loaded
 * event loads categories and selects one, which loads its channels and selects a channel. Each
 * channel selection restarts two one-shot timers, so the guide fetch and the preview playback run
 * only once the selection settles. Later async results are dropped when the selection has moved
 * on, using `_category` and the two cancellation sources. Remote-control keys move focus between
 * the columns, and `_zone` tracks the active one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorriVik.Core;
using NorriVik.Core.Xtream;
using NorriVik.Core.Epg;
using NorriVik.Core.Player;
using static NorriVik.Core.Store;
using NorriVik.Ui;

namespace NorriVik.Views;

public partial class GuideView : UserControl, IRefreshable, IKeyNav
{
    /// <summary>
    /// Starts on the channel list. `HandleKey` treats any value other than 0 and 2 as the channel
    /// zone.
    /// </summary>
    private int _zone = 1;          // 0 категории · 1 канали · 2 програма
    /// <summary>
    /// Holds the most recently requested category, so `LoadChannelsAsync` can drop results that
    /// arrive after the user has picked another one.
    /// </summary>
    private Category _category;
    /// <summary>
    /// The same list instance is cleared and refilled for each category. `ItemsSource` therefore
    /// has to be reset to pick up the change.
    /// </summary>
    private readonly List<ChannelRow> _rows = new();
    /// <summary>
    /// Guide of the selected channel, in the order returned by the EPG service. It is also handed
    /// to archive playback.
    /// </summary>
    private List<EpgProgram> _programs = new();
    /// <summary>
    /// Every channel selection restarts this timer. Holding the arrow key through ten channels then
    /// produces one guide request, 450 ms after the last move.
    /// </summary>
    private readonly DispatcherTimer _epgDebounce = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private readonly DispatcherTimer _previewDebounce = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Ticks every 10 s to update the clock text and every progress bar.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(10) };
    private System.Threading.CancellationTokenSource _epgCts, _rowsCts;
    /// <summary>
    /// Guards against reloading categories each time the view re-enters the visual tree. `Loaded`
    /// can fire repeatedly, but only the first one loads.
    /// </summary>
    private bool _loaded;

    public GuideView()
    {
        InitializeComponent();
        // Each tick stops its own timer, so the timers act as one-shot delays.
        _epgDebounce.Tick += (_, __) => { _epgDebounce.Stop(); _ = LoadProgramsAsync(); };
        _previewDebounce.Tick += (_, __) => { _previewDebounce.Stop(); StartPreview(); };
        _clock.Tick += (_, __) => UpdateClock();

        Loaded += async (_, __) =>
        {
            UpdateClock();
            _clock.Start();
            if (!_loaded)
            {
                _loaded = true;
                await LoadCategoriesAsync();
            }
        };
        Unloaded += (_, __) =>
        {
            // `_loaded` is left true, so the next Loaded only restarts the clock and keeps the
            // current lists.
            _clock.Stop(); _previewDebounce.Stop(); _epgDebounce.Stop();
            _epgCts?.Cancel(); _rowsCts?.Cancel();
        };
    }

    public void OnShown()
    {
        AttachVideoSlot();
        UpdateClock();
    }

    public void AttachVideoSlot()
    {
        // The slot is shown in tile mode only while the engine is playing something.
        bool tile = AppState.Engine.Mode != PlayMode.None;
        MainWindow.Instance.SetVideoSlot(PreviewSlot, tile);
    }

    private void UpdateClock()
    {
        long now = AppState.NowMs();
        ClockText.Text = DateTimeOffset.FromUnixTimeMilliseconds(now).LocalDateTime.ToString("dddd, d MMMM  HH:mm");
        RefreshProgress(now);
    }

    private void RefreshProgress(long now)
    {
        // Header rows carry no programme, so only a real programme row feeds the info progress
        // bar.
        if (ProgramList.SelectedItem is ProgramRow pr && !pr.IsHeader && pr.P is not null)
            InfoProgress.Value = pr.P.Progress(now);
        foreach (var r in _rows) r.RefreshProgress(now);
    }

    /// <summary>Извиква се след смяна на плейлист или на родителски контрол.</summary>
    public async void ReloadAll()
    {
        // Setting the flag first stops a later first `Loaded` from loading the categories a second
        // time.
        _loaded = true;
        await LoadCategoriesAsync();
    }

    // ---------------------------------------------------------
    // Категории
    // ---------------------------------------------------------
    private async Task LoadCategoriesAsync()
    {
        try
        {
            // Fetches only when no cached list exists, so repeat visits reuse the categories
            // already held in `AppState`.
            AppState.LiveCategories ??= await AppState.Client.LiveCategoriesAsync();
            // Radio categories belong to another view and are left out. A null cache yields an
            // empty list.
            var cats = (AppState.LiveCategories ?? new()).Where(c => !RadioView.IsRadioCategory(c.category_name)).ToList();
            CategoryList.ItemsSource = cats;

            // Последният пуснат канал дърпа курсора с него, иначе — първата категория.
            int lastId = Settings.LastChannelId;
            var streams = await AppState.AllLiveAsync();
            var last = streams.FirstOrDefault(c => c.stream_id == lastId);
            int idx = 0;
            if (last is not null)
            {
                var i = cats.FindIndex(c => c.category_id == last.category_id);
                // A match at index 0 or no match (-1) both leave the default 0. A match at 3
                // selects the fourth category.
                if (i > 0) idx = i;
            }
            // Changing the selection raises `CategoryList_SelectionChanged`, which loads that
            // category's channels.
            CategoryList.SelectedIndex = idx;
        }
        catch (Exception ex) { MainWindow.Instance.ShowToast("Грешка при категориите: " + ex.Message, 3); }
    }

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryList.SelectedItem is not Category cat) return;
        // A locked category loads only after a correct PIN. If the dialog is dismissed, the
        // previous channel rows stay on screen.
        if (AppState.NeedsPin(cat))
        {
            MainWindow.Instance.ShowPinDialog(cat.category_name, () =>
            {
                AppState.UnlockAdult(cat);
                _ = LoadChannelsAsync(cat);
            });
            return;
        }
        _ = LoadChannelsAsync(cat);
    }

    private async Task LoadChannelsAsync(Category cat)
    {
        _category = cat;
        ChannelsHeader.Text = (cat.category_name ?? "КАНАЛИ").ToUpperInvariant();
        try
        {
            // An empty id stands for all channels. A real id fetches that category, and duplicate
            // `stream_id`s keep their first entry; a null reply gives no rows.
            var nocat = string.IsNullOrEmpty(cat.category_id);
            var streams = nocat
                ? await AppState.AllLiveAsync()
                : (await AppState.Client.LiveStreamsAsync(cat.category_id))?
                    .GroupBy(c => c.stream_id).Select(g => g.First()).ToList() ?? new();
            if (_category != cat) return;   // междувременно е избрана друга категория

            _rows.Clear();
            foreach (var s in streams) _rows.Add(new ChannelRow(s));
            // Clearing first forces the list to re-read `_rows`, because a plain `List` raises no
            // change notifications.
            ChannelList.ItemsSource = null;
            ChannelList.ItemsSource = _rows;
            ChannelsCount.Text = _rows.Count.ToString();
            // Makes next/previous channel in the player walk this category.
            MainWindow.Instance.SetPlaybackList(streams, AppState.CurrentChannel);

            int lastId = AppState.CurrentChannel?.stream_id ?? Settings.LastChannelId;
            var idx = _rows.FindIndex(r => r.Ch.stream_id == lastId);
            // Prefers the playing channel, then the saved last channel, then the first row.
            // `Math.Max` turns a -1 miss into 0, and an empty list selects nothing.
            ChannelList.SelectedIndex = _rows.Count == 0 ? -1 : Math.Max(0, idx);
            if (ChannelList.SelectedIndex >= 0)
                ChannelList.ScrollIntoView(ChannelList.SelectedItem);

            // Runs without being awaited. The guide text on the rows fills in while the list is
            // already usable.
            FillRowEpgAsync();
        }
        catch (Exception ex) { MainWindow.Instance.ShowToast("Грешка при каналите: " + ex.Message, 3); }
    }

    // Програмата по редовете на каналите — от локалния кеш, без да удря сървъра.
    private async void FillRowEpgAsync()
    {
        // Stops a still-running fill from an earlier category before starting a new one.
        _rowsCts?.Cancel();
        _rowsCts = new System.Threading.CancellationTokenSource();
        var ct = _rowsCts.Token;
        // Takes a snapshot, because `_rows` may be cleared on the UI thread while the background
        // loop is still reading it.
        var rows = _rows.ToList();
        long now = AppState.NowMs();
        await Task.Run(() =>
        {
            foreach (var row in rows)
            {
                if (ct.IsCancellationRequested) break;
                var prog = AppState.Epg.GetLocal(row.Ch);
                if (prog is null || prog.Count == 0) continue;
                // `ApplyEpg` changes bound row data, so it is marshalled to the UI thread.
                // Background priority lets input and rendering go first.
                Dispatcher.BeginInvoke(new Action(() => row.ApplyEpg(prog, now)), DispatcherPriority.Background);
            }
        }, ct).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);   // отменено преди старта — не е грешка
    }

    // ---------------------------------------------------------
    // Канали
    // ---------------------------------------------------------
    public ChannelRow SelectedRow => ChannelList.SelectedItem as ChannelRow;

    private void ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var r = SelectedRow;
        if (r is null) return;
        FavGlyph.Text = r.FavGlyph;
        // Keeps the player's channel list in step, with the newly selected channel as the current
        // one.
        MainWindow.Instance.SetPlaybackList(_rows.Select(x => x.Ch), r.Ch);
        // Stop then Start resets the interval, so only the last selection in a burst fires.
        _epgDebounce.Stop();   _epgDebounce.Start();
        _previewDebounce.Stop(); _previewDebounce.Start();
    }

    private void StartPreview()
    {
        var r = SelectedRow;
        // The timer may fire after the view is hidden or while the player is fullscreen, and
        // neither case should start a preview.
        if (r is null || !IsVisible) return;
        if (MainWindow.Instance.IsPlayerFullscreen) return;
        AttachVideoSlot();
        // Forces tile mode even when nothing is playing yet, because playback starts on the next
        // line.
        MainWindow.Instance.SetVideoSlot(PreviewSlot, true);
        MainWindow.Instance.PlayLive(r.Ch);
    }

    private void ChannelList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        var r = SelectedRow; if (r is null) return;
        // Cancels the pending preview so it cannot restart the channel after fullscreen playback
        // begins.
        _previewDebounce.Stop();
        MainWindow.Instance.PlayLive(r.Ch, goFullscreen: true);
    }

    private void Preview_Click(object sender, MouseButtonEventArgs e)
    {
        // With nothing playing, a click starts the preview at once instead of waiting for the
        // timer. Otherwise it opens the player fullscreen.
        if (AppState.Engine.Mode == PlayMode.None) StartPreview();
        else MainWindow.Instance.EnterPlayerFullscreen();
    }

    private void BtnWatch_Click(object sender, RoutedEventArgs e)
    { var r = SelectedRow; if (r is not null) MainWindow.Instance.PlayLive(r.Ch, goFullscreen: true); }

    private void BtnFav_Click(object sender, RoutedEventArgs e)
    {
        var r = SelectedRow; if (r is null) return;
        Store.ToggleFavorite(r.Ch.stream_id);
        // Reads the state back from the store rather than flipping the row's flag locally.
        r.IsFav = Store.IsFavorite(r.Ch.stream_id);
        FavGlyph.Text = r.FavGlyph;
        MainWindow.Instance.ShowToast(r.IsFav ? "Добавен в любими" : "Премахнат от любими", 2);
    }

    // ---------------------------------------------------------
    // Програма
    // ---------------------------------------------------------
    private async Task LoadProgramsAsync()
    {
        var row = SelectedRow;
        if (row is null) return;
        // Supersedes any guide fetch still in flight for a previous channel.
        _epgCts?.Cancel();
        _epgCts = new System.Threading.CancellationTokenSource();
        var ct = _epgCts.Token;
        EpgSpinner.Visibility = Visibility.Visible;
        ProgramHeader.Text = (row.Name ?? "").ToUpperInvariant();
        try
        {
            var programs = await AppState.Epg.GetAsync(AppState.Client, row.Ch, ct);
            // A newer load may have started during the await. In that case its result wins and
            // this one is discarded.
            if (ct.IsCancellationRequested) return;
            _programs = programs ?? new();
            if (_programs.Count > 0) ArchiveTime.Learn(_programs[0]);
            // The channel row's now/next text is refreshed from the same data as the guide.
            row.ApplyEpg(_programs, AppState.NowMs());
            BuildProgramList();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { MainWindow.Instance.ShowToast("Грешка при програмата: " + ex.Message, 3); }
        finally { if (!ct.IsCancellationRequested) EpgSpinner.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Builds the guide rows with a header before each new local day. For example, Mon 22:00, Mon
    /// 23:30 and Tue 00:30 become [Mon, 22:00, 23:30, Tue, 00:30].
    /// </summary>
    private void BuildProgramList()
    {
        var row = SelectedRow;
        long now = AppState.NowMs();
        var list = new List<ProgramRow>();
        DateTime lastDay = DateTime.MinValue;
        int liveIndex = -1;

        foreach (var p in _programs)
        {
            var d = p.StartLocal.Date;
            if (d != lastDay)
            {
                lastDay = d;
                list.Add(new ProgramRow { IsHeader = true, Header = ProgramRow.DayLabel(d) });
            }
            var pr = new ProgramRow { P = p };
            pr.Refresh(now, row?.HasArchive ?? false);
            // `list.Count` before the Add is the index this row will get. If several rows report
            // live, the last one is used.
            if (pr.IsLive) liveIndex = list.Count;
            list.Add(pr);
        }
        ProgramList.ItemsSource = list;

        // Empty only when there are no programmes, since every programme is preceded by at least
        // one header.
        if (list.Count == 0)
        {
            InfoTitle.Text = "Няма програма за този канал";
            InfoTimes.Text = "";
            InfoDesc.Text = "";
            InfoProgress.Value = 0;
            BtnRecord.Visibility = Visibility.Collapsed;
            return;
        }
        if (liveIndex >= 0)
        {
            ProgramList.SelectedIndex = liveIndex;
            KeyNavHelp.CenterOn(ProgramList, liveIndex);
        }
        else ProgramList.SelectedIndex = list.FindIndex(i => !i.IsHeader);
    }

    private void ProgramList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProgramList.SelectedItem is not ProgramRow pr) return;
        // Headers are not stopping points: selection jumps over them in the direction of travel.
        // With [H0, a1, a2, H3, b4], moving up from b4 lands on a2, and moving down from a2 lands
        // on b4.
        if (pr.IsHeader)
        {
            // Вместо ден — първото предаване от него нататък (стъпка нагоре — последното от предния ден).
            var items = ProgramList.ItemsSource as List<ProgramRow>;
            int i = items?.IndexOf(pr) ?? -1;
            bool up = e.RemovedItems.Count > 0 && e.RemovedItems[0] is ProgramRow old && items?.IndexOf(old) == i + 1;
            // A header at index 0 reached while moving up falls through to the row below it.
            if (up && i > 0) ProgramList.SelectedIndex = i - 1;
            else if (items is not null && i >= 0 && i + 1 < items.Count) ProgramList.SelectedIndex = i + 1;
            return;
        }
        var p = pr.P;
        long now = AppState.NowMs();
        InfoTitle.Text = p.Title;
        InfoTimes.Text = $"{p.StartLocal:dd.MM}  {p.TimeRange}   ({p.DurationMinutes} мин)";
        InfoProgress.Value = p.Progress(now);
        InfoDesc.Text = string.IsNullOrWhiteSpace(p.Description) ? "" : p.Description;
        // The play-from-archive button appears only for playable programmes that are not live. A
        // live programme is watched through the channel instead.
        BtnRecord.Visibility = pr.CanPlay && !pr.IsLive ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ProgramList_DoubleClick(object sender, MouseButtonEventArgs e) => PlaySelectedProgram();
    private void BtnRecord_Click(object sender, RoutedEventArgs e) => PlaySelectedProgram();

    private void PlaySelectedProgram()
    {
        var ch = SelectedRow;
        if (ch is null) return;
        if (ProgramList.SelectedItem is not ProgramRow pr || pr.IsHeader || pr.P is null) return;
        long now = AppState.NowMs();
        // Checks run in order: live goes to the live stream, a future programme is refused, and a
        // channel without archive is refused. Only a past programme with archive reaches archive
        // playback.
        if (pr.IsLive) { MainWindow.Instance.PlayLive(ch.Ch, goFullscreen: true); return; }
        if (pr.P.StartMs > now) { MainWindow.Instance.ShowToast("Това предаване още не е излъчено", 3); return; }
        if (!ch.HasArchive) { MainWindow.Instance.ShowToast("Този канал няма архив", 3); return; }
        _previewDebounce.Stop();
        MainWindow.Instance.PlayArchive(ch.Ch, _programs, pr.P);
    }

    // ---------------------------------------------------------
    // Навигация с дистанционно (3 зони: категории · канали · програма)
    // ---------------------------------------------------------
    public void FocusEnter() { _zone = 1; KeyNavHelp.FocusList(ChannelList); }

    public bool HandleKey(Key key)
    {
        // While a text box has focus, keys are left for typing.
        if (Keyboard.FocusedElement is TextBox) return false;
        switch (_zone)
        {
            case 0:
                switch (key)
                {
                    case Key.Up: KeyNavHelp.Step(CategoryList, -1); return true;
                    case Key.Down: KeyNavHelp.Step(CategoryList, +1); return true;
                    case Key.Right: case Key.Enter: _zone = 1; KeyNavHelp.FocusList(ChannelList); return true;
                }
                break;
            case 2:
                switch (key)
                {
                    case Key.Up: KeyNavHelp.Step(ProgramList, -1); return true;
                    case Key.Down: KeyNavHelp.Step(ProgramList, +1); return true;
                    case Key.Enter: PlaySelectedProgram(); return true;
                    case Key.Back: case Key.Left: case Key.Escape:
                        _zone = 1; KeyNavHelp.FocusList(ChannelList); return true;
                }
                break;
            default:
                switch (key)
                {
                    case Key.Up: KeyNavHelp.Step(ChannelList, -1); return true;
                    case Key.Down: KeyNavHelp.Step(ChannelList, +1); return true;
                    case Key.Right:
                        // The key is consumed but focus stays put when the guide is empty, so
                        // focus never lands on an empty list.
                        if (ProgramList.Items.Count == 0) return true;
                        _zone = 2; KeyNavHelp.FocusList(ProgramList); return true;
                    case Key.Back: case Key.Left: case Key.Escape:
                        _zone = 0; KeyNavHelp.FocusList(CategoryList); return true;
                    case Key.Enter:
                        var r = SelectedRow; if (r is null) return true;
                        _previewDebounce.Stop();
                        MainWindow.Instance.PlayLive(r.Ch, goFullscreen: true);
                        return true;
                }
                break;
        }
        // Keys not handled here return false so the caller can process them.
        return false;
    }
}
