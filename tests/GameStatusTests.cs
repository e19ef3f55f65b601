/*
 * Starts StubHost with its GamePort set to a free loopback port. It then checks that
 * MinecraftStatusClient, querying that port, reads an online status of 12 of 100 players along
 * with a ping time.
 */
using System.Net;
using System.Net.Sockets;
using Backend.Stub;
using Gml.Launcher.Core.Services;
using Xunit;

namespace Gml.Launcher.Tests;

public class GameStatusTests
{
    [Fact]
    public async Task TheStatusGivesThePlayersOfTheGameServer()
    {
        // Port 0 lets the OS pick a free port, and stopping the listener releases it for the host
        // to bind.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        await using var backend = StubHost.Build(["--urls", "http://127.0.0.1:0", "--GamePort", port.ToString()],
            Path.Combine(AppContext.BaseDirectory, "data.json"));
        await backend.StartAsync();

        var status = await MinecraftStatusClient.QueryAsync("127.0.0.1", port, timeout: TimeSpan.FromSeconds(5));
        Assert.Equal((MinecraftStatusKind.Online, 12, 100), (status.Kind, status.Online, status.Capacity));
        Assert.NotNull(status.PingMilliseconds);
    }
}
