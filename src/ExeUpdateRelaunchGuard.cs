using System.Threading.Tasks;
using Solmerex.Player.Windows;

namespace Solmerex.Player;

/// <summary>
/// Keeps the kiosk on screen while Windows Update swaps the player exe in place.
/// </summary>
public static class ExeUpdateRelaunchGuard
{
    /// <summary>What to do once the updater's own process is observed gone.</summary>
    public enum Decision
    {
        /// <summary>The installer is back — wait it out, do not start anything.</summary>
        WaitForInstaller,

        /// <summary>Another player instance is already running — stand down.</summary>
        PlayerAlreadyUp,

        /// <summary>
        /// Neither an installer nor another kiosk is present, so this watcher starts one.
        /// </summary>
        RelaunchPlayer,
    }

    /// <summary>
    /// Used with GetProcessesByName, so it must be the bare process name without the .exe
    /// extension.
    /// </summary>
    static string PlayerProcessName => Brand.ProcessName;

    /// <summary>Hard ceiling on the post-launch watch.</summary>
    internal static readonly TimeSpan MaxInstallerWait = TimeSpan.FromMinutes(15);

    /// <summary>How often the watcher re-checks the updater process.</summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>Grace after the updater disappears before reading the result marker.</summary>
    internal static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(30);

    /// <summary>Loop bound derived from the ceiling, so the two can never drift apart.</summary>
    internal static readonly int MaxPolls =
        (int)(MaxInstallerWait.Ticks / PollInterval.Ticks);

    /// <summary>Durable install-state marker dir.</summary>
    static readonly string StateDir = PlayerPaths.UpdateStateDir;

    /// <summary>Processes whose presence means an install is still in progress.</summary>
    static readonly string[] InstallerProcessNames = { "msiexec", "solmerex-shell-update" };

    /// <summary>Longest the self-respawn may stand down for one installer episode.</summary>
    internal static readonly TimeSpan MaxProtectionAge =
        MaxInstallerWait + SettleDelay + TimeSpan.FromMinutes(5);

    /// <summary>Delay before the hedge launcher starts the exe again.</summary>
    internal static readonly TimeSpan LauncherDelay = TimeSpan.FromMinutes(4);

    /// <summary>The one relaunch decision, minus host plumbing, so it is testable.
    /// A running installer outranks everything; a player instance being present
    /// outranks starting another.</summary>
    internal static Decision Decide(bool installerRunning, bool playerRunning)
    {
        // The order matters: an installer that reappears wins even if a player is also up.
        if (installerRunning) return Decision.WaitForInstaller;
        return playerRunning ? Decision.PlayerAlreadyUp : Decision.RelaunchPlayer;
    }

    /// <summary>Watcher entry: waits for the installer to finish, then relaunches
    /// the kiosk unless another instance is already up.</summary>
    public static void RunWait()
    {
        // Register before anything else so the respawn guard stands down through
        // our whole wait.
        Register(Environment.ProcessId);
        // Unregister sits in finally so the marker is cleared even if the wait throws; otherwise
        // it would keep standing the respawn down until it ages out.
        try
        {
            RunWait(InstallerRunning, OtherPlayerRunning, LaunchShell, t => Thread.Sleep(t),
                reason => CrashReporter.Report(reason, null), null,
                () => ExeUpdater.ResolveAppliedMarker());
        }
        finally { Unregister(); }
    }

    // ---- respawn coordination -------------------------------------------------

    /// <summary>Cross-process respawn marker — see ProtectedPids.</summary>
    static string MarkerFile => System.IO.Path.Combine(StateDir, "guard-pid");

    /// <summary>Pure marker gate, exposed for tests: protected while the marker names
    /// this pid and was stamped no longer than <see cref="MaxProtectionAge"/> ago on
    /// the boot-relative tick clock. A negative age (a stamp from another boot) is
    /// not protected.</summary>
    internal static bool IsProtected(int pid, int markedPid, long markedTick, long nowTick)
    {
        if (pid != markedPid) return false;
        long ageMs = nowTick - markedTick;
        // With the shown values the limit is 15 min + 30 s + 5 min = 20 min 30 s, that is
        // 1,230,000 ms.
        return ageMs >= 0 && ageMs <= (long)MaxProtectionAge.TotalMilliseconds;
    }

