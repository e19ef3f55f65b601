// Stand-in backend: what a launch downloads (issue: Play). Built in memory on first use: the modpack
// archive (GET /files/modpack.zip; its address, size and SHA-256 in the modpack manifest) and the
// NeoForge package (GET /download/neoforge/{loaderVersion}.zip, where NeoForgeMirrorUrl points). The
// package holds the vanilla and NeoForge version JSONs of data.json's "modpack" versions, the vanilla
// client jar carrying the stand-in game client (GameClient/Main.java, compiled with this machine's
// javac) and the marker jars the launcher checks for a complete NeoForge installation.
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Backend.Stub;

public static class FilesRoutes
{
    private const string NeoForm = "20240808.144430";
    private static readonly Lazy<byte[]> ClientClass = new(Compile);

    public static void MapFileRoutes(this WebApplication app, StubData data)
    {
        var modpack = data.Root["modpack"]!.AsObject();
        var files = new Lazy<(byte[] Modpack, byte[] Package)>(() => Build((string)modpack["minecraftVersion"]!, (string)modpack["loaderVersion"]!));
        app.MapGet("/api/launcher/modpack/manifest", (HttpRequest request) =>
        {
            var manifest = modpack.DeepClone().AsObject();
            manifest["modsArchiveUrl"] = $"{request.Scheme}://{request.Host}/files/modpack.zip";
            manifest["size"] = files.Value.Modpack.Length;
            manifest["sha256"] = Convert.ToHexString(SHA256.HashData(files.Value.Modpack)).ToLowerInvariant();
            return manifest;
        });
        app.MapGet("/files/modpack.zip", () => Results.File(files.Value.Modpack, "application/zip", enableRangeProcessing: true));
        app.MapGet("/download/neoforge/{file}", (string file) =>
            file == $"{modpack["loaderVersion"]}.zip" ? Results.File(files.Value.Package, "application/zip") : Results.NotFound());
    }

    private static byte[] Compile()
    {
        var output = Directory.CreateTempSubdirectory("standin-client").FullName;
        using var javac = Process.Start("javac", ["-d", output, Path.Combine(AppContext.BaseDirectory, "GameClient", "Main.java")]);
        javac.WaitForExit();
        if (javac.ExitCode != 0) throw new InvalidOperationException("javac could not compile the stand-in game client.");
        return File.ReadAllBytes(Path.Combine(output, "net", "minecraft", "client", "main", "Main.class"));
    }

    private static (byte[] Modpack, byte[] Package) Build(string minecraft, string loader)
    {
        var client = ClientClass.Value;
        // A client jar under 1 MB counts as broken for the launcher, hence the padding.
        var vanilla = Zip(("net/minecraft/client/main/Main.class", client), ("padding.bin", new byte[1_000_000]));
        var universal = Zip(("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\n"u8.ToArray()));
        var universalPath = $"net/neoforged/neoforge/{loader}/neoforge-{loader}-universal.jar";
        // The class file's major version tells the Java it runs on: 61 is Java 17.
        var java = (client[6] << 8 | client[7]) - 44;
        var sha1 = Convert.ToHexString(SHA1.HashData(vanilla)).ToLowerInvariant();
        var vanillaJson = $$"""
            { "id": "{{minecraft}}", "type": "release", "mainClass": "net.minecraft.client.main.Main", "assets": "17",
              "javaVersion": { "majorVersion": {{java}} }, "libraries": [],
              "downloads": { "client": { "url": "https://piston-data.mojang.com/v1/objects/{{sha1}}/client.jar", "sha1": "{{sha1}}", "size": {{vanilla.Length}} } },
              "arguments": {
                "game": ["--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                  "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}", "--accessToken", "${auth_access_token}",
                  { "rules": [{ "action": "allow", "features": { "is_quick_play_multiplayer": true } }], "value": ["--quickPlayMultiplayer", "${quickPlayMultiplayer}"] }],
                "jvm": ["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"] } }
            """;
        var neoForgeJson = $$"""
            { "id": "neoforge-{{loader}}", "inheritsFrom": "{{minecraft}}", "type": "release", "mainClass": "net.minecraft.client.main.Main",
              "arguments": { "game": ["--fml.neoForgeVersion", "{{loader}}", "--fml.neoFormVersion", "{{NeoForm}}", "--launchTarget", "neoforgeclient"], "jvm": [] },
              "libraries": [{ "name": "net.neoforged:neoforge:{{loader}}:universal", "downloads": { "artifact": { "path": "{{universalPath}}", "size": {{universal.Length}} } } }] }
            """;
        byte[] marker = [];
        var artifacts = $"libraries/net/minecraft/client/{minecraft}-{NeoForm}/client-{minecraft}-{NeoForm}";
        var package = Zip(
            ($"versions/{minecraft}/{minecraft}.json", Encoding.UTF8.GetBytes(vanillaJson)),
            ($"versions/{minecraft}/{minecraft}.jar", vanilla),
            ($"versions/neoforge-{loader}/neoforge-{loader}.json", Encoding.UTF8.GetBytes(neoForgeJson)),
            ($"libraries/{universalPath}", universal),
            ($"libraries/net/neoforged/neoforge/{loader}/neoforge-{loader}-client.jar",
                Zip(("net/minecraft/client/gui/screens/LoadingOverlay.class", marker), ("net/minecraft/server/MinecraftServer.class", marker))),
            (artifacts + "-srg.jar", Zip(("net/minecraft/client/gui/screens/LoadingOverlay.class", marker),
                ("net/minecraft/client/gui/screens/Overlay.class", marker), ("net/minecraft/server/MinecraftServer.class", marker))),
            (artifacts + "-extra.jar", Zip(("pack.png", marker), ("assets/minecraft/texts/splashes.txt", marker), ("assets/minecraft/atlases/blocks.json", marker))));
        var modpack = Zip(("mods/standin-mod-1.0.jar", universal), ("config/standin.toml", "enabled = true\n"u8.ToArray()));
        return (modpack, package);
    }

    private static byte[] Zip(params (string Name, byte[] Bytes)[] entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            foreach (var (name, bytes) in entries)
            {
                using var stream = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
                stream.Write(bytes);
            }
        return buffer.ToArray();
    }
}
