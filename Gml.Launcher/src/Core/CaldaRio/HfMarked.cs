/*
 * Splits caption text on pairs of asterisks into ordered plain and accented runs, which the caller
 * then colours.
 */
namespace Gml.Launcher.Core.CaldaRio;

using System;
using System.Collections.Generic;

/// <summary>One run of a CaldaRio caption, plain or the accent colour.</summary>
public sealed record HfMarkedPart(string Text, bool Marked);

/// <summary>
/// The caption markup, as data.
///
/// Captions wrap the words worth reading in a second colour. The source
/// spells that as <c>*видео*</c>, a pair of asterisks, and that is the
/// whole grammar.
/// </summary>
public static class HfMarked
{
    /// <summary>
    /// Runs in order. An unpaired asterisk is ordinary text and keeps
    /// every character; a pair with nothing between them yields no run.
    /// Text is not trimmed, so spaces between runs are kept.
    /// </summary>
    public static IReadOnlyList<HfMarkedPart> Parse(string markup)
    {
        var parts = new List<HfMarkedPart>();
        var remaining = markup;

        // Each pass consumes one plain prefix and one asterisk pair: "a *b* c" yields "a " plain,
        // "b" marked, then " c" plain; empty input yields an empty list, and null input throws at
        // Length.
        while (remaining.Length > 0)
        {
            var open = remaining.IndexOf('*');
            var close = open < 0 ? -1 : remaining.IndexOf('*', open + 1);

            if (close < 0)
            {
                parts.Add(new HfMarkedPart(remaining, false));
                break;
            }

            if (open > 0)
            {
                parts.Add(new HfMarkedPart(remaining[..open], false));
            }

            // Adjacent asterisks just vanish: "**x" yields only a plain "x".
            if (close > open + 1)
            {
                parts.Add(new HfMarkedPart(remaining[(open + 1)..close], true));
            }

            remaining = remaining[(close + 1)..];
        }

        return parts;
    }
}
