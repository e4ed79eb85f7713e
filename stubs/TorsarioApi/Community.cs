// Stand-in for the Torsario Games API: the community endpoints SocialService calls (/community/*):
// user servers with invite codes, channels, messages, members and custom roles, server invites,
// community friends, 1-to-1 calls, nickname, profile and voice-channel presence. In memory.
// A user is an account (user_id = account id); it appears with the character it last acted with.
using System.Text.Json;

namespace TorsarioApi;

public sealed class CServer
{
    public long Id { get; init; }
    public string Name { get; set; } = "";
    public long Owner { get; init; }
    public string Icon { get; set; } = "";
    public string Banner { get; set; } = "";
    public string Description { get; set; } = "";
    public string Invite { get; init; } = "";
    /// <summary>Account id → assigned custom role id (0 = none).</summary>
    public Dictionary<long, long> Members { get; } = new();
    public List<CChannel> Channels { get; } = new();
    public List<CRole> Roles { get; } = new();
}

public sealed class CChannel
{
    public long Id { get; init; }
    public string Kind { get; init; } = "text";
    public string Name { get; set; } = "";
    public string VoiceKey { get; init; } = "";
    public List<CMessage> Messages { get; } = new();
}

public sealed record CMessage(long Id, long Author, string AuthorName, string Body, DateTime At);

public sealed class CRole
{
    public long Id { get; init; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public long Perms { get; set; }
}

public sealed class CFriend { public long From; public long To; public bool Accepted; }
public sealed class CCall { public long Id; public long Caller; public long Callee; public string VoiceKey = ""; public string Status = "ringing"; public DateTime At; }
public sealed class CInvite { public long Id; public long RoomId; public long From; public long To; public bool Answered; }

public sealed class CommunityData
{
    public List<CServer> Servers { get; } = new();
    public List<CFriend> Friends { get; } = new();
    public List<CCall> Calls { get; } = new();
    public List<CInvite> Invites { get; } = new();
    public Dictionary<long, (string Nick, bool Show)> Nicknames { get; } = new();
    /// <summary>(viewer, member) → the name the viewer gave that member.</summary>
    public Dictionary<(long, long), string> Nicks { get; } = new();
}

public static class Community
{
    // Rol yetkileri (CommunityViewModel'deki bitler); sunucuyu yönetmek hepsini kapsar.
    private const long ManageChannels = 1, ManageRoles = 2, ManageServer = 32;
    private static readonly TimeSpan RingTime = TimeSpan.FromSeconds(45);

