/*
 * Decides whether a directory may be left out of a file scan. It must lie inside one of the
 * profile's whitelisted folders and must not overlap any black-listed file or folder from a
 * managed profile's rules. Both lists are resolved once, in the constructor, to paths prefixed
 * with the profile folder.
 */
using Gml.Client.Models;
using Gml.Dto.Profile;

namespace Gml.Client.Helpers.Files;

internal sealed class ProfileFolderScanPolicy
{
    private readonly string[] _excluded;
    private readonly string[] _strict;
    private readonly StringComparison _comparison = Path.DirectorySeparatorChar == '\\'
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    public ProfileFolderScanPolicy(ProfileReadInfoDto profile)
    {
        var profilePath = SystemIoProcedures.NormalizePath(profile.ReleativePath);
        _excluded = profile.WhiteListFolders.Select(folder =>
            WhiteListFolderDecorator.ResolveFolderPath(profilePath, folder.Path)).ToArray();
        // Strict paths exist only for managed profiles whose FileRules is set, and a null list
        // contributes nothing. Any other profile gets an empty array, so nothing blocks skipping.
        _strict = profile is ManagedProfileReadInfoDto { FileRules: { } rules }
            ? (rules.BlackListFiles ?? new List<string>()).Concat(rules.BlackListFolders ?? new List<string>())
                .Select(rule => SystemIoProcedures.NormalizePath(Path.Combine(profilePath, rule))).ToArray()
            : [];
    }

    public bool CanSkip(string relativeDirectory)
    {
        var path = SystemIoProcedures.NormalizePath(relativeDirectory);
        // Overlap is checked in both directions. Example: with whitelisted "p/saves" and strict
        // "p/saves/a.dat", "p/saves" cannot be skipped because a strict path lies inside it.
        // Whitelist matching always ignores case, while strict matching follows the platform.
        return _excluded.Any(excluded => Inside(path, excluded, StringComparison.OrdinalIgnoreCase))
            && !_strict.Any(strict => Inside(strict, path, _comparison) || Inside(path, strict, _comparison));
    }

    private static bool Inside(string path, string folder, StringComparison comparison) =>
        path.Equals(folder, comparison) || path.StartsWith(folder + Path.DirectorySeparatorChar, comparison);
}
