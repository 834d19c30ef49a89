/*
 * Describes one game server by id, name, host, port and population, with defaults forming a single
 * fallback entry, and displays the name with matching patterns rewritten.
 */
using System.Text.RegularExpressions;

namespace NewLauncherBRINOLIO.Models;

public sealed class GameServerEntry
{
    public int Id { get; set; } = 1001;
    public string Name { get; set; } = "TELTEVEL - Realm 1";
    public string Host { get; set; } = "203.0.113.10";
    public int Port { get; set; } = 9008;
    public int Population { get; set; } = 1;

    public override string ToString()
    {
        var displayName = Regex.Replace(
            Name,
            @"\bMyth\s*War(?:\s*(?:II|2))?(?:\s+Online)?\b",
            "TELTEVEL",
            RegexOptions.IgnoreCase);

        // Example: "teltevel2 3" displays as "TELTEVEL - Realm 3".
        return Regex.Replace(
            displayName,
            @"^TELTEVEL2[- ]?",
            "TELTEVEL - Realm ",
            RegexOptions.IgnoreCase);
    }
}
