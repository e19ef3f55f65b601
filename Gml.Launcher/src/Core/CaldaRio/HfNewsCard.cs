/*
 * Converts a parsed news item into display-ready strings, formatting its source and date against a
 * given current time and tidying its text. It also picks the placeholder caption for a failed or
 * empty list.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>
/// Карточка новостного списка — час и метка уже посчитаны, вид
/// только ставит их на места.
/// </summary>
public sealed record HfNewsCard(
    string Id,
    string Source,
    string Date,
    string Title,
    string Text,
    string Url,
    bool IsTelegram)
{
    /// <summary>
    /// Matches a newline followed by one or more lines holding only spaces or tabs, so "a\n\n  \nb"
    /// becomes "a\nb".
    /// </summary>
    private static readonly Regex BlankLines = new(@"\n[ \t]*(\n[ \t]*)+", RegexOptions.Compiled);

    /// <summary>
    /// The source is upper-cased with Russian culture rules. Line endings are normalised to \n
    /// before the regex runs, so Windows-style blank lines also collapse.
    /// </summary>
    public static HfNewsCard From(HfNewsItem item, DateTimeOffset now) => new(item.Id,
        HfStrings.NewsSource(item.Source).ToUpper(CultureInfo.GetCultureInfo("ru-RU")),
        HfStrings.NewsDate(item.Date, now),
        item.Title,
        // Пустые строки между абзацами схлопываются в один перенос.
        BlankLines.Replace(item.Text.Replace("\r\n", "\n"), "\n").Trim(),
        item.Url,
        item.IsTelegram);

    /// <summary>Подпись для сбойного или пустого списка, иначе <c>null</c>.</summary>
    public static string? Message(HfNewsResult result) => result.Failed
        ? "Новости не загрузились. Попробуем позже."
        : result.Items.Count == 0
            ? "Новостей пока нет. Летопись — на сайте."
            : null;
}
