namespace Gml.Launcher.Core.Exceptions;

/// <summary>A launch failure the launcher page shows; <see cref="Code"/> and <see cref="Stage"/> go to Sentry.</summary>
public class MinecraftException(string code, string stage, string message) : Exception(message)
{
    public MinecraftException(string message) : this("LAUNCH_FAILED", "launch", message)
    {
    }

    public string Code { get; } = code;

    public string Stage { get; } = stage;
}
