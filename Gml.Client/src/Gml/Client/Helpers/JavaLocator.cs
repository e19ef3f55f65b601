using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Sentry;

namespace Gml.Client.Helpers;

internal static class JavaLocator
{
    public static string? FindReplacement(string expectedPath)
    {
        // Cheapest check first: a console/windowed twin next to the expected file needs no version
        // or architecture test.
        var sibling = GetSibling(expectedPath);

        if (sibling != null && File.Exists(sibling))
            return sibling;

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return null;

        // Computed before the try block and used by the query's filter and ordering.
        var requiredMajor = GetRequiredMajor(expectedPath);

        try
        {
            // Homes without a readable release file, with a lower major version or with a foreign
            // architecture are dropped. An exact major match sorts first, then the smallest higher
            // one. Example: if 17 is required and homes report 21, 18 and 17, the sort keys are
            // (1,21), (1,18) and (0,17), so 17 wins. Without 17, 18 wins over 21.
            var bestChoice = (from home in GetCandidateHomes()
                              select (home, release: ReadRelease(home)))
                .Where(c => c.release is { Major: var major } && major >= requiredMajor && IsMatchingArchitecture(c.release.Value.OsArch))
                .Select(c => (c.home,
                              releaseMajor: c.release!.Value.Major,
                              executable: GetExecutable(c.home, expectedPath)))
                .Where(c => c.executable != null)
                .OrderBy(c => c.releaseMajor != requiredMajor ? 1 : 0).ThenBy(c => c.releaseMajor)
                .FirstOrDefault();

            // A default tuple has a null executable, so the breadcrumb is added only when a home
            // was actually chosen.
            if (bestChoice.executable != null)
            {
                SentrySdk.AddBreadcrumb(
                    $"Bundled Java missing at {expectedPath}, using {bestChoice.executable}");
            }

            return bestChoice.executable;
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
            return null;
        }
    }

    static string? GetSibling(string path)
    {
        var name = Path.GetFileName(path);
        var dir = Path.GetDirectoryName(path);

        if (dir == null)
            return null;

        // Only the two Windows launcher names map to each other. Any other file name gets no
        // sibling.
        return name.ToLowerInvariant() switch
        {
            "javaw.exe" => Path.Combine(dir, "java.exe"),
            "java.exe" => Path.Combine(dir, "javaw.exe"),
            _ => null
        };
    }

    static int GetRequiredMajor(string expectedPath)
    {
        // The order matters because "delta" is tested before the others. Example:
        // ".../java-runtime-gamma/bin/javaw.exe" gives 17, and a path naming no known runtime
        // falls back to 21.
        var normalized = expectedPath.ToLowerInvariant();

        if (normalized.Contains("java-runtime-delta"))
            return 21;

        if (normalized.Contains("java-runtime-gamma") || normalized.Contains("java-runtime-beta"))
            return 17;

        if (normalized.Contains("java-runtime-alpha"))
            return 16;

        if (normalized.Contains("jre-legacy"))
            return 8;

        return 21;
    }

    static string? GetExecutable(string home, string expectedPath)
    {
        var preferred = Path.GetFileName(expectedPath);
        // The expected file name is tried first, and a case-insensitive Distinct drops it from the
        // fixed pair. Example: "JAVAW.EXE" gives the order JAVAW.EXE, java.exe.
        var fileNames = new[] { preferred, "javaw.exe", "java.exe" }.Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var fileName in fileNames)
        {
            var path = Path.Combine(home, "bin", fileName);

            if (File.Exists(path))
                return path;
        }

