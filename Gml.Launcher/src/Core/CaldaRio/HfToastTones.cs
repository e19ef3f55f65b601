/*
 * Maps a toast's fill colour to one of three tones by converting it to hue, saturation and value
 * and testing fixed ranges; a missing colour or one outside those ranges falls back to Info.
 */
namespace Gml.Launcher.Core.CaldaRio;

using Avalonia.Media;

/// <summary>
/// Tone for a launcher toast, read from its fill colour.
///
/// Rule: a missing, unsaturated or dim fill gets the neutral
/// <see cref="HfToastTone.Info"/>. A saturated red fill maps to
/// <see cref="HfToastTone.Error"/>, a green one to
/// <see cref="HfToastTone.Success"/>; every other hue is Info.
/// </summary>
public static class HfToastTones
{
    public static HfToastTone For(Color? fill)
    {
        if (fill is not { } color)
        {
            return HfToastTone.Info;
        }

        // Hue is in degrees and S and V run 0 to 1; pure red (H 0, S 1, V 1) gives Error, mid grey
        // (S 0) gives Info, and alpha is never tested.
        var hsv = color.ToHsv();

        // Grey, black and any pale or dark tint are decoration, not
        // classification.
        if (hsv.S < 0.25 || hsv.V < 0.20)
        {
            return HfToastTone.Info;
        }

        // Red / crimson (wraps the 0 hue boundary).
        if (hsv.H <= 12 || hsv.H >= 340)
        {
            return HfToastTone.Error;
        }

        // Green.
        if (hsv.H is >= 90 and <= 170)
        {
            return HfToastTone.Success;
        }

        // Orange/yellow, teal/cyan, blue and violet/magenta carry no
        // classification, so they default to the neutral Info.
        return HfToastTone.Info;
    }
}
