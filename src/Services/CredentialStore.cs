/*
 * Saves the account slots as one JSON file under the user's local application data, replacing the
 * whole file on each save.
 */
using System.IO;
using System.Text.Json;
using NewLauncherBRINOLIO.Models;

namespace NewLauncherBRINOLIO.Services;

/// <summary>
/// Keeps the launcher's account slots in LocalApplicationData/TELTEVEL/accounts.json.
/// </summary>
public static class CredentialStore
{
    private static readonly string AccountsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELTEVEL", "accounts.json");

    public static void SaveAccounts(SavedAccounts accounts)
    {
        // WriteAllText fails if the TELTEVEL folder is missing, so the folder is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(AccountsPath)!);
        File.WriteAllText(AccountsPath, JsonSerializer.Serialize(accounts));
    }
}
