/*
 * Checks usernames and passwords directly against an accounts table in Postgres and creates new
 * accounts there, returning each outcome as an AuthResult with a localized message. Login and
 * registration each open their own connection from the factory and run parameterized SQL in
 * sequence on it. Passwords are hashed and verified only through the injected hasher, so the
 * database stores only its output. Email, password reset, play-ticket, download and heartbeat
 * calls return fixed empty or negative results.
 */
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Models;
using Npgsql;

namespace Torsario.Launcher.Services;

/// <summary>
/// Postgres-backed auth: username/password against the <c>accounts</c> table.
/// </summary>
public sealed class PostgresAuthService : IAuthService
{
    /// <summary>
    /// Used once per login or registration to open a connection that is disposed when that call
    /// ends.
    /// </summary>
    private readonly DbConnectionFactory _factory;
    private readonly IPasswordHasher _hasher;

    // Postgres-direct auth has no session hand-off; these stay null.
    public string? SessionToken => null;
    public string? Hero2008Token => null;

    public PostgresAuthService(DbConnectionFactory factory, IPasswordHasher hasher)
    {
        _factory = factory;
        _hasher = hasher;
    }

    public async Task<AuthResult> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        // Blank input is rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return AuthResult.Fail(Loc.T("Kullanıcı adı ve şifre gereklidir."));

        try
        {
            await using var conn = await _factory.OpenAsync(ct);

            long id;
            string uname, email, hash;
            bool isActive;
            DateTime createdAt;
            // LOWER on both sides makes the match case-insensitive, so "Alice" and "alice" find
            // the same row, and LIMIT 1 keeps a single row if several compare equal.
            await using (var cmd = new NpgsqlCommand(@"
                SELECT id, username, email, password_hash, is_active, created_at, last_login_at
                FROM accounts
                WHERE LOWER(username) = LOWER(@u)
                LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("u", username);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                // An unknown username returns the same message as a wrong password, so the caller
                // cannot tell which one failed.
                if (!await r.ReadAsync(ct)) return AuthResult.Fail(Loc.T("Kullanıcı adı veya şifre hatalı."));
                id = r.GetInt64(0);
                uname = r.GetString(1);
                email = r.GetString(2);
                hash = r.GetString(3);
                isActive = r.GetBoolean(4);
                // The values are copied into locals so the reader can be disposed before the
                // UPDATE runs, since Npgsql allows only one open reader per connection.
                createdAt = r.GetDateTime(5);
            }

            // Whether the account is active is checked before the password, so a disabled account
            // gets the disabled message even when the password is wrong.
            if (!isActive) return AuthResult.Fail(Loc.T("Hesabınız devre dışı bırakılmış."));
            if (!_hasher.Verify(password, hash)) return AuthResult.Fail(Loc.T("Kullanıcı adı veya şifre hatalı."));

            // The login time is written only after the password verifies.
            await using (var upd = new NpgsqlCommand("UPDATE accounts SET last_login_at = now() WHERE id = @id;", conn))
            {
                upd.Parameters.AddWithValue("id", id);
                await upd.ExecuteNonQueryAsync(ct);
            }

            // LastLoginAt comes from the client clock rather than the database's now(), so the
            // returned value can differ slightly from the stored one.
            return AuthResult.Ok(new Account
            {
                Id = id,
                Username = uname,
                Email = email,
                CreatedAt = createdAt,
                LastLoginAt = DateTime.UtcNow
            });
        }
        catch (Exception)
        {
            // Any failure, including connection errors and cancellation, becomes the same
            // servers-unreachable message.
            return AuthResult.Fail(Loc.T("Sunuculara şu an erişilemiyor. Lütfen birazdan tekrar dene."));
        }
    }

