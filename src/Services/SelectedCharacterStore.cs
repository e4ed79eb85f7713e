/*
 * Stores a single username and character id pair in a JSON file under the application data folder,
 * so saving for one user replaces the choice saved for any other. Reads and writes go through one
 * per-instance lock, and any file error is swallowed.
 */
using System.IO;
using System.Text.Json;

namespace Torsario.Launcher.Services;

// Remembers the last chosen character together with the user it belongs to.
public sealed class SelectedCharacterStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _file;
    private readonly object _lock = new();
    public SelectedCharacterStore(string fileName = "character.json")
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "TorsarioGames", "Launcher");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, fileName);
    }

    private sealed class Dto
    {
        public string Username { get; set; } = "";
        public int CharacterId { get; set; }
    }

    /// <summary>
    /// Returns 0 when nothing applies, whether the file is missing or unreadable or was saved for a
    /// different user.
    /// </summary>
    public int Load(string username)
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_file))
                {
                    var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_file), JsonOpts);
                    // The username is compared case-insensitively, so a choice saved for "Bob" is
                    // also returned for "bob".
                    if (dto != null && string.Equals(dto.Username, username, StringComparison.OrdinalIgnoreCase))
                        return dto.CharacterId;
                }
            }
            catch { /* corrupt/missing — no saved character */ }
            return 0;
        }
    }

    public void Save(string username, int characterId)
    {
        lock (_lock)
        {
            try
            {
                var dto = new Dto { Username = username, CharacterId = characterId };
                // The whole file is overwritten, so after saving for "alice", Load("bob") returns
                // 0 until bob saves again.
                File.WriteAllText(_file, JsonSerializer.Serialize(dto, JsonOpts));
            }
            catch { /* failing to save shouldn't break character selection — skip silently */ }
        }
    }
}
