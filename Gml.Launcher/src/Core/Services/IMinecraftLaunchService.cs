/*
 * Contract for launching a modpack under a username with optional progress reports, and for
 * reading the game logs directory and diagnostics text.
 */
using System.Diagnostics;

namespace Gml.Launcher.Core.Services;

public interface IMinecraftLaunchService
{
    /// <summary>
    /// The returned process is nullable, so callers must handle getting none.
    /// </summary>
    Task<Process?> LaunchAsync(
        string username,
        ModpackLaunchConfig modpack,
        IProgress<LaunchProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceReinstall = false
    );

    string GetGameLogsDirectory();
    string GetDiagnosticsText();
}
