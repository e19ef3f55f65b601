/*
 * Appends timing lines for launcher phases to diagnostics/performance.log under the installation
 * directory. A launch scope kept in an AsyncLocal tags every line recorded while it is active,
 * including lines from awaited code. The tag carries a launch id, world and client name.
 */
using System.Diagnostics;

namespace Gml.Client.Helpers;

public static class PerformanceLog
{
    private static readonly object Sync = new();
    private static readonly AsyncLocal<string?> Launch = new();

    public static IDisposable BeginLaunch(string world, string version)
    {
        // The previous value is restored on Dispose, so nested scopes unwind to the outer launch.
        var previous = Launch.Value;
        Launch.Value = $"launch-id={Guid.NewGuid():N} world={Clean(world)} client={Clean(version)}";
        return new Scope(() => Launch.Value = previous);
    }

    /// <summary>
    /// Takes the text before the first space and strips the "launch-id=" prefix. For example,
    /// "launch-id=ab12 world=x client=y" gives "ab12".
    /// </summary>
    public static string? LaunchId => Launch.Value?.Split(' ', 2)[0]["launch-id=".Length..];

    private sealed class Scope(Action close) : IDisposable
    {
        public void Dispose() => close();
    }

    /// <summary>
    /// Tabs and line breaks become spaces, so a value cannot break the one-line, tab-separated
    /// record format.
    /// </summary>
    public static string Clean(string value) => value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');

    public static void Record(string installationDirectory, string phase, Stopwatch stopwatch, string? details = null)
    {
        // Every failure is swallowed, so recording never disturbs the operation being timed.
        try
        {
            var directory = Path.Combine(installationDirectory, "diagnostics");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "performance.log");
            var line = $"{DateTimeOffset.UtcNow:O}\t{phase}\t{stopwatch.ElapsedMilliseconds} ms";
            var launch = Launch.Value;
            if (launch is not null)
            {
                line += "\t" + launch;
            }

            if (!string.IsNullOrEmpty(details))
            {
                line += "\t" + details;
            }

            lock (Sync)
            {
                // Above 1 MiB the log is rotated to performance.log.old, replacing any earlier
                // one. The lock serialises rotation and appending only among threads of this
                // process.
                if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024)
                {
                    if (File.Exists(path + ".old"))
                    {
                        File.Delete(path + ".old");
                    }

                    File.Move(path, path + ".old");
                }

                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch (Exception)
        {
        }
    }
}
