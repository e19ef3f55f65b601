/*
 * Version cards over the launcher's profiles: which one the hardware advice recommends, which one
 * is selected, and which profile to pick from a remembered choice and the advice.
 */
using System.Collections.Generic;
using System.Linq;
using Gml.Dto.Profile;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>Карточка версии игры (профиля) для выбора версии.</summary>
public sealed record HfProfileCard(ProfileReadDto Profile, bool Recommended, bool Selected)
{
    public string GmlName => Profile.Name;
    public string Title => string.IsNullOrWhiteSpace(Profile.DisplayName) ? Profile.Name : Profile.DisplayName;
    /// <summary>Tip line: the game version of the profile.</summary>
    public string Hint => Profile.GameVersion;
    public bool HasHint => Hint.Length > 0;
    /// <summary>Memory as the launcher phrases it ("8 ГБ"); profiles carry none, so empty.</summary>
    public string Ram => string.Empty;
}

public static class HfProfileCards
{
    public static IReadOnlyList<HfProfileCard> Build(IEnumerable<ProfileReadDto> profiles, HfAdvice advice, string? selectedName) =>
        profiles.Select(p => new HfProfileCard(p, HfProfilePick.Same(p.Name, advice.Recommended), p.Name == selectedName)).ToList();
}

public static class HfProfilePick
{
    /// <summary>
    /// The remembered profile if it is still offered, else the advised one, else the first.
    /// </summary>
    public static ProfileReadDto? Pick(IReadOnlyList<ProfileReadDto> profiles, HfAdvice advice, string? remembered) =>
        profiles.FirstOrDefault(p => Same(p.Name, remembered))
        ?? profiles.FirstOrDefault(p => Same(p.Name, advice.Recommended))
        ?? profiles.FirstOrDefault();

    /// <summary>
    /// What to remember for a chosen version: nothing when it is the advised one, so a later
    /// advice keeps leading; its name otherwise.
    /// </summary>
    public static string? Remember(string gmlName, HfAdvice advice) =>
        Same(gmlName, advice.Recommended) ? null : gmlName;

    internal static bool Same(string? a, string? b) =>
        a != null && string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
}
