/*
 * Looks up localized strings in the application's generated resource class using its configured
 * culture, and throws when no Avalonia application is running or when the key has no value.
 */
using Gml.Launcher.Assets.Resources;
using Avalonia;

namespace Gml.Launcher.Core.Services;

public class ResourceLocalizationService :  ILocalizationService
{
    public string GetString(string key)
    {
        if (Application.Current == null) {
            throw new ArgumentException($"Key '{key}' not found in resources");
        }

        return TryGetLocalizedString(key)
               ?? throw new Exception($"Resource \"{key}\" not found");
    }

    /// <summary>
    /// Passes Resources.Culture explicitly; when it is null, ResourceManager uses the current UI
    /// culture.
    /// </summary>
    private static string? TryGetLocalizedString(string key)
    {
        return Gml.Launcher.Assets.Resources.Resources.ResourceManager.GetString(
            key,
            Gml.Launcher.Assets.Resources.Resources.Culture);
    }
}
