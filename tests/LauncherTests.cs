using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UpdateServerStub;
using Xunit;

namespace ZentaLix.Tests;

/// <summary>
/// The update logic, through the real classes, against the update-server stand-in on 127.0.0.1
/// with the data folder in a temporary directory. One class, so the tests that share the static
/// PayloadManager run one at a time.
/// </summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// One fixed port, shared by the server and ZENTALIX_UPDATE_URL. The tests run one at a time,
    /// so only one listener holds it at once.
    /// </summary>
    private const int Port = 18731;
    private readonly string temp = Directory.CreateTempSubdirectory("zentalix-").FullName;
    private readonly string served;
    private readonly string data;
    private readonly UpdateServer server;

    public LauncherTests()
    {
        served = Directory.CreateDirectory(Path.Combine(temp, "served")).FullName;
        // On Linux LocalApplicationData follows XDG_DATA_HOME, and only once the folder exists.
        string appData = Directory.CreateDirectory(Path.Combine(temp, "appdata")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
        Environment.SetEnvironmentVariable("ZENTALIX_UPDATE_URL", $"http://127.0.0.1:{Port}/");
        // Matches PayloadManager.DataDir once XDG_DATA_HOME points here, so the assertions can
        // check the folder that the code writes.
        data = Path.Combine(appData, "ZentaLix");
        Directory.CreateDirectory(data);
        server = new UpdateServer(served, Port);
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(temp, recursive: true);
    }

    /// <summary>Writes a one-entry zip into the served folder and returns its SHA-256.</summary>
    private string Publish(string zipName, string entryName, string text, bool executable = false)
    {
        string path = Path.Combine(served, zipName);
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            ZipArchiveEntry entry = zip.CreateEntry(entryName);
            // Puts Unix mode 100755 (a regular file, rwxr-xr-x) into the high 16 bits of the
            // external attributes. Extraction on Unix then leaves setup.exe runnable as a shell
            // script.
            if (executable) entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write(text);
        }
        // Hashes the whole zip file, the same bytes that DownloadAndExtractAsync hashes. The
        // uppercase hex from Convert.ToHexString still matches, because that comparison ignores
        // case.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }

    private void WriteManifest(string json) => File.WriteAllText(Path.Combine(served, "manifest.json"), json);

    [Fact]
    public void BootSelfUpdate_NewerLauncher_MainRunsInstallerAndReturnsZero()
    {
        string marker = Path.Combine(temp, "installer-ran");
        // The script only touches a marker file. This shows that the installer really ran as its
        // own process.
        string sha = Publish("launcher.zip", "setup.exe", $"#!/bin/sh\ntouch '{marker}'\n", executable: true);
        WriteManifest($$"""{"version":"1.0.0","url":"payload.zip","sha256":"00","launcherVersion":"9.0.0","launcherUrl":"launcher.zip","launcherSha256":"{{sha}}"}""");

        Assert.Equal(0, Program.Main(Array.Empty<string>()));

        // The installer is started without waiting for it. The test polls for up to 100 × 50 ms =
        // 5 s for the marker.
        for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(50);
        Assert.True(File.Exists(marker));
        // No payloads folder means no payload was installed, so the payload fields in the manifest
        // are never downloaded or hash-checked.
        Assert.False(Directory.Exists(Path.Combine(data, "payloads")));
    }

    [Fact]
    public async Task LauncherCurrent_ReturnsFalseAndDownloadsNothing()
    {
        // Four parts, because Version compares every component: "1.0.0" has Revision -1 and sorts
        // below 1.0.0.0. A false result needs the running launcher version to be at least 1.0.0.0.
        WriteManifest("""{"version":"1.0.0","launcherVersion":"1.0.0.0","launcherUrl":"launcher.zip","launcherSha256":"00"}""");

        Assert.False(await LauncherSelfUpdater.TryApplyUpdateAsync());
        Assert.False(Directory.Exists(Path.Combine(data, "launcher")));
    }

    [Fact]
    public async Task EnsureLatest_InstallsRecordsCurrentAndSkipsInstalledVersion()
    {
        string sha = Publish("payload.zip", "app.exe", "payload 1.4.2");
        WriteManifest($$"""{"version":"1.4.2","url":"payload.zip","sha256":"{{sha}}"}""");

        string exe = await PayloadManager.EnsureLatestAsync();

        Assert.Equal(Path.Combine(data, "payloads", "1.4.2", "app.exe"), exe);
        Assert.Equal("payload 1.4.2", File.ReadAllText(exe));
        Assert.Equal(exe, PayloadManager.TryReadCurrent());
        Assert.True(PayloadManager.IsInstalled("1.4.2"));

        // Installed already: no second download, so a missing archive does not matter.
        File.Delete(Path.Combine(served, "payload.zip"));
        Assert.Equal(exe, await PayloadManager.EnsureLatestAsync());
    }

    [Fact]
    public async Task Verify_WrongHashOrNoServer_Throws()
    {
        Publish("payload.zip", "app.exe", "payload");
        WriteManifest("""{"version":"2.0.0","url":"payload.zip","sha256":"0000"}""");

        // The hash check throws before anything is extracted. No version folder is created and the
        // current file is never written.
        await Assert.ThrowsAsync<InvalidDataException>(() => PayloadManager.EnsureLatestAsync());
        Assert.False(PayloadManager.IsInstalled("2.0.0"));
        Assert.Null(PayloadManager.TryReadCurrent());

        server.Dispose();
        // With the listener closed, the manifest fetch fails at the HTTP level.
        // TryFetchManifestAsync logs that failure and returns null instead.
        await Assert.ThrowsAsync<HttpRequestException>(() => PayloadManager.EnsureLatestAsync());
        Assert.Null(await PayloadManager.TryFetchManifestAsync(CancellationToken.None));
    }

    [Fact]
    public void Prune_KeepsCurrentVersionOnly()
    {
        foreach (string version in new[] { "1.0.0", "1.1.0", "1.2.0" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(data, "payloads", version)).FullName, "app.exe"), version);

        // Prune keeps the folder holding this exe, matched by full path ignoring case. 1.0.0 and
        // 1.2.0 are deleted.
        PayloadManager.PruneOldPayloads(Path.Combine(data, "payloads", "1.1.0", "app.exe"));

        Assert.Equal(new[] { "1.1.0" }, Array.ConvertAll(Directory.GetDirectories(Path.Combine(data, "payloads")), Path.GetFileName));
    }

    [Fact]
    public async Task NotesAndBroadcast_PersistAndClear()
    {
        Directory.CreateDirectory(Path.Combine(served, "notes"));
        File.WriteAllText(Path.Combine(served, "notes", "beta.txt"), "What's new in beta");

        await PayloadManager.RefreshPendingNotesAsync("beta", CancellationToken.None);
        Assert.Equal("What's new in beta", File.ReadAllText(Path.Combine(data, "pending-notes.txt")));

        // No stamp file exists yet, so the read falls back to 0.
        Assert.Equal(0, PayloadManager.ReadLastForceRestart());
        PayloadManager.WriteLastForceRestart(150);
        Assert.Equal(150, PayloadManager.ReadLastForceRestart());

        string flag = Path.Combine(data, "update-incoming");
        PayloadManager.WriteUpdateIncoming("1.5.0");
        Assert.Equal("1.5.0", File.ReadAllText(flag));
        PayloadManager.ClearUpdateIncoming();
        Assert.False(File.Exists(flag));
    }
}
