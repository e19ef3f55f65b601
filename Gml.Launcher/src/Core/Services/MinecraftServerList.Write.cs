/*
 * Serializes the NBT "servers" list tag. Each existing compound entry is copied byte for byte from
 * the source reader, and every "ip" string in it is checked with IsOfficial. If no entry matched,
 * a new entry with name and server address is written ahead of them and the element count rises by
 * one.
 */
using System.Buffers.Binary;
using System.Text;

namespace Gml.Launcher.Core.Services;

public static partial class MinecraftServerList
{
    /// <summary>
    /// Writes the "servers" list tag: the existing entries as they are (source at the list's
    /// payload), with the official server put first when no entry names it.
    /// </summary>
    private static void WriteList(Stream output, NbtReader? source, int payload)
    {
        // Entries are kept as raw bytes so they are written back unchanged.
        var entries = new List<byte[]>();
        var official = false;
        if (source is not null)
        {
            var list = source.Fork(payload);
            var element = list.ReadByte();
            var count = list.ReadCount();
            // The element type is only checked when the list holds at least one entry.
            if (count > 0 && element != Compound) throw new InvalidDataException("Invalid server list element.");
            for (var index = 0; index < count; index++)
            {
                var start = list.Position;
                // Position after this loop marks the entry's end, so the slice from start covers
                // the whole compound.
                while (list.TryReadTag(out var tag))
                    if (tag.Type == String && list.Named(tag, "ip"u8))
                        official |= IsOfficial(Encoding.UTF8.GetString(list.Fork(tag.Payload).ReadString()));
                entries.Add(list.Slice(start, list.Position - start).ToArray());
            }
        }
        output.WriteByte(List);
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(number, (ushort)"servers"u8.Length);
        output.Write(number[..2]); output.Write("servers"u8);
        output.WriteByte(Compound);
        // Example: three saved entries and none official gives 4; one official gives 3.
        BinaryPrimitives.WriteInt32BigEndian(number, entries.Count + (official ? 0 : 1));
        output.Write(number);
        if (!official)
        {
            WriteStringTag(output, "name"u8, "Telrivan"u8);
            WriteStringTag(output, "ip"u8, Encoding.UTF8.GetBytes(ServerAddress));
            // This zero byte closes the added compound.
            output.WriteByte(0);
        }
        // The existing entries follow the added one, so the official server comes first.
        foreach (var entry in entries) output.Write(entry);
    }
}
