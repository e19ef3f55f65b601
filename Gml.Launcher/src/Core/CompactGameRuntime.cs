using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Gml.Launcher.Core
{
    /// <summary>
    /// Launches Minecraft with the bundled Zulu Java runtime after verifying it against its manifest. The
    /// bundled runtime is optional so source checkouts keep their existing Java setup.
    /// </summary>
    public static class CompactGameRuntime
    {
        public const string DirectoryName = "zulu25.34.17-ca-jre25.0.3-win_x64";
        public const string ManifestSha256 = "B319DAE6876A11E28807D559402E6BFA6E81D9DF2D6DCC2314FA7E140879A796";

        /// <summary>
        /// Returns false when the bundled runtime is not used: not 64-bit Windows, or the folder is
        /// absent. Throws when the runtime is present but fails verification.
        /// </summary>
        public static bool Apply(Process process, string? launcherDirectory = null)
        {
            if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess)
                return false;

            var runtime = Path.Combine(launcherDirectory ?? AppContext.BaseDirectory, "runtime", DirectoryName);
            // A source run may be launched from an arbitrary working directory; keep the
            // automatic setup on the per-user retained runtime location.
            if (launcherDirectory is null && !Directory.Exists(runtime))
                runtime = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telrivan", "launcher", "runtime", DirectoryName);
            var manifest = Path.Combine(runtime, "telrivan-runtime.json");
            if (!Directory.Exists(runtime))
                return false;
            if (!File.Exists(manifest))
                throw new InvalidDataException("Не найден манифест Java. Обнови лаунчер.");
            var manifestBytes = File.ReadAllBytes(manifest);
            // The manifest hash is pinned here, so the list of files and their hashes cannot be
            // edited alongside the files.
            if (Convert.ToHexString(SHA256.HashData(manifestBytes)) != ManifestSha256)
                throw new InvalidDataException("Изменён манифест Java. Обнови лаунчер.");
            using var document = JsonDocument.Parse(manifestBytes);
            // Every manifest path must resolve inside the selected runtime before the child process starts.
            var root = Path.GetFullPath(runtime) + Path.DirectorySeparatorChar;
            foreach (var item in document.RootElement.GetProperty("files").EnumerateObject())
            {
                var file = Path.GetFullPath(Path.Combine(runtime, item.Name));
                // Reparse points are rejected so a link cannot redirect a verified path to content
                // outside the runtime.
                if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(file) || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Повреждены файлы Java. Обнови лаунчер.");
                using var input = File.OpenRead(file);
                var hash = Convert.ToHexString(SHA256.HashData(input));
                // This is an ordinal, case-sensitive comparison. Manifest hashes must be uppercase
                // hex, as ToHexString produces.
                if (hash != item.Value.GetString())
                    throw new InvalidDataException($"Изменён файл Java: {item.Name}. Обнови лаунчер.");
            }

            process.StartInfo.FileName = Path.Combine(runtime, "bin", "javaw.exe");
            // Existing JAVA_TOOL_OPTIONS are kept. Each flag is appended only if absent, so
            // calling Apply twice adds no duplicates.
            process.StartInfo.Environment.TryGetValue("JAVA_TOOL_OPTIONS", out var existing);
            var options = existing ?? "";
            // Both values only affect this launched process.
            if (!options.Contains("UseCompactObjectHeaders", StringComparison.Ordinal)) options += " -XX:+UseCompactObjectHeaders";
            if (!options.Contains("--enable-native-access=", StringComparison.Ordinal)) options += " --enable-native-access=ALL-UNNAMED";
            process.StartInfo.Environment["JAVA_TOOL_OPTIONS"] = options.Trim();
            return true;
        }
    }
}
