/*
 * Tests NewClientSettings with XDG_DATA_HOME pointed at a fresh temporary folder for each test and
 * restored afterwards, so its file lands there. The assertions expect five things: unknown keys
 * survive Save, toggles are stored as JSON booleans but read as 1, values snap and clamp, the
 * first key clash is named, and language names fall back to a built-in list.
 */
using System.Text.Json.Nodes;
using NewLauncherBRINOLIO.Services;

namespace NewLauncherBRINOLIO.Tests;

/// <summary>NewClientSettings.FilePath lies under LocalApplicationData, here a temporary XDG_DATA_HOME.</summary>
public sealed class NewClientSettingsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("appdata").FullName;
    /// <summary>
    /// May be null; setting null back in Dispose removes the variable again.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public NewClientSettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_root, true);
    }

    [Fact]
    public void SaveKeepsKeysItDoesNotKnowAndWritesTogglesAsBooleans()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(NewClientSettings.FilePath)!);
        File.WriteAllText(NewClientSettings.FilePath, """{"windowX": 40, "mute": true, "masterVolume": 0.83}""");
        var settings = NewClientSettings.Load();
        // Expected: JSON true loads as 1, and 0.83 comes back snapped to 0.85.
        Assert.Equal(1, settings.Values["mute"]);
        Assert.Equal(0.85, settings.Values["masterVolume"]);

        settings.Values["vsync"] = 1;
        settings.Save();

        var json = JsonNode.Parse(File.ReadAllText(NewClientSettings.FilePath))!;
        // windowX, present only in the file written above, must survive Save.
        Assert.Equal(40, (int)json["windowX"]!);
        Assert.True((bool)json["vsync"]!);
        Assert.Equal(1, NewClientSettings.Load().Values["vsync"]);
    }

    [Fact]
    public void SanitizeSnapsToTheStepAndClamps()
    {
        var spec = NewClientSettings.Specs.Single(s => s.Key == "uiScale");
        // Expected for uiScale: 1.12 snaps to 1.1, 1.62 is capped at 1.5, 0.1 rises to the 0.75
        // floor, and NaN gives 1.0.
        Assert.Equal(1.1, NewClientSettings.Sanitize(spec, 1.12));
        Assert.Equal(1.5, NewClientSettings.Sanitize(spec, 1.62));
        Assert.Equal(0.75, NewClientSettings.Sanitize(spec, 0.1));
        Assert.Equal(1.0, NewClientSettings.Sanitize(spec, double.NaN));
    }

    [Fact]
    public void DuplicateKeyNamesTheFirstClash()
    {
        var settings = NewClientSettings.Load();
        Assert.Null(settings.DuplicateKey());
        settings.Values["mapKey"] = settings.Values["bagKey"];
        Assert.Equal("Inventory and World map both use I", settings.DuplicateKey());
    }

    [Fact]
    public void LanguageNamesComeFromTheClientElseTheBuiltInList()
    {
        Assert.Equal("English", NewClientSettings.LanguageNames(_root)[0]);
        var lang = Directory.CreateDirectory(Path.Combine(_root, "Content", "ExternalData", "lang")).FullName;
        // The entry without native is expected to be skipped, and the file order is kept.
        File.WriteAllText(Path.Combine(lang, "languages.json"), """[{"native":"Català"},{"code":"xx"},{"native":"Cymraeg"}]""");
        Assert.Equal(["Català", "Cymraeg"], NewClientSettings.LanguageNames(_root));
    }
}
