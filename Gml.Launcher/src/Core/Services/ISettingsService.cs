using Gml.Launcher.Models;

namespace Gml.Launcher.Core.Services;

public interface ISettingsService
{
    /// <summary>Raised after settings are saved, with the saved values.</summary>
    event Action<SettingsInfo>? SettingsChanged;

    Task<SettingsInfo> GetSettings();

    Task SaveSettings(SettingsInfo settings);
}
