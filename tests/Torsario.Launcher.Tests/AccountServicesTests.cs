using Torsario.Launcher.Models;
using Torsario.Launcher.Services;
using Torsario.Launcher.ViewModels;

namespace Torsario.Launcher.Tests;

[Collection("api")]
public class AccountServicesTests
{
    private readonly StubApi _api;
    public AccountServicesTests(StubApi api) => _api = api;

    [Fact]
    public async Task ReferralShowsOwnCodeAndAttachesAnotherOnce()
    {
        var a = await _api.SignedInAsync();
        var b = await _api.SignedInAsync();
        var ra = new ReferralService(a);
        var rb = new ReferralService(b);

        var mine = await ra.GetAsync();
        ReferralCode.Normalize(mine!.Code, out var valid);
        Assert.True(valid);
        // An account attaching its own code is refused with the "own_referral" code.
        Assert.Equal((ReferralAttachKind.Refused, "own_referral"), Kind(await ra.AttachAsync(mine.Code)));

        var signedOut = new ApiAuthService(_api.Http, new AuthRealm { ApiBaseUrl = _api.ApiBaseUrl, ApiHmacSecret = StubApi.Secret }, null);
        signedOut.RestoreSession("ended-token", "ended-token");
        // A session restored with a token no sign-in issued must come back as Retry, not Refused.
        Assert.Equal(ReferralAttachKind.Retry, (await new ReferralService(signedOut).AttachAsync(mine.Code)).Kind);

        Assert.Equal(ReferralAttachKind.Attached, (await rb.AttachAsync(mine.Code)).Kind);
        // A second attach by the same account is refused as "referral_set". The refusals above do
        // not count, so the owner's count is exactly 1.
        Assert.Equal((ReferralAttachKind.Refused, "referral_set"), Kind(await rb.AttachAsync(mine.Code)));
        Assert.True((await rb.GetAsync())!.HasReferrer);
        Assert.Equal(1, (await ra.GetAsync())!.Count);
    }

    [Fact]
    public async Task PendingCodeFromRegistrationIsAttachedAtFirstSignInThenForgotten()
    {
        var owner = await new ReferralService(await _api.SignedInAsync()).GetAsync();
        var user = "u" + Guid.NewGuid().ToString("N")[..10];
        var pending = new PendingReferralStore(Path.Combine(TestEnv.TempDir(), "referral-pending.json"));
        pending.Set(user, owner!.Code);                 // LoginViewModel keeps it at registration
        var told = new List<string>();

        var offline = new ApiAuthService(_api.Http, new AuthRealm { ApiBaseUrl = _api.ApiBaseUrl }, null);
        offline.RestoreSession("ended-token", "ended-token");
        // This first start fails, so it must leave the pending code in place and add nothing to
        // told.
        await new ReferralViewModel(new ReferralService(offline), user, () => true, pending, (_, t) => told.Add(t)).StartAsync();
        Assert.Equal(owner.Code, pending.Get(user));    // a retry keeps the code for the next sign-in

        var vm = new ReferralViewModel(new ReferralService(await _api.SignedInAsync(user)), user, () => true, pending, (_, t) => told.Add(t));
        await vm.StartAsync();
        Assert.Null(pending.Get(user));
        // Exactly one notice exists, so only the successful start reported, and it names the
        // attached code.
        Assert.Contains(owner.Code, Assert.Single(told));
        Assert.True(vm.HasCode);
    }

    private static (ReferralAttachKind, string?) Kind(ReferralAttachResult r) => (r.Kind, r.Code);

    [Fact]
    public async Task SupportTicketRoundTripCountsUnreadRepliesUntilRead()
    {
        var user = "u" + Guid.NewGuid().ToString("N")[..10];
        var auth = await _api.SignedInAsync(user);
        var vm = new SupportViewModel(new SupportService(auth), () => true);

        vm.InputText = "Oyun açılmıyor.";
        await vm.SendAsync();
        Assert.Equal("", vm.InputText);
        Assert.Equal("Oyun açılmıyor.", Assert.Single(vm.Messages).Text);

        // This is a team reply written straight into the thread. The poll below must count it as
        // one unread.
        TorsarioApi.Support.Reply(_api.State, _api.State.FindByName(user)!.Id, "support", "Bakıyoruz.");
        Assert.Equal(1, await vm.PollUnreadAsync());
        Assert.True(vm.HasUnread);

        // Open loads in the background, so the test waits for MessagesChanged. The timeout turns a
        // missing event into a failure instead of a hang.
        var loaded = new TaskCompletionSource();
        vm.MessagesChanged += () => loaded.TrySetResult();
        vm.Open(feedback: false);
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, vm.UnreadCount);
        // Messages keep the order they were added: the user's own text first, then the reply.
        Assert.True(vm.Messages[1].FromStaff);
        Assert.Equal(0, await vm.PollUnreadAsync());
        // Support and feedback are separate threads, so the feedback thread stays empty.
        Assert.Empty((await new SupportService(auth).GetThreadAsync("feedback")).Thread!.Messages);

        // A session resumed with only the Hero 2008 token (the one these calls carry) still reaches the thread.
        var resumed = _api.NewAuth();
        resumed.RestoreSession(null, auth.Hero2008Token);
        var again = new SupportViewModel(new SupportService(resumed), () => true);
        await again.LoadAsync();
        Assert.Equal(2, again.Messages.Count);
    }

    [Fact]
    public async Task DiscordLinksThroughTheOpenedUrlAndUnlinks()
    {
        var user = "u" + Guid.NewGuid().ToString("N")[..10];
        var auth = await _api.SignedInAsync(user);
        var discord = new DiscordLinkService(auth);
        Assert.Equal(new DiscordLinkState(true, false, ""), await discord.GetStatusAsync());

        var url = await discord.GetLinkUrlAsync();
        (await _api.Http.GetAsync(url)).EnsureSuccessStatusCode();
        Assert.Equal(new DiscordLinkState(true, true, user), await discord.GetStatusAsync());

        await discord.UnlinkAsync();
        Assert.False((await discord.GetStatusAsync()).Linked);
    }

    [Fact]
    public async Task LauncherUpdateOnlyWhenNewerAndDownloadIsVerified()
    {
        var updater = new LauncherUpdateService(_api.Http, _api.ApiBaseUrl);
        // LauncherRelease.Version is static. The serial "api" collection keeps other tests from
        // seeing this value mid-run.
        TorsarioApi.LauncherRelease.Version = "1.0.0";
        // A release at or below the running version gives null.
        Assert.Null(await updater.CheckAsync(default));

        TorsarioApi.LauncherRelease.Version = "9.1.0";
        var info = await updater.CheckAsync(default);
        Assert.Equal("9.1.0", info!.Version);

        var dir = TestEnv.TempDir();
        var seen = new List<double>();
        await updater.DownloadAsync(info, Path.Combine(dir, "new.exe"), new Collect(seen), default);
        Assert.Equal(TorsarioApi.LauncherRelease.Bytes(), File.ReadAllBytes(Path.Combine(dir, "new.exe")));
        // The final progress report is 100.
        Assert.Equal(100, seen.Last());

        // A wrong hash must throw InvalidDataException and leave no file at the target path.
        var tampered = new LauncherUpdateInfo { Version = info.Version, Url = info.Url, Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(tampered, Path.Combine(dir, "bad.exe"), null, default));
        Assert.False(File.Exists(Path.Combine(dir, "bad.exe")));
    }

    private sealed class Collect(List<double> seen) : IProgress<double>
    {
        public void Report(double value) => seen.Add(value);
    }
}
