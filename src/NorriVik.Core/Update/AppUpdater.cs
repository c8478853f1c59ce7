using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace NorriVik.Core.Update;

/// <summary>Проверка за нова версия и тих (авто) ъпдейт на Windows:
/// сваля инсталатора, проверява цялост и стартира тих инсталатор,
/// който рестартира приложението с новата версия.</summary>
public class AppUpdater
{
    /// <summary>Базов адрес на сайта за ъпдейти.</summary>
    public const string UpdateHost = "https://updates.example/app";
    public const string DefaultVersionUrl = UpdateHost + "/norrivik_win.json";
    /// <summary>Адрес на версията: override от update_url.txt в папката с данни
    /// или адресът по подразбиране.</summary>
    public static string VersionUrl
    {
        get
        {
            try
            {
                var f = Path.Combine(Store.Dir, "update_url.txt");
                if (File.Exists(f))
                {
                    var u = File.ReadAllText(f).Trim();
                    // Only text starting with "http", in any case, overrides the default; a
                    // missing or unreadable file or other text falls back to it.
                    if (u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return u;
                }
            }
            catch { }
            return DefaultVersionUrl;
        }
    }
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromMinutes(10) };
    public static readonly string DownloadDir = Path.Combine(Store.Dir, "updates");

    public static Version Current
    {
        get
        {
            // без 4-тия компонент (ревизия), за да се сравнява с version от сървъра (3 части)
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            return new Version(v.Major, v.Minor, v.Build);
        }
    }

    public UpdateInfo? Available { get; private set; }
    public string? DownloadedFile { get; private set; }

    /// <summary>Текст за хода (сваляне/инсталиране).</summary>
    public event Action<string>? Status;
    public event Action<double>? Progress;   // 0..1 при сваляне

    /// <summary>Връща UpdateInfo, ако има по-нова версия; иначе null.</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        Available = null;
        // уникален query, за да не се върне кеширана стара версия
        var url = VersionUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A leading byte-order mark or blank lines are stripped so they never reach the JSON
        // parser.
        var json = (await Http.GetStringAsync(url, ct).ConfigureAwait(false)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        var info = Json.Parse<UpdateInfo>(json);
        if (info == null || string.IsNullOrWhiteSpace(info.version) || string.IsNullOrWhiteSpace(info.url)) return null;
        if (!Version.TryParse(info.version, out var ver)) return null;
        // Equal or older versions return null, and Available stays null after the reset above.
        if (ver <= Current) return null;
        Available = info;
        return info;
    }

