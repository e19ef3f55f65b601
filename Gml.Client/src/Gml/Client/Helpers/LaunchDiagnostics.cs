/*
 * Appends one timing line per launch stage to a log file under the user's local application data.
 * A lock serializes writers within the process, the file is rolled over to a single ".previous"
 * copy once it passes 1 MiB, and every error is swallowed, so a call never throws into the caller.
 */
namespace Gml.Client.Helpers;

public static class LaunchDiagnostics
{
    private static readonly object Gate = new();

    public static void Write(string profile, string stage, TimeSpan elapsed, string details = "")
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lorlevo", "Launcher", "Logs");
            var file = Path.Combine(directory, "launch-performance.log");
            // Line breaks in the profile are replaced so that each record stays on one line.
            var safeProfile = (profile ?? "unknown").Replace('\r', ' ').Replace('\n', ' ');

            lock (Gate)
            {
                Directory.CreateDirectory(directory);

                // The rename overwrites any older ".previous" file, so at most two files exist.
                if (File.Exists(file) && new FileInfo(file).Length > 1024 * 1024)
                    File.Move(file, file + ".previous", true);

                File.AppendAllText(file,
                    $"{DateTimeOffset.Now:O} profile={safeProfile} stage={stage} elapsed_ms={elapsed.TotalMilliseconds:F0} {details}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
