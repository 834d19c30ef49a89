/*
 * Keeps the launcher's saved logins, each with account, PasswordMd5, remember flag and server id,
 * and the chosen slot's index.
 */
namespace NewLauncherBRINOLIO.Models;

public sealed class SavedCredentials
{
    public string Account { get; set; } = string.Empty;
    public string PasswordMd5 { get; set; } = string.Empty;
    public bool Remember { get; set; }
    public int ServerId { get; set; }
}

public sealed class SavedAccounts
{
    public List<SavedCredentials> Slots { get; set; } = [];
    public int Selected { get; set; }

    /// <summary>Leaves exactly five slots, none null, with Selected among them.</summary>
    public SavedAccounts Normalize()
    {
        // A null list or a null entry becomes blank credentials, and slots past the fifth are
        // dropped.
        Slots = (Slots ?? []).Take(5).Select(s => s ?? new SavedCredentials()).ToList();
        while (Slots.Count < 5) Slots.Add(new SavedCredentials());
        // Clamped, not reset: 9 becomes 4.
        Selected = Math.Clamp(Selected, 0, 4);
        return this;
    }
}
