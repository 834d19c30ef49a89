/*
 * Tests how ServerDirectory builds its server list and prepares a chosen server. Load should
 * prefer servers.json beside the test assembly, then Door.DAT under a temporary root, then a
 * default world with id 1001. InitializeAsync should return the chosen server's address and
 * rewrite Door.DAT with only the servers whose hosts resolve. When cancelled it should leave
 * Door.DAT as it was, and when the chosen server refuses connections it should throw without
 * writing.
 */
using System.Net;
using System.Net.Sockets;
using NewLauncherBRINOLIO.Models;
using NewLauncherBRINOLIO.Services;

namespace NewLauncherBRINOLIO.Tests;

/// <summary>One class: the tests share servers.json next to the test assembly.</summary>
public sealed class ServerDirectoryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("door").FullName;
    /// <summary>
    /// servers.json lies beside the test assembly, not under the root, so every test shares it;
    /// Load reaches Door.DAT only after it is deleted.
    /// </summary>
    private readonly string _serversJson = Path.Combine(AppContext.BaseDirectory, "servers.json");

    public void Dispose()
    {
        File.Delete(_serversJson);
        Directory.Delete(_root, true);
    }

    [Fact]
    public void LoadTriesServersJsonThenDoorDatThenTheDefaultWorld()
    {
        var log = new List<string>();
        File.WriteAllText(_serversJson, """[{"id":7,"name":"Seven","host":"127.0.0.1","port":1}]""");
        Assert.Equal("Seven", Assert.Single(ServerDirectory.Load(_root, log.Add)).Name);

        File.Delete(_serversJson);
        // Door.DAT lines hold id, name, host, port and population, separated by tabs.
        File.WriteAllText(DoorDat.ResolvePath(_root), "8\tEight\t127.0.0.1\t2\t3\n");
        var door = Assert.Single(ServerDirectory.Load(_root, log.Add));
        Assert.Equal((8, "Eight", "127.0.0.1", 2, 3), (door.Id, door.Name, door.Host, door.Port, door.Population));

        // A line that does not parse yields no server, so Load falls back to the default world and
        // logs that line.
        File.WriteAllText(DoorDat.ResolvePath(_root), "not a server\n");
        Assert.Equal(1001, Assert.Single(ServerDirectory.Load(_root, log.Add)).Id);
        Assert.Contains(log, line => line.Contains("not a server"));
    }

    [Fact]
    public async Task InitializeWritesEveryResolvableServerToDoorDat()
    {
        // Port 0 lets the system pick a free port, so the chosen server has a live endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var chosen = new GameServerEntry { Id = 1, Name = "Local", Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            var named = new GameServerEntry { Id = 2, Name = "Named", Host = "localhost", Port = 9, Population = 4 };
            // Names under .invalid never resolve, so this entry must be left out of Door.DAT.
            var gone = new GameServerEntry { Id = 3, Name = "Gone", Host = "realm.invalid", Port = 9 };

            var address = await ServerDirectory.InitializeAsync(chosen, [chosen, named, gone], _root, TimeSpan.FromSeconds(10), default);

            Assert.Equal(IPAddress.Loopback, address);
            Assert.Equal([$"1 Local 127.0.0.1 {chosen.Port} 1", "2 Named 127.0.0.1 9 4"],
                ServerDirectory.Load(_root).Select(s => $"{s.Id} {s.Name} {s.Host} {s.Port} {s.Population}"));

            // Cancelled while the other hosts resolve: Door.DAT keeps every server it had.
            var written = File.ReadAllText(DoorDat.ResolvePath(_root));
            using var cts = new CancellationTokenSource();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ServerDirectory.InitializeAsync(
                chosen, [chosen, gone, named], _root, TimeSpan.FromSeconds(10), cts.Token, _ => cts.Cancel()));
            Assert.Equal(written, File.ReadAllText(DoorDat.ResolvePath(_root)));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task AServerThatDoesNotAnswerIsReported()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = new GameServerEntry { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        // Stopping the listener frees the port, so a connection to it is refused.
        listener.Stop();

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ServerDirectory.InitializeAsync(server, [server], _root, TimeSpan.FromSeconds(10), default));
        Assert.False(File.Exists(DoorDat.ResolvePath(_root)));
    }
}
