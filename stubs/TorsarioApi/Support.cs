// Stand-in for the Torsario Games API: support tickets and feedback (SupportService). One thread per account
// and kind ("support" | "feedback"); reading a thread marks the team's replies in it read. The stand-in has no
// staff tools: a team reply is added through Reply (tests do).
namespace TorsarioApi;

public static class Support
{
    public sealed class Message
    {
        public long Id { get; init; }
        public bool FromStaff { get; init; }
        public string Text { get; init; } = "";
        public DateTimeOffset At { get; init; }
        public bool Read { get; set; }
    }

    private static readonly Dictionary<(long Account, string Kind), List<Message>> Threads = new();
    private static long _nextId;

    private static string Kind(string? kind) => kind == "feedback" ? "feedback" : "support";

    private static List<Message> Thread(long account, string kind) =>
        Threads.TryGetValue((account, kind), out var t) ? t : Threads[(account, kind)] = new();

    private static int Unread(long account) =>
        Threads.Where(t => t.Key.Account == account).Sum(t => t.Value.Count(m => m.FromStaff && !m.Read));

    /// <summary>A support-team reply in the account's thread of that kind.</summary>
    public static void Reply(State state, long accountId, string kind, string text)
    {
        lock (state.Gate)
            Thread(accountId, Kind(kind)).Add(new Message { Id = Interlocked.Increment(ref _nextId), FromStaff = true, Text = text, At = DateTimeOffset.UtcNow });
    }

    public static void Map(RouteGroupBuilder api, State state, string realm)
    {
        api.MapGet("/me/support", (HttpContext ctx, string? kind) =>
        {
            var a = Api.User(ctx, state, realm, out var unauthorized);
            if (a is null) return unauthorized!;
            lock (state.Gate)
            {
                var thread = Thread(a.Id, Kind(kind));
                var messages = thread.Select(m => new { id = m.Id, from_staff = m.FromStaff, text = m.Text, at = m.At }).ToList();
                foreach (var m in thread) m.Read = true;
                return Api.Ok(new { kind = Kind(kind), messages, unread = Unread(a.Id) });
            }
        });

        api.MapGet("/me/support/unread", (HttpContext ctx) =>
        {
            var a = Api.User(ctx, state, realm, out var unauthorized);
            if (a is null) return unauthorized!;
            lock (state.Gate) return Api.Ok(new { unread = Unread(a.Id) });
        });

        api.MapPost("/me/support", async (HttpContext ctx) =>
        {
            var (raw, body) = await Api.Body(ctx);
            var a = Api.User(ctx, state, realm, out var unauthorized);
            if (a is null) return unauthorized!;
            if (Api.CheckSignature(ctx, state, raw) is { } refused) return refused;
            var text = Api.Str(body, "text").Trim();
            if (text.Length == 0) return Api.Fail("bad_message", "Mesaj boş olamaz.");
            var m = new Message { Id = Interlocked.Increment(ref _nextId), Text = text, At = DateTimeOffset.UtcNow, Read = true };
            lock (state.Gate) Thread(a.Id, Kind(Api.Str(body, "kind"))).Add(m);
            return Api.Ok(new { id = m.Id });
        });
    }
}
