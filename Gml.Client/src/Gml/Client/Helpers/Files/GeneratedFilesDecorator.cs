/*
 * Narrows the deletion list that a wrapped IFileUpdateHandler produces, so that files created at
 * runtime inside the profile folder are not removed during validation. The wrapped handler does
 * the real comparison, and this decorator only filters result.FilesToDelete afterwards. A
 * recognised generated file is still deleted when a strict profile rule covers its directory.
 */
using Gml.Dto.Profile;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Gml.Client.Helpers.Files;

public sealed class GeneratedFilesDecorator : IFileUpdateHandler
{
    private readonly IFileUpdateHandler _handler;

    public GeneratedFilesDecorator(IFileUpdateHandler handler)
    {
        _handler = handler;
    }

    public async Task<FileValidationResult> ValidateFilesAsync(ProfileReadInfoDto profileInfo, string rootDirectory)
    {
        var result = await _handler.ValidateFilesAsync(profileInfo, rootDirectory);
        var profilePath = SystemIoProcedures.NormalizePath(profileInfo.ReleativePath);
        // A file stays in the list when a strict rule names its directory or when it is not
        // recognised as generated. Where is deferred, so the filter runs when FilesToDelete is
        // enumerated.
        result.FilesToDelete = result.FilesToDelete.Where(file =>
            ProfileFilePolicy.IsStrict(profileInfo, file.Directory)
            || !IsGeneratedFile(profilePath, SystemIoProcedures.NormalizePath(file.Directory)));
        return result;
    }

    private static bool IsGeneratedFile(string profilePath, string filePath)
    {
        // Only paths strictly below the profile folder qualify. The profile folder itself, or a
        // sibling whose name merely starts with the same text, fails this test.
        if (!filePath.StartsWith(profilePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var relative = filePath[(profilePath.Length + 1)..];
        if (relative.IndexOf(Path.DirectorySeparatorChar) < 0)
        {
            return relative.Equals("authlib-injector.log", StringComparison.OrdinalIgnoreCase)
                || relative.Equals("patchouli_data.json", StringComparison.OrdinalIgnoreCase)
                || relative.Equals("rhino.local.properties", StringComparison.OrdinalIgnoreCase);
        }

        // Example: "client/1.20/natives/lib.so" splits into four parts with "natives" third, so it
        // counts as generated. "client/natives/x" has "x" third, so it falls through to the folder
        // checks below and returns false.
        var parts = relative.Split(Path.DirectorySeparatorChar);
        if (parts[0].Equals("client", StringComparison.OrdinalIgnoreCase) && parts.Length >= 4
            && parts[2].Equals("natives", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return parts[0].Equals(".mixin.out", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("data", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("defaultconfigs", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("local", StringComparison.OrdinalIgnoreCase);
    }
}