    public async Task<AuthResult> RegisterAsync(string username, string email, string password, string firstName, string lastName, CancellationToken ct = default)
    {
        // Length counts UTF-16 characters, so "ab" fails and "abc" passes. The email check below
        // only requires an '@' somewhere.
        if (string.IsNullOrWhiteSpace(username) || username.Length < 3)
            return AuthResult.Fail(Loc.T("Kullanıcı adı en az 3 karakter olmalıdır."));
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return AuthResult.Fail(Loc.T("Geçerli bir e-posta giriniz."));
        if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
            return AuthResult.Fail(Loc.T("Şifre en az 6 karakter olmalıdır."));

        try
        {
            await using var conn = await _factory.OpenAsync(ct);

            // A case-insensitive match on either the username or the email blocks registration.
            await using (var dup = new NpgsqlCommand("SELECT 1 FROM accounts WHERE LOWER(username)=LOWER(@u) OR LOWER(email)=LOWER(@e) LIMIT 1;", conn))
            {
                dup.Parameters.AddWithValue("u", username);
                dup.Parameters.AddWithValue("e", email);
                if (await dup.ExecuteScalarAsync(ct) is not null)
                    return AuthResult.Fail(Loc.T("Bu kullanıcı adı veya e-posta zaten kullanımda."));
            }

            // The password is hashed only after the duplicate check passes.
            var hash = _hasher.Hash(password);

            await using var cmd = new NpgsqlCommand(@"
                INSERT INTO accounts (username, email, password_hash)
                VALUES (@u, @e, @h)
                RETURNING id, created_at;", conn);
            cmd.Parameters.AddWithValue("u", username);
            cmd.Parameters.AddWithValue("e", email);
            cmd.Parameters.AddWithValue("h", hash);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // RETURNING yields one row for the inserted account, so a single read moves to its
            // generated id and created_at.
            await r.ReadAsync(ct);
            return AuthResult.Ok(new Account
            {
                Id = r.GetInt64(0),
                Username = username,
                Email = email,
                CreatedAt = r.GetDateTime(1)
            });
        }
        catch (PostgresException pe) when (pe.SqlState == "23505")
        {
            // SqlState 23505 is Postgres's unique-violation code. It covers a second registration
            // that inserts the same name or email between the duplicate check and this insert.
            return AuthResult.Fail(Loc.T("Bu kullanıcı adı veya e-posta zaten kullanımda."));
        }
        catch (Exception)
        {
            return AuthResult.Fail(Loc.T("Sunuculara şu an erişilemiyor. Lütfen birazdan tekrar dene."));
        }
    }

    // Email verification / password reset are not supported by the
    // Postgres-direct auth mode; these return a neutral message instead of throwing.
    public Task<string> ResendVerificationAsync(string username, string email, CancellationToken ct = default)
        => Task.FromResult(Loc.T("Bu modda e-posta doğrulama desteklenmiyor."));

    /// <summary>
    /// Like the verification stub, this returns a fixed message and does no work.
    /// </summary>
    public Task<string> RequestPasswordResetAsync(string email, string username = "", CancellationToken ct = default)
        => Task.FromResult(Loc.T("Bu modda şifre değiştirme desteklenmiyor."));

    // Local-launch pieces are not available in the Postgres-direct mode;
    // these return empty / null results.
    public Task<PlayTicketResult> GetPlayTicketAsync(string? language = null, CancellationToken ct = default)
        => Task.FromResult(new PlayTicketResult(false, null, null, null, null, null, null, null));
    /// <summary>
    /// A null path and a false result tell the caller nothing was downloaded.
    /// </summary>
    public Task<string?> DownloadPlayDllAsync(string url, string sha256Hex, CancellationToken ct = default)
        => Task.FromResult<string?>(null);
    public Task<bool> DownloadWebView2LoaderAsync(string url, string sha256Hex, string dllPath, CancellationToken ct = default)
        => Task.FromResult(false);
    /// <summary>
    /// Replies with default(HeartbeatReply) and ignores every argument.
    /// </summary>
    public Task<HeartbeatReply> PostHeartbeatAsync(string code, int pid, string state, int seq, string bearerToken, IReadOnlyList<ArcGuardScanner.Hit>? detected = null, CancellationToken ct = default, string? reason = null, int? exitCode = null)
        => Task.FromResult(default(HeartbeatReply));
}
