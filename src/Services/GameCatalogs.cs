using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Models;

namespace Torsario.Launcher.Services;

/// <summary>Demo Mod: sabit sürüm bilgisi (sunucu yok).</summary>
public sealed class DemoGameCatalog : IGameCatalog
{
    public Task<GameVersionInfo> GetVersionInfoAsync(string gameCode, CancellationToken ct = default) =>
        Task.FromResult(new GameVersionInfo());
}

/// <summary>
/// API modu: katalog sürüm bilmez ("—"); en son sürümü UpdateService oyunun manifestinden alır.
/// </summary>
public sealed class StaticGameCatalog : IGameCatalog
{
    public Task<GameVersionInfo> GetVersionInfoAsync(string gameCode, CancellationToken ct = default) =>
        Task.FromResult(new GameVersionInfo { LatestVersion = "—" });
}
