/*
 * Enumerates five quality choices; Auto is first, so it is the default.
 */
namespace Gml.Launcher.Core.Scene;

public enum SceneQuality
{
    Auto, Low, Medium, High, Ultra
}
