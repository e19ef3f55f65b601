/*
 * Turns a cloud reading (current Y and target Y) into what Home draws. At or below the floor it
 * gives a sleeping title with no bar. Otherwise it gives a level title, a 0 to 1 bar fraction and
 * a rising or falling word, which Short joins into the strip text.
 */
namespace Gml.Launcher.Core.CaldaRio;

using System;

/// <summary>
/// The leveller, ready to draw — what Home's glyph shows and what a
/// hover-name says. Unlike the pelena terminal screen this tells WHICH
/// way the cloud moves.
/// </summary>
public sealed record HfPelenaView(
    bool Sleeping,
    string Title,
    bool ShowBar,
    double Fraction,
    string? Trend)
{
    public const double Bottom = -64;
    public const double Top = 200;

    /// <summary>
    /// Dead band for direction: the target must differ from Y by more than this before the cloud
    /// counts as moving.
    /// </summary>
    private const double Still = 0.05;

    /// <summary>
    /// The two-word form the strip shows beside the game's name.
    /// Without a direction the title stands in — "Пелена спит".
    /// </summary>
    public string Short => Trend == null ? Title : "Пелена " + Trend;

    /// <summary>
    /// Shape for drawing: which way it is heading, whether there is
    /// anything to show, and the progress fraction up. That fraction is
    /// where the cloud is between <see cref="Bottom"/> and <see cref="Top"/>.
    /// The bottom is inclusive.
    /// </summary>
    public static HfPelenaView? From(HfPelena? pelena)
    {
        if (pelena == null)
        {
            return null;
        }

        var sleeping = pelena.Y <= Bottom;
        var direction = pelena.Target > pelena.Y + Still ? HfStrings.PelenaRising
            : pelena.Target < pelena.Y - Still ? HfStrings.PelenaFalling
            : null;

        // Y 68 gives (68 + 64) / 264 = 0.5; a sleeping view always has a null Trend, so Short
        // falls back to its title.
        return sleeping
            ? new HfPelenaView(true, pelena.Target > Bottom + Still
                ? HfStrings.PelenaWaking : HfStrings.PelenaSleeps, false, 0, null)
            : new HfPelenaView(false, HfStrings.PelenaLevel(pelena.Y), true,
                Math.Clamp((pelena.Y - Bottom) / (Top - Bottom), 0, 1), direction);
    }
}
