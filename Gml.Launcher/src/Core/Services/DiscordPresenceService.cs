using DiscordRPC;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Discord Rich Presence over the local Discord client; with no Discord running the client just
/// finds no pipe and nothing is shown, and without an application id nothing starts.
/// </summary>
public class DiscordPresenceService(string applicationId) : IDiscordPresenceService
{
    private DiscordRpcClient? _client;

    public void SetIdle() => Show("В лаунчере");

    public void SetPlaying() => Show("В игре");

    public void SetRepairing() => Show("Восстанавливает файлы игры");

    public void Stop()
    {
        _client?.Dispose();
        _client = null;
    }

    private void Show(string details)
    {
        if (string.IsNullOrWhiteSpace(applicationId))
            return;
        if (_client == null)
        {
            _client = new DiscordRpcClient(applicationId);
            _client.Initialize();
        }
        _client.SetPresence(new RichPresence { Details = details, Timestamps = Timestamps.Now });
    }
}
