namespace Gml.Launcher.Core.Services;

/// <summary>
/// Keeps the last state the backend was seen in; it asks once when created and again on each
/// update.
/// </summary>
public class BackendChecker : IBackendChecker
{
    private readonly IObvoTiaApiService _api;

    public BackendChecker(IObvoTiaApiService api)
    {
        _api = api;
        _ = UpdateBackendStatus();
    }

    public bool IsOffline { get; private set; }

    public async Task<bool> BackendIsActive()
    {
        await UpdateBackendStatus();
        return !IsOffline;
    }

    public async Task UpdateBackendStatus() => IsOffline = !await _api.IsBackendAvailableAsync();
}
