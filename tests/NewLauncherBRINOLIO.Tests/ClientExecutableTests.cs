/*
 * Tests client lookup and the old client's settings file in a temporary folder that each test gets
 * fresh and that is deleted with its contents on dispose. The client tests plant an empty
 * TELTEVEL.exe and check three things: lookup stays in the given folder, the default root walks up
 * past subfolders, and starting fails with a message naming both the file and the folder.
 */
using NewLauncherBRINOLIO.Services;

namespace NewLauncherBRINOLIO.Tests;

public sealed class ClientExecutableTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("client").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void TheClientIsFoundFromASubfolderAndStartsInItsFolder()
    {
        var exe = Path.Combine(_root, "TELTEVEL.exe");
        // Empty content suffices, because only the file's existence is checked.
        File.WriteAllText(exe, "");
        var sub = Directory.CreateDirectory(Path.Combine(_root, "launcher", "bin")).FullName;

        Assert.Equal(exe, ClientExecutable.Resolve(_root));
        Assert.Null(ClientExecutable.Resolve(sub));
        Assert.Null(ClientExecutable.Resolve(" "));
        // The trailing separator checks that the result is trimmed to match _root exactly.
        Assert.Equal(_root, ClientExecutable.FindDefaultRoot(sub + Path.DirectorySeparatorChar));
        var start = ClientExecutable.CreateStartInfo(_root);
        Assert.Equal((exe, _root, false), (start.FileName, start.WorkingDirectory, start.UseShellExecute));
    }

    [Fact]
    public void AFolderWithoutTheClientIsKeptAndCannotStart()
    {
        Assert.Equal(_root, ClientExecutable.FindDefaultRoot(_root + Path.DirectorySeparatorChar));
        var error = Assert.Throws<FileNotFoundException>(() => ClientExecutable.CreateStartInfo(_root));
        Assert.Contains("TELTEVEL.exe", error.Message);
        Assert.Contains(_root, error.Message);
    }
}

public sealed class GameSettingsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("oldclient").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void SavedSettingsLoadBackAndUnknownKeysAreIgnored()
    {
        Assert.Equivalent(new GameSettings(), GameSettings.Load(_root));
        var settings = new GameSettings { Fullscreen = true, Width = 1920, Height = 1080, BackgroundFps = 5, Raytrace = 3, RaytraceRange = 400 };

        settings.Save(_root);
        // An unknown key added after Save must not change the loaded result; strict also fails on
        // members found on one side only.
        File.AppendAllLines(Path.Combine(_root, GameSettings.FileName), ["Gamma=7"]);

        Assert.Equivalent(settings, GameSettings.Load(_root), strict: true);
    }

    [Fact]
    public void AValueThatDoesNotParseIsRefused()
    {
        File.WriteAllText(Path.Combine(_root, GameSettings.FileName), "Borderless=True\nWidth=wide\n");
        Assert.Throws<InvalidDataException>(() => GameSettings.Load(_root));
    }
}
