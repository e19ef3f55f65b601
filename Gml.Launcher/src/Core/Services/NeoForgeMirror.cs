/*
 * Prepares a NeoForge game installation for launch. It downloads the vanilla client JAR and
 * verifies it against its version manifest, builds mirror URLs for loader packages and Maven
 * artifacts, and extracts a downloaded package only into the versions and libraries folders under
 * the game directory. Before launch, RepairVersionJson points the NeoForge version JSON's jar at
 * the vanilla version, and IsCompleteInstallation checks the generated client JARs and the listed
 * library artifacts. PrepareNeoForgeClasspath then rewrites the launch arguments so the ignore
 * list names the universal and vanilla JARs and the remapped and patched client JARs leave the
 * classpath. All paths are built from the game directory, the Minecraft and loader versions, and
 * the NeoForm version read from the version JSON.
 */
using System.IO.Compression;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text.Json;

namespace Gml.Launcher.Core.Services;

public static class NeoForgeMirror
{
    /// <summary>
    /// Read from the current configuration on each access, with trailing slashes removed so callers
    /// can append paths that begin with a slash.
    /// </summary>
    public static string SiteOrigin => LauncherConfiguration.Current.NeoForgeMirrorUrl.TrimEnd('/');
    /// <summary>
    /// Upper bound on the summed uncompressed size of package entries in ExtractPackage, 2 GiB
    /// (2,147,483,648 bytes).
    /// </summary>
    public const long MaxPackageBytes = 2_147_483_648;
    /// <summary>
    /// Upper bound on the number of archive entries, directory entries included, checked before any
    /// file is written.
    /// </summary>
    public const int MaxEntries = 20_000;
    /// <summary>
    /// 300 MiB ceiling for the client size declared in the version manifest.
    /// </summary>
    private const long MaxMinecraftClientBytes = 314_572_800;

    /// <summary>
    /// Reads the client download block from versions/&lt;version&gt;/&lt;version&gt;.json and
    /// returns early when the existing JAR already has the declared size and SHA-1. Otherwise it
    /// streams the download into a uniquely named temporary file and moves it over the JAR only
    /// after both size and hash match. The version must pass IsSafeVersion first because it becomes
    /// a directory and file name.
    /// </summary>
    public static async Task EnsureVanillaClientJarAsync(string gameDirectory, string minecraftVersion, HttpClient httpClient, CancellationToken cancellationToken)
    {
        if (!IsSafeVersion(minecraftVersion)) throw new InvalidDataException("Некорректная версия Minecraft.");
        var versionDirectory = Path.Combine(gameDirectory, "versions", minecraftVersion);
        var versionJsonPath = Path.Combine(versionDirectory, minecraftVersion + ".json");
        var json = JsonNode.Parse(await File.ReadAllTextAsync(versionJsonPath, cancellationToken))?.AsObject()
            ?? throw new InvalidDataException("Некорректный JSON версии Minecraft.");
        var download = json["downloads"]?["client"]?.AsObject()
            ?? throw new InvalidDataException("В JSON Minecraft отсутствуют данные клиентского JAR.");
        var url = download["url"]?.GetValue<string>();
        var expectedSha1 = download["sha1"]?.GetValue<string>();
        // A missing size becomes 0, which the check below rejects because the size must exceed
        // 1,000,000 bytes.
        var expectedSize = download["size"]?.GetValue<long>() ?? 0L;
        // Only HTTPS URLs on two fixed hosts are accepted. The hash must be 40 hex digits, the
        // length of a SHA-1 hex string, and the size must be above 1,000,000 and at most
        // MaxMinecraftClientBytes.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var source) || source.Scheme != Uri.UriSchemeHttps
            || source.Host is not "piston-data.mojang.com" and not "launcher.mojang.com"
            || expectedSha1 is not { Length: 40 } || !expectedSha1.All(Uri.IsHexDigit)
            || expectedSize <= 1_000_000 || expectedSize > MaxMinecraftClientBytes)
            throw new InvalidDataException("Некорректные данные загрузки Minecraft-клиента.");

        Directory.CreateDirectory(versionDirectory);
        var jarPath = Path.Combine(versionDirectory, minecraftVersion + ".jar");
        // Size is compared first, so a file of the wrong length is never hashed.
        if (File.Exists(jarPath) && new FileInfo(jarPath).Length == expectedSize && Sha1Matches(jarPath, expectedSha1)) return;

