using Gml.Launcher.Models;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Settings kept in <see cref="IStorageService"/> under <see cref="StorageConstants.Settings"/>;
/// until something is saved, the defaults use the Balanced preset and dynamic memory up to this
/// machine's RAM.
/// </summary>
public class SettingsService(IStorageService storage, ISystemService system) : ISettingsService
{
    public event Action<SettingsInfo>? SettingsChanged;

    public async Task<SettingsInfo> GetSettings() =>
        await storage.GetAsync<SettingsInfo>(StorageConstants.Settings)
        ?? new SettingsInfo { JvmPreset = JvmPresets.Balanced, RamValue = system.GetMaxRam() };

    public async Task SaveSettings(SettingsInfo settings)
    {
        await storage.SetAsync(StorageConstants.Settings, settings);
        SettingsChanged?.Invoke(settings);
    }
}
