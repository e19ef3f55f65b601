/*
 * String identifiers for the app's three themes.
 */
namespace Gml.Launcher.Models;

public static class AppThemes
{
    public const string Dark = "Dark";
    public const string Soft = "Soft";
    public const string Ember = "Ember";
}
