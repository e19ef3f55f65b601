/*
 * Gives each application location its own persistent random identifier. The identifier is stored
 * under the data directory in a file named after a SHA-256 hash of the application's full path.
 * Copies run from different folders therefore get different ids, while repeated runs from one
 * folder read the same one.
 */
using System.Security.Cryptography;
using System.Text;

namespace Gml.Client.Helpers;

internal static class InstallationIdentity
{
    internal static string? ReadOrCreate(string dataDirectory) =>
        ReadOrCreate(dataDirectory, Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory);

    internal static string? ReadOrCreate(string dataDirectory, string applicationDirectory)
    {
        // Trailing separators are trimmed, and on backslash platforms letters are upper-cased.
        // This makes different spellings of the same folder hash to the same key.
        var normalized = Path.GetFullPath(applicationDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (Path.DirectorySeparatorChar == '\\')
        {
            normalized = normalized.ToUpperInvariant();
        }

        string key;
        using (var sha = SHA256.Create())
        {
            key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "");
        }

        var path = Path.Combine(dataDirectory, "installation-ids", key);
        try
        {
            if (File.Exists(path))
            {
                return Read(path);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var id = Guid.NewGuid().ToString("N");
            // The id is written to a uniquely named temporary file and then moved into place, so
            // the id file appears whole or not at all. If another process wins the race, Move
            // fails with the target present and that process's id is read instead. The finally
            // removes any leftover temporary file.
            var temporary = path + "." + id + ".tmp";
            try
            {
                File.WriteAllText(temporary, id);
                try
                {
                    File.Move(temporary, path);
                }
                catch (IOException) when (File.Exists(path))
                {
                    return Read(path);
                }

                return id;
            }
            finally
            {
                File.Delete(temporary);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Any I/O or permission failure yields null instead of an exception, so callers must
            // cope with a missing id.
            return null;
        }
    }

    /// <summary>
    /// Only content that parses as a 32-digit "N"-format GUID, other than Guid.Empty, is accepted.
    /// Anything else yields null.
    /// </summary>
    private static string? Read(string path) =>
        Guid.TryParseExact(File.ReadAllText(path).Trim(), "N", out var id) && id != Guid.Empty
            ? id.ToString("N")
            : null;
}
