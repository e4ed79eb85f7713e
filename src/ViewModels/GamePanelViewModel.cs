/*
 * A view model that drives one game's launcher panel: it checks the installed and latest versions,
 * downloads or resumes updates, polls maintenance status and update availability on timers, loads
 * patch notes, and launches the game. InitializeAsync runs first: it polls maintenance, fetches
 * version info and patch tabs, calls CheckAsync to set State, and then starts the update poll.
 * Play reads State to choose what happens: download, pause by cancelling, resume, wait for a
 * running game to exit, or launch. The launch path goes PrepareAndLaunchAsync, then LaunchGame,
 * then an optional splash, then DoLaunch. State, IsMaintenance, IsBusy and the wait-for-exit flag
 * decide CanPlay and the button label. Shutdown stops the timers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Models;
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;
using Torsario.Launcher.Views;

namespace Torsario.Launcher.ViewModels;

public sealed class GamePanelViewModel : ObservableObject
{
    private readonly IGameCatalog _catalog;
    private readonly IUpdateService _updater;
    private readonly IGameLauncher _launcher;
    private readonly LocalInstallStore _store;
    private readonly IInstallLocationPicker _picker;
    /// <summary>
    /// Install folder for this game. It is read from the store at construction and later set by the
    /// picker or by locating an existing install. It is cleared when a launch finds the game files
    /// missing, and null means no folder is known.
    /// </summary>
    private string? _installDir;
    /// <summary>
    /// Download size from the last update check. It is passed to the folder picker when the game is
    /// not installed.
    /// </summary>
    private long _downloadSize;
    /// <summary>
    /// Cancelling this source while State is Updating makes RunDownloadAsync end in Paused. A new
    /// source is created for each download run.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The running download. StartDownload ignores a request while this task is still running, so
    /// only one download runs at a time.
    /// </summary>
    private Task? _downloadTask;
    /// <summary>
    /// Each optional delegate below turns its feature off when it is null: no maintenance polling,
    /// no patch tabs or text, and no launch ticket or environment.
    /// </summary>
    private readonly Func<string, Task<bool>>? _maintenanceCheck;
    private readonly Func<string, Task<List<Services.PatchItemDto>>>? _patchList;
    private readonly Func<string, long, Task<string?>>? _patchText;
    private readonly Func<string, Task<LaunchTicket?>>? _playTicket;
    private readonly Action<Process>? _gameStarted;
    /// <summary>
    /// When set, the play button is red, StatusMessage is pinned to the blocked message, and Play
    /// does nothing else.
    /// </summary>
    private readonly bool _realmBlocked;
    /// <summary>
    /// Environment variables built from the launch ticket for DoLaunch. They are reset at the start
    /// of each launch attempt, and stay null when there is no ticket.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _pendingEnv;
    private DispatcherTimer? _maintTimer;
    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// Guards against overlapping update polls, because a timer tick can fire again while the
    /// previous async check is still awaiting.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// Set by Shutdown. It stops new timers from starting and makes late maintenance results be
    /// ignored.
    /// </summary>
    private bool _shutdown;
    private readonly bool _maintenanceBypass;
    private readonly Func<string>? _maintenanceNote;
    /// <summary>
    /// Sequence numbers for maintenance polls. _maintSeq counts started polls and _maintApplied
    /// records the newest result applied, so a slow older response cannot overwrite a newer one.
    /// </summary>
    private int _maintSeq;
    private int _maintApplied;

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this calls the handler at once on whatever thread reports. That
    /// lets the background update throttle reports before posting them to the UI.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }
    /// <summary>
    /// Frozen brushes are immutable and may be shared across threads. Both use alpha 230 of 255.
    /// </summary>
    private static readonly Brush PlayGoldBrush = FrozenArgb(230, 201, 160, 56);
    private static readonly Brush PlayRedBrush = FrozenArgb(230, 197, 57, 46);
    private static readonly TimeSpan UpdatePollInterval = TimeSpan.FromSeconds(10);

    public GamePanelViewModel(
        GameDefinition game,
        IGameCatalog catalog,
        IUpdateService updater,
        IGameLauncher launcher,
        LocalInstallStore store,
        IInstallLocationPicker picker,
        EquipmentViewModel? equipmentVm = null,
        Func<string, Task<bool>>? maintenanceCheck = null,
        Func<string, Task<List<Services.PatchItemDto>>>? patchList = null,
        Func<string, long, Task<string?>>? patchText = null,
        CommunityViewModel? communityVm = null,
        Func<string, Task<LaunchTicket?>>? playTicket = null,
        bool realmBlocked = false,
        Action<Process>? gameStarted = null,
        bool maintenanceBypass = false,
        Func<string>? maintenanceNote = null)
    {
        _maintenanceBypass = maintenanceBypass;
        _maintenanceNote = maintenanceNote;
        Game = game;
        _catalog = catalog;
        _updater = updater;
        _launcher = launcher;
        _store = store;
        _picker = picker;
        _installDir = store.Get(game.StoreKey)?.Dir;

        // Used when the game's accent string cannot be parsed as a color.
        var fallback = Color.FromRgb(255, 70, 85);
        AccentBrush = CreateBrush(game.Accent, fallback, 255);
        // Alpha 51 is one fifth of full opacity, giving a translucent version of the accent.
        AccentBrushSoft = CreateBrush(game.Accent, fallback, 51);

        _realmBlocked = realmBlocked;
        // A blocked realm shows a fixed red play brush instead of the game accent.
        PlayBrush = realmBlocked ? CreateBrush("#D64545", fallback, 255) : AccentBrush;

        // First character of the name, uppercased; for example the name "archko" gives "A". An
        // empty or null name gives "?".
        Initial = string.IsNullOrEmpty(game.Name) ? "?" : game.Name[..1].ToUpperInvariant();
        LogoSource = game.Code == "hero" ? Branding.HeroLogo2
            : game.IsHero2008 ? Branding.HeroLogo2008
            : game.Code == "archko" ? Branding.ArchKoLogo
            : null;
        Mode = game.PanelMode;
        WebInfoUrl = game.WebInfoUrl;

        EquipmentVm = equipmentVm;
        CommunityVm = communityVm;
        _maintenanceCheck = maintenanceCheck;
        _patchList = patchList;
        _patchText = patchText;
        _playTicket = playTicket;
        _gameStarted = gameStarted;
        // Play stays enabled in most states, because the same button also pauses, resumes and
        // retries; see CanPlay.
        PlayCommand = new RelayCommand(_ => Play(), _ => CanPlay);
        CheckUpdateCommand = new AsyncRelayCommand(() => CheckAsync(), () => !IsBusy);
        // The parameter is a tab index given as a string, such as "2" for the community tab.
        // Values that are not numbers are ignored.
        SelectTabCommand = new RelayCommand(p => { if (p is string s && int.TryParse(s, out int v)) SelectedTab = v; });
        // Fire-and-forget. SelectPatchAsync handles its own failures and drops stale responses.
        SelectPatchCommand = new RelayCommand(p => { if (p is PatchTab t) _ = SelectPatchAsync(t); });
        LocateExistingCommand = new AsyncRelayCommand(() => LocateExistingAsync(), () => !IsBusy);

        // The StatusMessage setter would force this text anyway; setting it here replaces the
        // default message shown on construction.
        if (realmBlocked)
            StatusMessage = RealmBlockedMessage;
    }

    public GameDefinition Game { get; }
    public string Name => Game.Name;
    public string Code => Game.Code;
    public string Tagline => Game.Tagline;
    public string Initial { get; }
    public Brush AccentBrush { get; }
    public Brush AccentBrushSoft { get; }
    public bool RealmBlocked => _realmBlocked;
    public ImageSource? LogoSource { get; }
    public bool HasLogo => LogoSource is not null;
    /// <summary>
    /// Image choices depend on the game code and on the 2008 flag, with the general branding images
    /// as the final fallback.
    /// </summary>
    public ImageSource? Logo2Source => Game.Code == "archko" ? Branding.ArchKoLogo2 : Game.IsHero2008 ? Branding.HeroLogo2008 : Branding.Logo2;
    public ImageSource? PanelBgSource => Game.Code == "archko" ? Branding.ArchKoBg : Game.IsHero2008 ? Branding.LoginBg2008 : Branding.HeroBg2;
    public ImageSource? HomeBgSource => Game.Code == "archko" ? Branding.ArchKoBg : Game.IsHero2008 ? Branding.LoginBg2008 : Branding.HeroBg;
    /// <summary>
    /// The equipment tab appears for the "hero" code always, and for the 2008 game only when an
    /// equipment view model was supplied.
    /// </summary>
    public bool ShowEquipmentTab => Game.Code == "hero" || (Game.IsHero2008 && EquipmentVm is not null);

    /// <summary>
    /// Tab indices are 0 overview, 1 patch, 2 community and 3 equipment. A real change raises the
    /// four tab flags and starts a fire-and-forget load for the community or equipment tab.
    /// </summary>
    public int SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (SetProperty(ref _selectedTab, value))
            {
                OnPropertyChanged(nameof(IsTabOverview));
                OnPropertyChanged(nameof(IsTabPatch));
                OnPropertyChanged(nameof(IsTabCommunity));
                OnPropertyChanged(nameof(IsTabEquipment));
                if (value == 2) _ = CommunityVm?.LoadAsync();
                // Skipped when ShowPlayerEquipment switches tabs, so the user's own equipment does
                // not load over another player's.
                if (value == 3 && !_suppressOwnEquipmentLoad) _ = EquipmentVm?.LoadOwnAsync();
            }
        }
    }

    private bool _suppressOwnEquipmentLoad;
    /// <summary>
    /// Switches to the equipment tab with the own-equipment load suppressed, then loads the given
    /// player. The finally block resets the flag even if the setter throws. It does nothing when
    /// the equipment tab is not available.
    /// </summary>
    public void ShowPlayerEquipment(int id, string name)
    {
        if (EquipmentVm is null || !ShowEquipmentTab) return;
        _suppressOwnEquipmentLoad = true;
        try { SelectedTab = 3; } finally { _suppressOwnEquipmentLoad = false; }
        _ = EquipmentVm.ShowPlayerAsync(id, name);
    }
    public bool IsTabOverview => SelectedTab == 0;
    public bool IsTabPatch => SelectedTab == 1;
    public bool IsTabCommunity => SelectedTab == 2;
    public bool IsTabEquipment => SelectedTab == 3;
    private GameVersionInfo _versionInfo = new();
    /// <summary>
    /// State to fall back to if a download fails or has no folder. Play sets it to NotInstalled or
    /// UpdateAvailable before each fresh download.
    /// </summary>
    private GameRuntimeState _resumeState = GameRuntimeState.UpdateAvailable;
    public Brush PlayBrush { get; } = Brushes.Transparent;
    public string Platform { get; set; } = "Windows";
    public string ReqOs { get; set; } = "Windows 7 / 10 / 11 (64-bit)";
    public string ReqCpu { get; set; } = Loc.T("Intel Core i3 ya da dengi");
    public string ReqRam { get; set; } = "4 GB RAM";
    public string ReqGpu { get; set; } = Loc.T("DirectX 9.0c uyumlu ekran kartı, 1 GB");
    public string ReqDirectX { get; set; } = "DirectX 9.0c";
    public string ReqDisk { get; set; } = Loc.T("8 GB boş disk alanı");
    public GamePanelMode Mode { get; }
    public string? WebInfoUrl { get; }
    public bool IsFull => Mode == GamePanelMode.Full;
    public bool IsWeb => Mode == GamePanelMode.Web;
    public bool IsBlank => Mode == GamePanelMode.Blank;

    private int _selectedTab;
    public EquipmentViewModel? EquipmentVm { get; }
    public CommunityViewModel? CommunityVm { get; }
    private GameRuntimeState _state;
    /// <summary>
    /// A change raises every property derived from State and re-evaluates PlayCommand, so the
    /// button updates with it.
    /// </summary>
    public GameRuntimeState State
    {
        get => _state;
        private set
        {
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(PlayButtonText));
                OnPropertyChanged(nameof(IsDownloading));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(IsDownloadingOrPaused));
                OnPropertyChanged(nameof(CanPlay));
                OnPropertyChanged(nameof(IsNotInstalled));
                PlayCommand.RaiseCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// Precedence: maintenance without bypass comes first, then the game-running label while an
    /// update waits for the game to close, then a label per State. Playing shows the same label as
    /// Ready because pressing it launches again.
    /// </summary>
    public string PlayButtonText => IsMaintenance && !_maintenanceBypass ? Loc.T("BAKIMDA") : State is GameRuntimeState.UpdateAvailable && _waitGameExit ? Loc.T("OYUN AÇIK") : State switch
    {
        GameRuntimeState.Checking => Loc.T("DENETLENİYOR..."),
        GameRuntimeState.NotInstalled => Loc.T("İNDİR"),
        GameRuntimeState.UpdateAvailable => Loc.T("GÜNCELLE"),
        GameRuntimeState.Updating => Loc.T("GÜNCELLE"),
        GameRuntimeState.Paused => Loc.T("DEVAM ET"),
        GameRuntimeState.Ready => Loc.T("OYNA"),
        GameRuntimeState.Playing => Loc.T("OYNA"),
        GameRuntimeState.Error => Loc.T("TEKRAR DENE"),
        _ => Loc.T("DENETLENİYOR...")
    };

    /// <summary>
    /// Red shows for maintenance even when maintenance is bypassed, and also for a blocked realm.
    /// </summary>
    public Brush PlayButtonBrush => IsMaintenance || _realmBlocked ? PlayRedBrush : PlayGoldBrush;

    private static Brush FrozenArgb(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    private bool _isMaintenance;
    public bool IsMaintenance
    {
        get => _isMaintenance;
        private set
        {
            if (SetProperty(ref _isMaintenance, value))
            {
                OnPropertyChanged(nameof(PlayButtonText));
                OnPropertyChanged(nameof(PlayButtonBrush));
                OnPropertyChanged(nameof(CanPlay));
                PlayCommand.RaiseCanExecuteChanged();
            }
        }
    }
    public bool IsDownloading => State == GameRuntimeState.Updating;
    public bool IsPaused => State == GameRuntimeState.Paused;
    public bool IsDownloadingOrPaused => IsDownloading || IsPaused;
    /// <summary>
    /// Play is disabled only while checking, while waiting for the game to exit, or during
    /// maintenance without bypass. Updating and Paused stay clickable so the button can pause and
    /// resume.
    /// </summary>
    public bool CanPlay => (_maintenanceBypass || !IsMaintenance) && State is not GameRuntimeState.Checking && !_waitGameExit;
    /// <summary>
    /// The percentage is rounded to a whole number; for example 42.6 is shown as 43.
    /// </summary>
    public string DownloadPercentText => string.Format(Loc.T("%{0}"), (int)Math.Round(ProgressPercent));

    private string _localVersion = "—";
    public string LocalVersion { get => _localVersion; private set => SetProperty(ref _localVersion, value); }

    private string _latestVersion = "—";
    public string LatestVersion { get => _latestVersion; private set => SetProperty(ref _latestVersion, value); }

    public ObservableCollection<PatchTab> Patches { get; } = [];

    private string _patchNotes = Loc.T("Yükleniyor...");
    public string PatchNotes { get => _patchNotes; private set => SetProperty(ref _patchNotes, value); }

    private string _statusMessage = Loc.T("Hazır");
    public string StatusMessage
    {
        get => _statusMessage;
        // While the realm is blocked, every assignment stores the blocked message, so no other
        // code path can replace it.
        private set => SetProperty(ref _statusMessage, _realmBlocked ? RealmBlockedMessage : value);
    }
    private static string RealmBlockedMessage => Loc.T("Bu oyunu oynamak için Hero Online 2008 hesabıyla giriş yapmalısın.");

    private string _updateInfo = Loc.T("Güncel sürümü oynuyorsun.");
    public string UpdateInfo { get => _updateInfo; set => SetProperty(ref _updateInfo, value); }

    private double _progressPercent;
    public double ProgressPercent
    {
        get => _progressPercent;
        private set
        {
            if (SetProperty(ref _progressPercent, value))
                OnPropertyChanged(nameof(DownloadPercentText));
        }
    }

    private string _progressText = "";
    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }

    private bool _isUpdating;
    public bool IsUpdating
    {
        get => _isUpdating;
        private set
        {
            if (SetProperty(ref _isUpdating, value))
                OnPropertyChanged(nameof(IsNotUpdating));
        }
    }

    public bool IsNotUpdating => !IsUpdating;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
                OnPropertyChanged(nameof(CanInteract));
        }
    }

    public bool CanInteract => !IsBusy;

    public RelayCommand PlayCommand { get; }
    public AsyncRelayCommand CheckUpdateCommand { get; }
    public RelayCommand SelectTabCommand { get; }
    public RelayCommand SelectPatchCommand { get; }

    /// <summary>
    /// Blank panels do nothing. Maintenance is polled before the version check, so the first button
    /// label already reflects it. If the version fetch fails, the panel shows NotInstalled when the
    /// store has no entry and Error when it has one.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (IsBlank) return;
        State = GameRuntimeState.Checking;
        StatusMessage = Loc.T("Sürüm bilgisi alınıyor...");
        if (_maintenanceCheck is not null)
        {
            await PollMaintenanceAsync();
            StartMaintenancePolling();
        }

        try
        {
            // This version info is reused by CheckAsync, by the update poll and by the update
            // itself.
            _versionInfo = await _catalog.GetVersionInfoAsync(Game.Code);
            LatestVersion = _versionInfo.LatestVersion;
            await LoadPatchesAsync();
            UpdateInfo = string.IsNullOrWhiteSpace(_versionInfo.PatchNotes)
                ? Loc.T("Güncel sürümü oynuyorsun.")
                : _versionInfo.PatchNotes;

            await CheckAsync();
            StartUpdatePolling();
        }
        catch (Exception)
        {
            if (_store.Get(Game.StoreKey) is null)
            {
                State = GameRuntimeState.NotInstalled;
                LocalVersion = Loc.T("Kurulu değil");
                StatusMessage = Loc.T("Sunucuya ulaşılamadı — oyun kuruluysa 'Oyun zaten yüklü mü?' ile tanıtabilirsin.");
            }
            else
            {
                State = GameRuntimeState.Error;
                StatusMessage = Loc.T("Sunuculara şu an erişilemiyor.");
            }
            // Forced, because the catch just overwrote StatusMessage, and a maintenance note still
            // has to be shown over it.
            UpdateMaintenanceNote(true);
            // Polling also starts after a failure. An installed game in Error counts as idle, so a
            // later poll can recover it once the server answers.
            StartUpdatePolling();
        }
    }

    private async Task LoadPatchesAsync()
    {
        if (_patchList is null) { PatchNotes = Loc.T("Yama notu bulunamadı."); return; }
        try
        {
            var items = await _patchList(Game.Code);
            // Clearing first means a reload replaces the tabs instead of adding to them. The first
            // tab is selected and its text loaded.
            Patches.Clear();
            foreach (var it in items) Patches.Add(new PatchTab(it.Id, it.Name));
            if (Patches.Count > 0)
                await SelectPatchAsync(Patches[0]);
            else
                PatchNotes = Loc.T("Henüz yama notu yok.");
        }
        catch
        {
            PatchNotes = Loc.T("Yama notu bulunamadı.");
        }
    }

    private async Task SelectPatchAsync(PatchTab tab)
    {
        // Exactly one tab, matched by reference, is marked selected. Its flag is then used to
        // detect stale responses.
        foreach (var p in Patches) p.IsSelected = ReferenceEquals(p, tab);
        if (_patchText is null) return;
        PatchNotes = Loc.T("Yükleniyor...");
        try
        {
            var text = await _patchText(Game.Code, tab.Id);
            // The user may have picked another tab during the await. That tab now owns PatchNotes,
            // so this response is dropped.
            if (!tab.IsSelected) return;
            PatchNotes = string.IsNullOrWhiteSpace(text) ? Loc.T("Yama notu bulunamadı.") : text;
        }
        catch
        {
            if (tab.IsSelected) PatchNotes = Loc.T("Yama notu bulunamadı.");
        }
    }

    private void StartMaintenancePolling()
    {
        // Starts only once per view model, every 5 seconds, and never after Shutdown.
        if (_maintTimer is not null || _maintenanceCheck is null || _shutdown) return;
        _maintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _maintTimer.Tick += async (_, _) => await PollMaintenanceAsync();
        _maintTimer.Start();
    }

    /// <summary>
    /// Example: poll 1 takes seq 1 and poll 2 takes seq 2. Poll 2 returns first and sets
    /// _maintApplied to 2. When poll 1 returns, 1 &lt; 2, so its result is discarded. A failed
    /// check keeps the previous IsMaintenance.
    /// </summary>
    private async Task PollMaintenanceAsync()
    {
        if (_maintenanceCheck is null || _shutdown) return;
        int seq = ++_maintSeq;
        bool m;
        try { m = await _maintenanceCheck(Game.Code); }
        catch { return; }

        if (_shutdown || seq < _maintApplied) return;
        _maintApplied = seq;
        IsMaintenance = m;
        UpdateMaintenanceNote();
    }

    /// <summary>
    /// The exit-wait timer is not stopped here, but its tick sees _shutdown and stops itself.
    /// </summary>
    public void Shutdown()
    {
        _shutdown = true;
        _maintTimer?.Stop();
        _updateTimer?.Stop();
    }

    /// <summary>
    /// _maintNoteShown is the maintenance note currently on screen, or null. _statusBeforeMaint is
    /// the message to restore when maintenance ends.
    /// </summary>
    private string? _maintNoteShown;
    private string _statusBeforeMaint = "";
    /// <summary>
    /// Shows the note while in maintenance. When maintenance ends, the earlier message comes back
    /// only if the status still shows the note, so newer messages are kept. With force, tracking is
    /// reset: a caller that just overwrote the status gets the note again, and its own message
    /// becomes the one to restore.
    /// </summary>
    private void UpdateMaintenanceNote(bool force = false)
    {
        if (_maintenanceNote is null || _realmBlocked) return;
        if (force) _maintNoteShown = null;
        if (!IsMaintenance)
        {
            if (_maintNoteShown is not null && _statusMessage == _maintNoteShown)
                StatusMessage = _statusBeforeMaint;
            _maintNoteShown = null;
            return;
        }
        string note;
        // A throwing or null provider counts as no note, and then the status is left untouched.
        try { note = _maintenanceNote() ?? ""; } catch { note = ""; }
        if (string.IsNullOrWhiteSpace(note)) return;
        if (_maintNoteShown is null)
            _statusBeforeMaint = _statusMessage;
        else if (_statusMessage != _maintNoteShown)
            return;
        _maintNoteShown = note;
        StatusMessage = note;
    }

    private void StartUpdatePolling()
    {
        // One timer per view model, and none for blank panels or after Shutdown.
        if (_updateTimer is not null || IsBlank || _shutdown) return;
        _updateTimer = new DispatcherTimer { Interval = UpdatePollInterval };
        _updateTimer.Tick += async (_, _) => await PollUpdateAsync();
        _updateTimer.Start();
    }

    /// <summary>
    /// Polls run only in settled states. Error counts only when the store has an install entry,
    /// which lets a poll bring a failed panel back to Ready or UpdateAvailable.
    /// </summary>
    private bool IsIdleForPoll => State is GameRuntimeState.Ready or GameRuntimeState.UpdateAvailable
        or GameRuntimeState.Playing || (State == GameRuntimeState.Error && _store.Get(Game.StoreKey) is not null);

    /// <summary>
    /// Skipped while a poll or a busy operation is running. Idleness is checked again after the
    /// await because the user may have started a download meanwhile. Only Ready and UpdateAvailable
    /// results are applied. Exceptions are swallowed and the next tick retries.
    /// </summary>
    private async Task PollUpdateAsync()
    {
        if (_polling || IsBusy) return;
        if (!IsIdleForPoll) return;
        _polling = true;
        try
        {
            var status = await _updater.CheckAsync(Game, _versionInfo);
            if (!IsIdleForPoll) return;
            if (status.State is GameRuntimeState.Ready or GameRuntimeState.UpdateAvailable)
            {
                LatestVersion = status.LatestVersion;
                if (!string.IsNullOrEmpty(status.LocalVersion)) LocalVersion = status.LocalVersion;
                _downloadSize = status.DownloadSize;
                if (State == GameRuntimeState.Error)
                {
                    // Leaving Error replaces the outage message with the check's message, then
                    // applies the maintenance note again on top.
                    StatusMessage = status.Message ?? ""; UpdateMaintenanceNote(true);
                }
                // A running game stays Playing when no update exists. Versions and size are still
                // refreshed first.
                if (State == GameRuntimeState.Playing && status.State == GameRuntimeState.Ready)
                    return;
                // The update message appears only on the change into UpdateAvailable, not on every
                // poll.
                if (status.State == GameRuntimeState.UpdateAvailable && State != GameRuntimeState.UpdateAvailable)
                {
                    StatusMessage = Loc.T("Yeni güncelleme var. GÜNCELLE'ye bas.");
                }
                State = status.State;
            }
        }
        catch
        {
        }
        finally
        {
            _polling = false;
        }
    }

    public Task ReCheckAsync() => CheckAsync();

    /// <summary>
    /// IsBusy disables the check and locate commands and pauses update polling while this runs.
    /// Failure handling matches InitializeAsync. Afterwards the maintenance note is forced again,
    /// because this overwrote StatusMessage.
    /// </summary>
    private async Task CheckAsync()
    {
        IsBusy = true;
        try
        {
            var status = await _updater.CheckAsync(Game, _versionInfo);
            State = status.State;
            LocalVersion = status.LocalVersion ?? Loc.T("Kurulu değil");
            LatestVersion = status.LatestVersion;
            StatusMessage = status.Message ?? "";
            _downloadSize = status.DownloadSize;
            // Picks up a folder the store learned about after construction.
            if (_installDir is null)
                _installDir = _store.Get(Game.StoreKey)?.Dir;
        }
        catch (Exception)
        {
            if (_store.Get(Game.StoreKey) is null)
            {
                State = GameRuntimeState.NotInstalled;
                LocalVersion = Loc.T("Kurulu değil");
                StatusMessage = Loc.T("Sunucuya ulaşılamadı — oyun kuruluysa 'Oyun zaten yüklü mü?' ile tanıtabilirsin.");
            }
            else
            {
                State = GameRuntimeState.Error;
                StatusMessage = Loc.T("Sunuculara şu an erişilemiyor.");
            }
        }
        finally
        {
            IsBusy = false;
        }
        UpdateMaintenanceNote(true);
    }

    private void Play()
    {
        // Blocked and maintenance checks come before the State switch, so no download or launch
        // starts in those cases.
        if (_realmBlocked) { StatusMessage = RealmBlockedMessage; return; }
        if (IsMaintenance && !_maintenanceBypass) return;

        switch (State)
        {
            case GameRuntimeState.Updating:
                // RunDownloadAsync catches the cancellation and sets Paused, keeping the progress
                // value.
                _cts?.Cancel();
                break;

            case GameRuntimeState.Paused:
                // Resumes with the existing folder and _resumeState. StartDownload keeps
                // ProgressPercent because State is Paused.
                StartDownload();
                break;

            case GameRuntimeState.NotInstalled:
            {
                // A blank InstallFolderName falls back to the game name as the suggested folder.
                var folderName = string.IsNullOrWhiteSpace(Game.InstallFolderName) ? Game.Name : Game.InstallFolderName;
                var dir = _picker.Pick(Game.Name, folderName, _downloadSize);
                // The user cancelled the picker; the state stays NotInstalled.
                if (string.IsNullOrWhiteSpace(dir))
                    break;
                _installDir = dir;
                _resumeState = GameRuntimeState.NotInstalled;
                StartDownload();
                break;
            }

            case GameRuntimeState.UpdateAvailable:
                if (_installDir is null)
                    _installDir = _store.Get(Game.StoreKey)?.Dir;
                // Updating while the game runs is deferred. The button shows the game-running
                // label and is disabled until the process exits.
                if (IsGameRunning())
                {
                    WaitForGameExit();
                    break;
                }
                _resumeState = GameRuntimeState.UpdateAvailable;
                StartDownload();
                break;

            case GameRuntimeState.Ready:
            case GameRuntimeState.Playing:
                _ = PrepareAndLaunchAsync();
                break;

            default:
                // Reached from Error and other leftover states: the button retries the version
                // check.
                if (!IsBusy) _ = CheckAsync();
                break;
        }
    }

    /// <summary>
    /// Matches processes by the executable's file name, for example "bin/Game.exe" gives "Game".
    /// When the full path is known from ExeRelative and the folder, only a process at that path
    /// counts. A process whose path cannot be read is assumed to be the game.
    /// </summary>
    private bool IsGameRunning()
    {
        var exeRelative = string.IsNullOrWhiteSpace(Game.ExeRelative) ? Game.ExecutablePath : Game.ExeRelative;
        if (string.IsNullOrWhiteSpace(exeRelative)) return false;
        var name = Path.GetFileNameWithoutExtension(exeRelative);
        string? full = null;
        if (!string.IsNullOrWhiteSpace(_installDir) && !string.IsNullOrWhiteSpace(Game.ExeRelative))
            try { full = Path.GetFullPath(Path.Combine(_installDir, Game.ExeRelative)); } catch { }
        foreach (var p in Process.GetProcessesByName(name))
        {
            try
            {
                if (p.HasExited) continue;
                if (full is null) return true;
                string? path;
                try { path = p.MainModule?.FileName; } catch { return true; }
                if (path is null || string.Equals(Path.GetFullPath(path), full, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
            finally { p.Dispose(); }
        }
        return false;
    }

    private bool _waitGameExit;
    private DispatcherTimer? _exitTimer;

    /// <summary>
    /// Only a real change raises the label and CanPlay and re-evaluates PlayCommand.
    /// </summary>
    private void SetWaitGameExit(bool on)
    {
        if (_waitGameExit == on) return;
        _waitGameExit = on;
        OnPropertyChanged(nameof(PlayButtonText));
        OnPropertyChanged(nameof(CanPlay));
        PlayCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Checks once a second until the game exits, then turns the wait off and prompts for the
    /// update. Repeated calls reuse the running timer. After Shutdown, the next tick ends the wait.
    /// </summary>
    private void WaitForGameExit()
    {
        StatusMessage = Loc.T("Güncellemek için önce oyunu kapat. Oyun kapanınca GÜNCELLE butonu gelecek.");
        SetWaitGameExit(true);
        if (_exitTimer is not null) return;
        _exitTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _exitTimer.Tick += (_, _) =>
        {
            if (!_shutdown && IsGameRunning()) return;
            _exitTimer?.Stop(); _exitTimer = null;
            SetWaitGameExit(false);
            if (State == GameRuntimeState.UpdateAvailable)
                StatusMessage = Loc.T("Oyun kapandı. GÜNCELLE'ye basabilirsin.");
        };
        _exitTimer.Start();
    }

    /// <summary>
    /// A second call while a download runs is ignored. State is set to Updating before the task
    /// starts, so the button switches to pause at once.
    /// </summary>
    private void StartDownload()
    {
        if (_downloadTask is { IsCompleted: false })
            return;

        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        if (State != GameRuntimeState.Paused)
            ProgressPercent = 0;

        State = GameRuntimeState.Updating;
        IsUpdating = true;
        IsBusy = true;
        _downloadTask = RunDownloadAsync(_cts.Token);
    }

    public bool IsNotInstalled => State == GameRuntimeState.NotInstalled;

    public AsyncRelayCommand LocateExistingCommand { get; }

    /// <summary>
    /// Passes size 0 to the picker because nothing will be downloaded. The folder must exist and
    /// pass CanLaunch. The version comes from version.txt, or is "0.0.0" when that file is missing,
    /// empty or unreadable. The store is updated before CheckAsync so the check sees this install.
    /// </summary>
    private async Task LocateExistingAsync()
    {
        if (IsBusy) return;
        var folderName = string.IsNullOrWhiteSpace(Game.InstallFolderName) ? Game.Name : Game.InstallFolderName;
        var dir = _picker.Pick(Game.Name, folderName, 0);
        if (string.IsNullOrWhiteSpace(dir)) return;

        if (!Directory.Exists(dir))
        {
            StatusMessage = Loc.T("Bu diskte kurulu oyun bulunamadı. İNDİR ile yükleyebilirsin.");
            return;
        }

        if (!_launcher.CanLaunch(Game, dir))
        {
            StatusMessage = Loc.T("Klasör bulundu ama oyun dosyaları eksik görünüyor. İNDİR ile yeniden yükle.");
            return;
        }

        string ver = "0.0.0";
        try
        {
            var vpath = Path.Combine(dir, "version.txt");
            if (File.Exists(vpath))
            {
                var t = (await File.ReadAllTextAsync(vpath)).Trim();
                if (!string.IsNullOrWhiteSpace(t)) ver = t;
            }
        }
        catch { }

        _installDir = dir;
        _store.Set(Game.StoreKey, dir, ver);
        await CheckAsync();
        // Set after CheckAsync so this outcome replaces the check's message.
        StatusMessage = ver == "0.0.0" ? Loc.T("Kurulu oyun bulundu. Sürüm doğrulanamadı — GÜNCELLE ile yamaları tamamla.") : string.Format(Loc.T("Kurulu oyun doğrulandı (sürüm {0})."), ver);
    }

    /// <summary>
    /// Without a folder it returns straight to _resumeState. Cancellation ends in Paused, any other
    /// failure returns to _resumeState, and both paths clear IsUpdating and IsBusy.
    /// </summary>
    private async Task RunDownloadAsync(CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(_installDir))
        {
            State = _resumeState;
            StatusMessage = Loc.T("Kurulum klasörü belirlenmedi.");
            IsUpdating = false;
            IsBusy = false;
            return;
        }

        // Created on the UI thread, so each report is posted back to it.
        var progress = new Progress<UpdateProgress>(ShowProgress);

        try
        {
            // The 2008 game updates on a thread-pool thread with throttled progress; other games
            // run the update from here.
            if (Game.IsHero2008)
            {
                await RunUpdateInBackgroundAsync(token);
            }
            else
            {
                await _updater.UpdateAsync(Game, _installDir, _versionInfo, progress, token);
            }
            // Prefers the version the update wrote to the store, falling back to the latest known
            // version.
            LocalVersion = _store.Get(Game.StoreKey)?.Version ?? _versionInfo.LatestVersion;
            ProgressPercent = 100;
            State = GameRuntimeState.Ready;
            StatusMessage = Loc.T("Oynamaya hazır");
        }
        catch (OperationCanceledException)
        {
            State = GameRuntimeState.Paused;
        }
        catch (Exception)
        {
            State = _resumeState;
            StatusMessage = Loc.T("Sunucuya şu an erişilemiyor. Lütfen birazdan tekrar dene.");
        }
        finally
        {
            IsUpdating = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Forwards at most one report per 100 ms, but always forwards a 100% report. Example: reports
    /// at 0, 50 and 120 ms after the last forwarded one; the 50 ms report is dropped. The folder
    /// and version are copied into locals, so later field changes on the UI thread do not reach the
    /// running update.
    /// </summary>
    private Task RunUpdateInBackgroundAsync(CancellationToken token)
    {
        IProgress<UpdateProgress> ui = new Progress<UpdateProgress>(ShowProgress);
        long lastReport = 0;
        var progress = new SyncProgress<UpdateProgress>(p =>
        {
            var now = Environment.TickCount64;
            if (now - lastReport < 100 && p.Percent < 100) return;
            lastReport = now;
            ui.Report(p);
        });
        var dir = _installDir!;
        var version = _versionInfo;
        return Task.Run(() => _updater.UpdateAsync(Game, dir, version, progress, token), token);
    }

    /// <summary>
    /// Without a ticket delegate, the game launches with no extra environment; a null ticket does
    /// the same. A maintenance refusal or any other failure stops the launch.
    /// </summary>
    private async Task PrepareAndLaunchAsync()
    {
        _pendingEnv = null;
        if (_playTicket is not null)
        {
            try
            {
                // The 2008 game takes its language from its saved options; every other game uses
                // "tr".
                var gameLang = Game.IsHero2008 && !string.IsNullOrEmpty(_installDir)
                    ? Hero2008Options.Load(_installDir).Language
                    : "tr";
                var ticket = await _playTicket(gameLang);
                if (ticket is not null)
                {
                    var env = new Dictionary<string, string>();
                    // Each variable is set only when its value is present. The user and login
                    // token are only set as a pair.
                    if (!string.IsNullOrEmpty(ticket.Ticket)) env["HERO_E1_TICKET"] = ticket.Ticket;
                    if (!string.IsNullOrEmpty(ticket.DllPath)) env["HERO_E1_DLL"] = ticket.DllPath;
                    if (!string.IsNullOrEmpty(ticket.GameUser) && !string.IsNullOrEmpty(ticket.GameLoginToken))
                    {
                        env["HERO_E1_USER"] = ticket.GameUser;
                        env["HERO_E1_LOGIN"] = ticket.GameLoginToken;
                    }
                    if (gameLang == "en") env["HERO_LANG"] = "en";
                    if (Game.IsHero2008 && LauncherLink.EnvValue is { } linkV) env["HERO_E1_LINK"] = linkV;
                    if (Game.IsHero2008) env["HERO_E1_AGUI"] = "1";
                    _pendingEnv = env;
                }
            }
            catch (MaintenanceRefusedException rfx)
            {
                if (_maintenanceNote is not null && !_realmBlocked)
                {
                    if (_maintNoteShown is null || _statusMessage != _maintNoteShown)
                        _statusBeforeMaint = _statusMessage;
                    StatusMessage = rfx.Message;
                    _maintNoteShown = _statusMessage;
                }
                else
                {
                    StatusMessage = rfx.Message;
                }
                _ = PollMaintenanceAsync();
                return;
            }
            catch (Exception ex)
            {
                // InvalidOperationException messages are shown as-is; all other errors get a
                // generic message.
                StatusMessage = ex is InvalidOperationException ? ex.Message : Loc.T("Oyun başlatılamadı, lütfen tekrar dene.");
                return;
            }
        }
        LaunchGame();
    }

    private void LaunchGame()
    {
        try
        {
            // Missing game files make the panel forget the install completely: store entry, folder
            // and state.
            if (!_launcher.CanLaunch(Game, _installDir))
            {
                State = GameRuntimeState.NotInstalled;
                StatusMessage = Loc.T("Oyun dosyaları bulunamadı. Lütfen yeniden indirin.");
                _store.Remove(Game.StoreKey);
                _installDir = null;
                return;
            }
            // When a splash is shown, DoLaunch runs later from the splash.
            if (TryShowLaunchSplash()) return;
            DoLaunch();
        }
        catch (Exception)
        {
            State = GameRuntimeState.Error;
            StatusMessage = Loc.T("Oyun başlatılamadı. Dosyalar eksik olabilir, yeniden indirmeyi dene.");
        }
    }

    /// <summary>
    /// No splash when the game has neither a splash logo nor a first line. The main window is
    /// hidden. DoLaunch runs once, from whichever comes first: the splash's Finished event or a
    /// 4-second timer. Any failure returns false, so the caller launches directly.
    /// </summary>
    private bool TryShowLaunchSplash()
    {
        if (string.IsNullOrWhiteSpace(Game.SplashLogo) && string.IsNullOrWhiteSpace(Game.SplashLine1)) return false;
        try
        {
            Color? accent = null;
            // An unparsable accent leaves the splash without an accent color.
            try { accent = (Color?)ColorConverter.ConvertFromString(Game.Accent); } catch { }
            var logo = Branding.ByName(Game.SplashLogo);
            var splash = new SplashWindow(logo, Game.SplashLine1, Game.SplashLine2, accent, Game.SplashInline);
            Application.Current?.MainWindow?.Hide();
            bool done = false;
            splash.Finished += () =>
            {
                if (done) return;
                done = true;
                if (splash.IsVisible) splash.Close();
                DoLaunch();
            };
            splash.Show();
            var fallback = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            fallback.Tick += (_, _) => { fallback.Stop(); if (!done) { done = true; if (splash.IsVisible) splash.Close(); DoLaunch(); } };
            fallback.Start();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Enforces the 2008 game's options before starting it. The chosen language is remembered by
    /// process id, defaulting to "tr". The started callback gets the process only when one is
    /// returned. On failure the main window is shown again, since a splash may have hidden it.
    /// </summary>
    private void DoLaunch()
    {
        try
        {
            if (Game.IsHero2008 && !string.IsNullOrWhiteSpace(_installDir))
                Hero2008Options.EnforceAlwaysOn(_installDir);
            var proc = _launcher.Launch(Game, _installDir, _pendingEnv);
            State = GameRuntimeState.Playing;
            StatusMessage = Loc.T("Oyun başlatıldı. İstersen tekrar başlatabilirsin.");
            if (proc is not null && Game.IsHero2008 && _pendingEnv is not null)
            {
                try { ArcGuardExitNotice.RememberLanguage(proc.Id, _pendingEnv.TryGetValue("HERO_LANG", out var l) ? l : "tr"); } catch { }
            }
            if (proc is not null) _gameStarted?.Invoke(proc);
        }
        catch (Exception)
        {
            State = GameRuntimeState.Error;
            StatusMessage = Loc.T("Oyun başlatılamadı. Dosyalar eksik olabilir, yeniden indirmeyi dene.");
            Application.Current?.MainWindow?.Show();
        }
    }

    private void ShowProgress(UpdateProgress p)
    {
        ProgressPercent = p.Percent;
        // Byte counts appear only when the total is known; otherwise only the status text is
        // shown.
        ProgressText = p.TotalBytes > 0 ? $"{p.Status} · {FormatBytes(p.BytesReceived)} / {FormatBytes(p.TotalBytes)}" : p.Status;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. Example: 1572864
    /// becomes 1536 KB, then 1.5, giving "1.5 MB". Values under 1024, including negatives, stay in
    /// B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB", "TB"];
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1) { order++; len /= 1024; }
        return $"{len:0.0} {sizes[order]}";
    }

    /// <summary>
    /// A parse that throws or returns no Color uses the fallback. The parsed alpha is discarded and
    /// replaced by the alpha argument. The brush is frozen so it cannot change afterwards.
    /// </summary>
    private static SolidColorBrush CreateBrush(string hex, Color fallback, byte alpha)
    {
        Color color;
        try
        {
            color = ColorConverter.ConvertFromString(hex) is Color c ? c : fallback;
        }
        catch { color = fallback; }
        var brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }
}