    /// <summary>Stamp <paramref name="pid"/> as the process whose respawn must stand
    /// down. Best-effort: a failed write is ignored.</summary>
    internal static void Register(int pid)
    {
        try
        {
            Directory.CreateDirectory(StateDir);
            // The format is "pid tick", which ProtectedPids parses back. The tick clock restarts
            // at boot, so a stamp from an earlier boot can read as a negative age.
            File.WriteAllText(MarkerFile, $"{pid} {Environment.TickCount64}");
        }
        catch
        {
            // Best-effort.
        }
    }

    /// <summary>Remove the update-protection marker.</summary>
    internal static void Unregister()
    {
        try
        {
            if (File.Exists(MarkerFile)) File.Delete(MarkerFile);
        }
        catch
        {
        }
    }

    /// <summary>Protected pids for this instant. Empty when the marker is missing,
    /// stale or malformed.</summary>
    public static IReadOnlyCollection<int> ProtectedPids()
    {
        try
        {
            if (!File.Exists(MarkerFile)) return Array.Empty<int>();
            // The text is split on spaces, and anything but exactly two fields reads as no
            // protection.
            string[] parts = File.ReadAllText(MarkerFile).Trim()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return Array.Empty<int>();
            if (!int.TryParse(parts[0], out int markedPid) || !long.TryParse(parts[1], out long markedTick))
                return Array.Empty<int>();
            // markedPid is passed as both pid arguments, so the pid match always holds and only
            // the stamp's age decides.
            return IsProtected(markedPid, markedPid, markedTick, Environment.TickCount64)
                ? new[] { markedPid }
                : Array.Empty<int>();
        }
        catch
        {
            // Any read or parse failure reads as no protected pid, never as a throw.
            return Array.Empty<int>();
        }
    }

    /// <summary>Core loop with every side effect injected, so the decision is testable
    /// without real processes or real sleeps. MaxPolls is the safety valve against a
    /// wedged installer.</summary>
    internal static void RunWait(
        Func<bool> installerRunning,
        Func<bool> playerRunning,
        Action startPlayer,
        Action<TimeSpan> sleep,
        Func<string, Task>? report = null,
        Action<string>? log = null,
        Action? resolveMarker = null)
    {
        try
        {
            int polls = 0;
            while (installerRunning())
            {
                // MaxPolls is 15 min / 5 s = 180, so at most about 15 minutes of polling pass
                // before giving up.
                if (++polls > MaxPolls)
                {
                    // Giving up starts nothing; the kiosk is left as it is.
                    Say("gave up: installer still running after the wait budget", log);
                    return;
                }
                sleep(PollInterval);
            }

            // The installer may still be applying the file rename; give it a beat.
            sleep(SettleDelay);

            // Resolve the apply result before the relaunch decision.
            try { resolveMarker?.Invoke(); } catch { /* Never blocks the relaunch decision. */ }

            // Both checks run again after the settle delay, because an installer can start a
            // second process in that gap.
            switch (Decide(installerRunning(), playerRunning()))
            {
                case Decision.WaitForInstaller:
                    Say("gave up: installer reappeared during settle", log);
                    return;
                case Decision.PlayerAlreadyUp:
                    Say("standing down: player already running", log);
                    return;
                default:
                    Say("relaunching kiosk exe", log);
                    // Report the relaunch, bounded so it never delays the relaunch long.
                    try
                    {
                        (report ?? (_ => Task.CompletedTask))("windows-update-relaunch")
                            .Wait(TimeSpan.FromSeconds(3));
                    }
                    catch
                    {
                        // A failed report does not stop the relaunch.
                    }
                    // A throw here is caught by the outer catch, after the relaunch has already
                    // been logged.
                    startPlayer();
                    return;
            }
        }
        catch
        {
            // Nothing sane to do from the watcher — leave the kiosk as it is.
        }
    }

    /// <summary>Send a decision line to the supplied log, or to the state log.</summary>
    static void Say(string line, Action<string>? log)
    {
        try { (log ?? AppendLog)(line); }
        catch { /* Logging failures are swallowed. */ }
    }

