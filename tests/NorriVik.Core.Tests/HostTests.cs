/*
 * Tests the updater, the whitelabel host list and the wake task against the panel server that the
 * Panel class starts in-process on loopback. Publish writes an installer and its version document
 * into the server's static folder, then points the update URL file in the data folder at that
 * document. Every later CheckAsync and DownloadAsync therefore reads from the local server. Store,
 * Whitelabel and the data folder are static and shared, so each test sets up the files it needs
 * first.
 */
using System.Security.Cryptography;
using NorriVik.Core.Update;

namespace NorriVik.Core.Tests;

public class HostTests
{
    /// <summary>Puts a version document and its installer on the stand-in's update site.</summary>
    static byte[] Publish(string version, int size = 300_000, string? sha256 = null)
    {
        // Random bytes give each published installer its own SHA-256, so a download can only match
        // the file just written.
        var payload = RandomNumberGenerator.GetBytes(size);
        File.WriteAllBytes(Path.Combine(Panel.Site, $"setup-{version}.exe"), payload);
        // Unless a checksum is passed, the document carries the uppercase hex SHA-256 of the
        // payload; the tests pass other values to check that a mismatch is refused.
        File.WriteAllText(Path.Combine(Panel.Site, "norrivik_win.json"), Json.Write(new UpdateInfo
        {
            version = version, url = $"{Panel.Url}/setup-{version}.exe", size = size,
            sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(payload)),
        }));
        Directory.CreateDirectory(Store.Dir);
        File.WriteAllText(Path.Combine(Store.Dir, "update_url.txt"), Panel.Url + "/norrivik_win.json");
        return payload;
    }

    [Fact]
    public async Task Update_check_finds_a_newer_version_and_ignores_an_older_one()
    {
        var updater = new AppUpdater();
        Publish("0.0.1");
        // Version 0.0.1 does not count as newer, so the check returns null; 99.0.0 is returned.
        Assert.Null(await updater.CheckAsync());
        Publish("99.0.0");
        Assert.Equal("99.0.0", (await updater.CheckAsync())!.version);
    }

    [Fact]
    public async Task Update_download_checks_the_file_resumes_a_part_and_refuses_a_wrong_or_missing_checksum()
    {
        var updater = new AppUpdater();
        var payload = Publish("99.1.0");
        Assert.Equal(payload, File.ReadAllBytes(await updater.DownloadAsync((await updater.CheckAsync())!)));

        payload = Publish("99.2.0");
        var info = (await updater.CheckAsync())!;
        // A 200,000-byte .part file of the 300,000-byte installer is placed first, so the download
        // should continue from it rather than start over.
        File.WriteAllBytes(Path.Combine(AppUpdater.DownloadDir, "NorriVik_Setup_99.2.0.exe.part"), payload[..200_000]);
        double first = -1;
        // Only the first progress value is kept; resuming makes it at least 200,000 / 300,000 ≈
        // 0.667 instead of near zero.
        updater.Progress += p => { if (first < 0) first = p; };
        Assert.Equal(payload, File.ReadAllBytes(await updater.DownloadAsync(info)));
        Assert.True(first >= 200_000.0 / payload.Length, $"first progress {first}");

        // A checksum that does not match the payload must throw, and no finished installer may be
        // left under the final name.
        Publish("99.3.0", sha256: new string('0', 64));
        info = (await updater.CheckAsync())!;
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.DownloadAsync(info));
        Assert.False(File.Exists(Path.Combine(AppUpdater.DownloadDir, "NorriVik_Setup_99.3.0.exe")));

        // The last case publishes a larger installer with an empty checksum field and expects the
        // download to be refused as well.
        Publish("99.4.0", size: 1_100_000, sha256: "");
        info = (await updater.CheckAsync())!;
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.DownloadAsync(info));
    }

    [Fact]
    public async Task Whitelabel_keeps_the_cached_document_when_the_refresh_fails_and_skips_dead_hosts()
    {
        var cache = Path.Combine(Store.Dir, "whitelabel.json");
        Directory.CreateDirectory(Store.Dir);
        // The cached document lists an unreachable host before the panel's URL; after RefreshAsync
        // the cached values still hold.
        File.WriteAllText(cache, Json.Write(new { active = true, hosts = new[] { "127.0.0.1:9", Panel.Url } }));
        Whitelabel.LoadCache();
        await Whitelabel.RefreshAsync();
        Assert.True(Whitelabel.Active);
        Assert.Equal(2, Whitelabel.Hosts.Count);
        // Host selection passes over the first entry and settles on the panel's URL.
        await Whitelabel.SelectReachableHostAsync();
        Assert.Equal(Panel.Url, Whitelabel.Host);

        // An inactive cache with no hosts leaves the selected host empty.
        File.WriteAllText(cache, "{\"active\": false, \"hosts\": []}");
        Whitelabel.LoadCache();
        await Whitelabel.RefreshAsync();
        Assert.False(Whitelabel.Active);
        await Whitelabel.SelectReachableHostAsync();
        Assert.Equal("", Whitelabel.Host);
    }

    [Fact]
    public void Wake_task_is_registered_and_removed_through_schtasks()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // Puts the stubs folder first on PATH while the test runs; the finally restores it even
        // when an assert fails.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Panel.Root, "stubs") + Path.PathSeparator + path);
        try
        {
            Assert.False(WakeStart.IsRegistered());
            // Each Apply call is expected to return null, and IsRegistered follows it from false
            // to true and back.
            Assert.Null(WakeStart.Apply(true));
            Assert.True(WakeStart.IsRegistered());
            Assert.Null(WakeStart.Apply(false));
            Assert.False(WakeStart.IsRegistered());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
