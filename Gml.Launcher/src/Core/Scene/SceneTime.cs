/*
 * Enumerates time-of-day choices; System is first, so it is the default.
 */
namespace Gml.Launcher.Core.Scene;

public enum SceneTime
{
    System, Dawn, Day, Sunset, Night
}
