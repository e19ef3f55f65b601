/*
 * Keys under which the launcher stores values.
 */
namespace Gml.Launcher.Core.Services;

public static class StorageConstants
{
    /// <summary>
    /// Its value differs from the constant's name, and changing it makes earlier stored sessions
    /// unreachable.
    /// </summary>
    public const string DeviceBindingSession = "DeviceBindingSessionV2";
    public const string User = "UserInfo";
    public const string ObvoTiaSession = "ObvoTiaSession";
    public const string Settings = "Settings";
    public const string Environment = "EnvironmentSettings";
    public const string LastSelectedProfileName = "LastSelectedProfile";
    public const string InstallationDirectory = "InstallationDirectory";
}
