using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;
using Torsario.Launcher.Views;

namespace Torsario.Launcher.ViewModels;

/// <summary>
/// Ayarlar sayfası: istemci (dil, başlangıç, kapatma), sesli sohbet (cihazlar, ses seviyeleri,
/// bas-konuş, mikrofon testi) ve Hero Online 2008'in kendi ayarları (TDH_Launcher.ini).
/// Her değişiklik hemen kaydedilir.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Stored as the push-to-talk key whenever the key is cleared. The key text compares against
    /// it, and it is passed through Loc.T for display, so it must match that lookup entry.
    /// </summary>
    private const string NoKey = "Belirlenmedi";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Torsario Games Client";

    private readonly UserSettingsStore _settings;
    private readonly LocalInstallStore _store;
    private readonly Func<string, Task> _repatchGame;
    private readonly Func<string, Task> _reinstallGame;
    private readonly AudioDeviceService _audio = new();
    private Hero2008Options _hero = new();
    private string? _heroDir;

    public SettingsViewModel(UserSettingsStore settings, LocalInstallStore store, Func<string, Task> repatchGame, Func<string, Task> reinstallGame)
    {
        _settings = settings;
        _store = store;
        _repatchGame = repatchGame;
        _reinstallGame = reinstallGame;

        InputDevices = _audio.InputDevices();
        OutputDevices = _audio.OutputDevices();
        Levels = new[] { Loc.T("Düşük"), Loc.T("Orta"), Loc.T("Yüksek") };
        HeroResolutions = Hero2008Options.Resolutions.Select(r => $"{r.W} × {r.H}").ToList();
        HeroLanguages = Hero2008Options.Languages.Select(l => l.Label).ToList();

        MicTestCommand = new RelayCommand(ToggleMicTest);
        // A non-string command parameter falls back to the Hero 2008 code.
        RepatchCommand = new AsyncRelayCommand(p => RepatchAsync(p as string ?? "hero2008"));
        ReinstallCommand = new AsyncRelayCommand(p => ReinstallAsync(p as string ?? "hero2008"));

        // Sesli kanala girilince (topluluk) mikrofon testi kapanır.
        AudioCoordinator.StopPreviewsRequested += StopMicTest;
        RefreshHeroState();
    }

    private LauncherSettings S => _settings.Current;

    // ── İstemci ──
    public IReadOnlyList<string> Languages { get; } = new[] { "Türkçe", "English" };

    /// <summary>Dil değişimi App.SwitchLanguage üzerinden (kaydeder, istemciyi yeniden başlatır).</summary>
    public string Language
    {
        get => S.Language;
        // Only a real change triggers App.SwitchLanguage, so re-binding the current value does not
        // restart the client.
        set { if (value != S.Language) App.SwitchLanguage(value); }
    }

    public bool RunAtStartup
    {
        get => S.RunAtStartup;
        // The setting is saved before the registry is touched. A registry failure is swallowed, so
        // RunAtStartup can read true with no Run entry.
        set { Set(s => s.RunAtStartup = value); ApplyRunAtStartup(value); }
    }

    public bool CloseToTray
    {
        get => S.CloseToTray;
        set { Set(s => s.CloseToTray = value); OnPropertyChanged(nameof(ExitOnClose)); }
    }

    /// <summary>"Uygulamadan çık" seçeneği (CloseToTray'in tersi).</summary>
    public bool ExitOnClose { get => !CloseToTray; set => CloseToTray = !value; }

    public string ClientVersion => typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "";

    // ── Sesli sohbet ──
    public List<string> InputDevices { get; }
    public List<string> OutputDevices { get; }
    public string InputDevice { get => S.InputDevice; set => Set(s => s.InputDevice = value); }
    public string OutputDevice { get => S.OutputDevice; set => Set(s => s.OutputDevice = value); }
    public int InputVolume { get => S.InputVolume; set => Set(s => s.InputVolume = value); }
    public int OutputVolume { get => S.OutputVolume; set => Set(s => s.OutputVolume = value); }
    public int Sensitivity { get => S.Sensitivity; set => Set(s => s.Sensitivity = value); }

    public bool PushToTalk
    {
        get => S.PushToTalk;
        set { Set(s => s.PushToTalk = value); OnPropertyChanged(nameof(VoiceActivity)); }
    }

    /// <summary>"Ses algılama (otomatik)" seçeneği (PushToTalk'un tersi).</summary>
    public bool VoiceActivity { get => !PushToTalk; set => PushToTalk = !value; }

    /// <summary>WPF Key adı (SettingsView tuş yakalama) ya da "Belirlenmedi".</summary>
    public string PushToTalkKey
    {
        get => S.PushToTalkKey;
        // Blank or whitespace input is normalised to NoKey, so after a set the getter never
        // returns an empty key.
        set { Set(s => s.PushToTalkKey = string.IsNullOrWhiteSpace(value) ? NoKey : value); OnPropertyChanged(nameof(PushToTalkKeyText)); }
    }

    private bool _isCapturingKey;
    public bool IsCapturingKey
    {
        get => _isCapturingKey;
        set { if (SetProperty(ref _isCapturingKey, value)) OnPropertyChanged(nameof(PushToTalkKeyText)); }
    }

    /// <summary>
    /// While a key is being captured, the prompt overrides the stored key.
    /// </summary>
    public string PushToTalkKeyText => IsCapturingKey ? Loc.T("Bir tuşa bas…")
        : PushToTalkKey == NoKey ? Loc.T(NoKey) : PushToTalkKey;

    // ── Mikrofon testi ──
    public RelayCommand MicTestCommand { get; }

    private bool _isMicTesting;
    public bool IsMicTesting
    {
        get => _isMicTesting;
        private set { if (SetProperty(ref _isMicTesting, value)) OnPropertyChanged(nameof(MicTestText)); }
    }

    private int _micLevel;
    /// <summary>0-100 anlık mikrofon seviyesi (test sırasında).</summary>
    public int MicLevel { get => _micLevel; private set => SetProperty(ref _micLevel, value); }

    public string MicTestText => IsMicTesting ? Loc.T("Testi Durdur") : Loc.T("Mikrofonu Test Et");

    private void ToggleMicTest()
    {
        if (IsMicTesting) { StopMicTest(); return; }
        // IsMicTesting becomes true only if StartMicTest reports success.
        IsMicTesting = _audio.StartMicTest(InputDevice, OutputDevice, level => MicLevel = level);
    }

    /// <summary>
    /// Called when settings close and when previews are stopped. MicLevel is reset to 0 so the
    /// meter does not freeze on the last reading.
    /// </summary>
    public void StopMicTest()
    {
        _audio.StopMicTest();
        IsMicTesting = false;
        MicLevel = 0;
    }

    // ── Oyunlar: yükleme durumu, yamaları yeniden indir, baştan yükle ──
    private bool _isHeroInstalled;
    public bool IsHeroInstalled { get => _isHeroInstalled; private set => SetProperty(ref _isHeroInstalled, value); }

    private bool _isHero2008Installed;
    public bool IsHero2008Installed { get => _isHero2008Installed; private set => SetProperty(ref _isHero2008Installed, value); }

    private string _gameStatus = "";
    public string GameStatus
    {
        get => _gameStatus;
        private set { if (SetProperty(ref _gameStatus, value)) OnPropertyChanged(nameof(HasGameStatus)); }
    }
    public bool HasGameStatus => !string.IsNullOrEmpty(GameStatus);

    public AsyncRelayCommand RepatchCommand { get; }
    public AsyncRelayCommand ReinstallCommand { get; }

    /// <summary>Ayarlar açılmadan önce: kurulu oyunlar ve Hero 2008 ayar dosyası yeniden okunur.</summary>
    public void RefreshHeroState()
    {
        IsHeroInstalled = InstalledDir("hero") != null;
        _heroDir = InstalledDir("hero2008");
        IsHero2008Installed = _heroDir != null;
        // With no install, defaults are shown, and SetHero ignores edits because _heroDir stays
        // null.
        _hero = _heroDir != null ? Hero2008Options.Load(_heroDir) : new Hero2008Options();
        HeroStatus = "";
        GameStatus = "";
        foreach (var p in HeroProperties) OnPropertyChanged(p);
    }

    private string? InstalledDir(string code)
    {
        var dir = _store.Get(code)?.Dir;
        // A record whose folder has been deleted counts as not installed.
        return !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir) ? dir : null;
    }

    private async Task RepatchAsync(string code)
    {
        GameStatus = Loc.T("Sürüm sıfırlanıyor...");
        try
        {
            await _repatchGame(code);
            GameStatus = code == "hero2008"
                ? Loc.T("Sürüm sıfırlandı — Hero 2008 panelinde GÜNCELLE'ye basıp yamaları yeniden indir.")
                : Loc.T("Sürüm sıfırlandı — Hero panelinde GÜNCELLE'ye basıp yamaları yeniden indir.");
        }
        catch { GameStatus = Loc.T("İşlem başarısız. Tekrar dene."); }
    }

    private async Task ReinstallAsync(string code)
    {
        // Files are deleted only after the user confirms.
        if (!ConfirmReinstall(code)) return;
        GameStatus = Loc.T("Oyun dosyaları siliniyor...");
        try
        {
            await _reinstallGame(code);
            // Refreshing also clears GameStatus, so success leaves no message.
            RefreshHeroState();
        }
        catch { GameStatus = Loc.T("Silme başarısız. Oyun açık olabilir — kapatıp tekrar dene."); }
    }

    private static bool ConfirmReinstall(string code) => ConfirmWindow.Ask(Loc.T("Oyunu Baştan Yükle"),
        code == "hero2008"
            ? Loc.T("Hero Online 2008'in tüm oyun dosyaları kalıcı olarak silinecek ve oyun sıfırdan indirilecek. Devam edilsin mi?")
            : Loc.T("Tüm oyun dosyaları kalıcı olarak silinecek ve oyun sıfırdan indirilecek. Devam edilsin mi?"),
        Loc.T("Evet, Sil"));

    // ── Hero Online 2008 ayarları (TDH_Launcher.ini) ──
    private static readonly string[] HeroProperties =
    {
        nameof(HeroResolutionIndex), nameof(HeroWindow), nameof(HeroIntro), nameof(HeroLanguageIndex),
        nameof(HeroSight), nameof(HeroSightChar), nameof(HeroShape), nameof(HeroTexture), nameof(HeroEffect),
        nameof(HeroMotionBlur), nameof(HeroCameraSpeed), nameof(HeroBloom), nameof(HeroFiltering),
        nameof(HeroCharShadow), nameof(HeroShowName), nameof(HeroGlass), nameof(HeroCamera), nameof(HeroVoiceOn),
        nameof(HeroMasterVolume), nameof(HeroSfxVolume), nameof(HeroBgmVolume),
    };

    /// <summary>Düşük / Orta / Yüksek (seviye ayarları 0-2, SelectedIndex ile).</summary>
    public IReadOnlyList<string> Levels { get; }
    public IReadOnlyList<string> HeroResolutions { get; }
    public IReadOnlyList<string> HeroLanguages { get; }

    public int HeroResolutionIndex
    {
        // FindIndex returns -1 when the ini holds a size that is not in Resolutions, so nothing is
        // selected. The setter ignores -1 rather than overwriting the file.
        get => Hero2008Options.Resolutions.ToList().FindIndex(r => r.W == _hero.ScreenWidth && r.H == _hero.ScreenHeight);
        set
        {
            // Out-of-range indices, including the -1 a cleared selection sends, are ignored.
            if (value < 0 || value >= Hero2008Options.Resolutions.Count) return;
            var (w, h) = Hero2008Options.Resolutions[value];
            SetHero(o => { o.ScreenWidth = w; o.ScreenHeight = h; });
        }
    }

    public int HeroLanguageIndex
    {
        get => Hero2008Options.Languages.ToList().FindIndex(l => l.Code == _hero.Language);
        set { if (value >= 0 && value < Hero2008Options.Languages.Count) SetHero(o => o.Language = Hero2008Options.Languages[value].Code); }
    }

    public bool HeroWindow { get => _hero.Window; set => SetHero(o => o.Window = value); }
    public bool HeroIntro { get => _hero.Intro; set => SetHero(o => o.Intro = value); }
    public int HeroSight { get => _hero.Sight; set => SetHero(o => o.Sight = value); }
    public int HeroSightChar { get => _hero.SightChar; set => SetHero(o => o.SightChar = value); }
    public int HeroShape { get => _hero.Shape; set => SetHero(o => o.Shape = value); }
    public int HeroTexture { get => _hero.Texture; set => SetHero(o => o.Texture = value); }
    public int HeroEffect { get => _hero.Effect; set => SetHero(o => o.Effect = value); }
    public int HeroMotionBlur { get => _hero.MotionBlur; set => SetHero(o => o.MotionBlur = value); }
    public int HeroCameraSpeed { get => _hero.CameraSpeed; set => SetHero(o => o.CameraSpeed = value); }
    public bool HeroBloom { get => _hero.Bloom; set => SetHero(o => o.Bloom = value); }
    public bool HeroFiltering { get => _hero.Filtering; set => SetHero(o => o.Filtering = value); }
    public bool HeroCharShadow { get => _hero.CharShadow; set => SetHero(o => o.CharShadow = value); }
    public bool HeroShowName { get => _hero.ShowName; set => SetHero(o => o.ShowName = value); }
    public bool HeroGlass { get => _hero.Glass; set => SetHero(o => o.Glass = value); }
    public bool HeroCamera { get => _hero.Camera; set => SetHero(o => o.Camera = value); }
    public bool HeroVoiceOn { get => _hero.VoiceOn; set => SetHero(o => o.VoiceOn = value); }
    public double HeroMasterVolume { get => _hero.MasterVolume; set => SetHero(o => o.MasterVolume = value); }
    public double HeroSfxVolume { get => _hero.SfxVolume; set => SetHero(o => o.SfxVolume = value); }
    public double HeroBgmVolume { get => _hero.BgmVolume; set => SetHero(o => o.BgmVolume = value); }

    private string _heroStatus = "";
    /// <summary>Ayar dosyası yazılamazsa hata metni.</summary>
    public string HeroStatus
    {
        get => _heroStatus;
        private set { if (SetProperty(ref _heroStatus, value)) OnPropertyChanged(nameof(HasHeroStatus)); }
    }
    public bool HasHeroStatus => !string.IsNullOrEmpty(HeroStatus);

    // ── kaydetme ──
    private void Set(Action<LauncherSettings> apply, [CallerMemberName] string? name = null)
    {
        // Every change is written to disk immediately. CallerMemberName supplies the property
        // name, so this must be called directly from the property's setter.
        apply(S);
        _settings.Save();
        OnPropertyChanged(name);
    }

    private void SetHero(Action<Hero2008Options> apply, [CallerMemberName] string? name = null)
    {
        // With no Hero 2008 install there is no ini to write, so the change is dropped and no
        // notification is raised.
        if (_heroDir == null) return;
        apply(_hero);
        // A failed save leaves the new value in _hero, so the view shows it while the status
        // explains the write failure. A successful save clears any earlier error.
        try { _hero.Save(_heroDir); HeroStatus = ""; }
        catch { HeroStatus = Loc.T("Ayar kaydedilemedi — oyun klasörüne yazılamıyor."); }
        OnPropertyChanged(name);
    }

    /// <summary>Windows başlangıcında çalıştırma: HKCU\…\Run kaydı eklenir / silinir.</summary>
    private static void ApplyRunAtStartup(bool on)
    {
        // The Run key exists only on Windows.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key == null) return;
            // The path is quoted so a folder with spaces still launches. When ProcessPath is null,
            // turning the option on deletes the entry instead.
            if (on && Environment.ProcessPath is { } exe) key.SetValue(RunValueName, "\"" + exe + "\"");
            else key.DeleteValue(RunValueName, false);
        }
        catch { /* kayıt yazılamazsa yok say */ }
    }
}
