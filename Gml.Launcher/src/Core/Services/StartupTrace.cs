using System.Diagnostics;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Optional local startup timing log. It is disabled unless the
/// launcher is explicitly started with --trace-startup.
/// </summary>
public static class StartupTrace
{
    /// <summary>
    /// Times are measured from the type's initialisation, not from process start.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static void Mark(string stage)
    {
        // Checked on every call; without the flag no file is touched.
        if (!Environment.GetCommandLineArgs().Contains("--trace-startup")) return;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "startup-trace.log");
            // One line per stage: seconds with three decimals, a tab, then the stage.
            File.AppendAllText(path, $"{Clock.Elapsed.TotalSeconds:F3}\t{stage}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Tracing must never affect Avalonia startup.
        }
    }
}
