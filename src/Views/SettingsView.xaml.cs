/*
 * Backs the settings page. Refresh copies account details and stored settings into the page's
 * texts and checkboxes, and each click handler writes its change into Store.Settings and saves it
 * at once. The option chips are built once in the constructor from the static tables.
 * MarkSelectedChip pairs each chip with its table entry by index, so each table's order must match
 * the chip order in its panel. HandleKey and FocusEnter provide arrow and Enter navigation, but
 * leave keys alone while a text or password box has focus.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorriVik.Core;
using Microsoft.Win32;

namespace NorriVik.Views;

/// <summary>Настройки: декодер, буфер, автостарт, PIN за възрастни, обновяване и акаунт.</summary>
public partial class SettingsView : UserControl, IRefreshable, Ui.IKeyNav
{
    /// <summary>
    /// This is the per-user Windows Run key. Only the presence of the named value counts as
    /// autostart being enabled.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "NorriVik";

    /// <summary>
    /// Each table pairs the stored setting value with its chip label. A chip starts checked when
    /// its value equals the stored setting, so a stored value missing from the table leaves the
    /// whole row unchecked.
    /// </summary>
    static readonly (string Key, string Name)[] Decoders =
    {
        ("auto", "Авто"), ("hardware", "Хардуерно"), ("software", "Софтуерно")
    };
    static readonly (int Ms, string Name)[] Buffers =
    {
        (600, "Малък"), (1500, "Нормален"), (3000, "Голям"), (6000, "Много голям")
    };
    static readonly (string Code, string Name)[] SubtitleLanguages =
    {
        ("", "По системата"), ("bul", "Български"), ("eng", "English"), ("rus", "Русский"),
        ("ell", "Ελληνικά"), ("spa", "Español"), ("deu", "Deutsch"), ("tur", "Türkçe"),
        ("ron", "Română"), ("ita", "Italiano"), ("fra", "Français"), ("srp", "Српски")
    };
    /// <summary>
    /// Each string is both the stored Accent value and, after parsing by ColorConverter, the
    /// background colour of its chip.
    /// </summary>
    static readonly string[] Accents = { "#26C6DA", "#4FC3F7", "#7E57C2", "#EC407A",
                                         "#EF5350", "#FFA726", "#66BB6A", "#BDBDBD" };

    public SettingsView()
    {
        InitializeComponent();
        BuildChips();
        // Refresh runs on every Loaded as well as on OnShown, so the texts are re-read each time
        // the view enters the tree.
        Loaded += (_, _) => Refresh();
    }

    /// <summary>При показване опреснява данните.</summary>
    public void OnShown() => Refresh();

    void Refresh()
    {
        // Auth or UserInfo may be null. Each account field then falls back to a placeholder, and
        // the user name falls back to the stored account name.
        var user = AppState.Auth?.UserInfo;
        AccUser.Text = user?.username ?? Store.Account.Username;
        AccStatus.Text = "Състояние: " + (user?.status ?? "неизвестно");
        AccExpiry.Text = "Валиден до: " + MainWindow.ExpiryText(user);
        AccConn.Text = "Връзки: " + (user?.active_cons ?? "0") + " от " + (user?.max_connections ?? "?");

        ChkLastChannel.IsChecked = Store.Settings.StartLastChannel;
        // The checkbox is read back from the registry, not from the saved StartWithWindows flag,
        // so it follows entries added or removed outside the app.
        ChkStartWithWindows.IsChecked = IsAutoStartEnabled();
        ChkStartOnWake.IsChecked = Store.Settings.StartOnWake;

        // There are three cases: resume off, resume on with the scheduled task registered, or
        // resume on with the task missing according to WakeStart.IsRegistered.
        WakeState.Text = Store.Settings.StartOnWake
            ? (WakeStart.IsRegistered()
                ? "Каналът се подновява след събуждане, а ако NorriVik е бил затворен — пуска се сам."
                : "Каналът се подновява след събуждане. Затворен NorriVik няма да се пусне сам — задачата в Планировчика липсва.")
            : "След събуждане нищо не се подновява — картината може да остане замръзнала, докато не смениш канал.";

        PinState.Text = string.IsNullOrEmpty(Store.Settings.ParentalPin)
            ? "Няма зададен PIN — категориите за възрастни са отворени."
            : "PIN е зададен. Категориите 18+ ще питат за него.";

        // The timestamps are Unix epoch milliseconds shown in local time. A value of 0 or less
        // shows the never-downloaded text instead.
        EpgState.Text = Store.Settings.EpgUpdatedMs > 0
            ? "Програмата е обновена на " + DateTimeOffset.FromUnixTimeMilliseconds(Store.Settings.EpgUpdatedMs).LocalDateTime.ToString("dd.MM.yyyy HH:mm")
            : "Програмата още не е сваляна.";

        AboutText.Text = $"NorriVik за Windows · версия {Core.Update.AppUpdater.Current}";
        ChkAutoUpdate.IsChecked = Store.Settings.AutoUpdate;
        UpdateState.Text = Store.Settings.LastUpdateCheckMs > 0
            ? "Последна проверка: " + DateTimeOffset.FromUnixTimeMilliseconds(Store.Settings.LastUpdateCheckMs).LocalDateTime.ToString("dd.MM.yyyy HH:mm")
            : "Още няма проверка за обновления.";
    }

    void ChkAutoUpdate_Click(object sender, RoutedEventArgs e)
    {
        Store.Settings.AutoUpdate = ChkAutoUpdate.IsChecked == true;
        Store.SaveSettings();
    }

    /// <summary>
    /// The button stays disabled for the whole check so that clicks cannot start overlapping
    /// checks. The finally block re-enables it and refreshes the last-check text even if the check
    /// throws.
    /// </summary>
    async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        BtnCheckUpdate.IsEnabled = false;
        try
        {
            await MainWindow.Instance.CheckForUpdateAsync(true);
        }
        finally
        {
            BtnCheckUpdate.IsEnabled = true;
            Refresh();
        }
    }

    void BuildChips()
    {
        foreach (var (key, name) in Decoders)
            DecoderChips.Children.Add(Chip(name, Store.Settings.Decoder == key, () =>
            {
                Store.Settings.Decoder = key;
                Store.SaveSettings();
                // Keys are boxed to object so one helper serves both string and int tables. Equals
                // compares the boxed values, so 1500 matches 1500 by value.
                MarkSelectedChip(DecoderChips, Decoders.Select(d => (object)d.Key).ToList(), key);
                // Декодерът влиза в сила чак след рестарт на приложението.
                MainWindow.Instance.ShowToast("Рестартирай приложението, за да се смени декодерът", 3);
            }));

        foreach (var (ms, name) in Buffers)
            BufferChips.Children.Add(Chip(name, Store.Settings.NetworkCachingMs == ms, () =>
            {
                Store.Settings.NetworkCachingMs = ms;
                Store.SaveSettings();
                MarkSelectedChip(BufferChips, Buffers.Select(b => (object)b.Ms).ToList(), ms);
            }));

        foreach (var (code, name) in SubtitleLanguages)
            SubtitleChips.Children.Add(Chip(name, Store.Settings.SubtitleLanguage == code, () =>
            {
                Store.Settings.SubtitleLanguage = code;
                Store.SaveSettings();
                MarkSelectedChip(SubtitleChips, SubtitleLanguages.Select(s => (object)s.Code).ToList(), code);
            }));

        foreach (var hex in Accents)
        {
            // The label is only spaces, so the chip shows just its colour. ApplyAccent takes
            // effect immediately, unlike the decoder, which needs a restart.
            var chip = Chip("     ", Store.Settings.Accent == hex, () =>
            {
                Store.Settings.Accent = hex;
                Store.SaveSettings();
                App.ApplyAccent(hex);
                MarkSelectedChip(AccentChips, Accents.Select(a => (object)a).ToList(), hex);
            });
            chip.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            AccentChips.Children.Add(chip);
        }
    }

    ToggleButton Chip(string label, bool active, Action onClick)
    {
        var b = new ToggleButton { Content = label, Style = (Style)FindResource("Chip"), IsChecked = active };
        // A ToggleButton flips its own IsChecked before Click fires. MarkSelectedChip then resets
        // the whole row, so clicking the already-selected chip leaves it checked rather than off.
        b.Click += (_, _) => onClick();
        return b;
    }

    static void MarkSelectedChip(Panel panel, List<object> keys, object selected)
    {
        // Children and keys are paired by position, stopping at the shorter list. For example,
        // with Buffers keys 600, 1500, 3000 and 6000 and 3000 selected, only the third chip ends
        // up checked.
        for (int i = 0; i < panel.Children.Count && i < keys.Count; i++)
            if (panel.Children[i] is ToggleButton b)
                b.IsChecked = Equals(keys[i], selected);
    }

    void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance.ShowConfirm("Изход", "Да изляза ли от акаунта?",
            () => MainWindow.Instance.Logout());
    }

    void ChkLastChannel_Click(object sender, RoutedEventArgs e)
    {
        Store.Settings.StartLastChannel = ChkLastChannel.IsChecked == true;
        Store.SaveSettings();
    }

    void ChkStartWithWindows_Click(object sender, RoutedEventArgs e)
    {
        bool enable = ChkStartWithWindows.IsChecked == true;
        try
        {
            // The key is opened writable. If the Run key does not exist, the method returns before
            // saving, so the stored flag is unchanged while the checkbox keeps the click.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (key == null)
                return;
            if (enable)
            {
                // The path is quoted so that a path containing spaces is read as one executable.
                // With no module path, nothing is written, and the flag is saved anyway.
                string? exe = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exe))
                    key.SetValue(RunValue, "\"" + exe + "\"");
            }
            else
                key.DeleteValue(RunValue, throwOnMissingValue: false);
            Store.Settings.StartWithWindows = enable;
            Store.SaveSettings();
        }
        catch (Exception ex)
        {
            MainWindow.Instance.ShowToast("Не можах да променя автостарта: " + ex.Message, 3);
            // The checkbox is re-read from the registry so that it shows the actual state rather
            // than the failed click.
            ChkStartWithWindows.IsChecked = IsAutoStartEnabled();
        }
    }

    void ChkStartOnWake_Click(object sender, RoutedEventArgs e)
    {
        bool enable = ChkStartOnWake.IsChecked == true;
        // The setting is saved before the scheduled task is applied, so a failing task still
        // leaves wake resume on. A non-null string from Apply is the error text shown in the
        // toast.
        Store.Settings.StartOnWake = enable;
        Store.SaveSettings();

        string? taskErr = WakeStart.Apply(enable);
        if (taskErr != null)
            MainWindow.Instance.ShowToast("Каналът ще се подновява, но задачата за автопускане не стана: " + taskErr, 5);

        Refresh();
    }

    static bool IsAutoStartEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only the presence of the value matters; its path is not compared with the current
            // executable. Any registry exception reads as disabled.
            return key?.GetValue(RunValue) != null;
        }
        catch
        {
            return false;
        }
    }

    void BtnSavePin_Click(object sender, RoutedEventArgs e)
    {
        Store.Settings.ParentalPin = PinBox.Password ?? "";
        Store.SaveSettings();
        // The box is cleared after saving, so the PIN does not stay in the control.
        PinBox.Password = "";
        Refresh();
        MainWindow.Instance.ShowToast("PIN е запазен", 3);
    }

    void BtnClearPin_Click(object sender, RoutedEventArgs e)
    {
        Store.Settings.ParentalPin = "";
        Store.SaveSettings();
        Refresh();
        MainWindow.Instance.ShowToast("PIN е премахнат", 3);
    }

    void BtnRefreshPlaylist_Click(object sender, RoutedEventArgs e)
        => MainWindow.Instance.RefreshEverything();

    async void BtnRefreshEpg_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance.ShowToast("Свалям програмата…", 3);
        try
        {
            // The channel list is awaited first, then the forced guide refresh runs on a worker
            // thread. A failure in either step ends in the error toast.
            var channels = await AppState.AllLiveAsync();
            await Task.Run(() =>
                AppState.Epg.RefreshAsync(AppState.Client, channels, force: true));
            Refresh();
            MainWindow.Instance.ShowToast("Програмата е обновена", 3);
        }
        catch (Exception ex) { MainWindow.Instance.ShowToast("Грешка: " + ex.Message, 3); }
    }

    void BtnClearImages_Click(object sender, RoutedEventArgs e)
    {
        Ui.ImageEx.ClearDiskCache();
        MainWindow.Instance.ShowToast("Кешът е изчистен", 3);
    }

    // ---- IKeyNav ----

    public void FocusEnter()
    {
        // Focus moves to the first tab stop inside the view. If that leaves no element focused,
        // the view itself takes focus so that keys still reach it.
        MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        if (Keyboard.FocusedElement is not FrameworkElement)
            Focus();
    }

    /// <summary>
    /// Returns true when the key was consumed; false hands the key back to the caller.
    /// </summary>
    public bool HandleKey(Key key)
    {
        // Стрелките в полетата за текст местят курсора — не ги отнемаме.
        if (Keyboard.FocusedElement is TextBox or PasswordBox)
            return false;

        switch (key)
        {
            case Key.Up or Key.Down:
            {
                // Up and Down walk the tab order, so they also step through the chips in a row one
                // by one. With nothing focused, focus goes to the first stop.
                var dir = key == Key.Down ? FocusNavigationDirection.Next : FocusNavigationDirection.Previous;
                if (Keyboard.FocusedElement is FrameworkElement fe)
                    fe.MoveFocus(new TraversalRequest(dir));
                else
                    MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                return true;
            }
            case Key.Left or Key.Right:
            {
                // Left and Right use spatial prediction from the focused element. If nothing lies
                // in that direction, the key is not consumed.
                var dir = key == Key.Right ? FocusNavigationDirection.Right : FocusNavigationDirection.Left;
                if (Keyboard.FocusedElement is not FrameworkElement cur)
                    return false;
                if (cur.PredictFocus(dir) is not FrameworkElement next)
                    return false;
                next.Focus();
                return true;
            }
            case Key.Enter:
                // Raising ClickEvent runs only the Click handlers and does not toggle a chip. The
                // chip's onClick still runs, and MarkSelectedChip sets its checked state.
                if (Keyboard.FocusedElement is ButtonBase btn and not CheckBox)
                {
                    btn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    return true;
                }
                if (Keyboard.FocusedElement is CheckBox cb)
                {
                    // The checkbox must be toggled by hand, because raising Click alone leaves
                    // IsChecked unchanged. An indeterminate (null) state becomes checked.
                    cb.IsChecked = cb.IsChecked != true;
                    cb.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));   // обработчиците записват при Click
                    return true;
                }
                return false;
            default:
                return false;
        }
    }
}
