using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace ZentaLix;

internal static class Program
{
    private const uint WM_CLOSE = 0x0010;
    /// <summary>
    /// The child must exit with exactly 0xDEAD (57005) to end the launcher. Any other exit code,
    /// including 0, leads to a respawn.
    /// </summary>
    private const int UserQuitExitCode = 0xDEAD;

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, uint Msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    private static bool IsGameForeground()
    {
        try
        {
            nint h = GetForegroundWindow();
            if (h == nint.Zero) return false;
            GetWindowThreadProcessId(h, out uint pid);
            if (pid == 0) return false;
            using var p = Process.GetProcessById((int)pid);
            string n = p.ProcessName.ToLowerInvariant();
            return n.Contains("wwm") || n.Contains("wherewindsmeet") || n.Contains("naraka")
                || n.Contains("fragpunk") || n.Contains("geforcenow");
        }
        catch { return false; }
    }

    private static readonly TimeSpan UpdatePollInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan GracefulShutdownTimeout = TimeSpan.FromSeconds(5);

    [STAThread]
    public static int Main(string[] args)
    {
        // Logging is wrapped so that a log failure can never stop boot.
        try { PayloadManager.Log($"Launcher boot. Admin: {IsCurrentProcessAdmin()}, PID: {Environment.ProcessId}"); } catch { }

        // Self-update first. If an update of the launcher itself is being
        // applied, exit so it can replace our files.
        try
        {
            // A true result means the launcher's own update has started. Exit with 0 before any
            // payload is spawned.
            if (LauncherSelfUpdater.TryApplyUpdateAsync().GetAwaiter().GetResult())
            {
                return 0; // "silent" — supervisor exits, helper does the swap
            }
        }
        catch (Exception ex)
        {
            PayloadManager.Log("Self-update check failed (non-fatal): " + ex.Message);
        }

        try
        {
            // Pruning runs only when a current payload is recorded, so there is always something
            // to keep.
            string? currentExe = PayloadManager.TryReadCurrent();
            if (!string.IsNullOrWhiteSpace(currentExe))
                PayloadManager.PruneOldPayloads(currentExe);
        }
        catch (Exception ex)
        {
            PayloadManager.Log("Boot prune failed: " + ex.Message);
        }

        bool isRespawn = false;
        // Supervisor loop. Each iteration boots the *current* payload tree:
        //   - Ensure the latest payload is installed, then spawn it.
        //   - User closes window: 0xDEAD exit, supervisor exits.
        //   - Any other exit: supervisor sleeps 1s and respawns, flagging
        //     the new child as a respawn.
        while (true)
        {
            string exePath;
            try
            {
                // A fetch or verify failure is fatal even on a respawn, and the launcher exits
                // with 1.
                exePath = PayloadManager.EnsureLatestAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                PayloadManager.Log($"Fatal: {ex}");
                ShowFatalError(
                    "TaltaVio Anti-Cheat could not start",
                    "The launcher couldn't fetch or verify the payload.\n\n" +
                    ex.Message +
                    "\n\nCheck your internet connection and try again. If the problem persists, reinstall from https://launcher.example/download/.");
                return 1;
            }

            int exitCode;
            try
            {
                exitCode = SuperviseChild(exePath, args, isRespawn);
            }
            catch (Exception ex)
            {
                PayloadManager.Log($"Supervisor error: {ex}");
                ShowFatalError(
                    "TaltaVio Anti-Cheat crashed",
                    "An unexpected error occurred:\n\n" + ex.Message);
                return 2;
            }

            if (exitCode == UserQuitExitCode)
            {
                PayloadManager.Log($"Child reported user-quit (0x{UserQuitExitCode:X}). Exiting launcher - autostart task governs next launch.");
                // The update-incoming flag is cleared on quit and before each respawn, so a notice
                // written for one child isn't shown by the next child or at the next launch.
                PayloadManager.ClearUpdateIncoming();
                return 0;
            }

            PayloadManager.Log($"Child exited with code {exitCode}. Respawning.");
            // Brief pause so the child's cleanup (driver release, port close) can finish
            // and the next loop's EnsureLatestAsync gets a fresh filesystem state.
            Thread.Sleep(1000);
            PayloadManager.ClearUpdateIncoming();
            isRespawn = true;
        }
    }

