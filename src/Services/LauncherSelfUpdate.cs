using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using NewLauncherBRINOLIO.Models;

namespace NewLauncherBRINOLIO.Services;

/// <summary>
/// Replaces the running launcher's own file: the new build is downloaded to <see cref="StagedPath"/>,
/// the running file is renamed to ".old" (Windows allows renaming a running executable) and removed
/// at the next start.
/// </summary>
public static class LauncherSelfUpdate
{
    private static string LauncherPath =>
        Environment.ProcessPath ?? throw new InvalidOperationException("The launcher's own file could not be found.");

    private static string OldPath => LauncherPath + ".old";

    public static string StagedPath => LauncherPath + ".new";

    public static bool IsLauncherFile(LauncherManifestFile file) =>
        string.Equals(Path.GetFileName(file.Path), Path.GetFileName(LauncherPath), StringComparison.OrdinalIgnoreCase);

    public static bool IsCurrent(LauncherManifestFile file)
    {
        using var stream = File.OpenRead(LauncherPath);
        return LauncherService.IsSha256(Convert.ToHexString(SHA256.HashData(stream)), file);
    }

    /// <summary>Puts the staged build in place and starts it; the caller then shuts down.</summary>
    public static void ApplyAndRestart()
    {
        File.Move(LauncherPath, OldPath, overwrite: true);
        File.Move(StagedPath, LauncherPath);
        Process.Start(new ProcessStartInfo(LauncherPath) { UseShellExecute = false });
    }

    /// <summary>Deletes the build that the last update replaced. A failure is logged, not thrown.</summary>
    public static void CleanupPreviousUpdate(Action<string> log)
    {
        try
        {
            if (!File.Exists(OldPath)) return;
            File.Delete(OldPath);
            log("Removed the previous launcher build.");
        }
        catch (Exception ex)
        {
            log("Could not remove the previous launcher build: " + ex.Message);
        }
    }
}
