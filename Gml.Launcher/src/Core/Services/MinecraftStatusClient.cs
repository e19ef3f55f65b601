/*
 * Queries a Minecraft server's status over TCP using length-prefixed packets: a handshake asking
 * for the status state, a status request, the JSON reply, then a ping whose round trip is timed.
 * Player counts come from the JSON's players object and default to 0. Connection, protocol and
 * timeout failures surface as exceptions, so the only returned kind is Online.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Gml.Launcher.Core.Services;

public sealed record MinecraftStatusResult(MinecraftStatusKind Kind,
    int? Online = null, int? Capacity = null, double? PingMilliseconds = null);

public static class MinecraftStatusClient
{
    public static async Task<MinecraftStatusResult> QueryAsync(string host, int port = 25565,
        CancellationToken cancellationToken = default, TimeSpan? timeout = null)
    {
        // Without a timeout no linked source is made and the caller's token is used directly; with
        // one, either cancellation or the timeout stops every await below.
        using var source = timeout == null ? null : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (timeout != null) source!.CancelAfter(timeout.Value);
        var token = source?.Token ?? cancellationToken;
        using var client = new TcpClient();
        await client.ConnectAsync(host, port, token);
        using var stream = client.GetStream();

        var handshake = new MemoryStream(); var hostBytes = Encoding.UTF8.GetBytes(host);
        // Handshake fields: packet id 0, then the protocol version field set to -1, which encodes
        // as five bytes FF FF FF FF 0F, then the host's UTF-8 byte length.
        WriteVarInt(handshake, 0); WriteVarInt(handshake, -1); WriteVarInt(handshake, hostBytes.Length);
        // The port goes out big-endian: 25565 is 0x63DD, written as 0x63 then 0xDD. The final 1
        // selects the status state.
        handshake.Write(hostBytes); handshake.WriteByte((byte)(port >> 8)); handshake.WriteByte((byte)port); WriteVarInt(handshake, 1);
        await WritePacketAsync(stream, handshake.ToArray(), token); await WritePacketAsync(stream, [0], token);

        var response = await ReadPacketAsync(stream, token);
        // ReadPacketAsync rejects empty packets, so index 0 always exists.
        if (response[0] != 0) throw new InvalidDataException("Unexpected status response.");
        // The JSON comes as a protocol string: its UTF-8 length as a VarInt first.
        var start = 1;
        // Each length byte has its high bit set except the last; the rest of the packet after it
        // is taken as the JSON text.
        while (start < response.Length && (response[start++] & 0x80) != 0) { }
        using var document = JsonDocument.Parse(Encoding.UTF8.GetString(response, start, response.Length - start));
        int online = 0, capacity = 0;
        if (document.RootElement.TryGetProperty("players", out var players))
        {
            if (players.TryGetProperty("online", out var value) && value.ValueKind == JsonValueKind.Number) online = value.GetInt32();
            if (players.TryGetProperty("max", out value) && value.ValueKind == JsonValueKind.Number) capacity = value.GetInt32();
        }

        // The stopwatch starts before the ping is sent, so the elapsed time covers one round trip;
        // the 8-byte payload is zeros and the reply's content is not checked.
        var stopwatch = Stopwatch.StartNew(); var ping = new MemoryStream(); WriteVarInt(ping, 1); ping.Write(new byte[8]);
        await WritePacketAsync(stream, ping.ToArray(), token); await ReadPacketAsync(stream, token);
        return new MinecraftStatusResult(MinecraftStatusKind.Online, online, capacity, stopwatch.Elapsed.TotalMilliseconds);
    }

    private static void WriteVarInt(Stream stream, int value)
    {
        // Casting to uint makes negative values five bytes long; the do-while always writes at
        // least one byte, so 0 becomes 0x00.
        var remaining = (uint)value;
        do
        {
            var part = (byte)(remaining & 0x7F); remaining >>= 7;
            stream.WriteByte((byte)(part | (remaining > 0 ? 0x80 : 0)));
        } while (remaining > 0);
    }

    private static async Task<int> ReadVarIntAsync(Stream stream, CancellationToken token)
    {
        uint value = 0; var part = new byte[1];
        for (var i = 0; i < 5; i++)
        {
            await stream.ReadExactlyAsync(part, token);
            // The fifth byte carries only the top 4 of 32 bits, so any value above 15 would
            // overflow.
            if (i == 4 && part[0] > 15) throw new InvalidDataException("VarInt overflow.");
            value |= (uint)(part[0] & 0x7F) << (7 * i);
            if ((part[0] & 0x80) == 0) return (int)value;
        }
        throw new InvalidDataException("Invalid VarInt.");
    }

    private static async Task<byte[]> ReadPacketAsync(Stream stream, CancellationToken token)
    {
        var length = await ReadVarIntAsync(stream, token);
        // Only lengths from 1 to 65,536 are accepted.
        if (length is < 1 or > 65_536) throw new InvalidDataException("Status packet exceeds the limit.");
        var packet = new byte[length]; await stream.ReadExactlyAsync(packet, token); return packet;
    }

    private static async Task WritePacketAsync(Stream stream, byte[] packet, CancellationToken token)
    {
        // The length prefix and body are buffered together so they go out in one write.
        using var frame = new MemoryStream(); WriteVarInt(frame, packet.Length); frame.Write(packet);
        await stream.WriteAsync(frame.ToArray(), token);
    }
}
