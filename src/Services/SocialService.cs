/*
 * Wraps the launcher backend's social, community, B-Cash, patch-note and maintenance endpoints as
 * typed async calls. Each public method builds a relative path and hands it to one of four
 * transports: GetAsync, PostOkAsync, PostDataAsync or the HMAC-signed PostSignedAsync. It then
 * maps the returned JSON "data" element onto DTOs through tolerant GetStr/GetInt/GetLong/GetBool
 * readers that fall back to "", 0 or false. Every request URL passes through BuildUrl, which
 * appends char_id from ActiveCharId, and AddAuth, which reads the token provider at send time, so
 * later changes to either take effect on the next call. Failures, disabled state and 401 responses
 * are folded into null, false, empty or zero results instead of exceptions.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torsario.Launcher.Infrastructure;

namespace Torsario.Launcher.Services;

public sealed class SocialService
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    /// <summary>
    /// Invoked on every request and on each HasToken read, so a refreshed or cleared token applies
    /// without rebuilding the service.
    /// </summary>
    private readonly Func<string> _tokenProvider;
    /// <summary>
    /// Empty when no secret was passed; in that case SendSignedOnceAsync sends requests without the
    /// X-Ts and X-Sig headers.
    /// </summary>
    private readonly string _secret;

    public SocialService(HttpClient http, string baseUrl, Func<string> tokenProvider, string? hmacSecret = null)
    {
        _http = http;
        // A null base URL becomes "", so BuildUrl then yields just the path plus any char_id
        // query.
        _baseUrl = (baseUrl ?? "").TrimEnd();
        _tokenProvider = tokenProvider;
        _secret = hmacSecret ?? "";
    }

    /// Özellik açık mı — kapalıyken hiçbir istek gönderilmez.
    public Func<bool> Enabled { get; set; } = () => true;

    /// Aktif karakter adı.
    public string ActiveCharName { get; set; } = "";

    /// <summary>Aktif karakter ID'si — doluysa isteklere char_id parametresi olarak eklenir.</summary>
    public int ActiveCharId { get; set; }

    /// <summary>Bir istekte 401 alındığında (community yolları hariç) tetiklenir.</summary>
    public Action? OnUnauthorized { get; set; }

    /// <summary>
    /// Evaluates both delegates on each read, so the result can change between reads without any
    /// call on this service.
    /// </summary>
    public bool HasToken => Enabled() && !string.IsNullOrEmpty(_tokenProvider());

    public async Task<CharBrief?> GetMeAsync(CancellationToken ct = default)
    {
        var data = await GetAsync("/social/me", ct);
        // Returns null when the feature is disabled, the request fails, data is not an object, or
        // ParseChar rejects an entry whose id is not positive.
        return data is { ValueKind: JsonValueKind.Object } e ? ParseChar(e) : null;
    }

    /// <summary>Takma ad + karakter adının gösterilip gösterilmediği ({nickname, show_character}).</summary>
    public async Task<(string Nickname, bool ShowCharacter)> GetNicknameAsync(CancellationToken ct = default)
    {
        var data = await GetAsync("/community/nickname", ct);
        if (data is not { ValueKind: JsonValueKind.Object } o) return ("", false);
        var nick = o.TryGetProperty("nickname", out var n) ? n.GetString() ?? "" : "";
        // Only a JSON true literal counts; a missing field, "true" as a string, or 1 all give
        // false.
        var show = o.TryGetProperty("show_character", out var sc) && sc.ValueKind == JsonValueKind.True;
        return (nick, show);
    }

    public async Task<(bool Ok, string Nickname, string? Error)> SetNicknameAsync(string nickname, CancellationToken ct = default)
    {
        // Success is judged by the presence of "nickname" in data, not by a separate flag. The
        // returned name is the server's value, which may differ from the requested one.
        var data = await PostDataAsync("/community/nickname/set", new { nickname }, ct);
        if (data is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("nickname", out var n))
            return (true, n.GetString() ?? "", null);
        return (false, "", Loc.T("Takma ad değiştirilemedi"));
    }

    /// <summary>
    /// Uses the same endpoint as SetNicknameAsync but sends only show_character. The result is true
    /// whenever the response has success true and any "data" property, even a JSON null.
    /// </summary>
    public async Task<bool> SetShowCharacterAsync(bool show, CancellationToken ct = default)
        => await PostDataAsync("/community/nickname/set", new { show_character = show }, ct) != null;

    public async Task<List<CharBrief>> GetCharactersAsync(CancellationToken ct = default)
    {
        var list = new List<CharBrief>();
        var data = await GetAsync("/social/characters", ct);
        // Entries that are not objects or have no positive id are dropped by ParseChar, so the
        // list may be shorter than the server array.
        if (data is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty("characters", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray()) { var c = ParseChar(e); if (c != null) list.Add(c); }
        return list;
    }

    public async Task<List<CharBrief>> SearchAsync(string q, CancellationToken ct = default)
    {
        var list = new List<CharBrief>();
        // The query is percent-escaped, so spaces or '&' in q cannot break the query string;
        // BuildUrl may still add char_id after it.
        var data = await GetAsync("/social/search?q=" + Uri.EscapeDataString(q), ct);
        if (data is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty("results", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray()) { var c = ParseChar(e); if (c != null) list.Add(c); }
        return list;
    }

    public async Task<List<FriendInfo>> GetFriendsAsync(CancellationToken ct = default)
    {
        var list = new List<FriendInfo>();
        var data = await GetAsync("/social/friends", ct);
        // Unlike the ParseChar lists, friends are not filtered. An entry missing "id" is kept with
        // Id 0, and absent fields default to 0, "" or false.
        if (data is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("friends", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var f in arr.EnumerateArray())
                list.Add(new FriendInfo { Id = GetInt(f, "id"), Name = GetStr(f, "name"), Level = GetInt(f, "level"),
                    IsOnline = GetBool(f, "is_online"), Launcher = GetBool(f, "launcher"), Unread = GetInt(f, "unread") });
        return list;
    }

    /// <summary>Mesaj kutusu — karşılıklı konuşmalar.</summary>
    public async Task<List<FriendInfo>> GetConversationsAsync(CancellationToken ct = default)
    {
        var list = new List<FriendInfo>();
        var data = await GetAsync("/social/conversations", ct);
        // Fills the same FriendInfo type as GetFriendsAsync but reads "last" and leaves Level at
        // its default, since the conversation entries are not read for a level.
        if (data is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("conversations", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var f in arr.EnumerateArray())
                list.Add(new FriendInfo { Id = GetInt(f, "id"), Name = GetStr(f, "name"),
                    IsOnline = GetBool(f, "is_online"), Launcher = GetBool(f, "launcher"), Unread = GetInt(f, "unread"),
                    Last = GetStr(f, "last") });
        return list;
    }

    /// <summary>Karakterin giydiği ekipman.</summary>
    public async Task<EquipmentData> GetEquipmentAsync(string? name = null, int targetId = 0, CancellationToken ct = default)
    {
        var data = new EquipmentData();
        // A positive targetId wins over name. For example, targetId 5 with name "x" gives
        // "/social/equipment?target_id=5". A blank name with targetId 0 requests the caller's own
        // equipment.
        var path = targetId > 0 ? "/social/equipment?target_id=" + targetId
                 : string.IsNullOrWhiteSpace(name) ? "/social/equipment"
                 : "/social/equipment?name=" + Uri.EscapeDataString(name);
        var d = await GetAsync(path, ct);
        if (d is { ValueKind: JsonValueKind.Object } o)
        {
            // Each item keeps its icon only when ParseIcon accepts it; otherwise Icon is null and
            // the rest of the item is still added.
            if (o.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var it in arr.EnumerateArray())
                    data.Items.Add(new EquipItem { Slot = GetInt(it, "slot"), ItemId = GetLong(it, "item_id"),
                        Name = GetStr(it, "name"), Plus = GetInt(it, "plus"), Quantity = GetInt(it, "quantity"),
                        Type = GetInt(it, "type"), Uif = GetStr(it, "uif"), Upgrades = GetStr(it, "upgrades"),
                        UpgradeCode = GetStr(it, "upgrade_code"), Icon = ParseIcon(it) });
            // When "character" is missing or not an object, Char keeps the default from
            // EquipmentData, so callers cannot tell a missing character from a failed request by
            // Items alone.
            if (o.TryGetProperty("character", out var ch) && ch.ValueKind == JsonValueKind.Object)
                data.Char = new CharInfo { Name = GetStr(ch, "name"), Level = GetInt(ch, "level"), Class = GetInt(ch, "class"),
                    Reborns = GetInt(ch, "reborns"), Honor = GetLong(ch, "honor_rank"), Gold = GetLong(ch, "gold") };
        }
        return data;
    }

    public Task<bool> AddFriendAsync(int id, CancellationToken ct = default) => PostOkAsync("/social/friends/add", new { id }, ct);
    public Task<bool> RemoveFriendAsync(int id, CancellationToken ct = default) => PostOkAsync("/social/friends/remove", new { id }, ct);
    /// <summary>Mesaj kutusundan konuşmayı siler — arkadaş kaldırmaz.</summary>
    public Task<bool> DeleteConversationAsync(int withId, CancellationToken ct = default) => PostOkAsync("/social/conversations/delete", new { with_id = withId }, ct);

    /// <summary>Ortak bakiye (B-Cash) — { bcash, cooldown } (cooldown: transfer bekleme sn).</summary>
    public async Task<(long Balance, int Cooldown)> GetCashAsync(CancellationToken ct = default)
    {
        var d = await GetAsync("/social/cash", ct);
        // A failed or disabled request yields balance 0 and cooldown 0, which matches a real empty
        // balance with no wait.
        return d is { ValueKind: JsonValueKind.Object } o ? (GetLong(o, "bcash"), GetInt(o, "cooldown")) : (0L, 0);
    }

    /// <summary>Varlık gönderme (B-Cash) — imzalı istek, data:{sent}.</summary>
    public async Task<(bool Ok, long Sent, string Code)> SendCashAsync(int toId, long amount, CancellationToken ct = default)
    {
        // A fresh 32-character hex nonce per call. Because PostSignedAsync reuses the serialized
        // JSON on its single retry, the same nonce is resent in that retry.
        var nonce = Guid.NewGuid().ToString("N");
        var (ok, data, code) = await PostSignedAsync("/social/cash/send", new { to_id = toId, amount, nonce }, ct);
        // Sent is read only when ok is true; on failure it is 0 and Code carries the server code
        // or one of the local codes from PostSignedAsync.
        return (ok, ok && data is { ValueKind: JsonValueKind.Object } d ? GetLong(d, "sent") : 0L, code);
    }

    public async Task<bool> GetMaintenanceAsync(string game, CancellationToken ct = default)
    {
        var d = await GetAsync("/maintenance?game=" + Uri.EscapeDataString(game), ct);
        // Any failure or disabled state reads as "not in maintenance", because only an explicit
        // true for "on" returns true.
        return d is { ValueKind: JsonValueKind.Object } o && GetBool(o, "on");
    }

    // ---- Yama notları (/patchnotes) ----
    // İngilizce arayüzde notlar lang=en ile istenir.
    private static string PatchLangQuery => Loc.English ? "&lang=en" : "";

    public async Task<List<PatchItemDto>> GetPatchListAsync(string game, CancellationToken ct = default)
    {
        var list = new List<PatchItemDto>();
        // PatchLangQuery already starts with '&', so it must follow an existing query parameter
        // such as game.
        var d = await GetAsync("/patchnotes?game=" + Uri.EscapeDataString(game) + PatchLangQuery, ct);
        if (d is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                list.Add(new PatchItemDto { Id = GetLong(e, "id"), Name = GetStr(e, "name") });
        return list;
    }

    /// <summary>
    /// Returns "" when the note is missing, the request fails or text is not a string.
    /// </summary>
    public async Task<string> GetPatchTextAsync(string game, long id, CancellationToken ct = default)
    {
        var d = await GetAsync($"/patchnotes?game={Uri.EscapeDataString(game)}&id={id}{PatchLangQuery}", ct);
        return d is { ValueKind: JsonValueKind.Object } o ? GetStr(o, "text") : "";
    }

    // ---- Canlı sohbet ----
    public Task<bool> SendMessageAsync(int toId, string body, CancellationToken ct = default)
        => PostOkAsync("/social/messages/send", new { to_id = toId, body }, ct);

    public async Task<List<ChatMessageDto>> PollAsync(int withId, long sinceId, CancellationToken ct = default)
    {
        var list = new List<ChatMessageDto>();
        // withId and sinceId are numbers, so they are interpolated without escaping; the caller
        // supplies the since_id cursor on each poll.
        var data = await GetAsync($"/social/messages?with_id={withId}&since_id={sinceId}", ct);
        if (data is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty("messages", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                list.Add(new ChatMessageDto { Id = GetLong(e, "id"), Mine = GetBool(e, "mine"), Name = GetStr(e, "name"), Body = GetStr(e, "body"), At = GetStr(e, "at") });
        return list;
    }

    // ---- Topluluk (Discord benzeri) ----
    public async Task<CommunityDto> GetCommunityAsync(long roomId = 0, CancellationToken ct = default)
    {
        var res = new CommunityDto();
        // A roomId of 0 or less omits the room parameter and lets the server choose the room.
        var data = await GetAsync(roomId > 0 ? $"/community?room={roomId}" : "/community", ct);
        if (data is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty("room", out var room) && room.ValueKind == JsonValueKind.Object)
        {
            // HasRoom is set only when a "room" object is present. On any failure the DTO keeps
            // its defaults with HasRoom false, and no channels are read.
            res.HasRoom = true;
            res.RoomId = GetLong(room, "id");
            res.RoomName = GetStr(room, "name");
            res.RoomIcon = GetStr(room, "icon");
            res.RoomBanner = GetStr(room, "banner");
            res.RoomDesc = GetStr(room, "description");
            res.CanManage = GetBool(obj, "can_manage");
            // Manage rights imply channel rights, so CanChannels is true whenever CanManage is,
            // even if can_channels is absent.
            res.CanChannels = res.CanManage || GetBool(obj, "can_channels");
            if (obj.TryGetProperty("channels", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                    res.Channels.Add(new CommunityChannelDto { Id = GetLong(e, "id"), Kind = GetStr(e, "kind"), Name = GetStr(e, "name"), VoiceKey = GetStr(e, "voice_key"), LastMsgId = GetLong(e, "last_msg_id") });
        }
        return res;
    }
    public async Task<List<CommunityMessageDto>> GetCommunityMessagesAsync(long channelId, long sinceId, CancellationToken ct = default)
    {
        var list = new List<CommunityMessageDto>();
        // Mirrors PollAsync but for channel messages, with since as the caller's cursor.
        var data = await GetAsync($"/community/messages?channel={channelId}&since={sinceId}", ct);
        if (data is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty("messages", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                list.Add(new CommunityMessageDto { Id = GetLong(e, "id"), Author = GetStr(e, "author"), Body = GetStr(e, "body"), At = GetStr(e, "at"), Mine = GetBool(e, "mine") });
        return list;
    }
    public Task<bool> SendCommunityMessageAsync(long channelId, string body, CancellationToken ct = default)
        => PostOkAsync("/community/messages/send", new { channel_id = channelId, body }, ct);
    public Task<bool> CreateCommunityChannelAsync(string kind, string name, long roomId = 0, CancellationToken ct = default)
        => PostOkAsync("/community/channels", new { kind, name, room_id = roomId }, ct);
    public Task<bool> DeleteCommunityChannelAsync(long channelId, CancellationToken ct = default)
        => PostOkAsync("/community/channels/delete", new { channel_id = channelId }, ct);
    public Task<bool> RenameCommunityChannelAsync(long channelId, string name, CancellationToken ct = default)
        => PostOkAsync("/community/channels/rename", new { channel_id = channelId, name }, ct);
    /// <summary>
    /// The sequence is materialised with ToArray so it serialises as a JSON array and is enumerated
    /// only once.
    /// </summary>
    public Task<bool> ReorderCommunityChannelsAsync(IEnumerable<long> ids, CancellationToken ct = default)
        => PostOkAsync("/community/channels/reorder", new { ids = ids.ToArray() }, ct);

    // ---- Sunucu üyeleri / roller ----
    public async Task<(List<CommunityMemberDto> Members, List<CommunityRoleDto> Roles, bool CanManage)> GetCommunityMembersAsync(long roomId = 0, CancellationToken ct = default)
    {
        var members = new List<CommunityMemberDto>();
        var roles = new List<CommunityRoleDto>();
        var canManage = false;
        // Members and roles come from a single response; canManage stays false when the request
        // fails or data is not an object.
        var data = await GetAsync(roomId > 0 ? $"/community/members?room={roomId}" : "/community/members", ct);
        if (data is { ValueKind: JsonValueKind.Object } obj)
        {
            canManage = GetBool(obj, "can_manage");
            if (obj.TryGetProperty("members", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                    members.Add(new CommunityMemberDto { CharId = (int)GetLong(e, "char_id"), UserId = GetStr(e, "user_id"), Name = GetStr(e, "name"), Role = (int)GetLong(e, "role"), RoleLabel = GetStr(e, "role_label"), IsLeader = GetBool(e, "is_leader"), Online = GetBool(e, "online"), CRoleId = GetLong(e, "crole_id"), CRoleName = GetStr(e, "crole_name"), CRoleColor = GetStr(e, "crole_color"), Nick = GetStr(e, "nick") });
            if (obj.TryGetProperty("roles", out var ra) && ra.ValueKind == JsonValueKind.Array)
                foreach (var e in ra.EnumerateArray())
                    roles.Add(new CommunityRoleDto { Id = GetLong(e, "id"), Name = GetStr(e, "name"), Color = GetStr(e, "color"), Perms = GetLong(e, "perms") });
        }
        return (members, roles, canManage);
    }
    public Task<bool> CreateCommunityRoleAsync(string name, string color, long roomId = 0, CancellationToken ct = default)
        => PostOkAsync("/community/roles", new { name, color, room_id = roomId }, ct);
    public Task<bool> DeleteCommunityRoleAsync(long roleId, long roomId = 0, CancellationToken ct = default)
        => PostOkAsync("/community/roles/delete", new { role_id = roleId, room_id = roomId }, ct);
    public Task<bool> AssignCommunityRoleAsync(string userId, long roleId, long roomId = 0, CancellationToken ct = default)
        => PostOkAsync("/community/roles/assign", new { user_id = userId, role_id = roleId, room_id = roomId }, ct);
    public Task<bool> UpdateCommunityRoleAsync(long roleId, string name, string color, long perms, long roomId = 0, CancellationToken ct = default)
        => PostOkAsync("/community/roles/update", new { role_id = roleId, name, color, perms, room_id = roomId }, ct);

    // ---- Sunucular (normal sunucular) ----
    public async Task<List<ServerBriefDto>> GetServersAsync(CancellationToken ct = default)
    {
        var list = new List<ServerBriefDto>();
        var data = await GetAsync("/community/servers", ct);
        if (data is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty("servers", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                list.Add(new ServerBriefDto { Id = GetLong(e, "id"), Name = GetStr(e, "name"), Kind = GetStr(e, "kind"), IsOwner = GetBool(e, "is_owner"), Icon = GetStr(e, "icon") });
        return list;
    }

    public async Task<(long Id, string Invite)> CreateServerAsync(string name, CancellationToken ct = default)
    {
        // Success is judged by the presence of "id". Otherwise (0, "") is returned, so callers
        // should treat Id 0 as failure.
        var data = await PostDataAsync("/community/servers/create", new { name }, ct);
        return data is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("id", out _)
            ? (GetLong(o, "id"), GetStr(o, "invite")) : (0L, "");
    }

    public async Task<(long Id, string Name)> JoinServerAsync(string code, CancellationToken ct = default)
    {
        var data = await PostDataAsync("/community/servers/join", new { code }, ct);
        // Same convention as CreateServerAsync: (0, "") when data has no "id".
        return data is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("id", out _)
            ? (GetLong(o, "id"), GetStr(o, "name")) : (0L, "");
    }

    public async Task<string> GetServerInviteAsync(long roomId, CancellationToken ct = default)
    {
        var data = await PostDataAsync("/community/servers/invite", new { room_id = roomId }, ct);
        // Returns "" both on failure and when the response has no invite.
        return data is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("invite", out _) ? GetStr(o, "invite") : "";
    }

    public Task<bool> LeaveServerAsync(long roomId, CancellationToken ct = default)
        => PostOkAsync("/community/servers/leave", new { room_id = roomId }, ct);

    // ---- Sesli kanallar (canlı sesli sohbet) ----
    public async Task<Dictionary<string, List<string>>> GetVoicePresenceAsync(IEnumerable<string> keys, CancellationToken ct = default)
    {
        var map = new Dictionary<string, List<string>>();
        // Sent as a POST with the keys in the body, although it only reads state.
        var data = await PostDataAsync("/community/voice/presence", new { keys = keys.ToArray() }, ct);
        if (data is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty("presence", out var pres) && pres.ValueKind == JsonValueKind.Object)
            foreach (var p in pres.EnumerateObject())
            {
                var list = new List<string>();
                if (p.Value.ValueKind == JsonValueKind.Array)
                    foreach (var u in p.Value.EnumerateArray()) list.Add(u.GetString() ?? "");
                // Each property of "presence" becomes one entry. Non-array values give an empty
                // list and null names become "". Keys the server omits are simply absent from the
                // map.
                map[p.Name] = list;
            }
        return map;
    }

    // ---- Arkadaşlık / sesli arama ----
    public Task<bool> SendCommunityFriendRequestAsync(string charName, CancellationToken ct = default)
        => PostOkAsync("/community/friends/request", new { char_name = charName }, ct);

    public async Task<List<CommunityFriendDto>> GetCommunityFriendsAsync(CancellationToken ct = default)
    {
        var list = new List<CommunityFriendDto>();
        var data = await GetAsync("/community/friends", ct);
        // All three flags are read independently, so an entry can report both Incoming and
        // Accepted as the server sends them.
        if (data is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty("friends", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                list.Add(new CommunityFriendDto { UserId = GetStr(e, "user_id"), Name = GetStr(e, "name"), Incoming = GetBool(e, "incoming"), Outgoing = GetBool(e, "outgoing"), Accepted = GetBool(e, "accepted") });
        return list;
    }

    public Task<bool> RespondCommunityFriendAsync(string user, bool accept, CancellationToken ct = default)
        => PostOkAsync("/community/friends/respond", new { user, accept }, ct);

    public Task<bool> RemoveCommunityFriendAsync(string user, CancellationToken ct = default)
        => PostOkAsync("/community/friends/remove", new { user }, ct);

    public async Task<(long CallId, string VoiceKey)> CallFriendAsync(string user, CancellationToken ct = default)
    {
        var data = await PostDataAsync("/community/call", new { user }, ct);
        // Any object response is taken as success. Missing fields give CallId 0 and VoiceKey "",
        // the same values as a failed request.
        return data is { ValueKind: JsonValueKind.Object } o
            ? (GetLong(o, "call_id"), GetStr(o, "voice_key")) : (0L, "");
    }

    public async Task<IncomingCallDto?> GetIncomingCallAsync(CancellationToken ct = default)
    {
        var data = await GetAsync("/community/call/incoming", ct);
        // Null means either no pending call or a failed request; the two are not distinguished.
        return data is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("call", out var c) && c.ValueKind == JsonValueKind.Object
            ? new IncomingCallDto { Id = GetLong(c, "id"), Caller = GetStr(c, "caller"), CallerName = GetStr(c, "caller_name"), VoiceKey = GetStr(c, "voice_key") }
            : null;
    }

    public async Task<string> GetCallStatusAsync(long id, CancellationToken ct = default)
    {
        var data = await GetAsync($"/community/call/status?id={id}", ct);
        // "" on failure or when status is absent; other values are passed through unchanged.
        return data is { ValueKind: JsonValueKind.Object } o ? GetStr(o, "status") : "";
    }

    public async Task<string> RespondCallAsync(long id, bool accept, CancellationToken ct = default)
    {
        var data = await PostDataAsync("/community/call/respond", new { id, accept }, ct);
        // A voice key is returned only when the server reports accepted true. Declining, rejection
        // and failure all give "".
        return data is { ValueKind: JsonValueKind.Object } o && GetBool(o, "accepted") ? GetStr(o, "voice_key") : "";
    }

    public Task<bool> EndCallAsync(long id, CancellationToken ct = default) => PostOkAsync("/community/call/end", new { id }, ct);

    /// <summary>Sunucuya özel takma ad — boş = temizle.</summary>
    public Task<bool> SetNickAsync(string targetUser, string nick, CancellationToken ct = default)
        => PostOkAsync("/community/nick", new { target_user = targetUser, nick = nick ?? "" }, ct);

    /// <summary>Sunucuya üye davet et.</summary>
    public Task<bool> SendServerInviteAsync(long roomId, string toUser, int toChar, CancellationToken ct = default)
        => PostOkAsync("/community/invite/send", new { room_id = roomId, to_user = toUser, to_char = toChar }, ct);

    /// <summary>Gelen bir sunucu daveti (yoksa null).</summary>
    public async Task<ServerInviteDto?> GetIncomingInviteAsync(CancellationToken ct = default)
    {
        var data = await GetAsync("/community/invite/incoming", ct);
        // Returns null both when no invite is waiting and when the request fails.
        return data is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("invite", out var i) && i.ValueKind == JsonValueKind.Object
            ? new ServerInviteDto { Id = GetLong(i, "id"), RoomId = GetLong(i, "room_id"), RoomName = GetStr(i, "room_name"), FromName = GetStr(i, "from_name") }
            : null;
    }

    public async Task<long> RespondInviteAsync(long id, bool accept, CancellationToken ct = default)
    {
        var d = await PostDataAsync("/community/invite/respond", new { id, accept }, ct);
        // Returns the joined room id, or 0 on failure, on decline if the server sends none, or
        // when room_id is missing.
        return d is { ValueKind: JsonValueKind.Object } o ? GetLong(o, "room_id") : 0L;
    }

    /// <summary>Sunucuyu tamamen sil.</summary>
    public Task<bool> DeleteServerAsync(long roomId, CancellationToken ct = default)
        => PostOkAsync("/community/servers/delete", new { room_id = roomId }, ct);

    /// <summary>Sunucu profilini güncelle — ad, ikon, banner, açıklama.</summary>
    public Task<bool> UpdateServerProfileAsync(long roomId, string name, string icon, string banner, string description, CancellationToken ct = default)
        => PostOkAsync("/community/servers/profile", new { room_id = roomId, name = name ?? "", icon = icon ?? "", banner = banner ?? "", description = description ?? "" }, ct);

    /// <summary>Verilen karakterler için profil listesi.</summary>
    public async Task<List<ProfileDto>> GetProfilesAsync(IEnumerable<int> charIds, CancellationToken ct = default)
    {
        var list = new List<ProfileDto>();
        // Non-positive ids are removed and duplicates collapsed. For example, [3, 0, 3, 7] gives
        // "3,7".
        var ids = string.Join(",", charIds.Where(i => i > 0).Distinct());
        // When no ids remain, no request is made and the empty list is returned.
        if (ids.Length == 0) return list;
        var data = await GetAsync("/community/profile?ids=" + ids, ct);
        if (data is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("profiles", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                list.Add(new ProfileDto { CharId = (int)GetLong(e, "char_id"), Avatar = GetStr(e, "avatar"), StatusText = GetStr(e, "status_text"), Presence = GetStr(e, "presence") });
        return list;
    }

    public Task<bool> UpdateProfileAsync(string avatar, string statusText, string presence, CancellationToken ct = default)
        => PostOkAsync("/community/profile/update", new { char_id = ActiveCharId, avatar = avatar ?? "", status_text = statusText ?? "", presence = presence ?? "online" }, ct);

    private async Task<JsonElement?> GetAsync(string path, CancellationToken ct)
    {
        // When disabled, returns before building the request, so the token provider is not called
        // and nothing is sent.
        if (!Enabled()) return null;
        // The catch takes every exception, including cancellation, so a cancelled token also ends
        // up as a null result.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, BuildUrl(path));
            AddAuth(req);
            using var resp = await _http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // The body is read and handed to SessionNotice before the unauthorized callback
                // fires.
                SessionNotice.Inspect(resp, await resp.Content.ReadAsStringAsync(ct));
                // 401 responses on /community paths do not raise OnUnauthorized; they only return
                // null.
                if (!path.StartsWith("/community")) OnUnauthorized?.Invoke();
                return null;
            }
            // Non-401 error statuses are not checked here; the body alone decides, and anything
            // without success true and a data field becomes null.
            return ParseData(await resp.Content.ReadAsStringAsync(ct));
        }
        catch { return null; }
    }

    /// <summary>
    /// Same request flow as GetAsync, but with a JSON body. The result depends only on a top-level
    /// success literal true, and any "data" is ignored.
    /// </summary>
    private async Task<bool> PostOkAsync(string path, object body, CancellationToken ct)
    {
        if (!Enabled()) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BuildUrl(path));
            AddAuth(req);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                SessionNotice.Inspect(resp, await resp.Content.ReadAsStringAsync(ct));
                if (!path.StartsWith("/community")) OnUnauthorized?.Invoke();
                return false;
            }
            // The JsonDocument is disposed at the end of the method, which is fine because only a
            // bool leaves it.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            return doc.RootElement.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }

    /// <summary>
    /// Same as PostOkAsync except it returns the cloned "data" element through ParseData, so
    /// callers can read fields from the response.
    /// </summary>
    private async Task<JsonElement?> PostDataAsync(string path, object body, CancellationToken ct)
    {
        if (!Enabled()) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BuildUrl(path));
            AddAuth(req);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                SessionNotice.Inspect(resp, await resp.Content.ReadAsStringAsync(ct));
                if (!path.StartsWith("/community")) OnUnauthorized?.Invoke();
                return null;
            }
            return ParseData(await resp.Content.ReadAsStringAsync(ct));
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns a code string alongside ok and data. Local codes are "disabled", "unauthorized" and
    /// "network_error"; otherwise it is the server's "code" field or null.
    /// </summary>
    private async Task<(bool Ok, JsonElement? Data, string? Code)> PostSignedAsync(string path, object body, CancellationToken ct)
    {
        if (!Enabled()) return (false, null, "disabled");
        try
        {
            var json = JsonSerializer.Serialize(body);
            var (status, text, date) = await SendSignedOnceAsync(path, json, ct);
            var (ok, data, code) = ParseResult(text);
            // Retries exactly once, and only for a stale_request code with a Date header present.
            // The offset is server time minus local time; for example, a server 30 seconds ahead
            // gives +30s, and the next X-Ts is shifted by that. ClockOffset is static on
            // ApiAuthService, so the correction also applies to later signed requests.
            if (!ok && string.Equals(code, "stale_request", StringComparison.OrdinalIgnoreCase) && date.HasValue)
            {
                // Sunucu saatine göre kayma düzeltilip istek bir kez yeniden imzalanır.
                ApiAuthService.ClockOffset = date.Value - DateTimeOffset.UtcNow;
                (status, text, _) = await SendSignedOnceAsync(path, json, ct);
                (ok, data, code) = ParseResult(text);
            }
            // Checks the status of the last attempt. A 401 whose code is not a session code falls
            // through and returns the server's ok, data and code.
            if (status == System.Net.HttpStatusCode.Unauthorized && IsSessionError(code))
            {
                if (!path.StartsWith("/community")) OnUnauthorized?.Invoke();
                return (false, null, "unauthorized");
            }
            return (ok, data, code);
        }
        catch { return (false, null, "network_error"); }
    }

    /// <summary>
    /// Has no catch of its own; network and cancellation exceptions propagate to PostSignedAsync
    /// and become "network_error" there.
    /// </summary>
    private async Task<(System.Net.HttpStatusCode Status, string Text, DateTimeOffset? Date)> SendSignedOnceAsync(string path, string json, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, BuildUrl(path));
        AddAuth(req);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (!string.IsNullOrEmpty(_secret))
        {
            // Unix seconds from local UTC plus ApiAuthService.ClockOffset, so a corrected offset
            // changes the timestamp that is signed and sent.
            var ts = (DateTimeOffset.UtcNow + ApiAuthService.ClockOffset).ToUnixTimeSeconds().ToString();
            req.Headers.Add("X-Ts", ts);
            // The signed path is "/api" plus the relative path, without the base URL or the
            // char_id that BuildUrl may append. The serialized body that is signed is the exact
            // string sent as content.
            req.Headers.Add("X-Sig", Sign("POST", "/api" + path, ts, json));
        }
        using var resp = await _http.SendAsync(req, ct);
        var status = resp.StatusCode;
        var text = await resp.Content.ReadAsStringAsync(ct);
        // Only reports to SessionNotice; deciding whether to raise OnUnauthorized is left to
        // PostSignedAsync after it inspects the code.
        if (status == System.Net.HttpStatusCode.Unauthorized) SessionNotice.Inspect(resp, text);
        // The response Date header is returned for the stale_request clock correction in
        // PostSignedAsync.
        return (status, text, resp.Headers.Date);
    }

    private static (bool Ok, JsonElement? Data, string? Code) ParseResult(string text)
    {
        try
        {
            // A non-JSON body makes Parse throw, giving (false, null, null). Combined with
            // IsSessionError treating a null code as a session error, an unparseable 401 body
            // reads as unauthorized.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
            var code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            // Clone is needed because the element would otherwise point into the disposed
            // JsonDocument. Data is returned even when success is false.
            JsonElement? data = root.TryGetProperty("data", out var d) ? d.Clone() : null;
            return (ok, data, code);
        }
        catch { return (false, null, null); }
    }

    /// <summary>
    /// A null code also counts, so a 401 without any recognisable code is treated as a lost
    /// session.
    /// </summary>
    private static bool IsSessionError(string? code)
        => code is null or "no_token" or "invalid_token" or "user_gone" or "unauthorized";

    private string Sign(string method, string apiPath, string ts, string body)
    {
        // The payload is method, path, timestamp and body joined by newlines in that order; any
        // change in order or separator produces a different signature.
        var payload = method + "\n" + apiPath + "\n" + ts + "\n" + body;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_secret));
        // HMAC-SHA256 keyed with the UTF-8 bytes of the secret, output as lowercase hex (64
        // characters).
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    private void AddAuth(HttpRequestMessage req)
    {
        // With an empty token no Authorization header is added, but the request is still sent.
        var token = _tokenProvider();
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    private static JsonElement? ParseData(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Requires both success true and a "data" property; an error response, or success
            // without data, yields null.
            if (root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True && root.TryGetProperty("data", out var d))
                return d.Clone();
        }
        catch { }
        return null;
    }

    private static CharBrief? ParseChar(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var id = GetInt(e, "id");
        // Entries without a positive integer id are rejected, which filters out malformed or
        // placeholder rows.
        if (id <= 0) return null;
        return new CharBrief { Id = id, Name = GetStr(e, "name"), Level = GetInt(e, "level"), IsOnline = GetBool(e, "is_online") };
    }

    private static EquipIconRef? ParseIcon(JsonElement it)
    {
        if (!it.TryGetProperty("icon", out var icon) || icon.ValueKind != JsonValueKind.Object) return null;
        var dxt = GetStr(icon, "dxt");
        // dxt must be 1 to 160 characters; anything else drops the whole icon.
        if (dxt.Length == 0 || dxt.Length > 160) return null;
        // uv must be an array of exactly four entries, so v is filled in full and the index cannot
        // pass 3.
        if (!icon.TryGetProperty("uv", out var uv) || uv.ValueKind != JsonValueKind.Array || uv.GetArrayLength() != 4) return null;
        var v = new float[4];
        var i = 0;
        foreach (var n in uv.EnumerateArray())
        {
            // One non-numeric entry rejects the icon; values are narrowed from double to float.
            if (n.ValueKind != JsonValueKind.Number || !n.TryGetDouble(out var x)) return null;
            v[i++] = (float)x;
        }
        return new EquipIconRef(dxt, v[0], v[1], v[2], v[3]);
    }

    private static string GetStr(JsonElement o, string n)
        => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static int GetInt(JsonElement o, string n)
        => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var r) ? r : 0;

    private static long GetLong(JsonElement o, string n)
        => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var r) ? r : 0L;

    private static bool GetBool(JsonElement o, string n)
        => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    private string BuildUrl(string path)
    {
        string url;
        // Without a '?' in the base, the path, including any query it carries, is appended
        // unchanged.
        if (!_baseUrl.Contains('?'))
            url = _baseUrl + path;
        else
        {
            // Taban adres zaten sorgu içeriyorsa yolun '?'si '&' olur.
            var q = path.IndexOf('?');
            // For example, a base ending in "?k=1" with path "/social/search?q=x" gives base +
            // "/social/search&q=x". A path without '?' is appended as is.
            url = q < 0 ? _baseUrl + path : _baseUrl + path[..q] + "&" + path[(q + 1)..];
        }
        // Adds char_id with '?' or '&' depending on whether the URL already has a query. For
        // example, ActiveCharId 42 on "/social/me" gives "/social/me?char_id=42"; 0 or less adds
        // nothing.
        if (ActiveCharId > 0)
            url += (url.Contains('?') ? "&" : "?") + "char_id=" + ActiveCharId;
        return url;
    }
}
