using System.IO;
using System.Text.Json;

namespace Torsario.Launcher.Services
{
    /// <summary>
    /// Karakter bazında topluluk üyeleri için kişisel notlar ile yok sayma / engelleme listelerini
    /// launcher tarafında yerel bir JSON dosyasında tutar (members.json).
    /// </summary>
    public sealed class MemberSocialStore
    {
        private readonly string _file;
        private readonly object _lock = new();
        /// <summary>
        /// Structure: character id → member id → note, and character id → list of names.
        /// </summary>
        private Data _data = new();

        public MemberSocialStore()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TorsarioGames", "Launcher");
            Directory.CreateDirectory(dir);
            _file = Path.Combine(dir, "members.json");
            try
            {
                if (File.Exists(_file) && JsonSerializer.Deserialize<Data>(File.ReadAllText(_file), _jsonOpts) is { } loaded)
                    _data = loaded;
            }
            catch { /* bozuk dosya — not / liste yok sayılır */ }
        }

        private void Save()
        {
            try { File.WriteAllText(_file, JsonSerializer.Serialize(_data, _jsonOpts)); }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Ids are stored as strings because JSON object keys are strings. Returns "" when no note
        /// exists.
        /// </summary>
        public string GetNote(int charId, int memberCharId)
        {
            lock (_lock)
                return _data.Notes.TryGetValue(charId.ToString(), out var d)
                    && d.TryGetValue(memberCharId.ToString(), out var n) ? n : "";
        }

        public void SetNote(int charId, int memberCharId, string note)
        {
            lock (_lock)
            {
                var key = charId.ToString();
                if (!_data.Notes.TryGetValue(key, out var d)) { d = new Dictionary<string, string>(); _data.Notes[key] = d; }
                // A blank note deletes the entry; other notes are stored trimmed. The file is
                // saved either way.
                if (string.IsNullOrWhiteSpace(note)) d.Remove(memberCharId.ToString());
                else d[memberCharId.ToString()] = note.Trim();
                Save();
            }
        }

        public bool IsBlocked(int charId, string name) => Has(_data.Blocked, charId, name);
        public bool IsIgnored(int charId, string name) => Has(_data.Ignored, charId, name);
        public void SetBlocked(int charId, string name, bool on) => Set(_data.Blocked, charId, name, on);
        public void SetIgnored(int charId, string name, bool on) => Set(_data.Ignored, charId, name, on);

        /// <summary>Engellenen ya da yok sayılan yazarın mesajları gizlenir.</summary>
        public bool HideAuthor(int charId, string authorName) => IsBlocked(charId, authorName) || IsIgnored(charId, authorName);

        /// <summary>
        /// A null name is treated as "". Matching ignores case.
        /// </summary>
        private bool Has(Dictionary<string, List<string>> map, int charId, string name)
        {
            lock (_lock)
                return map.TryGetValue(charId.ToString(), out var l)
                    && l.Contains(name ?? "", StringComparer.OrdinalIgnoreCase);
        }

        private void Set(Dictionary<string, List<string>> map, int charId, string name, bool on)
        {
            lock (_lock)
            {
                var key = charId.ToString();
                if (!map.TryGetValue(key, out var l)) { l = new List<string>(); map[key] = l; }
                // All case-insensitive matches are removed first, so a name is never listed twice.
                // The casing from the latest call is kept.
                l.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                // A blank name is never added. The file is saved even when nothing changed.
                if (on && !string.IsNullOrWhiteSpace(name)) l.Add(name);
                Save();
            }
        }

        private sealed class Data
        {
            public Dictionary<string, Dictionary<string, string>> Notes { get; set; } = new();
            public Dictionary<string, List<string>> Ignored { get; set; } = new();
            public Dictionary<string, List<string>> Blocked { get; set; } = new();
        }

        /// <summary>
        /// PropertyNameCaseInsensitive lets files with differently cased keys still load.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    }
}
