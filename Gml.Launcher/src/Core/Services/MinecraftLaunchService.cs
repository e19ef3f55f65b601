/*
 * Runs a launch as ordered stages: the modpack is made ready, NeoForge is installed or repaired,
 * the version JSON chain is turned into a command line, and Java is found unless the bundled
 * runtime applies. The stage variable follows these steps, so an unexpected failure is rethrown as
 * a MinecraftException whose code names the stage reached. Settings supply the memory plan, and
 * the system service supplies the folders, memory and OS. The log and diagnostics helpers read the
 * same game folder without creating it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Alletix.Client.Helpers;
using Alletix.Dto.Profile;
using Gml.Client.Helpers;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.Models;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Installs the modpack and NeoForge into the profile's game folder ("game data/ProfileName" under
/// the data folder) and starts the game from its version JSONs with a Java found on this machine.
/// </summary>
public sealed class MinecraftLaunchService(ISystemService systemService, ISettingsService settingsService) : IMinecraftLaunchService
{
    private readonly ModpackUpdateService _modpacks = new();
    /// <summary>
    /// One client with an hour's timeout serves the large NeoForge package and vanilla jar
    /// downloads.
    /// </summary>
    private readonly HttpClient _http = DirectHttp.CreateClient(TimeSpan.FromHours(1));

    /// <summary>
    /// Log and diagnostics lookups pass false, so they don't create the game folder.
    /// </summary>
    public string GetGameLogsDirectory() => Path.Combine(GameDirectory(false), "logs");

    public string GetDiagnosticsText() => _modpacks.GetDiagnosticsText(GameDirectory(false));

    public async Task<Process?> LaunchAsync(string username, ModpackLaunchConfig modpack, IProgress<LaunchProgress>? progress = null,
        CancellationToken cancellationToken = default, bool forceReinstall = false)
    {
        // Names the step in progress, which the catch below turns into the error code; for
        // example, a failure while reading version JSONs gives LAUNCH_LAUNCH.
        var stage = "folder";
        try
        {
            var root = systemService.GetApplicationFolder();
            // A legacy client tree is copied into the data folder before the game folder is used.
            var legacy = LauncherConfiguration.Current.LegacyDataDirectory;
            // Migration runs only when a legacy data folder is configured, and it comes before the
            // game folder is opened so the copied files are there.
            if (!string.IsNullOrWhiteSpace(legacy))
            {
                AppDataClientMigration.Ensure(AppDataClientMigration.FindLegacyInstallation(legacy), root);
                AppDataClientMigration.ImportLegacySettings(legacy, root);
            }
            var game = GameDirectory(true);
            await _modpacks.EnsureReadyAsync(game, modpack, forceReinstall, progress, cancellationToken);

            stage = "neoforge";
            var version = NeoForgeMirror.ExpectedVersionName(modpack.LoaderVersion);
            // NeoForge is fetched and unpacked only when a reinstall is forced or the installed
            // files don't match the expected version.
            if (forceReinstall || !NeoForgeMirror.IsCompleteInstallation(game, version, modpack.MinecraftVersion))
            {
                Report(progress, "NeoForge", $"Загрузка NeoForge {modpack.LoaderVersion}...");
                await using var package = await _http.GetStreamAsync(NeoForgeMirror.PackageUrl(modpack.LoaderVersion), cancellationToken);
                NeoForgeMirror.ExtractPackage(package, game);
            }
            // Runs on every launch, even when nothing was downloaded.
            NeoForgeMirror.RepairVersionJson(game, version, modpack.MinecraftVersion);
            await NeoForgeMirror.EnsureVanillaClientJarAsync(game, modpack.MinecraftVersion, _http, cancellationToken);
            // The installation is checked again after the repair and jar steps. This error is
            // already a MinecraftException, so the catch lets it through unchanged.
            if (!NeoForgeMirror.IsCompleteInstallation(game, version, modpack.MinecraftVersion))
                throw new MinecraftException("NEOFORGE_INCOMPLETE", stage, "Установка NeoForge неполна. Выполните восстановление сборки.");

            stage = "launch";
            Report(progress, "Запуск", "Подготовка запуска Minecraft...");
            // The parent JSONs are read too, because a version JSON can inherit libraries and
            // arguments from the one it names.
            var versions = await ReadVersionsAsync(game, version, cancellationToken);
            var process = new Process { StartInfo = await BuildStartInfoAsync(username, modpack, game, version, versions) };
            NeoForgeMirror.PrepareNeoForgeClasspath(process.StartInfo, game, modpack.MinecraftVersion, modpack.LoaderVersion);
            MinecraftServerList.EnsureTelrivan(game);
            VisualCompatibilityPreferences.Apply(game);
            BotaniaClaimLaunchPreferences.Apply(game);
            // The bundled runtime (64-bit Windows) sets the executable itself; elsewhere Java is found here.
            if (!CompactGameRuntime.Apply(process))
            {
                stage = "java";
                // The Java major comes from the first version JSON in the chain that states
                // javaVersion.majorVersion, else it is detected from the Minecraft version.
                process.StartInfo.FileName = FindJava(root, versions.Select(json => (int?)json["javaVersion"]?["majorVersion"]).FirstOrDefault(major => major is not null)
                    ?? JavaRuntimeService.DetectRequiredJavaVersion(new ProfileReadInfoDto { MinecraftVersion = modpack.MinecraftVersion }));
            }
            // Branding starts only after the process runs, since it is handed the started process.
            process.Start();
            GameWindowBranding.Start(process);
            return process;
        }
        catch (Exception exception) when (exception is not MinecraftException and not OperationCanceledException)
        {
            // Any other failure keeps its message but gets a stage code; for example, a failed
            // NeoForge download gives LAUNCH_NEOFORGE.
            throw new MinecraftException("LAUNCH_" + stage.ToUpperInvariant(), stage, exception.Message);
        }
    }

    /// <summary>The profile's game folder below the data folder, which the launch plays from.</summary>
    public static string ProfileGameFolder => Path.Combine("game data", LauncherConfiguration.Current.ProfileName);

    private string GameDirectory(bool create) => systemService.GetGameFolder(ProfileGameFolder, create);

    /// <summary>The version JSON and those it inherits from, the named version first.</summary>
    private static async Task<List<JsonObject>> ReadVersionsAsync(string game, string version, CancellationToken cancellationToken)
    {
        var chain = new List<JsonObject>();
        // Follows inheritsFrom until a JSON lacks it. For example, a loader version inheriting
        // from 1.21.1 reads versions/1.21.1/1.21.1.json next and stops there if that file names no
        // parent; a missing file throws.
        for (var id = version; id is not null; id = (string?)chain[^1]["inheritsFrom"])
            chain.Add(JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(game, "versions", id, id + ".json"), cancellationToken))!.AsObject());
        return chain;
    }

    private async Task<ProcessStartInfo> BuildStartInfoAsync(string username, ModpackLaunchConfig modpack, string game, string version, List<JsonObject> chain)
    {
        string? First(string name) => chain.Select(json => (string?)json[name]).FirstOrDefault(value => value is not null);
        // The jar is the first "jar" named in the chain, else the id of the last and most basic
        // version.
        var jar = First("jar") ?? (string)chain[^1]["id"]!;
        // Takes libraries from every JSON in the chain that their rules allow and that name an
        // artifact path, as local paths under libraries, and puts the game jar last; Distinct
        // drops exact duplicate paths.
        var classpath = chain.SelectMany(json => json["libraries"]?.AsArray() ?? [])
            .Where(library => Allowed(library!["rules"]) && library["downloads"]?["artifact"]?["path"] is not null)
            .Select(library => Path.Combine(game, "libraries", ((string)library!["downloads"]!["artifact"]!["path"]!).Replace('/', Path.DirectorySeparatorChar)))
            .Append(Path.Combine(game, "versions", jar, jar + ".jar")).Distinct();
        // Builds an offline id from the MD5 of "OfflinePlayer:" plus the name, so the same name
        // always gets the same id.
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
        // Sets the version nibble to 3 and the RFC 4122 variant bits, which makes a name-based
        // UUID; it is written as 32 lowercase hex digits with no dashes.
        hash[6] = (byte)(hash[6] & 0x0f | 0x30);
        hash[8] = (byte)(hash[8] & 0x3f | 0x80);
        // These are the values for ${name} placeholders in the JSON arguments; the player runs as
        // a legacy offline user, so the access token is a fixed "0".
        var values = new Dictionary<string, string>
        {
            ["auth_player_name"] = username, ["version_name"] = version, ["game_directory"] = game,
            ["assets_root"] = Path.Combine(game, "assets"), ["assets_index_name"] = First("assets") ?? modpack.MinecraftVersion,
            ["auth_uuid"] = Convert.ToHexString(hash).ToLowerInvariant(), ["auth_access_token"] = "0", ["clientid"] = "", ["auth_xuid"] = "",
            ["user_type"] = "legacy", ["version_type"] = "release", ["natives_directory"] = Path.Combine(game, "natives"),
            ["launcher_name"] = "ObvoTia", ["launcher_version"] = LauncherVersion.Current, ["classpath"] = string.Join(Path.PathSeparator, classpath),
            ["classpath_separator"] = Path.PathSeparator.ToString(), ["library_directory"] = Path.Combine(game, "libraries"),
            ["quickPlayMultiplayer"] = $"{modpack.ServerIp}:{modpack.ServerPort}"
        };
        // Memory and extra JVM flags come from the saved settings, the profile's recommended
        // memory and this machine's memory.
        var plan = JvmPresets.Resolve(await settingsService.GetSettings(), modpack.RecommendedRamMb, (int)systemService.GetMaxRam());
        var info = new ProcessStartInfo { WorkingDirectory = game, UseShellExecute = false };
        // Arguments go in this order: the memory flags, the plan's flags split on spaces, the jvm
        // arguments (inherited ones first), the main class, then the game arguments. Placeholders
        // are swapped in each argument separately, and one with no value stays as written, such as
        // ${unknown}.
        foreach (var argument in new[] { $"-Xms{plan.MinimumRamMb}M", $"-Xmx{plan.MaximumRamMb}M" }
                     .Concat(plan.Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                     .Concat(Arguments(chain, "jvm")).Append(First("mainClass")!).Concat(Arguments(chain, "game")))
            info.ArgumentList.Add(Regex.Replace(argument, @"\$\{(\w+)\}", match => values.GetValueOrDefault(match.Groups[1].Value, match.Value)));
        return info;
    }

    /// <summary>The inherited version's arguments of this kind first, each kept when its rules allow it.</summary>
    private static IEnumerable<string> Arguments(List<JsonObject> chain, string kind) =>
        chain.AsEnumerable().Reverse().SelectMany(json => json["arguments"]?[kind]?.AsArray() ?? [])
            .Where(argument => argument is JsonValue || Allowed(argument!["rules"]))
            .SelectMany(argument => argument is JsonValue ? [(string)argument!] : argument!["value"] is JsonArray many ? many.Select(value => (string)value!) : [(string)argument["value"]!]);

    /// <summary>
    /// Mojang's rules: none allows; otherwise the last matching rule's action decides. Of the
    /// features, only joining a server at start (is_quick_play_multiplayer) is on.
    /// </summary>
    private static bool Allowed(JsonNode? rules) => rules is not JsonArray list || list.Aggregate(false, (allowed, rule) =>
        ((string?)rule!["os"]?["name"] is not { } os || os == (OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux"))
        && (rule["features"] is not JsonObject features || features.All(feature => feature.Key == "is_quick_play_multiplayer" && (bool)feature.Value!))
            ? (string?)rule["action"] == "allow" : allowed);

    /// <summary>
    /// The runtime folder's Java first, then its java/javaw twin and (on Windows) the installed
    /// runtimes JavaLocator finds, then JAVA_HOME and PATH; the first that runs as this major wins.
    /// </summary>
    private string FindJava(string root, int major)
    {
        // On Windows, javaw.exe starts Java without a console window.
        var name = OperatingSystem.IsWindows() ? "javaw.exe" : "java";
        var expected = JavaRuntimeService.GetExpectedJavaPath(root, systemService.GetOsType(), major);
        var home = Environment.GetEnvironmentVariable("JAVA_HOME");
        // Candidates are tried in order: the expected runtime path, its twin, the bin folder of
        // JAVA_HOME, then each PATH folder. Null entries are skipped, and the first that passes
        // the version check wins; if none does, JAVA_NOT_FOUND is thrown.
        return new[] { expected, JavaLocator.FindReplacement(expected), string.IsNullOrWhiteSpace(home) ? null : Path.Combine(home, "bin", name) }
                   .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(folder => Path.Combine(folder, name)))
                   .FirstOrDefault(path => path is not null && JavaRuntimeService.IsJavaExecutableValid(path, major))
               ?? throw new MinecraftException("JAVA_NOT_FOUND", "java", $"Не найдена Java {major}. Установите её и повторите запуск.");
    }

    /// <summary>
    /// Every step reported here is indeterminate, with no percent.
    /// </summary>
    private static void Report(IProgress<LaunchProgress>? progress, string headline, string description) =>
        progress?.Report(new LaunchProgress { Headline = headline, Description = description, IsIndeterminate = true });
}
