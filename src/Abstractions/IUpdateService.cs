using Torsario.Launcher.Models;

namespace Torsario.Launcher.Abstractions;

public interface IUpdateService
{
    Task<UpdateStatus> CheckAsync(GameDefinition game, GameVersionInfo version, CancellationToken ct = default);
    /// <summary>
    /// CheckAsync only reports status, while UpdateAsync writes into installDir and reports through
    /// progress.
    /// </summary>
    Task UpdateAsync(GameDefinition game, string installDir, GameVersionInfo version,
        IProgress<UpdateProgress> progress, CancellationToken ct = default);
}
