/*
 * Contract for keyed value storage, saving records, and reading recent logs.
 */
namespace Gml.Launcher.Core.Services;

public interface IStorageService
{
    Task SetAsync<T>(string key, T value, CancellationToken? token = null);
    Task<T?> GetAsync<T>(string key);

    Task<int> SaveRecord<T>(T value);

    /// <summary>
    /// rowCount sets how many log rows are read.
    /// </summary>
    Task<string> GetLogsAsync(int rowCount);
}
