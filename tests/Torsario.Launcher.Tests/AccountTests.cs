using Torsario.Launcher.Models;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.Tests;

[Collection("api")]
public class AccountTests
{
    private readonly StubApi _api;
    public AccountTests(StubApi api) => _api = api;

    [Fact]
    public async Task RegisterVerifyAndSignIn()
    {
        var auth = _api.NewAuth();
        var reg = await auth.RegisterAsync("alice1", "alice1@mail.test", "Secret1", "Ada", "Lovelace");
        Assert.True(reg.RequiresVerification, reg.Error);
        // The same name in other letter case is refused even with a different e-mail.
        Assert.False((await auth.RegisterAsync("ALICE1", "x@mail.test", "Secret1", "Ada", "Lovelace")).Success);

        var unverified = await auth.LoginAsync("alice1", "Secret1");
        Assert.True(unverified.RequiresVerification);
        // An unverified sign-in must not leave a session token behind.
        Assert.Null(auth.SessionToken);

        var first = _api.LastLink("alice1");
        Assert.Equal("Doğrulama e-postası tekrar gönderildi.", await auth.ResendVerificationAsync("alice1", "alice1@mail.test"));
        var resent = _api.LastLink("alice1");
        // Every resend issues a new link.
        Assert.NotEqual(first, resent);
        await auth.ResendVerificationAsync("alice1", "");   // giriş ekranından: e-posta alanı boş
        Assert.NotEqual(resent, _api.LastLink("alice1"));
        // The earlier "resent" link is opened after a newer one exists. The sign-in below only
        // succeeds if an older link still verifies.
        await _api.Http.GetStringAsync(resent);

        Assert.Equal("Kullanıcı adı veya şifre hatalı.", (await auth.LoginAsync("alice1", "wrong")).Error);

        // A clock two hours off: the stale_request answer re-signs once with the server's time.
        ApiAuthService.ClockOffset = TimeSpan.FromHours(2);
        var ok = await auth.LoginAsync("alice1", "Secret1");
        Assert.True(ok.Success);
        // ClockOffset is static, so the corrected value carries over to later tests in the run.
        Assert.True(ApiAuthService.ClockOffset.Duration() < TimeSpan.FromMinutes(1));
        Assert.Equal("alice1@mail.test", ok.Account.Email);
        Assert.Equal(0, ok.Account.Hero2008UserType);
        Assert.NotNull(auth.SessionToken);
        Assert.NotNull(auth.Hero2008Token);
    }

    [Fact]
    public async Task PasswordResetLinkSetsNewPassword()
    {
        var auth = await _api.SignedInAsync("bob22");
        Assert.StartsWith("E-postana şifre sıfırlama", await auth.RequestPasswordResetAsync("bob22@mail.test"));
        // The password reset link takes the new password as a query parameter.
        await _api.Http.GetStringAsync(_api.LastLink("bob22") + "&password=NewPass9");
        Assert.False((await auth.LoginAsync("bob22", "Secret1")).Success);
        Assert.True((await auth.LoginAsync("bob22", "NewPass9")).Success);
    }

    [Fact]
    public async Task RestoredSessionTicketDownloadsAndHeartbeat()
    {
        var first = await _api.SignedInAsync("carol3");
        var auth = _api.NewAuth();
        auth.RestoreSession(first.SessionToken, first.Hero2008Token);

        var t = await auth.GetPlayTicketAsync("tr");
        Assert.Null(t.RefusedCode);
        Assert.True(t.Required && t.Ticket != null);
        // A hash that does not match gives null instead of a path.
        Assert.Null(await auth.DownloadPlayDllAsync(t.DllUrl!, new string('0', 64)));
        var dll = await auth.DownloadPlayDllAsync(t.DllUrl!, t.DllSha256!);
        Assert.True(File.Exists(dll));
        // The loader is checked against its own hash. Passing the DLL's hash must fail.
        Assert.False(await auth.DownloadWebView2LoaderAsync(t.WV2LoaderUrl!, t.DllSha256!, dll!));
        Assert.True(await auth.DownloadWebView2LoaderAsync(t.WV2LoaderUrl!, t.WV2LoaderSha256!, dll!));
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dll)!, "WebView2Loader.dll")));

        var beat = await auth.PostHeartbeatAsync("hero2008", 42, "running", 1, auth.Hero2008Token!);
        // A clean heartbeat returns the server's interval and no kick.
        Assert.Equal((TorsarioApi.Accounts.HeartbeatInterval, (string?)null), (beat.Interval, beat.Kick));
        var hit = new ArcGuardScanner.Hit("cheat.exe", "Cheat");
        // A scanner hit gives the "detected" kick.
        Assert.Equal("detected", (await auth.PostHeartbeatAsync("hero2008", 42, "running", 2, auth.Hero2008Token!, new[] { hit })).Kick);
        // After a detection, even a "stopped" heartbeat still answers "detected".
        Assert.Equal("detected", (await auth.PostHeartbeatAsync("hero2008", 42, "stopped", 3, auth.Hero2008Token!, reason: "game_exit")).Kick);

        // Maintenance: the reader sees it and the ticket is refused.
        var reader = new Hero2008MaintenanceReader(_api.Http, _api.Hero2008ApiBaseUrl);
        // Maintenance is a static dictionary. The finally block removes the entry so later tests
        // and the check below see no maintenance.
        TorsarioApi.Accounts.Maintenance["hero2008"] = "Bakım 10 dakika sürecek.";
        try
        {
            Assert.True(await reader.IsOnAsync());
            Assert.Equal("Bakım 10 dakika sürecek.", Hero2008MaintenanceReader.DisplayMessage(reader.Last));
            Assert.Equal("maintenance", (await auth.GetPlayTicketAsync()).RefusedCode);
        }
        finally { TorsarioApi.Accounts.Maintenance.Remove("hero2008"); }
        Assert.False(await reader.IsOnAsync());
    }

    [Fact]
    public async Task SecondSignInEndsTheFirstWithNotice()
    {
        var first = await _api.SignedInAsync("dave4");
        var second = _api.NewAuth();
        Assert.True((await second.LoginAsync("dave4", "Secret1")).Success);

        SessionNotice.Info? got = null;
        void OnNotice(SessionNotice.Info i) => got = i;
        // Received is a static event, so the handler is removed in finally to keep it from firing
        // in other tests.
        SessionNotice.Received += OnNotice;
        try
        {
            var t = await first.GetPlayTicketAsync();
            Assert.Equal("session_expired", t.RefusedCode);
        }
        finally { SessionNotice.Received -= OnNotice; }
        // The notice says why the session ended and which account was affected.
        Assert.Equal(("other_login", "dave4"), (got?.Kind, got?.Account));
        // Only the older session is ended; the newer one still gets a ticket.
        Assert.Null((await second.GetPlayTicketAsync()).RefusedCode);
    }
}
