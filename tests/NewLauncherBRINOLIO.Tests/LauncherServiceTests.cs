/*
 * Drives LauncherService and LauncherSelfUpdate against a real HTTP listener on loopback and a
 * fresh temporary folder for each test. PatchServer answers a request without a file query with
 * ManifestBody. It answers ?file=path with the matching bytes from Files, or with 404. Entry
 * builds entries whose size and SHA-256 match the given bytes, so each test decides which local
 * files count as current.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using NewLauncherBRINOLIO.Models;
using NewLauncherBRINOLIO.Services;

namespace NewLauncherBRINOLIO.Tests;

/// <summary>Records progress as it is reported, on the reporting thread.</summary>
sealed class Recorder<T> : IProgress<T>
{
    public List<T> Seen { get; } = [];
    /// <summary>
    /// Unlike Progress&lt;T&gt;, nothing is posted to a synchronization context, so Seen is
    /// complete and in order when the awaited call returns.
    /// </summary>
    public void Report(T value) => Seen.Add(value);
}

/// <summary>A patch server on 127.0.0.1: the manifest body at Url, and Files at Url?file=path.</summary>
sealed class PatchServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public PatchServer()
    {
        // Port 0 lets the system pick a free port; the probe is stopped so that HttpListener can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/api/launcher_manifest.php";
        // The prefix is the server root, so any path on the port, including Url's, reaches the
        // listener.
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The loop runs in the background until Dispose closes the listener and GetContextAsync
        // throws.
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public string ManifestBody { get; set; } = "";
    public Dictionary<string, byte[]> Files { get; } = [];

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var path = context.Request.QueryString["file"];
            // QueryString undoes the service's escaping, so data%2Fmaps%2Fa.map finds the key
            // data/maps/a.map.
            var body = path is null ? Encoding.UTF8.GetBytes(ManifestBody) : Files.GetValueOrDefault(path);
            if (body is null) context.Response.StatusCode = 404;
            else await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public sealed class LauncherServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("launcher").FullName;
    private readonly PatchServer _server = new();
    private readonly LauncherService _service = new(new HttpClient());

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Lowercase hex, set against Convert.ToHexString's uppercase, shows that the hash comparison
    /// ignores case.
    /// </summary>
    private static LauncherManifestFile Entry(string path, byte[] bytes) =>
        new() { Path = path, Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };

    /// <summary>
    /// Each body claims success, so the refusal must come from verification. The three cases are:
    /// no signedManifest, a signature that is not base64, and a signature that does not match.
    /// </summary>
    [Theory]
    [InlineData("""{"success":true,"manifest":{"files":[]}}""", "did not return a signed manifest")]
    [InlineData("""{"success":true,"signedManifest":"{}","signature":"not base64!"}""", "malformed")]
    [InlineData("""{"success":true,"signedManifest":"{\"files\":[]}","signature":"AAAA"}""", "does not match")]
    public async Task GetManifestRefusesWhatThePinnedKeyDidNotSign(string body, string reason)
    {
        _server.ManifestBody = body;
        var error = await Assert.ThrowsAsync<ManifestVerificationException>(() => _service.GetManifestAsync(_server.Url, default));
        Assert.Contains(reason, error.Message);
    }

    [Fact]
    public async Task GetManifestPassesOnTheServersError()
    {
        // With success false, the call throws before any verification and passes on the server's
        // error text.
        _server.ManifestBody = """{"success":false,"error":"patch server in maintenance"}""";
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.GetManifestAsync(_server.Url, default));
        Assert.Contains("patch server in maintenance", error.Message);
    }

    [Fact]
    public async Task CheckFindsMissingResizedAndChangedFiles()
    {
        byte[] good = [1, 2, 3];
        File.WriteAllBytes(Path.Combine(_root, "current.dat"), good);
        File.WriteAllBytes(Path.Combine(_root, "short.dat"), [1, 2]);
        File.WriteAllBytes(Path.Combine(_root, "changed.dat"), [3, 2, 1]);
        // Every entry expects the bytes 1,2,3. current.dat matches and missing.dat is absent.
        // short.dat has 2 bytes. changed.dat has the right size but reversed bytes, so only its
        // hash differs.
        var manifest = new LauncherManifest
        {
            Files = [Entry("current.dat", good), Entry("missing.dat", good), Entry("short.dat", good), Entry("changed.dat", good)]
        };
        var progress = new Recorder<(int, int)>();

        var diffs = await _service.CheckFilesAsync(_root, manifest, progress);

        Assert.Equal(["missing.dat Missing", "short.dat Size mismatch", "changed.dat Hash mismatch"],
            diffs.Select(d => $"{d.ManifestFile.Path} {d.Reason}"));
        // Progress counts every file, current ones too, from (1, 4) to (4, 4).
        Assert.Equal([(1, 4), (2, 4), (3, 4), (4, 4)], progress.Seen);
    }

    [Fact]
    public async Task DownloadPutsEachFileInItsSubfolder()
    {
        byte[] map = [1, 2, 3];
        var sound = Encoding.UTF8.GetBytes("sound data");
        _server.Files["data/maps/a.map"] = map;
        _server.Files["sound/b.ogg"] = sound;
        var files = new[] { Entry("data/maps/a.map", map), Entry("sound/b.ogg", sound) }
            .Select(f => new FileDiffEntry { ManifestFile = f, Reason = "Missing" }).ToList();
        var progress = new Recorder<(int fileIndex, int totalFiles, long receivedBytes, long totalBytes)>();
        var log = new List<string>();

        await _service.DownloadFilesAsync(_server.Url, _root, files, progress, log.Add, default);

        Assert.Equal(map, File.ReadAllBytes(Path.Combine(_root, "data", "maps", "a.map")));
        Assert.Equal(sound, File.ReadAllBytes(Path.Combine(_root, "sound", "b.ogg")));
        Assert.Equal(2, log.Count);
        // The map's 3 bytes are expected in one read, so the first report is file 1 of 2 at 3 of 3
        // bytes.
        Assert.Equal((1, 2, 3L, 3L), progress.Seen[0]);
        Assert.Equal((2, 2, sound.LongLength, sound.LongLength), progress.Seen[^1]);
    }

    [Fact]
    public async Task ACorruptDownloadLeavesTheOldFile()
    {
        var target = Path.Combine(_root, "client.dat");
        File.WriteAllBytes(target, [9]);
        // Three bytes like the entry but with different content, so the size check passes and the
        // hash check fails.
        _server.Files["client.dat"] = [1, 2, 4];

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            _service.DownloadFileAsync(_server.Url, Entry("client.dat", [1, 2, 3]), target, null, default));

        Assert.Contains("client.dat", error.Message);
        // The old content survives because the bytes go to client.dat.part, which is deleted on
        // the mismatch.
        Assert.Equal([9], File.ReadAllBytes(target));
        Assert.False(File.Exists(target + ".part"));
    }

    [Fact]
    public void OnlyArchivesTheManifestDoesNotListAreRemoved()
    {
        File.WriteAllBytes(Path.Combine(_root, "old.zip"), []);
        File.WriteAllBytes(Path.Combine(_root, "Patch.zip"), []);
        // The manifest says patch.zip and paths compare ignoring case, so Patch.zip is kept and
        // only old.zip goes.
        var manifest = new LauncherManifest { Files = [new() { Path = "patch.zip" }] };

        var (removed, failed) = _service.RemoveZipFiles(_root, manifest);

        Assert.Equal([Path.Combine(_root, "old.zip")], removed);
        Assert.Empty(failed);
        Assert.True(File.Exists(Path.Combine(_root, "Patch.zip")));
        // A folder that does not exist gives empty lists rather than an exception.
        Assert.Empty(_service.RemoveZipFiles(Path.Combine(_root, "none"), manifest).Removed);
    }

    [Fact]
    public void SelfUpdateRecognisesTheRunningFile()
    {
        var own = Environment.ProcessPath!;
        // The entry has a subfolder and an upper-cased name; IsLauncherFile compares only file
        // names, ignoring case.
        var entry = Entry("launcher/" + Path.GetFileName(own).ToUpperInvariant(), File.ReadAllBytes(own));

        Assert.True(LauncherSelfUpdate.IsLauncherFile(entry));
        Assert.True(LauncherSelfUpdate.IsCurrent(entry));
        Assert.False(LauncherSelfUpdate.IsLauncherFile(Entry("TELTEVEL.exe", [1])));
        // Same path with a different hash: still the launcher file, but not current.
        Assert.False(LauncherSelfUpdate.IsCurrent(Entry(entry.Path, [1])));
    }
}
