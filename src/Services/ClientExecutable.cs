using System.Diagnostics;
using System.IO;

namespace NewLauncherBRINOLIO.Services;

/// <summary>
/// Finds and starts the 1.4 game client, TELTEVEL.exe.
/// </summary>
public static class ClientExecutable
{
    public const string FileName = "TELTEVEL.exe";

    /// <summary>The full path of the client directly in <paramref name="folder"/>, or null.</summary>
    public static string? Resolve(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        var path = Path.GetFullPath(Path.Combine(folder, FileName));
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// <paramref name="start"/> or its nearest parent that holds the client, else start itself, as a
    /// full path without a trailing separator.
    /// </summary>
    public static string FindDefaultRoot(string start)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(start));
        for (var folder = new DirectoryInfo(root); folder is not null; folder = folder.Parent)
        {
            if (Resolve(folder.FullName) is not null) return folder.FullName;
        }

        return root;
    }

    public static ProcessStartInfo CreateStartInfo(string installRoot)
    {
        var exe = Resolve(installRoot)
            ?? throw new FileNotFoundException(
                $"{FileName} was not found in {installRoot}. Choose the game folder, or let the update finish first.", FileName);
        return new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = false };
    }
}
