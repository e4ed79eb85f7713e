// Stand-in for the Torsario Games API: Discord link (DiscordLinkService). There is no Discord here: the link
// URL points back at the stand-in, and opening it (a GET, as the browser does) links the account under its
// username.
namespace TorsarioApi;

public static class DiscordLink
{
    /// <summary>Account id → linked Discord name.</summary>
    private static readonly Dictionary<long, string> Linked = new();
    /// <summary>One-time link state → account id.</summary>
    private static readonly Dictionary<string, long> Pending = new(StringComparer.Ordinal);

    public static void Map(RouteGroupBuilder api, State state, string realm)
    {
        api.MapGet("/me/discord", (HttpContext ctx) =>
        {
            var a = Api.User(ctx, state, realm, out var unauthorized);
            if (a is null) return unauthorized!;
            lock (state.Gate)
                return Api.Ok(new { available = true, linked = Linked.ContainsKey(a.Id), name = Linked.GetValueOrDefault(a.Id, "") });
        });

        api.MapPost("/me/discord/link", async (HttpContext ctx) =>
        {
            var (raw, _) = await Api.Body(ctx);
            var a = Api.User(ctx, state, realm, out var unauthorized);
            if (a is null) return unauthorized!;
            if (Api.CheckSignature(ctx, state, raw) is { } refused) return refused;
            var token = State.NewToken();
            lock (state.Gate) Pending[token] = a.Id;
            var path = ctx.Request.Path.Value!;
            var prefix = path[..path.IndexOf("/me/discord/link", StringComparison.Ordinal)];
            return Api.Ok(new { url = $"{ctx.Request.Scheme}://{ctx.Request.Host}{prefix}/discord/callback?state={token}" });
        });

        api.MapGet("/discord/callback", (HttpContext ctx) =>
        {
            lock (state.Gate)
            {
                if (!Pending.Remove(ctx.Request.Query["state"].ToString(), out var id) || !state.Accounts.TryGetValue(id, out var a))
                    return Results.Text("Bağlantı geçersiz ya da kullanılmış.", statusCode: 400);
                Linked[id] = a.Username;
            }
            return Results.Text("Discord hesabın bağlandı. Bu sekmeyi kapatabilirsin.");
        });

        api.MapPost("/me/discord/unlink", async (HttpContext ctx) =>
        {
            var (raw, _) = await Api.Body(ctx);
            var a = Api.User(ctx, state, realm, out var unauthorized);
            if (a is null) return unauthorized!;
            if (Api.CheckSignature(ctx, state, raw) is { } refused) return refused;
            lock (state.Gate) Linked.Remove(a.Id);
            return Api.Ok();
        });
    }
}
