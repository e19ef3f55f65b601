/*
 * Builds short diagnostic strings about a JVM launch without exposing secrets. It pulls only
 * heap-size options and a few network system properties out of a ProcessStartInfo's arguments and
 * the three JVM option environment variables. It reports Linux available memory and free swap, and
 * masks token-shaped substrings. Every method is stateless and shares only the compiled regexes.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Gml.Client;

/// <summary>Read-only diagnostics: anchored heap/network flags, Linux memory and credential redaction, no secrets.</summary>
public static class GameLaunchDiagnostics
{
    private  static  readonly Regex Credential = new("(?:rcgame_[0-9A-F]{64}|eyJ[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]+)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Start, whitespace or a quote must surround each match, so an option embedded in a longer
    /// token is skipped. Group 1 holds the bare option, so "-Xmx4G -jar" yields "-Xmx4G".
    /// </summary>
    private  static  readonly Regex HeapOption = new(@"(?:^|[\s""'])(-X(?:mx|ms)\d+[kKmMgGtT]?|-XX:(?:MaxHeapSize|InitialHeapSize|MaxRAM)=\d+[kKmMgGtT]?|-XX:(?:MaxRAMPercentage|InitialRAMPercentage)=[0-9.]+)(?=$|[\s""'])", RegexOptions.CultureInvariant);
    private  static  readonly Regex NetworkOption = new(@"(?:^|[\s""'])(-D(?:java\.net\.preferIPv4Stack|java\.net\.preferIPv6Addresses|java\.nio\.channels\.spi\.SelectorProvider|sun\.nio\.ch\.bugLevel)=[A-Za-z0-9_.-]*)(?=$|[\s""'])", RegexOptions.CultureInvariant);

    public  static  string RedactCredentials(string message) => Credential.Replace(message, "[credential]");

    private static string OnlyHeap(string input)
        => string.Join(" ", HeapOption.Matches(input).Cast<Match>().Select(match => match.Groups[1].Value));

    /// <summary>Resolved heap settings from one complete option grammar; bounded and no secrets.</summary>
    public  static  string HeapOptions(System.Diagnostics.ProcessStartInfo info)
    {
        // ArgumentList wins when it has entries; the raw Arguments string is read only when the
        // list is empty.
        var options = OnlyHeap(info.ArgumentList.Count == 0 ? info.Arguments : string.Join(" ", info.ArgumentList));
        foreach (var name in new[] { "JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS", "JDK_JAVA_OPTIONS" })
        {
            if (info.Environment.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value))
            {
                var allowed = OnlyHeap(value);
                // A variable that holds no heap option is left out entirely.
                if (!string.IsNullOrEmpty(allowed)) options += $" {name}=[{allowed}]";
            }
        }

        return string.IsNullOrWhiteSpace(options) ? "not explicit" : options.Trim();
    }

    public  static  string NetworkOptions(System.Diagnostics.ProcessStartInfo info)
    {
        string select(string input) => string.Join(" ", NetworkOption.Matches(input).Cast<Match>().Select(match => match.Groups[1].Value));
        var options = select(info.ArgumentList.Count == 0 ? info.Arguments : string.Join(" ", info.ArgumentList));
        foreach (var name in new[] { "JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS", "JDK_JAVA_OPTIONS" })
        {
            if (!info.Environment.TryGetValue(name, out var value) || string.IsNullOrEmpty(value)) continue;
            var allowed = select(value);
            // Unlike the heap report, a set variable with no matching property is still listed,
            // with a placeholder.
            options += $" {name}=[{(string.IsNullOrEmpty(allowed) ? "present; no allowlisted network properties" : allowed)}]";
        }

        return string.IsNullOrWhiteSpace(options) ? "JVM defaults; no option environment variables" : options.Trim();
    }

    public  static  string LinuxMemory()
    {
        // Non-Linux returns empty. The meminfo values are in kB, and integer division turns
        // "MemAvailable: 2048000 kB" into "MemAvailable-mb=2000".
        return !RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            ? string.Empty
            : string.Join(" ", File.ReadLines("/proc/meminfo")
                .Where(line => line.StartsWith("MemAvailable:", StringComparison.Ordinal)
                               || line.StartsWith("SwapFree:", StringComparison.Ordinal))
                .Select(line => line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
                    is var parts ? $"{parts[0].TrimEnd(':')}-mb={(long.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture)}" : string.Empty));
    }
}
