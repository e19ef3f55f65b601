/*
 * Decides whether a local path is protected by a profile's white list of files and folders. The
 * constructor expands each listed entry into several normalized spellings: as given, joined under
 * the profile root, with the profile root removed, and with a leading "clients" or "game data"
 * segment swapped for the other. Files go into a case-insensitive set, and folders become
 * separator-terminated prefixes. Queries are normalized the same way, including dropping a
 * trailing ".disabled", so a disabled file matches its enabled entry. IsProtected combines the
 * file and folder checks.
 */
using Alletix.Dto.Profile;

namespace Alletix.Client.Helpers.Files;

/// <summary>
/// Сопоставляет путь файла с белым списком профиля.
/// Учитывает формат API: путь может быть абсолютным (от установки игры) или относительным от папки профиля.
/// </summary>
internal sealed class WhiteListMatcher
{
    private const string DisableSuffix = ".disabled";

    private readonly HashSet<string> _files;
    private readonly string[] _folderPrefixes;
    private readonly string _profileRoot;

    public WhiteListMatcher(ProfileReadInfoDto profileInfo)
    {
        // Trailing separators are removed so later checks can append exactly one separator to the
        // root when testing whether a path lies under it.
        _profileRoot = Normalize(profileInfo.ReleativePath ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar);

        // Blank entries are skipped; each remaining entry yields up to three base variants, and
        // each of those may add a mirrored one, so one entry can add up to six keys.
        _files = new HashSet<string>(
            (profileInfo.WhiteListFiles ?? [])
                .Where(f => !string.IsNullOrWhiteSpace(f.Directory))
                .SelectMany(f => FileVariants(_profileRoot, f.Directory))
                .SelectMany(MirrorClientAndGameDataRoots),
            StringComparer.OrdinalIgnoreCase);

        // Each prefix ends in exactly one separator, so a folder "mods" does not match
        // "modsextra"; overlapping variants are deduplicated.
        _folderPrefixes = (profileInfo.WhiteListFolders ?? [])
            .Where(f => !string.IsNullOrWhiteSpace(f.Path))
            .SelectMany(f => FolderVariants(_profileRoot, f.Path))
            .SelectMany(MirrorClientAndGameDataRoots)
            .Select(p => p.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public bool IsWhiteListedFile(string directory)
    {
        var path = Normalize(directory);

        if (string.IsNullOrEmpty(path))
            return false;

        if (_files.Contains(path))
            return true;

        // When the exact lookup misses, a linear scan accepts either path ending with the other at
        // a separator boundary, e.g. query "game\mods\a.jar" against entry "mods\a.jar".
        foreach (var allowed in _files)
        {
            if (IsSameOrSuffix(path, allowed) || IsSameOrSuffix(allowed, path))
                return true;
        }

        return false;
    }

    public bool IsInWhiteListedFolder(string directory)
    {
        var path = Normalize(directory);

        if (string.IsNullOrEmpty(path))
            return false;

        if (_folderPrefixes.Any(prefix => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            return true;

        // A path that is not already under the profile root is retried as if relative to it, so
        // "config\x" is tested as "<root>\config\x".
        if (!string.IsNullOrEmpty(_profileRoot) &&
            !path.StartsWith(_profileRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            var underProfile = Normalize(Path.Combine(_profileRoot, path));

            if (_folderPrefixes.Any(prefix => underProfile.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                return true;
        }

        if (!string.IsNullOrEmpty(_profileRoot) &&
            path.StartsWith(_profileRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            // The path with the profile root and its separator removed, compared against the
            // prefixes as a relative path.
            var relative = path[_profileRoot.Length..].TrimStart(Path.DirectorySeparatorChar);

            if (_folderPrefixes.Any(prefix =>
                    relative.StartsWith(prefix.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) ||
                    (prefix.Length > 1 && relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
                return true;

            // Fallback: a listed folder also matches when its text appears as whole segments
            // anywhere inside the path or at its end, e.g. prefix "config\" matches
            // "<root>\a\config\b.txt".
            foreach (var prefix in _folderPrefixes)
            {
                var folderName = prefix.TrimEnd(Path.DirectorySeparatorChar);

                if (path.IndexOf(Path.DirectorySeparatorChar + folderName + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    path.EndsWith(Path.DirectorySeparatorChar + folderName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The file check runs first; the folder check is only reached when it fails.
    /// </summary>
    public bool IsProtected(string directory) =>
        IsWhiteListedFile(directory) || IsInWhiteListedFolder(directory);

    /// <summary>
    /// Both FileVariants and FolderVariants forward BaseVariants unchanged, so files and folders
    /// get the same spellings.
    /// </summary>
    private static IEnumerable<string> FileVariants(string profileRoot, string path)
    {
        foreach (var variant in BaseVariants(profileRoot, path))
            yield return variant;
    }

    private static IEnumerable<string> FolderVariants(string profileRoot, string path)
    {
        foreach (var variant in BaseVariants(profileRoot, path))
            yield return variant;
    }

    /// <summary>
    /// В API пути бывают от «clients/&lt;лаунчер&gt;/…» или «game data/&lt;лаунчер&gt;/…»; локальный диск — обратный префикс.
    /// </summary>
    private static IEnumerable<string> MirrorClientAndGameDataRoots(string path)
    {
        if (string.IsNullOrEmpty(path))
            yield break;

        yield return path;

        var mirror = TryMirrorInstallRoot(path);
        if (!string.IsNullOrEmpty(mirror))
            yield return mirror;
    }

    /// <summary>
    /// Swaps the first segment, e.g. "clients\L\mods\a.jar" becomes "game data\L\mods\a.jar" and
    /// back. It returns null when neither root starts the path or nothing follows the launcher
    /// segment, as with "clients\L".
    /// </summary>
    private static string? TryMirrorInstallRoot(string path)
    {
        var sep = Path.DirectorySeparatorChar;
        string? rest = null;

        if (path.StartsWith("clients" + sep, StringComparison.OrdinalIgnoreCase))
        {
            rest = path[("clients".Length + 1)..];
        }
        else if (path.StartsWith("game data" + sep, StringComparison.OrdinalIgnoreCase))
        {
            rest = path[("game data".Length + 1)..];
        }

        if (string.IsNullOrEmpty(rest))
            return null;

        var slash = rest.IndexOf(sep);
        if (slash < 0)
            return null;

        var launcher = rest[..slash];
        var tail = rest[(slash + 1)..];

        if (path.StartsWith("clients" + sep, StringComparison.OrdinalIgnoreCase))
            return Normalize(Path.Combine("game data", launcher, tail));

        return Normalize(Path.Combine("clients", launcher, tail));
    }

    /// <summary>
    /// Given root "p", "mods" yields "mods" and "p\mods", while "p\mods" yields "p\mods" and
    /// "mods". Without a root, only the normalized path is produced.
    /// </summary>
    private static IEnumerable<string> BaseVariants(string profileRoot, string path)
    {
        var normalized = Normalize(path);

        if (string.IsNullOrEmpty(normalized))
            yield break;

        yield return normalized;

        if (string.IsNullOrEmpty(profileRoot))
            yield break;

        var sep = Path.DirectorySeparatorChar;

        if (!normalized.StartsWith(profileRoot + sep, StringComparison.OrdinalIgnoreCase) &&
            !normalized.Equals(profileRoot, StringComparison.OrdinalIgnoreCase))
        {
            yield return Normalize(Path.Combine(profileRoot, normalized));
        }

        if (normalized.StartsWith(profileRoot + sep, StringComparison.OrdinalIgnoreCase))
        {
            var relative = normalized[profileRoot.Length..].TrimStart(sep);

            if (!string.IsNullOrEmpty(relative))
                yield return relative;
        }
    }

    /// <summary>
    /// Requiring a separator before the suffix keeps "a.jar" from matching "ba.jar".
    /// </summary>
    private static bool IsSameOrSuffix(string full, string suffix)
    {
        if (full.Equals(suffix, StringComparison.OrdinalIgnoreCase))
            return true;

        return full.EndsWith(Path.DirectorySeparatorChar + suffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whitespace-only input becomes empty, which every caller treats as matching nothing; only one
    /// trailing ".disabled" is removed, compared case-insensitively.
    /// </summary>
    private static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        var normalized = SystemIoProcedures.NormalizePath(path.Trim());

        if (normalized.EndsWith(DisableSuffix, StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^DisableSuffix.Length];

        return normalized;
    }
}
