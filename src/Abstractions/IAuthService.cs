using Torsario.Launcher.Models;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.Abstractions;

/// <summary>
/// Both session tokens stay readable after login. App copies them into the restart file and uses
/// them to decide whether a saved session can resume.
/// </summary>
public interface IAuthService
{
    Task<AuthResult> LoginAsync(string username, string password, CancellationToken ct = default);
    Task<AuthResult> RegisterAsync(string username, string email, string password,
        string firstName, string lastName, CancellationToken ct = default);
    Task<string> ResendVerificationAsync(string username, string email, CancellationToken ct = default);
    Task<string> RequestPasswordResetAsync(string email, string username = "", CancellationToken ct = default);

    /// <summary>Hero 2008: oyun bileti + oyun DLL'i / WebView2Loader adresleri.</summary>
    Task<PlayTicketResult> GetPlayTicketAsync(string? language = null, CancellationToken ct = default);
    /// <summary>
    /// The string result is nullable, so callers must handle a null return.
    /// </summary>
    Task<string?> DownloadPlayDllAsync(string url, string sha256Hex, CancellationToken ct = default);
    Task<bool> DownloadWebView2LoaderAsync(string url, string sha256Hex, string dllPath, CancellationToken ct = default);

    /// <summary>ArcGuard nabzı (running / stopped).</summary>
    Task<HeartbeatReply> PostHeartbeatAsync(string code, int pid, string state, int seq,
        string bearerToken, IReadOnlyList<ArcGuardScanner.Hit>? detected = null,
        CancellationToken ct = default, string? reason = null, int? exitCode = null);

    /// <summary>
    /// App counts a session as usable when either this token or Hero2008Token is non-empty; both
    /// empty means signed out.
    /// </summary>
    string? SessionToken { get; }
    /// <summary>
    /// This token is restored and saved separately from SessionToken and is what the hero2008
    /// services read.
    /// </summary>
    string? Hero2008Token { get; }
}

/// <summary>Nabız cevabı: sonraki aralık (sn, 0 = değişmedi) ve sunucu oyunu kapattıysa sebebi.</summary>
public readonly record struct HeartbeatReply(int Interval, string? Kick);

/// <summary>Oyun bileti cevabı. RefusedCode doluysa oyun açılmaz.</summary>
public sealed record PlayTicketResult(
    bool Required,
    string? Ticket,
    string? DllUrl,
    string? DllSha256,
    string? WV2LoaderUrl,
    string? WV2LoaderSha256,
    string? RefusedCode,
    string? RefusedMessage);
