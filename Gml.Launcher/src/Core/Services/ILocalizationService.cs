/*
 * Contract for looking up a display string by its key.
 */
namespace Gml.Launcher.Core.Services;

public interface ILocalizationService
{
    string GetString(string key);
}
