/*
 * Enumerates three weather modes; Manual is first, so it is the default.
 */
namespace Gml.Launcher.Core.Scene;

public enum WeatherMode
{
    Manual, Demo, City
}