        // The GUID suffix keeps concurrent downloads from sharing a temp file, and CreateNew below
        // fails rather than overwrite one that already exists.
        var temporary = jarPath + ".client-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // ResponseHeadersRead lets the Content-Length check run before the body is read.
            using var response = await httpClient.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Responses without Content-Length skip this check; the size is still verified after
            // the copy.
            if (response.Content.Headers.ContentLength is { } length && length != expectedSize)
                throw new InvalidDataException("Размер загруженного Minecraft-клиента не совпадает с манифестом.");
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await input.CopyToAsync(output, cancellationToken);
            if (new FileInfo(temporary).Length != expectedSize || !Sha1Matches(temporary, expectedSha1))
                throw new InvalidDataException("Контрольная сумма Minecraft-клиента не совпадает с манифестом.");
            // Replaces any existing JAR only after verification, so a failed download leaves the
            // old file in place.
            File.Move(temporary, jarPath, true);
        }
        finally
        {
            // Deletes a partial or rejected temp file on any failure; after a successful move the
            // temp path no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Hashes the whole file and compares hex digests ignoring case, because ToHexString emits
    /// uppercase while manifest hashes may be lowercase.
    /// </summary>
    private static bool Sha1Matches(string path, string expected)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA1.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: loader 21.1.77 gives {origin}/download/neoforge/21.1.77.zip; an unsafe version
    /// throws instead of going into the URL.
    /// </summary>
    public static string PackageUrl(string loaderVersion)
    {
        if (!IsSafeVersion(loaderVersion)) throw new ArgumentException("Некорректная версия NeoForge.", nameof(loaderVersion));
        return $"{SiteOrigin}/download/neoforge/{loaderVersion}.zip";
    }

    /// <summary>
    /// Allows only digits, '-', '+' and '.', up to 32 characters, so the value holds no slashes,
    /// letters or spaces. Example: 21.1.77 passes, 1.21-beta fails on its letters.
    /// </summary>
    public static bool IsSafeVersion(string loaderVersion) => !string.IsNullOrWhiteSpace(loaderVersion) && loaderVersion.Length <= 32
        && loaderVersion.All(character => char.IsDigit(character) || character is '-' or '+' or '.');

    /// <summary>
    /// Maps a URL on the NeoForge Maven host to the same path and query under the mirror's /maven
    /// prefix. Any other host, an empty path or a path containing '..' yields null.
    /// </summary>
    public static Uri? RewriteMaven(Uri source)
    {
        if (!source.Host.Equals("maven.neoforged.net", StringComparison.OrdinalIgnoreCase)) return null;
        var path = source.PathAndQuery;
        if (string.IsNullOrEmpty(path) || path.Contains("..", StringComparison.Ordinal)) return null;
        return new Uri(SiteOrigin + "/maven" + path);
    }

    public static string ExpectedVersionName(string loaderVersion) => $"neoforge-{loaderVersion}";

    /// <summary>
    /// Requires the JSON's id to equal the version name and inheritsFrom to equal the Minecraft
    /// version. It then sets jar to the Minecraft version if it differs, writing a temporary file
    /// and moving it over the original. The name check rejects invalid file-name characters and
    /// '..' because the name is used as both a directory and a file name.
    /// </summary>
    public static void RepairVersionJson(string gameDirectory, string versionName, string minecraftVersion)
    {
        if (!IsSafeVersion(minecraftVersion) || string.IsNullOrWhiteSpace(versionName)
            || versionName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || versionName.Contains("..", StringComparison.Ordinal))
            throw new InvalidDataException("Некорректные данные версии NeoForge.");
        var path = Path.Combine(gameDirectory, "versions", versionName, versionName + ".json");
        var json = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? throw new InvalidDataException("Некорректный JSON версии NeoForge.");
        var id = json["id"]?.GetValue<string>();
        var inheritsFrom = json["inheritsFrom"]?.GetValue<string>();
        if (!string.Equals(id, versionName, StringComparison.Ordinal) || !string.Equals(inheritsFrom, minecraftVersion, StringComparison.Ordinal))
            throw new InvalidDataException("JSON NeoForge ссылается на неправильную версию Minecraft.");
        // Already correct, so the file is left untouched.
        if (string.Equals(json["jar"]?.GetValue<string>(), minecraftVersion, StringComparison.Ordinal)) return;
        json["jar"] = minecraftVersion;
        var temporary = path + ".obvotia.tmp";
        File.WriteAllText(temporary, json.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Updates the ignore list first, then requires valid patched, remapped and extra client JARs,
    /// and finally removes the remapped and patched JARs from the classpath while keeping the
    /// vanilla JAR. ArgumentList is searched first for -cp, -classpath or --class-path followed by
    /// a value. The raw Arguments string is used only when no such value contains the vanilla JAR,
    /// and the method throws when neither place has it.
    /// </summary>
    public static void PrepareNeoForgeClasspath(System.Diagnostics.ProcessStartInfo startInfo, string gameDirectory, string minecraftVersion, string loaderVersion)
    {
        EnsureNeoForgeIgnoreList(startInfo, minecraftVersion, loaderVersion);
        var vanillaJar = Path.GetFullPath(Path.Combine(gameDirectory, "versions", minecraftVersion, minecraftVersion + ".jar"));
        var patchedClientJar = Path.GetFullPath(Path.Combine(gameDirectory, "libraries", "net", "neoforged", "neoforge", loaderVersion,
            "neoforge-" + loaderVersion + "-client.jar"));
        if (!File.Exists(patchedClientJar) || !ContainsMinecraftClientClasses(patchedClientJar))
            throw new InvalidOperationException("Пропатченный Minecraft-клиент NeoForge отсутствует или повреждён. Выполните восстановление сборки.");
        var remappedClientJar = ResolveRemappedClientJar(gameDirectory, minecraftVersion, loaderVersion);
        // Called only for its validation: it throws when the extra-resources JAR is missing or
        // incomplete.
        ResolveExtraClientJar(gameDirectory, minecraftVersion, loaderVersion);
        // The index + 1 bound ensures each matched option has a following value to read.
        for (var index = 0; index + 1 < startInfo.ArgumentList.Count; index++)
        {
            if (startInfo.ArgumentList[index] is not ("-cp" or "-classpath" or "--class-path")) continue;
            // Entries are compared as full paths ignoring case, so relative and absolute spellings
            // of the same JAR both match.
            var entries = startInfo.ArgumentList[index + 1].Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Where(entry =>
                {
                    var fullPath = Path.GetFullPath(entry);
                    return !fullPath.Equals(remappedClientJar, StringComparison.OrdinalIgnoreCase)
                        && !fullPath.Equals(patchedClientJar, StringComparison.OrdinalIgnoreCase);
                }).ToArray();
            // Only a classpath that still holds the vanilla JAR is rewritten; otherwise the search
            // moves on to later options.
            if (entries.Any(entry => Path.GetFullPath(entry).Equals(vanillaJar, StringComparison.OrdinalIgnoreCase)))
            {
                startInfo.ArgumentList[index + 1] = string.Join(Path.PathSeparator, entries);
                return;
            }
        }
        // Fallback for a single argument string, using text replacement with the separator
        // attached on one side.
        if (!string.IsNullOrWhiteSpace(startInfo.Arguments) && startInfo.Arguments.Contains(vanillaJar, StringComparison.OrdinalIgnoreCase))
        {
            var updated = RemoveClasspathEntry(startInfo.Arguments, remappedClientJar);
            updated = RemoveClasspathEntry(updated, patchedClientJar);
            startInfo.Arguments = updated;
            return;
        }
        throw new InvalidOperationException("Vanilla Minecraft JAR отсутствует в classpath до подготовки запуска NeoForge.");
    }

    /// <summary>
    /// Removes the entry with a trailing separator, then the entry with a leading separator.
    /// Example with ';': 'a;X;b' becomes 'a;b' on the first pass. An entry that makes up the whole
    /// classpath, with no separator next to it, stays.
    /// </summary>
    private static string RemoveClasspathEntry(string arguments, string entry)
    {
        arguments = arguments.Replace(entry + Path.PathSeparator, string.Empty, StringComparison.OrdinalIgnoreCase);
        return arguments.Replace(Path.PathSeparator + entry, string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the NeoForm version from neoforge-&lt;loader&gt;.json and returns the full path of the
    /// srg client JAR, throwing when that JAR is missing or lacks the marker classes.
    /// </summary>
    private static string ResolveRemappedClientJar(string gameDirectory, string minecraftVersion, string loaderVersion)
    {
        var versionId = ExpectedVersionName(loaderVersion);
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(gameDirectory, "versions", versionId, versionId + ".json")));
        var neoFormVersion = ResolveNeoFormVersion(document.RootElement);
        var path = RemappedClientJarPath(gameDirectory, minecraftVersion, neoFormVersion);
        if (!File.Exists(path) || !ContainsCompleteMinecraftClasses(path))
            throw new InvalidDataException("Remapped Minecraft-клиент NeoForge отсутствует или повреждён. Выполните восстановление сборки.");
        return path;
    }

    private static string ResolveExtraClientJar(string gameDirectory, string minecraftVersion, string loaderVersion)
    {
        var versionId = ExpectedVersionName(loaderVersion);
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(gameDirectory, "versions", versionId, versionId + ".json")));
        var neoFormVersion = ResolveNeoFormVersion(document.RootElement);
        var path = ClientArtifactJarPath(gameDirectory, minecraftVersion, neoFormVersion, "extra");
        if (!File.Exists(path) || !ContainsMinecraftExtraResources(path))
            throw new InvalidDataException("Дополнительные ресурсы Minecraft-клиента NeoForge отсутствуют или повреждены. Выполните восстановление сборки.");
        return path;
    }

    /// <summary>
    /// Looks for the string '--fml.neoFormVersion' in arguments.game and takes the next element as
    /// its value. Only the first occurrence counts, and a flag in the last position has no value
    /// and is ignored.
    /// </summary>
    private static string ResolveNeoFormVersion(JsonElement versionRoot)
    {
        if (!versionRoot.TryGetProperty("arguments", out var arguments) || !arguments.TryGetProperty("game", out var game)
            || game.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("В конфигурации NeoForge отсутствует версия NeoForm.");
        string? neoFormVersion = null;
        var values = game.EnumerateArray().ToArray();
        for (var index = 0; index + 1 < values.Length; index++)
        {
            if (values[index].ValueKind != JsonValueKind.String || values[index].GetString() != "--fml.neoFormVersion"
                || values[index + 1].ValueKind != JsonValueKind.String) continue;
            neoFormVersion = values[index + 1].GetString();
            break;
        }
        // A missing flag leaves neoFormVersion null, which IsSafeVersion rejects, so the non-null
        // assertion after it cannot hand back null.
        if (!IsSafeVersion(neoFormVersion!))
            throw new InvalidDataException("В конфигурации NeoForge указана некорректная версия NeoForm.");
        return neoFormVersion!;
    }

    private static string RemappedClientJarPath(string gameDirectory, string minecraftVersion, string neoFormVersion) =>
        ClientArtifactJarPath(gameDirectory, minecraftVersion, neoFormVersion, "srg");

    /// <summary>
    /// Example: Minecraft 1.21.1, NeoForm 5.0 and classifier srg give
    /// libraries/net/minecraft/client/1.21.1-5.0/client-1.21.1-5.0-srg.jar under the game
    /// directory, as a full path.
    /// </summary>
    private static string ClientArtifactJarPath(
        string gameDirectory,
        string minecraftVersion,
        string neoFormVersion,
        string classifier) =>
        Path.GetFullPath(Path.Combine(gameDirectory, "libraries", "net", "minecraft", "client", minecraftVersion + "-" + neoFormVersion,
            $"client-{minecraftVersion}-{neoFormVersion}-{classifier}.jar"));

    /// <summary>
    /// Counts the JAR as complete when all three marker class entries exist. A corrupt archive
    /// (InvalidDataException) returns false, while other I/O errors propagate.
    /// </summary>
    private static bool ContainsCompleteMinecraftClasses(string jarPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(jarPath);
            return archive.GetEntry("net/minecraft/client/gui/screens/LoadingOverlay.class") is not null
                && archive.GetEntry("net/minecraft/client/gui/screens/Overlay.class") is not null
                && archive.GetEntry("net/minecraft/server/MinecraftServer.class") is not null;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same pattern as the class check, using three resource entries expected in the extra JAR.
    /// </summary>
    private static bool ContainsMinecraftExtraResources(string jarPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(jarPath);
            return archive.GetEntry("pack.png") is not null
                && archive.GetEntry("assets/minecraft/texts/splashes.txt") is not null
                && archive.GetEntry("assets/minecraft/atlases/blocks.json") is not null;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Ensures -DignoreList contains neoforge-&lt;loader&gt;-universal.jar and &lt;mc&gt;.jar. In
    /// ArgumentList the first matching option is rewritten in place: a bare 'neoforge-' entry is
    /// dropped and missing names are added without duplicates. With no such option, a new option is
    /// inserted first. Only an empty ArgumentList falls through to editing the Arguments string in
    /// the same way.
    /// </summary>
    private static void EnsureNeoForgeIgnoreList(System.Diagnostics.ProcessStartInfo startInfo, string minecraftVersion, string loaderVersion)
    {
        var expectedUniversal = "neoforge-" + loaderVersion + "-universal.jar";
        var expectedVanilla = minecraftVersion + ".jar";
        for (var index = 0; index < startInfo.ArgumentList.Count; index++)
        {
            var option = startInfo.ArgumentList[index];
            if (!option.StartsWith("-DignoreList=", StringComparison.Ordinal)) continue;

            // Example: '-DignoreList=neoforge-, foo.jar' with loader 21.1.77 and Minecraft 1.21.1
            // becomes '-DignoreList=foo.jar,neoforge-21.1.77-universal.jar,1.21.1.jar'.
            var entries = option["-DignoreList=".Length..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(entry => !entry.Equals("neoforge-", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (!entries.Contains(expectedUniversal, StringComparer.OrdinalIgnoreCase)) entries.Add(expectedUniversal);
            if (!entries.Contains(expectedVanilla, StringComparer.OrdinalIgnoreCase)) entries.Add(expectedVanilla);
            startInfo.ArgumentList[index] = "-DignoreList=" + string.Join(',', entries);
            return;
        }

        // A non-empty ArgumentList takes precedence, so Arguments is not touched once ArgumentList
        // is in use.
        if (startInfo.ArgumentList.Count > 0)
        {
            startInfo.ArgumentList.Insert(0, "-DignoreList=" + expectedUniversal + "," + expectedVanilla);
            return;
        }

        var arguments = startInfo.Arguments ?? string.Empty;
        var optionIndex = arguments.IndexOf("-DignoreList=", StringComparison.Ordinal);
        if (optionIndex < 0)
        {
            startInfo.Arguments = $"{"-DignoreList="}{expectedUniversal},{expectedVanilla} {arguments}".TrimEnd();
            return;
        }
        var valueStart = optionIndex + "-DignoreList=".Length;
        // The value runs up to the next space or to the end of the string.
        var valueEnd = arguments.IndexOf(' ', valueStart);
        if (valueEnd < 0) valueEnd = arguments.Length;
        var rawEntries = arguments[valueStart..valueEnd].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var updatedEntries = rawEntries.Where(entry => !entry.Equals("neoforge-", StringComparison.OrdinalIgnoreCase)).ToList();
        if (!updatedEntries.Contains(expectedUniversal, StringComparer.OrdinalIgnoreCase)) updatedEntries.Add(expectedUniversal);
        if (!updatedEntries.Contains(expectedVanilla, StringComparer.OrdinalIgnoreCase)) updatedEntries.Add(expectedVanilla);
        startInfo.Arguments = arguments[..valueStart] + string.Join(',', updatedEntries) + arguments[valueEnd..];
    }

    /// <summary>
    /// A lighter check than ContainsCompleteMinecraftClasses: the patched JAR needs only two of the
    /// marker classes.
    /// </summary>
    private static bool ContainsMinecraftClientClasses(string jarPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(jarPath);
            return archive.GetEntry("net/minecraft/client/gui/screens/LoadingOverlay.class") is not null
                && archive.GetEntry("net/minecraft/server/MinecraftServer.class") is not null;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false instead of throwing for I/O, access, JSON and data errors. The jar field is
    /// repaired first, so a call can rewrite the version JSON even when it returns false. It then
    /// checks that the vanilla JAR exists and is at least 1,000,000 bytes, checks the srg, extra
    /// and patched client JARs, and checks each library artifact path and, where given, its size.
    /// </summary>
    public static bool IsCompleteInstallation(string gameDirectory, string versionName, string minecraftVersion)
    {
        try
        {
            RepairVersionJson(gameDirectory, versionName, minecraftVersion);
            var vanillaJar = Path.Combine(gameDirectory, "versions", minecraftVersion, minecraftVersion + ".jar");
            if (!File.Exists(vanillaJar) || new FileInfo(vanillaJar).Length < 1_000_000) return false;
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(gameDirectory, "versions", versionName, versionName + ".json")));
            var neoFormVersion = ResolveNeoFormVersion(document.RootElement);
            var remappedClientJar = RemappedClientJarPath(gameDirectory, minecraftVersion, neoFormVersion);
            if (!File.Exists(remappedClientJar) || !ContainsCompleteMinecraftClasses(remappedClientJar)) return false;
            var extraClientJar = ClientArtifactJarPath(gameDirectory, minecraftVersion, neoFormVersion, "extra");
            if (!File.Exists(extraClientJar) || !ContainsMinecraftExtraResources(extraClientJar)) return false;
            // The loader version is the text after the 'neoforge-' prefix, the inverse of
            // ExpectedVersionName.
            if (!versionName.StartsWith("neoforge-", StringComparison.Ordinal)) return false;
            var loaderVersion = versionName["neoforge-".Length..];
            var patchedJar = Path.Combine(gameDirectory, "libraries", "net", "neoforged", "neoforge", loaderVersion,
                versionName + "-client.jar");
            if (!File.Exists(patchedJar) || !ContainsMinecraftClientClasses(patchedJar)) return false;
            if (!document.RootElement.TryGetProperty("libraries", out var libraries) || libraries.ValueKind != JsonValueKind.Array) return false;
            foreach (var library in libraries.EnumerateArray())
            {
                // Libraries without downloads.artifact.path are skipped, not counted as missing.
                if (!library.TryGetProperty("downloads", out var downloads) || !downloads.TryGetProperty("artifact", out var artifact)
                    || !artifact.TryGetProperty("path", out var relativePath)) continue;
                var value = relativePath.GetString();
                // A blank path, or one containing '..', marks the installation incomplete.
                if (string.IsNullOrWhiteSpace(value) || value.Contains("..", StringComparison.Ordinal)) return false;
                var path = Path.Combine(gameDirectory, "libraries", value.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path)) return false;
                if (artifact.TryGetProperty("size", out var expectedSize) && expectedSize.TryGetInt64(out var size)
                    && new FileInfo(path).Length != size) return false;
            }
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Extracts each file entry of a package under the game directory and leaves the stream open
    /// for the caller. Directory entries are skipped, each path must pass IsAllowedEntry, the
    /// running total of declared sizes may not exceed MaxPackageBytes, and the resolved destination
    /// must stay inside the root. A violation throws partway through, so files from earlier entries
    /// remain on disk.
    /// </summary>
    public static void ExtractPackage(Stream zipStream, string gameDirectory)
    {
        var root = Path.GetFullPath(gameDirectory);
        Directory.CreateDirectory(root);
        // The trailing separator stops a sibling folder such as 'game2' from matching the prefix
        // 'game'.
        var rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);
        if (archive.Entries.Count > MaxEntries) throw new InvalidDataException("Архив NeoForge содержит слишком много файлов.");
        long unpackedSize = 0;
        foreach (var entry in archive.Entries)
        {
            // Backslashes become '/' before IsAllowedEntry runs, and leading slashes are stripped
            // so rooted names turn relative.
            var relative = entry.FullName.Replace('\\', '/').TrimStart('/');
            if (string.IsNullOrEmpty(relative) || relative.EndsWith('/')) continue;
            if (!IsAllowedEntry(relative)) throw new InvalidDataException("Архив NeoForge содержит неразрешённый путь: " + relative);
            // Sums the uncompressed size from the entry header before that entry is extracted.
            unpackedSize += entry.Length;
            if (unpackedSize > MaxPackageBytes) throw new InvalidDataException("Архив NeoForge превышает безопасный размер.");
            var destination = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // A second containment check on the resolved full path, independent of the segment
            // check.
            if (!destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Архив NeoForge содержит небезопасный путь.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, true);
        }
    }

    /// <summary>
    /// Accepts only paths under versions/ or libraries/ that contain no backslash and no empty, '.'
    /// or '..' segment. Example: 'libraries/a/b.jar' passes; 'libraries//b.jar' and 'config/x'
    /// fail.
    /// </summary>
    public static bool IsAllowedEntry(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.Split('/').Any(part => part is "" or "." or "..")) return false;
        return relative.StartsWith("versions/", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("libraries/", StringComparison.OrdinalIgnoreCase);
    }
}
