/*
 * Sorts each display adapter into a class by matching its vendor and name text against keyword
 * checks and regular expressions, then turns total memory plus those classes into a suggested
 * client profile. Advise runs Classify on every adapter and drops the Ignored and Unknown results.
 * It then treats the machine as low-end when it has little memory or only integrated graphics. It
 * gets its input from HardwareProbe, and a zero memory figure is its signal that no reading
 * exists.
 */
using System.Text.RegularExpressions;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>
/// A display adapter the machine reports, as the OS names it.
/// </summary>
public sealed record HfGpu(string Vendor, string Name);

/// <summary>
/// What the machine can be told it is, read at launch.
/// </summary>
public sealed record HfHardware(long TotalRamMb, IReadOnlyList<HfGpu> Gpus)
{
    /// <summary>
    /// Nothing is known about the machine, so no figure is invented.
    /// </summary>
    public static readonly HfHardware Unknown = new(0, Array.Empty<HfGpu>());
}

/// <summary>
/// The player's best route, told in the action bar and nowhere else.
/// </summary>
public sealed record HfAdvice(string? Recommended, bool ShadersOk);

/// <summary>
/// Reads a choice of client profile off the machine's memory and display
/// adapters.
/// </summary>
/// <seealso cref="HardwareProbe"/>
public static class HardwareAdvisor
{
    /// <summary>
    /// Matches software renderers and virtual-machine, remote-desktop and mirror adapters. Any hit
    /// makes Classify return Ignored, so these adapters never count for or against the machine.
    /// </summary>
    private static readonly Regex Virtual = new(
        "basic (display|render)"
        + "|virtual|vmware|virtualbox|parallels|citrix|remote|parsec"
        + "|llvmpipe|swiftshader|qxl|red hat|spice|displaylink|hyper-v"
        + "|mirror driver",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Names that mark the graphics built into an AMD processor. Classify tests this against the
    /// adapter name only, never the vendor.
    /// </summary>
    private static readonly Regex AmdIntegrated = new(
        @"radeon(\(tm\))? graphics|vega \d+ graphics|\b\d{3}m\b"
        + "|radeon r\\d graphics"
        + "|renoir|cezanne|lucienne|picasso|raven|rembrandt|phoenix"
        + "|barcelo|mendocino|van gogh|hawk point|strix"
        + "|kaveri|carrizo|stoney|beema|kabini|mullins",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Intel add-in cards; any Intel adapter not matched here is counted as integrated.
    /// </summary>
    private static readonly Regex IntelDiscrete = new(
        @"arc(\(tm\))? a\d{3}|arc(\(tm\))? b\d{3}|\bdg[12]\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Tested on the name alone as whole words: "Apple M2 Max" gives AppleHigh, while "Apple M2"
    /// gives AppleBase.
    /// </summary>
    private static readonly Regex AppleHighChip = new(
        @"\b(pro|max|ultra)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Names the class a display adapter falls in.
    /// </summary>
    /// <param>One display adapter, as the OS names it.</param>
    /// <returns>Its class, which the client's profiles are chosen by.</returns>
    public static HfGpuClass Classify(HfGpu gpu)
    {
        // Trim turns an adapter with empty vendor and name into an empty key, which is ignored.
        var key = $"{gpu.Vendor} {gpu.Name}".Trim();
        if (key.Length == 0 || Virtual.IsMatch(key)) return HfGpuClass.Ignored;

        var lower = key.ToLowerInvariant();

        // Vendor checks run in this order (Apple, NVIDIA, AMD, Intel), and the first keyword found
        // decides the class.
        if (lower.Contains("apple"))
            return AppleHighChip.IsMatch(gpu.Name)
                ? HfGpuClass.AppleHigh : HfGpuClass.AppleBase;

        if (lower.Contains("nvidia") || lower.Contains("geforce")
            || lower.Contains("quadro") || lower.Contains("tesla"))
            return HfGpuClass.DiscreteNvidiaAmd;

        if (lower.Contains("amd") || lower.Contains("radeon")
            || lower.Contains("ati technologies") || lower.Contains("[ati"))
        {
            // An "RX" followed by a digit overrides any integrated match. So "AMD Radeon(TM)
            // Graphics" is integrated, but a name that also carries "RX 6" counts as discrete.
            var integrated = AmdIntegrated.IsMatch(gpu.Name)
                && !Regex.IsMatch(gpu.Name, @"\brx\s?\d", RegexOptions.IgnoreCase);
            return integrated ? HfGpuClass.Integrated : HfGpuClass.DiscreteNvidiaAmd;
        }

        if (lower.Contains("intel"))
            return IntelDiscrete.IsMatch(gpu.Name)
                ? HfGpuClass.DiscreteOther : HfGpuClass.Integrated;

        // Unrecognised vendors end up here, and Advise discards them like ignored adapters.
        return HfGpuClass.Unknown;
    }

    /// <summary>
    /// Judges a known machine against the client's profiles.
    /// </summary>
    /// <returns>The better profile to offer, and whether shaders are asked for.</returns>
    public static HfAdvice Advise(HfHardware hardware)
    {
        // HfHardware.Unknown carries 0 MB, so a failed reading yields no profile and no shaders
        // rather than the low-end profile.
        if (hardware.TotalRamMb <= 0)
            return new HfAdvice(null, false);

        // Rounds as users expect: 15.8 GiB is "16 GB".
        var gibRam = Math.Round(hardware.TotalRamMb / 1024.0);
        // If nothing is left after filtering, integratedOnly below is false, and memory alone
        // decides.
        var classes = hardware.Gpus.Select(Classify)
            .Where(c => c is not (HfGpuClass.Ignored or HfGpuClass.Unknown))
            .ToList();

        // Integrated-only means Intel/AMD iGPU with no external GPU.
        var integratedOnly = classes.Count > 0
            && classes.All(c => c == HfGpuClass.Integrated);

        // Example: 16000 MB / 1024 = 15.6, which rounds to 16, so the machine is not low; 8600 MB
        // gives 8.4, which rounds to 8, so it is low.
        var lowPc = gibRam <= 8 || integratedOnly;
        var discrete = classes.Any(c => c is HfGpuClass.DiscreteNvidiaAmd
            or HfGpuClass.AppleHigh);

        // A low machine never gets shaders. With 32 GiB and a GeForce the result is ("CaldaRio",
        // true); with 12 GiB and the same card it is ("CaldaRio", false).
        return lowPc
            ? new HfAdvice("CaldaRio-LowPC", false)
            : new HfAdvice("CaldaRio", gibRam >= 16 && discrete);
    }
}
