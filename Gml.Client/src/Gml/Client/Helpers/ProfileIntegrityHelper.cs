/*
 * Produces two SHA-256 digests as lowercase hex. One covers the critical files as they exist on
 * disk, and the other covers the profile manifest itself. Each digest is taken over canonical text
 * built from sorted, normalized paths, so the order of the input list does not change the result.
 */
using System.Security.Cryptography;
using System.Text;
using Gml.Client.Helpers.Files;
using Gml.Client.Managers;
using Gml.Dto.Profile;

namespace Gml.Client.Helpers;

public static class ProfileIntegrityHelper
{
    public static string CalculateCriticalFingerprint(ProfileReadInfoDto profile, string installationDirectory)
    {
        // Sorting case-insensitively by normalized path makes the fingerprint independent of the
        // order of the manifest list.
        var critical = profile.Files
            .Where(file => ProfileFilePolicy.IsCritical(file.Directory))
            .OrderBy(file => SystemIoProcedures.NormalizePath(file.Directory), StringComparer.OrdinalIgnoreCase)
            .ToList();

        var builder = new StringBuilder();
        foreach (var file in critical)
        {
            var relativePath = SystemIoProcedures.NormalizePath(file.Directory);
            var fullPath = Path.Combine(installationDirectory, relativePath);
            // Each record holds the path, expected size and expected hash, then either "missing"
            // or the actual length and SHA-1. For example: "mods/a.jar|10|ab..|10|ab..\n".
            builder.Append(relativePath).Append('|')
                .Append(file.Size).Append('|')
                .Append(file.Hash).Append('|');

            if (!File.Exists(fullPath))
            {
                // A deleted file produces different text from any present file, so removing one
                // changes the fingerprint.
                builder.Append("missing");
            }
            else
            {
                var info = new FileInfo(fullPath);
                builder.Append(info.Length).Append('|');
                using var sha1 = SHA1.Create();
                builder.Append(SystemHelper.CalculateFileHash(fullPath, sha1));
            }

            builder.Append('\n');
        }

        using var sha256 = SHA256.Create();
        return Hex(sha256.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    public static string CalculateManifestVersion(ProfileReadInfoDto profile)
    {
        var canonical = string.Join("\n",
            profile.Files
                .OrderBy(file => ProfileFilePolicy.Normalize(file.Directory), StringComparer.Ordinal)
                .Select(file => $"{ProfileFilePolicy.Normalize(file.Directory)}|{file.Size}|{file.Hash.ToLowerInvariant()}"));

        // Adds the profile name, the relative path, and the sorted whitelist files and folders.
        // Changing a whitelist alters the version even when the file list is the same.
        canonical += $"\nprofile:{profile.ProfileName}|{ProfileFilePolicy.Normalize(profile.ReleativePath ?? "")}";
        canonical += $"\nfiles:{string.Join("\n", (profile.WhiteListFiles ?? []).Select(file => ProfileFilePolicy.Normalize(file.Directory)).OrderBy(path => path, StringComparer.Ordinal))}";
        canonical += $"\nfolders:{string.Join("\n", (profile.WhiteListFolders ?? []).Select(folder => ProfileFilePolicy.Normalize(folder.Path)).OrderBy(path => path, StringComparer.Ordinal))}";
        using var sha256 = SHA256.Create();
        return Hex(sha256.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Gives lowercase hex. InGameUiGuard relies on this when it compares SHA-1 values with the
    /// manifest.
    /// </summary>
    internal static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
