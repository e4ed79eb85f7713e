// Stand-in for the Torsario Games API: shared state, the response envelope, Bearer sessions
// and the HMAC check of signed posts.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorsarioApi;

public sealed class Account
{
    public long Id { get; init; }
    public string Username { get; init; } = "";
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string FirstName { get; init; } = "";
    public string LastName { get; init; } = "";
    public bool Verified { get; set; }
    public int UserType { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? LastLoginAt { get; set; }
}

public sealed record Session(string Token, string Realm, long AccountId, DateTimeOffset Created);

/// <summary>Everything the stand-in knows, in memory. Lock <see cref="Gate"/> around changes.</summary>
public sealed class State
{
    public State(string secret, string gamesDir) { Secret = secret; GamesDir = gamesDir; }

    public string Secret { get; }
    public string GamesDir { get; }
    public object Gate { get; } = new();
    public Dictionary<long, Account> Accounts { get; } = new();
    public Dictionary<string, Session> Sessions { get; } = new(StringComparer.Ordinal);
    /// <summary>Tokens ended by a newer sign-in of the same account, with when and by whom.</summary>
    public Dictionary<string, (DateTimeOffset At, string Username)> Revoked { get; } = new(StringComparer.Ordinal);
    private long _nextId = 1000;

    public long NextId() => Interlocked.Increment(ref _nextId);

    public Account? FindByName(string username) =>
        Accounts.Values.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every link "mailed" so far (newest last).</summary>
    public List<(string To, string Subject, string Link)> Mails { get; } = new();

    /// <summary>"Mails" a link by printing it to the console (and keeping it in <see cref="Mails"/>).</summary>
    public void Mail(string to, string subject, string link)
    {
        lock (Gate) Mails.Add((to, subject, link));
        Console.WriteLine($"[mail] to {to}: {subject}: {link}");
    }

    public static string HashPassword(string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("torsario:" + password)));

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>Starts a session; an older session of the same account in the same realm ends.</summary>
    public string StartSession(Account a, string realm)
    {
        lock (Gate)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var old in Sessions.Values.Where(s => s.AccountId == a.Id && s.Realm == realm).ToList())
            {
                Sessions.Remove(old.Token);
                Revoked[old.Token] = (now, a.Username);
            }
            var token = NewToken();
            Sessions[token] = new Session(token, realm, a.Id, now);
            return token;
        }
    }
}

public static class Api
{
    public static IResult Ok(object? data = null, string? message = null) =>
        Results.Json(new { success = true, data, message });

    public static IResult Fail(string code, string message, int status = 200) =>
        Results.Json(new { success = false, code, message }, statusCode: status);

    /// <summary>The signed-in account of the Bearer token in this realm, or null with the 401 answer to send.</summary>
    public static Account? User(HttpContext ctx, State state, string realm, out IResult? unauthorized)
    {
        unauthorized = null;
        var auth = ctx.Request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..].Trim() : "";
        lock (state.Gate)
        {
            if (token.Length > 0 && state.Sessions.TryGetValue(token, out var s) && s.Realm == realm
                && state.Accounts.TryGetValue(s.AccountId, out var a))
                return a;
            if (token.Length > 0 && state.Revoked.TryGetValue(token, out var r))
            {
                ctx.Response.Headers["X-Session-Notice"] =
                    $"other_login;{r.At.ToUnixTimeSeconds()};{Uri.EscapeDataString(r.Username)}";
                unauthorized = Fail("invalid_token", "Oturum başka bir girişle sonlandı.", 401);
                return null;
            }
        }
        unauthorized = Fail(token.Length == 0 ? "no_token" : "invalid_token", "Oturum geçersiz.", 401);
        return null;
    }

    /// <summary>Reads the request body as text and as JSON (an empty object when there is none).</summary>
    public static async Task<(string Raw, JsonElement Json)> Body(HttpContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var raw = await reader.ReadToEndAsync();
        try { return (raw, JsonDocument.Parse(raw.Length == 0 ? "{}" : raw).RootElement.Clone()); }
        catch (JsonException) { return (raw, JsonDocument.Parse("{}").RootElement.Clone()); }
    }

    /// <summary>
    /// Checks X-Ts / X-Sig = hex HMAC-SHA256 over "METHOD\n/api&lt;path&gt;\nts\nbody".
    /// Returns null when the signature holds, else the refusal (stale_request when the clock is off).
    /// </summary>
    public static IResult? CheckSignature(HttpContext ctx, State state, string raw)
    {
        var ts = ctx.Request.Headers["X-Ts"].ToString();
        var sig = ctx.Request.Headers["X-Sig"].ToString();
        if (!long.TryParse(ts, out var unix) || sig.Length == 0)
            return Fail("bad_signature", "İmza eksik.");
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - unix) > 300)
            return Fail("stale_request", "İstek zaman aşımına uğradı.");
        var path = ctx.Request.Path.Value ?? "";
        var apiPath = path[Math.Max(0, path.IndexOf("/api", StringComparison.Ordinal))..];
        var payload = ctx.Request.Method + "\n" + apiPath + "\n" + ts + "\n" + raw;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(state.Secret));
        var expected = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(sig))
            ? null
            : Fail("bad_signature", "İmza geçersiz.");
    }

    public static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    public static long Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    public static bool Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
