/*
 * Hands control from a launcher running out of the temp directory to a copy installed in a
 * per-user folder. TryRun acts only when "-skip-update" is among the arguments and the current
 * executable is under the temp path but is not the installed copy. It then takes a named mutex
 * keyed on the installed path and replaces the installed file if it is missing or older. Finally
 * it starts that file with the remaining arguments. It returns true when it handled the handoff or
 * another process held the lock, and false when nothing was done.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Gml.Client.Helpers;

public static class LegacyLauncherBridge
{
    public static string ExecutableName => OperatingSystem.IsWindows() ? "ElraRel.exe" : "ElraRel";

    /// <summary>
    /// Uses local application data on Windows, Application Support on macOS, and the XDG data
    /// directory elsewhere.
    /// </summary>
    public static string InstallationDirectory
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "ElraRel", "Launcher");
            }

            return OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Application Support", "ElraRel", "Launcher")
                : Path.Combine(LinuxDataDirectory(), "ElraRel", "Launcher");
        }
    }

    private static string LinuxDataDirectory()
    {
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // XDG_DATA_HOME is honoured only when it holds an absolute path. Otherwise ~/.local/share
        // is used.
        return string.IsNullOrEmpty(dataHome) || !Path.IsPathFullyQualified(dataHome)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : dataHome;
    }

    /// <summary>
    /// The name hashes the full path with SHA-256, upper-cased on Windows, so each install location
    /// gets its own mutex. The "Local\" prefix limits the Windows mutex to the current session.
    /// </summary>
    public static string InstanceName(string target) =>
        (OperatingSystem.IsWindows() ? "Local\\" : "")
        + "ElraRel-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            OperatingSystem.IsWindows() ? Path.GetFullPath(target).ToUpperInvariant() : Path.GetFullPath(target))));

    public static Mutex? AcquireInstance(string target)
    {
        var mutex = new Mutex(false, InstanceName(target));
        bool acquired;
        try
        {
            // Waits up to five seconds. An abandoned mutex, left by a process that exited while
            // holding it, counts as acquired. On success the caller owns the mutex and must
            // release and dispose it.
            acquired = mutex.WaitOne(TimeSpan.FromSeconds(5));
        }
        catch (AbandonedMutexException)
        {
            acquired = true;
        }

        if (acquired)
        {
            return mutex;
        }

        mutex.Dispose();
        return null;
    }

    public static bool TryRun(string[] args, string installationDirectory)
    {
        if (!args.Contains("-skip-update"))
        {
            return false;
        }

        var current = Environment.ProcessPath
            ?? throw new InvalidOperationException("Launcher path is unavailable");
        var installed = Path.GetFullPath(Path.Combine(installationDirectory, ExecutableName));
        // Already running as the installed copy, so there is nothing to hand over.
        if (string.Equals(current, installed, LauncherBinary.PathComparison))
        {
            return false;
        }

        var temporaryRoot = Path.TrimEndingDirectorySeparator(Path.GetTempPath()) + Path.DirectorySeparatorChar;
        var currentPath = Path.GetFullPath(current);
        // On macOS /var is reachable as /private/var. Dropping the eight-character "/private"
        // prefix from both paths lets "/private/var/folders/x/app" match a temp root of
        // "/var/folders/x/".
        if (OperatingSystem.IsMacOS())
        {
            if (currentPath.StartsWith("/private/var/", StringComparison.Ordinal))
            {
                currentPath = currentPath[8..];
            }

            if (temporaryRoot.StartsWith("/private/var/", StringComparison.Ordinal))
            {
                temporaryRoot = temporaryRoot[8..];
            }
        }

        var isTemporary = currentPath.StartsWith(
            temporaryRoot,
            LauncherBinary.PathComparison);
        if (!isTemporary)
        {
            return false;
        }

        Directory.CreateDirectory(installationDirectory);
        using var updateLock = AcquireInstance(installed);
        // Another process kept the lock for this location past the wait, so this run returns true
        // and does nothing else.
        if (updateLock is null)
        {
            return true;
        }

        var pending = installed + ".update-new";
        var backup = installed + ".update-backup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        var replaced = false;
        try
        {
            var source = LauncherBinary.ReadVersion(current);
            // The copy goes first to a ".update-new" file beside the target and is made executable
            // there. File.Replace then swaps it in one step and keeps the old file as a
            // timestamped backup.
            if (!File.Exists(installed) || LauncherBinary.ReadVersion(installed) < source)
            {
                File.Copy(current, pending, overwrite: true);
                LauncherBinary.EnsureExecutable(pending);
                if (File.Exists(installed))
                {
                    File.Replace(pending, installed, backup);
                }
                else
                {
                    File.Move(pending, installed);
                }

                replaced = true;
            }

            var start = new ProcessStartInfo(installed)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(installed)
            };
            // Every argument except "-skip-update" is forwarded through ArgumentList, which passes
            // each one as a separate argument.
            foreach (var argument in args.Where(argument => argument != "-skip-update"))
            {
                start.ArgumentList.Add(argument);
            }

            using var launched = Process.Start(start)
                ?? throw new InvalidOperationException("Could not start installed launcher");
        }
        catch
        {
            // If the installed file was already replaced but the launch failed, the backup is
            // copied back before the exception is rethrown.
            if (replaced && File.Exists(backup))
            {
                File.Copy(backup, installed, overwrite: true);
            }

            throw;
        }
        finally
        {
            // The nested finally releases the mutex even if deleting the leftover ".update-new"
            // file throws. The using declaration disposes the mutex afterwards.
            try
            {
                if (File.Exists(pending))
                {
                    File.Delete(pending);
                }
            }
            finally
            {
                updateLock.ReleaseMutex();
            }
        }

        return true;
    }
}
