/*
 * Keeps one pending referral code per user in a JSON map on disk, by default under the user's
 * application data folder. Each public call loads the whole map, changes it and writes it back
 * inside one lock. Entries older than MaxAge are dropped when they are read, and the file is
 * deleted once the map is empty.
 */
using System.IO;
using System.Text.Json;

namespace Torsario.Launcher.Services;

public sealed class PendingReferralStore
{
    /// <summary>
    /// Ages are measured against SavedUtc, so a code saved 32 days ago is expired on its next read
    /// and one saved 30 days ago is still returned.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(31);

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    /// <summary>
    /// Static, so every instance in the process shares this lock, even instances that use different
    /// files.
    /// </summary>
    private static readonly object Gate = new();

    private readonly string _file;

    public PendingReferralStore(string? file = null) =>
        _file = file ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TorsarioGames", "Launcher", "referral-pending.json");

    /// <summary>
    /// " Bob " and "bob" both map to "bob", so they read and overwrite the same entry.
    /// </summary>
    private static string Key(string username) => (username ?? "").Trim().ToLowerInvariant();

    public string? Get(string username)
    {
        if (string.IsNullOrWhiteSpace(username)) return null;
        lock (Gate)
        {
            var map = Load();
            if (!map.TryGetValue(Key(username), out var e) || string.IsNullOrEmpty(e.Code))
                return null;
            // Expiry is lazy: the stale entry is removed and the map saved only when someone asks
            // for it.
            if (DateTime.UtcNow - e.SavedUtc > MaxAge)
            {
                map.Remove(Key(username));
                Save(map);
                return null;
            }
            return e.Code;
        }
    }

    public void Set(string username, string code)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(code)) return;
        lock (Gate)
        {
            var map = Load();
            // Replaces any earlier code for the same key and restarts its age from now.
            map[Key(username)] = new Entry { Code = code, SavedUtc = DateTime.UtcNow };
            Save(map);
        }
    }

    public void Remove(string username)
    {
        if (string.IsNullOrWhiteSpace(username)) return;
        lock (Gate)
        {
            var map = Load();
            if (map.Remove(Key(username)))
                Save(map);
        }
    }

    private Dictionary<string, Entry> Load()
    {
        try
        {
            if (File.Exists(_file))
                return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_file), JsonOpts)
                       ?? new Dictionary<string, Entry>();
        }
        catch
        {
            // Corrupt or locked - treat as empty and let the next write replace it.
        }
        return new Dictionary<string, Entry>();
    }

    private void Save(Dictionary<string, Entry> map)
    {
        try
        {
            var dir = Path.GetDirectoryName(_file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Deleting instead of writing "{}" means an empty store leaves no file behind, and
            // Load then returns an empty map.
            if (map.Count == 0)
            {
                if (File.Exists(_file)) File.Delete(_file);
                return;
            }
            File.WriteAllText(_file, JsonSerializer.Serialize(map, JsonOpts));
        }
        catch
        {
            // Failing to save is not fatal.
        }
    }

    public sealed class Entry
    {
        public string Code { get; set; } = "";
        public DateTime SavedUtc { get; set; }
    }
}
