/*
 * Checks that the in-memory storage keeps its own copy of a stored value and returns null for an
 * unknown key.
 */
using Gml.Launcher.Core.Services;
using Xunit;

namespace Gml.Launcher.Tests;

public class StorageTests
{
    [Fact]
    public async Task StoredValueComesBackAsACopyAndMissingKeyGivesDefault()
    {
        var storage = new MemoryStorageService();
        var list = new List<int> { 1, 2 };
        await storage.SetAsync("Key", list);
        // Changing the list after storing it must not change what was stored.
        list.Add(3);

        Assert.Equal(new[] { 1, 2 }, await storage.GetAsync<List<int>>("Key"));
        Assert.Null(await storage.GetAsync<List<int>>("Missing"));
    }
}
