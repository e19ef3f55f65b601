/*
 * Keeps the chosen profile value in process-wide static state behind a lock and reads it from
 * storage at most once, until it becomes known. A set marks the value known at once and writes it
 * through to storage, so a later load never overwrites it.
 */
using System.Threading.Tasks;
using Gml.Launcher.Core.Services;

namespace Gml.Launcher.ViewModels.CaldaRio;

public static class HfVersionChoice
{
    private const string Key = "HfProfileChoice";

    private static readonly object Gate = new();
    private static bool _known;
    private static string? _value;

    public static async Task<string?> GetAsync(IStorageService? storage)
    {
        lock (Gate)
        {
            // Without storage this returns the cache as it is, possibly null, without marking the
            // value known.
            if (_known || storage == null)
            {
                return _value;
            }
        }

        var stored = await storage.GetAsync<string>(Key);
        lock (Gate)
        {
            // The lock is not held across the await; if SetAsync ran meanwhile, its value wins and
            // the stored read is discarded.
            if (!_known)
            {
                _value = stored;
                _known = true;
            }
            return _value;
        }
    }

    public static string? Peek()
    {
        lock (Gate)
        {
            return _value;
        }
    }

    public static Task SetAsync(IStorageService? storage, string? value)
    {
        lock (Gate)
        {
            _value = value;
            _known = true;
        }
        // With no storage, only the cache changes and a completed task is returned.
        return storage?.SetAsync(Key, value) ?? Task.CompletedTask;
    }
}
