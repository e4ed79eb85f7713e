// Stand-in for the Torsario Games API: the social endpoints SocialService calls (/social/*: characters,
// search, friends, 1-to-1 messages, B-Cash and signed transfers, equipment) plus /patchnotes
// (/maintenance is in Accounts.cs). In memory; each account gets its characters on first use. Patch notes
// are read from the games folder: <Games>/<game>/patchnotes/<id>.txt (first line = title, rest = text;
// <id>.en.txt for English).
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace TorsarioApi;

public sealed class Character
{
    public int Id { get; init; }
    public long AccountId { get; init; }
    public string Name { get; init; } = "";
    public int Level { get; set; }
    public int Class { get; init; }
    public int Reborns { get; set; }
    public long Honor { get; set; }
    public long Gold { get; set; }
    public List<EquipSlot> Items { get; } = new();
    public string Avatar { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string Presence { get; set; } = "online";
}

public sealed record EquipSlot(int Slot, long ItemId, string Name, int Plus, int Quantity, int Type, string Uif,
    string Upgrades, string UpgradeCode, string Dxt, float[] Uv);

public sealed record DirectMessage(long Id, int From, int To, string Body, DateTime At);

/// <summary>One realm's social state (characters, friends, messages, B-Cash).</summary>
public sealed class SocialData
{
    public List<Character> Chars { get; } = new();
    public Dictionary<int, HashSet<int>> Friends { get; } = new();
    public List<DirectMessage> Messages { get; } = new();
    /// <summary>(char, with) → last message id read / deleted from the inbox by that char.</summary>
    public Dictionary<(int, int), long> ReadUpTo { get; } = new();
    public Dictionary<(int, int), long> DeletedUpTo { get; } = new();
    public Dictionary<long, long> Cash { get; } = new();
    public HashSet<string> Nonces { get; } = new();
    /// <summary>Account → the character it last acted with (shown in community lists).</summary>
    public Dictionary<long, int> LastChar { get; } = new();
}

/// <summary>Per-host, per-realm state of the stand-in's own classes.</summary>
public static class PerRealm<T> where T : new()
{
    private static readonly ConditionalWeakTable<State, ConcurrentDictionary<string, T>> Table = new();
    public static T Of(State state, string realm) => Table.GetOrCreateValue(state).GetOrAdd(realm, _ => new T());
}

public static class Social
{
    public const long StartingCash = 1000;

