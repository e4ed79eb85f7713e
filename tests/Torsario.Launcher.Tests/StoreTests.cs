using Torsario.Launcher.Models;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.Tests;

/// <summary>The AppData stores that sign-in, saved accounts, referrals and Hero 2008 options rest on.</summary>
public sealed class StoreTests
{
    private static readonly Account Player = new() { Id = 7, Username = "Kartal", Email = "k@example.test", UserType = 5, Hero2008UserType = 0 };

    [Fact]
    public void RememberedSessionKeepsAccountAndBothTokensUntilCleared()
    {
        var store = new RememberedSessionStore("session-test.json");
        store.Save(Player, "portal-token", "hero-token");

        var again = new RememberedSessionStore("session-test.json");
        var acc = again.Load();
        Assert.Equal(("Kartal", 7L, 5, 0), (acc!.Username, acc.Id, acc.UserType, acc.Hero2008UserType));
        // The tokens are written only DPAPI-protected: never in the clear, and not at all where DPAPI is missing.
        Assert.DoesNotContain("-token", File.ReadAllText(Path.Combine(TestEnv.LauncherData, "session-test.json")));
        Assert.Equal(OperatingSystem.IsWindows() ? ("portal-token", "hero-token") : (null, null), (again.LoadToken(), again.LoadHero2008Token()));

        again.Clear();
        Assert.Null(store.Load());
        Assert.Null(store.LoadToken());
    }

    [Fact]
    public void SavedAccountsListMostRecentFirstWithoutDuplicatesAndRemove()
    {
        var store = new SavedAccountsStore();
        store.Upsert(Player, "t1", null);
        store.Upsert(new Account { Id = 8, Username = "Atmaca" }, "t2", null);
        store.Upsert(new Account { Id = 7, Username = "KARTAL" }, "t3", null);

        Assert.Equal(new[] { "KARTAL", "Atmaca" }, store.Load().Select(e => e.Username));
        store.Remove("kartal");
        Assert.Equal("Atmaca", Assert.Single(store.Load()).Username);
    }

    [Fact]
    public void PendingReferralIsKeyedByTrimmedLowerNameAndExpires()
    {
        var file = Path.Combine(TestEnv.TempDir(), "referral-pending.json");
        var store = new PendingReferralStore(file);
        store.Set(" Yeni.Oyuncu ", "ABCD2345");
        Assert.Equal("ABCD2345", store.Get("yeni.oyuncu"));
        store.Remove("YENI.OYUNCU");
        Assert.Null(store.Get("yeni.oyuncu"));

        File.WriteAllText(file, "{\"eski\":{\"Code\":\"ZZZZ2345\",\"SavedUtc\":\"2020-01-01T00:00:00Z\"}}");
        Assert.Null(store.Get("eski"));
    }

    [Fact]
    public void Hero2008OptionsRoundTripClampedAndKeepUnknownKeys()
    {
        var dir = TestEnv.TempDir();
        File.WriteAllText(Hero2008Options.Path(dir), "[CUSTOM]\r\nKEEP=yes\r\n");
        var o = Hero2008Options.Load(dir);
        o.Language = "en";
        o.Sight = 9;
        o.CameraSpeed = 5000;
        o.ScreenWidth = 1234;
        o.MasterVolume = 0.5;
        o.Save(dir);

        var back = Hero2008Options.Load(dir);
        Assert.Equal(("en", 2, 1000, 1024, 0.5), (back.Language, back.Sight, back.CameraSpeed, back.ScreenWidth, back.MasterVolume));
        Assert.Contains("KEEP=yes", File.ReadAllText(Hero2008Options.Path(dir)));
    }

    [Fact]
    public void SessionEpochClearsOldSessionsOnceAndKeepsTheAccountList()
    {
        var dir = TestEnv.LauncherData;
        Directory.CreateDirectory(dir);
        var session = Path.Combine(dir, "session.json");
        File.WriteAllText(Path.Combine(dir, "session-epoch.txt"), "0");
        File.WriteAllText(session, "{}");
        File.WriteAllText(Path.Combine(dir, "accounts.json"), "[{\"Username\":\"Kartal\",\"Token\":\"t\",\"GameToken\":\"g\"}]");

        SessionEpoch.Apply();
        Assert.False(File.Exists(session));
        var kept = Assert.Single(new SavedAccountsStore().Load());
        Assert.Equal(("Kartal", null, null), (kept.Username, kept.Token, kept.GameToken));

        File.WriteAllText(session, "{}");
        SessionEpoch.Apply();                       // marker is current: nothing more is cleared
        Assert.True(File.Exists(session));
        File.Delete(session);
    }
}
