/*
 * Checks, just before launch, that every launch binary in the profile manifest is present and
 * unchanged, and that the profile's mods folder holds no unlisted jars. Each manifest entry is
 * resolved against the installation root, hashed with SHA-1 and compared with the manifest hash.
 * Each verified path goes into a set. A second pass then walks the mods tree and rejects any jar
 * not in that set unless the extra-mod allowance applies. Every failure throws IOException.
 */
using System.Security.Cryptography;
using Gml.Client.Models;
using Gml.Dto.Profile;

namespace Gml.Client.Helpers.Files;

internal static class LaunchFileIntegrity
{
    internal static void Verify(ProfileReadInfoDto profile, string installationDirectory)
    {
        // A backslash separator is taken to mean a case-insensitive file system, so the
        // verified-path set and the mods-folder comparison ignore case there.
        var comparer = Path.DirectorySeparatorChar == '\\'
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        var root = Path.GetFullPath(installationDirectory);
        var modsDirectory = Path.GetFullPath(Path.Combine(
            root,
            SystemIoProcedures.NormalizePath(profile.ReleativePath),
            "mods"));
        var expected = new HashSet<string>(comparer);
        using var hash = SHA1.Create();
        foreach (var file in profile.Files.Where(file => IsLaunchBinary(file.Name)))
        {
            var path = Path.GetFullPath(Path.Combine(root, SystemIoProcedures.NormalizePath(file.Directory)));
            var relativePath = Path.GetRelativePath(root, path);
            // A relative path that is rooted, equals "..", or starts with ".." plus a separator
            // would resolve outside the installation root, so the entry is refused before any file
            // is opened.
            if (Path.IsPathRooted(relativePath) || relativePath == ".."
                || relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new IOException("В манифесте указан недопустимый путь к файлу запуска.");
            }

            // A missing optional mod may exist with a ".disabled" suffix, and that file is hashed
            // instead. Because it no longer ends in .jar, the mods walk below ignores it.
            if (!File.Exists(path) && ApiProcedures.IsOptionalMod(path))
            {
                path += ".disabled";
            }

            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Файл запуска отсутствует или имеет недопустимый тип: " + file.Name + ".");
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // BitConverter yields dash-separated uppercase hex. Removing the dashes gives a digest
            // that is compared with the manifest hash ignoring letter case.
            var digest = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", string.Empty);
            if (!digest.Equals(file.Hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Файл запуска изменился: " + file.Name + ". Запустите проверку файлов снова.");
            }

            expected.Add(path);
        }

        if (!Directory.Exists(modsDirectory))
        {
            return;
        }

        // Depth-first walk with an explicit stack. A directory that is a reparse point, such as a
        // symbolic link or junction, aborts the check instead of being followed.
        var pending = new Stack<string>();
        pending.Push(modsDirectory);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Папка модов содержит недопустимую ссылку.");
            }

            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                pending.Push(child);
            }

            foreach (var file in Directory.EnumerateFiles(directory))
            {
                if (!file.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || expected.Contains(file))
                {
                    continue;
                }

                var managed = profile as ManagedProfileReadInfoDto;
                // An unlisted jar is tolerated only when four conditions all hold. The managed
                // profile must allow extra mods, and the jar must sit directly in the mods folder
                // rather than a subfolder. No strict rule may cover it, and it must not itself be
                // a link.
                if (managed?.AllowExtraMods == true
                    && comparer.Equals(directory, modsDirectory)
                    && !ProfileFilePolicy.IsStrict(profile, Path.GetRelativePath(root, file))
                    && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
                {
                    continue;
                }

                throw new IOException("Во время запуска обнаружен лишний мод: " + Path.GetFileName(file) + ".");
            }
        }
    }

    private static bool IsLaunchBinary(string name)
    {
        var extension = Path.GetExtension(name).ToLowerInvariant();
        // The extension is lower-cased first, so "Mod.JAR" matches. The java executables are
        // matched by exact name, ignoring case.
        return extension is ".jar" or ".dll" or ".so" or ".dylib"
            || name.Equals("java", StringComparison.OrdinalIgnoreCase)
            || name.Equals("java.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("javaw.exe", StringComparison.OrdinalIgnoreCase);
    }
}
