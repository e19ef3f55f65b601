/*
 * Downloads a manifest and its signature, checks the RSA signature over the raw bytes, then checks
 * the manifest's schema, profile, time window and entries, keeping only the entries for the
 * current platform, keyed by normalized relative path. Start builds the guard, deletes matching
 * leftover files, hashes every expected file and walks the watch roots for unlisted files, and
 * only then installs file watchers. Guard takes the game process before it starts: it rewrites and
 * checks its arguments and environment, then confirms the executable against the manifest. Watcher
 * events are rechecked on the thread pool. The first confirmed change sets a shared flag, writes a
 * log line, reports evidence and kills the stored process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Alletix.Dto.Profile;

namespace Alletix.Client.Security;

internal sealed partial class MilitaryIntegrityGuard : IDisposable
{
    private static string ManifestUrl => TordezaSite.Origin + Expnov.jd();
    private static string SignatureUrl => TordezaSite.Origin + Expnov.jE();

    private const string BetaPublicKeyPem =
        """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEApi0tIhokQ+QYAB340LDr
        l49rRt0fW6TEhiFXPh/wMrfCXpO0iG0kdGMeJ5ntHEeGEaFvWQ8PzROqIFBiC07W
        cDxQIe9LmRFOE1mGSvh5niSt9rxiH630N1sW1K9VpqEsQirdGa4WrZKFS2sd2FJW
        2xaOvP3HVEmiYinsSTBM6Sf7W5j/Ln7TtjfMPxC6pzR6pLH+DlIrDwbJpKGF2ITP
        YpVaCACX/mAlletixHb2kUwc4wytY0/dbzUXOIcNnxvnWbr98oElr7eTvjLH5bX7/bEH
        xotkUYhJ7+81RqTTfKYTFDqNzBSYDzqwyJugP/4oC9zqtxk5zk5CpScmHTw6Q3jU
        0Qgax8aK3oaWppdP5A32uCP3FHlF+uPMRtD+OzfuZS+PjPMYOwq1hJzXbdo6YSGF
        ZX49+1MPAYZ6kyzRP7FUrzvm5PV1hxHMODMSuFSkGEBeJwIFVEPmjPEnC6Dgvqk3
        85ojgIenTBB6NjKV3sowwcFCVA8QAdxB1OJ4ookxRaGDAgMBAAE=
        -----END PUBLIC KEY-----
        """;
    /// <summary>
    /// Files with these extensions are compared against the manifest when found under a watch root;
    /// the set ignores case, so an upper-case extension still matches.
    /// </summary>
    private static readonly HashSet<string> ProtectedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        Expnov.bO(), Expnov.CX(), Expnov.Cw(), Expnov.Cx(), Expnov.cF(), Expnov.bx()
    };

    /// <summary>
    /// Absolute client directory; manifest and watched paths are made relative to it, and
    /// ResolveManagedPath refuses results outside it.
    /// </summary>
    private readonly string _clientRoot;
    /// <summary>
    /// Entries for this platform keyed by normalized path with case ignored; ToDictionary would
    /// throw on a clash, but ValidateManifest already rejects duplicates across all platforms.
    /// </summary>
    private readonly Dictionary<string, ManifestFile> _expected;
    private readonly string[] _watchRoots;
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Maps an event path to the UtcNow tick count at which it was last found unaltered; it is
    /// written from thread-pool tasks, hence the concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _sourceStamps =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Start replaces this with the profile string the manifest had to carry; it also forms the
    /// directory that the working directory must lie in.
    /// </summary>
    private string _profile = Expnov.je();
    /// <summary>
    /// Set by Guard so that a later confirmed change can kill the game.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Zero until the first confirmed change; it is set to 1 with Interlocked.Exchange so only one
    /// task logs and kills, and it is read with Volatile.Read in Guard.
    /// </summary>
    private int _tampered;

    /// <summary>
    /// Normalizing here means a rooted path or a rejected segment throws InvalidDataException
    /// before the guard exists.
    /// </summary>
    private MilitaryIntegrityGuard(
        string clientRoot, IEnumerable<ManifestFile> files, IEnumerable<string> watchRoots)
    {
        _clientRoot = Path.GetFullPath(clientRoot);
        _expected = files.ToDictionary(
            static file => NormalizeRelative(file.Path), static file => file,
            StringComparer.OrdinalIgnoreCase);
        // Roots that differ only by case collapse into one.
        _watchRoots = watchRoots.Select(NormalizeRelative)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// The signature is verified over the raw bytes before any parsing, and the profile is compared
    /// only after ValidateManifest has passed. Any failure throws, and watchers are created last,
    /// so a failed scan leaves no watchers running.
    /// </summary>
    public static async Task<MilitaryIntegrityGuard> Start(
        ProfileReadInfoDto profile, string cacheDirectory, CancellationToken cancellationToken)
    {
        var (manifestBytes, signature) = await DownloadSigned(cancellationToken)
            .ConfigureAwait(false);
        VerifySignature(manifestBytes, signature);

        var manifest = JsonSerializer.Deserialize<IntegrityManifest>(manifestBytes)
            ?? throw new InvalidDataException(Expnov.jA());
        ValidateManifest(manifest);
        // A profile that IsRemoteProfile accepts must be served a manifest whose profile is the jB
        // text; every other profile needs the je text.
        var isRemoteProfile = IsRemoteProfile(profile);
        var expectedProfile = isRemoteProfile ? Expnov.jB() : Expnov.je();
        if (!string.Equals(manifest.Profile, expectedProfile, StringComparison.Ordinal))
            throw new InvalidDataException(Expnov.bU());

        var platformId = CurrentPlatformId();
        // Entries tagged with the mU value are kept together with those for this OS and
        // architecture; all others are dropped before the dictionary is built.
        var platformFiles = manifest.Files
            .Where(file => string.Equals(file.Platform, Expnov.mU(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(file.Platform, platformId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // With no relative path, the root falls back to the CX text, and GetFullPath resolves it
        // against the launcher's current directory.
        var clientRoot = Path.GetFullPath(profile.ReleativePath ?? Expnov.CX());
        var guard = new MilitaryIntegrityGuard(clientRoot, platformFiles, manifest.WatchRoots);
        guard._profile = expectedProfile;
        // Runs before VerifyInstallation, so the scan sees that directory after cleanup.
        guard.DeleteStaleLaunchSupervisors();
        await guard.VerifyInstallation(cancellationToken).ConfigureAwait(false);
        guard.WatchProtectedFiles(guard._watchRoots);

        return guard;
    }

    /// <summary>
    /// Call this before the process starts, because it changes StartInfo.Arguments. The checks run
    /// after both rewrites, so they see the injected values. A flag that is already set throws at
    /// once.
    /// </summary>
    public void Guard(Process process)
    {
        _process = process;
        if (Volatile.Read(ref _tampered) != 0)
            throw new InvalidDataException(Expnov.jF());

        ConfigureCrashDumpIsolation(process.StartInfo);
        ProtectLaunchArguments(process.StartInfo);
        AuthorizeDebuggerLaunch(process.StartInfo);
        var executable = Path.GetFullPath(process.StartInfo.FileName);
        var relative = NormalizeRelative(Path.GetRelativePath(_clientRoot, executable));
        // The executable must be a manifest entry for this platform and must match its size and
        // hash.
        if (!_expected.TryGetValue(relative, out var expected) || !Matches(executable, expected))
            throw new InvalidDataException(Expnov.jf());
    }

    /// <summary>
    /// Rejects the launch if the arguments contain any of six substrings (case ignored; the first
    /// one found is named). It then checks the single dL argument and rejects any of three
    /// environment variables set to non-blank text. Last, the working directory must be the profile
    /// directory or lie beneath it.
    /// </summary>
    private void AuthorizeDebuggerLaunch(ProcessStartInfo startInfo)
    {
        var arguments = startInfo.Arguments ?? string.Empty;
        var blocked = new[]
        {
            Expnov.dM(), Expnov.dl(), Expnov.cv(), Expnov.jG(), Expnov.jg(), Expnov.jH()
        }.FirstOrDefault(mode => arguments.Contains(mode, StringComparison.OrdinalIgnoreCase));
        if (blocked is not null)
            throw new InvalidDataException(Expnov.jh() + blocked);

        ValidateJavaAgent(arguments);
        // These values are read from the launcher's own environment.
        var debuggerVariables = new[]
        {
            Expnov.cT(), Expnov.ct(), Expnov.cU()
        }.Where(static name => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name))).ToArray();
        if (debuggerVariables.Length != 0)
        {
            throw new InvalidDataException(
                Expnov.jI() + string.Join(Expnov.HF(), debuggerVariables));
        }

        // An empty working directory makes GetFullPath throw ArgumentException rather than
        // InvalidDataException.
        var workingDirectory = Path.GetFullPath(startInfo.WorkingDirectory);
        var gameDirectory = ResolveManagedPath(Expnov.ji() + _profile);
        // The appended separator stops a sibling such as ".../p2" from passing a prefix test for
        // ".../p"; the Equals check covers the directory itself.
        var allowed = gameDirectory.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!workingDirectory.Equals(gameDirectory, StringComparison.OrdinalIgnoreCase)
            && !workingDirectory.StartsWith(allowed, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(Expnov.jJ() + _profile + Expnov.jj());
        }
    }

    /// <summary>
    /// Each call creates a fresh folder named by a new GUID under local application data, with
    /// three subfolders, and points each matching handle in the arguments at one of them, so two
    /// launches never share these folders.
    /// </summary>
    private static void ConfigureCrashDumpIsolation(ProcessStartInfo startInfo)
    {
        var localState = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), Expnov.BE(), Expnov.cn(),
            Guid.NewGuid().ToString(Expnov.Gv()));
        var roots = new[]
        {
            (Expnov.jO(), Path.Combine(localState, Expnov.cm())),
            (Expnov.jo(), Path.Combine(localState, Expnov.cP())),
            (Expnov.jP(), Path.Combine(localState, Expnov.cl()))
        };

        var arguments = startInfo.Arguments ?? string.Empty;
        foreach (var (handle, directory) in roots)
        {
            // Directories are created even when the handle is absent from the arguments.
            Directory.CreateDirectory(directory);
            arguments = ReplaceHandle(arguments, handle, directory);
        }

        startInfo.Arguments = arguments;
    }

    /// <summary>
    /// Replaces only the value after the first occurrence of the handle. Example: with handle
    /// "--dir=" and arguments "--dir=old --x", end lands after "=" and the separator is the space,
    /// giving "--dir=NEW --x".
    /// </summary>
    private static string ReplaceHandle(string arguments, string handle, string directory)
    {
        var start = arguments.IndexOf(handle, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return arguments;

        // A quote just before the handle means the value ends at the next quote; otherwise it ends
        // at the next whitespace or at the end of the string.
        var quoted = start > 0 && arguments[start - 1] == '"';
        var end = start + handle.Length;
        var separator = quoted ? arguments.IndexOf('"', end) : arguments.IndexOfAny([' ', '\t', '\r', '\n'], end);
        if (separator < 0) separator = arguments.Length;

        // An unquoted value that contains a space is wrapped in the iP text on both sides; a value
        // already inside quotes is inserted as it is.
        var replacement = quoted || !directory.Contains(' ') ? directory : Expnov.iP() + directory + Expnov.iP();
        return arguments[..end] + replacement + arguments[separator..];
    }

    /// <summary>
    /// Prepends the aY text only when the ax text does not occur anywhere in the arguments, case
    /// ignored.
    /// </summary>
    private static void ProtectLaunchArguments(ProcessStartInfo startInfo)
    {
        var arguments = startInfo.Arguments ?? string.Empty;
        if (!arguments.Contains(Expnov.ax(), StringComparison.OrdinalIgnoreCase))
            startInfo.Arguments = Expnov.aY() + arguments;
    }

    /// <summary>
    /// Accepts either no dL argument or exactly one; a second occurrence throws. The path after it
    /// is cut at the next quote or whitespace and before any '='. It must begin with the jL prefix
    /// once made relative to the client root, and it must match its manifest size and hash.
    /// </summary>
    private void ValidateJavaAgent(string arguments)
    {
        var start = arguments.IndexOf(Expnov.dL(), StringComparison.OrdinalIgnoreCase);
        if (start < 0) return;
        if (arguments.IndexOf(Expnov.dL(), start + Expnov.dL().Length, StringComparison.OrdinalIgnoreCase) >= 0)
            throw new InvalidDataException(Expnov.jK());

        var quoted = start > 0 && arguments[start - 1] == '"';
        var end = start + Expnov.dL().Length;
        var pathEnd = quoted ? arguments.IndexOf('"', end) : arguments.IndexOfAny([' ', '\t', '\r', '\n'], end);
        if (pathEnd < 0) pathEnd = arguments.Length;

        // Example: for a value "dir/file=opt", the path part is "dir/file" and "=opt" is ignored.
        var assignment = arguments[end..pathEnd];
        var separator = assignment.IndexOf('=');
        var rawPath = separator >= 0 ? assignment[..separator] : assignment;
        string full;
        // GetFullPath resolves a relative path against the launcher's current directory, not
        // against StartInfo.WorkingDirectory.
        try { full = Path.GetFullPath(rawPath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { throw new InvalidDataException(Expnov.jk(), ex); }

        var relative = NormalizeRelative(Path.GetRelativePath(_clientRoot, full));
        if (!relative.StartsWith(Expnov.jL(), StringComparison.OrdinalIgnoreCase)
            || !_expected.TryGetValue(relative, out var expected)
            || !Matches(full, expected))
        {
            throw new InvalidDataException(Expnov.jl());
        }
    }

    /// <summary>
    /// Deletes files that match the jm pattern anywhere under the jM directory, but only when the
    /// parent folder is named jN and every character after the first three is a digit. Example: a
    /// five-character name ending in two digits is deleted, while a three-character name is
    /// skipped. Any delete failure aborts Start.
    /// </summary>
    private void DeleteStaleLaunchSupervisors()
    {
        var root = ResolveManagedPath(Expnov.jM());
        if (!Directory.Exists(root)) return;

        foreach (var file in Directory.EnumerateFiles(root, Expnov.jm(), SearchOption.AllDirectories))
        {
            var parent = Path.GetFileName(Path.GetDirectoryName(file));
            var name = Path.GetFileNameWithoutExtension(file);
            if (!string.Equals(parent, Expnov.jN(), StringComparison.OrdinalIgnoreCase)
                || name.Length <= 3 || !name[3..].All(char.IsDigit))
            {
                continue;
            }

            try
            {
                // Clearing the attributes first lets a read-only file be deleted.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            catch (Exception ex) { throw new InvalidDataException(Expnov.jn(), ex); }
        }
    }

    /// <summary>
    /// Works in two passes. First it hashes every expected file, with at most four reads at once.
    /// Then it walks each watch root and flags unlisted files: a file passes only if it has a
    /// listed extension and is in the manifest, so a portable executable with another extension is
    /// reported even when listed. Severe findings from IntegrityScanModel are added to the
    /// violations.
    /// </summary>
    private async Task VerifyInstallation(CancellationToken cancellationToken)
    {
        var violations = new List<string>();
        var violationsLock = new object();
        using var scanLimit = new SemaphoreSlim(4);
        await Task.WhenAll(_expected.Values.Select(async file =>
        {
            // WaitAsync sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await scanLimit.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!Matches(ResolveManagedPath(file.Path), file))
                {
                    // The lock is needed because these lambdas finish on different threads; the
                    // later walk adds without it because it runs after WhenAll.
                    lock (violationsLock) violations.Add(file.Path);
                }
            }
            finally
            {
                scanLimit.Release();
            }
        })).ConfigureAwait(false);

        var known = _expected.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var root in _watchRoots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fullRoot = ResolveManagedPath(root);
            if (!Directory.Exists(fullRoot)) continue;

            foreach (var item in Directory.EnumerateFiles(fullRoot, Expnov.bK(), SearchOption.AllDirectories))
            {
                var protectedExtension = ProtectedExtensions.Contains(Path.GetExtension(item));
                if (!protectedExtension && !IsPortableExecutable(item))
                    continue;

                var relative = NormalizeRelative(Path.GetRelativePath(_clientRoot, item));
                if (known.Contains(relative) && protectedExtension)
                    continue;

                violations.Add(relative);
            }
        }

        var findings = await new IntegrityScanModel().Run(_clientRoot, cancellationToken).ConfigureAwait(false);
        foreach (var d in findings)
        {
            // Only findings whose Severity equals the Bc value become violations; the others are
            // ignored.
            if (d.Severity == Expnov.Bc())
            {
                violations.Add(
                    $"{Expnov.Bg()}{d.Category}{Expnov.Bh()}{Path.GetFileName(d.Path)}{Expnov.dg()}{d.Description}{Expnov.bJ()}");
            }
        }

        if (violations.Count != 0)
        {
            // Duplicates are removed with case ignored, and at most eight entries go into the
            // message.
            var evidence = string.Join(Expnov.mx(), violations.Distinct(StringComparer.OrdinalIgnoreCase).Take(8));
            throw new InvalidDataException(Expnov.mY() + evidence + Expnov.my());
        }
    }

    /// <summary>
    /// Creates one recursive watcher per existing root, reporting name, size and write changes. An
    /// Error event, such as an internal buffer overflow, becomes a synthetic event named with the
    /// js text, which MaterialIntegrityChanged always treats as a change.
    /// </summary>
    private void WatchProtectedFiles(IEnumerable<string> roots)
    {
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var fullRoot = ResolveManagedPath(root);
            if (!Directory.Exists(fullRoot)) continue;

            var watcher = new FileSystemWatcher(fullRoot)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                               | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            watcher.Changed += (_, eventArgs) => OnMaterial(eventArgs);
            watcher.Created += (_, eventArgs) => OnMaterial(eventArgs);
            watcher.Deleted += (_, eventArgs) => OnMaterial(eventArgs);
            watcher.Renamed += (_, eventArgs) => OnMaterial(eventArgs);
            watcher.Error += (_, _) => OnMaterial(new FileSystemEventArgs(
                WatcherChangeTypes.All, fullRoot, Expnov.js()));
            _watchers.Add(watcher);
        }
    }

    /// <summary>
    /// Returns at once, so the watcher's callback thread is not held during the wait and the
    /// hashing.
    /// </summary>
    private void OnMaterial(FileSystemEventArgs eventArgs)
    {
        _ = Task.Run(() => ProcessMaterial(eventArgs));
    }

    private void ProcessMaterial(FileSystemEventArgs eventArgs)
    {
        try
        {
            // Waiting four seconds lets a burst of writes settle before the file is checked.
            Thread.Sleep(4_000);
            var key = eventArgs.FullPath ?? eventArgs.Name ?? string.Empty;
            // A Changed event for a path found unchanged within the last 20 seconds, and not
            // written since that check, is skipped, so repeated Changed events for one unaltered
            // file do not rehash it each time. Ticks are 100 ns units, so 20 s is 200,000,000
            // ticks.
            if (!string.IsNullOrWhiteSpace(key)
                && eventArgs.ChangeType == WatcherChangeTypes.Changed
                && _sourceStamps.TryGetValue(key, out var accepted)
                && new TimeSpan(DateTime.UtcNow.Ticks - accepted) < TimeSpan.FromSeconds(20)
                && File.GetLastWriteTimeUtc(key).Ticks < accepted)
            {
                return;
            }
            // The stamp is taken before the check, so a write made during hashing carries a later
            // time and is not skipped next time.
            var checkedAt = DateTime.UtcNow.Ticks;
            if (!MaterialIntegrityChanged(eventArgs))
            {
                if (!string.IsNullOrWhiteSpace(key)) _sourceStamps[key] = checkedAt;
                return;
            }
            // Only the first confirmed change gets past this point; later tasks return here, so
            // there is at most one log line and one kill.
            if (Interlocked.Exchange(ref _tampered, 1) != 0) return;

            // If writing the log throws, the outer catch ends the task and the evidence and kill
            // below are skipped.
            var log = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), Expnov.BE(), Expnov.jp());
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            File.AppendAllText(log, $"{DateTimeOffset.UtcNow.ToString(Expnov.Is())}{Expnov.jQ()}{eventArgs.ChangeType}{Expnov.GX()}{eventArgs.FullPath}{Environment.NewLine}");
            try
            {
                // Each report has its own empty catch, so a failure in the first one does not stop
                // the second report or the kill.
                ClientAntiCheatMonitor.AddFactEvidence(
                    Expnov.jq(), Expnov.Bc(), 0.95,
                    new
                    {
                        changeType = eventArgs.ChangeType.ToString(),
                        path = eventArgs.FullPath,
                        detector = Expnov.jR()
                    });
            }
            catch { }
            try
            {
                ClientAntiCheatMonitor.AddFactEvidence(Expnov.jr(), Expnov.jq(),
                    eventArgs.FullPath ?? eventArgs.Name ?? Expnov.jS());
                var game = _process;
                // Kill(true) ends the whole process tree; if the game exits between the HasExited
                // check and the kill, the exception is caught.
                if (game is not null && !game.HasExited) game.Kill(true);
            }
            catch { }
        }
        catch { }
    }

    /// <summary>
    /// Returns true for the synthetic error event and for paths that cannot be made relative.
    /// Returns false for empty paths, and for files that no longer exist unless the event is a
    /// delete or rename.
    /// </summary>
    private bool MaterialIntegrityChanged(FileSystemEventArgs eventArgs)
    {
        if (string.Equals(eventArgs.Name, Expnov.js(), StringComparison.OrdinalIgnoreCase))
            return true;
        var path = eventArgs.FullPath;
        if (string.IsNullOrWhiteSpace(path)) return false;

        var extension = Path.GetExtension(path);
        var watched = ProtectedExtensions.Contains(extension);
        string relative;
        try { relative = NormalizeRelative(Path.GetRelativePath(_clientRoot, path)); }
        catch { return true; }

        var change = eventArgs.ChangeType;
        // Deletes and renames only matter for files listed in the manifest. For a rename, FullPath
        // is the new name and OldFullPath the old one; either being listed counts.
        if (change.HasFlag(WatcherChangeTypes.Deleted) || eventArgs is RenamedEventArgs)
            return _expected.ContainsKey(relative) || (eventArgs is RenamedEventArgs renamed
                && _expected.ContainsKey(NormalizeRelative(Path.GetRelativePath(_clientRoot, renamed.OldFullPath))));

        // A Created or Changed event for a file that is already gone counts as no change.
        if (!File.Exists(path)) return false;
        // A file without a listed extension counts only if it is a portable executable.
        if (!watched) return IsPortableExecutable(path);
        if (_expected.TryGetValue(relative, out var expected))
        {
            // A hash mismatch counts as a change; so does a failure to open or read the file, such
            // as when it is locked for writing.
            try { return !Matches(path, expected); }
            catch { return true; }
        }

        // A listed-extension file that is not in the manifest counts when it is created or
        // changed.
        return change.HasFlag(WatcherChangeTypes.Created) || change.HasFlag(WatcherChangeTypes.Changed);
    }

    /// <summary>
    /// Verifies RSA PKCS#1 v1.5 over SHA-256 of the exact downloaded bytes; signature text that is
    /// not Base64 after trimming throws InvalidDataException wrapping the FormatException.
    /// </summary>
    private static void VerifySignature(byte[] payload, string signature)
    {
        byte[] signatureBytes;
        try { signatureBytes = Convert.FromBase64String(signature.Trim()); }
        catch (FormatException exception) { throw new InvalidDataException(Expnov.jU(), exception); }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(Expnov.ju());
        if (!rsa.VerifyData(payload, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException(Expnov.jV());
    }

    private static void ValidateManifest(IntegrityManifest manifest)
    {
        // Either profile passes here; Start then demands the one that matches the game profile.
        if (manifest.Schema != 1 || (!string.Equals(manifest.Profile, Expnov.je(), StringComparison.Ordinal)
                && !string.Equals(manifest.Profile, Expnov.jB(), StringComparison.Ordinal))
            || manifest.Files.Count == 0 || manifest.WatchRoots.Count == 0)
            throw new InvalidDataException(Expnov.jv());

        var now = DateTimeOffset.UtcNow;
        // GeneratedAt may run up to ten minutes ahead of the local clock; an expiry equal to now
        // already fails.
        if (manifest.GeneratedAt > now.AddMinutes(10) || manifest.ExpiresAt <= now)
            throw new InvalidDataException(Expnov.jW());
        // Duplicates are found after normalization with case ignored and across all platforms, so
        // "a\b" and "A/b" clash even when tagged for different platforms.
        if (manifest.Files.GroupBy(file => NormalizeRelative(file.Path), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1) is not null)
            throw new InvalidDataException(Expnov.jw());
        foreach (var file in manifest.Files)
        {
            // The hash must be exactly 64 hex characters, the length of a SHA-256 digest in hex;
            // either case is accepted, since Matches compares ignoring case.
            if (file.Size < 0 || file.Sha256.Length != 64 || file.Sha256.Any(character => !Uri.IsHexDigit(character)))
                throw new InvalidDataException(Expnov.jX());
        }
    }

    /// <summary>
    /// Joins a relative path to the client root and throws unless the full result lies strictly
    /// below the root; the root itself fails the prefix test.
    /// </summary>
    private string ResolveManagedPath(string relativePath)
    {
        var normalized = NormalizeRelative(relativePath);
        var resolved = Path.GetFullPath(Path.Combine(
            _clientRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
        var allowed = _clientRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                      + Path.DirectorySeparatorChar;
        if (!resolved.StartsWith(allowed, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Expnov.jx());
        return resolved;
    }

    /// <summary>
    /// Compares the size first, so a file of the wrong length is rejected without being read.
    /// Otherwise it hashes the whole file with a 1 MiB buffer and compares hex ignoring case. With
    /// FileShare.Read, the open fails if another process holds the file for writing, and that
    /// IOException reaches the caller.
    /// </summary>
    private static bool Matches(string path, ManifestFile expected)
    {
        if (!File.Exists(path)) return false;
        var length = new FileInfo(path).Length;
        if (length != expected.Size) return false;

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream))
            .Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns one of six fixed identifiers for Windows, macOS or Linux, split into Arm64 and every
    /// other architecture; any other OS gets the KB prefix plus the OS description.
    /// </summary>
    private static string CurrentPlatformId()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? Expnov.jy() : Expnov.jY();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? Expnov.jz() : Expnov.jZ();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? Expnov.Ka() : Expnov.KA();
        return Expnov.KB() + RuntimeInformation.OSDescription;
    }

    /// <summary>
    /// A profile counts as remote when its relative path contains the je text (case ignored) or any
    /// of its files, once normalized, lies in a directory that starts with the mt text.
    /// </summary>
    private static bool IsRemoteProfile(ProfileReadInfoDto profile)
    {
        if (!string.IsNullOrWhiteSpace(profile.ReleativePath)
            && profile.ReleativePath.Contains(Expnov.je(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return profile.Files.Any(file => NormalizeRelative(file.Directory)
            .StartsWith(Expnov.mt(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns backslashes into slashes and strips leading slashes, then throws for a rooted result
    /// or for any segment equal to the Kb text. Example: "\bin\a.dll" becomes "bin/a.dll", while
    /// "C:/x" stays rooted on Windows and throws.
    /// </summary>
    private static string NormalizeRelative(string value)
    {
        var normalized = value.Replace('\\', '/').TrimStart('/');
        if (Path.IsPathRooted(normalized) || normalized.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Contains(Expnov.Kb()))
            throw new InvalidDataException(Expnov.KC());
        return normalized;
    }

    /// <summary>
    /// Disposing the watchers stops new events, but tasks already queued by OnMaterial still run
    /// and may still kill the stored process.
    /// </summary>
    public void Dispose()
    {
        foreach (var watcher in _watchers) watcher.Dispose();
        _watchers.Clear();
    }

    /// <summary>
    /// The attributes fix the JSON property names; lists missing from the JSON default to empty, so
    /// ValidateManifest rejects them by count.
    /// </summary>
    private sealed class IntegrityManifest
    {
        [JsonPropertyName("schema")] public int Schema { get; set; }
        [JsonPropertyName("profile")] public string Profile { get; set; } = string.Empty;
        [JsonPropertyName("generatedAt")] public DateTimeOffset GeneratedAt { get; set; }
        [JsonPropertyName("expiresAt")] public DateTimeOffset ExpiresAt { get; set; }
        [JsonPropertyName("watchRoots")] public List<string> WatchRoots { get; set; } = [];
        [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = [];
    }

    /// <summary>
    /// Sha256 holds the hex digest of the whole file and Size its length in bytes; Start uses
    /// Platform to keep or drop the entry.
    /// </summary>
    private sealed class ManifestFile
    {
        [JsonPropertyName("path")] public string Path { get; set; } = string.Empty;
        [JsonPropertyName("platform")] public string Platform { get; set; } = string.Empty;
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    }
}
