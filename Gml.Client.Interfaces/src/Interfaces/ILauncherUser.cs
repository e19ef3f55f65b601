namespace Gml.Client.Interfaces;

/// <summary>The signed-in (or refused) player as the client manager returns it.</summary>
public interface ILauncherUser
{
    string Name { get; }
    string Uuid { get; }
    string AccessToken { get; }
    bool IsAuth { get; }
    bool Has2Fa { get; }
}