    static bool IsIntact(string path, UpdateInfo info)
    {
        try
        {
            var fi = new FileInfo(path);
            // A size of zero or less skips the length check, so only the hash decides.
            if (info.size > 0 && fi.Length != info.size) return false;
            if (!string.IsNullOrWhiteSpace(info.sha256))
            {
                using var fs = File.OpenRead(path);
                var hash = Convert.ToHexString(SHA256.HashData(fs));
                return string.Equals(hash, info.sha256.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            return false; // без контролна сума не се стартира
        }
        catch { return false; }
    }

    /// <summary>Сваля инсталатора в updates\. Връща пълния път при успех.
    /// Запазва .part на диска и докачва прекъсването с HTTP Range,
    /// за да не тръгне все от начало при всеки рестарт.</summary>
    public async Task<string> DownloadAsync(UpdateInfo info, CancellationToken ct = default)
    {
        Directory.CreateDirectory(DownloadDir);
        var dest = Path.Combine(DownloadDir, $"NorriVik_Setup_{info.version}.exe");
        // A complete, verified installer from an earlier run is reused without downloading again.
        if (File.Exists(dest) && IsIntact(dest, info))
        {
            DownloadedFile = dest;
            return dest;
        }

        Status?.Invoke("Сваляне на новата версия…");
        var tmp = dest + ".part";
        var total = info.size;
        Exception? last = null;
        // Up to 8 attempts, each resuming from whatever length the .part file already has.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            long existing = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
            if (total > 0 && existing >= total) break;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, info.url);
                if (existing > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                bool resume = existing > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                // A 200 reply instead of 206 carries the whole file, so counting restarts at zero
                // and the .part is recreated below.
                if (existing > 0 && !resume) existing = 0;   // сървърът не приема Range
                // With no size from the server, the total is Content-Length plus the bytes already
                // held. For example, 30 MB held plus 70 MB sent gives 100 MB. If neither is known,
                // total stays 0 and any end of stream counts as done.
                if (total <= 0) total = (resp.Content.Headers.ContentLength ?? 0) + (resume ? existing : 0);
                await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var fs = new FileStream(tmp, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
                // Here existing equals the file length, so the seek lands at the end, where Append
                // mode requires writes to start.
                if (resume) fs.Seek(existing, SeekOrigin.Begin);
                var buf = new byte[128 * 1024];
                int read;
                while ((read = await stream.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
                    existing += read;
                    if (total > 0) Progress?.Invoke((double)existing / total);
                }
                if (total <= 0 || existing >= total) { last = null; break; }   // свършено
                last = new IOException($"Свалени са {existing} от {total} байта.");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                last = ex;
                long part = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
                // An error after every byte has arrived still counts as a finished download.
                if (total > 0 && part >= total) { last = null; break; }
                Status?.Invoke($"Прекъснато сваляне — продължавам ({attempt + 1})…");
                await Task.Delay(1500, ct).ConfigureAwait(false);   // пауза преди докачване
            }
        }
        if (last != null) throw last;
        if (total > 0 && new FileInfo(tmp).Length < total) throw new IOException("Свалянето остана непълно.");
        // File.Move does not overwrite, so an older file with the same name is removed first.
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(tmp, dest);
        // The bad file is deleted so a later run cannot reuse it. The .part is already gone, so
        // the next download starts from zero.
        if (!IsIntact(dest, info)) { File.Delete(dest); throw new InvalidOperationException("Свалянето е повредено (грешна контролна сума)."); }
        DownloadedFile = dest;
        return dest;
    }

    /// <summary>
    /// Пуска скрит cmd, който изчаква NorriVik да излезе (с таймаут) и чак тогава
    /// стартира тихия Inno Setup инсталатор с /RESTARTAPP — така инсталаторът
    /// сменя файловете и отново стартира новото NorriVik.
    /// </summary>
    public static void InstallAndRestart(string setupPath)
    {
        var exePath = Environment.ProcessPath ?? "";
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // при CURRENTUSER и без права автоматично ще даде грешка, затова съобразяваме
        var dirParam = exePath.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? "/CURRENTUSER" : "/ALLUSERS";
        var inno = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPP {dirParam}";

        // cmd чака всички NorriVik.exe да излязат, после пуска
        // инсталатора — и сам се самоизтрива.
        var cmdPath = Path.Combine(DownloadDir, "apply_update.cmd");
        // Percent signs are doubled so cmd does not expand path text as variables.
        var safeSetupPath = (setupPath ?? "").Replace("%", "%%");
        var script =
            "@echo off\r\n" +
            "set n=0\r\n" +
            ":wait\r\n" +
            "tasklist /FI \"IMAGENAME eq NorriVik.exe\" | find /I \"NorriVik.exe\" >nul || goto go\r\n" +
            "set /a n+=1\r\n" +
            "if %n% GEQ 30 goto go\r\n" +   // таймаут ~30 с
            "ping -n 2 127.0.0.1 >nul\r\n" +
            "goto wait\r\n" +
            ":go\r\n" +
            $"start \"\" \"{safeSetupPath}\" {inno}\r\n" +
            "del \"%~f0\"\r\n";
        File.WriteAllText(cmdPath, script);
        // The wait loop checks roughly once a second for up to 30 rounds, so this process must
        // exit soon after the call, or the installer starts while it still runs.
        Process.Start(new ProcessStartInfo
        {
            FileName = cmdPath,
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }
}
