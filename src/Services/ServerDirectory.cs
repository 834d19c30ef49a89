using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using NewLauncherBRINOLIO.Models;

namespace NewLauncherBRINOLIO.Services;

/// <summary>
/// Source of the server list.
///
/// Two sources are tried in order and then a hard-coded default is used:
///   1. servers.json next to the launcher;
///   2. Door.DAT resolved from the install root.
/// </summary>
public sealed class ServerDirectory
{
    private const string ServersFileName = "servers.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Returns the servers to choose from. <paramref name="log"/>, when given,
    /// records where they came from and which source failed and why.
    /// </summary>
    public static List<GameServerEntry> Load(string installRoot, Action<string>? log = null)
    {
        // Looked up beside the launcher executable, not under installRoot.
        var serversJson = Path.Combine(AppContext.BaseDirectory, ServersFileName);
        try
        {
            if (File.Exists(serversJson))
            {
                var fromFile = JsonSerializer.Deserialize<List<GameServerEntry>>(
                    File.ReadAllText(serversJson), JsonOptions);
                // A null or empty list falls through to Door.DAT instead of being returned.
                if (fromFile is { Count: > 0 })
                {
                    log?.Invoke($"Loaded {fromFile.Count} server(s) from {ServersFileName}.");
                    return fromFile;
                }
            }
        }
        catch (Exception ex)
        {
            log?.Invoke($"{ServersFileName} could not be read ({ex.Message}). Falling back to Door.DAT.");
        }

        try
        {
            var dat = DoorDat.Read(DoorDat.ResolvePath(installRoot));
            if (dat.Count > 0)
            {
                log?.Invoke($"Loaded {dat.Count} server(s) from Door.DAT.");
                return dat;
            }
        }
        catch (Exception ex)
        {
            log?.Invoke($"Door.DAT could not be read ({ex.Message}).");
        }

        log?.Invoke("No server list found; using the default world.");
        // Built from the entry defaults, so Load never returns an empty list.
        return [new GameServerEntry()];
    }

    /// <summary>
    /// Confirms <paramref name="server"/> answers on its TCP port, then
    /// rewrites Door.DAT with every server whose host can be resolved,
    /// the selected one included.
    ///
    /// Servers whose host cannot be resolved are left out of the file.
    /// A cancellation leaves the file as it was.
    /// Returns the resolved address of the selected server.
    /// </summary>
    public static async Task<IPAddress> InitializeAsync(
        GameServerEntry server,
        IReadOnlyList<GameServerEntry> allServers,
        string installRoot,
        TimeSpan timeout,
        CancellationToken ct,
        Action<string>? log = null)
    {
        // A resolve failure propagates here, before any probe or write.
        var address = await ResolveAsync(server.Host, ct);

        using var probe = new TcpClient();
        // Linked so that either the caller's token or the timeout ends ConnectAsync.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            await probe.ConnectAsync(address, server.Port, timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                $"{server.Name} did not answer on {address}:{server.Port} within {timeout.TotalSeconds:0}s.");
        }
        catch (SocketException ex)
        {
            throw new InvalidOperationException(
                $"{server.Name} is not reachable on {address}:{server.Port} ({ex.SocketErrorCode}).");
        }

        var entries = new List<(GameServerEntry Server, IPAddress Address)>();
        foreach (var entry in allServers)
        {
            // Reference equality, so the probed address is reused and the selected server is not
            // resolved again.
            if (ReferenceEquals(entry, server))
            {
                entries.Add((entry, address));
                continue;
            }

            try
            {
                entries.Add((entry, await ResolveAsync(entry.Host, ct)));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log?.Invoke($"Leaving {entry.Name} out of Door.DAT: {entry.Host} could not be resolved ({ex.Message}).");
            }
        }

        // Only reached when the selected instance is not in allServers and no other host resolved.
        if (entries.Count == 0)
        {
            entries.Add((server, address));
        }

        // Written only after the selected server answered.
        DoorDat.Write(DoorDat.ResolvePath(installRoot), entries);
        return address;
    }

    /// <summary>
    /// Resolves a host to its IPv4 address. A literal address is returned as-is.
    /// </summary>
    public static async Task<IPAddress> ResolveAsync(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var literal))
        {
            return literal;
        }

        var addresses = await Dns.GetHostAddressesAsync(host, ct);
        // Takes the first IPv4 address in resolver order; IPv6-only hosts throw.
        return Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? throw new InvalidOperationException($"'{host}' has no IPv4 address; the client can only use IPv4.");
    }
}
