/*
 * Display data for optional mods is read once from the embedded catalog.json when the class is
 * first used and keyed by Prefix without regard to case. Icons are decoded only when first
 * requested and then cached by icon file name.
 */
namespace Gml.Launcher.Core.Services;

public static class OptionalModPresentation
{
    public sealed record Entry(
        string Prefix, string Title, string Description, string Icon, string Load, string LoadNote);

    private static readonly Dictionary<string, Entry> Entries = Load();
    private static readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap>
        Images = new(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, Entry> Load()
    {
        using var stream = Avalonia.Platform.AssetLoader.Open(
            new Uri("avares://Gml.Launcher/Assets/Mods/catalog.json"));
        var entries = System.Text.Json.JsonSerializer.Deserialize<Entry[]>(stream,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        var result = new Dictionary<string, Entry>(
            StringComparer.OrdinalIgnoreCase);
        // A later entry with the same Prefix replaces an earlier one; a null result from
        // deserialization gives an empty map.
        foreach (var entry in entries) result[entry.Prefix] = entry;
        return result;
    }

    /// <summary>
    /// Lookup matches the whole name, ignoring case, against the Prefix keys; an unknown name
    /// returns null.
    /// </summary>
    public static Entry? Find(string name) => Entries.GetValueOrDefault(name);

    public static Avalonia.Media.Imaging.Bitmap? Icon(Entry? entry)
    {
        var icon = entry?.Icon;
        if (icon is null) return null;
        if (Images.TryGetValue(icon, out var bitmap)) return bitmap;
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(
                new Uri($"avares://Gml.Launcher/Assets/Mods/{icon}"));
            // Icons are decoded to 88 pixels wide. A failure returns null and is not cached, so a
            // broken icon is tried again on the next call.
            return Images[icon] = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(
                stream, 88, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch (Exception) { return null; }
    }
}
