using System.IO;
using System.Text.Json;

namespace Torsario.Launcher.Services;

/// <summary>
/// Kurulu oyunlar (depo anahtarı → klasör + sürüm); %AppData%\TorsarioGames\Launcher\installs.json.
/// </summary>
public sealed class LocalInstallStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _file;
    private readonly object _lock = new();
    /// <summary>
    /// Keys are case-insensitive. The loaded dictionary is rewrapped because deserialisation does
    /// not keep the comparer.
    /// </summary>
    private Dictionary<string, InstallInfo> _data = new(StringComparer.OrdinalIgnoreCase);

    public LocalInstallStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "TorsarioGames", "Launcher");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "installs.json");
        try
        {
            // A missing or unreadable file leaves the store empty.
            if (File.Exists(_file) &&
                JsonSerializer.Deserialize<Dictionary<string, InstallInfo>>(File.ReadAllText(_file), JsonOpts) is { } loaded)
                _data = new Dictionary<string, InstallInfo>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch { /* bozuk dosya — kurulu oyun yok sayılır */ }
    }

    public InstallInfo? Get(string key)
    {
        lock (_lock) return _data.TryGetValue(key, out var info) ? info : null;
    }

    public void Set(string key, string dir, string version)
    {
        lock (_lock)
        {
            _data[key] = new InstallInfo { Dir = dir, Version = version };
            // The file is written under the lock so saves happen in call order. Write failures are
            // ignored, so the file can lag behind memory.
            Save();
        }
    }

    public void Remove(string key)
    {
        lock (_lock)
            if (_data.Remove(key)) Save();
    }

    private void Save()
    {
        try { File.WriteAllText(_file, JsonSerializer.Serialize(_data, JsonOpts)); }
        catch { /* en iyi çaba */ }
    }
}

/// <summary>Bir oyunun kurulum kaydı.</summary>
public sealed class InstallInfo
{
    public string Dir { get; init; } = "";
    public string Version { get; init; } = "";
}
