/*
 * Downloads, verifies and installs a launcher release for the running platform, then exits so an
 * external script can swap the files. UpdateAsync reads the release manifest, picks the entry for
 * the OS and process architecture, checks it against the expected guid and ValidateRelease, and
 * streams the package through DownloadVerifiedAsync into a fresh temp folder. On macOS the zip is
 * size-checked and unpacked into an app bundle; elsewhere the downloaded executable is used
 * directly. A generated bash or PowerShell script waits for this process to end, backs up the
 * current target, installs the staged copy and relaunches with -skip-update, restoring the backup
 * on failure.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Gml.Launcher.Core.Services;

public static class LauncherReleaseUpdater
{
    /// <summary>
    /// UpdateAsync does not return normally: it ends with Environment.Exit(0) once the installer
    /// script is started, and any failure before that throws and leaves the installed launcher
    /// untouched.
    /// </summary>
    public static async Task UpdateAsync(Uri host, string guid, IProgress<int> progress = null)
    {
        using var client = new HttpClient { BaseAddress = host, Timeout = TimeSpan.FromMinutes(10) };
        var manifestText = await client.GetStringAsync("/api/v1/launcher?protocol=2");
        using var manifest = JsonDocument.Parse(manifestText);
        // The key is the OS plus the lowercase architecture, e.g. Windows on X64 gives "win-x64"
        // and macOS on Arm64 gives "osx-arm64"; a key absent from the manifest makes GetProperty
        // throw.
        var platform = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        platform += "-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        var data = manifest.RootElement.GetProperty("data").GetProperty(platform);
        var release = new Release(
            data.GetProperty("guid").GetString(),
            data.GetProperty("version").GetString(),
            data.GetProperty("sha256").GetString(),
            data.GetProperty("size").GetInt64(),
            data.GetProperty("format").GetString());
        // The caller's guid must still be the one the manifest advertises, compared ignoring case,
        // so a release published between the check and the install is refused.
        if (!string.Equals(release.Guid, guid, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Релиз изменился во время проверки. Повторите обновление.");
        ValidateRelease(release);

        // A unique temp folder per run keeps the package, unpacked files, script and log together.
        var work = Path.Combine(Path.GetTempPath(), "ObvoTia-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var package = Path.Combine(work, "package");
        // ResponseHeadersRead lets the body be streamed to disk instead of being buffered whole in
        // memory.
        using (var response = await client.GetAsync("/api/v1/file/" + release.Guid, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync();
            await DownloadVerifiedAsync(source, package, release, progress);
        }

        var current = Environment.ProcessPath ?? throw new IOException("Не найден файл лаунчера.");
        var mac = OperatingSystem.IsMacOS();
        string staged, target;
        if (mac)
        {
            if (release.Format != "macos-app-zip")
                throw new InvalidDataException("Неверный формат macOS-релиза.");
            var unpacked = Path.Combine(work, "unpacked");
            using (var archive = ZipFile.OpenRead(package))
            {
                // Declared uncompressed sizes are summed with checked arithmetic so an overflow
                // throws instead of wrapping; more than 5000 entries or over 800 MB in total
                // rejects the archive before extraction.
                long expanded = 0;
                foreach (var entry in archive.Entries)
                    expanded = checked(expanded + entry.Length);
                if (archive.Entries.Count > 5000 || expanded > 800L * 1024 * 1024)
                    throw new InvalidDataException("Архив обновления слишком большой.");
            }
            ZipFile.ExtractToDirectory(package, unpacked);
            staged = Path.Combine(unpacked, "ObvoTia.app");
            // The unpacked bundle must contain its executable under Contents/MacOS before anything
            // installed is replaced.
            if (!File.Exists(Path.Combine(staged, "Contents", "MacOS", "ObvoTia")))
                throw new InvalidDataException("Архив не содержит ObvoTia.app.");
            // Walks up from the executable to the enclosing bundle, e.g.
            // .../ObvoTia.app/Contents/MacOS gives ObvoTia.app; null when not run from a bundle.
            var app = new DirectoryInfo(Path.GetDirectoryName(current));
            while (app != null && !app.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                app = app.Parent;
            target = app?.FullName ?? throw new IOException("Переместите ObvoTia.app из архива в обычную папку.");
        }
        else
        {
            if (release.Format != "executable")
                throw new InvalidDataException("Неверный формат релиза.");
            // On Windows and Linux the verified package file itself is the staged copy, and the
            // running executable is the file replaced.
            staged = package;
            target = current;
        }

        var script = Path.Combine(work, OperatingSystem.IsWindows() ? "install.ps1" : "install.sh");
        // The backup name adds the new version and 8 hex characters of a fresh guid, e.g.
        // "Launcher.exe.before-1.2.0-3f9a0c1b", so repeated attempts get distinct names; both
        // scripts abort if it already exists.
        var backup = target + ".before-" + release.Version + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // UTF-8 without a byte order mark keeps the bash shebang as the very first bytes of the
        // file.
        await File.WriteAllTextAsync(script, OperatingSystem.IsWindows()
            ? WindowsScript(target, staged, backup, Environment.ProcessId)
            : UnixScript(target, staged, backup, Environment.ProcessId, mac), new UTF8Encoding(false));
        var start = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "/bin/bash")
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = work
        };
        if (OperatingSystem.IsWindows())
        {
            // Avoids every PowerShell argument-escaping edge case: Unicode script encoded as one argument.
            start.ArgumentList.Add("-NoProfile");
            start.ArgumentList.Add("-EncodedCommand");
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces.
            start.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(await File.ReadAllTextAsync(script))));
        }
        else
        {
            // The script path is given to bash as an argument, so the file needs no execute
            // permission.
            start.ArgumentList.Add(script);
        }
        // After a successful start the launcher exits at once, letting the script's wait on this
        // PID finish and freeing the target file.
        if (Process.Start(start) == null)
            throw new IOException("Не удалось запустить установку обновления.");
        Environment.Exit(0);
    }

    /// <summary>
    /// Rejects a non-guid id, an unparsable version, a SHA-256 that is not exactly 64 hex digits, a
    /// size outside 1 byte to 250 MB, or a format other than the two known ones.
    /// </summary>
    public static void ValidateRelease(Release release)
    {
        if (!Guid.TryParse(release.Guid, out _) || !Version.TryParse(release.Version, out _) ||
            release.Sha256.Length != 64 || release.Sha256.Any(c => !Uri.IsHexDigit(c)) ||
            release.Size <= 0 || release.Size > 250L * 1024 * 1024 ||
            release.Format is not ("executable" or "macos-app-zip"))
            throw new InvalidDataException("Сервер вернул некорректные данные обновления.");
    }

    /// <summary>
    /// Writes into destination plus ".part" and renames to destination only after the byte count
    /// equals Size and the SHA-256 matches, so destination never holds an unverified file.
    /// </summary>
    public static async Task DownloadVerifiedAsync(Stream source, string destination, Release release,
        IProgress<int> progress = null)
    {
        ValidateRelease(release);
        var partial = destination + ".part";
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // CreateNew throws if the .part file already exists rather than writing over it.
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[80 * 1024];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    total += read;
                    // Reading stops as soon as the stream exceeds the declared size, so an
                    // oversized response cannot keep filling the disk.
                    if (total > release.Size)
                        throw new InvalidDataException("Размер обновления отличается от ожидаемого.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    // Progress is a percentage of the declared size, e.g. 52,428,800 of
                    // 104,857,600 bytes reports 50; since total never exceeds Size it stays within
                    // 0 to 100.
                    progress?.Report((int)(total * 100 / release.Size));
                }
                // A stream that ends early is caught here by total != Size; the hash is compared
                // as hex ignoring case.
                if (total != release.Size ||
                    !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Обновление повреждено: проверка SHA-256 не пройдена.");
            }
            // The output stream is already closed by its using block, so the file can be renamed.
            File.Move(partial, destination);
        }
        catch
        {
            // Any failure, including a size or hash mismatch, removes the partial file and
            // rethrows the original exception.
            File.Delete(partial);
            throw;
        }
    }

    /// <summary>
    /// Wraps a value in bash single quotes, turning each embedded quote into close-quote,
    /// double-quoted quote, reopen; e.g. it's becomes 'it'"'"'s'.
    /// </summary>
    private static string Sh(string value) => "'" + value.Replace("'", "'\"'\"'") + "'";

    /// <summary>
    /// PowerShell single-quoted literal where an embedded quote is doubled, e.g. it's becomes
    /// 'it''s'.
    /// </summary>
    private static string Ps(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// The bash script waits up to 60 seconds (120 checks, 0.5 s apart) for the launcher PID to
    /// exit, refuses to run if the staging, backup or failed paths exist, prepares
    /// target.update-staged, then swaps it in. The EXIT trap restores the backup whenever the
    /// script fails after the old target was moved, keeping any half-installed target as
    /// target.update-staged.failed.
    /// </summary>
    public static string UnixScript(string target, string staged, string backup, int pid, bool mac)
    {
        // On macOS ditto copies the bundle and codesign verifies it deeply; under set -e a failure
        // here exits before the old app is moved.
        var prepare = mac
            ? "/usr/bin/ditto \"$staged\" \"$next\"\nchmod 755 \"$next/Contents/MacOS/ObvoTia\"\n" +
              "/usr/bin/codesign --verify --deep \"$next\""
            : "cp \"$staged\" \"$next\"\nchmod 755 \"$next\"";
        // macOS relaunches the bundle with open; elsewhere the binary runs in the background, its
        // output appended to the log.
        var launch = mac ? "/usr/bin/open \"$target\" --args -skip-update"
            : "\"$target\" -skip-update >>\"$log\" 2>&1 &";
        // old_moved is 1 only between moving the old target away and a successful launch, so the
        // trap rolls back exactly when the swap or the launch fails.
        var template =
            "#!/bin/bash\n" +
            "set -Eeuo pipefail\n" +
            "target=@TARGET@\n" +
            "staged=@STAGED@\n" +
            "backup=@BACKUP@\n" +
            "next=\"${target}.update-staged\"\n" +
            "log=@LOG@\n" +
            "exec >>\"$log\" 2>&1\n" +
            "for ((i=0;i<120;i++)); do\n" +
            "  if ! kill -0 @PID@ 2>/dev/null; then break; fi\n" +
            "  sleep .5\n" +
            "done\n" +
            "if kill -0 @PID@ 2>/dev/null; then exit 1; fi\n" +
            "if [[ -e \"$next\" || -e \"$backup\" || -e \"$next.failed\" ]]; then exit 1; fi\n" +
            "old_moved=0\n" +
            "rollback() {\n" +
            "  result=$?\n" +
            "  if (( result != 0 && old_moved == 1 )); then\n" +
            "    if [[ -e \"$target\" ]]; then mv \"$target\" \"$next.failed\"; fi\n" +
            "    mv \"$backup\" \"$target\"\n" +
            "  fi\n" +
            "  exit \"$result\"\n" +
            "}\n" +
            "trap rollback EXIT\n" +
            "@PREPARE@\n" +
            "mv \"$target\" \"$backup\"\n" +
            "old_moved=1\n" +
            "mv \"$next\" \"$target\"\n" +
            "@LAUNCH@\n" +
            "old_moved=0";
        // The log path is install.log in the staged path's parent folder: the work folder for an
        // executable, the unpacked folder for a bundle.
        return template
            .Replace("@TARGET@", Sh(target))
            .Replace("@STAGED@", Sh(staged))
            .Replace("@BACKUP@", Sh(backup))
            .Replace("@LOG@", Sh(Path.Combine(Path.GetDirectoryName(staged), "install.log")))
            .Replace("@PID@", pid.ToString(CultureInfo.InvariantCulture))
            .Replace("@PREPARE@", prepare)
            .Replace("@LAUNCH@", launch);
    }

    /// <summary>
    /// Waits up to 60 seconds for the launcher to exit, copies the target to backup, copies staged
    /// to target.update-staged and moves it over target with -Force, then starts it with
    /// -skip-update. On any error it writes the error to the log, copies the backup back over the
    /// target if one was made, and exits with 1.
    /// </summary>
    public static string WindowsScript(string target, string staged, string backup, int pid)
    {
        var template =
            "$ErrorActionPreference = 'Stop'\n" +
            "$target = @TARGET@\n" +
            "$staged = @STAGED@\n" +
            "$backup = @BACKUP@\n" +
            "$log = @LOG@\n" +
            "$didBackup = $false\n" +
            "try {\n" +
            "  $p = Get-Process -Id @PID@ -ErrorAction SilentlyContinue\n" +
            "  if ($p) { if (-not $p.WaitForExit(60000)) { throw 'Launcher did not exit' } }\n" +
            "  if (Test-Path -LiteralPath $backup) { throw 'Backup already exists' }\n" +
            "  Copy-Item -LiteralPath $target -Destination $backup\n" +
            "  $didBackup = $true\n" +
            "  Copy-Item -LiteralPath $staged -Destination ($target + '.update-staged')\n" +
            "  Move-Item -LiteralPath ($target + '.update-staged') -Destination $target -Force\n" +
            "  Start-Process -FilePath $target -ArgumentList '-skip-update'\n" +
            "} catch {\n" +
            "  $_ | Out-File -LiteralPath $log\n" +
            "  if ($didBackup) { Copy-Item -LiteralPath $backup -Destination $target -Force }\n" +
            "  exit 1\n" +
            "}";
        return template
            .Replace("@TARGET@", Ps(target))
            .Replace("@STAGED@", Ps(staged))
            .Replace("@BACKUP@", Ps(backup))
            .Replace("@LOG@", Ps(Path.Combine(Path.GetDirectoryName(staged), "install.log")))
            .Replace("@PID@", pid.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// One platform entry of the manifest; Guid also names the file fetched from /api/v1/file/.
    /// </summary>
    public sealed record Release(string Guid, string Version, string Sha256, long Size, string Format);
}