    /// <summary>
    /// This returns true once the hidden launcher has started, not when the relaunch it schedules
    /// happens.
    /// </summary>
    public static bool Arm() => Arm(null);

    /// <summary>Seam for tests: the launcher is spawned through this callback
    /// instead of the real process start.</summary>
    internal static bool Arm(Action<System.Diagnostics.ProcessStartInfo>? start)
    {
        try
        {
            string? exe = Environment.ProcessPath;
            // Without a process path there is nothing to relaunch, so nothing is armed.
            if (string.IsNullOrEmpty(exe)) return false;
            var info = BuildLauncher(exe);
            if (start == null) System.Diagnostics.Process.Start(info);
            else start(info);
            return true;
        }
        catch
        {
            return false; // Never kill the install by failing to hedge.
        }
    }

    /// <summary>A hidden cmd that waits via ping, then starts the exe with
    /// --update-relaunch; start "" lets the cmd window exit at once.</summary>
    internal static System.Diagnostics.ProcessStartInfo BuildLauncher(string exe)
    {
        // ping waits about one second per echo after the first.
        int seconds = (int)LauncherDelay.TotalSeconds + 1;
        // The delay is LauncherDelay = 240 s, so ping -n 241 sends 241 echoes about a second
        // apart, giving roughly 240 s of wait.
        return new System.Diagnostics.ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c ping -n {seconds} 127.0.0.1 >nul & " +
                        $"start \"\" \"{exe}\" --update-relaunch",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        };
    }

    static bool InstallerRunning()
    {
        foreach (string name in InstallerProcessNames)
        {
            try
            {
                var found = System.Diagnostics.Process.GetProcessesByName(name);
                // Each handle is disposed at once; only the count is needed.
                foreach (var p in found) p.Dispose();
                if (found.Length > 0) return true;
            }
            catch { return true; } // Can't look → assume busy, never relaunch blind.
        }
        return false;
    }

    /// <summary>Does this live process count as another kiosk? The caller's own pid
    /// and pids named in the live respawn marker are excluded; only processes with a
    /// main window count.</summary>
    internal static bool CountsAsKiosk(int pid, int selfPid, bool hasMainWindow,
        IReadOnlyCollection<int> nonKioskPids)
        => pid != selfPid && hasMainWindow && !nonKioskPids.Contains(pid);

    /// <summary>Live-enumeration adapter: does any peer count as a kiosk under the
    /// rules above.</summary>
    internal static bool AnyKioskPeer(IEnumerable<(int Pid, bool HasMainWindow)> peers,
        int selfPid, IReadOnlyCollection<int> nonKioskPids)
        => peers.Any(p => CountsAsKiosk(p.Pid, selfPid, p.HasMainWindow, nonKioskPids));

    static bool OtherPlayerRunning()
    {
        try
        {
            int self = Environment.ProcessId;
            var peers = new List<(int Pid, bool HasMainWindow)>();
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(PlayerProcessName))
            {
                using (p)
                {
                    bool hasMainWindow;
                    try { hasMainWindow = p.MainWindowHandle != IntPtr.Zero; }
                    catch { hasMainWindow = true; } // Can't look → assume a peer, never start a second.
                    peers.Add((p.Id, hasMainWindow));
                }
            }
            // Pids named in a live marker are not counted, so a process registered for this
            // install does not block the relaunch.
            return AnyKioskPeer(peers, self, ProtectedPids());
        }
        catch
        {
            return true; // Can't look → assume a peer is up, never start a second instance.
        }
    }

    static void LaunchShell()
    {
        string? exe = Environment.ProcessPath;
        // A missing path returns quietly, even though RunWait has already logged "relaunching".
        if (string.IsNullOrEmpty(exe)) return;
        System.Diagnostics.Process.Start(KioskLaunch.BuildShellLaunch(exe));
    }

    static void AppendLog(string line)
    {
        Directory.CreateDirectory(StateDir);
        string log = System.IO.Path.Combine(StateDir, "relaunch-guard.log");
        // Cap it — the watcher runs on every update, forever.
        if (File.Exists(log) && new FileInfo(log).Length > 65536) File.Delete(log);
        File.AppendAllText(log, $"{DateTimeOffset.UtcNow:O} {line}{Environment.NewLine}");
    }
}
