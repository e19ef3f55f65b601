/*
 * Contract for setting a Discord presence to idle, playing or repairing, or stopping it.
 */
namespace Gml.Launcher.Core.Services;

public interface IDiscordPresenceService
{
    void SetIdle();
    void SetPlaying();
    void SetRepairing();
    void Stop();
}
