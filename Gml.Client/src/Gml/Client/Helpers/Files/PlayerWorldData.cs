namespace Gml.Client.Helpers.Files;

/// <summary>
/// Белый список путей, которые относятся к данным игрока, а не к зеркалу сборки.
/// В него входят игровые данные (схемы, карты, вэйпоинты: schematics, xaero*) и
/// их настройки (config/litematica*, config/forgematica*, config/malilib.json).
/// </summary>
internal static class PlayerWorldData
{
    /// <summary>
    /// Входит ли путь в данные игрока: как папка или как отдельный файл настроек.
    /// </summary>
    public static bool Contains(string relativePath)
    {
        string path = Normalize(relativePath);
        return IsDirectoryCore(path)
               || path is "config/litematica.json" or "config/forgematica.json" or "config/malilib.json";
    }

    /// <summary>Лежит ли путь в одной из папок данных игрока.</summary>
    public static bool IsDirectory(string relativePath) => IsDirectoryCore(Normalize(relativePath));

    /// <summary>
    /// Backslashes become slashes and case is folded, so "Config\Litematica\a.json" matches as
    /// "config/litematica/a.json"; every check below expects this form.
    /// </summary>
    private static string Normalize(string relativePath) => relativePath.Replace('\\', '/').ToLowerInvariant();

    private static bool IsDirectoryCore(string path)
    {
        int separator = path.IndexOf('/');
        // With no separator, the whole path is the top level.
        string topLevel = separator < 0 ? path : path[..separator];
        // Backup folders match by prefix, so any suffix after "_backup" counts.
        if (topLevel is "schematics" or "xaero" or "xaerowaypoints" or "xaeroworldmap"
            || topLevel.StartsWith("xaerowaypoints_backup", StringComparison.Ordinal)
            || topLevel.StartsWith("xaeroworldmap_backup", StringComparison.Ordinal))
        {
            return true;
        }

        // The trailing slash keeps "config/litematica.json" and "config/litematicax" out of the
        // folder match.
        return path is "config/litematica" or "config/forgematica"
               || path.StartsWith("config/litematica/", StringComparison.Ordinal)
               || path.StartsWith("config/forgematica/", StringComparison.Ordinal);
    }
}
