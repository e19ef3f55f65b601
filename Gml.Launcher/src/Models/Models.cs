/*
 * Plain data types. Language has required init properties plus a SetsRequiredMembers constructor
 * that fills them all, ProfileInfoItem is a mutable key/value pair, and JvmLaunchPlan holds the
 * computed memory and flags.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Gml.Launcher.Models;


public class Language
{
    public Language()
    {
    }

    [SetsRequiredMembers]
    public Language(string iconPath, string name, CultureInfo culture)
    {
        IconPath = iconPath;
        Name = name;
        Culture = culture;
    }

    public required string IconPath { get; init; }
    public required string Name { get; init; }
    public required CultureInfo Culture { get; init; }
}

public class ProfileInfoItem
{
    public ProfileInfoItem(string key, string value)
    {
        Key = key;
        Value = value;
    }
    public string Key { get; set; }
    public string Value { get; set; }
}

/// <summary>
/// Итог расчёта запуска: память, JVM-аргументы и описание для лога.
/// </summary>
public sealed record JvmLaunchPlan(int MinimumRamMb, int MaximumRamMb, string Arguments, string Summary)
{
    /// <summary>
    /// Shows the max heap in GB with up to two decimals in invariant culture, so 6144 gives "6 GB
    /// RAM" and 1536 gives "1.5 GB RAM".
    /// </summary>
    public string MemoryLabel =>
        (MaximumRamMb / 1024d).ToString("0.##", CultureInfo.InvariantCulture) + " GB RAM";
}
