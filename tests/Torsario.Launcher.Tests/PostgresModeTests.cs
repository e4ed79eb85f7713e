using Npgsql;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Security;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.Tests;

/// <summary>Postgres-direct mode on a real PostgreSQL (started by .ci/run), with src/Database/schema.sql.</summary>
public sealed class PostgresModeTests
{
    private static readonly DatabaseSettings Settings = new()
    {
        Host = Environment.GetEnvironmentVariable("TORSARIO_PG_HOST") ?? "127.0.0.1",
        Database = "torsario", Username = "torsario", Password = "torsario", SslMode = "Disable",
    };

    private static readonly Lazy<DbConnectionFactory> Factory = new(() =>
    {
        var factory = new DbConnectionFactory(Settings);
        using var conn = factory.OpenAsync().GetAwaiter().GetResult();
        using var cmd = new NpgsqlCommand("DROP SCHEMA IF EXISTS launcher CASCADE; DROP SCHEMA IF EXISTS hops CASCADE;"
            + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), conn);
        cmd.ExecuteNonQuery();
        return factory;
    });

    [Fact]
    public async Task RegisterThenSignInChecksPasswordActiveFlagAndDuplicates()
    {
        var auth = new PostgresAuthService(Factory.Value, new BcryptPasswordHasher());

        var reg = await auth.RegisterAsync("pgplayer", "pg@example.test", "secret1", "Pg", "Player");
        Assert.True(reg.Success, reg.Error);
        Assert.False((await auth.RegisterAsync("PGPLAYER", "other@example.test", "secret1", "A", "B")).Success);

        var ok = await auth.LoginAsync("PgPlayer", "secret1");
        Assert.True(ok.Success);
        Assert.Equal("pgplayer", ok.Account.Username);
        Assert.Equal(Loc.T("Kullanıcı adı veya şifre hatalı."), (await auth.LoginAsync("pgplayer", "wrong!")).Error);

        await using (var conn = await Factory.Value.OpenAsync())
        await using (var cmd = new NpgsqlCommand("UPDATE accounts SET is_active = false WHERE username = 'pgplayer'", conn))
            await cmd.ExecuteNonQueryAsync();
        Assert.Equal(Loc.T("Hesabınız devre dışı bırakılmış."), (await auth.LoginAsync("pgplayer", "secret1")).Error);
    }

    [Fact]
    public async Task GameCatalogReadsVersionAndNotes()
    {
        var catalog = new PostgresGameCatalog(Factory.Value);
        await using (var conn = await Factory.Value.OpenAsync())
        await using (var cmd = new NpgsqlCommand("INSERT INTO hops.game_updates VALUES ('hero', '2.4.1', 'Yeni harita')", conn))
            await cmd.ExecuteNonQueryAsync();

        var info = await catalog.GetVersionInfoAsync("hero");
        Assert.Equal("2.4.1", info.LatestVersion);
        Assert.Equal("Yeni harita", info.PatchNotes);
        Assert.Equal("1.0.0", (await catalog.GetVersionInfoAsync("archko")).LatestVersion);
    }
}