    public static void Map(RouteGroupBuilder api, State state, string realm)
    {
        var d = PerRealm<CommunityData>.Of(state, realm);
        var social = PerRealm<SocialData>.Of(state, realm);
        var g = api.MapGroup("/community");

        // kullanıcı adı: takma ad, yoksa son kullandığı karakterin adı
        string NameOf(long user)
        {
            if (d.Nicknames.TryGetValue(user, out var n) && n.Nick.Length > 0)
                return n.Show ? $"{n.Nick} ({CharOf(user)?.Name})" : n.Nick;
            return CharOf(user)?.Name ?? "";
        }
        Character? CharOf(long user) =>
            social.LastChar.TryGetValue(user, out var cid) ? social.Chars.FirstOrDefault(c => c.Id == cid) : social.Chars.FirstOrDefault(c => c.AccountId == user);
        CServer? Room(long me, long roomId) =>
            d.Servers.FirstOrDefault(s => (roomId <= 0 || s.Id == roomId) && s.Members.ContainsKey(me));
        CServer? RoomOfChannel(long me, long channelId) =>
            d.Servers.FirstOrDefault(s => s.Members.ContainsKey(me) && s.Channels.Any(c => c.Id == channelId));
        bool Can(CServer s, long me, long bit) =>
            s.Owner == me || (s.Roles.FirstOrDefault(r => r.Id == s.Members.GetValueOrDefault(me))?.Perms & (bit | ManageServer)) > 0;
        void MapGet(string path, Func<HttpContext, Account, Character, IResult> f) =>
            g.MapGet(path, (HttpContext ctx) => Social.Act(ctx, state, realm, (me, ch) => f(ctx, me, ch)));
        void MapPost(string path, Func<Account, Character, JsonElement, IResult> f) =>
            Social.Post(g, path, state, realm, f);
        static long Q(HttpContext ctx, string name) => long.TryParse(ctx.Request.Query[name], out var v) ? v : 0;
        static string Clean(JsonElement b, string name, int max) => Api.Str(b, name).Trim() is var s && s.Length <= max ? s : "";
        static IResult NotFound() => Api.Fail("not_found", "Bulunamadı.");
        static IResult Denied() => Api.Fail("forbidden", "Bu işlem için yetkin yok.");

        // ---- sunucular ----
        MapGet("", (ctx, me, ch) =>
        {
            var s = Room(me.Id, Q(ctx, "room"));
            if (s == null) return Api.Ok(new { });
            return Api.Ok(new
            {
                room = new { id = s.Id, name = s.Name, icon = s.Icon, banner = s.Banner, description = s.Description },
                can_manage = Can(s, me.Id, ManageServer),
                can_channels = Can(s, me.Id, ManageChannels),
                channels = s.Channels.Select(c => new { id = c.Id, kind = c.Kind, name = c.Name, voice_key = c.VoiceKey, last_msg_id = c.Messages.LastOrDefault()?.Id ?? 0 }).ToList(),
            });
        });

        MapGet("/servers", (ctx, me, ch) => Api.Ok(new
        {
            servers = d.Servers.Where(s => s.Members.ContainsKey(me.Id))
                .Select(s => new { id = s.Id, name = s.Name, kind = "server", is_owner = s.Owner == me.Id, icon = s.Icon }).ToList(),
        }));

        MapPost("/servers/create", (me, ch, b) =>
        {
            var name = Clean(b, "name", 64);
            if (name.Length == 0) return Api.Fail("bad_name", "Sunucu adı geçersiz.");
            var s = new CServer { Id = state.NextId(), Name = name, Owner = me.Id, Invite = State.NewToken()[..8] };
            s.Members[me.Id] = 0;
            s.Channels.Add(new CChannel { Id = state.NextId(), Kind = "text", Name = "genel" });
            s.Channels.Add(new CChannel { Id = state.NextId(), Kind = "voice", Name = "Genel", VoiceKey = "v" + State.NewToken()[..16] });
            d.Servers.Add(s);
            return Api.Ok(new { id = s.Id, invite = s.Invite });
        });

        MapPost("/servers/join", (me, ch, b) =>
        {
            var code = Api.Str(b, "code").Trim();
            var s = d.Servers.FirstOrDefault(x => code.Length > 0 && string.Equals(x.Invite, code, StringComparison.OrdinalIgnoreCase));
            if (s == null) return Api.Fail("bad_code", "Davet kodu geçersiz.");
            s.Members.TryAdd(me.Id, 0);
            return Api.Ok(new { id = s.Id, name = s.Name });
        });

        MapPost("/servers/invite", (me, ch, b) =>
            Room(me.Id, Api.Long(b, "room_id")) is { } s ? Api.Ok(new { invite = s.Invite }) : NotFound());

        MapPost("/servers/leave", (me, ch, b) =>
        {
            var s = Room(me.Id, Api.Long(b, "room_id"));
            if (s == null) return NotFound();
            if (s.Owner == me.Id) return Api.Fail("owner", "Sunucu sahibi ayrılamaz; sunucuyu silebilir.");
            s.Members.Remove(me.Id);
            return Api.Ok();
        });

        MapPost("/servers/delete", (me, ch, b) =>
        {
            var s = Room(me.Id, Api.Long(b, "room_id"));
            if (s == null) return NotFound();
            if (s.Owner != me.Id) return Denied();
            d.Servers.Remove(s);
            d.Invites.RemoveAll(i => i.RoomId == s.Id);
            return Api.Ok();
        });

        MapPost("/servers/profile", (me, ch, b) =>
        {
            var s = Room(me.Id, Api.Long(b, "room_id"));
            if (s == null) return NotFound();
            if (!Can(s, me.Id, ManageServer)) return Denied();
            if (Clean(b, "name", 64) is { Length: > 0 } name) s.Name = name;
            s.Icon = Api.Str(b, "icon");
            s.Banner = Clean(b, "banner", 16);
            s.Description = Clean(b, "description", 500);
            return Api.Ok();
        });

        // ---- kanallar ----
        MapPost("/channels", (me, ch, b) =>
        {
            var s = Room(me.Id, Api.Long(b, "room_id"));
            var kind = Api.Str(b, "kind");
            var name = Clean(b, "name", 64);
            if (s == null) return NotFound();
            if (!Can(s, me.Id, ManageChannels)) return Denied();
            if (kind is not ("text" or "voice") || name.Length == 0) return Api.Fail("bad_channel", "Kanal adı ya da türü geçersiz.");
            s.Channels.Add(new CChannel { Id = state.NextId(), Kind = kind, Name = name, VoiceKey = kind == "voice" ? "v" + State.NewToken()[..16] : "" });
            return Api.Ok();
        });

        IResult OnChannel(Account me, JsonElement b, Func<CServer, CChannel, IResult> f)
        {
            var id = Api.Long(b, "channel_id");
            var s = RoomOfChannel(me.Id, id);
            if (s == null) return NotFound();
            return Can(s, me.Id, ManageChannels) ? f(s, s.Channels.First(c => c.Id == id)) : Denied();
        }
        MapPost("/channels/delete", (me, ch, b) => OnChannel(me, b, (s, c) => { s.Channels.Remove(c); return Api.Ok(); }));
        MapPost("/channels/rename", (me, ch, b) => OnChannel(me, b, (s, c) =>
        {
            if (Clean(b, "name", 64) is not { Length: > 0 } name) return Api.Fail("bad_name", "Kanal adı geçersiz.");
            c.Name = name;
            return Api.Ok();
        }));
        MapPost("/channels/reorder", (me, ch, b) =>
        {
            var ids = b.TryGetProperty("ids", out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt64()).ToList() : new List<long>();
            var s = ids.Count > 0 ? RoomOfChannel(me.Id, ids[0]) : null;
            if (s == null || ids.Any(id => s.Channels.All(c => c.Id != id))) return NotFound();
            if (!Can(s, me.Id, ManageChannels)) return Denied();
            // verilen kanallar, kapladıkları yerler içinde verilen sırayla dizilir
            var slots = s.Channels.Select((c, i) => (c, i)).Where(x => ids.Contains(x.c.Id)).Select(x => x.i).ToList();
            var moved = ids.Select(id => s.Channels.First(c => c.Id == id)).ToList();
            for (var i = 0; i < slots.Count; i++) s.Channels[slots[i]] = moved[i];
            return Api.Ok();
        });

        // ---- mesajlar ----
        MapGet("/messages", (ctx, me, ch) =>
        {
            var id = Q(ctx, "channel");
            var since = Q(ctx, "since");
            var c = RoomOfChannel(me.Id, id)?.Channels.First(x => x.Id == id);
            if (c == null) return NotFound();
            return Api.Ok(new
            {
                messages = c.Messages.Where(m => m.Id > since).TakeLast(100)
                    .Select(m => new { id = m.Id, author = m.AuthorName, body = m.Body, at = m.At.ToLocalTime().ToString("HH:mm"), mine = m.Author == me.Id }).ToList(),
            });
        });

        MapPost("/messages/send", (me, ch, b) =>
        {
            var id = Api.Long(b, "channel_id");
            var c = RoomOfChannel(me.Id, id)?.Channels.First(x => x.Id == id);
            var body = Clean(b, "body", 2000);
            if (c == null || c.Kind != "text") return NotFound();
            if (body.Length == 0) return Api.Fail("bad_body", "Mesaj boş ya da çok uzun.");
            c.Messages.Add(new CMessage(state.NextId(), me.Id, NameOf(me.Id), body, DateTime.UtcNow));
            return Api.Ok();
        });

        // ---- üyeler ve roller ----
        MapGet("/members", (ctx, me, ch) =>
        {
            var s = Room(me.Id, Q(ctx, "room"));
            if (s == null) return NotFound();
            return Api.Ok(new
            {
                can_manage = Can(s, me.Id, ManageServer),
                members = s.Members.Select(m => (User: m.Key, Char: CharOf(m.Key), Role: s.Roles.FirstOrDefault(r => r.Id == m.Value))).Select(m => new
                {
                    char_id = m.Char?.Id ?? 0, user_id = m.User.ToString(), name = m.Char?.Name ?? "", role = 0,
                    role_label = m.User == s.Owner ? "Sahip" : "", is_leader = m.User == s.Owner,
                    online = Social.Online(state, realm, m.User),
                    crole_id = m.Role?.Id ?? 0, crole_name = m.Role?.Name ?? "", crole_color = m.Role?.Color ?? "",
                    nick = d.Nicks.GetValueOrDefault((me.Id, m.User), ""),
                }).ToList(),
                roles = s.Roles.Select(r => new { id = r.Id, name = r.Name, color = r.Color, perms = r.Perms }).ToList(),
            });
        });

        IResult OnRoles(Account me, JsonElement b, Func<CServer, IResult> f)
        {
            var s = Room(me.Id, Api.Long(b, "room_id"));
            if (s == null) return NotFound();
            return Can(s, me.Id, ManageRoles) ? f(s) : Denied();
        }
        MapPost("/roles", (me, ch, b) => OnRoles(me, b, s =>
        {
            if (Clean(b, "name", 32) is not { Length: > 0 } name) return Api.Fail("bad_name", "Rol adı geçersiz.");
            s.Roles.Add(new CRole { Id = state.NextId(), Name = name, Color = Clean(b, "color", 16) });
            return Api.Ok();
        }));
        MapPost("/roles/update", (me, ch, b) => OnRoles(me, b, s =>
        {
            var r = s.Roles.FirstOrDefault(x => x.Id == Api.Long(b, "role_id"));
            if (r == null) return NotFound();
            if (Clean(b, "name", 32) is not { Length: > 0 } name) return Api.Fail("bad_name", "Rol adı geçersiz.");
            r.Name = name; r.Color = Clean(b, "color", 16); r.Perms = Api.Long(b, "perms");
            return Api.Ok();
        }));
        MapPost("/roles/delete", (me, ch, b) => OnRoles(me, b, s =>
        {
            var id = Api.Long(b, "role_id");
            if (s.Roles.RemoveAll(r => r.Id == id) == 0) return NotFound();
            foreach (var u in s.Members.Where(m => m.Value == id).Select(m => m.Key).ToList()) s.Members[u] = 0;
            return Api.Ok();
        }));
        MapPost("/roles/assign", (me, ch, b) => OnRoles(me, b, s =>
        {
            var role = Api.Long(b, "role_id");
            if (!long.TryParse(Api.Str(b, "user_id"), out var user) || !s.Members.ContainsKey(user)) return NotFound();
            if (role != 0 && s.Roles.All(r => r.Id != role)) return NotFound();
            s.Members[user] = role;
            return Api.Ok();
        }));

        // ---- sunucu davetleri ----
        MapPost("/invite/send", (me, ch, b) =>
        {
            var s = Room(me.Id, Api.Long(b, "room_id"));
            var to = long.TryParse(Api.Str(b, "to_user"), out var u) ? u
                : social.Chars.FirstOrDefault(c => c.Id == Api.Long(b, "to_char"))?.AccountId ?? 0;
            if (s == null || !state.Accounts.ContainsKey(to)) return NotFound();
            if (s.Members.ContainsKey(to)) return Api.Fail("already_member", "Zaten sunucuda.");
            if (!d.Invites.Any(i => i.RoomId == s.Id && i.To == to && !i.Answered))
                d.Invites.Add(new CInvite { Id = state.NextId(), RoomId = s.Id, From = me.Id, To = to });
            return Api.Ok();
        });

        MapGet("/invite/incoming", (ctx, me, ch) =>
        {
            var i = d.Invites.FirstOrDefault(x => x.To == me.Id && !x.Answered);
            var s = i == null ? null : d.Servers.First(x => x.Id == i.RoomId);
            return Api.Ok(new { invite = i == null ? null : new { id = i.Id, room_id = i.RoomId, room_name = s!.Name, from_name = NameOf(i.From) } });
        });

        MapPost("/invite/respond", (me, ch, b) =>
        {
            var i = d.Invites.FirstOrDefault(x => x.Id == Api.Long(b, "id") && x.To == me.Id && !x.Answered);
            if (i == null) return NotFound();
            i.Answered = true;
            if (!Api.Bool(b, "accept")) return Api.Ok(new { room_id = 0 });
            d.Servers.First(x => x.Id == i.RoomId).Members.TryAdd(me.Id, 0);
            return Api.Ok(new { room_id = i.RoomId });
        });

        // ---- topluluk arkadaşları ----
        CFriend? Relation(long a, long b) => d.Friends.FirstOrDefault(f => (f.From == a && f.To == b) || (f.From == b && f.To == a));
        long User(JsonElement b) => long.TryParse(Api.Str(b, "user"), out var u) ? u : 0;

        MapPost("/friends/request", (me, ch, b) =>
        {
            var name = Api.Str(b, "char_name").Trim();
            var target = social.Chars.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (target == null || target.AccountId == me.Id) return Api.Fail("not_found", "Oyuncu bulunamadı.");
            var rel = Relation(me.Id, target.AccountId);
            if (rel == null) d.Friends.Add(new CFriend { From = me.Id, To = target.AccountId });
            else if (rel.To == me.Id) rel.Accepted = true; // karşı taraf zaten istemişti
            return Api.Ok();
        });

        MapGet("/friends", (ctx, me, ch) => Api.Ok(new
        {
            friends = d.Friends.Where(f => f.From == me.Id || f.To == me.Id).Select(f => (f, Other: f.From == me.Id ? f.To : f.From)).Select(x => new
            {
                user_id = x.Other.ToString(), name = NameOf(x.Other),
                incoming = !x.f.Accepted && x.f.To == me.Id, outgoing = !x.f.Accepted && x.f.From == me.Id, accepted = x.f.Accepted,
            }).ToList(),
        }));

        MapPost("/friends/respond", (me, ch, b) =>
        {
            var rel = Relation(me.Id, User(b));
            if (rel == null || rel.Accepted || rel.To != me.Id) return NotFound();
            if (Api.Bool(b, "accept")) rel.Accepted = true; else d.Friends.Remove(rel);
            return Api.Ok();
        });

        MapPost("/friends/remove", (me, ch, b) =>
            Relation(me.Id, User(b)) is { } rel && d.Friends.Remove(rel) ? Api.Ok() : NotFound());

        // ---- aramalar ----
        CCall? CallOf(long me, long id) => d.Calls.FirstOrDefault(c => c.Id == id && (c.Caller == me || c.Callee == me));
        bool Ringing(CCall c) => c.Status == "ringing" && DateTime.UtcNow - c.At < RingTime;

        MapPost("/call", (me, ch, b) =>
        {
            var to = User(b);
            if (Relation(me.Id, to) is not { Accepted: true }) return Api.Fail("not_friend", "Aramak için arkadaş olmalısınız.");
            var call = new CCall { Id = state.NextId(), Caller = me.Id, Callee = to, VoiceKey = "c" + State.NewToken()[..16], At = DateTime.UtcNow };
            d.Calls.Add(call);
            return Api.Ok(new { call_id = call.Id, voice_key = call.VoiceKey });
        });

        MapGet("/call/incoming", (ctx, me, ch) =>
        {
            var c = d.Calls.LastOrDefault(x => x.Callee == me.Id && Ringing(x));
            return Api.Ok(new { call = c == null ? null : new { id = c.Id, caller = c.Caller.ToString(), caller_name = NameOf(c.Caller), voice_key = c.VoiceKey } });
        });

        MapGet("/call/status", (ctx, me, ch) => CallOf(me.Id, Q(ctx, "id")) is { } c
            ? Api.Ok(new { status = c.Status == "ringing" && !Ringing(c) ? "ended" : c.Status })
            : NotFound());

        MapPost("/call/respond", (me, ch, b) =>
        {
            var c = CallOf(me.Id, Api.Long(b, "id"));
            if (c == null || c.Callee != me.Id || !Ringing(c)) return NotFound();
            var accept = Api.Bool(b, "accept");
            c.Status = accept ? "accepted" : "declined";
            return Api.Ok(new { accepted = accept, voice_key = accept ? c.VoiceKey : "" });
        });

        MapPost("/call/end", (me, ch, b) =>
        {
            if (CallOf(me.Id, Api.Long(b, "id")) is not { } c) return NotFound();
            c.Status = "ended";
            return Api.Ok();
        });

        // ---- takma ad, profil ----
        MapGet("/nickname", (ctx, me, ch) =>
        {
            (string Nick, bool Show) n = d.Nicknames.GetValueOrDefault(me.Id, ("", false));
            return Api.Ok(new { nickname = n.Nick, show_character = n.Show });
        });

        MapPost("/nickname/set", (me, ch, b) =>
        {
            (string Nick, bool Show) n = d.Nicknames.GetValueOrDefault(me.Id, ("", false));
            if (b.TryGetProperty("nickname", out _))
            {
                var nick = Clean(b, "nickname", 32);
                if (nick.Length < 2) return Api.Fail("bad_nickname", "Takma ad 2-32 karakter olmalı.");
                n.Nick = nick;
            }
            if (b.TryGetProperty("show_character", out _)) n.Show = Api.Bool(b, "show_character");
            d.Nicknames[me.Id] = n;
            return Api.Ok(new { nickname = n.Nick, show_character = n.Show });
        });

        MapPost("/nick", (me, ch, b) =>
        {
            if (!long.TryParse(Api.Str(b, "target_user"), out var target) || !state.Accounts.ContainsKey(target)) return NotFound();
            var nick = Clean(b, "nick", 32);
            if (nick.Length == 0) d.Nicks.Remove((me.Id, target)); else d.Nicks[(me.Id, target)] = nick;
            return Api.Ok();
        });

        MapGet("/profile", (ctx, me, ch) =>
        {
            var ids = ctx.Request.Query["ids"].ToString().Split(',').Select(x => int.TryParse(x, out var i) ? i : 0).ToHashSet();
            return Api.Ok(new
            {
                profiles = social.Chars.Where(c => ids.Contains(c.Id))
                    .Select(c => new { char_id = c.Id, avatar = c.Avatar, status_text = c.StatusText, presence = c.Presence }).ToList(),
            });
        });

        MapPost("/profile/update", (me, ch, b) =>
        {
            var presence = Api.Str(b, "presence");
            if (presence is not ("online" or "idle" or "dnd" or "invisible")) return Api.Fail("bad_presence", "Geçersiz durum.");
            ch.Avatar = Api.Str(b, "avatar");
            ch.StatusText = Clean(b, "status_text", 128);
            ch.Presence = presence;
            return Api.Ok();
        });

        // ---- sesli kanallarda kimler var (oda sayfası + ses rölesi) ----
        MapPost("/voice/presence", (me, ch, b) =>
        {
            var keys = b.TryGetProperty("keys", out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
            var mine = d.Servers.Where(s => s.Members.ContainsKey(me.Id)).SelectMany(s => s.Channels).Select(c => c.VoiceKey)
                .Concat(d.Calls.Where(c => c.Caller == me.Id || c.Callee == me.Id).Select(c => c.VoiceKey)).ToHashSet();
            var rooms = VoiceRooms.Of(state);
            return Api.Ok(new { presence = keys.Where(k => k.Length > 0 && mine.Contains(k)).Distinct().ToDictionary(k => k, rooms.Names) });
        });
    }
}
