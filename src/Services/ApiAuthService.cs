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
    /// <summary>
    /// Limits one whole SendAsync call, including the single stale_request retry, because both
    /// attempts share one linked token.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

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

    /// <summary>Hesap çağrıları (referans, Discord, destek): hero2008 realm'ine Hero 2008 jetonuyla;
    /// bu servisler yalnız o realm varken kurulur ve oturumu Hero2008Token'dan anlar. POST'lar imzalanır.</summary>
    public Task<ApiCallResult> SendApiAsync(HttpMethod method, string path, object? body, CancellationToken ct)
        => SendAsync(_hero ?? _home, method, path, body, Hero2008Token, ct);

    /// <summary>
    /// The body is serialized once, so the retry signs and sends exactly the same bytes.
    /// </summary>
    private async Task<ApiCallResult> SendAsync(AuthRealm realm, HttpMethod method, string path, object? body, string? token, CancellationToken ct)
    {
        // Cevapsız bir çağrı arayüzü asla bekletmez.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(RequestTimeout);
        ct = cts.Token;
        var json = body is null ? null : JsonSerializer.Serialize(body);
        var (result, date) = await SendOnceAsync(realm, method, path, json, token, ct);
        // Retries only once, and only when the server sent a Date header. ClockOffset is static,
        // so the corrected skew also applies to every later signed request.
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
        // The trailing slash is trimmed from the base, so path must start with '/'. For example,
        // base ".../api/" plus "/auth/login" gives ".../api/auth/login".
        using var req = new HttpRequestMessage(method, (realm.ApiBaseUrl ?? "").TrimEnd('/') + path);
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null)
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // Only POSTs are signed, and only when the realm has a secret; other methods never get
        // X-Ts or X-Sig.
        if (method == HttpMethod.Post && !string.IsNullOrEmpty(realm.ApiHmacSecret))
        {
            // Unix seconds shifted by ClockOffset. For example, a local time of 1000 with an
            // offset of +30 s sends "1030".
            var ts = (DateTimeOffset.UtcNow + ClockOffset).ToUnixTimeSeconds().ToString();
            req.Headers.Add("X-Ts", ts);
            // The signed path is always "/api" + path, whatever ApiBaseUrl holds. A request
            // without a body signs an empty last line.
            req.Headers.Add("X-Sig", Sign(realm.ApiHmacSecret, "POST", "/api" + path, ts, json ?? ""));
        }
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        // Every response is inspected here, failed ones included, before it is parsed.
        SessionNotice.Inspect(resp, text);
        // Date is the server's Date header; it is only used for the stale_request correction.
        return (Parse(text, (int)resp.StatusCode), resp.Headers.Date);
    }

    /// <summary>
    /// A non-JSON or empty body becomes a failed result carrying only the HTTP status. Ok needs
    /// "success" to be the JSON literal true.
    /// </summary>
    private static ApiCallResult Parse(string text, int status)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
            // Clone keeps data usable after the document is disposed. When data is absent it stays
            // default, with ValueKind Undefined.
            var data = root.TryGetProperty("data", out var d) ? d.Clone() : default;
            // The server message is used as a Loc.T key, so known messages come back translated.
            return new ApiCallResult(ok, data, Hero2008MaintenanceReader.Str(root, "code"), Hero2008MaintenanceReader.Str(root, "message") is { } m ? Loc.T(m) : null, status);
        }
        catch { return new ApiCallResult(false, default, null, null, status); }
    }

    /// <summary>
    /// Signs method, api path, timestamp and body joined by "\n". The result is lowercase hex of
    /// HMAC-SHA256 keyed with the UTF-8 secret.
    /// </summary>
    private static string Sign(string secret, string method, string apiPath, string ts, string body)
    {
        var payload = method + "\n" + apiPath + "\n" + ts + "\n" + body;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    /// <summary>Ana realm'de giriş; hero2008 realm'i varsa aynı bilgilerle oradan da jeton alınır.</summary>
    public async Task<AuthResult> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        var body = new { username, password };
        var r = await SendAsync(_home, HttpMethod.Post, "/auth/login", body, null, ct);
        if (!r.Ok)
            return r.Code == "not_verified"
                ? AuthResult.Verify(r.Message ?? Loc.T("Bu hesabın e-postası doğrulanmamış."))
                : AuthResult.Fail(r.Message ?? Loc.T("Kullanıcı adı veya şifre hatalı."));

        // The hero realm is tried only after the home login succeeds. If it fails, the login still
        // succeeds, with Hero2008Token null and Hero2008UserType -1.
        var h = _hero is null ? null : await SendAsync(_hero, HttpMethod.Post, "/auth/login", body, null, ct);
        // Null if the home response carries no string "token".
        SessionToken = Hero2008MaintenanceReader.Str(r.Data, "token");
        Hero2008Token = h is { Ok: true } ? Hero2008MaintenanceReader.Str(h.Data, "token") : null;
        var d = r.Data;
        // Missing or non-numeric id and user_type read as 0, and a missing created_at becomes
        // default(DateTime).
        return AuthResult.Ok(new Account
        {
            Id = Long(d, "id"),
            Username = Hero2008MaintenanceReader.Str(d, "username") ?? username,
            Email = Hero2008MaintenanceReader.Str(d, "email") ?? "",
            UserType = (int)Long(d, "user_type"),
            Hero2008UserType = h is { Ok: true } ? (int)Long(h.Data, "user_type") : -1,
            CreatedAt = Date(d, "created_at") ?? default,
            LastLoginAt = Date(d, "last_login_at"),
        });
    }

    /// <summary>Kayıt oturum açmaz: e-posta doğrulaması beklenir (Verify sonucu).</summary>
    public async Task<AuthResult> RegisterAsync(string username, string email, string password,
        string firstName, string lastName, CancellationToken ct = default)
    {
        var r = await SendAsync(_home, HttpMethod.Post, "/auth/register",
            new { username, email, password, first_name = firstName, last_name = lastName }, null, ct);
        return r.Ok
            ? AuthResult.Verify(r.Message ?? Loc.T("Hesabın oluştu! E-postana gönderdiğimiz bağlantıya tıklayarak doğrula, sonra giriş yap."))
            : AuthResult.Fail(r.Message ?? Loc.T("Hesap oluşturulamadı. Bilgilerini kontrol edip tekrar dene."));
    }

    /// <summary>
    /// Returns the server message even when the call failed; the fixed text is used only when no
    /// message came back.
    /// </summary>
    public async Task<string> ResendVerificationAsync(string username, string email, CancellationToken ct = default)
        => (await SendAsync(_home, HttpMethod.Post, "/auth/verify/resend", new { username, email }, null, ct)).Message
           ?? Loc.T("İşlem tamamlanamadı. Lütfen tekrar dene.");

    public async Task<string> RequestPasswordResetAsync(string email, string username = "", CancellationToken ct = default)
        => (await SendAsync(_home, HttpMethod.Post, "/auth/password/reset", new { email, username }, null, ct)).Message
           ?? Loc.T("İşlem tamamlanamadı. Lütfen tekrar dene.");

    /// <summary>Hero 2008 oyun bileti; ret kodu ve mesajı olduğu gibi döner.</summary>
    public async Task<PlayTicketResult> GetPlayTicketAsync(string? language = null, CancellationToken ct = default)
    {
        // Without a hero realm the ticket is requested from the home realm, but still with
        // Hero2008Token.
        var r = await SendAsync(_hero ?? _home, HttpMethod.Post, "/game/ticket", new { language }, Hero2008Token, ct);
        if (!r.Ok)
            return new PlayTicketResult(false, null, null, null, null, null, r.Code ?? "error", r.Message);
        var d = r.Data;
        return new PlayTicketResult(Hero2008MaintenanceReader.Bool(d, "required"),
            Hero2008MaintenanceReader.Str(d, "ticket"),
            Hero2008MaintenanceReader.Str(d, "dll_url"), Hero2008MaintenanceReader.Str(d, "dll_sha256"),
            Hero2008MaintenanceReader.Str(d, "wv2loader_url"), Hero2008MaintenanceReader.Str(d, "wv2loader_sha256"),
            null, null);
    }

    /// <summary>Oyun DLL'ini launcher klasörüne indirir; hash tutmazsa null.</summary>
    public async Task<string?> DownloadPlayDllAsync(string url, string sha256Hex, CancellationToken ct = default)
    {
        // The file is named after the last segment of the URL path; new Uri throws on a relative
        // or malformed url.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TorsarioGames", "Launcher", "play", Path.GetFileName(new Uri(url).AbsolutePath));
        return await DownloadCheckedAsync(url, sha256Hex, path, ct) ? path : null;
    }

    /// <summary>WebView2Loader.dll oyun DLL'inin yanına.</summary>
    public Task<bool> DownloadWebView2LoaderAsync(string url, string sha256Hex, string dllPath, CancellationToken ct = default)
        => DownloadCheckedAsync(url, sha256Hex, Path.Combine(Path.GetDirectoryName(dllPath)!, "WebView2Loader.dll"), ct);

    /// <summary>
    /// The whole file is buffered and hashed before anything is written, so a mismatch leaves an
    /// existing file untouched. The expected hash is trimmed and compared case-insensitively.
    /// </summary>
    private async Task<bool> DownloadCheckedAsync(string url, string sha256Hex, string path, CancellationToken ct)
    {
        var bytes = await _http.GetByteArrayAsync(url, ct);
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(sha256Hex.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, bytes, ct);
        return true;
    }

    /// <summary>ArcGuard nabzı; cevap: sonraki aralık ve varsa kapatma sebebi.</summary>
    public async Task<HeartbeatReply> PostHeartbeatAsync(string code, int pid, string state, int seq, string bearerToken,
        IReadOnlyList<ArcGuardScanner.Hit>? detected = null, CancellationToken ct = default, string? reason = null, int? exitCode = null)
    {
        // Authorises with the caller's bearerToken, not Hero2008Token.
        var r = await SendAsync(_hero ?? _home, HttpMethod.Post, "/arcguard/heartbeat", new
        {
            code, pid, state, seq, reason, exit_code = exitCode,
            detected = detected?.Select(x => new { name = x.Name, title = x.Title, kind = x.Kind, detail = x.Detail }),
        }, bearerToken, ct);
        // On a failed call Data is Undefined, so interval reads 0 and kick null.
        return new HeartbeatReply((int)Long(r.Data, "interval"), Hero2008MaintenanceReader.Str(r.Data, "kick"));
    }

    /// <summary>
    /// 0 when the element is not an object, or the field is missing, non-numeric or outside Int64.
    /// </summary>
    private static long Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>
    /// Null unless the field is a string that TryGetDateTime accepts.
    /// </summary>
    private static DateTime? Date(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.TryGetDateTime(out var t) ? t : null;
}

/// <summary>API cevabı: success, data, code, message ve HTTP durumu.</summary>
public sealed record ApiCallResult(bool Ok, JsonElement Data, string? Code, string? Message, int Status);
