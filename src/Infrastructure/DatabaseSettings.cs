namespace Torsario.Launcher.Infrastructure
{
    /// <summary>appsettings "Database": Host doluysa Postgres-direct giriş kullanılır.</summary>
    public sealed class DatabaseSettings
    {
        /// <summary>
        /// Empty by default, so Postgres-direct sign-in stays off until configuration binding
        /// supplies a host.
        /// </summary>
        public string Host { get; set; } = "";
        /// <summary>
        /// 5432 is the standard PostgreSQL port, used when the configuration leaves it out.
        /// </summary>
        public int Port { get; set; } = 5432;
        public string Database { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string Schema { get; set; } = "launcher";
        public string SslMode { get; set; } = "Prefer";
        public bool TrustServerCertificate { get; set; }
    }

    public sealed class RealmSettings
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string ApiBaseUrl { get; set; } = "";
        public string? ApiHmacSecret { get; set; }
        public string Logo { get; set; } = "";
        public string Background { get; set; } = "";
        public bool HasSocial { get; set; } = true;
    }
}
