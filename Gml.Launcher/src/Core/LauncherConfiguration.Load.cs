using System.Text.Json;

namespace Gml.Launcher.Core;

public sealed partial class LauncherConfiguration
{
    /// <summary>The settings file, looked for in the working folder, then beside the program.</summary>
    public const string FileName = "launcher.settings.json";

    /// <summary>
    /// Reads the JSON settings file (keys as the properties). A missing file gives the defaults; a
    /// file that can't be read or parsed gives the defaults and sets Error.
    /// </summary>
    private static LauncherConfiguration Load()
    {
        var path = new[] { Environment.CurrentDirectory, AppContext.BaseDirectory }
            .Select(folder => Path.Combine(folder, FileName)).FirstOrDefault(File.Exists);
        if (path is null)
            return new LauncherConfiguration();
        try
        {
            return JsonSerializer.Deserialize<LauncherConfiguration>(File.ReadAllText(path),
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip })
                   ?? new LauncherConfiguration();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            Error = $"{path}: {exception.Message}";
            return new LauncherConfiguration();
        }
    }
}