    public static void Map(RouteGroupBuilder api, State state, string realm)
    {
        var data = PerRealm<SocialData>.Of(state, realm);

        api.MapGet("/social/me", (HttpContext ctx) =>
            Act(ctx, state, realm, (me, ch) => Api.Ok(Brief(ch))));

        api.MapGet("/social/characters", (HttpContext ctx) => Act(ctx, state, realm, (me, _) =>
            Api.Ok(new { characters = data.Chars.Where(c => c.AccountId == me.Id).Select(c => Brief(c)).ToList() })));

        api.MapGet("/social/search", (HttpContext ctx, string? q) => Act(ctx, state, realm, (me, _) =>
        {
            q = (q ?? "").Trim();
            var hits = q.Length == 0 ? new List<Character>()
                : data.Chars.Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(20).ToList();
            return Api.Ok(new { results = hits.Select(c => Brief(c)).ToList() });
        }));

        api.MapGet("/social/friends", (HttpContext ctx) => Act(ctx, state, realm, (me, ch) =>
            Api.Ok(new
            {
                friends = FriendsOf(data, ch.Id).Select(id => data.Chars.First(c => c.Id == id)).Select(f => new
                {
                    id = f.Id, name = f.Name, level = f.Level, is_online = false,
                    launcher = Online(state, realm, f.AccountId), unread = Unread(data, ch.Id, f.Id),
                }).ToList(),
            })));

        Post(api, "/social/friends/add", state, realm, (me, ch, body) =>
        {
            var other = data.Chars.FirstOrDefault(c => c.Id == Api.Long(body, "id"));
            if (other == null) return Api.Fail("not_found", "Karakter bulunamadı.");
            if (other.AccountId == me.Id) return Api.Fail("self", "Kendini arkadaş ekleyemezsin.");
            FriendsOf(data, ch.Id).Add(other.Id);
            return Api.Ok();
        });

        Post(api, "/social/friends/remove", state, realm, (me, ch, body) =>
            FriendsOf(data, ch.Id).Remove((int)Api.Long(body, "id")) ? Api.Ok() : Api.Fail("not_friend", "Arkadaş listende değil."));

        api.MapGet("/social/conversations", (HttpContext ctx) => Act(ctx, state, realm, (me, ch) =>
        {
            var list = data.Messages.Where(m => (m.From == ch.Id || m.To == ch.Id)
                                                && m.Id > data.DeletedUpTo.GetValueOrDefault((ch.Id, Peer(m, ch.Id))))
                .GroupBy(m => Peer(m, ch.Id)).Select(g => (Peer: data.Chars.First(c => c.Id == g.Key), Last: g.Last()))
                .OrderByDescending(x => x.Last.Id)
                .Select(x => new
                {
                    id = x.Peer.Id, name = x.Peer.Name, is_online = false, launcher = Online(state, realm, x.Peer.AccountId),
                    unread = Unread(data, ch.Id, x.Peer.Id), last = x.Last.Body,
                }).ToList();
            return Api.Ok(new { conversations = list });
        }));

        Post(api, "/social/conversations/delete", state, realm, (me, ch, body) =>
        {
            var with = (int)Api.Long(body, "with_id");
            data.DeletedUpTo[(ch.Id, with)] = data.Messages.Where(m => Peer(m, ch.Id) == with && (m.From == ch.Id || m.To == ch.Id))
                .Select(m => m.Id).DefaultIfEmpty(0).Max();
            return Api.Ok();
        });

        api.MapGet("/social/messages", (HttpContext ctx, int with_id, long since_id) => Act(ctx, state, realm, (me, ch) =>
        {
            var msgs = data.Messages.Where(m => m.Id > since_id && m.Id > data.DeletedUpTo.GetValueOrDefault((ch.Id, with_id))
                                                && ((m.From == ch.Id && m.To == with_id) || (m.From == with_id && m.To == ch.Id))).ToList();
            if (msgs.Count > 0) data.ReadUpTo[(ch.Id, with_id)] = Math.Max(data.ReadUpTo.GetValueOrDefault((ch.Id, with_id)), msgs[^1].Id);
            return Api.Ok(new
            {
                messages = msgs.Select(m => new
                {
                    id = m.Id, mine = m.From == ch.Id, name = data.Chars.First(c => c.Id == m.From).Name,
                    body = m.Body, at = m.At.ToLocalTime().ToString("HH:mm"),
                }).ToList(),
            });
        }));

        Post(api, "/social/messages/send", state, realm, (me, ch, body) =>
        {
            var to = data.Chars.FirstOrDefault(c => c.Id == Api.Long(body, "to_id"));
            var text = Api.Str(body, "body").Trim();
            if (to == null || to.Id == ch.Id) return Api.Fail("not_found", "Alıcı bulunamadı.");
            if (text.Length == 0 || text.Length > 1000) return Api.Fail("bad_body", "Mesaj boş ya da çok uzun.");
            data.Messages.Add(new DirectMessage(state.NextId(), ch.Id, to.Id, text, DateTime.UtcNow));
            return Api.Ok();
        });

        // Ortak bakiye hesap başınadır; bu stand-in'de transfer bekleme süresi yoktur (cooldown 0).
        api.MapGet("/social/cash", (HttpContext ctx) => Act(ctx, state, realm, (me, _) =>
            Api.Ok(new { bcash = Balance(data, me.Id), cooldown = 0 })));

        api.MapPost("/social/cash/send", async (HttpContext ctx) =>
        {
            var (raw, body) = await Api.Body(ctx);
            if (Api.CheckSignature(ctx, state, raw) is { } refused) return refused;
            return Act(ctx, state, realm, (me, ch) =>
            {
                var to = data.Chars.FirstOrDefault(c => c.Id == Api.Long(body, "to_id"));
                var amount = Api.Long(body, "amount");
                var nonce = Api.Str(body, "nonce");
                if (to == null) return Api.Fail("not_found", "Alıcı bulunamadı.");
                if (to.AccountId == me.Id) return Api.Fail("cash_self", "Kendine gönderemezsin.");
                if (amount <= 0) return Api.Fail("amount_too_low", "Geçersiz miktar.");
                if (nonce.Length == 0 || !data.Nonces.Add(nonce)) return Api.Fail("replay", "Bu istek zaten işlendi.");
                if (Balance(data, me.Id) < amount) return Api.Fail("insufficient_cash", "Bakiye yetersiz.");
                data.Cash[me.Id] = Balance(data, me.Id) - amount;
                data.Cash[to.AccountId] = Balance(data, to.AccountId) + amount - amount / 20; // %5 komisyon, aşağı yuvarlanır
                return Api.Ok(new { sent = amount });
            });
        });

        api.MapGet("/social/equipment", (HttpContext ctx, int? target_id, string? name) => Act(ctx, state, realm, (me, ch) =>
        {
            var c = target_id > 0 ? data.Chars.FirstOrDefault(x => x.Id == target_id)
                : !string.IsNullOrWhiteSpace(name) ? data.Chars.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                : ch;
            if (c == null) return Api.Fail("not_found", "Karakter bulunamadı.");
            return Api.Ok(new
            {
                character = new { name = c.Name, level = c.Level, @class = c.Class, reborns = c.Reborns, honor_rank = c.Honor, gold = c.Gold },
                items = c.Items.Select(i => new
                {
                    slot = i.Slot, item_id = i.ItemId, name = i.Name, plus = i.Plus, quantity = i.Quantity, type = i.Type,
                    uif = i.Uif, upgrades = i.Upgrades, upgrade_code = i.UpgradeCode, icon = new { dxt = i.Dxt, uv = i.Uv },
                }).ToList(),
            });
        }));

        api.MapGet("/patchnotes", (string? game, long? id, string? lang) =>
        {
            var dir = Path.Combine(state.GamesDir, SafeName(game), "patchnotes");
            var notes = (Directory.Exists(dir) ? Directory.GetFiles(dir, "*.txt") : Array.Empty<string>())
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .Where(n => !n.Contains('.') && long.TryParse(n, out _)).Select(long.Parse).OrderByDescending(n => n).ToList();
            string[] Lines(long n)
            {
                var en = Path.Combine(dir, n + ".en.txt");
                return File.ReadAllLines(lang == "en" && File.Exists(en) ? en : Path.Combine(dir, n + ".txt"));
            }
            if (id is { } one)
                return notes.Contains(one) ? Api.Ok(new { text = string.Join("\n", Lines(one).Skip(1)).Trim() }) : Api.Fail("not_found", "Yama notu yok.");
            return Api.Ok(new { items = notes.Select(n => new { id = n, name = Lines(n).FirstOrDefault() ?? "" }).ToList() });
        });
    }

