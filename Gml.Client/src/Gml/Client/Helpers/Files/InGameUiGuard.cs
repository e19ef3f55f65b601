/*
 * Checks each guard layout file listed in the profile against its manifest size and SHA-1, then
 * sets its one is_enabled line to the requested value. Changed files are written to a temporary
 * file beside the target, which is then moved over it. ApplyAsync returns a guard that remembers
 * the original and written bytes of every file it changed. Disposing the guard writes the
 * originals back, but only where a file still holds exactly the bytes it wrote. If ApplyAsync
 * fails part way, it rolls back the files already changed and then rethrows.
 */
using System.Text.RegularExpressions;
using Gml.Dto.Profile;

namespace Gml.Client.Helpers.Files;

public sealed class InGameUiGuard : IAsyncDisposable
{
    /// <summary>
    /// Holds one entry per rewritten file. Original is what gets restored, and Applied lets
    /// DisposeAsync tell whether anything else has written the file since.
    /// </summary>
    private readonly List<(string Path, byte[] Original, byte[] Applied)> _changes = [];
    /// <summary>
    /// Matches a whole is_enabled line. (?m) makes ^ and $ work per line. Group 1 keeps the key and
    /// its spacing, and group 3 keeps trailing blanks and a carriage return, so CRLF line endings
    /// survive the replacement.
    /// </summary>
    private static readonly Regex EnabledSetting = new(
        @"(?m)^([ \t]*is_enabled[ \t]*=[ \t]*)(true|false)([ \t]*\r?)$",
        RegexOptions.CultureInvariant);

    public static async Task<InGameUiGuard> ApplyAsync(
        ProfileReadInfoDto profile,
        string root,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        var policy = new ProfileFilePolicy(profile, root);
        var files = profile.Files.Where(file => ProfileFilePolicy.IsGuardLayout(file.Directory)).ToArray();
        // Only enabling needs this check. Every name in GuardLayouts must equal the file name of
        // at least one selected file, or nothing is touched.
        if (enabled && ProfileFilePolicy.GuardLayouts.Any(
                name => !files.Any(file => ProfileFilePolicy.PathComparer.Equals(Path.GetFileName(
                    ProfileFilePolicy.Normalize(file.Directory)), name))))
        {
            throw new InvalidDataException("В профиле отсутствуют FancyMenu layouts для входа через BraneVia. Обновите сборку.");
        }

        var scope = new InGameUiGuard();
        try
        {
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = policy.Resolve(file.Directory);
                var original = await File.ReadAllBytesAsync(path, cancellationToken);
                using var sha = System.Security.Cryptography.SHA1.Create();
                // Both length and lowercase-hex SHA-1 must equal the manifest values. Any
                // difference aborts the whole apply, and the catch rolls back earlier files.
                if (original.Length != file.Size ||
                    !ProfileIntegrityHelper.Hex(sha.ComputeHash(original))
                        .Equals(file.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("FancyMenu layout изменился после финальной проверки");

                var text = System.Text.Encoding.UTF8.GetString(original);
                // Zero matches or several matches both fail, so the replacement below always edits
                // exactly one line.
                if (EnabledSetting.Matches(text).Count != 1)
                    throw new InvalidDataException("Некорректная настройка is_enabled в FancyMenu layout");

                var updated = EnabledSetting.Replace(text, match => match.Groups[1].Value +
                    (enabled ? "true" : "false") + match.Groups[3].Value);
                // If the file already has the requested value, it is neither written nor recorded,
                // so disposal never touches it.
                if (updated == text) continue;

                var applied = System.Text.Encoding.UTF8.GetBytes(updated);
                await ReplaceAsync(path, applied, cancellationToken);
                // The change is recorded only after the write has been committed. A failed write
                // leaves the target as it was, with nothing to restore.
                scope._changes.Add((path, original, applied));
            }

            return scope;
        }
        catch
        {
            // Restores the files changed so far before the original exception is rethrown.
            await scope.DisposeAsync();
            throw;
        }
    }

    private static async Task ReplaceAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        // The random suffix keeps concurrent writers apart. Putting the file in the target's own
        // directory keeps the final move within one directory.
        var temporary = path + ".part-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken);
            // A cancellation that arrives after the write but before the move leaves the target
            // unchanged. The finally block then deletes the partial file.
            cancellationToken.ThrowIfCancellationRequested();
            AtomicFile.Commit(temporary, path);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this only cleans up
            // after a failed or cancelled write.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var change in _changes)
        {
            try
            {
                // A file that is missing, or whose content differs from Applied, was changed by
                // someone else and is left alone.
                var current = File.Exists(change.Path) &&
                              (await File.ReadAllBytesAsync(change.Path)).SequenceEqual(change.Applied);
                if (current) await ReplaceAsync(change.Path, change.Original, CancellationToken.None);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // Clearing the list makes a second dispose do nothing.
        _changes.Clear();
    }
}
