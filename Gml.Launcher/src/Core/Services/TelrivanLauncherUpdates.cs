/*
 * Checks a fixed HTTPS origin for a newer Windows launcher build, then downloads, verifies and
 * starts it. CheckAsync reads release metadata and returns a Release only when the version is
 * newer and the id, hash and size pass shape checks. StartAsync takes that Release and reuses a
 * cached copy when its size, MZ header and SHA-256 match. Otherwise it streams a fresh copy to a
 * temporary file, verifies it and moves it into place. Both methods share one HttpClient, and
 * StartAsync ends the current process after starting the new executable.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Gml.Launcher.Core.Services;

internal static class TelrivanLauncherUpdates
{
    /// <summary>
    /// Redirects are off, so a 3xx reply fails EnsureSuccessStatusCode instead of leaving the
    /// checked origin.
    /// </summary>
    private static readonly HttpClient Client;

    static TelrivanLauncherUpdates()
    {
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        Client.Timeout = TimeSpan.FromSeconds(8);
    }

    internal sealed record Release(Version Version, Guid Id, string Hash, long Size, Uri Origin);

    public static async Task<Release?> CheckAsync(Uri origin, Version current)
    {
        // Non-Windows hosts and origins that fail IsReleaseOrigin get null without any request
        // being sent.
        if (!OperatingSystem.IsWindows() || !IsReleaseOrigin(origin)) return null;
        using var response = await Client.GetAsync(new Uri(origin, "/api/v1/launcher"));
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync());
        // Missing properties, an unparsable version, or a version not above current all give null;
        // for example, 1.2.0 against a current 1.2.0.
        if (!document.RootElement.TryGetProperty("data", out var data) ||
            !data.TryGetProperty("win-x64", out var platform) ||
            !Version.TryParse(platform.GetProperty("version").GetString(), out var version) || version <= current)
            return null;
        var hash = platform.GetProperty("sha256").GetString();
        var size = platform.GetProperty("size").GetInt64();
        // Size must lie between 1 KiB and 256 MiB inclusive, and the hash must be exactly 64
        // characters long.
        if (!Guid.TryParseExact(platform.GetProperty("guid").GetString(), "D", out var id) ||
            hash is not { Length: 64 } || size is < 1024 or > 256 * 1024 * 1024)
            throw new InvalidDataException("Invalid Telrivan release metadata.");
        // The result is discarded; this call throws FormatException when the 64 characters are not
        // all hex digits.
        Convert.FromHexString(hash);
        return new Release(version, id, hash, size, origin);
    }

    public static async Task StartAsync(Release release, Action<int> onProgress)
    {
        // Each version gets its own folder under local app data, so a cached file is only checked
        // against the hash of its own release.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telrivan", "launcher-updates", release.Version.ToString());
        Directory.CreateDirectory(root);
        var destination = Path.Combine(root, "telrivan.exe");
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        var expected = Convert.FromHexString(release.Hash);
        // A cached file that already matches is launched without downloading.
        if (!await VerifyAsync(destination, release.Size, expected, timeout.Token))
        {
            // A positive Content-Length from an origin cannot make the launcher trust a poisoned cache.
            // Keep the existing complete artifact until its replacement is verified and atomically moved.
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using var response = await Client.GetAsync(new Uri(release.Origin, $"/api/v1/file/{release.Id:D}"), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                response.EnsureSuccessStatusCode();
                // A missing Content-Length is null, so it fails this check as well.
                if (response.Content.Headers.ContentLength != release.Size) throw new InvalidDataException("Unexpected launcher download size.");
                await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
                await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                {
                    var buffer = new byte[65536];
                    long total = 0;
                    int previous = -1;
                    int read;
                    while ((read = await source.ReadAsync(buffer, timeout.Token)) != 0)
                    {
                        total += read;
                        // Stops as soon as the stream goes past the declared size, before writing
                        // the extra bytes.
                        if (total > release.Size) throw new InvalidDataException("The launcher download exceeds its declared size.");
                        await target.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                        // Progress is reported only when the whole percent changes; for example,
                        // 1000 of 2000 bytes gives 50.
                        var percent = (int)(total * 100 / release.Size);
                        if (percent != previous) onProgress(previous = percent);
                    }
                }
                // Re-reads the written file, so the header and hash are checked on what is
                // actually on disk.
                if (!await VerifyAsync(temporary, release.Size, expected, timeout.Token)) throw new InvalidDataException("Launcher update verification failed.");
                // After a successful move the temporary path no longer exists, and the File.Delete
                // in finally does not throw on a missing file.
                File.Move(temporary, destination, true);
            }
            finally { File.Delete(temporary); }
        }
        // The current launcher exits only after the new process has started; a null from
        // Process.Start throws instead.
        using var process = Process.Start(new ProcessStartInfo { FileName = destination, Arguments = "-skip-update", UseShellExecute = false }) ?? throw new IOException("Failed to start the updated launcher.");
        Environment.Exit(0);
    }

    private static async Task<bool> VerifyAsync(string path, long size, byte[] expected, CancellationToken token)
    {
        if (!File.Exists(path)) return false;
        await using var file = File.OpenRead(path);
        // Length is compared before hashing, and MZ is the Windows executable header.
        if (file.Length != size || file.ReadByte() != 'M' || file.ReadByte() != 'Z') return false;
        file.Position = 0;
        var hash = await SHA256.HashDataAsync(file, token);
        // Compares the expected digest with the computed one in constant time.
        return CryptographicOperations.FixedTimeEquals(expected, hash);
    }

    private static bool IsReleaseOrigin(Uri origin)
    {
        // Accepts only HTTPS on its default port, with no user info, and one of two named hosts.
        return origin.Scheme == Uri.UriSchemeHttps && origin.IsDefaultPort && string.IsNullOrEmpty(origin.UserInfo) &&
               origin.Host is "api.updates.example" or "files.updates.example";
    }
}
