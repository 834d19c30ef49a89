/*
 * Plain data types for a launcher manifest: an envelope with a success flag, error, manifest and
 * optional signed text, signature and key id; files listed by path, size and SHA-256; and a diff
 * entry pairing a file with a reason.
 */
namespace NewLauncherBRINOLIO.Models;

public sealed class ManifestEnvelope
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public LauncherManifest? Manifest { get; set; }
    public string? SignedManifest { get; set; }
    public string? Signature { get; set; }
    public string? KeyId { get; set; }
}

public sealed class LauncherManifest
{
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? GeneratedAt { get; set; }
    public int FileCount { get; set; }
    public string? MinLauncherVersion { get; set; }
    /// <summary>
    /// Starts empty, so a newly constructed manifest never has a null file list.
    /// </summary>
    public List<LauncherManifestFile> Files { get; set; } = [];
}

public sealed class LauncherManifestFile
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string? Mtime { get; set; }
}

public sealed class FileDiffEntry
{
    public required LauncherManifestFile ManifestFile { get; init; }
    public required string Reason { get; init; }
}
