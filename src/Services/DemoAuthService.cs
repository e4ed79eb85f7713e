/*
 * Implements the auth contract without any server. Login accepts one fixed account and
 * registration only checks its inputs. Email actions return fixed messages, and every game-launch
 * call reports nothing available. Each async method waits a short delay first and honours the
 * cancellation token, so the UI sees latency like a real call.
 */
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Models;

namespace Torsario.Launcher.Services
{
    /// <summary>
    /// İnceleme amaçlı demo kimlik doğrulaması.
    /// username=demo, password=demo her zaman kabul edilir; register yalnızca doğrulama yapar.
    /// </summary>
    public sealed class DemoAuthService : IAuthService
    {
        public async Task<AuthResult> LoginAsync(string username, string password, CancellationToken ct = default)
        {
            // Cancelling during the delay throws instead of returning a result.
            await Task.Delay(450, ct);
            // The user name matches ignoring case but the password must match exactly, so
            // "DEMO"/"demo" passes and "demo"/"Demo" fails.
            if (string.Equals(username, "demo", StringComparison.OrdinalIgnoreCase) && password == "demo")
            {
                return AuthResult.Ok(new Account
                {
                    Id = 1,
                    Username = "demo",
                    Email = "demo@demo.example",
                    CreatedAt = DateTime.UtcNow.AddDays(-30),
                    LastLoginAt = DateTime.UtcNow,
                });
            }
            return AuthResult.Fail(Infrastructure.Loc.T("Demo modu: kullanıcı adı 'demo', şifre 'demo' olmalıdır."));
        }

        public async Task<AuthResult> RegisterAsync(string username, string email, string password,
            string firstName, string lastName, CancellationToken ct = default)
        {
            await Task.Delay(450, ct);
            // Checks run in order and the first failure is returned: a user name of at least 3
            // characters, an email containing '@', then both names.
            if (string.IsNullOrWhiteSpace(username) || username.Length < 3)
                return AuthResult.Fail(Infrastructure.Loc.T("Kullanıcı adı en az 3 karakter olmalıdır."));
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
                return AuthResult.Fail(Infrastructure.Loc.T("Geçerli bir e-posta giriniz."));
            if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
                return AuthResult.Fail(Infrastructure.Loc.T("İsim ve soyisim gereklidir."));
            // Ok değil Verify döner: kayıt sonrası e-posta doğrulaması beklenir.
            return AuthResult.Verify(Infrastructure.Loc.T("(Demo) Hesabın oluştu. Gerçek ortamda e-postana bir doğrulama bağlantısı gider; onayladıktan sonra giriş yapabilirsin."));
        }

        public async Task<string> ResendVerificationAsync(string username, string email, CancellationToken ct = default)
        {
            await Task.Delay(300, ct);
            return Infrastructure.Loc.T("(Demo) Doğrulama e-postası tekrar gönderildi.");
        }

        public async Task<string> RequestPasswordResetAsync(string email, string username = "", CancellationToken ct = default)
        {
            await Task.Delay(300, ct);
            return Infrastructure.Loc.T("(Demo) Şifre sıfırlama bağlantısı e-postana gönderildi.");
        }

        // Demo'da oyun açılmaz — bilerek null/false dönüyor.
        public Task<PlayTicketResult> GetPlayTicketAsync(string? language = null, CancellationToken ct = default)
            => Task.FromResult(new PlayTicketResult(false, null, null, null, null, null, null, null));
        /// <summary>
        /// Returns null without downloading or checking anything.
        /// </summary>
        public Task<string?> DownloadPlayDllAsync(string url, string sha256Hex, CancellationToken ct = default)
            => Task.FromResult<string?>(null);
        public Task<bool> DownloadWebView2LoaderAsync(string url, string sha256Hex, string dllPath, CancellationToken ct = default)
            => Task.FromResult(false);
        /// <summary>
        /// Returns the default HeartbeatReply without sending anything.
        /// </summary>
        public Task<Abstractions.HeartbeatReply> PostHeartbeatAsync(string code, int pid, string state, int seq,
            string bearerToken, IReadOnlyList<ArcGuardScanner.Hit>? detected = null,
            CancellationToken ct = default, string? reason = null, int? exitCode = null)
            => Task.FromResult<Abstractions.HeartbeatReply>(default);

        /// <summary>
        /// Never assigned here, so it stays null.
        /// </summary>
        public string? SessionToken { get; }

        /// <summary>Demo modunda API kimliği yok.</summary>
        public string? Hero2008Token => null;
    }
}
