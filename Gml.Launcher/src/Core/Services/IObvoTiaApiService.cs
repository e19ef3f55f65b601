/*
 * Contract for the launcher's backend. A device is bound by motherboard ID:
 * StartDeviceBindingAsync opens a session, which is then passed to GetDeviceBindingStatusAsync to
 * check its status. Access keys are verified against a motherboard ID. The backend also serves
 * availability, server status, launcher policy, modpack data and news, and accepts skin uploads.
 */
using Gml.Launcher.Models.ObvoTia;

namespace Gml.Launcher.Core.Services;

public interface IObvoTiaApiService
{
    /// <summary>
    /// Root address of the backend.
    /// </summary>
    Uri BaseUri { get; }
    Task<DeviceBindingSession> StartDeviceBindingAsync(
        string motherboardId,
        string deviceName,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Needs the session from StartDeviceBindingAsync, so binding must be started first.
    /// </summary>
    Task<DeviceBindingStatus> GetDeviceBindingStatusAsync(
        DeviceBindingSession session,
        CancellationToken cancellationToken = default
    );

    Task<bool> IsBackendAvailableAsync(CancellationToken cancellationToken = default);
    Task<ServerStatusResponse> GetServerStatusAsync(
        bool refresh = false,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// launcherVersion and migration come after the token, so callers pass them by name.
    /// </summary>
    Task<VerifyKeyResponse> VerifyKeyAsync(
        string key,
        string motherboardId,
        CancellationToken cancellationToken = default,
        string? launcherVersion = null,
        DeviceMigrationProof? migration = null
    );

    Task<LauncherPolicyResponse> GetLauncherPolicyAsync(CancellationToken cancellationToken = default);
    Task SyncSkinAsync(
        string key,
        string motherboardId,
        string skinPath,
        CancellationToken cancellationToken = default
    );

    Task<ModpackResponse> GetModpackAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the same response type as GetModpackAsync.
    /// </summary>
    Task<ModpackResponse> GetModpackManifestAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ObvoTiaNewsItem>> GetNewsAsync(CancellationToken cancellationToken = default);
}
