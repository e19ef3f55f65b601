/*
 * Runs the real MinecraftLaunchService against StubHost. InitializeAsync starts the host, points
 * the NeoForge mirror URL at it, sets the data directory to a new temp folder, fetches the modpack
 * manifest through ObvoTiaApiService and saves fixed settings of 1024 MB. Each test then launches
 * through Play and reads either the file the started client writes or the progress log. Between
 * them the tests cover a first install, a skipped reinstall, a refused hash and a fallback to the
 * local install.
 */
using Backend.Stub;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.Models.ObvoTia;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Gml.Launcher.Tests;

public class LaunchTests : IAsyncLifetime
{
    /// <summary>
    /// Keeps each progress description, so a test can search the launch log as a list of strings.
    /// </summary>
    private sealed class Log : List<string>, IProgress<LaunchProgress>
    {
        public void Report(LaunchProgress value) => Add(value.Description);
    }

    private WebApplication _backend = null!;
    private ModpackResponse _manifest = null!;
    private MinecraftLaunchService _service = null!;

    /// <summary>
    /// xUnit runs this once for each test instance, so every test gets its own host, data directory
    /// and settings.
    /// </summary>
    public async Task InitializeAsync()
    {
        _backend = StubHost.Build(["--urls", "http://127.0.0.1:0"], Path.Combine(AppContext.BaseDirectory, "data.json"));
        await _backend.StartAsync();
        var uri = new Uri(_backend.Urls.First());
        // Both values go into the shared LauncherConfiguration.Current, so the launch downloads
        // from the host and installs into a temporary folder.
        LauncherConfiguration.Current.NeoForgeMirrorUrl = uri.ToString();
        LauncherConfiguration.Current.DataDirectory = Directory.CreateTempSubdirectory("launch").FullName;
        _manifest = await new ObvoTiaApiService(uri).GetModpackManifestAsync();
        var system = new SystemService();
        var settings = new SettingsService(new MemoryStorageService(), system);
        // Dynamic RAM is off and the value is fixed, so the client's -Xmx argument can be asserted
        // as 1024M.
        await settings.SaveSettings(new SettingsInfo { JvmPreset = JvmPresets.LowEnd, IsDynamicRam = false, RamValue = 1024 });
        _service = new MinecraftLaunchService(system, settings);
    }

    public Task DisposeAsync() => _backend.DisposeAsync().AsTask();

    /// <summary>
    /// The install target is the data directory, then "game data", then the profile name.
    /// </summary>
    private static string Game => Path.Combine(LauncherConfiguration.Current.DataDirectory, "game data", LauncherConfiguration.Current.ProfileName);

    /// <summary>
    /// Copies the fetched manifest into a launch config; a given sha256 replaces the manifest's
    /// hash.
    /// </summary>
    private ModpackLaunchConfig Manifest(string? sha256 = null) => new()
    {
        Version = _manifest.Version, MinecraftVersion = _manifest.MinecraftVersion, LoaderVersion = _manifest.LoaderVersion,
        ModsArchiveUrl = _manifest.ModsArchiveUrl, Size = _manifest.Size, Sha256 = sha256 ?? _manifest.Sha256,
        ServerIp = _manifest.ServerIp, ServerPort = _manifest.ServerPort, RecommendedRamMb = _manifest.RecommendedRamMb
    };

    private async Task<Log> Play(ModpackLaunchConfig modpack, bool repair = false)
    {
        var log = new Log();
        // default is the cancellation token and repair is passed as forceReinstall.
        using var process = await _service.LaunchAsync("Steve", modpack, log, default, repair);
        // Waiting for the exit makes sure the client has finished writing before the test reads
        // its output.
        await process!.WaitForExitAsync();
        return log;
    }

    [Fact]
    public async Task PlayInstallsTheModpackAndNeoForgeAndStartsTheClientWithNameMemoryAndServer()
    {
        await Play(Manifest());
        var written = File.ReadAllText(Path.Combine(Game, "standin-client.txt"));
        Assert.Contains("username=Steve", written);
        Assert.Contains($"gameDir={Game}", written);
        Assert.Contains("-Xmx1024M", written);
        Assert.Contains("server=127.0.0.1:25571", written);
        Assert.True(File.Exists(Path.Combine(Game, "mods", "standin-mod-1.0.jar")));
        Assert.Contains("MODPACK_INSTALLED", _service.GetDiagnosticsText());
        // The visual-compatibility state lies beside the game folder, written with a trailing separator or not.
        var state = Path.Combine(Path.GetDirectoryName(Game)!, ".telrivan-performance", Path.GetFileName(Game) + "-visual-compat.json");
        Assert.Equal((state, state), (VisualCompatibilityPreferences.StatePath(Game), VisualCompatibilityPreferences.StatePath(Game + Path.DirectorySeparatorChar)));
    }

    [Fact]
    public async Task InstalledPacksAreKeptBadHashesRefusedAndAMissingManifestNeedsALocalInstall()
    {
        // An empty config counts as a missing manifest, and with nothing installed yet the launch
        // throws ManifestUnavailableCode.
        var missing = await Assert.ThrowsAsync<MinecraftException>(() => Play(new ModpackLaunchConfig()));
        Assert.Equal(ModpackUpdateService.ManifestUnavailableCode, missing.Code);

        await Play(Manifest());
        // A second launch of the same version finds the install and logs neither of the two
        // excluded markers.
        var again = await Play(Manifest());
        Assert.Contains("Проверенная сборка 1 уже установлена", again);
        Assert.DoesNotContain(again, line => line.Contains("NeoForge") || line.Contains("Попытка"));

        // With repair on, a hash that differs from the manifest's makes the launch reject the
        // archive with HashMismatchCode.
        var mismatch = await Assert.ThrowsAsync<MinecraftException>(() => Play(Manifest(new string('0', 64)), repair: true));
        Assert.Equal(ModpackUpdateService.HashMismatchCode, mismatch.Code);

        // Even after the refused repair, an empty config launches from the pack installed earlier.
        Assert.Contains(await Play(new ModpackLaunchConfig()), line => line.StartsWith("Локальная сборка 1"));
    }
}
