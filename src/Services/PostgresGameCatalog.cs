/*
 * Reads the latest version and patch notes for a game code from the hops.game_updates table, using
 * a connection opened by DbConnectionFactory, and reports any failure as a result instead of an
 * exception.
 */
using Npgsql;
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Models;
using Torsario.Launcher.Infrastructure;
namespace Torsario.Launcher.Services;
public sealed class PostgresGameCatalog : IGameCatalog
{
    private readonly DbConnectionFactory _factory;
    public PostgresGameCatalog(DbConnectionFactory factory) => _factory = factory;
    /// <summary>
    /// Every exception, cancellation included, is caught and returned as info whose PatchNotes
    /// carry a localized "could not get version" message.
    /// </summary>
    public async Task<GameVersionInfo> GetVersionInfoAsync(string gameCode, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _factory.OpenAsync(ct);
            await using var cmd = new NpgsqlCommand("SELECT version, notes FROM hops.game_updates WHERE code = @c LIMIT 1;", conn);
            cmd.Parameters.AddWithValue("c", gameCode);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // An unknown code gives a default-constructed GameVersionInfo.
            if (!await reader.ReadAsync(ct))
                return new GameVersionInfo();
            // A row with a NULL version is reported as "1.0.0".
            var version = reader.IsDBNull(0) ? "1.0.0" : reader.GetString(0);
            var notes = reader.IsDBNull(1) ? null : reader.GetString(1);
            return new GameVersionInfo { LatestVersion = version, PatchNotes = notes };
        }
        catch { return new GameVersionInfo { PatchNotes = Loc.T("Sürüm bilgisi alınamadı.") }; }
    }
}
