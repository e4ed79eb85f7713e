namespace Torsario.Launcher.Models;

/// <summary>
/// Checking is the first member, so a default-initialised value reads as Checking.
/// </summary>
public enum GameRuntimeState
{
    Checking,
    NotInstalled,
    UpdateAvailable,
    Updating,
    Paused,
    Ready,
    Playing,
    Error,
}

public enum GamePanelMode
{
    Full,
    Web,
    Blank,
}
