using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Models;

namespace Torsario.Launcher.Services;

/// <summary>
/// API kimliği: portal oturumu (ana realm) + Hero 2008 jetonu (hero2008 realm).
/// Hesap çağrılarının tek gönderildiği yer.
/// </summary>
public sealed class ApiAuthService : IAuthService
{
    private readonly HttpClient _http;
    private readonly AuthRealm _home;
    private readonly AuthRealm? _hero;

    public ApiAuthService(HttpClient http, AuthRealm home, AuthRealm? hero)
    {
        _http = http;
        _home = home;
        _hero = hero;
    }

    /// <summary>Sunucu saatine göre kayma; imzalı isteklerin X-Ts değerine eklenir.</summary>
    public static TimeSpan ClockOffset { get; set; }

    public string? SessionToken { get; private set; }
    public string? Hero2008Token { get; private set; }

    /// <summary>Kayıtlı oturumdan jetonları geri yükler.</summary>
    public void RestoreSession(string? apiToken, string? hero2008Token)
    {
        SessionToken = apiToken;
        Hero2008Token = hero2008Token;
    }

    /// <summary>Ana realm'e oturum jetonuyla çağrı; POST'lar imzalanır.</summary>
    public Task<ApiCallResult> SendApiAsync(HttpMethod method, string path, object? body, CancellationToken ct)
        => SendAsync(_home, method, path, body, SessionToken, ct);

    private async Task<ApiCallResult> SendAsync(AuthRealm realm, HttpMethod method, string path, object? body, string? token, CancellationToken ct)
    {
        var json = body is null ? null : JsonSerializer.Serialize(body);
        var (result, date) = await SendOnceAsync(realm, method, path, json, token, ct);
        if (!result.Ok && result.Code == "stale_request" && date.HasValue)
        {
            // Sunucu saatine göre kayma düzeltilip istek bir kez yeniden imzalanır.
            ClockOffset = date.Value - DateTimeOffset.UtcNow;
            (result, _) = await SendOnceAsync(realm, method, path, json, token, ct);
        }
        return result;
    }

    private async Task<(ApiCallResult Result, DateTimeOffset? Date)> SendOnceAsync(AuthRealm realm, HttpMethod method, string path, string? json, string? token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, (realm.ApiBaseUrl ?? "").TrimEnd('/') + path);
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null)
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (method == HttpMethod.Post && !string.IsNullOrEmpty(realm.ApiHmacSecret))
        {
            var ts = (DateTimeOffset.UtcNow + ClockOffset).ToUnixTimeSeconds().ToString();
            req.Headers.Add("X-Ts", ts);
            req.Headers.Add("X-Sig", Sign(realm.ApiHmacSecret, "POST", "/api" + path, ts, json ?? ""));
        }
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        SessionNotice.Inspect(resp, text);
        return (Parse(text, (int)resp.StatusCode), resp.Headers.Date);
    }

    private static ApiCallResult Parse(string text, int status)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
            var data = root.TryGetProperty("data", out var d) ? d.Clone() : default;
            return new ApiCallResult(ok, data, Hero2008MaintenanceReader.Str(root, "code"), Hero2008MaintenanceReader.Str(root, "message"), status);
        }
        catch { return new ApiCallResult(false, default, null, null, status); }
    }

    private static string Sign(string secret, string method, string apiPath, string ts, string body)
    {
        var payload = method + "\n" + apiPath + "\n" + ts + "\n" + body;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    public Task<AuthResult> LoginAsync(string username, string password, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<AuthResult> RegisterAsync(string username, string email, string password, string firstName, string lastName, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<string> ResendVerificationAsync(string username, string email, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<string> RequestPasswordResetAsync(string email, string username = "", CancellationToken ct = default) => throw new NotImplementedException();
    public Task<PlayTicketResult> GetPlayTicketAsync(string? language = null, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<string?> DownloadPlayDllAsync(string url, string sha256Hex, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> DownloadWebView2LoaderAsync(string url, string sha256Hex, string dllPath, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<HeartbeatReply> PostHeartbeatAsync(string code, int pid, string state, int seq, string bearerToken,
        IReadOnlyList<ArcGuardScanner.Hit>? detected = null, CancellationToken ct = default, string? reason = null, int? exitCode = null)
        => throw new NotImplementedException();
}

/// <summary>API cevabı: success, data, code, message ve HTTP durumu.</summary>
public sealed record ApiCallResult(bool Ok, JsonElement Data, string? Code, string? Message, int Status);
