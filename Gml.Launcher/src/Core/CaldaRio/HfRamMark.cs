/*
 * The memory mark on the settings slider: the memory the selected profile recommends, and whether
 * a slider value stands on it.
 */
using Gml.Dto.Profile;

namespace Gml.Launcher.Core.CaldaRio;

public static class HfRamMark
{
    /// <summary>The profile's recommended memory in MB; null without a profile or a figure.</summary>
    public static int? ProfileMb(ProfileReadDto? profile) =>
        profile is { RecommendedRamMb: > 0 } ? profile.RecommendedRamMb : null;

    /// <summary>Whether the value stands on the mark, within half a megabyte; never without a mark.</summary>
    public static bool IsOnMark(double value, int? mark) =>
        mark is { } mb && Math.Abs(value - mb) < 0.5;
}