    /// <summary>
    /// Runs <paramref name="f"/> under the state lock for the signed-in account and its acting character
    /// (char_id of the request when it is one of the account's, else its first character). Characters are created on first use.
    /// </summary>
    public static IResult Act(HttpContext ctx, State state, string realm, Func<Account, Character, IResult> f)
    {
        var me = Api.User(ctx, state, realm, out var unauthorized);
        if (me == null) return unauthorized!;
        var data = PerRealm<SocialData>.Of(state, realm);
        lock (state.Gate)
        {
            var mine = CharactersOf(state, data, me);
            // Başka hesabın karakteri (ör. hesap değişiminden kalan char_id) yerine hesabın ilk karakteri kullanılır.
            var ch = mine.FirstOrDefault(c => c.Id.ToString() == ctx.Request.Query["char_id"]) ?? mine[0];
            data.LastChar[me.Id] = ch.Id;
            return f(me, ch);
        }
    }

    /// <summary>Maps a POST whose JSON body is handled for the signed-in account and its acting character.</summary>
    public static void Post(RouteGroupBuilder g, string path, State state, string realm, Func<Account, Character, JsonElement, IResult> f)
    {
        Func<HttpContext, Task<IResult>> handler = ctx => ActBody(ctx, state, realm, f);
        g.MapPost(path, handler);
    }

    public static async Task<IResult> ActBody(HttpContext ctx, State state, string realm, Func<Account, Character, JsonElement, IResult> f)
    {
        var (_, body) = await Api.Body(ctx);
        return Act(ctx, state, realm, (me, ch) => f(me, ch, body));
    }

    /// <summary>The account's characters; two starter characters are made on first use.</summary>
    public static List<Character> CharactersOf(State state, SocialData data, Account a)
    {
        if (!data.Chars.Any(c => c.AccountId == a.Id))
            for (var i = 1; i <= 2; i++)
            {
                var c = new Character { Id = (int)state.NextId(), AccountId = a.Id, Name = i == 1 ? a.Username : a.Username + i, Level = 1, Class = i };
                c.Items.Add(new EquipSlot(0, 1101, "Deri Miğfer", 0, 1, 1, "icon/helmet_01.uif", "", "", "icon/armor.dxt", new[] { 0f, 0f, 0.125f, 0.125f }));
                c.Items.Add(new EquipSlot(2, 1201, "Deri Zırh", 1, 1, 1, "icon/armor_01.uif", "{38}", "AR1", "icon/armor.dxt", new[] { 0.125f, 0f, 0.25f, 0.125f }));
                c.Items.Add(new EquipSlot(3, 2101, "Kısa Kılıç", 3, 1, 2, "icon/sword_01.uif", "{38,39,40}", "AR1AR2AR3", "icon/weapon.dxt", new[] { 0f, 0f, 0.125f, 0.125f }));
                data.Chars.Add(c);
            }
        return data.Chars.Where(c => c.AccountId == a.Id).ToList();
    }

    /// <summary>True when the account has a live launcher session in this realm.</summary>
    public static bool Online(State state, string realm, long accountId) =>
        state.Sessions.Values.Any(s => s.AccountId == accountId && s.Realm == realm);

    // Oyun sunucusu yok: hiçbir karakter oyunda görünmez (is_online), launcher oturumu "launcher" alanındadır.
    private static object Brief(Character c) =>
        new { id = c.Id, name = c.Name, level = c.Level, is_online = false };

    private static HashSet<int> FriendsOf(SocialData data, int charId) =>
        data.Friends.TryGetValue(charId, out var set) ? set : data.Friends[charId] = new HashSet<int>();

    private static int Peer(DirectMessage m, int me) => m.From == me ? m.To : m.From;

    private static int Unread(SocialData data, int me, int with) =>
        data.Messages.Count(m => m.From == with && m.To == me && m.Id > data.ReadUpTo.GetValueOrDefault((me, with))
                                 && m.Id > data.DeletedUpTo.GetValueOrDefault((me, with)));

    private static long Balance(SocialData data, long accountId) =>
        data.Cash.TryGetValue(accountId, out var b) ? b : data.Cash[accountId] = StartingCash;

    private static string SafeName(string? game) => Path.GetFileName(game ?? "") is { Length: > 0 } g ? g : "_";
}
