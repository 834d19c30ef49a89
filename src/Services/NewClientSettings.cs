/*
 * Loads the game client's JSON settings file into a flat map of numeric values, one for each entry
 * in Specs, and lets callers edit, reset and check those values before writing them back. Load
 * first fills every spec key with its default. It then overrides a key only where the file holds a
 * boolean or a number, snapping numbers onto that spec's grid. The parsed JSON object is kept so
 * Save can write into it, re-sanitizing every value and replacing the file through a temporary
 * copy. LanguageNames separately supplies display names for the language choice from a client
 * install folder.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NewLauncherBRINOLIO.Services;

/// <summary>
/// Edits the game client's settings file. Only the keys listed in <see cref="Specs"/> are written;
/// every other key in the file is carried through untouched.
/// </summary>
public sealed class NewClientSettings
{
    /// <summary>
    /// Toggle values are held as 0 or 1 and saved as JSON booleans, while Choice and Key values are
    /// zero-based indexes bounded by the spec's Min and Max.
    /// </summary>
    public enum Kind { Toggle, Slider, Choice, Key }

    /// <summary>
    /// Min, Max and Step define the grid Sanitize snaps to, and Choices, when given, has one label
    /// per index from Min to Max.
    /// </summary>
    public sealed record Spec(
        string Key, int Tab, string Label, string Help,
        Kind Type, double Default, double Min, double Max, double Step,
        string[]? Choices = null);

    /// <summary>
    /// Key defaults are indexes into KeyNames, so bagKey's 8 is "I" and questKey's 16 is "Q".
    /// DuplicateKey names the earlier-listed binding first when two collide.
    /// </summary>
    public static readonly IReadOnlyList<Spec> Specs = new List<Spec>
    {
        new("fullscreen",    0, "Borderless screen", "Desktop-sized borderless fullscreen instead of a window.",        Kind.Toggle, 0, 0, 1, 1),
        new("vsync",         0, "Vertical sync",     "Synchronize frames with the display to reduce tearing.",         Kind.Toggle, 0, 0, 1, 1),
        new("maxFps",        0, "Frame limit",       "Limit rendering speed. 240 means unlimited.",                    Kind.Slider, 120, 30, 240, 10),
        new("resolution",    0, "Window resolution", "Window size. Borderless mode uses your desktop resolution.",     Kind.Choice, 0, 0, 3, 1,
            new[] { "1280 x 720", "1600 x 900", "1920 x 1080", "2560 x 1440" }),
        new("effectsQuality",0, "Effects quality",   "Quality of battle effects. Map artwork keeps its native detail.", Kind.Choice, 3, 0, 3, 1,
            new[] { "Low", "Medium", "High", "Epic" }),

        new("masterVolume",    1, "Master volume",    "Overall volume of game sounds.",                         Kind.Slider, 0.8, 0, 1, 0.05),
        new("effectsVolume",   1, "Battle / effects", "Skill effects and battle result sounds.",                Kind.Slider, 1.0, 0, 1, 0.05),
        new("interfaceVolume", 1, "Interface sounds", "Button clicks and interface feedback.",                   Kind.Slider, 1.0, 0, 1, 0.05),
        new("mute",            1, "Mute all sounds",  "Silence game audio without losing your volume levels.",   Kind.Toggle, 0, 0, 1, 1),

        new("bagKey",   2, "Inventory", "", Kind.Key, 8,  0, 37, 1),
        new("questKey", 2, "Quests",    "", Kind.Key, 16, 0, 37, 1),
        new("petKey",   2, "Pets",      "", Kind.Key, 15, 0, 37, 1),
        new("partyKey", 2, "Party",     "", Kind.Key, 19, 0, 37, 1),
        new("mapKey",   2, "World map", "", Kind.Key, 12, 0, 37, 1),
        new("bankKey",  2, "Bank",      "", Kind.Key, 1,  0, 37, 1),
        new("helpKey",  2, "Help",      "", Kind.Key, 26, 0, 37, 1),

        new("language",  3, "Language",          "Language of the whole game. Anything not translated yet stays in English.", Kind.Choice, 0, 0, 9, 1),
        new("uiScale",   3, "Interface size",    "Scale of the HUD and windows.",                         Kind.Slider, 1.0, 0.75, 1.5, 0.05),
        new("fontFace",  3, "Font style",        "Font used throughout the game interface.",              Kind.Choice, 0, 0, 3, 1,
            new[] { "Classic", "Clean", "Bold", "Monospace" }),
        new("textScale", 3, "Text size",         "Text size, separate from window size.",                 Kind.Slider, 1.0, 0.85, 1.25, 0.05),
        new("minimap",   3, "Show minimap",      "Show the map in the top-right corner.",                 Kind.Toggle, 1, 0, 1, 1),
        new("miniZoom",  3, "Minimap zoom",      "Magnification of the minimap.",                         Kind.Slider, 1.0, 0.5, 4.0, 0.1),
        new("playerNames",3,"Player nameplates", "Show player names, titles and rank plates.",            Kind.Toggle, 1, 0, 1, 1),
        new("npcNames",  3, "NPC nameplates",    "Show NPC nameplates. NPCs stay clickable.",             Kind.Toggle, 1, 0, 1, 1),

        new("chatWindow",    4, "Chat window",        "Show the full chat window. Off shows fading lines instead.",             Kind.Toggle, 1, 0, 1, 1),
        new("chatScale",     4, "Chat text size",     "Scale of chat text and line spacing.",                                  Kind.Slider, 1.0, 0.8, 1.5, 0.05),
        new("worldChat",     4, "World messages",     "Show world messages.",                                                   Kind.Toggle, 1, 0, 1, 1),
        new("marketChat",    4, "Market messages",    "Show market messages.",                                                  Kind.Toggle, 1, 0, 1, 1),
        new("localChat",     4, "Local messages",     "Show nearby chat. System notices and private messages stay visible.",    Kind.Toggle, 1, 0, 1, 1),
        new("channelColors", 4, "Channel colours",    "Colour each channel, or use plain white.",                              Kind.Toggle, 1, 0, 1, 1),
        new("fadeSeconds",   4, "Message duration",   "Seconds before compact chat messages fade.",                             Kind.Slider, 20, 5, 60, 5),

        new("holdWalk",      5, "Hold to walk",          "Hold the left mouse button to keep walking toward the pointer.",  Kind.Toggle, 1, 0, 1, 1),
        new("lockWindows",   5, "Lock window positions", "Stop windows from being dragged.",                                Kind.Toggle, 0, 0, 1, 1),
        new("debugLine",     5, "Map diagnostics",       "Show map ID, coordinates and character counts at the bottom right.", Kind.Toggle, 1, 0, 1, 1),
        new("titleAnimation",5, "Animated titles",       "Animate custom title colours.",                                   Kind.Toggle, 1, 0, 1, 1),
    };

    /// <summary>Names for the codes a key-binding slider can hold (A-Z = 0-25, F1-F12 = 26-37).</summary>
    public static readonly string[] KeyNames = Enumerable.Range(0, 26).Select(i => ((char)('A' + i)).ToString())
        .Concat(Enumerable.Range(1, 12).Select(i => $"F{i}")).ToArray();

    /// <summary>
    /// Recomputed on every access. Load only reads it; Save creates the folder when it is missing.
    /// </summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TELTEVEL", "Saved", "teltevel_settings.json");

    /// <summary>
    /// Starts empty and is replaced by the parsed file in Load, which is how Save keeps keys that
    /// no Spec mentions.
    /// </summary>
    private JsonObject _root = new();

    /// <summary>
    /// Once Load or ResetToDefaults has run, holds an entry for every Spec key. Callers may store
    /// any double here, since Save sanitizes again.
    /// </summary>
    public Dictionary<string, double> Values { get; } = new();

    /// <summary>True when the settings file existed on disk.</summary>
    public bool FileExisted { get; private set; }

    public static double Sanitize(Spec s, double v)
    {
        // NaN and infinity fall back to the default because clamping cannot place them on the
        // grid.
        if (double.IsNaN(v) || double.IsInfinity(v)) return s.Default;
        // Snaps to the nearest step from Min, rounding midpoints to even, then trims float noise
        // to four decimals. For example, maxFps 127 gives 9.7 steps, rounded to 10, so the result
        // is 130, and masterVolume 0.83 gives 16.6 steps, rounded to 17, so the result is 0.85.
        return Math.Clamp(Math.Round(s.Min + Math.Round((v - s.Min) / s.Step) * s.Step, 4), s.Min, s.Max);
    }

    public static NewClientSettings Load()
    {
        var cs = new NewClientSettings();
        foreach (var s in Specs) cs.Values[s.Key] = s.Default;
        // With no file, every value stays at its default and FileExisted stays false.
        if (!File.Exists(FilePath)) return cs;
        cs.FileExisted = true;
        // Malformed JSON throws from JsonNode.Parse, and valid JSON that is not an object throws
        // here, so a damaged file is never silently treated as empty.
        var root = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject
                   ?? throw new InvalidDataException("teltevel_settings.json is not a JSON object.");
        cs._root = root;
        foreach (var s in Specs)
        {
            // Missing keys and explicit JSON nulls keep the default.
            if (!root.TryGetPropertyValue(s.Key, out var node) || node is null) continue;
            // Booleans become 1 or 0 without sanitizing, and numbers are snapped and clamped.
            // Strings, arrays and objects are ignored, leaving the default, and Save later
            // overwrites them in _root.
            if (node.GetValueKind() == JsonValueKind.True) cs.Values[s.Key] = 1;
            else if (node.GetValueKind() == JsonValueKind.False) cs.Values[s.Key] = 0;
            else if (node.GetValueKind() == JsonValueKind.Number) cs.Values[s.Key] = Sanitize(s, node.GetValue<double>());
        }
        return cs;
    }

    public void ResetToDefaults()
    {
        // Only Values change here; the file stays the same until Save is called.
        foreach (var s in Specs) Values[s.Key] = s.Default;
    }

    /// <summary>Describes two bindings that share one key, or returns null when all keys are distinct.</summary>
    public string? DuplicateKey()
    {
        // Maps each key code to the label of the first binding seen using it.
        var seen = new Dictionary<int, string>();
        foreach (var s in Specs.Where(s => s.Type == Kind.Key))
        {
            // Values sanitized onto the Key grid are whole numbers from 0 to 37, so the cast and
            // the KeyNames lookup stay in range.
            int code = (int)Values[s.Key];
            // Reports only the first clash found. For example, if bagKey and mapKey both hold 8,
            // the result is "Inventory and World map both use I".
            if (seen.TryGetValue(code, out var other)) return $"{other} and {s.Label} both use {KeyNames[code]}";
            seen[code] = s.Label;
        }
        return null;
    }

    public void Save()
    {
        // The version stamp is written on every save, overwriting whatever the file held.
        _root["version"] = 2;
        foreach (var s in Specs)
        {
            // Values may have been set directly by callers, so each value is snapped and clamped
            // again before it is written.
            double v = Sanitize(s, Values[s.Key]);
            // Toggles are written as true when above 0.5, so a stored 1 becomes true and 0 becomes
            // false.
            _root[s.Key] = s.Type == Kind.Toggle ? (JsonNode)JsonValue.Create(v > 0.5) : v;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var tmp = FilePath + ".tmp";
        // Writing the whole document to a temporary file first means a failure during the write
        // leaves the existing settings file intact.
        File.WriteAllText(tmp, _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The previous file is copied to a .bak file, overwriting any earlier backup, and then the
        // temporary file is swapped into place. A first save just renames the temporary file.
        if (File.Exists(FilePath)) { File.Copy(FilePath, FilePath + ".bak", true); File.Replace(tmp, FilePath, null); }
        else File.Move(tmp, FilePath);
        FileExisted = true;
    }

    /// <summary>Endonyms of the client's languages, read from its language table.
    /// Falls back to the built-in list.</summary>
    public static string[] LanguageNames(string clientFolder)
    {
        // Any failure, such as an unreadable file, malformed JSON or a "native" value that is not
        // a string, ends the search and falls back to the built-in list.
        try
        {
            // Two install layouts are tried in order, and the first file that yields at least one
            // name wins.
            foreach (var p in new[] { Path.Combine(clientFolder, "TELTEVEL", "Content", "ExternalData", "lang", "languages.json"),
                                      Path.Combine(clientFolder, "Content", "ExternalData", "lang", "languages.json") })
            {
                if (!File.Exists(p)) continue;
                if (JsonNode.Parse(File.ReadAllText(p)) is JsonArray arr)
                {
                    // Entries without a non-empty "native" string are dropped.
                    var names = arr.Select(n => n?["native"]?.GetValue<string>() ?? "")
                                   .Where(n => n.Length > 0).ToArray();
                    if (names.Length > 0) return names;
                }
            }
        }
        catch { }
        // The built-in list has ten names, matching the indexes 0 to 9 allowed by the language
        // spec.
        return new[] { "English", "Español", "Português", "Français", "Deutsch", "Русский", "Türkçe", "中文", "日本語", "한국어" };
    }
}
