using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZentaLix;

/// <summary>
/// Updates the launcher itself: when the manifest names a newer launcher version, its zip is
/// installed under launcher\&lt;version&gt; and the setup.exe in it is started, which swaps the
/// launcher's files once the launcher has exited.
/// </summary>
internal static class LauncherSelfUpdater
{
    /// <summary>
    /// True when a newer launcher's installer has been started; false when the launcher is current
    /// or no manifest could be had. A failed download or hash check throws.
    /// </summary>
    public static async Task<bool> TryApplyUpdateAsync(CancellationToken ct = default)
    {
        PayloadManifest? manifest = await PayloadManager.TryFetchManifestAsync(ct);
        if (manifest?.LauncherVersion is null) return false;

        Version running = typeof(LauncherSelfUpdater).Assembly.GetName().Version ?? new Version();
        if (Version.Parse(manifest.LauncherVersion) <= running) return false;

        string dir = Path.Combine(PayloadManager.DataDir, "launcher", manifest.LauncherVersion);
        // An installer that an earlier run extracted is started again without a new download.
        if (!Directory.Exists(dir))
            await PayloadManager.DownloadAndExtractAsync(manifest.LauncherUrl, manifest.LauncherSha256, dir, ct);

        string setup = Path.Combine(dir, "setup.exe");
        using (Process.Start(new ProcessStartInfo(setup) { WorkingDirectory = dir })) { }
        PayloadManager.Log($"Launcher {running} -> {manifest.LauncherVersion}: started {setup}.");
        return true;
    }
}
