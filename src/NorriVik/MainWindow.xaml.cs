/*
 * Runs the main window of a WPF live-TV, catch-up and video player. On load it fetches branding
 * settings, checks that the service is active, signs in with retries across a list of hosts and
 * opens the live guide. Section views share one content area beside a navigation rail, and one
 * native video surface is moved into the current view's slot, stretched over the window for
 * fullscreen playback, or shrunk to 1x1 to hide it. Keys from a Win32 message hook and a
 * class-level PreviewKeyDown handler all go through HandleKey, which sends them to the dialog, the
 * shell and rail, or the player. Playback through AppState.Engine runs in live, archive (timeshift
 * windows whose wall-clock start is tracked) and VOD mode, and dispatcher timers drive the info
 * bar, zapping, number entry, stall recovery, resume saving, update checks and the radio
 * animation.
 */
using LibVLCSharp.Shared;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NorriVik.Core;
using NorriVik.Core.Epg;
using NorriVik.Core.Player;
using NorriVik.Core.Update;
using NorriVik.Core.Xtream;
using NorriVik.Ui;
using NorriVik.Views;

namespace NorriVik;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set in the constructor, so it holds the most recently constructed window and gives static
    /// access to its public members.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;
        // The toast timer is one-shot: it stops itself and hides the toast, and ShowToast restarts
        // it with a new interval each time.
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Toast.Visibility = Visibility.Collapsed; };
        // Registered for every Window type with handledEventsToo set to true, so HandleKey still
        // sees keys and wheel turns that a focused control has already marked handled.
        EventManager.RegisterClassHandler(typeof(Window), PreviewKeyDownEvent, new KeyEventHandler(OnAnyKeyDown), true);
        EventManager.RegisterClassHandler(typeof(Window), PreviewMouseWheelEvent, new MouseWheelEventHandler(OnAnyMouseWheel), true);
        Loaded += OnLoaded;
        Closing += OnClosing;
        // LayoutUpdated fires after every layout pass; UpdateVideoRect compares against the last
        // rectangle it applied, so the video is moved only when its slot actually moves or
        // resizes.
        RootGrid.LayoutUpdated += (_, _) => UpdateVideoRect();
    }

    /// <summary>
    /// Digits typed in the player for direct channel entry; they are committed when _numTimer fires
    /// 1.2 s after the last digit.
    /// </summary>
    string _numBuffer = "";
    readonly System.Windows.Threading.DispatcherTimer _numTimer =
        new() { Interval = TimeSpan.FromMilliseconds(1200) };
    /// <summary>
    /// Throttles mouse-move reveals of the info bar to one every 400 ms.
    /// </summary>
    DateTime _lastMouseReveal = DateTime.MinValue;

    /// <summary>
    /// The order here sets the rail order; "settings" is not in this array and is appended
    /// separately by BuildNav and RailKeys.
    /// </summary>
    static readonly NavEntry[] NavEntries =
    {
        new("live", "\uE7F4", "Телевизия"),
        new("search", "\uE721", "Търсене"),
        new("fav", "\uE734", "Любими"),
        new("radio", "\uE93E", "Радио"),
        new("continue", "\uE81C", "Продължи"),
        new("movies", "\uE8B2", "Филми"),
        new("series", "\uE786", "Сериали"),
    };

    record NavEntry(string Key, string Glyph, string Label);

    /// <summary>
    /// Maps section keys to rail buttons, so GoSection and PaintRail can restyle them.
    /// </summary>
    readonly Dictionary<string, Button> _navButtons = new();
    string _section = "";
    /// <summary>
    /// Last slot rectangle applied to the video. Rect.Empty means none is applied, so the next real
    /// rectangle always counts as a change.
    /// </summary>
    Rect _lastVideoRect = Rect.Empty;

    /// <summary>
    /// Channel list used for zapping and number entry. _playIndex is the position of the current
    /// channel in it, or -1 when that channel is not in the list.
    /// </summary>
    List<LiveStream> _playList = new();
    int _playIndex = -1;
    /// <summary>
    /// EPG of the current live channel, shown in the info bar. It is replaced on every
    /// LoadEpgForBar call.
    /// </summary>
    List<EpgProgram> _fsPrograms = new();
    /// <summary>
    /// Cancels the previous EPG fetch, so a late result for the channel played before cannot
    /// overwrite the bar of the new channel.
    /// </summary>
    CancellationTokenSource? _epgCts;

    /// <summary>
    /// True while the shell is hidden and video fills the window; HandleKey uses it to choose
    /// between player keys and shell keys. _barPinned keeps the bar from auto-hiding while paused.
    /// </summary>
    bool _playerFullscreen;
    bool _barPinned;

    /// <summary>
    /// Stream format for live URLs. PlayLive resets it to "ts", and the stall recovery reuses it
    /// when it reopens the stream.
    /// </summary>
    string _liveFormat = "ts";
    /// <summary>
    /// Non-null while archive playback is active. _archiveStreamStartMs is the wall-clock time, in
    /// Unix ms, where the open timeshift window begins.
    /// </summary>
    LiveStream? _archiveChannel;
    List<EpgProgram> _archivePrograms = new();
    long _archiveStreamStartMs;

    /// <summary>
    /// These identify the VOD item for resume saving. An empty key turns saving off, and PlayLive
    /// clears it for that reason.
    /// </summary>
    string _resumeKey = "";
    string _resumeTitle = "";
    string _resumePoster = "";
    string _resumeUrl = "";

    /// <summary>
    /// Every 500 ms it refreshes the bar, applies auto-hide and settles a pending archive seek.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _tick =
        new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Zap debounce: each Up or Down press only moves the index and shows the zap toast. The stream
    /// opens once, 350 ms after the last press.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _zapTimer =
        new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Saves the VOD position every 10 s while a video plays.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _resumeTimer =
        new() { Interval = TimeSpan.FromSeconds(10) };
    readonly System.Windows.Threading.DispatcherTimer _toastTimer =
        new() { Interval = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// When the bar was last revealed; OnTick hides it 4 s after this.
    /// </summary>
    DateTime _barShownAt = DateTime.MinValue;
    /// <summary>
    /// Delays the buffering message by 600 ms, so short buffering gaps do not flash a status.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _bufferHold =
        new() { Interval = TimeSpan.FromMilliseconds(600) };
    /// <summary>
    /// Checks live playback every 4 s for a clock that stops moving. _lastSeenTime is the engine
    /// time seen at the previous check, or -1 before the first check.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _stallWatch =
        new() { Interval = TimeSpan.FromSeconds(4) };
    long _lastSeenTime = -1;


    /// <summary>
    /// Used when the archive stream is not zero-based: the first positive engine time seen becomes
    /// the origin for mapping time to wall clock. -1 means no origin is known yet.
    /// </summary>
    long _archiveTimeBase = -1;


    /// <summary>
    /// Absolute target, in Unix ms, that SettleArchivePosition seeks to once the archive stream
    /// becomes seekable. -1 means no seek is pending.
    /// </summary>
    long _archiveWantMs = -1;

    /// <summary>
    /// Episodes or videos played one after another. Each Key doubles as the resume key passed to
    /// PlayVod.
    /// </summary>
    public record VodQueueItem(string Url, string Title, string Poster, string Key);
    public List<VodQueueItem> VodQueue { get; private set; } = new();
    /// <summary>
    /// Index of the item playing now; PlayNextInQueue plays the item after it.
    /// </summary>
    int _vodQueueIndex = -1;

    /// <summary>
    /// Drives the radio bar animation every 180 ms while a radio channel is fullscreen.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _radioBeat =
        new() { Interval = TimeSpan.FromMilliseconds(180) };
    readonly Random _radioRnd = new();
    readonly List<System.Windows.Shapes.Rectangle> _radioBarList = new();

    readonly AppUpdater _updater = new();
    /// <summary>
    /// Periodic automatic update check every 4 hours. InitUpdater adds a separate first check after
    /// 12 s.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _updateTimer =
        new() { Interval = TimeSpan.FromHours(4) };

    /// <summary>
    /// Section views are created on first use and cached. Logout nulls most of them, so they are
    /// rebuilt for the next account.
    /// </summary>
    LoginView? _login;
    GuideView? _guide;
    MoviesView? _movies;
    SeriesView? _series;
    FavoritesView? _favorites;
    RadioView? _radio;
    ContinueView? _continue;
    SearchView? _search;
    SettingsView? _settings;

    /// <summary>
    /// Element whose position and size the video surface follows; null when the video is hidden or
    /// stretched.
    /// </summary>
    FrameworkElement? _videoSlot;
    /// <summary>
    /// Callback for the dialog's OK button. It is cleared before it runs.
    /// </summary>
    Action? _dlgOk;
    OverlayWindow? _overlay;
    /// <summary>
    /// Window state and style saved by ToggleWindowFullscreen and restored when it toggles back.
    /// </summary>
    WindowState _prevState;
    WindowStyle _prevStyle = WindowStyle.SingleBorderWindow;
    bool _windowFullscreen;

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The video host may create its native handle later; whenever it is ready, the handle is
        // passed to the player.
        Video.HandleReady += h => AppState.Engine.Player.Hwnd = h;
        Video.Visibility = Visibility.Visible;
        // Starts with the video shrunk and hidden until a view offers a slot or fullscreen
        // playback begins.
        SetVideoSlot(null, show: false);
        SetupOverlay();
        HookEngineEvents();
        InitInput();
        InitUpdater();
        InitWake();
        BuildNav();

        ShowStartup("", "NorriVik", "Настройки от сървъра…", false);
        // Cached branding settings load first, then a refresh and a reachable-host choice are
        // awaited. Startup stops if the service reports that it is not active.
        Whitelabel.LoadCache();
        await Whitelabel.RefreshAsync();
        await Whitelabel.SelectReachableHostAsync();
        if (!Whitelabel.Active)
        {
            ShowStartup("", "Приложението е спряно", "Това приложение е спряно от доставчика. Свържи се с него.", false);
            return;
        }

        // Without saved credentials, the login view is shown instead of connecting.
        if (!Store.HasAccount) { ShowLogin(); return; }
        await ConnectAsync();
    }

    /// <summary>
    /// Moves DialogLayer and Toast out of RootGrid into VideoOverlay, and hands VideoOverlay to an
    /// OverlayWindow, so dialogs and toasts are hosted with the overlay. The null check keeps this
    /// a one-time move.
    /// </summary>
    void SetupOverlay()
    {
        if (_overlay != null) return;
        RootGrid.Children.Remove(DialogLayer);
        RootGrid.Children.Remove(Toast);
        RootGrid.Children.Remove(VideoOverlay);
        VideoOverlay.Children.Add(DialogLayer);
        VideoOverlay.Children.Add(Toast);
        VideoOverlay.Visibility = Visibility.Visible;
        _overlay = new OverlayWindow(this, RootGrid, VideoOverlay);
        // Key messages sent to the overlay window also reach HandleKey.
        HookKeys(_overlay);
        _overlay.ShowOverlay();
    }

    /// <summary>
    /// In fullscreen the overlay gets an almost invisible background. A null WPF background is not
    /// hit-testable, so this lets VideoOverlay receive the clicks and mouse moves that reveal the
    /// bar.
    /// </summary>
    public void ShowOverlay(bool fullscreenMode)
    {
        if (_overlay == null) return;
        _overlay.ShowOverlay();
        VideoOverlay.Background = fullscreenMode ? new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) : null;
    }

    /// <summary>
    /// Makes the video host visible and laid out, so its native handle exists before playback
    /// starts, then passes that handle to the player. Every Play path calls this just before
    /// telling the engine to play.
    /// </summary>
    public void EnsureVideoHandle()
    {
        Video.Visibility = Visibility.Visible;
        Video.UpdateLayout();
        if (Video.Hwnd != IntPtr.Zero && AppState.Engine.Player != null)
            AppState.Engine.Player.Hwnd = Video.Hwnd;
    }

    /// <summary>
    /// Saves the resume point before stopping, because SaveResumeNow needs the engine still in VOD
    /// mode with a valid time. A failing Stop is ignored so that the window still closes.
    /// </summary>
    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        SaveResumeNow();
        Store.SaveSettings();
        try { AppState.Engine.Stop(); } catch { }
    }

    /// <summary>
    /// Builds one button per NavEntries item: a 20-px glyph column and a star-sized label column,
    /// with the section key stored in Tag for Nav_Click.
    /// </summary>
    void BuildNav()
    {
        NavItems.Children.Clear();
        _navButtons.Clear();
        foreach (var entry in NavEntries)
        {
            var content = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var glyph = new TextBlock
            {
                Text = entry.Glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var label = new TextBlock
            {
                Text = entry.Label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            Grid.SetColumn(label, 1);
            content.Children.Add(glyph);
            content.Children.Add(label);

            var button = new Button
            {
                Content = content,
                Tag = entry.Key,
                Style = (Style)FindResource("GhostButton"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 2, 0, 2),
            };
            button.Click += Nav_Click;
            NavItems.Children.Add(button);
            _navButtons[entry.Key] = button;
        }
        // The settings button comes from XAML. It is added to the map so it gets highlighted; it
        // gets no click handler here.
        _navButtons["settings"] = BtnNavSettings;
    }

    void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string key) GoSection(key);
    }

    /// <summary>
    /// Switches the shell to a section. It leaves fullscreen playback first, and playback continues
    /// only when the target is "live", where the guide can show it in its slot.
    /// </summary>
    public void GoSection(string key)
    {
        ExitPlayerFullscreen(key == "live");
        // ExitPlayerFullscreen returns early when not fullscreen, so this stop also covers leaving
        // playback from the windowed shell.
        if (key != "live") StopPlaybackForSectionChange();
        _section = key;
        Store.Settings.LastSection = key;

        // An unknown key falls back to the guide view, while _section keeps the unknown key.
        UserControl view = key switch
        {
            "live" => _guide ??= new GuideView(),
            "movies" => _movies ??= new MoviesView(),
            "series" => _series ??= new SeriesView(),
            "fav" => _favorites ??= new FavoritesView(),
            "radio" => _radio ??= new RadioView(),
            "continue" => _continue ??= new ContinueView(),
            "search" => _search ??= new SearchView(),
            "settings" => _settings ??= new SettingsView(),
            _ => _guide ??= new GuideView(),
        };
        SectionHost.Content = view;
        ShellGrid.Visibility = Visibility.Visible;
        NavRail.Visibility = Visibility.Visible;

        // The active button gets the accent brushes; every other button gets fixed translucent
        // white.
        foreach (var kv in _navButtons)
        {
            bool active = kv.Key == key;
            kv.Value.Background = active ? (Brush)FindResource("AccentDim")
                : new SolidColorBrush(Color.FromArgb(20, 0xFF, 0xFF, 0xFF));
            kv.Value.BorderBrush = active ? (Brush)FindResource("Accent")
                : new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
        }

        (view as IRefreshable)?.OnShown();
        // Sections other than live have no video slot, so the video surface is shrunk away.
        if (key != "live") SetVideoSlot(null, show: false);
        Keyboard.Focus(view);
        (view as IKeyNav)?.FocusEnter();
        PaintRail();
    }

    void Exit_Click(object sender, RoutedEventArgs e)
        => ShowConfirm("Изход", "Искаш ли да излезеш от NorriVik?", () => Close());

    /// <summary>
    /// The rail stays hidden on the login view, so no section can be opened before a connection
    /// exists.
    /// </summary>
    void ShowLogin()
    {
        StartupLayer.Visibility = Visibility.Collapsed;
        ShellGrid.Visibility = Visibility.Visible;
        NavRail.Visibility = Visibility.Collapsed;
        SetVideoSlot(null, show: false);
        _login ??= new LoginView();
        _login.Prefill();
        SectionHost.Content = _login;
        Keyboard.Focus(_login);
    }

    public async void OnLoginSucceeded() => await ConnectAsync();

    /// <summary>
    /// Signs in and opens the live guide, showing progress and errors on the startup layer. It is
    /// used at startup, after login and by Retry.
    /// </summary>
    public async Task ConnectAsync()
    {
        NavRail.Visibility = Visibility.Collapsed;
        ShowStartup("\uE774", "NorriVik", "Свързване със сървъра…", false);

        // The branding host wins over the account's saved host when both are present.
        string preferred = string.IsNullOrWhiteSpace(Whitelabel.Host) ? Store.Account.Host : Whitelabel.Host;
        // The preferred host is moved to the front without duplicating it. Example: hosts [A, B,
        // C] with preferred B become [B, A, C]. An empty list gets the preferred host even when it
        // is blank.
        var hosts = Whitelabel.Hosts.Count > 0 ? new List<string>(Whitelabel.Hosts) : new List<string>();
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            hosts.Remove(preferred);
            hosts.Insert(0, preferred);
        }
        if (hosts.Count == 0) hosts.Add(preferred);

        AuthResponse? auth = null;
        // Up to 10 rounds, each trying every host, with a 2.5 s pause after each failed round,
        // including the last one. When all fail, about 25 s of pauses come on top of the request
        // time.
        for (int attempt = 1; attempt <= 10 && auth == null; attempt++)
        {
            StartupMsg.Text = attempt == 1
                ? "Свързване със сървъра…"
                : $"Свързване със сървъра… (опит {attempt}/10)";
            foreach (var host in hosts)
            {
                // Credentials are set per host, so the client stays pointed at the host that
                // succeeded.
                AppState.Client.SetCredentials(host, Store.Account.Username, Store.Account.Password);
                try { auth = await AppState.Client.AuthenticateAsync(); }
                catch { auth = null; }
                // Only a user_info with auth equal to 1 counts as success. Any other reply, or an
                // exception, moves on to the next host.
                if (auth?.UserInfo != null && auth.UserInfo.auth == 1) break;
                auth = null;
            }
            if (auth == null) await Task.Delay(2500);
        }

        if (auth == null)
        {
            ShowStartup("\uE8CE", "Няма връзка",
                "Сървърът не отговаря или данните за вход са грешни. Провери интернета и опитай пак.", true);
            return;
        }
        // A server that accepts the login can still report an expired or blocked account, which
        // stops here with its status and end date.
        if (IsExpired(auth.UserInfo))
        {
            ShowStartup("\uE72E", "Абонаментът е изтекъл",
                "Състояние: " + auth.UserInfo.status + "\nВалиден до: " + ExpiryText(auth.UserInfo), true);
            return;
        }

        AppState.Auth = auth;
        AppState.SyncServerTime(auth);
        NavUser.Text = auth.UserInfo.username;

        try
        {
            // Loads the full channel list with its refresh flag set to true, then the live
            // categories, before the guide is shown.
            var channels = await AppState.AllLiveAsync(true);
            AppState.LiveCategories = await AppState.Client.LiveCategoriesAsync();
            StartupLayer.Visibility = Visibility.Collapsed;
            GoSection("live");

            // The EPG refresh runs in the background and is not awaited, so the guide appears at
            // once; its failures are ignored.
            _ = Task.Run(async () =>
            {
                try { await AppState.Epg.RefreshAsync(AppState.Client, channels, false); }
                catch { }
            });

            // Auto-start of the last channel. Its category is loaded so that zapping moves within
            // that category. If that lookup fails, the entry from the full list plays without a
            // new playlist.
            if (Store.Settings.StartLastChannel && Store.Settings.LastChannelId != 0)
            {
                var ch = channels.FirstOrDefault(c => c.stream_id == Store.Settings.LastChannelId);
                if (ch != null)
                {
                    try
                    {
                        var list = await AppState.Client.LiveStreamsAsync(ch.category_id);
                        var cur = list.FirstOrDefault(c => c.stream_id == ch.stream_id);
                        if (cur != null)
                        {
                            ch = cur;
                            SetPlaybackList(list, cur);
                        }
                    }
                    catch { }
                    PlayLive(ch, true);
                }
            }
        }
        catch (Exception ex)
        {
            ShowStartup("\uE8CE", "Грешка при зареждане", ex.Message, true);
        }
    }

    /// <summary>
    /// Treats a missing user as expired. A status containing expired, disabled or banned also
    /// counts. Otherwise exp_date is read as Unix seconds, and zero or an unparseable value means
    /// no expiry. Example: "1700000000" becomes 1,700,000,000,000 ms and is compared with the
    /// current UTC ms.
    /// </summary>
    static bool IsExpired(UserInfo? u)
    {
        if (u == null) return true;
        var status = (u.status ?? "").ToLowerInvariant();
        if (status.Contains("expired") || status.Contains("disabled") || status.Contains("banned")) return true;
        if (long.TryParse(u.exp_date, out long exp) && exp > 0)
            return exp * 1000 < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return false;
    }

    /// <summary>
    /// Formats exp_date (Unix seconds) as a local dd.MM.yyyy date. Without a positive value it
    /// returns the no-expiry label.
    /// </summary>
    public static string ExpiryText(UserInfo? u)
    {
        if (u != null && long.TryParse(u.exp_date, out long exp) && exp > 0)
            return DateTimeOffset.FromUnixTimeSeconds(exp).LocalDateTime.ToString("dd.MM.yyyy");
        return "безсрочен";
    }

    /// <summary>
    /// Buttons are shown only for error states; Retry gets focus so keyboard users can act at once.
    /// </summary>
    void ShowStartup(string glyph, string title, string msg, bool buttons)
    {
        StartupIcon.Text = glyph;
        StartupTitle.Text = title;
        StartupMsg.Text = msg;
        StartupButtons.Visibility = buttons ? Visibility.Visible : Visibility.Collapsed;
        StartupLayer.Visibility = Visibility.Visible;
        if (buttons) BtnRetry.Focus();
    }

    async void BtnRetry_Click(object sender, RoutedEventArgs e) => await ConnectAsync();

    /// <summary>
    /// Stops playback and forgets the account and cached playlist before returning to login.
    /// </summary>
    void BtnChangeAccount_Click(object sender, RoutedEventArgs e)
    {
        AppState.Engine.Stop();
        Store.ClearAccount();
        AppState.InvalidatePlaylist();
        StartupLayer.Visibility = Visibility.Collapsed;
        ShowLogin();
    }

    /// <summary>
    /// Same as changing account, and also drops the cached views, so account-specific data is
    /// rebuilt.
    /// </summary>
    public void Logout()
    {
        AppState.Engine.Stop();
        Store.ClearAccount();
        AppState.InvalidatePlaylist();
        _guide = null;
        _movies = null;
        _series = null;
        _favorites = null;
        _continue = null;
        _search = null;
        _settings = null;
        ShowLogin();
    }

    /// <summary>
    /// Places the video in one of three ways. A visible slot gets its exact rectangle. A null slot
    /// with show true stretches the video over the whole window for fullscreen. Otherwise the video
    /// is shrunk to 1x1 at the top-left instead of being collapsed.
    /// </summary>
    public void SetVideoSlot(FrameworkElement? slot, bool show = true)
    {
        _videoSlot = slot;
        // A slot that is not visible would give a rectangle of zero size, so it is treated as a
        // request to hide.
        if (slot != null && !slot.IsVisible) show = false;

        if (!show)
        {
            _videoSlot = null;
            _lastVideoRect = Rect.Empty;
            Video.HorizontalAlignment = HorizontalAlignment.Left;
            Video.VerticalAlignment = VerticalAlignment.Top;
            Video.Margin = new Thickness(0);
            Video.Width = 1;
            Video.Height = 1;
            SyncSwitchCover(true);
            return;
        }

        if (slot == null)
        {
            Video.HorizontalAlignment = HorizontalAlignment.Stretch;
            Video.VerticalAlignment = VerticalAlignment.Stretch;
            Video.Margin = new Thickness(0);
            Video.Width = double.NaN;
            Video.Height = double.NaN;
            _lastVideoRect = Rect.Empty;
            SyncSwitchCover(true);
            return;
        }

        // Forced, so the rectangle is applied even when it equals the last one.
        UpdateVideoRect(true);
    }

    /// <summary>
    /// Keeps SwitchCover on the same bounds as the video, so during a channel switch it covers
    /// exactly the area where the video shows. PlayLive shows the cover and the Playing event
    /// collapses it.
    /// </summary>
    void SyncSwitchCover(bool stretch)
    {
        if (stretch)
        {
            SwitchCover.HorizontalAlignment = HorizontalAlignment.Stretch;
            SwitchCover.VerticalAlignment = VerticalAlignment.Stretch;
            SwitchCover.Margin = new Thickness(0);
            SwitchCover.Width = double.NaN;
            SwitchCover.Height = double.NaN;
            return;
        }
        SwitchCover.HorizontalAlignment = HorizontalAlignment.Left;
        SwitchCover.VerticalAlignment = VerticalAlignment.Top;
        SwitchCover.Margin = Video.Margin;
        SwitchCover.Width = Video.Width;
        SwitchCover.Height = Video.Height;
    }

    /// <summary>
    /// Maps the slot's top-left point into RootGrid coordinates and positions the video there by
    /// margin with a fixed size. Example: a slot at (300, 120) sized 640x360 gives Margin (300,
    /// 120, 0, 0), Width 640 and Height 360.
    /// </summary>
    void UpdateVideoRect(bool force = false)
    {
        if (_videoSlot == null) return;
        if (!_videoSlot.IsVisible) { SetVideoSlot(null, show: false); return; }
        try
        {
            var origin = _videoSlot.TransformToVisual(RootGrid).Transform(new Point(0, 0));
            var rect = new Rect(origin.X, origin.Y, _videoSlot.ActualWidth, _videoSlot.ActualHeight);
            // Below 8 px the slot is probably mid-layout, so the last good rectangle stays.
            if (rect.Width < 8 || rect.Height < 8) return;
            if (!force && _lastVideoRect == rect) return;
            _lastVideoRect = rect;
            Video.HorizontalAlignment = HorizontalAlignment.Left;
            Video.VerticalAlignment = VerticalAlignment.Top;
            Video.Margin = new Thickness(rect.X, rect.Y, 0, 0);
            Video.Width = rect.Width;
            Video.Height = rect.Height;
            SyncSwitchCover(false);
        }
        catch { }
    }

    /// <summary>
    /// Restarting the timer gives the newest toast its full duration, even if an earlier toast was
    /// still showing.
    /// </summary>
    public void ShowToast(string text, int seconds = 3)
    {
        ToastText.Text = text;
        Toast.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
        _toastTimer.Start();
    }

    /// <summary>
    /// Reuses the single dialog layer. The PIN box is hidden and onOk runs on OK or Enter.
    /// </summary>
    public void ShowConfirm(string title, string msg, Action onOk)
    {
        DlgTitle.Text = title;
        DlgMsg.Text = msg;
        DlgPin.Visibility = Visibility.Collapsed;
        DlgOk.Content = "Добре";
        _dlgOk = onOk;
        DialogLayer.Visibility = Visibility.Visible;
        DlgOk.Focus();
    }

    /// <summary>
    /// The OK action compares the PIN with the stored parental PIN. A wrong PIN shows a toast, and
    /// the dialog has already closed by then.
    /// </summary>
    public void ShowPinDialog(string title, Action onOk)
    {
        DlgTitle.Text = title;
        DlgMsg.Text = "Въведи PIN за родителски контрол.";
        DlgPin.Password = "";
        DlgPin.Visibility = Visibility.Visible;
        DlgOk.Content = "Отключи";
        _dlgOk = () =>
        {
            if (DlgPin.Password == Store.Settings.ParentalPin) onOk?.Invoke();
            else ShowToast("Грешен PIN", 3);
        };
        DialogLayer.Visibility = Visibility.Visible;
        DlgPin.Focus();
    }

    /// <summary>
    /// The callback is cleared before it runs, so a callback that opens another dialog keeps its
    /// own new _dlgOk.
    /// </summary>
    void DlgOk_Click(object? sender, RoutedEventArgs e)
    {
        var ok = _dlgOk;
        _dlgOk = null;
        DialogLayer.Visibility = Visibility.Collapsed;
        ok?.Invoke();
    }

    void DlgCancel_Click(object? sender, RoutedEventArgs e)
    {
        _dlgOk = null;
        DialogLayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// While true, HandleKey keeps all keys except Enter and Escape away from the shell and player.
    /// </summary>
    public bool DialogOpen => DialogLayer.Visibility == Visibility.Visible;

    /// <summary>
    /// Toggles a borderless maximized window that is separate from player fullscreen. Setting
    /// Normal first makes the switch to Maximized take effect even when the window was already
    /// maximized, so the borderless style applies.
    /// </summary>
    public void ToggleWindowFullscreen()
    {
        if (!_windowFullscreen)
        {
            _prevState = WindowState;
            _prevStyle = WindowStyle;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            _windowFullscreen = true;
            return;
        }
        WindowStyle = _prevStyle;
        ResizeMode = ResizeMode.CanResize;
        WindowState = _prevState;
        _windowFullscreen = false;
    }

    /// <summary>
    /// A window that has no HwndSource yet gets its hook once SourceInitialized fires.
    /// </summary>
    public void HookKeys(Window window)
    {
        if (PresentationSource.FromVisual(window) is System.Windows.Interop.HwndSource src)
            src.AddHook(KeyHook);
        else
            window.SourceInitialized += (_, _) =>
            {
                if (PresentationSource.FromVisual(window) is System.Windows.Interop.HwndSource s)
                    s.AddHook(KeyHook);
            };
    }

    /// <summary>
    /// Win32 message codes for key down, character input and system key down (keys pressed with
    /// Alt).
    /// </summary>
    const int WM_KEYDOWN = 0x0100, WM_CHAR = 0x0102, WM_SYSKEYDOWN = 0x0104;


    /// <summary>
    /// Last key and the time it reached HandleKey, used to drop repeats.
    /// </summary>
    Key _lastKey;
    long _lastKeyAt;

    /// <summary>
    /// Turns raw window messages into WPF keys. Key-down messages use the virtual key code, and
    /// character messages map a few letters, digits and space. Setting handled stops further
    /// processing of the message; exceptions are swallowed because this runs inside the window
    /// procedure.
    /// </summary>
    nint KeyHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        try
        {
            if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN)
            {
                var key = KeyInterop.KeyFromVirtualKey(wParam.ToInt32());
                if (key != Key.None && HandleKey(key)) handled = true;
            }
            else if (msg == WM_CHAR)
            {
                var key = FromChar((char)wParam.ToInt32());
                if (key != Key.None && HandleKey(key)) handled = true;
            }
        }
        catch { }
        return nint.Zero;
    }

    /// <summary>
    /// Digits map by offset into the contiguous D0 to D9 values, so '7' becomes Key.D0 + 7, which
    /// is Key.D7. Only the letters used as player shortcuts are mapped; everything else becomes
    /// Key.None.
    /// </summary>
    static Key FromChar(char c)
    {
        c = char.ToLowerInvariant(c);
        if (c >= '0' && c <= '9') return Key.D0 + (c - '0');
        return c switch { 'i' => Key.I, 'm' => Key.M, 'k' => Key.K, 'l' => Key.L, 'f' => Key.F, ' ' => Key.Space,
            's' => Key.S, _ => Key.None };
    }

    /// <summary>
    /// Commits number entry when _numTimer fires. A double click on the overlay toggles window
    /// fullscreen; any other click shows the bar. The first click of a double click therefore shows
    /// the bar too.
    /// </summary>
    void InitInput()
    {
        _numTimer.Tick += (_, _) => { _numTimer.Stop(); CommitNumberEntry(); };
        HookKeys(this);
        VideoOverlay.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) ToggleWindowFullscreen();
            else RevealBar();
        };

        // If the bar is already visible, movement only restarts its 4 s hide countdown.
        VideoOverlay.MouseMove += (_, _) =>
        {
            if ((DateTime.UtcNow - _lastMouseReveal).TotalMilliseconds < 400) return;
            _lastMouseReveal = DateTime.UtcNow;
            if (InfoBar.Visibility != Visibility.Visible) RevealBar();
            else _barShownAt = DateTime.UtcNow;
        };
    }

    /// <summary>
    /// True when focus is in a text or password box; letter shortcuts and navigation then stay out
    /// of the way.
    /// </summary>
    static bool IsTyping()
    {
        var f = Keyboard.FocusedElement;
        return f is TextBox || f is PasswordBox;
    }

    /// <summary>
    /// The wheel changes volume in steps of 5, and only in player fullscreen.
    /// </summary>
    void OnAnyMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_playerFullscreen) return;
        var eng = AppState.Engine;
        eng.Volume += e.Delta > 0 ? 5 : -5;
        ShowToast($"Звук: {eng.Volume}%", 1);
        e.Handled = true;
    }

    void OnAnyKeyDown(object sender, KeyEventArgs e)
    {
        if (HandleKey(e.Key)) e.Handled = true;
    }

    /// <summary>
    /// One press can reach here more than once, through the key-down message, the character message
    /// and the PreviewKeyDown class handler. The same key within 60 ms is therefore reported as
    /// handled and dropped. A dropped repeat does not update the timestamp, so with auto-repeat
    /// every 33 ms every second repeat gets through.
    /// </summary>
    public bool HandleKey(Key key)
    {

        long now = Environment.TickCount64;
        if (key == _lastKey && now - _lastKeyAt < 60) return true;
        _lastKey = key;
        _lastKeyAt = now;

        // While the dialog is open, Enter and Escape act as OK and Cancel. Other keys are left
        // unhandled, so typing into the PIN box still works.
        if (DialogOpen)
        {
            if (key == Key.Enter) { DlgOk_Click(null, null!); return true; }
            if (key == Key.Escape) { DlgCancel_Click(null, null!); return true; }
            return false;
        }

        // F11 always toggles window fullscreen, and F does too unless a text box has focus.
        if (key == Key.F11 || (key == Key.F && !IsTyping()))
        { ToggleWindowFullscreen(); return true; }

        if (IsTyping()) return false;

        if (!_playerFullscreen) return ShellKeys(key);

        return PlayerKeys(key);
    }

    /// <summary>
    /// Player controls. Returning false lets unlisted keys reach the focused control.
    /// </summary>
    bool PlayerKeys(Key key)
    {
        var eng = AppState.Engine;
        bool live = eng.Mode == PlayMode.Live;
        switch (key)
        {
            case Key.Escape:
                // Escape first closes the track menu, then leaves window fullscreen, and only then
                // leaves the player.
                if (TrackMenu.Visibility == Visibility.Visible) { TrackMenu.Visibility = Visibility.Collapsed; break; }
                if (_windowFullscreen) ToggleWindowFullscreen(); else BackFromPlayer();
                break;
            case Key.Enter: if (TrackMenu.Visibility == Visibility.Visible) break; BackFromPlayer(); break;
            case Key.Back: BackFromPlayer(); break;

            case Key.Up:
            case Key.PageUp:
                if (TrackMenu.Visibility == Visibility.Visible) break;
                // In live and archive mode, Up and Down change channel through the debounced zap;
                // in VOD they only show the bar.
                if (live || eng.Mode == PlayMode.Archive) Zap(+1); else RevealBar();
                break;
            case Key.Down:
            case Key.PageDown:
                if (TrackMenu.Visibility == Visibility.Visible) break;
                if (live || eng.Mode == PlayMode.Archive) Zap(-1); else RevealBar();
                break;
            // Left in live mode starts archive playback just behind live. In archive mode it steps
            // back 20 s of wall-clock time. In VOD mode it seeks back 20 s.
            case Key.Left:
                if (live) RewindLive();
                else if (eng.Mode == PlayMode.Archive) SeekArchiveToAbs(ArchiveAbsPositionMs - 20000);
                else { eng.SeekBy(-20000); RevealBar(); }
                break;
            case Key.Right:
                // Right in live mode cannot go past live, so it only shows the bar.
                if (live) RevealBar();
                else if (eng.Mode == PlayMode.Archive) SeekArchiveToAbs(ArchiveAbsPositionMs + 20000);
                else { eng.SeekBy(20000); RevealBar(); }
                break;
            case Key.Space:
            case Key.K:
                eng.TogglePause();
                // Pins the bar while paused, so the paused position stays visible.
                _barPinned = !eng.IsPlaying;
                RevealBar();
                break;
            case Key.I:
                {
                    if (InfoBar.Visibility == Visibility.Visible && !_barPinned) HideBar(); else RevealBar();
                    break;
                }
            case Key.S:
                ToggleTrackMenu();
                break;
            case Key.M:
                eng.Mute = !eng.Mute;
                ShowToast(eng.Mute ? "Звукът е изключен" : "Звукът е включен", 1);
                break;
            case Key.Add: case Key.OemPlus:
                eng.Volume += 5;
                ShowToast($"Звук: {eng.Volume}%", 1);
                break;
            case Key.Subtract: case Key.OemMinus:
                eng.Volume -= 5;
                ShowToast($"Звук: {eng.Volume}%", 1);
                break;
            case Key.L:
                if (eng.Mode == PlayMode.Archive) BackToLiveNow();
                break;
            case Key.D0: case Key.D1: case Key.D2: case Key.D3: case Key.D4:
            case Key.D5: case Key.D6: case Key.D7: case Key.D8: case Key.D9:
                AppendNumber((char)('0' + (key - Key.D0)));
                break;
            case Key.NumPad0: case Key.NumPad1: case Key.NumPad2: case Key.NumPad3: case Key.NumPad4:
            case Key.NumPad5: case Key.NumPad6: case Key.NumPad7: case Key.NumPad8: case Key.NumPad9:
                AppendNumber((char)('0' + (key - Key.NumPad0)));
                break;
            default: return false;
        }
        return true;

    }

    /// <summary>
    /// Live keeps playing and returns to the guide, which can re-attach its slot. Archive and VOD
    /// are stopped first, and the last section is reopened.
    /// </summary>
    void BackFromPlayer()
    {
        ExitPlayerFullscreen(AppState.Engine.Mode == PlayMode.Live);
        if (AppState.Engine.Mode == PlayMode.Live) GoSection("live");
        else { StopPlaybackForSectionChange(); GoSection(_section == "" ? "live" : _section); }
    }

    /// <summary>
    /// Rail focus is tracked here and drawn by PaintRail, separately from WPF keyboard focus.
    /// </summary>
    bool _railFocused;
    int _railIndex;

    /// <summary>
    /// Rail order: NavEntries keys followed by "settings", matching the buttons built in BuildNav.
    /// </summary>
    List<string> RailKeys()
    {
        var keys = NavEntries.Select(e => e.Key).ToList();
        keys.Add("settings");
        return keys;
    }

    /// <summary>
    /// The focused entry gets a 2-px accent border and the active section a 1-px accent border.
    /// Everything else gets a faint white border.
    /// </summary>
    void PaintRail()
    {
        var keys = RailKeys();
        for (int i = 0; i < keys.Count; i++)
        {
            if (!_navButtons.TryGetValue(keys[i], out var b)) continue;
            bool focused = _railFocused && i == _railIndex;
            bool active = keys[i] == _section;
            b.BorderBrush = focused ? (Brush)FindResource("Accent")
                : active ? (Brush)FindResource("Accent")
                : new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
            b.BorderThickness = new Thickness(focused ? 2 : 1);
        }
    }

    /// <summary>
    /// Rail focus starts on the current section, or on the first entry when the section is not in
    /// the rail.
    /// </summary>
    public void FocusRail()
    {
        _railFocused = true;
        var keys = RailKeys();
        int i = keys.IndexOf(_section); _railIndex = i >= 0 ? i : 0;
        PaintRail();
    }

    /// <summary>
    /// Hands keyboard navigation back to the section view.
    /// </summary>
    void LeaveRail()
    {
        if (!_railFocused) return;
        _railFocused = false;
        PaintRail();
        (SectionHost.Content as IKeyNav)?.FocusEnter();
    }

    /// <summary>
    /// F5 refreshes everything from any shell state. While the rail is focused it takes the arrows,
    /// Enter, Back and Escape; otherwise the section view gets the key first.
    /// </summary>
    bool ShellKeys(Key key)
    {

        if (key == Key.F5) { RefreshEverything(); return true; }

        if (_railFocused)
        {
            var keys = RailKeys();
            switch (key)
            {
                // Wraps around: with 8 entries, Up from index 0 gives (0 - 1 + 8) % 8 = 7.
                case Key.Up: _railIndex = (_railIndex - 1 + keys.Count) % keys.Count; PaintRail(); return true;
                case Key.Down: _railIndex = (_railIndex + 1) % keys.Count; PaintRail(); return true;
                case Key.Right: LeaveRail(); return true;
                case Key.Enter:
                    _railFocused = false;
                    GoSection(keys[_railIndex]);
                    (SectionHost.Content as IKeyNav)?.FocusEnter();
                    PaintRail();
                    return true;
                case Key.Back:
                case Key.Escape:
                    _railFocused = false; PaintRail();
                    // Back from the rail returns to the running player in fullscreen, or to the
                    // live guide when nothing plays.
                    if (AppState.Engine.Mode != PlayMode.None) EnterPlayerFullscreen();
                    else GoSection("live");
                    return true;
            }
            return false;
        }

        if (SectionHost.Content is IKeyNav keyNav && keyNav.HandleKey(key)) return true;

        // Keys the view did not use, such as Left at its edge or Escape, move focus to the rail.
        if (key == Key.Left || key == Key.Escape || key == Key.Back) { FocusRail(); return true; }
        return false;
    }

    /// <summary>
    /// Keeps only the last 4 digits, so typing 1,2,3,4,5 shows 2345. Each digit restarts the 1.2 s
    /// commit timer.
    /// </summary>
    void AppendNumber(char digit)
    {
        _numBuffer += digit;
        if (_numBuffer.Length > 4) _numBuffer = _numBuffer[^4..];
        ZapNum.Text = _numBuffer;
        ZapName.Text = "";
        ZapToast.Visibility = Visibility.Visible;
        _numTimer.Stop();
        _numTimer.Start();
    }
    /// <summary>
    /// Looks the number up by channel number (num), not stream id, and only within the current
    /// playlist.
    /// </summary>
    void CommitNumberEntry()
    {
        var num = _numBuffer;
        _numBuffer = "";
        ZapToast.Visibility = Visibility.Collapsed;
        if (!int.TryParse(num, out int n)) return;
        var ch = _playList.FirstOrDefault(c => c.num == n);
        if (ch == null) { ShowToast($"Няма канал {n}", 3); return; }
        _playIndex = _playList.FindIndex(c => c.stream_id == ch.stream_id);
        PlayLive(ch, true);
    }

    /// <summary>
    /// Drops cached playlist and EPG data, reloads channels and categories, and rebuilds the guide.
    /// The EPG refresh is forced (true) and runs in the background.
    /// </summary>
    public async void RefreshEverything()
    {
        ShowToast("Обновяване…", 3);
        AppState.InvalidatePlaylist();
        AppState.Epg.ClearMemory();
        try
        {
            var channels = await AppState.AllLiveAsync(true);
            AppState.LiveCategories = await AppState.Client.LiveCategoriesAsync();
            _guide?.ReloadAll();

            _ = Task.Run(() => AppState.Epg.RefreshAsync(AppState.Client, channels, true));
            ShowToast("Плейлистът е обновен", 3);
        }
        catch (Exception ex) { ShowToast("Грешка: " + ex.Message, 3); }
    }

    /// <summary>
    /// Windows power API: the continuous flags keep the display and system awake while playback
    /// runs, and ES_CONTINUOUS alone clears that request again.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);
    static void KeepScreenAwake(bool on) =>
        SetThreadExecutionState(on ? 0x80000003u /*ES_CONTINUOUS|ES_SYSTEM_REQUIRED|ES_DISPLAY_REQUIRED*/ : 0x80000000u /*ES_CONTINUOUS*/);

    /// <summary>
    /// Engine events are marshalled onto the dispatcher before any control is touched.
    /// </summary>
    void HookEngineEvents()
    {
        var eng = AppState.Engine;

        // Shows the buffering message only if playback still has not resumed 600 ms after the
        // Buffering event.
        _bufferHold.Tick += (_, _) =>
        { _bufferHold.Stop(); if (!AppState.Engine.IsPlaying) ShowStatus("Буфериране…"); };
        // Once frames play, this removes the status and the switch cover and requests the
        // stay-awake state.
        eng.Playing += () => Dispatcher.BeginInvoke(() => { HideStatus(); UpdatePlayGlyph(); SwitchCover.Visibility = Visibility.Collapsed; _bufferHold.Stop(); KeepScreenAwake(true); });
        eng.Buffering += () => Dispatcher.BeginInvoke(() => { if (!eng.IsPlaying) _bufferHold.Start(); });
        eng.Error += msg => Dispatcher.BeginInvoke(() => ShowStatus(msg));
        eng.EndReached += () => Dispatcher.BeginInvoke(OnPlaybackEnded);
        // The open track menu is refilled when tracks appear, for example after a stream starts.
        eng.TracksChanged += () => Dispatcher.BeginInvoke(() =>
        { if (TrackMenu.Visibility == Visibility.Visible) FillTrackMenu(); });

        _tick.Tick += (_, _) => OnTick();
        _tick.Start();

        _zapTimer.Tick += (_, _) => { _zapTimer.Stop(); CommitZap(); };

        _resumeTimer.Tick += (_, _) => SaveResumeNow();
    }

    /// <summary>
    /// A null channel list becomes empty. The index is -1 when current is null or missing from the
    /// list.
    /// </summary>
    public void SetPlaybackList(IEnumerable<LiveStream> channels, LiveStream current)
    {
        _playList = channels?.ToList() ?? new();
        _playIndex = current == null ? -1 : _playList.FindIndex(c => c.stream_id == current.stream_id);
    }

    /// <summary>
    /// Starts live playback of a channel. It clears archive and resume state, remembers the channel
    /// for the next start, and keeps _playIndex in line with the channel.
    /// </summary>
    public void PlayLive(LiveStream ch, bool goFullscreen = false)
    {
        if (ch == null) return;
        AppState.CurrentChannel = ch;
        _archiveChannel = null;
        _archivePrograms.Clear();
        _archiveStreamStartMs = 0;
        _resumeKey = "";
        _liveFormat = "ts";
        Store.Settings.LastChannelId = ch.stream_id;
        Store.SaveSettings();
        UpdateRadioStage(ch);
        // For video channels the cover hides the old picture until the Playing event removes it.
        if (!ch.IsRadio) SwitchCover.Visibility = Visibility.Visible;

        // Callers that did not call SetPlaybackList still get a correct index if the channel is in
        // the list. If it is not, the old index stays.
        if (_playIndex < 0 || _playIndex >= _playList.Count || _playList[_playIndex].stream_id != ch.stream_id)
        {
            int found = _playList.FindIndex(c => c.stream_id == ch.stream_id);
            if (found >= 0) _playIndex = found;
        }

        HideStatus();
        // Fullscreen comes before EnsureVideoHandle, so the video is already stretched and visible
        // when its handle goes to the player.
        if (goFullscreen) EnterPlayerFullscreen();
        EnsureVideoHandle();
        AppState.Engine.PlayLive(AppState.Client.LiveUrl(ch.stream_id, _liveFormat), _liveFormat, true);
        LoadEpgForBar(ch);
        RevealBar();
        UpdateBarStatic();
        StartStallWatch();
    }

    /// <summary>
    /// Resets the stall counters for a new stream. The timer is never stopped in this class, so the
    /// IsEnabled check keeps the handler from being added twice.
    /// </summary>
    void StartStallWatch()
    {
        _lastSeenTime = -1;
        _stallStrikes = 0;
        if (!_stallWatch.IsEnabled)
        {
            _stallWatch.Tick += (_, _) => CheckStall();
            _stallWatch.Start();
        }
    }

    int _stallStrikes;
    /// <summary>
    /// Reopens a live stream whose engine time has not moved for three checks in a row. Example:
    /// samples 10000, 10000, 10000, 10000 give strikes 1, 2 and 3, so recovery starts at the fourth
    /// check, about 12 s after the first sample. Pausing or leaving live mode resets the count.
    /// </summary>
    void CheckStall()
    {
        var eng = AppState.Engine;
        if (eng.Mode != PlayMode.Live || !eng.IsPlaying) { _stallStrikes = 0; return; }

        long t = eng.Time;
        bool stalled = _lastSeenTime >= 0 && t == _lastSeenTime;
        _stallStrikes = stalled ? _stallStrikes + 1 : 0;
        _lastSeenTime = t;

        if (_stallStrikes < 3) return;
        _stallStrikes = 0;

        var ch = AppState.CurrentChannel;
        if (ch == null) return;
        ShowStatus("Възстановяване…");
        EnsureVideoHandle();
        eng.PlayLive(AppState.Client.LiveUrl(ch.stream_id, _liveFormat), _liveFormat, true);
    }

    /// <summary>
    /// The old programs are cleared at once, so the bar does not show the previous channel's
    /// schedule while the fetch runs. A result that arrives after cancellation is discarded.
    /// </summary>
    async void LoadEpgForBar(LiveStream ch)
    {
        _epgCts?.Cancel();
        _epgCts = new CancellationTokenSource();
        var ct = _epgCts.Token;
        _fsPrograms = new();
        try
        {
            var list = await AppState.Epg.GetAsync(AppState.Client, ch, ct);
            if (ct.IsCancellationRequested) return;
            _fsPrograms = list ?? new();
            if (_fsPrograms.Count > 0) ArchiveTime.Learn(_fsPrograms[0]);
            UpdateBarDynamic();
        }
        catch { }
    }

    /// <summary>
    /// The wrap must handle negative steps, because C# % can return a negative result. Example: 5
    /// channels, index 0, delta -1 gives ((-1 % 5) + 5) % 5 = 4.
    /// </summary>
    void Zap(int delta)
    {
        if (_playList.Count == 0) return;
        if (_playIndex < 0) _playIndex = 0;
        _playIndex = (((_playIndex + delta) % _playList.Count) + _playList.Count) % _playList.Count;
        var ch = _playList[_playIndex];
        ShowZapToast(ch);
        RevealBar();
        _zapTimer.Stop();
        _zapTimer.Start();
    }
    /// <summary>
    /// Opens the channel chosen by the last zap and keeps the current fullscreen state.
    /// </summary>
    void CommitZap()
    {
        if (_playIndex < 0 || _playIndex >= _playList.Count) return;
        ZapToast.Visibility = Visibility.Collapsed;
        PlayLive(_playList[_playIndex], _playerFullscreen);
    }
    void ShowZapToast(LiveStream ch)
    {
        ZapNum.Text = ch.num > 0 ? ch.num.ToString() : "";
        ZapName.Text = ch.name ?? "";
        ZapToast.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// startMs is where playback starts, used for resume. CurrentChannel is cleared, so the bar
    /// shows the title instead of channel details.
    /// </summary>
    public void PlayVod(string url, string title, string poster, string resumeKey, long startMs = 0)
    {
        _archiveChannel = null;
        _archivePrograms.Clear();
        _archiveStreamStartMs = 0;
        AppState.CurrentChannel = null;
        _resumeKey = resumeKey ?? "";
        _resumeTitle = title ?? "";
        _resumePoster = poster ?? "";
        _resumeUrl = url;
        HideStatus();
        EnterPlayerFullscreen();
        EnsureVideoHandle();
        AppState.Engine.PlayVod(url, startMs);
        RevealBar();
        UpdateBarStatic();
        _resumeTimer.Start();
    }

    /// <summary>
    /// Plays a past programme from its start. A null programmes list becomes a list holding just
    /// that programme.
    /// </summary>
    public void PlayArchive(LiveStream ch, List<EpgProgram> programs, EpgProgram program)
    {
        if (ch == null || program == null) return;
        AppState.CurrentChannel = ch;
        LoadEpgForBar(ch);
        _archiveChannel = ch;
        _archivePrograms = programs ?? new List<EpgProgram> { program };
        ArchiveTime.Learn(program);
        EnterPlayerFullscreen();
        OpenArchiveAt(program.StartMs);
        RevealBar();
    }

    /// <summary>
    /// Switches a live channel to archive playback just behind live. Example: at 20:00:00 during a
    /// programme that began at 19:30, start becomes 19:59:45; OpenArchiveAt then limits it to
    /// 19:59:40 and rounds it down to 19:59:00. The programme start is used only if it began less
    /// than 15 s ago.
    /// </summary>
    public void RewindLive()
    {
        var ch = AppState.CurrentChannel ?? _archiveChannel;
        if (ch == null) { ShowToast("Няма избран канал", 3); return; }
        // Only channels with tv_archive equal to 1 offer timeshift.
        if (ch.tv_archive != 1)
        {
            ShowToast("Този канал няма запис — няма как да се върне назад", 3);
            return;
        }

        long now = AppState.NowMs();
        var programs = _fsPrograms.Count > 0 ? _fsPrograms : _archivePrograms;
        if (programs.Count > 0) ArchiveTime.Learn(programs[0]);

        var live = programs.Count > 0 ? programs.FirstOrDefault(p => p.IsLive(now)) : null;
        long start = live != null ? Math.Max(live.StartMs, now - 15000) : now - 15000;

        _archiveChannel = ch;
        _archivePrograms = programs;
        OpenArchiveAt(start);
        RevealBar();
    }

    /// <summary>
    /// Opens a timeshift window. The start is at least 20 s behind now and rounded down to a whole
    /// minute, and the window length in minutes is the time up to now rounded up plus 5, kept
    /// between 10 and 240. Example: start 19:59:00 at 20:00:00 gives 1 + 5 = 6, raised to 10. A
    /// playFromAbsMs later than the start becomes a seek once the stream is seekable.
    /// </summary>
    void OpenArchiveAt(long absStartMs, long playFromAbsMs = 0)
    {
        var ch = _archiveChannel;
        if (ch == null) return;

        long now = AppState.NowMs();
        if (absStartMs > now - 20000) absStartMs = now - 20000;
        absStartMs -= absStartMs % 60000;

        int mins = (int)Math.Ceiling((now - absStartMs) / 60000.0) + 5;
        mins = Math.Clamp(mins, 10, 240);

        string stamp = ArchiveTime.Literal(absStartMs);

        string url = AppState.Client.TimeshiftUrl(ch.stream_id, stamp, mins, "m3u8");
        _archiveStreamStartMs = absStartMs;
        // The time origin is unknown for the new stream until ArchiveAbsPositionMs sees its first
        // positive time.
        _archiveTimeBase = -1;
        _archiveWantMs = playFromAbsMs > absStartMs ? playFromAbsMs : absStartMs;
        ArchiveLog($"отварям прозорец от {Hm(absStartMs)} за {mins} мин  ({stamp})");
        HideStatus();
        EnsureVideoHandle();
        AppState.Engine.PlayArchive(url, absStartMs);
        UpdateBarStatic();
    }

    /// <summary>
    /// Local HH:mm:ss for log lines; "-" for values that are not positive.
    /// </summary>
    static string Hm(long absMs)
        => absMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(absMs).LocalDateTime.ToString("HH:mm:ss") : "-";

    /// <summary>
    /// Appends a timestamped line to archive.log in the store folder; write failures are ignored.
    /// </summary>
    static void ArchiveLog(string line)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(Store.Dir, "archive.log"),
                $"{DateTime.Now:HH:mm:ss} {line}\n");
        }
        catch { }
    }

    /// <summary>
    /// Wall-clock position in archive playback. A seekable stream with a known length is treated as
    /// starting at 0. Otherwise the first positive engine time becomes the origin. Example: window
    /// 19:59:00, first time 5000 and later 65000 gives 20:00:00. The getter sets _archiveTimeBase
    /// on first use.
    /// </summary>
    long ArchiveAbsPositionMs
    {
        get
        {
            long t = AppState.Engine.Time;
            if (ArchiveZeroBased) return _archiveStreamStartMs + (t > 0 ? t : 0);
            if (_archiveTimeBase < 0)
            {
                if (t <= 0) return _archiveStreamStartMs;
                _archiveTimeBase = t;
            }
            long rel = t - _archiveTimeBase;
            return _archiveStreamStartMs + (rel > 0 ? rel : 0);
        }
    }

    /// <summary>
    /// Called every tick. Once the stream is seekable and longer than 3 s, it seeks once to the
    /// pending target and clears it. Example: window 19:55:00 and target 20:00:00 give an offset of
    /// 300000 ms; a time of 2000 then seeks there, while a time within 3 s of 300000 skips the
    /// seek.
    /// </summary>
    void SettleArchivePosition()
    {
        if (_archiveWantMs < 0) return;
        if (AppState.Engine.Mode != PlayMode.Archive) return;
        var e = AppState.Engine;
        if (!e.IsSeekable || e.Length <= 3000) return;

        long want = Math.Max(0, _archiveWantMs - _archiveStreamStartMs);
        _archiveWantMs = -1;
        if (Math.Abs(e.Time - want) <= 3000) return;

        ArchiveLog($"слагам началото: time={e.Time / 1000}s -> {want / 1000}s (length={e.Length / 1000}s)");
        e.SeekTo(want);
    }

    /// <summary>
    /// Zero-based means engine time counts from the window start.
    /// </summary>
    bool ArchiveZeroBased => AppState.Engine.IsSeekable && AppState.Engine.Length > 0;

    /// <summary>
    /// The inverse of ArchiveAbsPositionMs: it turns a wall-clock time into an engine time using
    /// the same origin.
    /// </summary>
    long ArchiveTimeOf(long absMs)
    {
        long origin = ArchiveZeroBased ? 0 : Math.Max(_archiveTimeBase, 0);
        return origin + (absMs - _archiveStreamStartMs);
    }

    /// <summary>
    /// Programmes are half-open intervals, so a time exactly at StopMs belongs to the next
    /// programme.
    /// </summary>
    EpgProgram? ArchiveProgramAt(long absMs)
        => _archivePrograms.FirstOrDefault(p => p.StartMs <= absMs && absMs < p.StopMs);

    /// <summary>
    /// When an archive window ends within 15 s of now, playback switches to live. Otherwise a new
    /// window opens from the current position. A finished VOD loses its resume entry, and the next
    /// queued item plays or the player closes.
    /// </summary>
    void OnPlaybackEnded()
    {
        var eng = AppState.Engine;
        if (eng.Mode == PlayMode.Archive)
        {

            if (_archiveChannel != null && ArchiveAbsPositionMs >= AppState.NowMs() - 15000)
            {

                var live = _archiveChannel;
                _archiveChannel = null;
                PlayLive(live, _playerFullscreen);
                ShowToast("Догонихме живото", 3);
                return;
            }

            OpenArchiveAt(ArchiveAbsPositionMs);
        }
        else if (eng.Mode == PlayMode.Vod)
        {
            if (!string.IsNullOrEmpty(_resumeKey)) Store.RemoveResume(_resumeKey);
            _resumeTimer.Stop();
            if (PlayNextInQueue()) return;
            ExitPlayerFullscreen(false);
        }
    }

    /// <summary>
    /// _vodQueueIndex is -1 when currentKey is not in the queue, so the next item played would be
    /// the first.
    /// </summary>
    public void SetVodQueue(List<VodQueueItem> items, string currentKey)
    {
        VodQueue = items ?? new();
        _vodQueueIndex = VodQueue.FindIndex(i => i.Key == currentKey);
    }
    public void ClearVodQueue() { VodQueue = new(); _vodQueueIndex = -1; }

    /// <summary>
    /// Advances to the item after the current one. It returns false at the end of the queue, and
    /// the caller then leaves the player.
    /// </summary>
    bool PlayNextInQueue()
    {
        int n = _vodQueueIndex + 1;
        if (VodQueue.Count == 0 || n < 0 || n >= VodQueue.Count) return false;
        var it = VodQueue[n];
        _vodQueueIndex = n;
        PlayVod(it.Url, it.Title, it.Poster, it.Key, 0);
        return true;
    }

    /// <summary>
    /// SetVideoSlot(null) with the default show stretches the video over the whole window. Keyboard
    /// focus moves to the window, so player keys are handled.
    /// </summary>
    public void EnterPlayerFullscreen()
    {
        _playerFullscreen = true;
        ShellGrid.Visibility = Visibility.Collapsed;

        SetVideoSlot(null);
        InfoBar.Visibility = Visibility.Visible;
        _barShownAt = DateTime.UtcNow;
        ShowOverlay(true);
        Focus();
        Keyboard.Focus(this);
        UpdateBarStatic();
        UpdateRadioStage(AppState.CurrentChannel);
    }

    /// <summary>
    /// Does nothing outside player fullscreen. With keepPlaying in the live section, the guide
    /// re-attaches its slot; without keepPlaying, playback stops and the video is hidden.
    /// </summary>
    public void ExitPlayerFullscreen(bool keepPlaying = true)
    {
        if (!_playerFullscreen) return;
        _playerFullscreen = false;
        UpdateRadioStage(null);
        InfoBar.Visibility = Visibility.Collapsed;
        TrackMenu.Visibility = Visibility.Collapsed;
        ZapToast.Visibility = Visibility.Collapsed;
        ShowOverlay(false);
        ShellGrid.Visibility = Visibility.Visible;

        if (!keepPlaying) StopPlaybackForSectionChange();
        else if (_section == "live" && _guide != null) _guide.AttachVideoSlot();
    }

    /// <summary>
    /// The resume point is saved before Stop, because SaveResumeNow reads the engine's VOD time.
    /// The stay-awake request is released as well.
    /// </summary>
    void StopPlaybackForSectionChange()
    {
        SaveResumeNow();
        _resumeTimer.Stop();
        AppState.Engine.Stop();
        SetVideoSlot(null, show: false);
        _bufferHold.Stop();
        KeepScreenAwake(false);
    }

    public bool IsPlayerFullscreen => _playerFullscreen;

    /// <summary>
    /// Restarts the 4 s auto-hide countdown and redraws both halves of the bar; outside fullscreen
    /// it does nothing.
    /// </summary>
    public void RevealBar()
    {
        if (!_playerFullscreen) return;
        InfoBar.Visibility = Visibility.Visible;
        _barShownAt = DateTime.UtcNow;
        UpdateBarStatic();
        UpdateBarDynamic();
    }

    void HideBar()
    {
        InfoBar.Visibility = Visibility.Collapsed;
        TrackMenu.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Sets the parts of the bar that change only with mode or channel. Channel buttons appear in
    /// live and archive mode, and the rewind button switches to its back-to-live glyph and tooltip
    /// in archive mode.
    /// </summary>
    void UpdateBarStatic()
    {
        var eng = AppState.Engine;
        bool live = eng.Mode == PlayMode.Live;
        bool arc = eng.Mode == PlayMode.Archive;
        BtnPrev.Visibility = BtnNext.Visibility = (live || arc) ? Visibility.Visible : Visibility.Collapsed;
        BtnGuide.Visibility = (live || arc) ? Visibility.Visible : Visibility.Collapsed;

        bool canRewind = live || arc;
        BtnRewindLive.Visibility = canRewind ? Visibility.Visible : Visibility.Collapsed;
        BtnRewindLiveGlyph.Text = arc ? "\uE768" : "\uE7C4";
        BtnRewindLive.ToolTip = arc
            ? "Обратно на живо (L)"
            : "Върни назад на живо (стрелка наляво)";
        BarArchiveTag.Visibility = arc ? Visibility.Visible : Visibility.Collapsed;

        // Without a channel, the bar shows the VOD title and no number or logo.
        var ch = AppState.CurrentChannel ?? _archiveChannel;
        if (ch != null)
        {
            BarNum.Text = ch.num > 0 ? ch.num.ToString() : "";
            BarName.Text = ch.name ?? "";
            ImageEx.SetDecodeWidth(BarLogo, 120);
            ImageEx.SetUrl(BarLogo, ch.stream_icon);
            BarLogo.Visibility = string.IsNullOrWhiteSpace(ch.stream_icon) ? Visibility.Collapsed : Visibility.Visible;
        }
        else
        {
            BarNum.Text = "";
            BarName.Text = _resumeTitle;
            BarLogo.Visibility = Visibility.Collapsed;
        }
        UpdatePlayGlyph();
    }

    void UpdatePlayGlyph()
    {
        bool playing = AppState.Engine.IsPlaying;
        BtnPlayGlyph.Text = playing ? "\uE769" : "\uE768";
        BarState.Text = playing ? "" : "\uE769";
    }

    /// <summary>
    /// Archive settling runs even outside fullscreen. The bar hides itself after 4 s unless it is
    /// pinned, playback is paused or the track menu is open.
    /// </summary>
    void OnTick()
    {

        SettleArchivePosition();
        if (!_playerFullscreen) return;
        BarClock.Text = DateTimeOffset.FromUnixTimeMilliseconds(AppState.NowMs()).LocalDateTime.ToString("HH:mm");
        if (InfoBar.Visibility == Visibility.Visible)
        {
            UpdateBarDynamic();
            if (!_barPinned && AppState.Engine.IsPlaying && TrackMenu.Visibility != Visibility.Visible)
            {
                if ((DateTime.UtcNow - _barShownAt).TotalSeconds > 4) HideBar();
            }
        }
    }

    /// <summary>
    /// Sets the parts of the bar that change over time. Live uses the now-and-next EPG entries,
    /// archive uses the programme at the wall-clock position, and VOD uses position and length.
    /// Example VOD: 1800000 of 5400000 ms shows "30:00 / 1:30:00" with progress 0.333.
    /// </summary>
    void UpdateBarDynamic()
    {
        var eng = AppState.Engine;
        switch (eng.Mode)
        {
            case PlayMode.Live:
                {
                    long now = AppState.NowMs();
                    var (cur, next) = EpgStore.PickNowNext(_fsPrograms, now);
                    if (cur != null)
                    {
                        BarProgram.Text = cur.Title;
                        BarTimes.Text = cur.TimeRange;
                        BarProgress.Value = cur.Progress(now);
                    }
                    else
                    {
                        BarProgram.Text = "";
                        BarTimes.Text = "НА ЖИВО";
                        BarProgress.Value = 0;
                    }
                    BarNext.Text = next != null ? "Следва: " + next.StartTime + "  " + next.Title : "";
                    break;
                }
            case PlayMode.Archive:
                {
                    long abs = ArchiveAbsPositionMs;
                    var cur = ArchiveProgramAt(abs);
                    int idx = cur == null ? -1 : _archivePrograms.IndexOf(cur);
                    var next = (idx >= 0 && idx + 1 < _archivePrograms.Count) ? _archivePrograms[idx + 1] : null;
                    BarProgram.Text = cur?.Title ?? "Запис";
                    BarTimes.Text = (cur == null ? "● ЗАПИС  " : cur.TimeRange + "   ●  ЗАПИС  ")
                        + DateTimeOffset.FromUnixTimeMilliseconds(abs).LocalDateTime.ToString("HH:mm:ss");
                    BarProgress.Value = cur?.Progress(abs) ?? 0;
                    BarNext.Text = next != null ? "Следва: " + next.StartTime + "  " + next.Title : "";
                    break;
                }
            case PlayMode.Vod:
                {
                    long pos = eng.Time, len = eng.Length;
                    BarProgram.Text = _resumeTitle;
                    BarTimes.Text = (len > 0 ? FmtTime(pos) + " / " + FmtTime(len) : FmtTime(pos));
                    BarProgress.Value = len > 0 ? Math.Clamp(pos / (double)len, 0, 1) : 0;
                    BarNext.Text = "";
                    break;
                }
        }
        UpdatePlayGlyph();
    }

    /// <summary>
    /// Negative values show as 0:00. Examples: 3725000 gives 1:02:05 and 65000 gives 1:05.
    /// </summary>
    public static string FmtTime(long ms)
    {
        if (ms < 0) ms = 0;
        var t = TimeSpan.FromMilliseconds(ms);
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    void ShowStatus(string msg)
    {
        StatusText.Text = msg;
        StatusToast.Visibility = Visibility.Visible;
    }
    void HideStatus() { StatusToast.Visibility = Visibility.Collapsed; }

    /// <summary>
    /// Saves only during VOD playback with a resume key, and only after the first 5 s, so simply
    /// opening an item records no resume point.
    /// </summary>
    void SaveResumeNow()
    {
        if (string.IsNullOrEmpty(_resumeKey)) return;
        var eng = AppState.Engine;
        if (eng.Mode != PlayMode.Vod) return;
        long pos = eng.Time, len = eng.Length;
        if (pos < 5000) return;
        Store.SaveResume(new ResumeEntry
        {
            Key = _resumeKey,
            Title = _resumeTitle,
            Poster = _resumePoster,
            Url = _resumeUrl,
            PositionMs = pos,
            DurationMs = len,
        });
    }

    void BtnPrev_Click(object s, RoutedEventArgs e) { Zap(-1); RevealBar(); }
    void BtnNext_Click(object s, RoutedEventArgs e) { Zap(+1); RevealBar(); }
    /// <summary>
    /// Same pause handling as the Space key: paused playback pins the bar.
    /// </summary>
    void BtnPlayPause_Click(object s, RoutedEventArgs e)
    {
        AppState.Engine.TogglePause();
        _barPinned = !AppState.Engine.IsPlaying;
        RevealBar();
    }
    /// <summary>
    /// The same button returns to live in archive mode and starts the rewind in live mode.
    /// </summary>
    void BtnRewindLive_Click(object s, RoutedEventArgs e)
    {
        if (AppState.Engine.Mode == PlayMode.Archive) BackToLiveNow();
        else RewindLive();
    }

    /// <summary>
    /// Prefers the archive channel, so archive playback returns to the channel it came from.
    /// </summary>
    public void BackToLiveNow()
    {
        var ch = _archiveChannel ?? AppState.CurrentChannel;
        if (ch == null) return;
        _archiveChannel = null;
        PlayLive(ch, true);
        ShowToast("На живо", 3);
    }
    void BtnTracks_Click(object s, RoutedEventArgs e) => ToggleTrackMenu();
    /// <summary>
    /// Keeps playback running while going back to the live guide.
    /// </summary>
    void BtnGuide_Click(object s, RoutedEventArgs e)
    {

        ExitPlayerFullscreen(true);
        GoSection("live");
    }

    /// <summary>
    /// Turns the click position into a fraction of the bar; Math.Max guards against a zero width.
    /// VOD seeks over the whole length. Archive seeks within the current programme: a click at 25%
    /// of 20:00 to 21:00 targets 20:15.
    /// </summary>
    void Progress_Click(object s, MouseButtonEventArgs e)
    {
        var eng = AppState.Engine;
        if (s is not FrameworkElement fe) return;
        double f = Math.Clamp(e.GetPosition(fe).X / Math.Max(1, fe.ActualWidth), 0, 1);
        if (eng.Mode == PlayMode.Vod && eng.Length > 0)
        {
            eng.SeekTo((long)(f * eng.Length));
            RevealBar();
        }
        else if (eng.Mode == PlayMode.Archive)
        {

            var cur = ArchiveProgramAt(ArchiveAbsPositionMs);
            if (cur == null) return;
            long target = cur.StartMs + (long)(f * (cur.StopMs - cur.StartMs));
            SeekArchiveToAbs(target);
        }
    }

    /// <summary>
    /// Limits the target to at least 15 s behind live. If it falls inside the open window, with a 2
    /// s margin before its end, it seeks directly. Otherwise a new window opens 5 minutes before
    /// the target, and SettleArchivePosition seeks once it can.
    /// </summary>
    void SeekArchiveToAbs(long absMs)
    {
        long now = AppState.NowMs();
        if (absMs > now - 15000) absMs = now - 15000;

        long wantOff = absMs - _archiveStreamStartMs;
        ArchiveLog($"seek искано={Hm(absMs)} прозорец={Hm(_archiveStreamStartMs)} " +
                   $"отместване={wantOff / 1000}s " +
                   $"time={AppState.Engine.Time / 1000}s length={AppState.Engine.Length / 1000}s " +
                   $"seekable={AppState.Engine.IsSeekable} base={_archiveTimeBase / 1000}s");

        long target = ArchiveTimeOf(absMs);
        if (AppState.Engine.IsSeekable && target >= 0 && target < AppState.Engine.Length - 2000)
        {
            AppState.Engine.SeekTo(target);
            RevealBar();
            return;
        }
        OpenArchiveAt(absMs - 300000, playFromAbsMs: absMs);
        RevealBar();
    }

    /// <summary>
    /// Opening the menu also reveals the bar; OnTick does not auto-hide while the menu is open.
    /// </summary>
    void ToggleTrackMenu()
    {
        if (TrackMenu.Visibility == Visibility.Visible) { TrackMenu.Visibility = Visibility.Collapsed; return; }
        FillTrackMenu();
        TrackMenu.Visibility = Visibility.Visible;
        RevealBar();
    }
    /// <summary>
    /// Subtitle tracks are always listed, and audio tracks only when there is more than one. The
    /// label prefix is later used to tell the kinds apart. An empty list shows a placeholder with
    /// Id int.MinValue, which selection ignores.
    /// </summary>
    void FillTrackMenu()
    {
        var items = new List<object>();
        var subs = AppState.Engine.SubtitleTracks();
        var auds = AppState.Engine.AudioTracks();
        foreach (var t in subs) { t.Label = "Субтитри: " + t.Label; items.Add(t); }
        if (auds.Count > 1) foreach (var t in auds) { t.Label = "Аудио: " + t.Label; items.Add(t); }
        TrackList.ItemsSource = items;
        if (items.Count == 0) TrackList.ItemsSource = new[] { new TrackOption { Label = "Няма пътечки", Id = int.MinValue } };
    }
    /// <summary>
    /// The track kind is chosen from the label prefix. The menu is refilled at Background priority,
    /// after the current selection event has finished.
    /// </summary>
    void TrackList_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (TrackList.SelectedItem is not TrackOption t || t.Id == int.MinValue) return;
        if (t.Label.StartsWith("Субтитри")) AppState.Engine.SetSubtitle(t.Id);
        else AppState.Engine.SetAudio(t.Id);
        Dispatcher.BeginInvoke(FillTrackMenu, System.Windows.Threading.DispatcherPriority.Background);
        RevealBar();
    }

    /// <summary>
    /// Builds the nine bars once and hooks the beat timer to animate them.
    /// </summary>
    void InitRadioStage()
    {
        if (_radioBarList.Count > 0) return;
        for (int i = 0; i < 9; i++)
        {
            var bar = new System.Windows.Shapes.Rectangle
            {
                Width = 10,
                Height = 12,
                Margin = new Thickness(4, 0, 4, 0),
                RadiusX = 3,
                RadiusY = 3,
                VerticalAlignment = VerticalAlignment.Bottom,
                Fill = (Brush)FindResource("Accent"),
            };
            _radioBarList.Add(bar);
            RadioBars.Children.Add(bar);
        }
        _radioBeat.Tick += (_, _) => BeatRadioBars();
    }

    /// <summary>
    /// Each beat animates every bar to a random height from 10 to 54 px over 170 ms, just under the
    /// 180 ms timer interval.
    /// </summary>
    void BeatRadioBars()
    {
        foreach (var bar in _radioBarList)
        {
            double target = 10 + _radioRnd.NextDouble() * 44;
            var anim = new DoubleAnimation
            {
                To = target,
                Duration = TimeSpan.FromMilliseconds(170),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            bar.BeginAnimation(FrameworkElement.HeightProperty, anim);
        }
    }

    /// <summary>
    /// The radio stage shows only for a radio channel in player fullscreen; in every other case it
    /// hides and its animation stops.
    /// </summary>
    public void UpdateRadioStage(LiveStream? ch)
    {
        InitRadioStage();
        if (ch != null && ch.IsRadio && _playerFullscreen)
        {
            RadioName.Text = ch.name ?? "";
            RadioLogo.Source = null;
            if (!string.IsNullOrWhiteSpace(ch.stream_icon)) ImageEx.SetUrl(RadioLogo, ch.stream_icon);
            RadioLogo.Visibility = string.IsNullOrWhiteSpace(ch.stream_icon)
                ? Visibility.Collapsed : Visibility.Visible;
            RadioStage.Visibility = Visibility.Visible;
            _radioBeat.Start();
            BeatRadioBars();
        }
        else
        {
            RadioStage.Visibility = Visibility.Collapsed;
            _radioBeat.Stop();
        }
    }

    public string CurrentVersionText => AppUpdater.Current.ToString();

    /// <summary>
    /// Download progress toasts appear only strictly between 0 and 1. Automatic checks run every 4
    /// hours, plus a one-shot first check after 12 s.
    /// </summary>
    void InitUpdater()
    {
        _updater.Progress += p => Dispatcher.BeginInvoke(() =>
        {
            if (p > 0 && p < 1) ShowToast($"Сваляне на новата версия… {p * 100:0}%", 4);
        });

        _updateTimer.Tick += async (_, _) => await CheckForUpdateAsync(false);
        _updateTimer.Start();

        var first = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        first.Tick += async (_, _) => { first.Stop(); await CheckForUpdateAsync(false); };
        first.Start();
    }

    bool _updateBusy;

    /// <summary>
    /// _updateBusy keeps the timer check and a manual check from overlapping. Automatic checks run
    /// only when AutoUpdate is on. A null result means no newer version. Otherwise the update
    /// downloads, and installation waits for the user's confirmation, which stops playback, starts
    /// the installer and closes the window.
    /// </summary>
    public async Task<bool> CheckForUpdateAsync(bool manual)
    {
        if (_updateBusy) return false;
        if (!manual && !Store.Settings.AutoUpdate) return false;

        _updateBusy = true;
        try
        {
            if (manual) ShowToast("Проверка за нова версия…", 3);

            var info = await _updater.CheckAsync();
            Store.Settings.LastUpdateCheckMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Store.SaveSettings();

            if (info == null)
            {
                if (manual) ShowToast($"Имаш най-новата версия ({AppUpdater.Current})", 4);
                return false;
            }

            ShowToast($"Има нова версия {info.version} — сваляне…", 4);
            var file = await _updater.DownloadAsync(info);

            var notes = string.IsNullOrWhiteSpace(info.changelog) ? "" : "\n\n" + info.changelog.Trim();
            ShowConfirm($"Нова версия {info.version}",
                "Новата версия е свалена и е готова за инсталиране." + notes +
                "\n\nПриложението ще се затвори за момент и ще се пусне отново.",
                () =>
                {
                    AppState.Engine.Stop();
                    AppUpdater.InstallAndRestart(file);
                    Close();
                });
            return true;
        }
        catch (Exception ex)
        {
            // Failures become a toast, which stays longer for manual checks, plus a full exception
            // entry in update.log.
            ShowToast("Обновяването не успя: " + ex.Message, manual ? 6 : 4);
            try
            {
                File.AppendAllText(
                    Path.Combine(Store.Dir, "update.log"),
                    $"{DateTime.Now:HH:mm:ss} {ex.GetType().Name}: {ex.Message}\n{ex}\n\n");
            }
            catch { }
            return false;
        }
        finally { _updateBusy = false; }
    }

    /// <summary>
    /// SystemEvents is a static event source, so the handler is removed on close to release the
    /// window. Wake-start registration is brought in line with the stored setting.
    /// </summary>
    void InitWake()
    {
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        Closing += (_, _) => Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;

        try
        {
            if (Store.Settings.StartOnWake != WakeStart.IsRegistered())
                WakeStart.Apply(Store.Settings.StartOnWake);
        }
        catch { }
    }

    /// <summary>
    /// Acts only on resume from sleep with StartOnWake on. A one-shot timer waits 6 s before
    /// ResumeAfterWake runs.
    /// </summary>
    void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;
        if (!Store.Settings.StartOnWake) return;

        var wake = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        wake.Tick += (_, _) =>
        {
            wake.Stop();
            try { ResumeAfterWake(); } catch { }
        };
        wake.Start();
    }

    /// <summary>
    /// Restores and activates the window, then reopens the live channel that was playing. If
    /// nothing was playing, it starts the last channel when auto-start is on.
    /// </summary>
    void ResumeAfterWake()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();

        var eng = AppState.Engine;
        var ch = AppState.CurrentChannel;
        if (eng.Mode == PlayMode.Live && ch != null)
        {
            PlayLive(ch, IsPlayerFullscreen);
            ShowToast("Връзката е подновена след събуждане", 3);
            return;
        }
        if (eng.Mode == PlayMode.None && Store.Settings.StartLastChannel && Store.Settings.LastChannelId != 0)
            _ = ResumeLastChannelAsync();
    }

    /// <summary>
    /// Uses the cached channel list (false). If the category lookup misses the channel, the entry
    /// from the full list plays. Any failure leaves the player idle.
    /// </summary>
    async Task ResumeLastChannelAsync()
    {
        try
        {
            var all = await AppState.AllLiveAsync(false);
            var ch = all.FirstOrDefault(c => c.stream_id == Store.Settings.LastChannelId);
            if (ch == null) return;
            var list = await AppState.Client.LiveStreamsAsync(ch.category_id);
            var cur = list.FirstOrDefault(c => c.stream_id == ch.stream_id) ?? ch;
            SetPlaybackList(list, cur);
            PlayLive(cur, true);
        }
        catch { }
    }
}
