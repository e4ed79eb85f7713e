// Stand-in for the Torsario Games API: account endpoints (register, e-mail verification, sign-in,
// password reset), the Hero 2008 play ticket with the files it names, the ArcGuard heartbeat and
// the maintenance state — what ApiAuthService, SocialService and Hero2008MaintenanceReader call.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorsarioApi;

public static class Accounts
{
    /// <summary>Games under maintenance (game code → message), from --Maintenance "hero2008=message,archko" at start.
    /// Flip it to see the launcher's maintenance paths.</summary>
    public static readonly Dictionary<string, string> Maintenance = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Files the play ticket names; the ticket carries the sha256 of these bytes.</summary>
    public static readonly Dictionary<string, byte[]> PlayFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HeroPlay.dll"] = Encoding.UTF8.GetBytes("Torsario stand-in: HeroPlay.dll"),
        ["WebView2Loader.dll"] = Encoding.UTF8.GetBytes("Torsario stand-in: WebView2Loader.dll"),
    };

    /// <summary>Heartbeat interval the stand-in asks for, in seconds.</summary>
    public const int HeartbeatInterval = 30;

    // Mailed links: token → account id.
    private static readonly Dictionary<string, long> VerifyLinks = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, long> ResetLinks = new(StringComparer.Ordinal);
    // Oyunu kapatılan oturumlar (Bearer, pid).
    private static readonly HashSet<(string, long)> Kicked = new();

    public static void Map(RouteGroupBuilder api, State state, string realm)
    {
        var config = ((IEndpointRouteBuilder)api).ServiceProvider.GetRequiredService<IConfiguration>();
        foreach (var item in (config["Maintenance"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = item.Split('=', 2, StringSplitOptions.TrimEntries);
            Maintenance[parts[0]] = parts.ElementAtOrDefault(1) ?? "";
        }

        api.MapPost("/auth/register", (HttpRequest req) => Signed(req, state, (ctx, b) =>
        {
            string username = Api.Str(b, "username").Trim(), email = Api.Str(b, "email").Trim(), password = Api.Str(b, "password");
            if (username.Length == 0 || email.Length == 0 || password.Length == 0)
                return Api.Fail("bad_request", "Kullanıcı adı, e-posta ve şifre gereklidir.");
            Account a;
            lock (state.Gate)
            {
                if (state.FindByName(username) != null || state.Accounts.Values.Any(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase)))
                    return Api.Fail("taken", "Bu kullanıcı adı veya e-posta zaten kullanımda.");
                a = new Account
                {
                    Id = state.NextId(), Username = username, Email = email, PasswordHash = State.HashPassword(password),
                    FirstName = Api.Str(b, "first_name"), LastName = Api.Str(b, "last_name"),
                };
                state.Accounts[a.Id] = a;
            }
            MailLink(ctx, state, a, VerifyLinks, "E-posta doğrulama", "/auth/verify?token=");
            return Api.Ok(null, "Hesabın oluştu! E-postana gönderdiğimiz bağlantıya tıklayarak doğrula, sonra giriş yap.");
        }));

        api.MapGet("/auth/verify", (string? token) =>
        {
            lock (state.Gate)
            {
                if (token is null || !VerifyLinks.Remove(token, out var id) || !state.Accounts.TryGetValue(id, out var a))
                    return Results.Text("Bağlantı geçersiz ya da süresi dolmuş.", statusCode: 400);
                a.Verified = true;
                return Results.Text("Hesabın doğrulandı. Launcher'dan giriş yapabilirsin.");
            }
        });

        api.MapPost("/auth/verify/resend", (HttpRequest req) => Signed(req, state, (ctx, b) =>
        {
            Account? a;
            lock (state.Gate) a = state.FindByName(Api.Str(b, "username").Trim());
            if (a != null && a.Verified) return Api.Ok(null, "Bu hesap zaten onaylı. Giriş yapabilirsin.");
            // Eşleşmeyen hesap için de aynı cevap: hangi hesabın var olduğu söylenmez.
            // Giriş ekranından gelen istekte e-posta boştur (yalnız kullanıcı adı bilinir).
            if (a != null && Api.Str(b, "email").Trim() is var email && (email.Length == 0 || string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)))
                MailLink(ctx, state, a, VerifyLinks, "E-posta doğrulama", "/auth/verify?token=");
            return Api.Ok(null, "Doğrulama e-postası tekrar gönderildi.");
        }));

        api.MapPost("/auth/login", (HttpRequest req) => Signed(req, state, (ctx, b) =>
        {
            Account? a;
            lock (state.Gate) a = state.FindByName(Api.Str(b, "username").Trim());
            if (a == null || a.PasswordHash != State.HashPassword(Api.Str(b, "password")))
                return Api.Fail("bad_credentials", "Kullanıcı adı veya şifre hatalı.", 401);
            if (!a.Verified)
                return Api.Fail("not_verified", "Bu hesabın e-postası doğrulanmamış. Gelen kutunu kontrol et ya da doğrulama e-postasını yeniden gönder.", 403);
            var token = state.StartSession(a, realm);
            lock (state.Gate) a.LastLoginAt = DateTime.UtcNow;
            return Api.Ok(new
            {
                token, id = a.Id, username = a.Username, email = a.Email, user_type = a.UserType,
                created_at = a.CreatedAt, last_login_at = a.LastLoginAt,
            });
        }));

        api.MapPost("/auth/password/reset", (HttpRequest req) => Signed(req, state, (ctx, b) =>
        {
            string email = Api.Str(b, "email").Trim(), username = Api.Str(b, "username").Trim();
            Account? a;
            lock (state.Gate)
                a = state.Accounts.Values.FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase)
                    && (username.Length == 0 || string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase)));
            if (a != null) MailLink(ctx, state, a, ResetLinks, "Şifre sıfırlama", "/auth/password/reset/confirm?token=");
            return Api.Ok(null, "E-postana şifre sıfırlama bağlantısı gönderildi. Bağlantıdan yeni şifreni belirleyebilirsin.");
        }));

        // Bağlantı yeni şifreyi ?password= ile alır.
        api.MapGet("/auth/password/reset/confirm", (string? token, string? password) =>
        {
            lock (state.Gate)
            {
                if (token is null || !ResetLinks.TryGetValue(token, out var id) || !state.Accounts.TryGetValue(id, out var a))
                    return Results.Text("Bağlantı geçersiz ya da süresi dolmuş.", statusCode: 400);
                if (string.IsNullOrEmpty(password)) return Results.Text("Şifre geçersiz.", statusCode: 400);
                ResetLinks.Remove(token);
                a.PasswordHash = State.HashPassword(password);
                return Results.Text("Şifren değiştirildi.");
            }
        });

        api.MapPost("/game/ticket", (HttpRequest req) => Signed(req, state, (ctx, b) =>
        {
            var a = Api.User(ctx, state, realm, out _);
            if (a == null) return Api.Fail("session_expired", "Oturumun sona erdi. Lütfen tekrar giriş yap.", 401);
            if (Maintenance.TryGetValue(realm, out var note) && a.UserType < 5) return Api.Fail("maintenance", note);
            var files = Base(ctx) + "/game/files/";
            return Api.Ok(new
            {
                required = true, ticket = State.NewToken(),
                dll_url = files + "HeroPlay.dll", dll_sha256 = Sha256(PlayFiles["HeroPlay.dll"]),
                wv2loader_url = files + "WebView2Loader.dll", wv2loader_sha256 = Sha256(PlayFiles["WebView2Loader.dll"]),
            });
        }));

        api.MapGet("/game/files/{name}", (string name) =>
            PlayFiles.TryGetValue(name, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());

        // Tarayıcının bulduğu her şey oyunu kapatır ("detected"); sebep, o oyunun "stopped" nabzına da verilir
        // (launcher kapanış bildirimini o cevaptan gösterir).
        api.MapPost("/arcguard/heartbeat", (HttpRequest req) => Signed(req, state, (ctx, b) =>
        {
            if (Api.User(ctx, state, realm, out var unauthorized) == null) return unauthorized!;
            var detected = b.TryGetProperty("detected", out var d) && d.ValueKind == JsonValueKind.Array && d.GetArrayLength() > 0;
            var game = (ctx.Request.Headers.Authorization.ToString(), Api.Long(b, "pid"));
            lock (state.Gate)
            {
                if (detected) Kicked.Add(game);
                else detected = Api.Str(b, "state") == "stopped" && Kicked.Remove(game);
            }
            return Api.Ok(new { interval = HeartbeatInterval, kick = detected ? "detected" : null });
        }));

        api.MapGet("/maintenance", (string? game) =>
        {
            var on = Maintenance.TryGetValue(game ?? "", out var note);
            return Api.Ok(new { on, message = on ? note : null });
        });
    }

    // İmzalı POST: gövde okunur, imza tutmazsa ret.
    // (HttpContext → Task lambda'sı RequestDelegate sayılıp sonucu atılacağı için HttpRequest alınır.)
    private static async Task<IResult> Signed(HttpRequest req, State state, Func<HttpContext, JsonElement, IResult> handle)
    {
        var (raw, json) = await Api.Body(req.HttpContext);
        return Api.CheckSignature(req.HttpContext, state, raw) ?? handle(req.HttpContext, json);
    }

    // ".../api" kısmı: bağlantılar isteğin geldiği realm'e göre kurulur.
    private static string Base(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        return $"{ctx.Request.Scheme}://{ctx.Request.Host}{path[..(path.IndexOf("/api", StringComparison.Ordinal) + 4)]}";
    }

    private static void MailLink(HttpContext ctx, State state, Account a, Dictionary<string, long> links, string subject, string path)
    {
        var token = State.NewToken();
        lock (state.Gate) links[token] = a.Id;
        state.Mail(a.Email, subject, Base(ctx) + path + token);
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
