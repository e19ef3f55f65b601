/*
 * Lists the Minecraft status states: unconfigured, checking, online, unavailable.
 */
namespace Gml.Launcher.Core.Services;

public enum MinecraftStatusKind
{
    NotConfigured,
    Checking,
    Online,
    Unavailable
}
