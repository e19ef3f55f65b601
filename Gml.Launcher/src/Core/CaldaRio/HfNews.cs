/*
 * Turns the news feed's JSON into typed records. Parse reads a top-level array, and ReadItem keeps
 * only entries that have an id, a title, a web link and a readable date. The surviving entries are
 * sorted newest first and cut to the limit. HfNewsResult pairs such a list with a failure flag.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>Одна запись: сайтовая весть или отзвук из Telegram-канала.</summary>
public sealed record HfNewsItem(
    string Id,
    string Source,
    string Title,
    string Text,
    string Url,
    DateTimeOffset Date,
    string? ImageUrl)
{
    /// <summary>Отзвук из Telegram-канала, а не весть сайта.</summary>
    public bool IsTelegram => Source == "tg";
}

/// <summary>
/// Ответ новостного пути: список записей или признак сбоя загрузки.
/// </summary>
public sealed record HfNewsResult(IReadOnlyList<HfNewsItem> Items, bool Stale = false, bool Failed = false)
{
    /// <summary>
    /// This single shared instance is what HfNewsCard.Message recognises, through Failed, to show
    /// the load-failure text.
    /// </summary>
    public static readonly HfNewsResult Error = new(Array.Empty<HfNewsItem>(), Failed: true);
}

/// <summary>
/// Разбор ответа <c>/api/launcher/news</c>.
/// </summary>
public static class HfNewsParser
{
    /// <summary>
    /// The longest text kept, counting the ellipsis that Cut appends.
    /// </summary>
    public const int MaxText = 600;

    /// <summary>
    /// Returns null for blank input, a non-array root or malformed JSON, and a list, possibly
    /// empty, otherwise. A negative limit is clamped to 0 and so gives an empty list.
    /// </summary>
    public static IReadOnlyList<HfNewsItem>? Parse(string? json, int limit = 20)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return null;

            return document.RootElement.EnumerateArray()
                .Select(ReadItem)
                .OfType<HfNewsItem>()
                .OrderByDescending(i => i.Date)
                .Take(Math.Max(0, limit))
                .ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static HfNewsItem? ReadItem(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
            return null;

        var id = Str(e, "id");
        var title = Str(e, "title")?.Trim();
        var url = Str(e, "url");

        // An entry missing any of these fields is skipped by OfType in Parse instead of failing
        // the whole feed. AssumeUniversal reads a date with no offset as UTC.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title) || !IsWebLink(url) ||
            !DateTimeOffset.TryParse(Str(e, "date"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var date))
            return null;

        var image = Str(e, "image_url");

        return new HfNewsItem(id, Str(e, "source") ?? string.Empty, title!, Cut(Str(e, "text")?.Trim() ?? string.Empty),
            url!, date, IsWebLink(image) ? image : null);
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool IsWebLink(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// For example, 700 characters become the first 599, with trailing whitespace removed, plus the
    /// ellipsis, for at most 600 in total.
    /// </summary>
    private static string Cut(string text) => text.Length <= MaxText ? text : text[..(MaxText - 1)].TrimEnd() + "…";
}
