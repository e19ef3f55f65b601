/*
 * Supplies the first-run picker's data. It sorts profile cards into a fixed column order, gives
 * each known profile its selling lines and picture, and summarises the player's graphics card and
 * memory. Every per-profile choice goes through Key, the case-insensitive position of the name in
 * ColumnOrder: 0 is the low-end pack, 1 the normal one and 2 the shader pack.
 */
namespace Gml.Launcher.Core.CaldaRio;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// What the pixel first-run window says: the versions of the game, in
/// order, with their pictures and selling points, and a short summary
/// of the player's hardware.
/// </summary>
public static class HfWelcome
{
    /// <summary>The one-shot mark in the settings.</summary>
    public const string SeenKey = "HfWelcomeSeen";

    /// <summary>
    /// <c>Assets/CaldaRio/Images/Welcome/</c>, as Avalonia addresses an
    /// embedded resource.
    /// </summary>
    private const string Pictures =
        "avares://Gml.Launcher/Assets/CaldaRio/Images/Welcome/";

    /// <summary>
    /// Column order on a wide window: the order of <see cref="ColumnOrder"/>.
    /// A profile the list does not name keeps its relative order and goes
    /// after every named one.
    /// </summary>
    public static IReadOnlyList<HfProfileCard> Order(
        IEnumerable<HfProfileCard> cards) =>
        cards
            .Select((card, index) => (card, index))
            .OrderBy(x => Rank(x.card.GmlName))
            .ThenBy(x => x.index)
            .Select(x => x.card)
            .ToList();

    /// <summary>
    /// The column's selling lines, next to its picture, each with an
    /// inline run on the accent colour. <c>ram</c> is passed in as the
    /// launcher phrases it (<c>8 ГБ</c>); empty drops the memory line.
    /// </summary>
    public static IReadOnlyList<string> Points(string gmlName, string ram)
    {
        // Uses the same asterisk markup that HfMarked.Parse splits: ram "8 ГБ" gives "Игре *8 ГБ*
        // памяти".
        var memory = ram.Length == 0 ? null : "Игре *" + ram + "* памяти";

        // Each profile has a fixed line list with the memory slot at its own position; OfType
        // later drops that slot when it is null, and a name outside ColumnOrder gets no lines.
        var lines = Key(gmlName) switch
        {
            0 => new[]
            {
                "Дальность *7 чанков*", memory, "*Больше FPS*, проще графика",
                "Для *ноутбуков*",
            },
            1 => new[]
            {
                "Дальность *12 чанков*", memory, "*Весь мир* как есть",
                "Для *большинства ПК*",
            },
            2 => new[]
            {
                "*Живой свет* и вода", "Дальность *10 чанков*", memory,
                "Нужна *мощная видеокарта*",
            },
            _ => [],
        };

        return lines.OfType<string>().ToList();
    }

    /// <summary>
    /// The column's own picture from <c>Assets/CaldaRio/Images/Welcome</c>:
    /// one for the low-end pack, one for the shader pack, and the normal
    /// one for everything else.
    /// </summary>
    public static string Picture(string gmlName) =>
        Pictures + (Key(gmlName) switch
        {
            0 => "lowpc.jpg",
            2 => "shaders.jpg",
            _ => "normal.jpg",
        });

    /// <summary>
    /// The hardware line: the strongest graphics card by class and the
    /// installed memory. Blank when neither figure is readable, so the
    /// caption hides rather than inventing a spec.
    /// </summary>
    public static string PcLine(HfHardware hardware)
    {
        // Classifies each card, keeps only the classes GpuRank knows and takes the best rank.
        // OrderBy is stable, so among equal ranks the first listed card wins, and a card whose
        // cleaned name is empty is passed over for the next one. If nothing matches, the result is
        // null.
        var gpu = hardware.Gpus
            .Select(g => (g, HardwareAdvisor.Classify(g)))
            .Where(x => GpuRank(x.Item2) >= 0)
            .OrderBy(x => GpuRank(x.Item2))
            .Select(x => Clean(x.g.Name))
            .FirstOrDefault(n => n.Length > 0);

        // Converts megabytes to whole gigabytes, rounding halves up: 16301 MB gives 16, 1536 MB
        // gives 2, and anything under 512 MB gives 0, which hides the memory part.
        var gb = (long)Math.Round(
            hardware.TotalRamMb / 1024.0, MidpointRounding.AwayFromZero);
        var ram = gb > 0
            ? gb.ToString(CultureInfo.InvariantCulture) + " ГБ памяти"
            : null;

        // Null parts are skipped, so the line is the card name, the memory text, both joined by a
        // middle dot, or empty.
        return string.Join(" · ", new[] { gpu, ram }.OfType<string>());
    }

    private static int Rank(string gmlName)
    {
        var key = Key(gmlName);
        // Unknown profiles rank after all three named ones; Order then keeps their input order
        // through the index tie-break.
        return key < 0 ? ColumnOrder.Length : key;
    }

    private static int Key(string gmlName) => Array.FindIndex(
        ColumnOrder,
        n => string.Equals(n, gmlName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lower is stronger; a class not listed here gets -1, and PcLine filters it out.
    /// </summary>
    private static int GpuRank(HfGpuClass kind) => kind switch
    {
        HfGpuClass.DiscreteNvidiaAmd or HfGpuClass.AppleHigh => 0,
        HfGpuClass.DiscreteOther => 1,
        HfGpuClass.Integrated or HfGpuClass.AppleBase => 2,
        HfGpuClass.Unknown => 3,
        _ => -1,
    };

    /// <summary>
    /// Strips (R), (TM), (r), (tm) and the ® and ™ glyphs; Spaces then collapses the gaps left
    /// behind, so "Foo(R)  Bar" becomes "Foo Bar".
    /// </summary>
    private static readonly Regex Trademarks =
        new(@"\((R|TM|tm|r)\)|®|™", RegexOptions.Compiled);
    private static readonly Regex Spaces =
        new(@"\s{2,}", RegexOptions.Compiled);

    /// <summary>The profiles in column order.</summary>
    private static readonly string[] ColumnOrder =
    {
        "CaldaRio-LowPC", "CaldaRio", "CaldaRio-Shaders",
    };

    /// <summary>The card's name with its trademark glyphs and doubled spaces cut.</summary>
    private static string Clean(string name) =>
        Spaces.Replace(Trademarks.Replace(name, string.Empty), " ").Trim();
}
