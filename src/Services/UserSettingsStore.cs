/*
 * Keeps launcher preferences as indented JSON in settings.json under the roaming application-data
 * folder. They are loaded once when the store is constructed and written back whenever Save is
 * called, so callers change Current and then call Save. A missing or unreadable file yields
 * defaults, and write errors are ignored.
 */
using System.IO;
using System.Text.Json;

namespace Torsario.Launcher.Services;

/// <summary>
/// Property initializers supply the value for any key missing from the JSON file.
/// </summary>
public sealed class LauncherSettings
{
    public string Language { get; set; } = "Türkçe";
    public bool RunAtStartup { get; set; }
    public bool CloseToTray { get; set; } = true;
    public string InputDevice { get; set; } = "Varsayılan Mikrofon";
    public string OutputDevice { get; set; } = "Varsayılan Hoparlör";
    public int InputVolume { get; set; } = 80;
    public int OutputVolume { get; set; } = 80;
    public string PushToTalkKey { get; set; } = "Belirlenmedi";
    public bool PushToTalk { get; set; }
    public int Sensitivity { get; set; } = 40;
}

public sealed class UserSettingsStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly string _file;
    /// <summary>
    /// Serializes Load and Save on this instance; it does not guard changes to Current's
    /// properties.
    /// </summary>
    private readonly object _lock = new();

    public UserSettingsStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsarioGames", "Launcher");
        // If the folder can't be created, Load falls back to defaults and Save fails silently.
        try { Directory.CreateDirectory(dir); } catch { }
        _file = Path.Combine(dir, "settings.json");
        Current = Load();
    }

    public LauncherSettings Current { get; private set; }

    private LauncherSettings Load()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_file))
                {
                    var s = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(_file), JsonOpts);
                    // A file that deserializes to null also falls through to defaults.
                    if (s != null) return s;
                }
            }
            catch { }
            return new LauncherSettings();
        }
    }

    public void Save()
    {
        lock (_lock)
        {
            try { File.WriteAllText(_file, JsonSerializer.Serialize(Current, JsonOpts)); } catch { }
        }
    }
}
