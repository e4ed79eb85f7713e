using System.Diagnostics;
using Torsario.Launcher.Models;

namespace Torsario.Launcher.Abstractions;

public interface IGameLauncher
{
    bool CanLaunch(GameDefinition game, string? installDir);
    /// <summary>
    /// installDir and env may be null, and the returned process may be null too.
    /// </summary>
    Process? Launch(GameDefinition game, string? installDir, IReadOnlyDictionary<string, string>? env);
}
