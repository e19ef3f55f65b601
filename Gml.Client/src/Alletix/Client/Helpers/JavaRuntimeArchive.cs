/*
 * Unpacks a downloaded Java runtime archive, telling ZIP from gzipped tar by its first two bytes,
 * then returns the root folder of the single runtime inside it. EnsureExecutable is also used on
 * its own to add the user execute bit before a runtime is run.
 */
using System.IO.Compression;
using System.Formats.Tar;

namespace Alletix.Client.Helpers;

/// <summary>Распаковка Adoptium jre tar.gz (Linux/macOS) и jre .zip (Windows).</summary>
internal static class JavaRuntimeArchive
{
    internal static void EnsureExecutable(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path,
                File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
    }

    internal static string Extract(string archivePath, string destination, bool windows)
    {
        using var fs = File.OpenRead(archivePath);
        var header = new byte[2];
        // A file shorter than two bytes leaves zeros in header and so reaches the
        // unsupported-archive exception. The stream is rewound so that the extractors read from
        // the start.
        _ = fs.Read(header, 0, 2);
        fs.Position = 0;

        var isZip = header[0] == 0x50 && header[1] == 0x4B; // PK
        var isGzip = header[0] == 0x1F && header[1] == 0x8B;

        if (isZip)
        {
            ZipFile.ExtractToDirectory(fs, destination);
        }
        else if (isGzip)
        {
            using var gzip = new GZipStream(fs, CompressionMode.Decompress);
            TarFile.ExtractToDirectory(gzip, destination, overwriteFiles: false);
        }
        else
        {
            throw new InvalidDataException("Unsupported Java archive (expected ZIP or tar.gz).");
        }

        var javaFileName = windows ? "javaw.exe" : "java";
        var javaExecutables = Directory.EnumerateFiles(destination, javaFileName, SearchOption.AllDirectories)
            .Where(path => Path.GetFileName(Path.GetDirectoryName(path)) == "bin")
            .ToArray();
        // Only launchers whose parent folder is named bin count, and finding none or several
        // fails. The one found gives the runtime root two levels up, so <dest>/<top>/bin/java
        // gives <dest>/<top>.
        if (javaExecutables.Length != 1)
            throw new InvalidDataException("Java archive must contain exactly one runtime bin directory.");

        EnsureExecutable(javaExecutables[0]);
        return Path.GetDirectoryName(Path.GetDirectoryName(javaExecutables[0]))!;
    }

}
