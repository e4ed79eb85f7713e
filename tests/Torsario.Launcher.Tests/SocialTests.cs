using Torsario.Launcher.Models;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.Tests;

[Collection("api")]
public sealed class SocialTests(StubApi api)
{
    /// <summary>A new account signed in on the stand-in, and SocialService built as App builds it, on its first character.</summary>
    private async Task<(ApiAuthService Auth, SocialService Social)> SignIn()
    {
        var auth = await api.SignedInAsync();
        var social = new SocialService(api.Http, api.ApiBaseUrl, () => auth.SessionToken, StubApi.Secret)
        {
            Enabled = () => !string.IsNullOrEmpty(auth.SessionToken),
        };
        var me = (await social.GetCharactersAsync())[0];
        (social.ActiveCharId, social.ActiveCharName) = (me.Id, me.Name);
        return (auth, social);
    }

    [Fact]
    public async Task Friends_chat_and_cash_transfer()
    {
        var (_, a) = await SignIn();
        var (_, b) = await SignIn();

        Assert.False(await a.AddFriendAsync(a.ActiveCharId));
        Assert.True(await a.AddFriendAsync(b.ActiveCharId));
        var friend = Assert.Single(await a.GetFriendsAsync());
        Assert.Equal((b.ActiveCharId, true), (friend.Id, friend.Launcher));

        Assert.True(await a.SendMessageAsync(b.ActiveCharId, "selam"));
        var conv = Assert.Single(await b.GetConversationsAsync());
        Assert.Equal((a.ActiveCharId, 1, "selam"), (conv.Id, conv.Unread, conv.Last));
        var msg = Assert.Single(await b.PollAsync(a.ActiveCharId, 0));
        Assert.Equal((false, a.ActiveCharName), (msg.Mine, msg.Name));
        Assert.Equal(0, (await b.GetConversationsAsync())[0].Unread);
        Assert.Empty(await b.PollAsync(a.ActiveCharId, msg.Id));
        Assert.True(await b.DeleteConversationAsync(a.ActiveCharId));
        Assert.Empty(await b.GetConversationsAsync());
        Assert.True(await a.RemoveFriendAsync(b.ActiveCharId));
        Assert.Empty(await a.GetFriendsAsync());

        // Saat iki saat geride: ilk imza stale_request alır, sunucu saatiyle bir kez yeniden imzalanır.
        var (start, _) = await a.GetCashAsync();
        ApiAuthService.ClockOffset = TimeSpan.FromHours(-2);
        Assert.Equal((true, 110L), (await a.SendCashAsync(b.ActiveCharId, 110)) is var r ? (r.Ok, r.Sent) : default);
        Assert.InRange(ApiAuthService.ClockOffset.TotalMinutes, -1, 1);
        Assert.Equal(start - 110, (await a.GetCashAsync()).Balance);
        Assert.Equal(start + 105, (await b.GetCashAsync()).Balance); // %5 komisyon (5,5) aşağı yuvarlanır

        Assert.Equal("insufficient_cash", (await a.SendCashAsync(b.ActiveCharId, start)).Code);
        var myOther = (await a.GetCharactersAsync())[1];
        Assert.Equal("cash_self", (await a.SendCashAsync(myOther.Id, 1)).Code);
    }

    [Fact]
    public async Task Equipment_patch_notes_and_maintenance()
    {
        var (_, a) = await SignIn();
        var (_, b) = await SignIn();

        var mine = await a.GetEquipmentAsync();
        Assert.Equal(a.ActiveCharName, mine.Char!.Name);
        Assert.Contains(mine.Items, i => i.Upgrades == "{38,39,40}" && i.UpgradeCode.Length > 0 && i.Icon != null);
        Assert.Equal(b.ActiveCharName, (await a.GetEquipmentAsync(targetId: b.ActiveCharId)).Char!.Name);
        Assert.Null((await a.GetEquipmentAsync("yok-boyle-biri")).Char);

        var game = "g" + Guid.NewGuid().ToString("N")[..6];
        var notes = Directory.CreateDirectory(Path.Combine(api.GamesDir, game, "patchnotes")).FullName;
        File.WriteAllText(Path.Combine(notes, "1.txt"), "Yama 1\nİlk yama.");
        File.WriteAllText(Path.Combine(notes, "2.txt"), "Yama 2\nYeni harita.");
        Assert.Equal(new[] { "Yama 2", "Yama 1" }, (await a.GetPatchListAsync(game)).Select(p => p.Name));
        Assert.Equal("Yeni harita.", await a.GetPatchTextAsync(game, 2));

        Assert.False(await a.GetMaintenanceAsync(game));
        TorsarioApi.Accounts.Maintenance[game] = "Bakım";
        Assert.True(await a.GetMaintenanceAsync(game));
    }

    [Fact]
    public async Task Community_server_channels_roles_invite_and_call()
    {
        var (_, a) = await SignIn();
        var (_, b) = await SignIn();

        var (room, invite) = await a.CreateServerAsync("Lonca");
        Assert.True(await a.CreateCommunityChannelAsync("text", "sohbet", room));
        var chan = (await a.GetCommunityAsync(room)).Channels.Single(c => c.Name == "sohbet");
        Assert.True(await a.SendCommunityMessageAsync(chan.Id, "hoş geldin"));

        Assert.Equal(0, (await b.JoinServerAsync("yanlis")).Id);
        Assert.Equal(room, (await b.JoinServerAsync(invite)).Id);
        var read = Assert.Single(await b.GetCommunityMessagesAsync(chan.Id, 0));
        Assert.Equal((a.ActiveCharName, "hoş geldin", false), (read.Author, read.Body, read.Mine));

        // Rolsüz üye kanal açamaz; kanal yetkili rol atanınca açabilir.
        Assert.False(await b.CreateCommunityChannelAsync("voice", "ses", room));
        Assert.True(await a.CreateCommunityRoleAsync("Mod", "#5865F2", room));
        var (members, roles, canManage) = await a.GetCommunityMembersAsync(room);
        Assert.True(canManage);
        var bUser = members.Single(m => m.CharId == b.ActiveCharId).UserId;
        Assert.True(await a.UpdateCommunityRoleAsync(roles[0].Id, "Mod", "#5865F2", 1, room));
        Assert.True(await a.AssignCommunityRoleAsync(bUser, roles[0].Id, room));
        Assert.True(await b.CreateCommunityChannelAsync("voice", "ses", room));
        Assert.Equal("Mod", (await b.GetCommunityMembersAsync(room)).Members.Single(m => m.UserId == bUser).CRoleName);

        // Arama yalnızca topluluk arkadaşına.
        Assert.Equal(0, (await a.CallFriendAsync(bUser)).CallId);
        Assert.True(await a.SendCommunityFriendRequestAsync(b.ActiveCharName));
        var req = Assert.Single(await b.GetCommunityFriendsAsync());
        Assert.True(req.Incoming);
        Assert.True(await b.RespondCommunityFriendAsync(req.UserId, true));
        var (call, key) = await a.CallFriendAsync(bUser);
        Assert.Equal(call, (await b.GetIncomingCallAsync())!.Id);
        Assert.Equal("ringing", await a.GetCallStatusAsync(call));
        Assert.Equal(key, await b.RespondCallAsync(call, true));
        Assert.Equal("accepted", await a.GetCallStatusAsync(call));
        Assert.True(await b.EndCallAsync(call));
        Assert.Equal("ended", await a.GetCallStatusAsync(call));
    }
}
