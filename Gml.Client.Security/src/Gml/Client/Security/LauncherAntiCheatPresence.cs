/*
 * Owns a single process-wide monitor and a count of running game sessions. Start refreshes the
 * session credentials on every call but creates the monitor only when none exists. Stop detaches
 * the monitor under the lock and disposes it outside, waiting up to two seconds. Session
 * notifications adjust the count and forward a flag, and Start replays a positive count onto a
 * newly created monitor, so sessions begun before Start still reach it.
 */
using System.Diagnostics;
using System.Threading;

namespace Gml.Client.Security;

/// <summary>
/// Starts and stops the background anticheat monitor of the launcher and tells it about game sessions.
/// </summary>
public static class LauncherAntiCheatPresence
{
    private static readonly object Gate = new();
    private static ClientAntiCheatMonitor? _monitor;
    /// <summary>
    /// Changed with Interlocked outside the lock and read again under it.
    /// </summary>
    private static int _gameSessionDepth;

    static LauncherAntiCheatPresence()
    {
        try
        {
            // Stop runs at process exit, and a failure to subscribe is ignored.
            AppDomain.CurrentDomain.ProcessExit += static (_, _) => Stop();
        }
        catch
        {
        }
    }

    public static void Stop()
    {
        ClientAntiCheatMonitor? monitor;
        // The swap under the lock means concurrent Stop calls dispose the monitor at most once.
        // Disposing outside the lock keeps Start and notifications from blocking on it.
        lock (Gate)
        {
            monitor = _monitor;
            _monitor = null;
        }

        if (monitor is null)
            return;

        try
        {
            // If disposal takes longer than 2000 ms, Stop returns anyway, and any exception is
            // ignored.
            monitor.DisposeAsync().AsTask().Wait(TimeSpan.FromMilliseconds(2_000));
        }
        catch
        {
        }
    }

    public static void Start(
        string accessToken,
        string username,
        string deviceId,
        IReadOnlyDictionary<string, string>? hwidFingerprint = null)
    {
        // Runs even when a monitor already exists, so new credentials reach later snapshots.
        AntiCheatSessionContext.Configure(accessToken, username, GmlClientLauncherArtifacts.BrandedGameProfileDisplayName, deviceId, hwidFingerprint);

        lock (Gate)
        {
            if (_monitor is not null)
                return;

            // A null result leaves no monitor, and a later Start tries again.
            _monitor = ClientAntiCheatMonitor.TryStartWatchdog(Process.GetCurrentProcess(), AppContext.BaseDirectory, GmlClientLauncherArtifacts.BrandedAppDataFolderName);
            if (_monitor is not null && Volatile.Read(ref _gameSessionDepth) > 0)
                _monitor.SetGameSession(true);
        }
    }

    public static void NotifyGameSessionStarted()
    {
        // Incrementing before the lock lets a concurrent Start see the session and set the flag
        // itself.
        Interlocked.Increment(ref _gameSessionDepth);
        lock (Gate)
        {
            _monitor?.SetGameSession(true);
        }
    }

    public static void NotifyGameSessionEnded()
    {
        // Only the last of nested sessions clears the flag. An unmatched end is reset from -1 to
        // 0; a session started meanwhile keeps its count and the flag.
        if (Interlocked.Decrement(ref _gameSessionDepth) > 0)
            return;
        Interlocked.CompareExchange(ref _gameSessionDepth, 0, -1);

        lock (Gate)
        {
            // Checks again under the lock, because a session may have started after the decrement.
            if (_monitor is null || Volatile.Read(ref _gameSessionDepth) > 0) return;
            _monitor.SetGameSession(false);
        }
    }

    public static bool TryRunWatchdog(string[] args)
    {
        return ClientAntiCheatMonitor.RunWatchdogAndExitIfApplicable(args);
    }
}
