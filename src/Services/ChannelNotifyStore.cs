/*
 * Keeps per-character muted channel ids and last-read message ids in a JSON file under roaming
 * application data. The file is loaded once at construction and rewritten in full after every
 * change. All reads and writes take one lock, and Save is only called while that lock is held.
 * Character and channel ids are stored as strings because they serve as JSON object keys.
 */
using System.IO;
using System.Text.Json;

namespace Torsario.Launcher.Services
{
    /// <summary>
    /// Karakter bazında kanal sessize alma + son okunan mesaj durumunu launcher tarafında
    /// yerel bir JSON dosyasında tutar.
    /// </summary>
    public sealed class ChannelNotifyStore
    {
        private readonly string _file;
        private readonly object _lock = new();
        private Data _data = new();

        public ChannelNotifyStore()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TorsarioGames", "Launcher");
            Directory.CreateDirectory(dir);
            _file = Path.Combine(dir, "channels.json");
            Load();
        }

        private void Load()
        {
            lock (_lock)
            {
                try
                {
                    // A missing file leaves the empty defaults; unreadable or malformed content is
                    // replaced by empty data instead of failing construction.
                    if (File.Exists(_file))
                        _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(_file), _jsonOpts) ?? new Data();
                }
                catch { _data = new Data(); }
            }
        }

        private void Save()
        {
            try { File.WriteAllText(_file, JsonSerializer.Serialize(_data, _jsonOpts)); }
            catch { /* best effort */ }
        }

        public bool IsMuted(int charId, long channelId)
        {
            lock (_lock)
                return _data.Muted.TryGetValue(charId.ToString(), out var l) && l.Contains(channelId);
        }

        public void SetMuted(int charId, long channelId, bool muted)
        {
            lock (_lock)
            {
                var key = charId.ToString();
                if (!_data.Muted.TryGetValue(key, out var l)) { l = new List<long>(); _data.Muted[key] = l; }
                // Adding an id that is already present is ignored, so each list holds no
                // duplicates. The file is rewritten even when nothing changed.
                if (muted) { if (!l.Contains(channelId)) l.Add(channelId); }
                else l.Remove(channelId);
                Save();
            }
        }

        /// <summary>
        /// Returns 0 when the character or the channel has no recorded read.
        /// </summary>
        public long LastRead(int charId, long channelId)
        {
            lock (_lock)
                return _data.Read.TryGetValue(charId.ToString(), out var d)
                    && d.TryGetValue(channelId.ToString(), out var v) ? v : 0;
        }

        public void SetRead(int charId, long channelId, long msgId)
        {
            lock (_lock)
            {
                var key = charId.ToString();
                if (!_data.Read.TryGetValue(key, out var d)) { d = new Dictionary<string, long>(); _data.Read[key] = d; }
                var ch = channelId.ToString();
                // Example: with 50 stored, a call with 40 or 50 returns without writing, while 60
                // replaces the value and saves.
                if (d.TryGetValue(ch, out var cur) && cur >= msgId) return; // only move forward
                d[ch] = msgId;
                Save();
            }
        }

        private sealed class Data
        {
            public Dictionary<string, List<long>> Muted { get; set; } = new();
            public Dictionary<string, Dictionary<string, long>> Read { get; set; } = new();
        }

        /// <summary>
        /// Case-insensitive names let the file load even if its keys differ in case from the
        /// property names.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    }
}
