/*
 * Builds one Npgsql connection string from the database settings at construction and hands out
 * newly opened connections from it.
 */
using Npgsql;

namespace Torsario.Launcher.Services
{
    public sealed class DbConnectionFactory
    {
        private readonly string _connectionString;
        public string Schema { get; }

        public DbConnectionFactory(Infrastructure.DatabaseSettings settings)
        {
            // A blank schema falls back to "launcher". The schema also becomes the search path, so
            // unqualified table names resolve in it.
            Schema = string.IsNullOrWhiteSpace(settings.Schema) ? "launcher" : settings.Schema;
            // Waits up to 15 seconds to connect and 30 seconds per command.
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = settings.Host,
                Port = settings.Port,
                Database = settings.Database,
                Username = settings.Username,
                Password = settings.Password,
                TrustServerCertificate = settings.TrustServerCertificate,
                SearchPath = Schema,
                Timeout = 15,
                CommandTimeout = 30,
            };
            // An unrecognized or empty SslMode text leaves Npgsql's default mode in place.
            if (Enum.TryParse<SslMode>(settings.SslMode, ignoreCase: true, out var ssl))
                builder.SslMode = ssl;
            _connectionString = builder.ConnectionString;
        }

        /// <summary>Opens an async connection. Caller disposes.</summary>
        public async Task<NpgsqlConnection> OpenAsync(CancellationToken ct = default)
        {
            var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync(ct);
            return conn;
        }
    }
}
