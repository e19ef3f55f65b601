/*
 * Reads a signed JSON catalog and its signature from the game folder, checks the signature and the
 * pinned profile fields, then verifies the core jar against the catalog. It then picks the release
 * for the current OS and processor and installs it under the installation folder, in a directory
 * named after the archive hash. A process-wide semaphore serializes installs. A new runtime is
 * downloaded and hash-checked, unpacked entry by entry against the catalog, checked again as a
 * whole tree and only then moved into place. Other profiles, an absent catalog or an unlisted
 * platform give null, and any failed check throws InvalidDataException.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gml.Client.Helpers;

internal sealed class TortatiaRuntime
{
    /// <summary>
    /// Byte caps: the catalog file, any single download or core jar, and the summed size of one
    /// platform's unpacked files.
    /// </summary>
    private const int ManifestLimit = 1024 * 1024;
    private const long DownloadLimit = 512L * 1024 * 1024;
    private const long InstallLimit = 768L * 1024 * 1024;
    /// <summary>
    /// Base address for runtime downloads; the release's file key is appended in lower case.
    /// </summary>
    private const string Distribution = "https://downloads.example/api/v1/file/";
    /// <summary>
    /// Static, so it serializes installs across every instance in this process, not across
    /// processes.
    /// </summary>
    private static readonly SemaphoreSlim InstallGate = new(1, 1);
    internal static readonly HttpClient Transport = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None
    })
    {
        Timeout = TimeSpan.FromMinutes(10)
    };
    private readonly HttpClient _downloads;
    /// <summary>
    /// PEM text of the ECDSA public key that the catalog signature must verify against.
    /// </summary>
    private readonly string _trustedKey;

    public TortatiaRuntime(HttpClient downloads, string trustedKey)
    {
        _downloads = downloads;
        _trustedKey = trustedKey;
    }

    internal async Task<string?> ResolveAsync(string profileName, string game, string installation, CancellationToken token = default)
    {
        // Only this profile name, in any letter case, is handled; every other profile gets null
        // and the caller keeps its own Java.
        if (!string.Equals(profileName, "Tortatia", StringComparison.OrdinalIgnoreCase)) return null;
        string directory = Path.Combine(game, "config", "rpg_shield");
        string catalogPath = Path.Combine(directory, "runtime.json");
        string signaturePath = Path.Combine(directory, "runtime.sig");
        // Null only when both files are absent; if just one exists, reading the missing one below
        // throws.
        if (!File.Exists(catalogPath) && !File.Exists(signaturePath)) return null;

        byte[] catalogBytes = await ReadLimitedAsync(catalogPath, ManifestLimit, token);
        byte[] signature = await ReadLimitedAsync(signaturePath, 128, token);
        Catalog catalog = VerifyCatalog(catalogBytes, signature, _trustedKey);
        // The core jar's size and SHA-256 are checked before any install work, so a tampered jar
        // stops the launch with an exception.
        await VerifyFileAsync(game, "mods/RPGClientCore.jar", catalog.Core, token);

        string? target = CurrentTarget();
        // Null when the OS or architecture is unsupported or the signed catalog has no entry for
        // it, e.g. "linux-arm64" absent from platforms.
        if (target == null || !catalog.Platforms.TryGetValue(target, out PlatformRelease? release)) return null;

        string root = Path.Combine(installation, "shared data", "runtime", "rpg-shield", target);
        await InstallGate.WaitAsync(token);
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(installation);
            // Rejects reparse points on the way from the installation folder down to the runtime
            // root before anything is created there.
            EnsureNoLinks(installation, root);
            Directory.CreateDirectory(root);
            // Naming the folder after the archive hash lets a new release install beside an old
            // one instead of overwriting it.
            string destination = Path.Combine(root, release.Sha256.ToLowerInvariant());
            if (Directory.Exists(destination))
            {
                EnsureNoLinks(root, destination);
                try
                {
                    // A cached tree is used only if every listed file matches and no extra file or
                    // link is present.
                    await VerifyTreeAsync(destination, release, token);
                    return LocalPath(destination, release.Java);
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException)
                {
                    // A tree that fails verification is renamed aside under a random name rather
                    // than deleted; other exception types escape unchanged.
                    Directory.Move(destination, Path.Combine(root, ".invalid-" + Guid.NewGuid().ToString("N")));
                }
            }
            // A fresh random staging folder keeps partial downloads out of the destination path.
            string staging = Path.Combine(root, ".stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                string archive = Path.Combine(staging, "runtime.zip");
                string expanded = Path.Combine(staging, "image");
                Directory.CreateDirectory(expanded);
                // Download, extraction and the final tree check each throw on mismatch, so the
                // move below runs only on a fully verified image.
                await FetchArchiveAsync(release, archive, token);
                await ExtractAsync(archive, expanded, release, token);
                await VerifyTreeAsync(expanded, release, token);
                try
                {
                    // If the move fails because the destination now exists, that existing tree is
                    // verified and used instead.
                    Directory.Move(expanded, destination);
                }
                catch (IOException) when (Directory.Exists(destination))
                {
                    EnsureNoLinks(root, destination);
                    await VerifyTreeAsync(destination, release, token);
                }
                return LocalPath(destination, release.Java);
            }
            finally
            {
                // Staging, with the archive and any leftover image, is removed whether install
                // succeeded or threw.
                Directory.Delete(staging, recursive: true);
            }
        }
        finally
        {
            InstallGate.Release();
        }
    }

    /// <summary>
    /// Checks the signature over the raw bytes before parsing, so JSON is deserialized only from
    /// signed content.
    /// </summary>
    internal static Catalog VerifyCatalog(byte[] bytes, byte[] signature, string publicKey)
    {
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(publicKey);
        // Requires a 256-bit EC key and a DER-encoded signature over SHA-256 of the catalog bytes.
        if (key.KeySize != 256 || !key.VerifyData(bytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("RPG Runtime: подпись каталога недействительна.");

        Catalog catalog = JsonSerializer.Deserialize<Catalog>(bytes)
            ?? throw new InvalidDataException("RPG Runtime: пустой каталог.");
        // Pins schema, profile, loader and game version so a catalog signed for another profile is
        // refused.
        if (catalog.Schema != 1 || catalog.Profile != "Tortatia" || catalog.Loader != "neoforge" || catalog.Minecraft != "1.21.1"
            || catalog.Platforms == null || catalog.Core == null || catalog.Core.Size is <= 0 or > DownloadLimit
            || !Hex(catalog.Core.Sha256, 64))
            throw new InvalidDataException("RPG Runtime: каталог предназначен для другого профиля.");

        foreach ((string target, PlatformRelease release) in catalog.Platforms)
        {
            bool knownTarget = target is "win-x64" or "win-arm64" or "linux-x64" or "linux-arm64" or "osx-x64" or "osx-arm64";
            // The file key must be 40 hex digits and the archive hash 64; Java must be
            // bin/javaw.exe on win-* and bin/java elsewhere, must itself be listed, and 1 to 4096
            // files are allowed.
            if (!knownTarget || !Hex(release.FileKey, 40) || !Hex(release.Sha256, 64) || release.Size is <= 0 or > DownloadLimit
                || release.Files == null
                || release.Java != (target.StartsWith("win-", StringComparison.Ordinal) ? "bin/javaw.exe" : "bin/java")
                || !release.Files.ContainsKey(release.Java) || release.Files.Count is <= 0 or > 4096)
                throw new InvalidDataException("RPG Runtime: неверное описание платформы.");

            // Case-insensitive so names differing only in case, which would collide on Windows or
            // macOS, are rejected as duplicates.
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach ((string name, RuntimeFile file) in release.Files)
            {
                // Called only to validate the name; the returned path is discarded.
                LocalPath(".", name);
                // Written as a remaining-budget test to avoid overflow: after 700 MiB, a 100 MiB
                // file exceeds the 68 MiB left and is refused.
                if (!names.Add(name) || !Hex(file.Sha256, 64) || file.Size < 0 || file.Size > InstallLimit - total)
                    throw new InvalidDataException("RPG Runtime: неверное описание файла.");
                total += file.Size;
            }
        }
        return catalog;
    }

    private async Task FetchArchiveAsync(PlatformRelease release, string destination, CancellationToken token)
    {
        using HttpResponseMessage response = await _downloads.GetAsync(Distribution + release.FileKey.ToLowerInvariant(), HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // Content-Length is compared only when sent; the copy below enforces the size either way.
        if (response.Content.Headers.ContentLength is { } length && length != release.Size)
            throw new InvalidDataException("RPG Runtime: размер загрузки не совпадает с каталогом.");
        await using Stream input = await response.Content.ReadAsStreamAsync(token);
        // CreateNew fails if the file already exists rather than appending or truncating.
        await using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await CopyCheckedAsync(input, output, release.Size, release.Sha256, token);
    }

    private static async Task ExtractAsync(string archive, string destination, PlatformRelease release, CancellationToken token)
    {
        using ZipArchive zip = ZipFile.OpenRead(archive);
        // Each catalog name can be removed once, so an unlisted or repeated entry, including a
        // bare directory entry, fails the test below.
        HashSet<string> remaining = new(release.Files.Keys, StringComparer.Ordinal);
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            // The upper 16 bits of the external attributes carry the Unix mode; type bits 0xA000
            // mark a symbolic link, which is rejected.
            if (!remaining.Remove(entry.FullName) || entry.Length != release.Files[entry.FullName].Size
                || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("RPG Runtime: в ZIP найден лишний, повторный или изменённый файл.");
            RuntimeFile info = release.Files[entry.FullName];
            string path = LocalPath(destination, entry.FullName);
            // Parent folders are created per file, since no directory entries are accepted from
            // the archive.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using Stream input = entry.Open();
            await using (FileStream output = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await CopyCheckedAsync(input, output, info.Size, info.Sha256, token);
            // Executable files get mode 0755 (rwxr-xr-x) on Unix-like systems; on Windows the flag
            // is ignored.
            if (!OperatingSystem.IsWindows() && info.Executable)
                File.SetUnixFileMode(path, UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        // Any catalog file missing from the archive fails the extraction.
        if (remaining.Count != 0)
            throw new InvalidDataException("RPG Runtime: в ZIP отсутствуют файлы из каталога.");
    }

    /// <summary>
    /// First checks each listed file, then walks the whole tree depth-first to reject links and any
    /// file the catalog does not name; extra empty directories pass.
    /// </summary>
    internal static async Task VerifyTreeAsync(string root, PlatformRelease release, CancellationToken token)
    {
        foreach ((string relative, RuntimeFile info) in release.Files)
            await VerifyFileAsync(root, relative, info, token);

        Stack<string> directories = new([root]);
        while (directories.TryPop(out string? directory))
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
            {
                FileAttributes attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("RPG Runtime: в каталоге обнаружена ссылка.");
                // Relative paths are normalized to '/' so they match catalog keys on Windows too.
                if ((attributes & FileAttributes.Directory) != 0) directories.Push(entry);
                else if (!release.Files.ContainsKey(Path.GetRelativePath(root, entry).Replace('\\', '/')))
                    throw new InvalidDataException("RPG Runtime: обнаружен файл вне подписанного каталога.");
            }
        }
    }

    private static async Task VerifyFileAsync(string root, string relative, RuntimeFile info, CancellationToken token)
    {
        string path = LocalPath(root, relative);
        EnsureNoLinks(root, path);
        await using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Size is checked first, so a wrong-length file is rejected without hashing.
        if (file.Length != info.Size || !Matches(await SHA256.HashDataAsync(file, token), info.Sha256))
            throw new InvalidDataException($"RPG Shield: нарушена целостность {relative}.");
    }

    /// <summary>
    /// Hashes and writes in 128 KiB chunks, throwing as soon as the running total passes the
    /// expected size, before that chunk is written.
    /// </summary>
    private static async Task CopyCheckedAsync(Stream input, Stream output, long size, string expected, CancellationToken token)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[128 * 1024];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, token)) != 0)
        {
            total += read;
            if (total > size) throw new InvalidDataException("RPG Runtime: размер файла превысил подписанный лимит.");
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), token);
        }
        // Fewer bytes than expected fail here just as a wrong hash does.
        if (total != size || !Matches(hash.GetHashAndReset(), expected))
            throw new InvalidDataException("RPG Runtime: файл не прошёл проверку SHA-256.");
    }

    /// <summary>
    /// Throws if the path resolves outside the root, or if it or any existing folder up to and
    /// including the root is a reparse point.
    /// </summary>
    private static void EnsureNoLinks(string root, string path)
    {
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        string relative = Path.GetRelativePath(fullRoot, current);
        // Example: root /r and path /r/../x give relative "../x", which is refused.
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("RPG Runtime: путь выходит за корневой каталог.");
        // Case-insensitive on Windows and macOS, where the file systems usually ignore case.
        StringComparison comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        while (true)
        {
            if (File.Exists(current) || Directory.Exists(current))
            {
                FileAttributes attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("RPG Runtime: символьные ссылки запрещены.");
            }
            if (string.Equals(current, fullRoot, comparison))
                return;
            // Walks up one folder at a time; reaching a drive or file system root without meeting
            // the root throws.
            current = Path.GetDirectoryName(current)
                ?? throw new InvalidDataException("RPG Runtime: путь выходит за корневой каталог.");
        }
    }

    /// <summary>
    /// Accepts only forward-slash relative names: no leading slash, backslash, colon, control
    /// character or empty, ".", ".." or dot- or space-ending segment; "bin/java" becomes
    /// root/bin/java.
    /// </summary>
    private static string LocalPath(string root, string name)
    {
        if (string.IsNullOrEmpty(name) || name.StartsWith('/') || name.Contains('\\') || name.Contains(':')
            || name.Any(char.IsControl) || name.Split('/').Any(part => part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ')))
            throw new InvalidDataException("RPG Runtime: недопустимый путь к файлу.");
        return Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar));
    }

    private static async Task<byte[]> ReadLimitedAsync(string path, int limit, CancellationToken token)
    {
        await using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files are rejected, and the int limit keeps the buffer cast below in range.
        if (input.Length <= 0 || input.Length > limit)
            throw new InvalidDataException("RPG Runtime: превышен размер каталога или подписи.");
        byte[] buffer = new byte[(int)input.Length];
        await input.ReadExactlyAsync(buffer, token);
        return buffer;
    }

    /// <summary>
    /// True only for a non-null string of exactly that many hex digits, in either case.
    /// </summary>
    private static bool Hex(string? value, int digits)
        => value?.Length == digits && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Timing does not depend on where the bytes differ; a length mismatch simply gives false.
    /// </summary>
    private static bool Matches(byte[] hash, string expected)
        => CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(expected));

    /// <summary>
    /// Builds the catalog key from OS and architecture, e.g. Windows on Arm64 gives "win-arm64";
    /// other combinations give null.
    /// </summary>
    private static string? CurrentTarget()
    {
        string? os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsLinux() ? "linux" : OperatingSystem.IsMacOS() ? "osx" : null;
        string? architecture = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64", Architecture.Arm64 => "arm64", _ => null
        };
        return os != null && architecture != null ? $"{os}-{architecture}" : null;
    }

    /// <summary>
    /// Signed catalog root, mapped from snake-case JSON names.
    /// </summary>
    internal sealed record Catalog(
        [property: JsonPropertyName("schema")] int Schema,
        [property: JsonPropertyName("profile")] string Profile,
        [property: JsonPropertyName("loader")] string Loader,
        [property: JsonPropertyName("minecraft")] string Minecraft,
        [property: JsonPropertyName("core")] RuntimeFile Core,
        [property: JsonPropertyName("platforms")] Dictionary<string, PlatformRelease> Platforms);

    /// <summary>
    /// One platform's archive and the exact list of files it must unpack to, keyed by '/'-separated
    /// relative path.
    /// </summary>
    internal sealed record PlatformRelease(
        [property: JsonPropertyName("file_key")] string FileKey,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("java")] string Java,
        [property: JsonPropertyName("files")] Dictionary<string, RuntimeFile> Files);

    /// <summary>
    /// Expected size and hash of a single file, plus whether it gets execute permission on
    /// Unix-like systems.
    /// </summary>
    internal sealed record RuntimeFile(
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("executable")] bool Executable);
}
