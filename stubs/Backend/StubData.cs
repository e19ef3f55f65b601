// Stand-in data for the backend stub: data.json read once at start.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend.Stub;

public sealed class StubData
{
    public required JsonObject Root { get; init; }
    public required string Folder { get; init; }

    public static StubData Load(string path) => new()
    {
        Root = JsonNode.Parse(File.ReadAllText(path))!.AsObject(),
        Folder = Path.GetDirectoryName(Path.GetFullPath(path))!
    };
}
