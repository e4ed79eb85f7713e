using Torsario.Launcher.Models;

namespace Torsario.Launcher.Abstractions;

public interface IGameCatalog
{
    /// <summary>
    /// Demo, Postgres and static catalogs implement this, and each is keyed by game code.
    /// </summary>
    Task<GameVersionInfo> GetVersionInfoAsync(string gameCode, CancellationToken ct = default);
}
