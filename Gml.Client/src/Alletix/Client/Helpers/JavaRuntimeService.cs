/*
 * Works out which Java major version a game profile needs and makes sure a matching runtime sits
 * at a fixed path under the installation folder. When that runtime is missing or unusable, it is
 * downloaded from the Adoptium API. DetectRequiredJavaVersion picks the version and
 * GetExpectedJavaPath turns it into the executable path. EnsureJavaAsync checks that path with
 * IsJavaExecutableValid and otherwise downloads, unpacks with JavaRuntimeArchive, validates and
 * swaps the runtime folder in, reporting through the static StatusChanged event and an optional
 * IProgress.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Alletix.Dto.Profile;
using Gml.Web.Api.Domains.System;

namespace Alletix.Client.Helpers;

public static class JavaRuntimeService
{
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Tries hints in a fixed order and returns on the first match: runtime names in JavaPath, then
    /// MinecraftVersion, ClientVersion, LaunchVersion, a --version argument, a neoforge number in
    /// the arguments, a 1.x in the profile name, and last the file directories. A null profile or
    /// no match gives 17.
    /// </summary>
    public static int DetectRequiredJavaVersion(ProfileReadInfoDto profileDto)
    {
        if (profileDto is null) return 17;

        var arguments = profileDto.Arguments ?? string.Empty;
        var profileName = profileDto.ProfileName ?? string.Empty;
        var javaPath = profileDto.JavaPath ?? string.Empty;

        // Runtime folder names win over every version string, so a profile pointing at jre-legacy
        // gets 8 whatever its game version says.
        if (javaPath.Contains("jre-legacy", StringComparison.OrdinalIgnoreCase)
            || javaPath.Contains("java-8", StringComparison.OrdinalIgnoreCase)
            || javaPath.Contains("jre8", StringComparison.OrdinalIgnoreCase))
        {
            return 8;
        }

        if (javaPath.Contains("java-21", StringComparison.OrdinalIgnoreCase)
            || javaPath.Contains("jre21", StringComparison.OrdinalIgnoreCase)
            || javaPath.Contains("java-runtime-delta", StringComparison.OrdinalIgnoreCase))
        {
            return 21;
        }

        if (javaPath.Contains("java-17", StringComparison.OrdinalIgnoreCase)
            || javaPath.Contains("jre17", StringComparison.OrdinalIgnoreCase)
            || javaPath.Contains("java-runtime-gamma", StringComparison.OrdinalIgnoreCase))
        {
            return 17;
        }

        // For "1.20.5" TryParseMcVersion yields 1, 20 and 5; the leading 1 is dropped and 20 and 5
        // go to GetJavaVersionForMc, giving 21. A string that fails to parse falls through to the
        // next hint.
        if (!string.IsNullOrWhiteSpace(profileDto.MinecraftVersion) && TryParseMcVersion(profileDto.MinecraftVersion, out _, out var major, out var minor))
        {
            return GetJavaVersionForMc(major, minor);
        }

        if (!string.IsNullOrWhiteSpace(profileDto.ClientVersion) && TryParseMcVersion(profileDto.ClientVersion, out _, out var cMajor, out var cMinor))
        {
            return GetJavaVersionForMc(cMajor, cMinor);
        }

        if (!string.IsNullOrWhiteSpace(profileDto.LaunchVersion))
        {
            var lvNeo = Regex.Match(profileDto.LaunchVersion, @"neoforge[-_](\d+)", RegexOptions.IgnoreCase);
            // NeoForge numbers of 21 and up map to 21 and 20 maps to 17; lower numbers are not
            // decided here and fall through to the 1.x search.
            if (lvNeo.Success && int.TryParse(lvNeo.Groups[1].Value, out var neoMajor))
            {
                if (neoMajor >= 21) return 21;
                if (neoMajor >= 20) return 17;
            }

            // The "1." must start the string or follow -, _ or /, so "1.20.1-forge" gives 20 and
            // 1, hence 17; a missing third part counts as 0.
            var lvMc = Regex.Match(profileDto.LaunchVersion, @"(?:^|[-_/])1\.([0-9]+)(?:\.([0-9]+))?");
            if (lvMc.Success)
            {
                var lvMajor = int.Parse(lvMc.Groups[1].Value);
                var lvMinor = lvMc.Groups[2].Success ? int.Parse(lvMc.Groups[2].Value) : 0;
                return GetJavaVersionForMc(lvMajor, lvMinor);
            }
        }

        var versionMatch = Regex.Match(arguments, @"--version\s+([0-9]+\.[0-9]+(?:\.[0-9]+)?)");
        if (versionMatch.Success && TryParseMcVersion(versionMatch.Groups[1].Value, out _, out var versionMinor, out var patch))
        {
            return GetJavaVersionForMc(versionMinor, patch);
        }

        var neoMatch = Regex.Match(arguments, @"neoforge[-_](\d+)", RegexOptions.IgnoreCase);
        if (neoMatch.Success && int.TryParse(neoMatch.Groups[1].Value, out var argNeoMajor))
        {
            if (argNeoMajor >= 21) return 21;
            if (argNeoMajor >= 20) return 17;
        }

        // Unlike the LaunchVersion search, a 1.x anywhere in the name counts, so "Server 1.16.5"
        // gives 16 and 5, hence 8.
        var profileMatch = Regex.Match(profileName, @"1\.([0-9]+)(?:\.([0-9]+))?");
        if (profileMatch.Success)
        {
            var nameMajor = int.Parse(profileMatch.Groups[1].Value);
            var nameMinor = profileMatch.Groups[2].Success ? int.Parse(profileMatch.Groups[2].Value) : 0;
            return GetJavaVersionForMc(nameMajor, nameMinor);
        }

        if (profileDto.Files != null && profileDto.Files.Any())
        {
            foreach (var file in profileDto.Files)
            {
                // The "1." prefix is optional here, so "forge/20" yields 20 with minor 0, giving
                // 17. Numbers below 7 are skipped and the loop moves on to the next file.
                var dirMatch = Regex.Match(file.Directory ?? string.Empty, @"(?:minecraft|forge|neoforge|client)[-_/](?:1\.)?([0-9]+)(?:\.([0-9]+))?", RegexOptions.IgnoreCase);
                if (dirMatch.Success)
                {
                    var dirMajor = int.Parse(dirMatch.Groups[1].Value);
                    var dirMinor = dirMatch.Groups[2].Success ? int.Parse(dirMatch.Groups[2].Value) : 0;

                    if (dirMajor >= 7)
                    {
                        return GetJavaVersionForMc(dirMajor, dirMinor);
                    }
                }
            }
        }

        return 17;
    }

    /// <summary>
    /// Needs at least two dot-separated integers. A third part that does not parse leaves patch at
    /// 0, because int.TryParse writes 0, but the method still returns true.
    /// </summary>
    private static bool TryParseMcVersion(string versionStr, out int major, out int minor, out int patch)
    {
        major = 1;
        minor = 0;
        patch = 0;
        var parts = versionStr.Split('.');
        if (parts.Length < 2) return false;
        if (!int.TryParse(parts[0], out major)) return false;
        if (!int.TryParse(parts[1], out minor)) return false;
        if (parts.Length > 2) int.TryParse(parts[2], out patch);
        return true;
    }

    /// <summary>
    /// Takes the part after the leading "1.". Versions 1.20.5 and later, or any minor of 21 or
    /// more, need 21; 1.17 up to 1.20.4 need 17; older versions need 8.
    /// </summary>
    private static int GetJavaVersionForMc(int minor, int patch)
    {
        if (minor >= 21 || (minor == 20 && patch >= 5)) return 21;
        if (minor >= 17) return 17;
        return 8;
    }

    /// <summary>
    /// Runs the executable with -version and treats a failure to start, a nonzero exit code, a
    /// three-second timeout or any exception as invalid. A requiredVersion of 0 skips the version
    /// check.
    /// </summary>
    public static bool IsJavaExecutableValid(string executablePath, int requiredVersion = 0)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            return false;

        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = "-version",
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            // Both pipes are drained asynchronously before waiting, so a child that fills a
            // redirected pipe cannot block its own exit.
            var stderrTask = process.StandardError.ReadToEndAsync();
            var stdoutTask = process.StandardOutput.ReadToEndAsync();

            if (!process.WaitForExit(3000))
            {
                process.Kill();
                return false;
            }

            if (process.ExitCode != 0)
                return false;

            if (requiredVersion == 0)
                return true;

            // Java prints its version banner on stderr, so both streams are joined before matching
            // the first `version "N` or `version "N.M`.
            var output = stderrTask.GetAwaiter().GetResult() + stdoutTask.GetAwaiter().GetResult();
            var match = Regex.Match(output, @"version \""(?<major>\d+)(?:\.(?<minor>\d+))?");
            if (!match.Success)
                return false;

            var parsedMajor = int.Parse(match.Groups["major"].Value);
            // Old-style numbering starts with 1, so "1.8.0_392" gives 8 while "17.0.2" gives 17.
            // The result must equal requiredVersion exactly, and a newer Java is rejected too.
            if (parsedMajor == 1)
                parsedMajor = int.Parse(match.Groups["minor"].Value);

            return parsedMajor == requiredVersion;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds &lt;install&gt;/shared data/runtime/&lt;platform&gt;/&lt;runtime&gt;/bin/&lt;exe&gt;.
    /// Any version other than 8 or 21 maps to java-runtime-gamma, and an unknown OS type is treated
    /// as Windows.
    /// </summary>
    public static string GetExpectedJavaPath(string installationDirectory, OsType osType, int javaVersion)
    {
        var platform = osType switch
        {
            OsType.Windows => "windows-x64",
            OsType.Linux => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64",
            OsType.OsX => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64",
            _ => "windows-x64"
        };

        var javaFileName = osType == OsType.Windows ? "javaw.exe" : "java";
        var runtimeType = javaVersion == 8 ? "jre-legacy"
            : javaVersion == 21 ? "java-runtime-delta"
            : "java-runtime-gamma";

        return Path.Combine(installationDirectory, "shared data", "runtime", platform, runtimeType, "bin", javaFileName);
    }

    /// <summary>
    /// Returns the path at once when a runtime of the exact version already runs from it. Otherwise
    /// it downloads, unpacks beside the target folder, test-runs the new java, swaps the folders
    /// and returns the same path. Temporary files are removed on every exit.
    /// </summary>
    public static async Task<string> EnsureJavaAsync(
        string installationDirectory,
        OsType osType,
        int javaVersion,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var targetJavaExe = GetExpectedJavaPath(installationDirectory, osType, javaVersion);
        // The execute bit is restored first because on Unix a launcher without it would fail the
        // test run in IsJavaExecutableValid.
        if (File.Exists(targetJavaExe))
            JavaRuntimeArchive.EnsureExecutable(targetJavaExe);
        if (IsJavaExecutableValid(targetJavaExe, javaVersion))
        {
            return targetJavaExe;
        }

        StatusChanged?.Invoke($"Загрузка Java {javaVersion}", 0);

        // runtimeDir is the folder that holds bin, for example .../linux-x64/java-runtime-gamma.
        // Its parent is created so that the extract folder can sit next to it.
        var runtimeDir = Path.GetDirectoryName(Path.GetDirectoryName(targetJavaExe))!; // runtime... bin -> runtimeDir is parent of bin
        var parentRuntimeRoot = Path.GetDirectoryName(runtimeDir)!;
        Directory.CreateDirectory(parentRuntimeRoot);
        var (_, arch) = GetAdoptiumPlatform(osType);
        var (adoptiumOs, _) = GetAdoptiumPlatform(osType);

        var url = $"https://api.adoptium.net/v3/binary/latest/{javaVersion}/ga/{adoptiumOs}/{arch}/jre/hotspot/normal/eclipse";

        var tempArchive = Path.Combine(Path.GetTempPath(), $"java-{javaVersion}-{Guid.NewGuid()}.archive");
        // Extracting under the same parent keeps the later Directory.Move calls on one volume,
        // which Directory.Move requires.
        var tempExtract = Path.Combine(parentRuntimeRoot, $".java-extract-{Guid.NewGuid():N}");
        try
        {
            using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // Without Content-Length the total is assumed to be 50 MB, so percentages are only
            // estimates. The download phase reports at most 95, and 100 is reported only after the
            // swap.
            var totalBytes = response.Content.Headers.ContentLength ?? (50L * 1024L * 1024L);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var dest = new FileStream(tempArchive, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 131072, useAsync: true))
            {
                var buffer = new byte[131072];
                long downloaded = 0;
                var lastReportedPercent = -1;

                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0) break;

                    await dest.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    downloaded += read;

                    var percent = (int)Math.Clamp(downloaded / (double)totalBytes * 95, 0, 95);
                    if (percent != lastReportedPercent)
                    {
                        lastReportedPercent = percent;
                        StatusChanged?.Invoke($"Загрузка Java {javaVersion}", percent);
                        progress?.Report(percent);
                    }
                }
            }

            StatusChanged?.Invoke($"Распаковка Java {javaVersion}", null);
            Directory.CreateDirectory(tempExtract);

            var extractedRuntimeRoot = JavaRuntimeArchive.Extract(tempArchive, tempExtract, osType == OsType.Windows);
            // The unpacked runtime is run before anything is replaced, so a download that cannot
            // start leaves the installed runtime untouched.
            if (!IsJavaExecutableValid(Path.Combine(extractedRuntimeRoot, "bin", Path.GetFileName(targetJavaExe)), javaVersion))
                throw new InvalidDataException($"Downloaded Java {javaVersion} cannot run on this system.");
            cancellationToken.ThrowIfCancellationRequested();

            string? previousRuntimeDir = null;
            if (Directory.Exists(runtimeDir))
            {
                // The old runtime is renamed aside rather than deleted, so it can be put back if
                // the new folder cannot be moved in.
                previousRuntimeDir = runtimeDir + $".previous-{Guid.NewGuid():N}";
                Directory.Move(runtimeDir, previousRuntimeDir);
            }

            try
            {
                Directory.Move(extractedRuntimeRoot, runtimeDir);
            }
            catch
            {
                // The old folder is restored only if nothing took runtimeDir's place, and the
                // original exception is rethrown either way.
                if (previousRuntimeDir is not null && !Directory.Exists(runtimeDir))
                    Directory.Move(previousRuntimeDir, runtimeDir);
                throw;
            }

            if (previousRuntimeDir is not null)
            {
                try { Directory.Delete(previousRuntimeDir, true); }
                catch { /* ignored */ }
            }

            StatusChanged?.Invoke("Готово", null);
            progress?.Report(100);
            return targetJavaExe;
        }
        finally
        {
            // Runs on success, failure and cancellation; errors from deleting are ignored.
            if (Directory.Exists(tempExtract))
            {
                try { Directory.Delete(tempExtract, true); }
                catch { /* ignored */ }
            }
            if (File.Exists(tempArchive))
            {
                try { File.Delete(tempArchive); }
                catch { /* ignored */ }
            }
        }
    }

    private static (string osName, string arch) GetAdoptiumPlatform(OsType osType)
    {
        var os = osType switch
        {
            OsType.Windows => "windows",
            OsType.Linux => "linux",
            OsType.OsX => "mac",
            _ => "windows"
        };

        var arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "aarch64",
            Architecture.X86 => "x32",
            _ => "x64"
        };

        return (os, arch);
    }

    private static void CopyDirectory(string sourceDir, string destinationDir)
    {
        Directory.CreateDirectory(destinationDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destinationDir, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destinationDir, Path.GetFileName(dir));
            CopyDirectory(dir, destSubDir);
        }
    }


    /// <summary>
    /// Raised with a status text and a percent from 0 to 95, or with null for phases that have no
    /// percentage. Because the event is static, every handler hears every caller's downloads.
    /// </summary>
    public static event Action<string, int?>? StatusChanged;
}
