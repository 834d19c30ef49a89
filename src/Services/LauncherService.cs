using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using NewLauncherBRINOLIO.Models;

namespace NewLauncherBRINOLIO.Services;

/// <summary>
/// Talks to the patch server: loads and verifies the signed manifest, compares the install folder
/// with it and downloads the files that differ. Every file comes from the endpoint that served the
/// manifest, as <c>{manifestUrl}?file={escaped path}</c>.
/// </summary>
public sealed class LauncherService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;

    public LauncherService(HttpClient http) => _http = http;

    /// <summary>
    /// Returns the manifest only after <see cref="ManifestVerifier"/> has checked its signature.
    /// </summary>
    public async Task<LauncherManifest> GetManifestAsync(string manifestUrl, CancellationToken ct)
    {
        var body = await _http.GetStringAsync(manifestUrl, ct).ConfigureAwait(false);
        var envelope = JsonSerializer.Deserialize<ManifestEnvelope>(body, JsonOptions);
        if (envelope is not { Success: true })
        {
            throw new InvalidOperationException(
                "The patch server could not provide the manifest: " + (envelope?.Error ?? "no reason given") + ".");
        }

        return new ManifestVerifier(JsonOptions).Verify(envelope);
    }

    /// <summary>
    /// Deletes the archives directly in the install folder that the manifest does not list.
    /// </summary>
    public (List<string> Removed, List<string> Failed) RemoveZipFiles(string installRoot, LauncherManifest manifest)
    {
        var removed = new List<string>();
        var failed = new List<string>();
        if (!Directory.Exists(installRoot)) return (removed, failed);
        var listed = new HashSet<string>(
            manifest.Files.Select(f => Path.GetFullPath(Path.Combine(installRoot, f.Path))),
            StringComparer.OrdinalIgnoreCase);
        foreach (var zip in Directory.GetFiles(installRoot, "*.zip"))
        {
            if (listed.Contains(Path.GetFullPath(zip))) continue;
            try
            {
                File.Delete(zip);
                removed.Add(zip);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add(zip);
            }
        }

        return (removed, failed);
    }

    /// <summary>
    /// Lists the manifest files that are missing or differ in size or SHA-256. Hashing runs on the
    /// thread pool.
    /// </summary>
    public async Task<List<FileDiffEntry>> CheckFilesAsync(
        string installRoot,
        LauncherManifest manifest,
        IProgress<(int checkedFiles, int totalFiles)>? progress = null,
        CancellationToken ct = default)
    {
        var diffs = new List<FileDiffEntry>();
        var total = manifest.Files.Count;
        for (var i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = manifest.Files[i];
            var path = Path.Combine(installRoot, file.Path);
            var info = new FileInfo(path);
            var reason = !info.Exists ? "Missing"
                : info.Length != file.Size ? "Size mismatch"
                : !IsSha256(await Task.Run(() => HashFileAsync(path, ct), ct).ConfigureAwait(false), file) ? "Hash mismatch"
                : null;
            if (reason is not null)
            {
                diffs.Add(new FileDiffEntry { ManifestFile = file, Reason = reason });
            }

            progress?.Report((i + 1, total));
        }

        return diffs;
    }

    /// <summary>
    /// Streams one file to <c>destinationPath.part</c> and moves it into place only when its size and
    /// SHA-256 match the entry; otherwise the part is deleted and InvalidDataException is thrown.
    /// </summary>
    public Task DownloadFileAsync(
        string manifestUrl,
        LauncherManifestFile file,
        string destinationPath,
        IProgress<(long receivedBytes, long totalBytes)>? progress,
        CancellationToken ct) =>
        DownloadAsync(manifestUrl, file, destinationPath, (received, total) => progress?.Report((received, total)), ct);

    /// <summary>
    /// Downloads each entry into the install folder. fileIndex counts from 1.
    /// </summary>
    public async Task DownloadFilesAsync(
        string manifestUrl,
        string installRoot,
        IReadOnlyList<FileDiffEntry> files,
        IProgress<(int fileIndex, int totalFiles, long receivedBytes, long totalBytes)>? progress,
        Action<string>? log,
        CancellationToken ct)
    {
        for (var i = 0; i < files.Count; i++)
        {
            var fileIndex = i + 1;
            var file = files[i].ManifestFile;
            // Not ConfigureAwait(false): log writes to the window and must stay on the caller's thread.
            log?.Invoke($"Downloading {file.Path} ({fileIndex}/{files.Count}, {files[i].Reason}).");
            await DownloadAsync(manifestUrl, file, Path.Combine(installRoot, file.Path),
                (received, total) => progress?.Report((fileIndex, files.Count, received, total)), ct);
        }
    }

    private async Task DownloadAsync(
        string manifestUrl, LauncherManifestFile file, string destinationPath, Action<long, long> report, CancellationToken ct)
    {
        var part = destinationPath + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long received = 0;
        using (var response = await _http.GetAsync(manifestUrl + "?file=" + Uri.EscapeDataString(file.Path),
                   HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var target = File.Create(part);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                sha.AppendData(buffer, 0, read);
                received += read;
                report(received, file.Size);
            }
        }

        if (received != file.Size || !IsSha256(Convert.ToHexString(sha.GetHashAndReset()), file))
        {
            File.Delete(part);
            throw new InvalidDataException(
                $"{file.Path} arrived damaged: its size or SHA-256 does not match the manifest.");
        }

        File.Move(part, destinationPath, overwrite: true);
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
    }

    internal static bool IsSha256(string hex, LauncherManifestFile file) =>
        hex.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
}
