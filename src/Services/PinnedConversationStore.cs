using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Torsario.Launcher.Services;

/// <summary>
/// Per-character map of pinned conversation ids, persisted at
/// %AppData%\TorsarioGames\Launcher\pins.json. Kept as plain AppData JSON, loaded once at startup
/// and written on change.
/// </summary>
public sealed class PinnedConversationStore
{
    /// <summary>
    /// Case-insensitive reads accept property names in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly string _file;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by character id. Each set holds that character's pinned conversation ids. Load
    /// replaces the whole map.
    /// </summary>
    private Dictionary<int, HashSet<int>> _map = new();

    public PinnedConversationStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsarioGames", "Launcher");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "pins.json");
        Load();
    }

    private void Load()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_file))
                {
                    var d = JsonSerializer.Deserialize<Dictionary<string, List<int>>>(File.ReadAllText(_file), JsonOpts);
                    // JSON object keys are strings, so ids are stored as text. One non-numeric key
                    // makes int.Parse throw, and the whole file is dropped to an empty map.
                    if (d != null) _map = d.ToDictionary(kv => int.Parse(kv.Key), kv => new HashSet<int>(kv.Value));
                }
            }
            catch { _map = new(); }
        }
    }

    private void Save()
    {
        lock (_lock)
        {
            try
            {
                var d = _map.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.ToList());
                File.WriteAllText(_file, JsonSerializer.Serialize(d, JsonOpts));
            }
            catch { /* best-effort persistence */ }
        }
    }

    /// <summary>Snapshot of the conversation ids pinned for <paramref name="charId"/> (empty if none).</summary>
    public HashSet<int> Get(int charId)
    {
        // Returns a copy so callers can't change the stored set outside the lock.
        lock (_lock) return _map.TryGetValue(charId, out var s) ? new HashSet<int>(s) : new HashSet<int>();
    }

    public bool IsPinned(int charId, int convoId)
    {
        lock (_lock) return _map.TryGetValue(charId, out var s) && s.Contains(convoId);
    }

    /// <summary>Sets (pin) or clears (unpin) the flag for one conversation on one character and persists it.</summary>
    public void Set(int charId, int convoId, bool pinned)
    {
        lock (_lock)
        {
            // Unpinning on a character with no entry still creates and saves an empty list for it.
            if (!_map.TryGetValue(charId, out var s)) _map[charId] = s = new HashSet<int>();
            if (pinned) s.Add(convoId); else s.Remove(convoId);
            // Save takes the same lock again. Monitor locks are reentrant, so this does not block.
            Save();
        }
    }
}
