/*
 * Keeps values as JSON strings in a process-local concurrent dictionary, so nothing survives a
 * restart. SetAsync overwrites any earlier value for the key, and GetAsync returns default(T) for
 * an unknown key. SaveRecord and GetLogsAsync store nothing.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Gml.Launcher.Core.Services;

public class MemoryStorageService : IStorageService
{
    readonly ConcurrentDictionary<string, string> _storage = new();

    public Task SetAsync<T>(string key, T value, CancellationToken? token = null)
    {
        // Storing JSON text means each GetAsync builds a new object, so callers never share one
        // instance.
        _storage[key] = JsonSerializer.Serialize(value);
        return Task.CompletedTask;
    }

    public Task<T> GetAsync<T>(string key)
    {
        if (_storage.TryGetValue(key, out var json))
        {
            return Task.FromResult(JsonSerializer.Deserialize<T>(json));
        }

        return Task.FromResult(default(T));
    }

    public Task<int> SaveRecord<T>(T record)
    {
        return Task.FromResult(0);
    }

    public Task<string> GetLogsAsync(int rowCount = 100)
    {
        return Task.FromResult(string.Empty);
    }
}
