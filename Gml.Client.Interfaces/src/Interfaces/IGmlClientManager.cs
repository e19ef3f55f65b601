namespace Gml.Client.Interfaces;

/// <summary>
/// The launcher's client for the account backend: password sign-in and its second-factor step.
/// A result with <see cref="ILauncherUser.Has2Fa"/> set asks for the code.
/// </summary>
public interface IGmlClientManager
{
    Task<(ILauncherUser User, string ErrorMessage, IEnumerable<string>? Errors)> Auth(string login, string password, string hwid);

    Task<(ILauncherUser User, string ErrorMessage, IEnumerable<string>? Errors)> AuthWith2Fa(string login, string password, string hwid, string twoFactorCode);

    /// <summary>The optional mods the backend offers for the profile.</summary>
    Task<IEnumerable<Gml.Dto.Mods.ExternalModReadDto>> GetOptionalMods(string profileName);

    /// <summary>Saves the optional mod's file at <paramref name="path"/>.</summary>
    Task DownloadOptionalMod(string profileName, string modName, string path);
}
