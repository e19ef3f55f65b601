using System.Globalization;
using System.Runtime.InteropServices;
using Gml.Launcher.Core.Helpers;
using Gml.Launcher.Models;
using Gml.Web.Api.Domains.System;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Folders, memory, OS and device identity of this machine.
/// </summary>
public class SystemService : ISystemService
{
    private static readonly Lazy<DeviceIdentity> Identity = new(() => new DeviceIdentity());

    public string GetApplicationFolder()
    {
        var configured = LauncherConfiguration.Current.DataDirectory;
        return string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvoTia")
            : Path.GetFullPath(configured);
    }

    public string GetGameFolder(string additionalPath, bool needCreate)
    {
        var folder = Path.Combine(GetApplicationFolder(), additionalPath);
        if (needCreate)
            Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Physical memory in megabytes.</summary>
    public ulong GetMaxRam() => (ulong)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

    public OsType GetOsType() =>
        OperatingSystem.IsWindows() ? OsType.Windows : OperatingSystem.IsMacOS() ? OsType.OsX : OsType.Linux;

    public IEnumerable<Language> GetAvailableLanguages() =>
        [new Language("/Assets/Images/lang-ru.svg", "Русский", CultureInfo.GetCultureInfo("ru-RU"))];

    public string GetHwid() => GetMotherboardId();

    /// <summary>
    /// The device id: this installation's id anchored to the board identity the OS gives (SMBIOS
    /// UUID on Windows, IOPlatformUUID on macOS, the DMI product UUID or machine id on Linux).
    /// </summary>
    public string GetMotherboardId() => Identity.Value.Id;

    public Task LoadSystemData() => Task.CompletedTask;

    /// <summary>ENOSPC on Unix; ERROR_HANDLE_DISK_FULL and ERROR_DISK_FULL on Windows.</summary>
    public bool IsDiskFull(IOException ioException) =>
        (ioException.HResult & 0xFFFF) is 28 or 0x27 or 0x70;

    public string GetOsArchitecture() => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
}
