using System.IO;
using System.Net;
using NewLauncherBRINOLIO.Models;

namespace NewLauncherBRINOLIO.Services;

/// <summary>
/// The client's server list, Door.DAT in the install folder: plain text, one server a line, the fields
/// Id, Name, Address, Port and Population split by tabs.
/// </summary>
public static class DoorDat
{
    private const char Separator = '\t';

    public static string ResolvePath(string installRoot) => Path.Combine(installRoot, "Door.DAT");

    public static List<GameServerEntry> Read(string path)
    {
        var servers = new List<GameServerEntry>();
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var fields = line.Split(Separator);
            if (fields.Length != 5 || !int.TryParse(fields[0], out var id)
                || !int.TryParse(fields[3], out var port) || !int.TryParse(fields[4], out var population))
            {
                throw new InvalidDataException($"Door.DAT holds a line that is not a server: '{line}'.");
            }

            servers.Add(new GameServerEntry { Id = id, Name = fields[1], Host = fields[2], Port = port, Population = population });
        }

        return servers;
    }

    /// <summary>Writes each server with its resolved address in place of its host.</summary>
    public static void Write(string path, IEnumerable<(GameServerEntry Server, IPAddress Address)> entries) =>
        File.WriteAllLines(path, entries.Select(e =>
            string.Join(Separator, e.Server.Id, e.Server.Name, e.Address, e.Server.Port, e.Server.Population)));
}
