/*
 * Keeps the user's settings and saved account as JSON files in the data folder. Each is read from
 * disk on first access and then held in a static field, and every change rewrites the whole file.
 * Gate serializes file writes and changes to the Favorites and Resume lists, but reads such as
 * IsFavorite and GetResume do not take it. A missing or unreadable file gives default objects, and
 * write failures are swallowed.
 */
namespace NorriVik.Core;

/// <summary>The data folder (ApplicationData/NorriVik): settings with favourites and resume points, and the saved account.</summary>
public static class Store
{
    private static readonly object Gate = new();
    private static AppSettings? _settings;
    private static Account? _account;

    public static string Dir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorriVik");

    private static string SettingsPath => Path.Combine(Dir, "settings.json");
    private static string AccountPath => Path.Combine(Dir, "account.json");

    /// <summary>
    /// Loaded once on first read. A missing file, a parse error or a null parse gives a new
    /// AppSettings with its defaults. Changes to the returned object reach disk only through
    /// SaveSettings.
    /// </summary>
    public static AppSettings Settings => _settings ??= Load<AppSettings>(SettingsPath);

    public static void SaveSettings() => Save(SettingsPath, Settings);

    public static Account Account => _account ??= Load<Account>(AccountPath);

    public static bool HasAccount => !string.IsNullOrWhiteSpace(Account.Username);

    public static void SaveAccount(string host, string user, string pass)
    {
        _account = new Account { Host = host, Username = user, Password = pass };
        Save(AccountPath, _account);
    }

    public static void ClearAccount()
    {
        // The in-memory account is reset before the file is deleted, so HasAccount turns false
        // even if the delete fails.
        _account = new Account();
        lock (Gate)
        {
            try { File.Delete(AccountPath); } catch { }
        }
    }

    public static bool IsFavorite(int id) => Settings.Favorites.Contains(id);

    public static void ToggleFavorite(int id)
    {
        lock (Gate)
        {
            // Remove returns false when the id is absent, so one call flips membership. A re-added
            // id goes to the end: toggling 5, 7, 5 and 9 leaves [7, 9].
            if (!Settings.Favorites.Remove(id)) Settings.Favorites.Add(id);
            SaveSettings();
        }
    }

    public static ResumeEntry? GetResume(string key) => Settings.Resume.FirstOrDefault(r => r.Key == key);

    /// <summary>Replaces the entry with the same key; the newest comes first.</summary>
    public static void SaveResume(ResumeEntry entry)
    {
        entry.UpdatedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (Gate)
        {
            // Removing first keeps keys unique, and the re-saved key moves to the front.
            Settings.Resume.RemoveAll(r => r.Key == entry.Key);
            Settings.Resume.Insert(0, entry);
            SaveSettings();
        }
    }

    public static void RemoveResume(string key)
    {
        lock (Gate)
        {
            if (Settings.Resume.RemoveAll(r => r.Key == key) > 0) SaveSettings();
        }
    }

    private static T Load<T>(string path) where T : new()
    {
        try
        {
            if (File.Exists(path)) return Json.Parse<T>(File.ReadAllText(path)) ?? new T();
        }
        catch { }
        return new T();
    }

    private static void Save<T>(string path, T value)
    {
        // The lock is re-entrant on the same thread, so this call from inside ToggleFavorite's or
        // SaveResume's lock does not deadlock.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(path, Json.Write(value));
            }
            catch { }
        }
    }
}
