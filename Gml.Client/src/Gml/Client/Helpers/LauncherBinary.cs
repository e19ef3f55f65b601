/*
 * Helpers for the launcher executable: platform path comparison, setting the execute bit, and
 * reading the launcher version. On Windows the version comes from the file's version resource.
 * Elsewhere the file is scanned for a fixed byte marker that is preceded by the offset of a bundle
 * header. The entry assembly's version is then read from the metadata of its bundle entry.
 * Unrecognised or malformed files raise InvalidDataException.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Gml.Client.Helpers;

public static class LauncherBinary
{
    public static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static void EnsureExecutable(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Adds the owner execute bit and keeps every other mode bit unchanged.
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        }
    }

    public static Version? ReadVersion(string path, string? entryAssemblyName = null)
    {
        if (OperatingSystem.IsWindows()
            && Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out var windowsVersion))
        {
            return windowsVersion;
        }

        using var stream = File.OpenRead(path);
        var buffer = new byte[1024 * 1024];
        var signature = Convert.FromHexString("8B1202B96A612038727B930214D7A03213F5B9E6EFAE3318EE3B2DCE24B36AAE");
        var offset = -1L;
        // Searches at most the first 64 MiB, in 1 MiB chunks.
        var maxScan = Math.Min(stream.Length, 64L * 1024 * 1024);
        while (stream.Position < maxScan)
        {
            var read = stream.Read(buffer);
            var index = buffer.AsSpan(0, read).IndexOf(signature);
            // The marker needs at least eight bytes before it in the buffer, because those bytes
            // hold the header offset as an Int64.
            if (index >= 8)
            {
                offset = BitConverter.ToInt64(buffer, index - 8);
                break;
            }

            if (read < buffer.Length)
            {
                break;
            }

            // Stepping back 40 bytes (the 32-byte marker plus its 8-byte offset) makes chunks
            // overlap. A marker or offset split across a chunk boundary is then found whole in the
            // next read.
            stream.Seek(-40, SeekOrigin.Current);
        }

        if (offset <= 0 || offset >= stream.Length)
        {
            throw new InvalidDataException("Launcher has no supported single-file bundle");
        }

        stream.Position = offset;
        using var reader = new BinaryReader(stream);
        var format = reader.ReadUInt32();
        _ = reader.ReadUInt32();
        var count = reader.ReadInt32();
        // Example: format 6 with 250 entries passes. Format 1, a count of 0, or a count above
        // 10,000 is rejected before any entry is read.
        if (format is < 2 or > 6 || count is < 1 or > 10_000)
        {
            throw new InvalidDataException("Unsupported launcher bundle header");
        }

        _ = reader.ReadString();
        // After the identifier string, 40 further header bytes are skipped, which leaves the
        // reader at the first entry record.
        stream.Seek(40, SeekOrigin.Current);
        var candidateEntryName = entryAssemblyName ?? Assembly.GetEntryAssembly()?.GetName().Name;
        var expectedEntryName = candidateEntryName + ".dll";

        for (var index = 0; index < count; index++)
        {
            var entryOffset = reader.ReadInt64();
            var size = reader.ReadInt64();
            // Entry records carry a compressed size only from format 6 on. A value of 0 means the
            // entry is stored uncompressed.
            var compressedSize = format >= 6 ? reader.ReadInt64() : 0;
            reader.ReadByte();
            if (reader.ReadString() != expectedEntryName)
            {
                continue;
            }

            var length = compressedSize > 0 ? compressedSize : size;
            // Bounds are checked before allocating. The entry must lie wholly inside the file and
            // be at most 64 MiB, so the checked int cast below cannot overflow.
            if (entryOffset < 0 || length <= 0 || length > 64L * 1024 * 1024 || entryOffset > stream.Length - length)
            {
                throw new InvalidDataException("Invalid launcher assembly entry");
            }

            stream.Position = entryOffset;
            using var entry = new MemoryStream(reader.ReadBytes(checked((int)length)));
            using var decompressed = new MemoryStream();
            if (compressedSize > 0)
            {
                using var deflate = new DeflateStream(entry, CompressionMode.Decompress, leaveOpen: true);
                deflate.CopyTo(decompressed);
                decompressed.Position = 0;
            }

            // The version is taken from the entry's assembly metadata, not from any file
            // attribute.
            using var image = new PEReader(compressedSize > 0 ? decompressed : entry);
            return image.GetMetadataReader().GetAssemblyDefinition().Version;
        }

        throw new InvalidDataException("Launcher bundle has no matching entry assembly");
    }
}