    private static bool IsCurrentProcessAdmin()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure reading the identity counts as not elevated, so the child goes through
            // the UAC path.
            return false;
        }
    }

    /// <summary>
    /// Runs the payload exe and synchronously waits for it to exit.
    /// Concurrently stages updates, polls for update broadcasts and
    /// launcher upgrades while the child runs.
    /// </summary>
    private static int SuperviseChild(string exePath, string[] args, bool isRespawn)
    {
        // The payload folder's name is used as the version. For example, ...\1.4.2\app.exe gives
        // "1.4.2". With no directory part, GetFileName(null) returns null and the version becomes
        // "".
        string? payloadDir = Path.GetDirectoryName(exePath);
        string activeVersion = Path.GetFileName(payloadDir) ?? "";
        // Elevation is checked on every spawn. It chooses between the shell/UAC path and a direct
        // start with a custom environment.
        bool callerElevated = IsCurrentProcessAdmin();
        PayloadManager.Log("Launcher admin status: " + (callerElevated ? "ELEVATED" : "USER-MODE — child will UAC-prompt"));

        // Only go through the shell (and a UAC prompt) when the launcher
        // isn't already elevated; an elevated launcher spawns the child directly.
        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = payloadDir,
            UseShellExecute = !callerElevated,
            CreateNoWindow = false
        };

        // Variables set here go into the launcher's own environment and are never cleared, so
        // later iterations inherit them too. isRespawn only ever goes from false to true, so a
        // RESPAWN flag left over from an earlier child still holds for every later one.
        if (!callerElevated)
        {
            // Only request elevation when we actually need it.
            startInfo.Verb = "runas";

            // Shell execution can't take a custom environment, so pass the
            // context through our own process environment, which the child inherits.
            try
            {
                Environment.SetEnvironmentVariable("ZENTALIX_HOSTED", "1", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("ZENTALIX_VERSION", activeVersion, EnvironmentVariableTarget.Process);
                string? currentExePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(currentExePath))
                {
                    Environment.SetEnvironmentVariable("ZENTALIX_PATH", currentExePath, EnvironmentVariableTarget.Process);
                }
                if (isRespawn)
                {
                    Environment.SetEnvironmentVariable("ZENTALIX_RESPAWN", "1", EnvironmentVariableTarget.Process);
                }
            }
            catch { }
        }

        foreach (string arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        // startInfo.Environment only takes effect when UseShellExecute is false, which is exactly
        // the elevated case.
        if (callerElevated)
        {
            // Already elevated: pass the context directly through the start info's environment.
            startInfo.Environment["ZENTALIX_HOSTED"] = "1";
            startInfo.Environment["ZENTALIX_VERSION"] = activeVersion;
            try
            {
                string? currentExePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(currentExePath))
                {
                    startInfo.Environment["ZENTALIX_PATH"] = currentExePath;
                }
            }
            catch { }
            if (isRespawn)
            {
                startInfo.Environment["ZENTALIX_RESPAWN"] = "1";
            }
        }

        // Process.Start throws if the launch fails, for example when the UAC prompt is declined.
        // Main then reports a crash and exits with 2.
        PayloadManager.Log($"Spawning child {exePath} (version {activeVersion}).");
        using Process child = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Process.Start returned null for payload exe.");

        using var supervisorCts = new CancellationTokenSource();
        // All three loops share one token, which is cancelled once the child exits.
        Task backgroundStage = Task.Run(() => BackgroundStageAsync(activeVersion, supervisorCts.Token));
        Task updateWatcher = Task.Run(() => ForceRestartWatcherAsync(child, supervisorCts.Token));
        Task launcherUpgradeWatcher = Task.Run(() => LauncherUpgradeWatcherAsync(child, supervisorCts.Token));

        int result = -1;
        try
        {
            child.WaitForExit();
            result = child.ExitCode;
        }
        finally
        {
            try { supervisorCts.Cancel(); } catch { }
            // Each watcher gets at most 2 seconds, so one stuck in a network call delays a respawn
            // by about 6 seconds at most. A task that misses its window keeps running unobserved.
            try { backgroundStage.Wait(TimeSpan.FromSeconds(2)); } catch { }
            try { updateWatcher.Wait(TimeSpan.FromSeconds(2)); } catch { }
            try { launcherUpgradeWatcher.Wait(TimeSpan.FromSeconds(2)); } catch { }
        }
        return result;
    }

    /// <summary>
    /// Polls for launcher upgrades on the same 5-min cadence. When an
    /// upgrade has been started, the child is shut down and the supervisor
    /// exits cleanly.
    /// </summary>
    private static async Task LauncherUpgradeWatcherAsync(Process child, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(UpdatePollInterval, ct); }
            catch (OperationCanceledException) { break; }

            // A child that exits is respawned by Main, which runs its own self-update check on
            // startup only, not on respawn. This loop therefore skips the upgrade once the child
            // is gone.
            if (child.HasExited) return;

            bool applyStarted;
            try
            {
                applyStarted = await LauncherSelfUpdater.TryApplyUpdateAsync(ct);
            }
            catch (Exception ex)
            {
                PayloadManager.Log("Launcher upgrade poll failed: " + ex.Message);
                continue;
            }

            if (applyStarted)
            {
                PayloadManager.Log("Launcher installer running. Stopping child + exiting supervisor.");
                // Signal graceful close on the child first.
                try { RequestChildShutdown(child); } catch { }
                // Give the child a few seconds to tear down before our
                // supervisor exits.
                try { await Task.Delay(2000, ct); } catch { }
                // Environment.Exit ends the whole process from this background thread, including
                // Main's blocking WaitForExit. The return after it never runs. If the child exits
                // during the delay, the token is cancelled and the delay throws. That exception is
                // swallowed, so the exit still happens.
                Environment.Exit(0);
                return;
            }
        }
    }

    /// <summary>
    /// Downloads a newer payload version ahead of time so the next launch
    /// is instant, without touching the running session, and refreshes the
    /// pending release notes.
    /// </summary>
    private static async Task BackgroundStageAsync(string activeVersion, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(UpdatePollInterval, ct); }
            catch (OperationCanceledException) { break; }

            PayloadManifest? manifest = await PayloadManager.TryFetchManifestAsync(ct);
            if (manifest is not null)
            {
                // Stage only a version that is neither active nor already installed. The
                // comparison ignores case. The next supervisor iteration's EnsureLatestAsync is
                // what switches to the staged version.
                if (!string.Equals(manifest.Version, activeVersion, StringComparison.OrdinalIgnoreCase)
                    && !PayloadManager.IsInstalled(manifest.Version))
                {
                    try
                    {
                        await PayloadManager.EnsureLatestAsync(ct);
                        PayloadManager.Log($"Staged update {manifest.Version} (active session still on {activeVersion}).");
                    }
                    catch (Exception ex)
                    {
                        PayloadManager.Log("Background stage failed: " + ex.Message);
                    }
                }

                // Refresh release notes on the same 5-min cycle.
                try { await PayloadManager.RefreshPendingNotesAsync(manifest.Channel, ct); }
                catch (Exception ex) { PayloadManager.Log("Notes refresh failed: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Polls the manifest for a forceRestartAt timestamp newer than our
    /// last seen value. When seen, records it and writes the
    /// update-incoming flag so the child can offer the update.
    /// </summary>
    private static async Task ForceRestartWatcherAsync(Process child, CancellationToken ct)
    {
        // lastSeen is persisted, so a broadcast that was already announced isn't announced again
        // after a respawn or a fresh launch.
        long lastSeen = PayloadManager.ReadLastForceRestart();

        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(UpdatePollInterval, ct); }
            catch (OperationCanceledException) { break; }

            if (child.HasExited) break;

            PayloadManifest? manifest = await PayloadManager.TryFetchManifestAsync(ct);
            if (manifest is null) continue;

            // Zero or negative means no broadcast. Only a strictly newer stamp triggers a notice.
            // For example, with lastSeen 100, a manifest value of 100 does nothing, while 150
            // notifies the child and stores 150.
            if (manifest.ForceRestartAt > 0 && manifest.ForceRestartAt > lastSeen)
            {
                lastSeen = manifest.ForceRestartAt;
                PayloadManager.WriteLastForceRestart(lastSeen);
                PayloadManager.Log($"Update available broadcast (ts={lastSeen}, target={manifest.Version}). Notifying child — user must click Update.");
                // A manifest without a version still raises the flag, with an empty version.
                PayloadManager.WriteUpdateIncoming(manifest.Version ?? "");
            }
        }
    }

    /// <summary>
    /// Posts WM_CLOSE to the main payload window - same path as the user
    /// clicking the X button - and waits for a graceful exit. If the window
    /// can't be located or the child doesn't exit in time, fall back to a
    /// hard kill.
    /// </summary>
    private static void RequestChildShutdown(Process child)
    {
        try
        {
            if (child.HasExited) return;
            // Process caches MainWindowHandle, so refresh it first. Otherwise a window created
            // after the first lookup would read as zero.
            child.Refresh();
            if (child.HasExited) return;

            IntPtr hWnd = child.MainWindowHandle;
            if (hWnd != IntPtr.Zero)
            {
                PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
            else
            {
                PayloadManager.Log("RequestChildShutdown: MainWindowHandle is zero. Falling back to Kill().");
                if (!child.HasExited)
                    child.Kill(entireProcessTree: true);
                return;
            }

            // Wait up to 5000 ms after posting. PostMessage returns immediately, so this wait is
            // what gives the close time to complete.
            if (!child.WaitForExit((int)GracefulShutdownTimeout.TotalMilliseconds))
            {
                PayloadManager.Log("Child did not exit within graceful window. Killing.");
                if (!child.HasExited)
                    child.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            PayloadManager.Log("RequestChildShutdown error: " + ex.Message);
            try { if (!child.HasExited) child.Kill(entireProcessTree: true); } catch { }
        }
    }

    private static void ShowFatalError(string title, string body)
    {
        try
        {
            WpfMessageBox.Show(body, title, WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
        }
        catch
        {
            // Even WPF can't show - last-ditch stderr write.
            try { Console.Error.WriteLine(title + "\n" + body); } catch { }
        }
    }
}
