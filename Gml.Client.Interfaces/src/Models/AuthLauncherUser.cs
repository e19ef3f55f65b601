using Gml.Client.Interfaces;

namespace Gml.Client.Models;

/// <summary>A user built from a sign-in answer; unset values are empty.</summary>
public class AuthLauncherUser : ILauncherUser
{
    public string Name { get; set; } = string.Empty;
    public string Uuid { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public bool IsAuth { get; set; }
    public bool Has2Fa { get; set; }
}
