/*
 * Builds the launcher's main screen state from the signed-in account and the game list: it creates
 * one panel per game the account may see, plus shared overview, equipment, community, settings,
 * support and referral view models. The constructor wires these together through callbacks and
 * PropertyChanged handlers, so child view models can move the shell to another page and changes in
 * unread counts reach the shell's badges. Navigation goes through SelectedGame and CurrentPanel,
 * and every Select method also sets the overview and equipment flags that the menu highlights bind
 * to. Two timers and several fire-and-forget tasks run in the background: Discord status, support
 * polling, and a delayed referral start. Shutdown stops the support poll and shuts down the child
 * view models. For Hero 2008 games, a launch first asks the auth service for a play ticket and a
 * hash-checked DLL.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Models;
using Torsario.Launcher.Services;
using Torsario.Launcher.Views;

namespace Torsario.Launcher.ViewModels;

public sealed class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Used for the password reset request and for every Hero 2008 ticket and DLL download.
    /// </summary>
    private readonly IAuthService _auth;
    /// <summary>
    /// Read again at launch time rather than at construction, so a ticket and the SessionExpired
    /// event use whichever account is current then.
    /// </summary>
    private readonly ISessionService _sessionForLaunch;
    private readonly Action? _quit;
    private readonly LocalInstallStore _store;
    /// <summary>
    /// Set while a password reset request is in flight; ChangePasswordCommand's CanExecute reads
    /// it.
    /// </summary>
    private bool _pwBusy;

    // Sohbet panelinde aktif oyun (ArcherO varsayilan; Hero'da secilirse Hero).
    private bool _chatHero2008;

    public ShellViewModel(ISessionService session, IReadOnlyList<GameDefinition> games,
        IGameCatalog catalog, IUpdateService updater, IGameLauncher launcher,
        LocalInstallStore store, IInstallLocationPicker picker,
        IAuthService auth, SocialService social, UserSettingsStore userSettings,
        Action? quit = null, VoiceViewModel? voice = null,
        CommunityViewModel? community = null,
        Hero2008MaintenanceReader? hero2008Maint = null,
        SocialService? social2008 = null,
        DiscordLinkService? discord = null,
        SupportService? support = null,
        ReferralService? referral = null)
    {
        _quit = quit;
        _store = store;
        Voice = voice;
        Community = community;
        _auth = auth;
        _sessionForLaunch = session;
        // Falls back to a localized placeholder name when no account is signed in, and Initial
        // then takes the first letter of that placeholder. For example, "mira" gives the initial
        // "M"; "?" is used only if the name is empty.
        DisplayName = session.CurrentAccount?.Username ?? Loc.T("Oyuncu");
        Email = session.CurrentAccount?.Email ?? "";
        Initial = string.IsNullOrEmpty(DisplayName) ? "?" : DisplayName[..1].ToUpperInvariant();
        // Holds only the launcher staff flag. It controls launcher staff-only games and the
        // maintenance bypass for games that are not Hero 2008, while IsStaff also counts Hero 2008
        // staff.
        bool staff = session.CurrentAccount?.IsLauncherStaff == true;
        IsStaff = staff || session.CurrentAccount?.IsHero2008Staff == true;

        // Arkadaşlar paneli — kendi karakter kimliğin (ad+faction) + P2P bildirim kabulü.
        Friends = new FriendsViewModel(social, new SelectedCharacterStore("character.json"),
            session.CurrentAccount?.Username ?? "", (id, name) => ShowPlayerEquipment(id, name), false);
        // Toplam okunmamış = iki sohbet bildiriminin toplamı (oyun değiştirilince de sayılır).
        Friends.PropertyChanged += (_, e) =>
        {
            // CanUseSocial is one input to ShowUserWidget, so the widget's visibility has to be
            // raised again when it changes.
            if (e.PropertyName == nameof(FriendsViewModel.CanUseSocial))
            {
                OnPropertyChanged(nameof(ShowUserWidget));
            }
            if (e.PropertyName == nameof(FriendsViewModel.UnreadTotal))
            {
                RaiseChatUnread();
            }
        };
        // Hero oyuncusuysa ikinci sohbet (Hero 2008 arkadaşlık listesi + o oyunun P2P'si).
        if (social2008 is not null)
        {
            // The second list keeps its character choice in a separate file and opens player
            // equipment through the Hero 2008 path; the final true marks it as the Hero 2008 list.
            Friends2008 = new FriendsViewModel(social2008,
                new SelectedCharacterStore("character-hero2008.json"),
                session.CurrentAccount?.Username ?? "",
                (id, name) => ShowPlayerEquipment2008(id, name), true);
            Friends2008.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(FriendsViewModel.UnreadTotal))
                {
                    RaiseChatUnread();
                }
            };
        }
        // The command parameter is a game code string; SelectChatGame treats any value other than
        // "hero2008" as the default chat.
        SelectChatGameCommand = new RelayCommand(p => SelectChatGame(p as string));

        // Discord: bagli degilse butona basinca baglanir, bagliysa bagin
        // kaldirilmasi icin onay sorulur. Baglanma tarayicida olur; durum
        // 3 sn'de bir sorulur.
        _discord = discord;
        // The button is disabled while a link or unlink is running; DiscordClickAsync re-queries
        // this through CommandManager.
        DiscordCommand = new AsyncRelayCommand(DiscordClickAsync, () => !_discordBusy);
        // Started without awaiting, so the menu text starts as the "connect" text until the first
        // status reply arrives. A failed status call leaves that text as it is.
        _ = RefreshDiscordAsync();

        // Destek: okunmamış yanıtlar 60 sn'de bir yoklanır; yeni yanıt gelirse
        // oyuncuya topluluk bildirimiyle haber verilir.
        if (support is not null)
        {
            Models.Account? supportAccount = session.CurrentAccount;
            // The predicate returns true only while the same Account instance that existed at
            // construction is still current. After a logout or an account switch, it reports false
            // to the support view model.
            Support = new SupportViewModel(support, () => ReferenceEquals(session.CurrentAccount, supportAccount));
            Support.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SupportViewModel.UnreadCount))
                {
                    // The badge on the account icon is derived from Support.HasUnread, so any
                    // change in the unread count re-raises it.
                    OnPropertyChanged(nameof(HasAccountBadge));
                }
            };
            // Polls every 60 seconds, and also once right away, so the badge is filled without
            // waiting for the first tick.
            _supportPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            _supportPoll.Tick += async (_, _) => await PollSupportAsync();
            _supportPoll.Start();
            _ = PollSupportAsync();
        }
        CloseSupportCommand = new RelayCommand(CloseSupport);

        // Arkadaş getir: yalnızca oturum varken; panel biraz sonra başlatılır.
        if (referral is not null && referral.HasSession)
        {
            Models.Account? refAccount = session.CurrentAccount;
            if (refAccount is not null)
            {
                Referral = new ReferralViewModel(referral, refAccount.Username,
                    () => ReferenceEquals(session.CurrentAccount, refAccount));
                ReferralViewModel refVm = Referral;
                // A one-shot timer: the first tick stops it and then starts the referral panel, so
                // StartAsync runs once, about 2.5 seconds after the shell is built.
                System.Windows.Threading.DispatcherTimer refStart = new()
                {
                    Interval = TimeSpan.FromSeconds(2.5)
                };
                refStart.Tick += (_, _) =>
                {
                    refStart.Stop();
                    refVm.StartAsync();
                };
                refStart.Start();
            }
        }

        // İlan panosu rozet + popup aynı FriendsVm'i kullansın (bir yükleme).
        if (Community is not null)
        {
            Community.FriendsVm = Friends;
        }

        // Bildirimdeki çağrı → topluluk sayfasını aç.
        if (Community is not null)
        {
            Community.NavigateToCall += () => SelectCommunity();
        }

        // Takes the Hero install state from the local store at startup. SelectOverview,
        // SelectCommunity and ReinstallGameAsync refresh it later.
        Friends.IsHeroInstalled = HeroInstalled();

        // Karakter değişirse sesi bırak, odaya o yeni isimle tekrar katıl.
        if (Community is not null)
        {
            CommunityViewModel? comm = Community;
            VoiceViewModel? voiceVm = Voice;
            Friends.CharacterChanged += () =>
            {
                // Both voice paths are left before the community reload, so the room is rejoined
                // under the new character name instead of keeping the old identity.
                if (comm.InVoice)
                {
                    comm.LeaveVoiceCommand.Execute(null);
                }
                if (voiceVm is not null && voiceVm.IsConnected)
                {
                    voiceVm.LeaveCommand.Execute(null);
                }
                _ = comm.ReloadForIdentityAsync();
            };
        }

        // Filled by the loop below. The Equipment callback reads it when it runs, not now, so it
        // sees every panel added later.
        var allPanels = new ObservableCollection<GamePanelViewModel>();
        string? shellAccount = session.CurrentAccount?.Username;
        string? shellToken = auth.Hero2008Token;

        // The callback selects the first game panel when there is one; with no visible games, it
        // does nothing.
        Equipment = new EquipmentViewModel(social, new HeroIconService(store, "hero", "Hero Online"), () =>
        {
            if (allPanels.Count > 0)
            {
                SelectedGame = allPanels[0];
            }
        });

        // Prefers a Hero 2008 game open to everyone and falls back to a staff-only one. Its store
        // key and folder name set up the icon service for the Hero 2008 equipment view.
        GameDefinition? hero2008Game = games.FirstOrDefault(x => x.IsHero2008 && !x.StaffOnly)
            ?? games.FirstOrDefault(x => x.IsHero2008);
        if (social2008 is not null && hero2008Game is not null)
        {
            Equipment2008 = new EquipmentViewModel(social2008,
                new HeroIconService(store, hero2008Game.StoreKey,
                    string.IsNullOrWhiteSpace(hero2008Game.InstallFolderName) ? "Hero 2008" : hero2008Game.InstallFolderName),
                () =>
                {
                    // Finds the game panel that shares Equipment2008, opens it and switches to its
                    // first tab. If no such panel was built, for example because the game was
                    // filtered out as staff-only, the callback does nothing.
                    GamePanelViewModel? heroPanel = Games.FirstOrDefault(p =>
                        p.Game.IsHero2008 && ReferenceEquals(p.EquipmentVm, Equipment2008));
                    if (heroPanel is null)
                    {
                        return;
                    }

                    SelectedGame = heroPanel;
                    heroPanel.SelectedTab = 0;
                },
                EquipmentOptions.Hero2008);
        }

        // Hero 2008 games check this flag for visibility and maintenance bypass; all other games
        // check the launcher staff flag.
        bool hero2008Staff = session.CurrentAccount?.IsHero2008Staff == true;

        foreach (GameDefinition g in games)
        {
            // A staff-only game is shown only to the matching kind of staff. For example, a
            // launcher staff member without the Hero 2008 flag sees launcher staff-only games but
            // not a staff-only Hero 2008 entry.
            if (g.StaffOnly && !(g.IsHero2008 ? hero2008Staff : staff))
            {
                continue;
            }

            // Only Hero 2008 panels get a ticket step before launch; other games pass null and
            // launch without one.
            Func<string, Task<LaunchTicket>>? ticketFunc = g.IsHero2008
                ? PrepareHero2008LaunchAsync
                : null;

            // Without a Hero 2008 token, the panel is marked as realm-blocked, and its maintenance
            // check is removed below.
            bool hero2008RealmBlocked = g.IsHero2008 && string.IsNullOrEmpty(auth.Hero2008Token);

            // The heartbeat is attached only when the code is exactly "hero2008", not whenever the
            // IsHero2008 flag is set. It uses the account name and token captured when the shell
            // was built, and falls back to the current values if those were null.
            Action<System.Diagnostics.Process>? afterProcess = g.Code == "hero2008"
                ? p => ArcGuardHeartbeat.Start(g.Code, p, auth,
                    shellAccount ?? session.CurrentAccount?.Username,
                    shellToken ?? auth.Hero2008Token)
                : null;

            // The default check asks the social service about maintenance for each game code; the
            // Hero 2008 branch replaces it.
            Func<string, Task<bool>>? maintenanceCheck = gc => social.GetMaintenanceAsync(gc);

            Func<string>? maintenanceMessageProvider = null;
            bool maintenanceBypass = false;
            if (g.IsHero2008)
            {
                Hero2008MaintenanceReader? reader = hero2008Maint;
                if (!hero2008RealmBlocked && reader is not null)
                {
                    // With a reader present, Hero 2008 maintenance comes from the reader instead
                    // of the social service, and the game code argument is ignored. Hero 2008
                    // staff get the bypass, and their message says they can enter as an admin;
                    // everyone else sees the reader's last message.
                    maintenanceCheck = _ => reader.IsOnAsync();
                    maintenanceBypass = hero2008Staff;
                    maintenanceMessageProvider = maintenanceBypass
                        ? () => Loc.T("Bakım modu açık — yönetici olarak girebilirsin.")
                        : () => Hero2008MaintenanceReader.DisplayMessage(reader.Last);
                }
                else
                {
                    maintenanceCheck = null;
                }
            }
            else if (staff)
            {
                // Launcher staff can bypass maintenance on games that are not Hero 2008, while
                // those games keep the social-service check.
                maintenanceBypass = true;
                maintenanceMessageProvider = () => Loc.T("Bakım modu açık — yönetici olarak girebilirsin.");
            }

            // Hero 2008 panels share Equipment2008, which exists only when social2008 and a Hero
            // 2008 game are both present. All other panels share the main Equipment view model.
            EquipmentViewModel gameEquipmentVm = g.IsHero2008 ? Equipment2008! : Equipment;

            allPanels.Add(new GamePanelViewModel(
                g,
                catalog,
                updater,
                launcher,
                store,
                picker,
                gameEquipmentVm,
                maintenanceCheck,
                gc => social.GetPatchListAsync(gc),
                (gc, id) => social.GetPatchTextAsync(gc, id),
                community,
                ticketFunc,
                hero2008RealmBlocked,
                afterProcess,
                maintenanceBypass,
                maintenanceMessageProvider));
        }

        // Games is the same collection the constructor filled, in the order the game definitions
        // were given.
        Games = allPanels;
        // The overview gets a callback that simply sets SelectedGame, so picking a game there goes
        // through the same setter as the side menu.
        Overview = new OverviewViewModel(session, Games, g => SelectedGame = g);
        SelectOverviewCommand = new RelayCommand(SelectOverview);
        SelectEquipmentCommand = new RelayCommand(SelectEquipment);
        SelectCommunityCommand = new RelayCommand(SelectCommunity);
        LogoutCommand = new RelayCommand(() => LogoutRequested?.Invoke());
        ChangePasswordCommand = new AsyncRelayCommand(ChangePasswordAsync, () => !_pwBusy);
        // Settings can repatch or reinstall a game by code; both methods end by closing settings
        // and selecting that game's panel.
        Settings = new SettingsViewModel(userSettings, store,
            code => RepatchGameAsync(code),
            code => ReinstallGameAsync(code));
        // The microphone test is stopped before the settings overlay closes, so it does not keep
        // running while settings are hidden.
        CloseSettingsCommand = new RelayCommand(() => { Settings.StopMicTest(); IsSettingsOpen = false; });
        CloseVoiceCommand = new RelayCommand(() => IsVoiceOpen = false);
        // The quit callback runs only if GameRunningGuard.ConfirmExit returns true; a null
        // callback makes the confirmed quit a no-op.
        QuitCommand = new RelayCommand(() => { if (GameRunningGuard.ConfirmExit()) _quit?.Invoke(); });

        // The shell starts on the overview, with the overview flag set to match, because the
        // SelectedGame setter has not run yet.
        _currentPanel = Overview;
        _isOverviewSelected = true;
    }

    public event Action? LogoutRequested;

    /// <summary>
    /// The arguments are the current account's username, which may be null, and the message that is
    /// shown to the player.
    /// </summary>
    public event Action<string?, string>? SessionExpired;

    public string DisplayName { get; }
    public string Email { get; }
    public string Initial { get; }
    public bool IsStaff { get; }
    public OverviewViewModel Overview { get; }
    public EquipmentViewModel Equipment { get; }
    public EquipmentViewModel? Equipment2008 { get; }
    public FriendsViewModel Friends { get; }
    public FriendsViewModel? Friends2008 { get; }

    /// <summary>Hero 2008 sohbeti var mı (ikinci arkadaşlık listesi).</summary>
    public bool HasHero2008Chat => Friends2008 is not null;

    /// <summary>Sohbet panelinin gösterdiği liste: hangi oyun seçiliyse onun
    /// arkadaşlık listesi + o P2P'si.</summary>
    public FriendsViewModel ChatVm => _chatHero2008 && Friends2008 is not null ? Friends2008 : Friends;

    /// <summary>
    /// Falls back to the default chat whenever the second list does not exist, even if the flag is
    /// set.
    /// </summary>
    public bool IsChatArchero => !_chatHero2008 || Friends2008 is null;
    public bool IsChatHero2008 => !IsChatArchero;
    public RelayCommand SelectChatGameCommand { get; }

    private void SelectChatGame(string? game)
    {
        // Hero is selected only when the code matches "hero2008", ignoring case, and a second list
        // exists. Calls that do not change the selection return early and raise nothing.
        bool hero = string.Equals(game, "hero2008", StringComparison.OrdinalIgnoreCase)
            && Friends2008 is not null;
        if (hero == _chatHero2008)
        {
            return;
        }

        _chatHero2008 = hero;
        // Hero 2008 listesinin yoklaması yalnız o sohbet seçiliyken açık.
        if (Friends2008 is not null)
        {
            // Polling is switched on or off at the same moment as the selection, so only the
            // visible second list polls.
            Friends2008.PollingEnabled = hero;
        }
        OnPropertyChanged(nameof(ChatVm));
        OnPropertyChanged(nameof(IsChatArchero));
        OnPropertyChanged(nameof(IsChatHero2008));
    }

    /// <summary>Toplam okunmamış = iki sohbet bildiriminin toplamı. Zil/kapı buna bağlı.</summary>
    public int ChatUnreadTotal => Friends.UnreadTotal + (Friends2008?.UnreadTotal ?? 0);
    public bool HasChatUnread => ChatUnreadTotal > 0;
    /// <summary>
    /// Caps the badge text. For example, 7 unread gives "7", and 150 gives "99+".
    /// </summary>
    public string ChatUnreadText => ChatUnreadTotal > 99 ? "99+" : ChatUnreadTotal.ToString();

    /// <summary>
    /// All three badge properties derive from the two lists' UnreadTotal, so each count change
    /// raises all three.
    /// </summary>
    private void RaiseChatUnread()
    {
        OnPropertyChanged(nameof(ChatUnreadTotal));
        OnPropertyChanged(nameof(HasChatUnread));
        OnPropertyChanged(nameof(ChatUnreadText));
    }

    // === Discord ===
    private readonly DiscordLinkService? _discord;
    private bool _discordBusy;
    /// <summary>
    /// Starts as neither available nor linked with an empty name, which keeps the menu item hidden
    /// until a status reply says otherwise.
    /// </summary>
    private DiscordLinkState _discordState = new(false, false, "");

    /// <summary>
    /// The menu item appears only when the Discord service has a session and the last status
    /// reported the feature as available.
    /// </summary>
    public bool ShowDiscord => _discord?.HasSession == true && _discordState.Available;
    // Bağlıyken "Discord: <ad>", bağlanırken bekleme yazısı, değilken "Discord'u bağla".
    public bool DiscordLinked => _discordState.Linked;
    /// <summary>
    /// Linked status takes precedence over busy. For example, after a successful link the menu
    /// shows the Discord name, even while the finally block is still clearing the busy flag.
    /// </summary>
    public string DiscordMenuText =>
        _discordState.Linked ? string.Format(Loc.T("Discord: {0}"), _discordState.Name)
        : _discordBusy ? Loc.T("Discord bekleniyor…")
        : Loc.T("Discord'u bağla");

    public AsyncRelayCommand DiscordCommand { get; }

    /// <summary>
    /// Replaces the whole state and raises every property derived from it.
    /// </summary>
    private void SetDiscord(DiscordLinkState s)
    {
        _discordState = s;
        OnPropertyChanged(nameof(ShowDiscord));
        OnPropertyChanged(nameof(DiscordLinked));
        OnPropertyChanged(nameof(DiscordMenuText));
    }

    /// <summary>
    /// Does nothing without a service or a session. A failed status call is swallowed, so the
    /// previous state stays in place.
    /// </summary>
    private async Task RefreshDiscordAsync()
    {
        if (_discord is null || !_discord.HasSession)
        {
            return;
        }

        try
        {
            SetDiscord(await _discord.GetStatusAsync());
        }
        catch
        {
        }
    }

    /// <summary>
    /// When linked, the click asks for confirmation and unlinks, then refreshes. When not linked,
    /// it opens the link URL in the browser and polls until the link succeeds. The finally block
    /// clears the busy flag on every exit path, including an early return or an exception.
    /// </summary>
    private async Task DiscordClickAsync()
    {
        if (_discord is null || _discordBusy)
        {
            return;
        }
        _discordBusy = true;
        // Forces WPF to re-evaluate the command's CanExecute now, so the button disables right
        // away instead of waiting for the next input event.
        CommandManager.InvalidateRequerySuggested();
        OnPropertyChanged(nameof(DiscordMenuText));
        try
        {
            if (_discordState.Linked)
            {
                // Bağı kaldırmadan önce onay iste.
                if (ConfirmWindow.Ask(
                        Loc.T("Discord bağı kaldırılsın mı?"),
                        string.Format(Loc.T("Hesabının {0} Discord hesabıyla bağı kalkacak ve Oyuncu rolün geri alınacak."), _discordState.Name),
                        Loc.T("Bağı Kaldır"), true))
                {
                    // Refreshes only after the unlink call returns, so the menu reflects what the
                    // server reports. Declining the confirmation changes nothing.
                    await _discord.UnlinkAsync();
                    await RefreshDiscordAsync();
                }
                return;
            }

            string? url = await _discord.GetLinkUrlAsync();
            // No URL means no link can start; a refresh then brings the menu back in line with the
            // server.
            if (url is null)
            {
                await RefreshDiscordAsync();
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // If the browser cannot be opened, no polling happens, and finally resets the busy
                // state.
                return;
            }

            // Oyuncu yetkilendirmeyi bitirene kadar 3 sn'de bir sor; en fazla 3 dakika.
            for (int i = 0; i < 60; i++)
            {
                // 60 tries at 3000 ms each give the 3-minute limit. If it runs out, the loop ends
                // without updating the state, and the menu keeps the unlinked text.
                await Task.Delay(3000);
                DiscordLinkState s = await _discord.GetStatusAsync();
                if (s.Linked)
                {
                    SetDiscord(s);
                    return;
                }
            }
        }
        finally
        {
            _discordBusy = false;
            CommandManager.InvalidateRequerySuggested();
            OnPropertyChanged(nameof(DiscordMenuText));
        }
    }
    public ObservableCollection<GamePanelViewModel> Games { get; }
    public SettingsViewModel Settings { get; }
    public VoiceViewModel? Voice { get; }
    public CommunityViewModel? Community { get; }

    private bool _isSettingsOpen;
    public bool IsSettingsOpen
    {
        get => _isSettingsOpen;
        set => SetProperty(ref _isSettingsOpen, value);
    }
    /// <summary>
    /// Hero state in settings is refreshed each time, just before the overlay opens.
    /// </summary>
    public void OpenSettings()
    {
        Settings.RefreshHeroState();
        IsSettingsOpen = true;
    }

    private bool _isVoiceOpen;
    public bool IsVoiceOpen
    {
        get => _isVoiceOpen;
        set => SetProperty(ref _isVoiceOpen, value);
    }
    public void OpenVoice() => IsVoiceOpen = true;

    private object? _currentPanel;
    public object? CurrentPanel
    {
        get => _currentPanel;
        private set
        {
            // ShowUserWidget depends on the current panel, so it is raised only when the panel
            // actually changes.
            if (!SetProperty(ref _currentPanel, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowUserWidget));
        }
    }

    /// <summary>
    /// Kullanıcı widget'ı (zil + arkadaşlar) yalnız ilan panosu açıkken ve
    /// sosyal özellikler kullanılabilirken gösterilir.
    /// </summary>
    public bool ShowUserWidget =>
        Friends.CanUseSocial && Community is not null && ReferenceEquals(_currentPanel, Community);

    private GamePanelViewModel? _selectedGame;
    public GamePanelViewModel? SelectedGame
    {
        get => _selectedGame;
        set
        {
            // Only a non-null game moves the view. Setting null just clears the selection, and the
            // Select methods then set CurrentPanel and the flags themselves.
            if (SetProperty(ref _selectedGame, value) && value is not null)
            {
                CurrentPanel = value;
                IsOverviewSelected = false;
                IsEquipmentSelected = false;
            }
        }
    }

    private bool _isOverviewSelected;
    public bool IsOverviewSelected
    {
        get => _isOverviewSelected;
        private set => SetProperty(ref _isOverviewSelected, value);
    }

    private bool _isEquipmentSelected;
    public bool IsEquipmentSelected
    {
        get => _isEquipmentSelected;
        private set => SetProperty(ref _isEquipmentSelected, value);
    }

    public RelayCommand SelectOverviewCommand { get; }
    public RelayCommand SelectEquipmentCommand { get; }
    public RelayCommand SelectCommunityCommand { get; }
    public RelayCommand LogoutCommand { get; }
    public RelayCommand QuitCommand { get; }
    public AsyncRelayCommand ChangePasswordCommand { get; }
    public RelayCommand CloseSettingsCommand { get; }
    public RelayCommand CloseVoiceCommand { get; }

    private string? _changePasswordMessage;
    public string? ChangePasswordMessage
    {
        get => _changePasswordMessage;
        private set
        {
            if (SetProperty(ref _changePasswordMessage, value))
            {
                OnPropertyChanged(nameof(HasChangePasswordMessage));
            }
        }
    }
    public bool HasChangePasswordMessage => !string.IsNullOrEmpty(ChangePasswordMessage);

    private async Task ChangePasswordAsync()
    {
        // With no e-mail on the account, it shows a message and never sets the busy flag or calls
        // the service.
        if (string.IsNullOrWhiteSpace(Email))
        {
            ChangePasswordMessage = Loc.T("Hesabında kayıtlı e-posta bulunamadı.");
            return;
        }

        _pwBusy = true;
        ChangePasswordMessage = Loc.T("Gönderiliyor...");
        try
        {
            // The text returned by the service is shown to the user as is; any exception is
            // replaced with a generic "servers unreachable" message.
            ChangePasswordMessage = await _auth.RequestPasswordResetAsync(Email, "");
        }
        catch (Exception)
        {
            ChangePasswordMessage = Loc.T("Sunuculara şu an erişilemiyor.");
        }
        finally
        {
            _pwBusy = false;
        }
    }

    /// <summary>
    /// Panels are initialized one after another in Games order, and each waits for the previous one
    /// to finish.
    /// </summary>
    public async void Initialize()
    {
        foreach (GamePanelViewModel game in Games)
        {
            await game.InitializeAsync();
        }
    }

    private async Task RepatchGameAsync(string code)
    {
        // Nothing happens for a game with no install record.
        InstallInfo? rec = _store.Get(code);
        if (rec is null)
        {
            return;
        }

        // Keeps the install directory but records its version as "0.0.0", then has the panel
        // re-run its check against that recorded version.
        _store.Set(code, rec.Dir, "0.0.0");
        GamePanelViewModel? game = Games.FirstOrDefault(g => g.Code == code);
        if (game is not null)
        {
            await game.ReCheckAsync();
            Settings.StopMicTest();
            IsSettingsOpen = false;
            SelectedGame = game;
        }
    }

    /// <summary>
    /// Deletes the install folder recursively on a thread-pool thread so the UI does not block,
    /// then forgets the install record. The panel's re-check then runs without the record.
    /// </summary>
    private async Task ReinstallGameAsync(string code)
    {
        InstallInfo? rec = _store.Get(code);
        if (rec is not null && !string.IsNullOrWhiteSpace(rec.Dir) && Directory.Exists(rec.Dir))
        {
            await Task.Run(() => Directory.Delete(rec.Dir, true));
        }
        _store.Remove(code);
        // Only the "hero" code affects the friends list's install flag, which matches what
        // HeroInstalled reads.
        if (code == "hero")
        {
            Friends.IsHeroInstalled = false;
        }
        GamePanelViewModel? game = Games.FirstOrDefault(g => g.Code == code);
        if (game is not null)
        {
            await game.ReCheckAsync();
            Settings.StopMicTest();
            IsSettingsOpen = false;
            SelectedGame = game;
        }
    }

    /// <summary>Destek talepleri; okunmamış moderatör yanıtı hesap ikonunda
    /// rozet olarak durur.</summary>
    public SupportViewModel? Support { get; }

    /// <summary>Hesap popup'ındaki "Arkadaş getir" paneli.</summary>
    public ReferralViewModel? Referral { get; }

    /// <summary>Hesap popup'ı açılınca Arkadaş getir durumu yenilenir.</summary>
    public void OnAccountMenuOpened() => Referral?.RefreshAsync(false);
    public bool IsSupportOpen
    {
        get => _isSupportOpen;
        private set => SetProperty(ref _isSupportOpen, value);
    }
    public RelayCommand CloseSupportCommand { get; }

    /// <param name="feedback">true → geri bildirim modları, false → destek talebi modları.</param>
    public void OpenSupport(bool feedback)
    {
        // Without a support service, the call is ignored; otherwise the mode is passed to the
        // panel before it is shown.
        if (Support is null)
        {
            return;
        }

        Support.Open(feedback);
        IsSupportOpen = true;
    }

    /// <summary>Diğer sayfalardan "destek iste" / "geri bildirim"
    /// kısayolları — kind: "support"|"feedback".</summary>
    public void OpenTicket(string kind) => OpenSupport(kind == "feedback");

    private void CloseSupport()
    {
        // The flag is cleared before Support.Closed runs, so a support poll during that call
        // already sees the panel as closed.
        IsSupportOpen = false;
        Support?.Closed();
    }

    private bool _isSupportOpen;
    private readonly DispatcherTimer? _supportPoll;

    /// <summary>
    /// Reads the support view model's HasUnread, which UnreadCount changes re-raise through the
    /// constructor's handler.
    /// </summary>
    public bool HasAccountBadge => Support?.HasUnread == true;

    private async Task PollSupportAsync()
    {
        if (Support is null)
        {
            return;
        }

        // The count from before the poll is kept so a rise can be detected. A failed poll returns
        // quietly and leaves the badge as it was.
        int before = Support.UnreadCount;
        int after;
        try
        {
            after = await Support.PollUnreadAsync();
        }
        catch
        {
            return;
        }

        // Yeni yanıt geldiyse ve panel kapalıyken: panel kendiliğinden açılmaz,
        // topluluk bildirimiyle haber verilir.
        if (after > before && !IsSupportOpen)
        {
            Community?.RaiseNotify(Loc.T("Destek"), Loc.T("Destek talebine yanıt geldi."));
        }
    }

    /// <summary>
    /// The Hero game counts as installed only when its record exists, has a non-blank directory,
    /// and that directory exists on disk.
    /// </summary>
    private bool HeroInstalled()
    {
        InstallInfo? rec = _store.Get("hero");
        return rec is not null && !string.IsNullOrWhiteSpace(rec.Dir) && Directory.Exists(rec.Dir);
    }

    private void SelectOverview()
    {
        Friends.IsHeroInstalled = HeroInstalled();
        // SelectedGame is cleared first, since its setter ignores null; the overview panel and
        // flags are then set by hand.
        SelectedGame = null;
        CurrentPanel = Overview;
        IsOverviewSelected = true;
        IsEquipmentSelected = false;
    }

    private void SelectEquipment()
    {
        SelectedGame = null;
        CurrentPanel = Equipment;
        IsOverviewSelected = false;
        IsEquipmentSelected = true;
        // Starts loading the equipment page without awaiting it, after the page is already shown.
        Equipment.LoadAsync();
    }

    private void SelectCommunity()
    {
        // With no community view model, the call does nothing, which also makes the notification
        // callback from the constructor safe to keep.
        if (Community is null)
        {
            return;
        }
        Friends.IsHeroInstalled = HeroInstalled(); // Overview gibi
        SelectedGame = null;
        CurrentPanel = Community;
        IsOverviewSelected = false;
        IsEquipmentSelected = false;
        Community.LoadAsync();
    }

    /// <summary>
    /// Called from the main friends list; it shows the chosen player on the shared Equipment page.
    /// </summary>
    public void ShowPlayerEquipment(int id, string name)
    {
        SelectedGame = null;
        CurrentPanel = Equipment;
        IsOverviewSelected = false;
        IsEquipmentSelected = true;
        Equipment.ShowPlayerAsync(id, name);
    }

    /// <summary>Hero 2008 arkadaş listesinden bir oyuncunun ekipmanını aç:
    /// Hero 2008 paneli varsa onun içinde, yoksa ekipman sayfasında.</summary>
    public void ShowPlayerEquipment2008(int id, string name)
    {
        // A missing Hero 2008 equipment view model or a non-positive id makes the call a no-op.
        if (Equipment2008 is null || id <= 0)
        {
            return;
        }

        // Same lookup as the Equipment2008 callback: the panel that shares Equipment2008. The
        // player is shown inside that panel when it exists, and on a standalone equipment page
        // otherwise.
        GamePanelViewModel? heroPanel = Games.FirstOrDefault(p =>
            p.Game.IsHero2008 && ReferenceEquals(p.EquipmentVm, Equipment2008));
        if (heroPanel is not null)
        {
            SelectedGame = heroPanel;
            CurrentPanel = heroPanel;
            IsOverviewSelected = false;
            IsEquipmentSelected = false;
            heroPanel.ShowPlayerEquipment(id, name);
            return;
        }

        SelectedGame = null;
        CurrentPanel = Equipment2008;
        IsOverviewSelected = false;
        IsEquipmentSelected = true;
        Equipment2008.ShowPlayerAsync(id, name);
    }

    public void Shutdown()
    {
        // The support poll is stopped first, so no tick fires while the child view models are
        // shutting down.
        _supportPoll?.Stop();
        // Oturum kapanınca ses odalarından da çık (ses servisleri uygulama boyunca yaşar).
        if (Community?.InVoice == true) Community.LeaveVoiceCommand.Execute(null);
        if (Voice?.IsConnected == true) Voice.LeaveCommand.Execute(null);
        Support?.Shutdown();
        Referral?.Shutdown();
        foreach (GamePanelViewModel game in Games)
        {
            game.Shutdown();
        }
    }

    /// <summary>
    /// Hero 2008: sunucudan oyun bileti al. Reddedilirse (oturum bitti, bakım,
    /// makine sınırı) oyun açılmaz. Kabul edilince oyun DLL'i (ve varsa
    /// WebView2Loader) hash doğrulamasıyla indirilir.
    /// </summary>
    private async Task<LaunchTicket> PrepareHero2008LaunchAsync(string language)
    {
        // A null result is treated as the server being unreachable and aborts the launch with that
        // message.
        PlayTicketResult t = await _auth.GetPlayTicketAsync(language) ?? throw new InvalidOperationException(
            Loc.T("Sunucuya ulaşılamadı, lütfen tekrar dene."));

        // Refusal codes are compared ignoring case. Session expiry first raises SessionExpired
        // with the current username, then throws, so the game is not started.
        if (string.Equals(t.RefusedCode, "session_expired", StringComparison.OrdinalIgnoreCase))
        {
            string message = string.IsNullOrWhiteSpace(t.RefusedMessage)
                ? Loc.T("Oturumun sona erdi. Lütfen tekrar giriş yap.")
                : t.RefusedMessage;
            SessionExpired?.Invoke(_sessionForLaunch.CurrentAccount?.Username, message);
            throw new InvalidOperationException(message);
        }

        if (string.Equals(t.RefusedCode, "maintenance", StringComparison.OrdinalIgnoreCase))
        {
            // Maintenance uses its own exception type, so callers can handle it differently from
            // other refusals.
            throw new MaintenanceRefusedException(
                Loc.T("Sunucu bakımda. Lütfen daha sonra tekrar dene."));
        }

        if (string.Equals(t.RefusedCode, "machine_limit", StringComparison.OrdinalIgnoreCase))
        {
            // Uses the server's message when one is sent; otherwise it shows the localized
            // two-account limit text.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(t.RefusedMessage)
                ? Loc.T("Bu bilgisayardan en fazla 2 hesapla oyuna girilebilir.")
                : t.RefusedMessage);
        }

        // Both the DLL URL and its hash must be present before anything is downloaded.
        if (string.IsNullOrEmpty(t.DllUrl) || string.IsNullOrEmpty(t.DllSha256))
        {
            throw new InvalidOperationException(
                Loc.T("Oyun dosyası sunucuda hazır değil, lütfen daha sonra tekrar dene."));
        }

        // The auth service downloads the DLL and checks it against the given SHA-256 hash; a null
        // path aborts the launch.
        string dllPath = await _auth.DownloadPlayDllAsync(t.DllUrl, t.DllSha256)
            ?? throw new InvalidOperationException(
                Loc.T("Oyun dosyası indirilemedi, lütfen tekrar dene."));

        // WebView2Loader.dll — sunucu veriyorsa oyun DLL'inin yanına indir;
        // başarısız olursa sessizce geç.
        if (!string.IsNullOrEmpty(t.WV2LoaderUrl) && !string.IsNullOrEmpty(t.WV2LoaderSha256))
        {
            try
            {
                await _auth.DownloadWebView2LoaderAsync(
                    t.WV2LoaderUrl, t.WV2LoaderSha256, dllPath);
            }
            catch
            {
            }
        }

        Models.Account? a = _sessionForLaunch.CurrentAccount;
        // The ticket is passed on only when the server marks it as required; otherwise the launch
        // ticket carries null. The account name and game login token are read at this point, not
        // when the shell was built.
        return new LaunchTicket(t.Required ? t.Ticket : null, dllPath,
            a?.Username, a?.GameLoginToken);
    }
}
