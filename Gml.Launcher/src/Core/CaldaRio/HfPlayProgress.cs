/*
 * Texts of the play sign while a launch runs: the label on the meter and the step line under it.
 */
namespace Gml.Launcher.Core.CaldaRio;

public static class HfPlayProgress
{
    /// <summary>"42%" with a percent, empty without one (the meter runs idle).</summary>
    public static string SignLabel(double? percent) =>
        percent is { } p ? $"{(int)System.Math.Round(p)}%" : string.Empty;

    /// <summary>Headline and description of the step, joined by a dash when both are there.</summary>
    public static string Step(string? headline, string? description) =>
        string.Join(" — ", new[] { headline, description }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
