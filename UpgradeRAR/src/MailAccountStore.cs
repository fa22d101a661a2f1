/*
 * Persists at most one mail profile as indented JSON in mail-account.json under the given settings
 * directory. Load treats a missing, unreadable or differently versioned file as no profile, Save
 * refuses a profile that is not ready, and Clear deletes the file.
 */
using System.IO;
using System.Text.Json;

namespace UpgradeRAR;

internal sealed class MailAccountStore
{
    private readonly string _path;
    public MailAccountStore(string settingsDirectory) => _path = Path.Combine(settingsDirectory, "mail-account.json");

    public MailAccountProfile? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var profile = JsonSerializer.Deserialize<MailAccountProfile>(File.ReadAllText(_path));
            return profile?.StorageVersion == 1 ? profile : null;
        }
        catch { return null; }
    }

    public void Save(MailAccountProfile profile)
    {
        if (!profile.IsReady) throw new InvalidOperationException("The mail account is incomplete.");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writes to a side file and then moves it over the target in one step, so a failed write
        // leaves the previous file in place.
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, _path, overwrite: true);
    }

    public void Clear() { if (File.Exists(_path)) File.Delete(_path); }
}