        return null;
    }

    static bool IsMatchingArchitecture(string? arch)
    {
        // A release file without OS_ARCH is accepted rather than rejected.
        if (string.IsNullOrEmpty(arch))
            return true;

        arch = arch.ToLowerInvariant();

        // On any OS architecture other than these three, every candidate is accepted.
        return RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => arch is "amd64" or "x86_64" or "x64",
            Architecture.Arm64 => arch is "aarch64" or "arm64",
            Architecture.X86 => arch is "x86" or "i386" or "i586" or "i686",
            _ => true
        };
    }

    // Reads the Java runtime release file. Returns the major version and the architecture.
    static (int Major, string? OsArch)? ReadRelease(string home)
    {
        var releasePath = Path.Combine(home, "release");

        if (!File.Exists(releasePath))
            return null;

        string? version = null;
        string? osArch = null;

        // If a key repeats, the last line wins.
        foreach (var line in File.ReadLines(releasePath))
        {
            if (line.StartsWith("JAVA_VERSION=", StringComparison.Ordinal))
            {
                version = line.Substring("JAVA_VERSION=".Length).Trim('"', ' ');
            }
            else if (line.StartsWith("OS_ARCH=", StringComparison.Ordinal))
            {
                osArch = line.Substring("OS_ARCH=".Length).Trim('"', ' ');
            }
        }

        if (string.IsNullOrEmpty(version))
            return null;

        // Example: "1.8.0_392" splits to 1, 8, 0, 392. The legacy "1.x" form then takes the second
        // part, giving 8, while "17.0.9" gives 17.
        var parts = version.Split('.', '_', '-', '+');

        if (!int.TryParse(parts[0], out var major))
            return null;

        if (major == 1 && parts.Length > 1 && int.TryParse(parts[1], out var minor))
            major = minor;

        return (major, osArch);
    }

    static IEnumerable<string> GetCandidateHomes()
    {
        // Case-insensitive set, so a home reached through several sources is probed only once.
        var homes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddHome(Environment.GetEnvironmentVariable("JAVA_HOME"), homes);

        foreach (var path in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(';'))
        {
            // A PATH entry ending in bin is mapped to its parent. Example: "C:\jdk\bin\" is
            // trimmed to "C:\jdk\bin" and becomes "C:\jdk".
            if (path.EndsWith("bin", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith("bin\\", StringComparison.OrdinalIgnoreCase))
            {
                AddHome(Path.GetDirectoryName(path.TrimEnd('\\')), homes);
            }
        }

        var programFilesRoots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Environment.GetEnvironmentVariable("ProgramW6432")
            };

        foreach (var root in programFilesRoots)
        {
            if (string.IsNullOrEmpty(root))
                continue;

            // Each immediate child folder of a vendor folder counts as a possible home. AddHome
            // and the set filter out missing ones and duplicates.
            foreach (var vendor in new[] { "Java", "Eclipse Adoptium", "Eclipse Foundation", "AdoptOpenJDK", "Microsoft", "Zulu", "BellSoft", "Amazon Corretto", "Semeru", "OpenJDK" })
                AddChildDirectories(Path.Combine(root, vendor), "*", homes);
        }

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        foreach (var managedRoot in new[]
                 {
                     Path.Combine(appData, ".minecraft", "runtime"),
                     Path.Combine(appData, ".tlauncher", "jvms"),
                     Path.Combine(localAppData, "Packages", "Microsoft.4297127D64EC6_8wekyb3d8bbwe", "LocalCache", "Local", "runtime")
                 })
        {
            if (!Directory.Exists(managedRoot))
                continue;

            try
            {
                // Every folder holding a release file at any depth is treated as a home. An
                // exception ends the search of that root but keeps the homes already added.
                foreach (var release in Directory.EnumerateFiles(managedRoot, "release", SearchOption.AllDirectories))
                    AddHome(Path.GetDirectoryName(release), homes);
            }
            catch
            {
            }
        }

        foreach (var home in ReadRegistryHomes())
            AddHome(home, homes);

        return homes;
    }

    static IEnumerable<string> ReadRegistryHomes()
    {
        var homes = new List<string>();

        if (!OperatingSystem.IsWindows())
            return homes;

        var roots = new[]
        {
            ("SOFTWARE\\JavaSoft\\JDK", "JavaHome"),
            ("SOFTWARE\\JavaSoft\\JRE", "JavaHome"),
            ("SOFTWARE\\JavaSoft\\Java Runtime Environment", "JavaHome"),
            ("SOFTWARE\\JavaSoft\\Java Development Kit", "JavaHome"),
            ("SOFTWARE\\Eclipse Adoptium\\JDK", null as string),
            ("SOFTWARE\\Eclipse Adoptium\\JRE", null as string),
            ("SOFTWARE\\Eclipse Foundation\\JDK", null as string),
            ("SOFTWARE\\Microsoft\\JDK", null as string),
            ("SOFTWARE\\Azul Systems\\Zulu", "InstallationPath")
        };

        foreach (var (root, valueName) in roots)
        {
            try
            {
                // The 64-bit view is opened for each root. A root that is absent or throws is
                // skipped without affecting the others.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(root);

                if (key == null)
                    continue;

                CollectHomes(key, valueName, homes, 0);
            }
            catch
            {
            }
        }

        return homes;
    }

    [SupportedOSPlatform("windows")]
    static void CollectHomes(RegistryKey key, string? valueName, List<string> result, int depth)
    {
        // With a null value name only "Path" is read. Both values are collected at every level, so
        // one root can yield several homes.
        if (valueName != null && key.GetValue(valueName) is string value)
            result.Add(value);

        if (key.GetValue("Path") is string path)
            result.Add(path);

        // The root is depth 0, so keys are read at most three levels below it.
        if (depth >= 3)
            return;

        foreach (var subKeyName in key.GetSubKeyNames())
        {
            using var subKey = key.OpenSubKey(subKeyName);

            if (subKey != null)
                CollectHomes(subKey, valueName, result, depth + 1);
        }
    }

    static void AddHome(string? home, HashSet<string> homes)
    {
        if (string.IsNullOrWhiteSpace(home))
            return;

        try
        {
            // Surrounding whitespace and quotes are removed, and only paths that resolve to an
            // existing folder are kept. Malformed paths throw inside GetFullPath and are ignored.
            var full = Path.GetFullPath(home.Trim().Trim('"'));

            if (Directory.Exists(full))
                homes.Add(full);
        }
        catch
        {
        }
    }

    static void AddChildDirectories(string root, string pattern, HashSet<string> homes)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return;

        try
        {
            foreach (var dir in Directory.EnumerateDirectories(root, pattern))
                AddHome(dir, homes);
        }
        catch
        {
        }
    }
}
