/*
 * Keeps a game directory's modpack in step with a remote manifest. It reads the locally recorded
 * install state and keeps the current files when they match the manifest and are all still on
 * disk; otherwise it downloads the archive, checks its size and SHA-256, and installs it.
 * Downloads try a direct client, then a system-proxy client, then an optional mirror, and resume
 * partial files with HTTP Range requests. Installation extracts only a fixed set of top-level
 * folders into a staging directory and carries over user-added files. It then swaps each folder
 * into place with a backup, so that a failure rolls back. Notable outcomes are appended as JSON
 * lines to a diagnostics log, and failures to write that log are ignored.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Gml.Launcher.Core.Exceptions;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Owns both HTTP clients and disposes them in Dispose, including clients passed in through the
/// second constructor.
/// </summary>
public sealed class ModpackUpdateService : IDisposable
{
    /// <summary>
    /// Codes carried by the thrown MinecraftException and written to the diagnostics log, so
    /// callers and the log can tell failure stages apart.
    /// </summary>
    public const string ManifestUnavailableCode = "MODPACK_MANIFEST_UNAVAILABLE";
    public const string TransferFailedCode = "MODPACK_ZIP_TRANSFER";
    public const string HashMismatchCode = "MODPACK_HASH_MISMATCH";
    public const string ExtractionFailedCode = "MODPACK_EXTRACTION";
    public const string AtomicSwapFailedCode = "MODPACK_ATOMIC_SWAP";
    /// <summary>
    /// Only these top-level folders are extracted, preserved and swapped; other archive entries are
    /// ignored and other game folders are left alone. The swap moves them in this order and rolls
    /// them back in reverse.
    /// </summary>
    private static readonly string[] ManagedRoots = ["mods", "config", "defaultconfigs", "kubejs", "resourcepacks", "shaderpacks"];
    /// <summary>
    /// Used both for writing the staged state file and for reading it back in ReadStateAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly HttpClient _directClient;
    private readonly HttpClient _proxyClient;

    /// <summary>
    /// Builds a direct client and a system-proxy client from the DirectHttp handlers, each with a
    /// two-hour timeout.
    /// </summary>
    public ModpackUpdateService()
        : this(
            new HttpClient(DirectHttp.CreateHandler()) { Timeout = TimeSpan.FromHours(2) },
            new HttpClient(DirectHttp.CreateSystemProxyHandler()) { Timeout = TimeSpan.FromHours(2) })
    {
        // The user agent is added only here; clients given to the other constructor keep whatever
        // headers they already had.
        _directClient.DefaultRequestHeaders.UserAgent.ParseAdd("ElviTra/1.0");
        _proxyClient.DefaultRequestHeaders.UserAgent.ParseAdd("ElviTra/1.0");
    }
    public ModpackUpdateService(HttpClient directClient, HttpClient proxyClient)
    {
        _directClient = directClient;
        _proxyClient = proxyClient;
    }

    /// <summary>
    /// Decides among three paths. A null or incomplete manifest falls back to a usable local
    /// install, or throws when there is none. A matching, intact install returns early unless
    /// forceReinstall is set. Anything else downloads, verifies and installs the archive.
    /// </summary>
    public async Task EnsureReadyAsync(
        string gameDirectory,
        ModpackLaunchConfig? remoteManifest,
        bool forceReinstall,
        IProgress<LaunchProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Read first because both the offline fallback and the up-to-date check need it; a missing
        // or unparsable state file yields null, which rules out both shortcuts.
        var state = await ReadStateAsync(gameDirectory, cancellationToken);
        if (remoteManifest is null || !IsCompleteManifest(remoteManifest))
        {
            if (state is not null && IsInstalledStateUsable(gameDirectory, state))
            {
                Report(progress, "Сборка", remoteManifest is null
                    ? "Манифест недоступен — запускается последняя проверенная сборка"
                    : $"Локальная сборка {state.Version} (сервер без version/sha — обновление пропущено)", false, 100);
                // Distinguishes a missing manifest from one lacking version, size or hash, so the
                // log shows why the update was skipped.
                WriteDiagnostic(gameDirectory, "warning", remoteManifest is null ? ManifestUnavailableCode : "MODPACK_MANIFEST_LEGACY", "manifest", state.Version, 0);
                return;
            }
            throw Error(gameDirectory, ManifestUnavailableCode, "manifest",
                remoteManifest is null
                    ? "Манифест сборки недоступен. Для первой установки требуется подключение к серверу."
                    : "Сервер вернул неполный манифест сборки, а локальная установка отсутствует.");
        }
        // Repeats the completeness check and also rejects a mirror URL that is not absolute HTTPS.
        ValidateManifest(remoteManifest, gameDirectory);

        // ManifestMatches compares version, size and hash; IsInstalledStateUsable also requires
        // every recorded file to exist, so a deleted mod triggers a reinstall even when the
        // version matches.
        if (!forceReinstall && state is not null && ManifestMatches(remoteManifest, state) && IsInstalledStateUsable(gameDirectory, state))
        {
            Report(progress, "Сборка", $"Проверенная сборка {state.Version} уже установлена", false, 100);
            return;
        }

        var archivePath = await DownloadVerifiedArchiveAsync(gameDirectory, remoteManifest, progress, cancellationToken);
        try
        {
            await InstallArchiveAsync(gameDirectory, archivePath, remoteManifest, state, progress, cancellationToken);
        }
        finally
        {
            // The completed zip is removed whether installation succeeds or fails; only a leftover
            // .part file from a failed download can remain for resuming.
            TryDelete(archivePath);
        }
    }

    /// <summary>
    /// Returns at most the last 100 lines of the JSON-lines log, or a fixed message when no log
    /// file exists yet.
    /// </summary>
    public string GetDiagnosticsText(string gameDirectory)
    {
        var path = GetDiagnosticsPath(gameDirectory);
        if (!File.Exists(path))
        {
            return "ObvoTia diagnostics: no modpack events recorded.";
        }
        var lines = File.ReadLines(path).TakeLast(100);
        return string.Join(Environment.NewLine, lines);
    }

    public void Dispose()
    {
        _directClient.Dispose();
        _proxyClient.Dispose();
    }

    /// <summary>
    /// Runs each route from BuildAttempts in turn and returns the path of a zip whose size and hash
    /// have been checked. The part file is named after the manifest hash, so a resume only
    /// continues bytes of the same archive.
    /// </summary>
    private async Task<string> DownloadVerifiedArchiveAsync(
        string gameDirectory,
        ModpackLaunchConfig manifest,
        IProgress<LaunchProgress>? progress,
        CancellationToken cancellationToken)
    {
        var downloads = Path.Combine(GetMetadataDirectory(gameDirectory), "downloads");
        Directory.CreateDirectory(downloads);
        var partPath = Path.Combine(downloads, $"modpack-{manifest.Sha256.ToLowerInvariant()}.zip.part");
        // Drops the ".part" suffix, e.g. "modpack-<hash>.zip.part" becomes "modpack-<hash>.zip".
        var completedPath = partPath[..^".part".Length];
        // Clears any earlier completed file so the returned path always comes from this call's
        // verification; the .part file is kept so it can be resumed.
        TryDelete(completedPath);

        // Holds up to three routes. If the archive URL were not absolute the list would be empty
        // and the method would go straight to the transfer error reporting 0 attempts.
        var attempts = BuildAttempts(manifest).ToArray();
        Exception? lastError = null;
        for (var index = 0; index < attempts.Length; index++)
        {
            var (client, uri, route) = attempts[index];
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                Report(progress, "Обновление сборки", $"Попытка {index + 1}/{attempts.Length}: {route} · {uri}", true);
                await DownloadAttemptAsync(client, uri, partPath, manifest.Size, progress, cancellationToken);
                Report(progress, "Проверка сборки", "Проверка SHA-256...", true);
                await VerifyArchiveAsync(partPath, manifest, cancellationToken);
                // The final name appears only after the hash check passes, so an unverified file
                // is never returned.
                File.Move(partPath, completedPath, overwrite: true);
                WriteDiagnostic(gameDirectory, "info", "MODPACK_ZIP_VERIFIED", "hash", manifest.Version, index + 1);
                return completedPath;
            }
            catch (OperationCanceledException) { throw; }
            catch (MinecraftException ex) when (ex.Code == HashMismatchCode)
            {
                TryDelete(partPath);
                lastError = ex;
            }
            catch (Exception ex)
            {
                lastError = ex;
                WriteDiagnostic(gameDirectory, "warning", TransferFailedCode, "transfer", manifest.Version, index + 1);
            }
            if (index + 1 < attempts.Length)
            {
                // Waits 1 s after the first failure and 2 s after the second; with at most three
                // routes the 4 s cap is never reached. Cancelling ends the wait.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(4, index + 1)), cancellationToken);
            }
        }
        // Only the last failure decides the thrown error: a hash mismatch on the final route is
        // rethrown as is, while a mismatch followed by a network failure ends in the generic
        // transfer error.
        if (lastError is MinecraftException minecraftError)
        {
            throw minecraftError;
        }
        throw Error(gameDirectory, TransferFailedCode, "transfer", $"Не удалось скачать сборку после {attempts.Length} попыток. Проверьте сеть/VPN и повторите.");
    }

    /// <summary>
    /// Yields the primary URL through the direct client, then the same URL through the system
    /// proxy, then the mirror through the direct client. The mirror is added only when it parses
    /// and differs from the primary, compared case-insensitively.
    /// </summary>
    private IEnumerable<(HttpClient Client, Uri Uri, string Route)> BuildAttempts(ModpackLaunchConfig manifest)
    {
        if (!Uri.TryCreate(manifest.ModsArchiveUrl, UriKind.Absolute, out var primary))
        {
            yield break;
        }
        yield return (_directClient, primary, "прямое подключение");
        yield return (_proxyClient, primary, "системный proxy/VPN");
        if (Uri.TryCreate(manifest.MirrorUrl, UriKind.Absolute, out var mirror)
            && !Uri.Compare(primary, mirror, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase).Equals(0))
        {
            yield return (_directClient, mirror, "HTTPS-зеркало");
        }
    }

    /// <summary>
    /// Resumes from the current length of the part file by sending a Range header. It appends only
    /// when the server answers 206 with a matching start offset, and otherwise rewrites the file
    /// from the start.
    /// </summary>
    private static async Task DownloadAttemptAsync(
        HttpClient client,
        Uri uri,
        string partPath,
        long expectedSize,
        IProgress<LaunchProgress>? progress,
        CancellationToken cancellationToken)
    {
        var offset = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
        // A part file longer than the expected size cannot be a prefix of the archive, so it is
        // discarded and the download restarts.
        if (offset > expectedSize)
        {
            TryDelete(partPath);
            offset = 0L;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (offset > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A 416 reply while the part file already has the full size means nothing is left to
        // fetch; the caller's hash check follows. A 416 at any other offset falls through to the
        // failure branch.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && offset == expectedSize) { /* complete */ }
        else
        {
            if (!response.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)response.StatusCode}");
            // A 200 reply carries the whole body, so the offset resets and FileMode.Create
            // truncates the old part instead of appending to it.
            var append = offset > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            // The Content-Range start must equal the local length, or appended bytes would land at
            // the wrong position.
            if (append && response.Content.Headers.ContentRange?.From != offset) throw new HttpRequestException("Server returned an invalid Content-Range.");
            if (!append) offset = 0;
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var output = new FileStream(partPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var buffer = new byte[131072];
            var downloaded = 0L;
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken);
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                downloaded += read;
                var currentSize = offset + downloaded;
                var elapsed = stopwatch.Elapsed;
                // The speed counts only bytes fetched in this attempt, with a 0.1 s floor so the
                // first chunk does not give an enormous figure. Example: 5 MB in 2 s is 2.5 MB/s,
                // and 100 MB remaining gives an ETA of 40 s.
                var seconds = Math.Max(elapsed.TotalSeconds, 0.1);
                var bytesPerSecond = downloaded / seconds;
                var remainingBytes = Math.Max(0L, expectedSize - currentSize);
                TimeSpan? eta = bytesPerSecond > 1
                    ? TimeSpan.FromSeconds(remainingBytes / bytesPerSecond)
                    : null;
                // Integer percentage of the whole archive, including resumed bytes: 150 MB of 600
                // MB gives 25, capped at 100.
                var percentage = expectedSize > 0L ? (int)Math.Min(100L, currentSize * 100L / expectedSize) : 0;
                Report(progress, "Обновление сборки",
                    $"{FormatBytes(currentSize)} / {FormatBytes(expectedSize)} · {FormatBytes((long)bytesPerSecond)}/с" +
                    (eta is null ? string.Empty : $" · осталось {FormatEta(eta.Value)}"),
                    false, percentage, bytesPerSecond, eta);
            }
            await output.FlushAsync(cancellationToken);
            // A wrong final size throws IOException, which the caller treats as a transfer
            // failure. The part file is kept, and the next attempt discards it if it is oversized.
            if (new FileInfo(partPath).Length != expectedSize) throw new IOException("Downloaded size differs from manifest.");
        }
    }

    /// <summary>
    /// Checks the size first, then compares the SHA-256 hex case-insensitively. Both failures use
    /// HashMismatchCode, so the caller deletes the part file and tries the next route.
    /// </summary>
    private static async Task VerifyArchiveAsync(string path, ModpackLaunchConfig manifest, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != manifest.Size)
        {
            throw new MinecraftException(HashMismatchCode, "hash", "Размер архива не совпадает с манифестом; загрузка будет повторена.");
        }
        await using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        if (!actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new MinecraftException(HashMismatchCode, "hash", "SHA-256 архива не совпадает с манифестом; повреждённый файл удалён.");
        }
    }

    /// <summary>
    /// Creates staging and backup folders with a fresh GUID suffix, extracts into staging, copies
    /// user files in, writes the new state and swaps. Both folders are removed afterwards. Archive
    /// problems surface as ExtractionFailedCode; other unexpected errors surface as
    /// AtomicSwapFailedCode.
    /// </summary>
    private static async Task InstallArchiveAsync(
        string gameDirectory,
        string archivePath,
        ModpackLaunchConfig manifest,
        ModpackInstallState? previousState,
        IProgress<LaunchProgress>? progress,
        CancellationToken cancellationToken)
    {
        var metadata = GetMetadataDirectory(gameDirectory);
        Directory.CreateDirectory(metadata);
        var operationId = Guid.NewGuid().ToString("N");
        var staging = Path.Combine(metadata, "staging-" + operationId);
        var backup = Path.Combine(metadata, "backup-" + operationId);
        Directory.CreateDirectory(staging);
        Directory.CreateDirectory(backup);

        try
        {
            Report(progress, "Установка сборки", "Проверка и распаковка во временную папку...", true);
            var archiveFiles = await ExtractManagedRootsAsync(archivePath, staging, cancellationToken);
            // Files in neither the previous install list nor the new archive are treated as
            // user-added and copied into staging so they survive the swap. Files the old install
            // owned that the new archive lacks are dropped.
            var previousFiles = new HashSet<string>(previousState?.ManagedFiles ?? [], StringComparer.OrdinalIgnoreCase);
            foreach (var root in ManagedRoots)
            {
                var oldRoot = Path.Combine(gameDirectory, root);
                if (!Directory.Exists(oldRoot)) continue;
                foreach (var oldFile in EnumerateUserFiles(oldRoot))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var attributes = File.GetAttributes(oldFile);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                    // Forward-slash path relative to the game directory, e.g. "mods/extra.jar",
                    // matching the format of the archive and state lists; compared
                    // case-insensitively.
                    var relative = Path.GetRelativePath(gameDirectory, oldFile).Replace('\\', '/');
                    if (previousFiles.Contains(relative) || archiveFiles.Contains(relative)) continue;
                    var target = Path.Combine(staging, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Cannot collide with extracted files, because paths present in the archive
                    // were skipped above.
                    File.Copy(oldFile, target, overwrite: false);
                }
            }
            // Stores the hash in lowercase and the file list sorted, so the state file is
            // deterministic for the same archive.
            var state = new ModpackInstallState
            {
                Version = manifest.Version,
                Size = manifest.Size,
                Sha256 = manifest.Sha256.ToLowerInvariant(),
                VerifiedAt = DateTimeOffset.UtcNow,
                ManagedFiles = archiveFiles.Order(StringComparer.OrdinalIgnoreCase).ToList()
            };
            // Written inside staging and moved to its real path only after every folder has been
            // swapped, so the state never claims an install that did not finish.
            var stagedStatePath = Path.Combine(staging, "install-state.json");
            await File.WriteAllTextAsync(stagedStatePath, JsonSerializer.Serialize(state, JsonOptions), cancellationToken);

            Report(progress, "Установка сборки", "Атомарная замена файлов сборки...", true);
            AtomicReplaceManagedRoots(gameDirectory, staging, backup, stagedStatePath);
            WriteDiagnostic(gameDirectory, "info", "MODPACK_INSTALLED", "atomic-swap", state.Version, 0);
            Report(progress, "Сборка", $"Сборка {state.Version} установлена и проверена", false, 100);
        }
        catch (OperationCanceledException) { throw; }
        catch (MinecraftException) { throw; }
        catch (InvalidDataException ex)
        {
            // Only InvalidDataException, thrown for unsafe or invalid archive contents, maps to
            // the extraction code; cancellation and existing MinecraftExceptions pass through
            // unchanged.
            WriteDiagnostic(gameDirectory, "error", ExtractionFailedCode, "extraction", manifest.Version, 0);
            throw new MinecraftException(ExtractionFailedCode, "extraction", ex.Message);
        }
        catch (Exception)
        {
            WriteDiagnostic(gameDirectory, "error", AtomicSwapFailedCode, "atomic-swap", manifest.Version, 0);
            throw new MinecraftException(AtomicSwapFailedCode, "atomic-swap", "Не удалось безопасно заменить файлы сборки. Старая версия восстановлена.");
        }
        finally
        {
            TryDeleteDirectory(staging);
            TryDeleteDirectory(backup);
        }
    }

    /// <summary>
    /// Recursively yields files and skips reparse points such as symbolic links and junctions, both
    /// as files and as directories, so linked content is never followed or copied.
    /// </summary>
    private static IEnumerable<string> EnumerateUserFiles(string directory)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
            if ((attributes & FileAttributes.Directory) != 0)
            {
                foreach (var file in EnumerateUserFiles(entry)) yield return file;
            }
            else
            {
                yield return entry;
            }
        }
    }

    private static async Task<HashSet<string>> ExtractManagedRootsAsync(string archivePath, string staging, CancellationToken cancellationToken)
    {
        foreach (var root in ManagedRoots)
        {
            Directory.CreateDirectory(Path.Combine(staging, root));
        }
        var managedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var modJarCount = 0;
        long expandedBytes = 0;
        using var archive = ZipFile.OpenRead(archivePath);
        if (archive.Entries.Count > 100_000)
        {
            throw new InvalidDataException("Архив сборки содержит слишком много файлов.");
        }
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normalized = NormalizeEntry(entry.FullName);
            if (normalized is null) continue;
            var root = normalized.Split('/')[0];
            // Skips entries outside the managed folders and directory entries, whose Name is
            // empty.
            if (!ManagedRoots.Contains(root, StringComparer.OrdinalIgnoreCase) || string.IsNullOrEmpty(entry.Name)) continue;
            // Sums the declared uncompressed sizes of extracted entries only, before anything is
            // written.
            expandedBytes += entry.Length;
            if (expandedBytes > 20L * 1024 * 1024 * 1024)
            {
                throw new InvalidDataException("Распакованный архив сборки превышает безопасный лимит.");
            }
            // Compared case-insensitively, so "mods/A.jar" and "mods/a.jar" count as duplicates.
            if (!managedFiles.Add(normalized))
            {
                throw new InvalidDataException("Архив содержит дубликат файла: " + normalized);
            }
            if (normalized.StartsWith("mods/", StringComparison.OrdinalIgnoreCase) && normalized.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            {
                modJarCount++;
            }
            // The resolved path must stay under the staging folder; the trailing separator stops a
            // sibling such as "staging-x2" from passing the prefix test.
            var target = Path.GetFullPath(Path.Combine(staging, normalized.Replace('/', Path.DirectorySeparatorChar)));
            var safeRoot = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
            if (!target.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Архив содержит небезопасный путь.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var source = entry.Open();
            // CreateNew refuses to overwrite an existing file.
            await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await source.CopyToAsync(output, cancellationToken);
        }
        if (modJarCount == 0)
        {
            throw new InvalidDataException("В архиве сборки отсутствуют JAR-файлы в папке mods.");
        }
        return managedFiles;
    }

    /// <summary>
    /// For each folder in order, moves the live folder into backup, then the staged one into place.
    /// The inner catch restores the current folder if the second move fails. The outer catch undoes
    /// completed folders in reverse order. The state file moves last, so its failure also rolls
    /// back every folder.
    /// </summary>
    private static void AtomicReplaceManagedRoots(string gameDirectory, string staging, string backup, string stagedStatePath)
    {
        var movedRoots = new List<string>();
        try
        {
            foreach (var root in ManagedRoots)
            {
                var oldRoot = Path.Combine(gameDirectory, root);
                var newRoot = Path.Combine(staging, root);
                var backupRoot = Path.Combine(backup, root);
                var hadOldRoot = Directory.Exists(oldRoot);
                if (hadOldRoot)
                {
                    Directory.Move(oldRoot, backupRoot);
                }
                try
                {
                    Directory.Move(newRoot, oldRoot);
                }
                catch
                {
                    // Restores only when the live path is still empty, so a partly moved staged
                    // folder is not overwritten.
                    if (hadOldRoot && Directory.Exists(backupRoot) && !Directory.Exists(oldRoot))
                    {
                        Directory.Move(backupRoot, oldRoot);
                    }
                    throw;
                }
                movedRoots.Add(root);
            }
            var statePath = GetStatePath(gameDirectory);
            File.Move(stagedStatePath, statePath, overwrite: true);
        }
        catch
        {
            // Deletes each newly placed folder, then moves its backup back. A folder that had no
            // original ends up absent.
            foreach (var root in movedRoots.AsEnumerable().Reverse())
            {
                var oldRoot = Path.Combine(gameDirectory, root);
                var backupRoot = Path.Combine(backup, root);
                TryDeleteDirectory(oldRoot);
                if (Directory.Exists(backupRoot))
                {
                    Directory.Move(backupRoot, oldRoot);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Converts backslashes, trims leading slashes, strips a "minecraft/" prefix, removes empty
    /// segments and rejects "." or ".." segments. Example: "\minecraft\mods//x.jar" becomes
    /// "mods/x.jar"; "minecraft/" alone returns null and is skipped.
    /// </summary>
    private static string? NormalizeEntry(string entryName)
    {
        var normalized = entryName.Replace('\\', '/').TrimStart('/');
        if (normalized.StartsWith("minecraft/", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized["minecraft/".Length..];
        }
        if (string.IsNullOrWhiteSpace(normalized)) return null;
        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(part => part is "." or ".."))
        {
            throw new InvalidDataException("Архив содержит небезопасный путь.");
        }
        return string.Join('/', parts);
    }

    /// <summary>
    /// Requires a non-blank version, a positive size, exactly 64 hex characters of hash and an
    /// absolute archive URL; the mirror is not checked here.
    /// </summary>
    private static bool IsCompleteManifest(ModpackLaunchConfig manifest)
    {
        return !string.IsNullOrWhiteSpace(manifest.Version)
            && manifest.Size > 0
            && manifest.Sha256 is { Length: 64 } sha
            && sha.All(Uri.IsHexDigit)
            && Uri.TryCreate(manifest.ModsArchiveUrl, UriKind.Absolute, out _);
    }

    private static void ValidateManifest(ModpackLaunchConfig manifest, string gameDirectory)
    {
        if (!IsCompleteManifest(manifest))
        {
            throw Error(gameDirectory, "MODPACK_MANIFEST_INVALID", "manifest", "Сервер вернул неполный или некорректный манифест сборки.");
        }
        // A blank mirror is allowed and simply adds no download route.
        if (!string.IsNullOrWhiteSpace(manifest.MirrorUrl)
            && (!Uri.TryCreate(manifest.MirrorUrl, UriKind.Absolute, out var mirror) || mirror.Scheme != Uri.UriSchemeHttps))
        {
            throw Error(gameDirectory, "MODPACK_MANIFEST_INVALID", "manifest", "HTTPS-зеркало в манифесте сборки некорректно.");
        }
    }

    /// <summary>
    /// The version is compared case-sensitively; the hash is compared case-insensitively because
    /// the state stores it in lowercase.
    /// </summary>
    private static bool ManifestMatches(ModpackLaunchConfig manifest, ModpackInstallState state)
    {
        return string.Equals(manifest.Version, state.Version, StringComparison.Ordinal)
            && manifest.Size == state.Size
            && string.Equals(manifest.Sha256, state.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsInstalledStateUsable(string gameDirectory, ModpackInstallState state)
    {
        if (string.IsNullOrWhiteSpace(state.Version)
            || state.Size <= 0
            || state.Sha256.Length != 64
            || !state.ManagedFiles.Any(path => path.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)
                && path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        try
        {
            var gameRoot = Path.GetFullPath(gameDirectory) + Path.DirectorySeparatorChar;
            return state.ManagedFiles.All(relative =>
            {
                var full = Path.GetFullPath(Path.Combine(gameDirectory, relative.Replace('/', Path.DirectorySeparatorChar)));
                return full.StartsWith(gameRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(full);
            });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be read or parsed, which the caller treats
    /// as no install.
    /// </summary>
    private static async Task<ModpackInstallState?> ReadStateAsync(string gameDirectory, CancellationToken cancellationToken)
    {
        var path = GetStatePath(gameDirectory);
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<ModpackInstallState>(stream, JsonOptions, cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Logs the error with no version, then returns the exception for the caller to throw.
    /// </summary>
    private static MinecraftException Error(string gameDirectory, string code, string stage, string message)
    {
        WriteDiagnostic(gameDirectory, "error", code, stage, null, 0);
        return new MinecraftException(code, stage, message);
    }

    /// <summary>
    /// Appends one JSON object per line with UTC time, level, code, stage, version and attempt;
    /// attempt 0 marks events not tied to a download route.
    /// </summary>
    private static void WriteDiagnostic(string gameDirectory, string level, string code, string stage, string? version, int attempt)
    {
        try
        {
            var path = GetDiagnosticsPath(gameDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var line = JsonSerializer.Serialize(new { time = DateTimeOffset.UtcNow, level, code, stage, version, attempt });
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch
        {
            // Диагностика не должна мешать запуску клиента.
        }
    }

    /// <summary>
    /// Downloads, staging, backup and the state file all live under the game directory, so every
    /// Directory.Move stays on one volume.
    /// </summary>
    private static string GetMetadataDirectory(string gameDirectory) => Path.Combine(gameDirectory, ".obvotia");
    private static string GetStatePath(string gameDirectory) => Path.Combine(GetMetadataDirectory(gameDirectory), "modpack-install-state.json");
    /// <summary>
    /// The diagnostics log sits in the logs folder rather than the metadata folder.
    /// </summary>
    private static string GetDiagnosticsPath(string gameDirectory) => Path.Combine(gameDirectory, "logs", "obvotia-diagnostics.jsonl");

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Does nothing when no progress sink is given; a percentage is passed only for determinate
    /// steps.
    /// </summary>
    private static void Report(IProgress<LaunchProgress>? progress, string headline, string description, bool isIndeterminate, int? percentage = null, double? bytesPerSecond = null, TimeSpan? eta = null)
    {
        progress?.Report(new LaunchProgress
        {
            Headline = headline,
            Description = description,
            IsIndeterminate = isIndeterminate,
            Percentage = percentage,
            BytesPerSecond = bytesPerSecond,
            Eta = eta
        });
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or reaches GB, so larger sizes still show in
    /// GB. Example: 1536 gives "1.5 KB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return $"{value:0.##} {suffixes[index]}";
    }

    /// <summary>
    /// Example: 3725 s gives "1:02:05" and 75 s gives "1:15".
    /// </summary>
    private static string FormatEta(TimeSpan eta)
    {
        if (eta.TotalHours >= 1)
        {
            return eta.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture);
        }
        return eta.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }
}
