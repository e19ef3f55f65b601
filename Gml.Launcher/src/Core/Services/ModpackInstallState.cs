namespace Gml.Launcher.Core.Services;

/// <summary>The installed modpack as ModpackUpdateService records it in the game folder.</summary>
public sealed class ModpackInstallState
{
    public string Version { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public DateTimeOffset VerifiedAt { get; set; }
    public List<string> ManagedFiles { get; set; } = [];
}
