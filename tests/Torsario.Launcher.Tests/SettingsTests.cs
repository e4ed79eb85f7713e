using Torsario.Launcher.Services;
using Torsario.Launcher.ViewModels;

namespace Torsario.Launcher.Tests;

/// <summary>Member notes / ignore / block lists, and the settings page's saving (launcher settings and Hero 2008's own file).</summary>
public sealed class SettingsTests
{
    private static SettingsViewModel NewSettings(LocalInstallStore store) =>
        new(new UserSettingsStore(), store, _ => Task.CompletedTask, _ => Task.CompletedTask);

    [Fact]
    public void MemberNotesAndListsArePerCharacterAndHideAuthors()
    {
        var store = new MemberSocialStore();
        store.SetNote(1, 42, "  eski lonca arkadaşı ");
        store.SetIgnored(1, "Yılan", true);
        store.SetBlocked(1, "Akrep", true);

        var again = new MemberSocialStore();
        Assert.Equal("eski lonca arkadaşı", again.GetNote(1, 42));
        Assert.Equal("", again.GetNote(2, 42));
        Assert.True(again.IsIgnored(1, "yılan") && !again.IsBlocked(1, "Yılan"));
        Assert.True(again.HideAuthor(1, "akrep") && again.HideAuthor(1, "Yılan"));
        Assert.False(again.HideAuthor(2, "Akrep") || again.HideAuthor(1, "Kartal"));

        again.SetNote(1, 42, " ");
        again.SetIgnored(1, "yılan", false);
        var third = new MemberSocialStore();
        Assert.Equal("", third.GetNote(1, 42));
        Assert.False(third.HideAuthor(1, "Yılan"));
        Assert.True(third.IsBlocked(1, "Akrep"));
    }

    [Fact]
    public void EachLauncherSettingIsSavedAtOnce()
    {
        var vm = NewSettings(new LocalInstallStore());
        vm.InputDevice = "USB Mikrofon";
        vm.OutputDevice = "Kulaklık";
        vm.InputVolume = 55;
        vm.OutputVolume = 35;
        vm.Sensitivity = 70;
        vm.VoiceActivity = false;
        vm.PushToTalkKey = "F9";
        vm.ExitOnClose = true;
        vm.RunAtStartup = true;

        var s = new UserSettingsStore().Current;
        Assert.Equal(("USB Mikrofon", "Kulaklık", 55, 35, 70), (s.InputDevice, s.OutputDevice, s.InputVolume, s.OutputVolume, s.Sensitivity));
        Assert.Equal((true, "F9", false, true), (s.PushToTalk, s.PushToTalkKey, s.CloseToTray, s.RunAtStartup));

        vm.PushToTalkKey = "";
        Assert.Equal("Belirlenmedi", new UserSettingsStore().Current.PushToTalkKey);
    }

    [Fact]
    public void Hero2008OptionsAreWrittenToTheInstalledGameOnly()
    {
        var store = new LocalInstallStore();
        store.Remove("hero2008");
        var vm = NewSettings(store);
        Assert.False(vm.IsHero2008Installed);
        vm.HeroWindow = true;                      // not installed: nothing is written
        Assert.False(vm.HeroWindow);

        var dir = TestEnv.TempDir();
        store.Set("hero2008", dir, "1.0.0");
        vm.RefreshHeroState();
        Assert.True(vm.IsHero2008Installed);
        vm.HeroResolutionIndex = Hero2008Options.Resolutions.ToList().IndexOf((1920, 1080));
        vm.HeroWindow = true;
        vm.HeroSight = 0;
        vm.HeroMasterVolume = 0.25;
        vm.HeroLanguageIndex = 1;

        var o = Hero2008Options.Load(dir);
        Assert.Equal((1920, 1080, true, 0, 0.25, "en"), (o.ScreenWidth, o.ScreenHeight, o.Window, o.Sight, o.MasterVolume, o.Language));
        Assert.Contains("NOTICE=1", File.ReadAllText(Hero2008Options.Path(dir)));
    }
}
