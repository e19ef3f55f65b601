/*
 * Checks that a game profile's files on disk match the server manifest and records the verified
 * state as a snapshot file. ProfileFilePolicy turns manifest paths into normalized relative paths
 * under a root, decides which paths are whitelisted or protected, resolves them to full paths
 * while refusing linked parent folders, walks the profile folder and computes SHA-1 hashes.
 * ProfileIntegritySession.CaptureAsync hashes each non-whitelisted manifest file, at most four at
 * a time, and requires size, write time and hash to stay steady and match the manifest. It then
 * requires the profile folder to hold exactly the captured files, retries when its dirty tracker
 * reports a change, and saves the snapshot as JSON through a temporary file.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using Gml.Client.Dirty;
using Gml.Dto.Files;
using Gml.Dto.Profile;
using Newtonsoft.Json;

namespace Gml.Client.Helpers.Files;

public sealed class ProfileFilePolicy
{
    /// <summary>
    /// A backslash separator means Windows, where paths compare case-insensitively; elsewhere they
    /// compare ordinally. PathComparer follows the same choice for sets and equality.
    /// </summary>
    private static readonly StringComparison PathComparison =
        Path.DirectorySeparatorChar == '\\'
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static readonly StringComparer PathComparer =
        Path.DirectorySeparatorChar == '\\'
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// File names that IsGuardLayout matches only under config/fancymenu/customization; matching
    /// files count as protected and so are never whitelisted.
    /// </summary>
    public static readonly string[] GuardLayouts =
    [
        "title_screen_layout.txt",
        "join_multiplayer_screen_layout.txt",
        "direct_join_server_screen_layout.txt",
        "disconnected_screen_layout.txt"
    ];

    /// <summary>
    /// Whitelisted file paths after Qualify, compared with PathComparer.
    /// </summary>
    private readonly HashSet<string> _whiteFiles;
    /// <summary>
    /// Whitelisted folder prefixes after Qualify, matched with Within.
    /// </summary>
    private readonly string[] _whiteFolders;

    public string Root { get; }
    public string ProfileRelativePath { get; }

    /// <summary>
    /// Null whitelist lists are treated as empty, and every whitelist entry is qualified against
    /// the profile's relative path.
    /// </summary>
    public ProfileFilePolicy(ProfileReadInfoDto profile, string root)
    {
        Root = Path.GetFullPath(root);
        ProfileRelativePath = Normalize(profile.ReleativePath ?? "");

        _whiteFiles = new HashSet<string>(
            (profile.WhiteListFiles ?? new List<ProfileFileReadDto>())
            .Select(file => Qualify(file.Directory)), PathComparer);

        _whiteFolders = (profile.WhiteListFolders ?? new List<ProfileFolderReadDto>())
            .Select(folder => Qualify(folder.Path)).ToArray();
    }

    /// <summary>
    /// For example "a\\.\\b//c" becomes "a/b/c" and empty input becomes "". Any segment that is
    /// "..", holds a colon or holds a NUL throws before the "." segments are dropped.
    /// </summary>
    public static string Normalize(string path)
    {
        var parts = path.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Any(part => part == ".." || part.Contains(':') || part.Contains('\0')))
            throw new InvalidDataException("Недопустимый путь в манифесте профиля");

        return string.Join("/", parts.Where(part => part != "."));
    }

    /// <summary>
    /// Matches the folder itself or anything below it. Folder "mods/" matches "mods/x.jar" but not
    /// "modsx/a". An empty folder matches nothing.
    /// </summary>
    public static bool Within(string path, string folder) =>
        !string.IsNullOrEmpty(folder) && (PathComparer.Equals(path, folder) ||
                                          path.StartsWith(folder.TrimEnd('/') + "/", PathComparison));

    /// <summary>
    /// Paths already under the profile folder, "game data" or "shared data" are kept. Others are
    /// placed under the profile path, so with profile "clients/p1" the entry "mods/a.jar" becomes
    /// "clients/p1/mods/a.jar".
    /// </summary>
    private string Qualify(string path)
    {
        var normalized = Normalize(path);
        var prefixed = Within(normalized, ProfileRelativePath)
                       || Within(normalized, "game data")
                       || Within(normalized, "shared data");
        return prefixed ? normalized : Normalize(ProfileRelativePath + "/" + normalized);
    }

    public string Resolve(string path) => ResolveInside(Root, path);

    /// <summary>
    /// Empty paths throw. The loop walks each parent folder from the file's folder up to the root,
    /// or to the top of the drive, and throws if an existing one is a reparse point. The root
    /// itself and the file are not checked here.
    /// </summary>
    public static string ResolveInside(string root, string relative)
    {
        var normalized = Normalize(relative);
        if (string.IsNullOrEmpty(normalized))
            throw new InvalidDataException("Пустой путь файла в манифесте");

        var rootPath = Path.GetFullPath(root);
        var path = Path.GetFullPath(Path.Combine(
            rootPath, normalized.Replace('/', Path.DirectorySeparatorChar)));
        for (var directory = Path.GetDirectoryName(path);
             directory != null && !PathComparer.Equals(directory, rootPath);
             directory = Path.GetDirectoryName(directory))
        {
            if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Папка профиля содержит ссылку за пределы управляемых файлов");
        }

        return path;
    }

    /// <summary>
    /// Protected paths are never whitelisted. A ".disabled" suffix is stripped, so
    /// "mods/a.jar.disabled" matches a whitelist entry for "mods/a.jar".
    /// </summary>
    public bool IsWhitelisted(string path)
    {
        var relative = Normalize(path);
        if (IsProtected(relative)) return false;

        var enabled = relative.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)
            ? relative[..^".disabled".Length]
            : relative;

        return _whiteFiles.Contains(relative) || _whiteFiles.Contains(enabled) ||
               _whiteFolders.Any(folder => Within(relative, folder));
    }

    /// <summary>
    /// The leading "/" lets a path that starts with "config/" match the "/config/" marker. The path
    /// is lowercased before matching.
    /// </summary>
    public static bool IsGuardLayout(string path)
    {
        var normalized = "/" + Normalize(path).ToLowerInvariant();
        return normalized.Contains("/config/fancymenu/customization/")
               && GuardLayouts.Contains(Path.GetFileName(normalized), PathComparer);
    }

    /// <summary>
    /// True only for a ".part-" suffix (6 characters) followed by a 32-character GUID in "N"
    /// format, the same form SaveSnapshotAsync uses for its temporary file.
    /// </summary>
    public static bool IsDownloadPart(string path)
    {
        var marker = path.LastIndexOf(".part-", StringComparison.Ordinal);
        return marker >= 0 && path.Length - marker == 6 + 32
                           && Guid.TryParseExact(path[(marker + 6)..], "N", out _);
    }

    /// <summary>
    /// Any path containing "authlib" anywhere, in any case, is protected, as are guard layouts.
    /// </summary>
    public static bool IsProtected(string path) =>
        ("/" + Normalize(path).ToLowerInvariant()).Contains("authlib") || IsGuardLayout(path);

    /// <summary>
    /// Matches these folder names at any depth, anything containing "authlib", and any .jar or
    /// .json file.
    /// </summary>
    public static bool IsCritical(string path)
    {
        var normalized = "/" + Normalize(path).ToLowerInvariant();
        return normalized.Contains("/mods/") || normalized.Contains("/libraries/") ||
               normalized.Contains("/versions/") || normalized.Contains("/config/") ||
               normalized.Contains("authlib") || normalized.EndsWith(".jar", StringComparison.Ordinal) ||
               normalized.EndsWith(".json", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the ".disabled" copy only when the plain file is missing, the file is whitelisted or
    /// ApiProcedures.IsOptionalMod accepts it, and the disabled copy exists; in every other case it
    /// returns the plain path.
    /// </summary>
    public string ExistingPath(ProfileFileReadDto file)
    {
        var path = Resolve(file.Directory);
        return File.Exists(path) || !IsWhitelisted(file.Directory) && !ApiProcedures.IsOptionalMod(path) ||
               !File.Exists(path + ".disabled") ? path : path + ".disabled";
    }

    /// <summary>
    /// Walks the profile folder depth-first and yields paths relative to Root, not to the profile
    /// folder. It yields nothing when the profile path is empty or the folder is absent. Temporary
    /// ".part-" files are skipped. Non-whitelisted links throw, and whitelisted links are skipped
    /// without being followed.
    /// </summary>
    public IEnumerable<string> EnumerateProfileFiles(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(ProfileRelativePath)) yield break;
        var root = Resolve(ProfileRelativePath);
        if (!Directory.Exists(root)) yield break;
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Папка профиля является ссылкой");

        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
            foreach (var path in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = Normalize(Path.GetRelativePath(Root, path));
                if (IsDownloadPart(relative)) continue;
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    if (!IsWhitelisted(relative))
                        throw new IOException("Ссылка вместо управляемого файла профиля: " + relative);
                    continue;
                }

                if ((attributes & FileAttributes.Directory) != 0) pending.Push(path);
                else yield return relative;
            }
    }

    /// <summary>
    /// Refuses reparse points and reads the file in 81920-byte chunks, checking for cancellation
    /// between chunks.
    /// </summary>
    public static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Ссылка вместо управляемого файла профиля");
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                sha1.AppendData(buffer, 0, read);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // BitConverter gives text like "AB-CD"; removing the dashes and lowercasing gives "abcd".
        return BitConverter.ToString(sha1.GetHashAndReset()).Replace("-", "").ToLowerInvariant();
    }
}

/// <summary>
/// One verified file. LocalPath can differ from ManifestPath when a ".disabled" copy was hashed.
/// </summary>
public sealed class FileIntegrityStamp
{
    public string ManifestPath { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public long Size { get; set; }
    public long LastWriteUtcTicks { get; set; }
    public string Hash { get; set; } = "";
}

/// <summary>
/// Files is kept sorted ordinally by ManifestPath.
/// </summary>
public sealed class ProfileIntegritySnapshot
{
    public int Version { get; set; } = 2;
    public string ManifestVersion { get; set; } = "";
    public DateTime VerifiedAtUtc { get; set; }
    public IReadOnlyList<FileIntegrityStamp> Files { get; set; } = Array.Empty<FileIntegrityStamp>();
}

/// <summary>
/// Unchanged flag with its reason and the number of files and bytes hashed to reach it.
/// </summary>
public sealed class FinalFileCheck
{
    public FinalFileCheck(bool unchanged, string reason, int hashedFiles = 0, long hashedBytes = 0)
    {
        Unchanged = unchanged;
        Reason = reason;
        HashedFiles = hashedFiles;
        HashedBytes = hashedBytes;
    }

    public bool Unchanged { get; }
    public string Reason { get; }
    public int HashedFiles { get; }
    public long HashedBytes { get; }
}

/// <summary>
/// The session owns its dirty tracker and disposes it in Dispose.
/// </summary>
public sealed class ProfileIntegritySession : IDisposable
{
    /// <summary>
    /// Counts the first attempt, so there are at most two retries.
    /// </summary>
    private const int MaximumCaptureAttempts = 3;
    private readonly ProfileFilePolicy _policy;

    public ProfileDirtyTracker Tracker { get; }
    public string SnapshotPath { get; }
    public ProfileIntegritySnapshot Snapshot { get; private set; } = new();

    /// <summary>
    /// The snapshot file is named by the SHA-256 of the profile's relative path under
    /// .lorrino/integrity, so each profile gets its own file. Resolve applies the link checks to
    /// it.
    /// </summary>
    private ProfileIntegritySession(ProfileReadInfoDto profile, string root)
    {
        _policy = new ProfileFilePolicy(profile, root);

        using var sha256 = SHA256.Create();
        var profileKey = ProfileIntegrityHelper.Hex(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(_policy.ProfileRelativePath)));
        SnapshotPath = _policy.Resolve(".lorrino/integrity/" + profileKey + ".json");
        Tracker = new ProfileDirtyTracker(profile, root);
    }

    /// <summary>
    /// Only ProfileChangedDuringCaptureException is retried, after a 100 ms delay, on attempts 1
    /// and 2. The third attempt's exception, and any other exception, propagates.
    /// </summary>
    public static async Task<ProfileIntegritySession> CaptureAsync(ProfileReadInfoDto profile, string root, CancellationToken cancellationToken = default)
    {
        for (var attempt = 1;; attempt++)
        try
        {
            return await CaptureOnceAsync(profile, root, cancellationToken);
        }
        catch (ProfileChangedDuringCaptureException) when (attempt < MaximumCaptureAttempts)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
        }
    }

    private static async Task<ProfileIntegritySession> CaptureOnceAsync(ProfileReadInfoDto profile,
        string root, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The catch below disposes the session on any failure, so its tracker is released.
        var session = new ProfileIntegritySession(profile, root);
        try
        {
            var stamps = new ConcurrentBag<FileIntegrityStamp>();
            // Limits hashing to four files at once.
            using var gate = new SemaphoreSlim(4);
            // Whitelisted files are skipped because they may legitimately differ from the
            // manifest.
            await Task.WhenAll(profile.Files
                .Where(file => !session._policy.IsWhitelisted(file.Directory)).Select(async file =>
                {
                    await gate.WaitAsync(cancellationToken);
                    try
                    {
                        var local = session._policy.ExistingPath(file);
                        // The size check comes first, so a wrong-sized file fails without being
                        // hashed.
                        var before = Stat(local);
                        if (before.Size != file.Size) throw Changed(file.Directory);
                        var hash = await ProfileFilePolicy.HashAsync(local, cancellationToken);
                        var after = Stat(local);
                        // A change in size or write time between the two stats counts as a change
                        // during hashing. Hashes compare without regard to case.
                        if (before != after || !string.Equals(hash, file.Hash, StringComparison.OrdinalIgnoreCase))
                            throw Changed(file.Directory);
                        stamps.Add(new FileIntegrityStamp
                        {
                            ManifestPath = ProfileFilePolicy.Normalize(file.Directory),
                            LocalPath = ProfileFilePolicy.Normalize(Path.GetRelativePath(session._policy.Root, local)),
                            Size = after.Size,
                            LastWriteUtcTicks = after.LastWriteUtcTicks,
                            Hash = hash
                        });
                    }
                    finally
                    {
                        gate.Release();
                    }
                }));

            // Snapshot must be set before InventoryMatches, which reads Snapshot.Files.
            session.Snapshot = new ProfileIntegritySnapshot
            {
                ManifestVersion = ProfileIntegrityHelper.CalculateManifestVersion(profile),
                VerifiedAtUtc = DateTime.UtcNow,
                Files = stamps.OrderBy(stamp => stamp.ManifestPath, StringComparer.Ordinal).ToArray()
            };
            if (!session.InventoryMatches(cancellationToken))
                throw Changed("состав файлов профиля не совпадает с манифестом");
            // A tracker change raises the one exception CaptureAsync retries.
            if (session.Tracker.IsDirty) throw new ProfileChangedDuringCaptureException();
            await session.SaveSnapshotAsync(cancellationToken);
            return session;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only stamps under the profile folder count, since EnumerateProfileFiles never walks game
    /// data or shared data. Local paths are compared, so a ".disabled" copy matches itself. Any
    /// extra or missing non-whitelisted file makes the sets differ.
    /// </summary>
    private bool InventoryMatches(CancellationToken cancellationToken)
    {
        var captured = new HashSet<string>(Snapshot.Files.Where(stamp =>
            ProfileFilePolicy.Within(stamp.LocalPath, _policy.ProfileRelativePath)).Select(stamp => stamp.LocalPath),
            ProfileFilePolicy.PathComparer);
        var live = _policy.EnumerateProfileFiles(cancellationToken)
            .Where(path => !_policy.IsWhitelisted(path));
        return captured.SetEquals(live);
    }

    /// <summary>
    /// Missing files and reparse points both throw as changed files.
    /// </summary>
    private static (long Size, long LastWriteUtcTicks) Stat(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw Changed(path);
        return (info.Length, info.LastWriteTimeUtc.Ticks);
    }

    private static IOException Changed(string path) =>
        new("Файл изменился во время подготовки: " + path);

    /// <summary>
    /// Writes to a ".part-" temporary file and then commits it with AtomicFile.Commit. The finally
    /// block removes the temporary file if it is left behind after a failure or cancellation.
    /// </summary>
    private async Task SaveSnapshotAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SnapshotPath)!);
        var temporary = SnapshotPath + ".part-" + Guid.NewGuid().ToString("N");
        try
        {
            var json = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Snapshot));
            await File.WriteAllBytesAsync(temporary, json, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            AtomicFile.Commit(temporary, SnapshotPath);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Only the tracker holds resources here.
    /// </summary>
    public void Dispose()
    {
        Tracker.Dispose();
    }

    /// <summary>
    /// Marks a change reported by the tracker during capture, which CaptureAsync treats as
    /// retriable.
    /// </summary>
    private sealed class ProfileChangedDuringCaptureException()
        : IOException("Файл изменился во время подготовки: уведомление об изменении профиля во время проверки");
}
