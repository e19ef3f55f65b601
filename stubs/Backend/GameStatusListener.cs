// Stand-in for the game server (a Minecraft server these machines lack): answers its status
// request, the server list ping as MinecraftStatusClient speaks it (handshake, status request,
// then a ping echoed back), with the players online and maximum from "status" in data.json
// ("online", "maxPlayers"). Started beside the web host when --GamePort is given.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Backend.Stub;

public static class GameStatusListener
{
    /// <summary>Listens on 127.0.0.1 at the port until the host stops; one exchange per connection.</summary>
    public static void Start(StubData data, int port, CancellationToken stop)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        stop.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop);
                _ = AnswerAsync(client, data, stop);
            }
        }, stop);
    }

    private static async Task AnswerAsync(TcpClient client, StubData data, CancellationToken stop)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            // The handshake and the status request are read and not checked.
            await ReadPacketAsync(stream, stop);
            await ReadPacketAsync(stream, stop);
            var status = data.Root["status"]!;
            var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
            {
                version = new { name = (string?)status["version"], protocol = 767 },
                players = new { online = (int)status["online"]!, max = (int)status["maxPlayers"]! },
                description = new { text = (string?)status["seasonName"] }
            }));
            var response = new MemoryStream();
            WriteVarInt(response, 0); WriteVarInt(response, json.Length); response.Write(json);
            await WritePacketAsync(stream, response.ToArray(), stop);
            await WritePacketAsync(stream, await ReadPacketAsync(stream, stop), stop);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or InvalidDataException) { }
    }

    private static async Task<byte[]> ReadPacketAsync(Stream stream, CancellationToken stop)
    {
        int length = 0, shift = 0;
        var part = new byte[1];
        do
        {
            await stream.ReadExactlyAsync(part, stop);
            length |= (part[0] & 0x7F) << shift;
            shift += 7;
        } while ((part[0] & 0x80) != 0 && shift < 35);
        if (length is < 1 or > 65_536) throw new InvalidDataException("Bad packet length.");
        var packet = new byte[length];
        await stream.ReadExactlyAsync(packet, stop);
        return packet;
    }

    private static async Task WritePacketAsync(Stream stream, byte[] packet, CancellationToken stop)
    {
        var frame = new MemoryStream();
        WriteVarInt(frame, packet.Length); frame.Write(packet);
        await stream.WriteAsync(frame.ToArray(), stop);
    }

    private static void WriteVarInt(Stream stream, int value)
    {
        var remaining = (uint)value;
        do
        {
            var part = (byte)(remaining & 0x7F);
            remaining >>= 7;
            stream.WriteByte((byte)(part | (remaining > 0 ? 0x80 : 0)));
        } while (remaining > 0);
    }
}
