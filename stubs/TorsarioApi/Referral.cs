// Stand-in for the Torsario Games API: referral endpoints (ReferralService). Every account has its own code
// (derived from its id); a new account may attach someone else's code once, within its first hours.
using System.Security.Cryptography;
using System.Text;

namespace TorsarioApi;

public static class Referral
{
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    private const int Percent = 10;
    private static readonly TimeSpan AttachWindow = TimeSpan.FromHours(48);
    /// <summary>Account id → the account whose code it attached.</summary>
    private static readonly Dictionary<long, long> Referrer = new();

    public static string CodeOf(long accountId) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes("referral:" + accountId)).Take(8).Select(b => Alphabet[b % Alphabet.Length]).ToArray());

    public static void Map(RouteGroupBuilder api, State state, string realm)
    {
        api.MapGet("/me/referral", (HttpContext ctx) =>
        {
            var a = Api.User(ctx, state, realm, out var unauthorized);
            if (a is null) return unauthorized!;
            var code = CodeOf(a.Id);
            lock (state.Gate)
                return Api.Ok(new
                {
                    code,
                    link = $"{ctx.Request.Scheme}://{ctx.Request.Host}/register?ref={code}",
                    percent = Percent,
                    count = Referrer.Values.Count(r => r == a.Id),
                    total_bonus = 0L, // the stand-in sells no ArchCash, so no bonus accrues
                    has_referrer = Referrer.ContainsKey(a.Id),
                });
        });

        api.MapPost("/me/referral/attach", async (HttpContext ctx) =>
        {
            var (raw, body) = await Api.Body(ctx);
            var a = Api.User(ctx, state, realm, out var unauthorized);
            if (a is null) return unauthorized!;
            if (Api.CheckSignature(ctx, state, raw) is { } refused) return refused;
            var code = Api.Str(body, "code").Trim().ToUpperInvariant();
            lock (state.Gate)
            {
                var owner = state.Accounts.Values.FirstOrDefault(x => CodeOf(x.Id) == code);
                if (owner is null) return Api.Fail("bad_referral", "Referans kodu bulunamadı.");
                if (owner.Id == a.Id) return Api.Fail("own_referral", "Kendi kodunu kullanamazsın.");
                if (Referrer.ContainsKey(a.Id)) return Api.Fail("referral_set", "Bu hesaba zaten bir referans kodu bağlı.");
                if (DateTime.UtcNow - a.CreatedAt > AttachWindow) return Api.Fail("referral_too_late", "Ekleme süresi geçti.");
                Referrer[a.Id] = owner.Id;
                return Api.Ok(new { code });
            }
        });
    }
}
