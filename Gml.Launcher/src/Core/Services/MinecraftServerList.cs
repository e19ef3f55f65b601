/*
 * Parses a servers.dat file, plain or gzip-compressed, as an NBT root compound and rebuilds it in
 * memory. Each top-level entry is copied byte for byte, except a list named "servers", whose
 * payload offset is passed to WriteList; WriteList is also called once with no reader when no such
 * list exists. NbtReader walks one shared byte array through its Position. TryReadTag records each
 * entry's offsets by skipping its payload, so the raw bytes can be copied later. The file is
 * replaced through a temporary file only when the rebuilt bytes differ.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Gml.Launcher.Core.Services;

public static partial class MinecraftServerList
{
    private const byte Byte = 1, String = 8, List = 9, Compound = 10;
    /// <summary>
    /// 32 MiB cap on both the decompressed file size and any NBT collection count.
    /// </summary>
    private const int MaxBytes = 32 * 1024 * 1024;
    private const string ServerAddress = "play.server.example";

    /// <summary>
    /// Offsets into the reader's buffer: Start at the type byte, Name at the two-byte name length,
    /// Payload just after the name, End one past the payload.
    /// </summary>
    private readonly record struct Tag(byte Type, int Start, int Name, int Payload, int End);

    private sealed class NbtReader(byte[] data, int position = 0)
    {
        private readonly byte[] data = data;
        public int Position { get; private set; } = position;
        /// <summary>
        /// Fork makes a second reader over the same array, so lookups at saved offsets leave this
        /// reader's Position untouched.
        /// </summary>
        public NbtReader Fork(int start) => new(data, start);
        public ReadOnlySpan<byte> Slice(int start, int length) => data.AsSpan(start, length);
        public ReadOnlySpan<byte> Encoded(Tag tag) => Slice(tag.Start, tag.End - tag.Start);

        public bool Named(Tag tag, ReadOnlySpan<byte> name) =>
            Fork(tag.Name).ReadString().SequenceEqual(name);

        public byte ReadByte() => Take(1)[0];
        /// <summary>
        /// Strings are a big-endian unsigned 16-bit byte count followed by the bytes, returned as a
        /// span into the buffer without decoding.
        /// </summary>
        public ReadOnlySpan<byte> ReadString() => Take(BinaryPrimitives.ReadUInt16BigEndian(Take(2)));
        public void SkipString() => ReadString();
        public int ReadCount()
        {
            var value = BinaryPrimitives.ReadInt32BigEndian(Take(4));
            // Any count from 0 to MaxBytes passes here; a count larger than the remaining data
            // still fails later in Take.
            if (value is < 0 or > MaxBytes) throw new InvalidDataException("Invalid NBT collection length.");
            return value;
        }

        public bool TryReadTag(out Tag tag)
        {
            var start = Position;
            var type = ReadByte();
            tag = default;
            // Type 0 is the end marker: false is returned with Position already past that byte,
            // which lets the caller's loop consume the root's terminator.
            if (type == 0) return false;
            var name = Position; SkipString(); var payload = Position; SkipPayload(type, 0);
            tag = new(type, start, name, payload, Position); return true;
        }

        private ReadOnlySpan<byte> Take(int length)
        {
            // Comparing against the remaining length, rather than computing Position + length,
            // cannot overflow.
            if (length > data.Length - Position) throw new InvalidDataException("Truncated NBT data.");
            var result = data.AsSpan(Position, length); Position += length; return result;
        }

        private void SkipPayload(byte type, int depth)
        {
            // Each nested list or compound adds one level, so 64 levels bound the recursion.
            if (depth >= 64) throw new InvalidDataException("NBT nesting limit exceeded.");
            switch (type)
            {
                case Byte: Take(1); break;
                // Fixed-width tags skip 1, 2, 4 or 8 bytes; tag 7 is a counted run of single
                // bytes.
                case 2: Take(2); break;
                case 3 or 5: Take(4); break;
                case 4 or 6: Take(8); break;
                case 7: Take(ReadCount()); break;
                case String: SkipString(); break;
                case Compound:
                    byte child;
                    // Compound children are type, name and payload triples until a zero type byte.
                    while ((child = ReadByte()) != 0) { SkipString(); SkipPayload(child, depth + 1); }
                    break;
                case List:
                    var element = ReadByte(); var count = ReadCount();
                    // Element types above 12 are rejected, and element type 0 is allowed only for
                    // an empty list.
                    if (element > 12 || element == 0 && count != 0) throw new InvalidDataException("Invalid NBT list element.");
                    for (var index = 0; index < count; index++) SkipPayload(element, depth + 1); break;
                // Counts are at most MaxBytes, so the multiplied lengths, at most 256 MiB, stay
                // within int.
                case 11: Take(ReadCount() * 4); break;
                case 12: Take(ReadCount() * 8); break;
                default: throw new InvalidDataException("Unknown NBT tag.");
            }
        }
    }

    public static void EnsureTelrivan(string directory)
    {
        var path = Path.Combine(directory, "servers.dat");
        // A missing file is treated as an empty unnamed root compound: the type byte, a zero name
        // length, and the end byte.
        var bytes = File.Exists(path) ? ReadFile(path) : [Compound, 0, 0, 0];
        var reader = new NbtReader(bytes);
        if (reader.ReadByte() != Compound) throw new InvalidDataException("Invalid server list root.");
        reader.SkipString();
        using var output = new MemoryStream();
        // The root's type byte and name are copied unchanged ahead of the entries.
        output.Write(bytes.AsSpan(0, reader.Position));
        var found = false;
        // A list named "servers" may appear only once; a second one throws, and a "servers" tag of
        // another type is copied like any other entry.
        while (reader.TryReadTag(out var tag))
            if (tag.Type != List || !reader.Named(tag, "servers"u8)) output.Write(reader.Encoded(tag));
            else { if (found) throw new InvalidDataException("Duplicate server list."); found = true; WriteList(output, reader, tag.Payload); }
        if (!found) WriteList(output, null, 0);
        // The loop stops after the root's end byte, so anything left is extra data after the root;
        // that end byte is written back below.
        if (reader.Position != bytes.Length) throw new InvalidDataException("Trailing server list data.");
        output.WriteByte(0);
        // GetBuffer can be longer than the written data, hence the slice by Length; identical
        // output leaves the file untouched.
        if (bytes.AsSpan().SequenceEqual(output.GetBuffer().AsSpan(0, (int)output.Length))) return;
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // CreateNew refuses an existing name, and the random suffix keeps the temporary name
        // unique; the finally removes the temporary file if writing or moving failed, and after a
        // successful move File.Delete finds nothing to delete.
        try { using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) file.Write(output.GetBuffer(), 0, (int)output.Length); File.Move(temp, path, true); }
        finally { File.Delete(temp); }
    }

    private static byte[] ReadFile(string path)
    {
        using var source = File.OpenRead(path);
        // Length is the on-disk size; the decompressed output is capped separately in the loop
        // below.
        if (source.Length > MaxBytes) throw new InvalidDataException("Server list is too large.");
        // A leading 0x1F 0x8B is the gzip signature; the stream is rewound so either path reads
        // from the start.
        var gzip = source.ReadByte() == 0x1F && source.ReadByte() == 0x8B; source.Position = 0;
        using var input = gzip ? new GZipStream(source, CompressionMode.Decompress) : (Stream)source;
        using var output = new MemoryStream(); var buffer = new byte[8192]; int read;
        while ((read = input.Read(buffer)) != 0) { if (output.Length + read > MaxBytes) throw new InvalidDataException("Server list is too large."); output.Write(buffer, 0, read); }
        return output.ToArray();
    }

    private static bool IsOfficial(string address)
    {
        // Only this port suffix is stripped, then trailing dots are removed before a
        // case-insensitive comparison: "Play.Server.Example.:25565" matches, while an address
        // ending in ":25566" does not.
        if (address.EndsWith(":25565", StringComparison.Ordinal)) address = address[..^6];
        return address.TrimEnd('.').Equals(ServerAddress, StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteStringTag(Stream output, ReadOnlySpan<byte> name, ReadOnlySpan<byte> value)
    {
        // Writes a named string entry: the type byte, then the big-endian name length and name,
        // then the big-endian value length and value.
        output.WriteByte(String);
        Span<byte> length = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)name.Length);
        output.Write(length); output.Write(name);
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)value.Length);
        output.Write(length); output.Write(value);
    }
}
