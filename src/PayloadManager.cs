using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZentaLix;

/// <summary>
/// Keeps the payload installed and current in the data folder, and holds the files that the
/// launcher and the payload share there: the log, the current payload, the update broadcast
/// stamp, the update-incoming flag and the pending release notes.
/// </summary>
internal static class PayloadManager
{
    private const string PayloadExeName = "app.exe";
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web);
    // The three watcher tasks log at the same time as Main.
    private static readonly object LogLock = new();

    /// <summary>Base URL of the update server, from ZENTALIX_UPDATE_URL.</summary>
    private static Uri UpdateBase =>
        new(Environment.GetEnvironmentVariable("ZENTALIX_UPDATE_URL") ?? "https://launcher.example/");

    /// <summary>%LOCALAPPDATA%\ZentaLix, read on each use.</summary>
    internal static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaLix");

    private static string PayloadsDir => Path.Combine(DataDir, "payloads");
    private static string CurrentFile => Path.Combine(DataDir, "current");
    private static string UpdateIncomingFile => Path.Combine(DataDir, "update-incoming");
    private static string LastForceRestartFile => Path.Combine(DataDir, "last-force-restart");

    /// <summary>Appends a timestamped line to launcher.log.</summary>
    public static void Log(string message)
    {
        lock (LogLock)
        {
            Directory.CreateDirectory(DataDir);
            File.AppendAllText(Path.Combine(DataDir, "launcher.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
    }

    /// <summary>The recorded path of the current payload exe, or null when none is recorded.</summary>
    public static string? TryReadCurrent() =>
        File.Exists(CurrentFile) ? File.ReadAllText(CurrentFile).Trim() : null;

    /// <summary>Deletes every installed payload version but the one holding currentExe.</summary>
    public static void PruneOldPayloads(string currentExe)
    {
        if (!Directory.Exists(PayloadsDir)) return;
        string keep = Path.GetDirectoryName(Path.GetFullPath(currentExe)) ?? "";
        foreach (string dir in Directory.GetDirectories(PayloadsDir))
        {
            if (string.Equals(Path.GetFullPath(dir), keep, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.Delete(dir, recursive: true);
            Log("Pruned old payload " + Path.GetFileName(dir));
        }
    }

    public static bool IsInstalled(string version) => Directory.Exists(Path.Combine(PayloadsDir, version));

    /// <summary>
    /// Installs the manifest's payload version unless it is installed already, records it as
    /// current and returns its exe. A fetch or hash failure throws.
    /// </summary>
    public static async Task<string> EnsureLatestAsync(CancellationToken ct = default)
    {
        PayloadManifest manifest = await FetchManifestAsync(ct);
        string dir = Path.Combine(PayloadsDir, manifest.Version);
        if (!IsInstalled(manifest.Version))
            await DownloadAndExtractAsync(manifest.Url, manifest.Sha256, dir, ct);
        string exe = Path.Combine(dir, PayloadExeName);
        File.WriteAllText(CurrentFile, exe);
        return exe;
    }

    /// <summary>The manifest, or null on any failure.</summary>
    public static async Task<PayloadManifest?> TryFetchManifestAsync(CancellationToken ct)
    {
        try { return await FetchManifestAsync(ct); }
        catch (Exception ex)
        {
            Log("Manifest fetch failed: " + ex.Message);
            return null;
        }
    }

    private static async Task<PayloadManifest> FetchManifestAsync(CancellationToken ct) =>
        await Http.GetFromJsonAsync<PayloadManifest>(new Uri(UpdateBase, "manifest.json"), ManifestJson, ct)
        ?? throw new InvalidDataException("The manifest is empty.");

    /// <summary>
    /// Downloads a zip, checks its SHA-256 and extracts it into targetDir. It is extracted beside
    /// targetDir first and then moved into place, so targetDir exists only once it is complete.
    /// </summary>
    internal static async Task DownloadAndExtractAsync(string url, string sha256, string targetDir, CancellationToken ct)
    {
        byte[] zip = await Http.GetByteArrayAsync(new Uri(UpdateBase, url), ct);
        string actual = Convert.ToHexString(SHA256.HashData(zip));
        if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"SHA-256 mismatch for {url}: expected {sha256}, got {actual}.");

        string partial = targetDir + ".partial";
        if (Directory.Exists(partial)) Directory.Delete(partial, recursive: true);
        using (var stream = new MemoryStream(zip))
            ZipFile.ExtractToDirectory(stream, partial);
        Directory.Move(partial, targetDir);
        Log($"Installed {url} into {targetDir}.");
    }

    /// <summary>Fetches the channel's release notes into pending-notes.txt for the payload to show.</summary>
    public static async Task RefreshPendingNotesAsync(string channel, CancellationToken ct)
    {
        string notes = await Http.GetStringAsync(new Uri(UpdateBase, $"notes/{channel}.txt"), ct);
        await File.WriteAllTextAsync(Path.Combine(DataDir, "pending-notes.txt"), notes, ct);
    }

    /// <summary>The last announced forceRestartAt stamp, 0 when none is stored.</summary>
    public static long ReadLastForceRestart() =>
        File.Exists(LastForceRestartFile) ? long.Parse(File.ReadAllText(LastForceRestartFile)) : 0;

    public static void WriteLastForceRestart(long stamp) => File.WriteAllText(LastForceRestartFile, stamp.ToString());

    /// <summary>Raises the flag that tells the payload an update to the given version is waiting.</summary>
    public static void WriteUpdateIncoming(string version) => File.WriteAllText(UpdateIncomingFile, version);

    public static void ClearUpdateIncoming() => File.Delete(UpdateIncomingFile);
}
