/*
 * Watches the profile root recursively and increments a revision counter when a change touches the
 * profile directory, a manifest file, or a path that Within relates to a manifest entry. A
 * whitelisted path is ignored unless it is related to a manifest path in that way. If the watcher
 * cannot start, or it reports an error such as a buffer overflow, the tracker is marked
 * unreliable, and the shown code never resets that. IsDirty is true once any relevant change has
 * been counted or reliability has been lost. Watcher events arrive on other threads, so the
 * counters are read and written through Interlocked and Volatile.
 */
using Gml.Dto.Profile;

namespace Gml.Client.Helpers.Files;

public sealed class ProfileDirtyTracker : IDisposable
{
    private readonly ProfileFilePolicy _policy;
    /// <summary>
    /// Holds the normalized paths of the non-whitelisted manifest files, compared with PathComparer
    /// so they match the normalized relative paths built from events.
    /// </summary>
    private readonly HashSet<string> _manifestPaths;
    private readonly FileSystemWatcher? _watcher;
    private long _revision;
    /// <summary>
    /// 0 means reliable and 1 means unreliable. It is only ever set to 1.
    /// </summary>
    private int _unreliable;

    public ProfileDirtyTracker(ProfileReadInfoDto profile, string root)
    {
        _policy = new ProfileFilePolicy(profile, root);
        _manifestPaths = new HashSet<string>(
            profile.Files.Where(file => !_policy.IsWhitelisted(file.Directory))
                .Select(file => ProfileFilePolicy.Normalize(file.Directory)), ProfileFilePolicy.PathComparer);
        try
        {
            _watcher = new FileSystemWatcher(_policy.Root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size |
                               NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 32 * 1024
            };
            _watcher.Changed += OnChanged;
            _watcher.Created += OnChanged;
            _watcher.Deleted += OnChanged;
            _watcher.Renamed += OnRenamed;
            _watcher.Error += OnError;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
        {
            // If construction fails after the watcher was assigned, the watcher is disposed. In
            // every failing case the tracker then reports dirty rather than appearing clean with
            // no watcher.
            _watcher?.Dispose();
            Invalidate();
        }
    }

    public long Revision => Interlocked.Read(ref _revision);

    public bool IsReliable => Volatile.Read(ref _unreliable) == 0;

    /// <summary>
    /// A counted change or lost reliability both make the tracker dirty. Invalidate also increments
    /// the revision, so comparing Revision values alone detects it too.
    /// </summary>
    public bool IsDirty => Revision != 0 || !IsReliable;

    public void NotifyChanged(string fullPath)
    {
        try
        {
            var relative = ProfileFilePolicy.Normalize(Path.GetRelativePath(_policy.Root, fullPath));
            // Partial download files are skipped entirely.
            if (ProfileFilePolicy.IsDownloadPart(relative)) return;

            var guardedPath = _manifestPaths.Any(path => ProfileFilePolicy.Within(path, relative));
            if (_policy.IsWhitelisted(relative) && !guardedPath) return;

            // Strips ".disabled" so toggling a file still matches its manifest entry. For example,
            // "mods/a.jar.disabled" becomes "mods/a.jar".
            var normalized = relative.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)
                ? relative[..^".disabled".Length]
                : relative;
            // A change counts if it is inside the profile path, contains it, names a manifest file
            // (after stripping), or is related to a manifest path.
            var affects = ProfileFilePolicy.Within(relative, _policy.ProfileRelativePath) ||
                          ProfileFilePolicy.Within(_policy.ProfileRelativePath, relative) ||
                          _manifestPaths.Contains(normalized) ||
                          guardedPath;
            if (affects) Interlocked.Increment(ref _revision);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            // A path that cannot be made relative or normalized is not silently dropped. It makes
            // the whole tracker unreliable.
            Invalidate();
        }
    }

    public void NotifyRenamed(string oldFullPath, string newFullPath)
    {
        // Both paths are checked, so moving a file into or out of a tracked location is counted
        // either way.
        NotifyChanged(oldFullPath);
        NotifyChanged(newFullPath);
    }

    public void Invalidate()
    {
        Interlocked.Exchange(ref _unreliable, 1);
        Interlocked.Increment(ref _revision);
    }

    private void OnChanged(object sender, FileSystemEventArgs args)
    {
        // A Changed event on a real directory (not a reparse point) that is not in the manifest is
        // ignored, because a directory's timestamps move whenever its contents change. If the
        // attributes cannot be read, for example because the path was already deleted, the event
        // is counted.
        if (args.ChangeType == WatcherChangeTypes.Changed)
        {
            try
            {
                var relative = ProfileFilePolicy.Normalize(Path.GetRelativePath(_policy.Root, args.FullPath));
                var attributes = File.GetAttributes(args.FullPath);
                if (!_manifestPaths.Contains(relative) &&
                    (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory)
                    return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
        }

        NotifyChanged(args.FullPath);
    }

    private void OnRenamed(object sender, RenamedEventArgs args) => NotifyRenamed(args.OldFullPath, args.FullPath);
    private void OnError(object sender, ErrorEventArgs args) => Invalidate();
    public void Dispose() => _watcher?.Dispose();
}
