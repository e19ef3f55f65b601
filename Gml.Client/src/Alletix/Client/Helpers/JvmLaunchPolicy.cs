/*
 * Caps the initial heap flag -Xms at a budget derived from the first whole-token -Xmx value, and
 * leaves the arguments unchanged when there is no usable -Xmx.
 */
using System.Text.RegularExpressions;

namespace Alletix.Client.Helpers;

internal static class JvmLaunchPolicy
{
    internal static string LowerInitialHeap(string arguments)
    {
        var maximum = Regex.Match(arguments, @"(?<!\S)-Xmx(?<n>\d+)(?<unit>[mMgG])(?=\s|$)");
        if (!maximum.Success || !TryMegabytes(maximum, out var maximumMb) || maximumMb <= 0)
            return arguments;

        // The budget is a quarter of the maximum, held between 128 and 1024 MB and never above the
        // maximum. For example, -Xmx4G gives 1024, so -Xms2G becomes -Xms1024m; -Xmx100m gives
        // 100.
        var budgetMb = Math.Min(maximumMb, Math.Min(1024L, Math.Max(128L, maximumMb / 4)));
        return Regex.Replace(
            arguments,
            @"(?<!\S)-Xms(?<n>\d+)(?<unit>[mMgG])(?=\s|$)",
            minimum => TryMegabytes(minimum, out var minimumMb) && minimumMb > budgetMb
                ? $"-Xms{budgetMb}m"
                : minimum.Value);
    }

    private static bool TryMegabytes(Match match, out long value)
    {
        if (!long.TryParse(match.Groups["n"].Value, out value))
            return false;
        if (match.Groups["unit"].Value.Equals("g", StringComparison.OrdinalIgnoreCase))
        {
            if (value > 9_007_199_254_740_991)
                return false;
            value *= 1024;
        }
        return true;
    }
}
