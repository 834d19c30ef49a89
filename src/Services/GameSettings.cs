/*
 * Reads and writes the old client's settings file by reflection. Load starts from the property
 * defaults, matches each Name=Value line to a public instance property by exact name and parses
 * the value as bool or invariant int. Save writes every such property back in the same form, so a
 * saved file loads back unchanged. Neither method consults the static choice arrays.
 */
using System.Globalization;
using System.IO;
using System.Reflection;

namespace NewLauncherBRINOLIO.Services;

/// <summary>
/// The old client's settings: <see cref="FileName"/> in the client folder, one <c>Property=Value</c>
/// line per property below.
/// </summary>
public sealed class GameSettings
{
    public const string FileName = "GameSettings.ini";

    public static readonly (int Width, int Height)[] Resolutions =
        [(800, 600), (1024, 768), (1280, 720), (1280, 1024), (1366, 768), (1600, 900), (1920, 1080), (2560, 1440)];
    public static readonly int[] ForegroundRates = [30, 50, 60, 75, 120, 144];
    public static readonly int[] BackgroundRates = [5, 10, 15, 20, 30, 50, 60];
    public static readonly int[] DpiScales = [100, 125, 150, 175, 200];
    public static readonly int[] LightRanges = [100, 150, 200, 300, 400];

    /// <summary>
    /// Static members are excluded, and any non-bool property is parsed as int, so new properties
    /// must be bool or int.
    /// </summary>
    private static readonly PropertyInfo[] Properties = typeof(GameSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance);

    public bool Fullscreen { get; set; }
    public bool Borderless { get; set; }
    public int Width { get; set; } = 1024;
    public int Height { get; set; } = 768;
    public int ForegroundFps { get; set; } = 50;
    public int BackgroundFps { get; set; } = 20;
    public int DpiScale { get; set; } = 100;

    /// <summary>0 to 3: off, lights, lights and sky, sky only.</summary>
    public int Raytrace { get; set; }

    /// <summary>0 to 2: low, medium, high.</summary>
    public int RaytraceQuality { get; set; } = 1;
    public int RaytraceRange { get; set; } = 200;

    /// <summary>The defaults when there is no file. Unknown keys are ignored.</summary>
    public static GameSettings Load(string folder)
    {
        var settings = new GameSettings();
        var path = Path.Combine(folder, FileName);
        if (!File.Exists(path)) return settings;
        foreach (var line in File.ReadAllLines(path))
        {
            // Splits at the first '=', so 'A=b=c' gives the value 'b=c'; lines with no '=' are
            // skipped.
            var separator = line.IndexOf('=');
            if (separator < 0) continue;
            var name = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            // Names match case-sensitively: 'width=800' matches nothing and is ignored.
            var property = Array.Find(Properties, p => p.Name == name);
            if (property is null) continue;
            object? parsed = property.PropertyType == typeof(bool)
                ? bool.TryParse(value, out var flag) ? flag : null
                : int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;
            // A known key with a bad value throws instead of keeping the default; a repeated key
            // keeps its last value.
            property.SetValue(settings, parsed ?? throw new InvalidDataException($"{FileName}: '{value}' is not a valid {name}."));
        }

        return settings;
    }

    /// <summary>
    /// Bools are written as True or False, which bool.TryParse reads back.
    /// </summary>
    public void Save(string folder) =>
        File.WriteAllLines(Path.Combine(folder, FileName),
            Properties.Select(p => FormattableString.Invariant($"{p.Name}={p.GetValue(this)}")));
}
