/*
 * Backs a social panel for one launcher user. It fetches characters, friends and conversation
 * partners from the social service and keeps them in observable collections, with derived online
 * and friend subsets and unread counters. The constructor wires the commands and timers. InitAsync
 * loads the characters, picks the active one and then loads the lists. A 3-second timer then
 * either retries that load or refreshes the lists and polls the open chat. The active character id
 * on the service scopes every later call, and _lastMessageId is the cursor for incremental message
 * polling.
 */
using System.Collections.ObjectModel;
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Torsario.Launcher.ViewModels;

/// <summary>
/// Discord benzeri arkadaş paneli: arkadaş ekleme (tam eşleşme adıyla),
/// liste (çevrimiçi/çevrimdışı) ve arkadaşlar arası 1'e 1 mesajlaşma.
/// Sunucu = eşleşmenin ve mesajların kaynağı; veriyi periyodik çekiyoruz.
///
/// Konuşanlar (PM), listede kalıcı arkadaşlarla aynı yere karışmaz: PM'de sohbet
/// etmek arkadaş eklemeyi gerektirmez (pm sunucusundaki yön-bağımsız whitelist).
/// Çevrimiçi/Arkadaşlar/Beklemede sekmeleri yalnızca listede olanları gösterir;
/// Konuşanlar sekmesi ise pm sunucusundan her zaman gelen PM konuşanlarını
/// (&lt;Conversations/&gt;) gösterir. Ekle sekmesi EN SON'da ve rozetsiz kalır.
/// </summary>
public sealed class FriendsViewModel : ObservableObject
{
    /// <summary>
    /// Shared service whose ActiveCharId and ActiveCharName this class writes on load and on
    /// character switch; later friend, conversation, poll and profile calls here run against that
    /// character.
    /// </summary>
    private readonly SocialService _social;
    private readonly SelectedCharacterStore _charStore;
    private readonly string _username;
    /// <summary>
    /// Three-second polling timer, started in the constructor whether or not polling is enabled;
    /// TickAsync decides on each tick whether to do anything.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Restarted on every SearchQuery change, so a search runs only after 280 ms without further
    /// edits.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;
    private readonly Action<int, string>? _onShowEquipment;
    /// <summary>
    /// Pins are stored per active character and per conversation partner id, so switching
    /// characters shows that character's own pins.
    /// </summary>
    private readonly PinnedConversationStore _pinStore = new();
    /// <summary>
    /// Highest message id already appended to Messages for the open chat, sent as the "since"
    /// cursor to PollAsync; reset to 0 when a chat opens or the character changes so the full
    /// history reloads.
    /// </summary>
    private long _lastMessageId;
    private bool _initialized;
    private readonly bool _hero2008;
    private bool _pollingEnabled;
    /// <summary>
    /// Set at the start of InitAsync and cleared again on its failure paths; TickAsync retries
    /// initialization only while this is false.
    /// </summary>
    private bool _everLoaded;

    // ---- Dışarıya -------------------------------------------------------
    public ObservableCollection<CharacterItem> Characters { get; } = new();
    /// <summary>
    /// Holds only friends who are not also conversation partners; RefreshFriendsAsync removes any
    /// friend whose id is in the conversation list, so a person sits in at most one of Friends and
    /// Conversations.
    /// </summary>
    public ObservableCollection<FriendItem> Friends { get; } = new();
    public ObservableCollection<FriendItem> Conversations { get; } = new();
    public ObservableCollection<SearchItem> SearchResults { get; } = new();
    public ObservableCollection<MessageItem> Messages { get; } = new();
    /// <summary>
    /// Rebuilt by RebuildOnline from both Conversations and Friends; it holds the same FriendItem
    /// instances, not copies made here.
    /// </summary>
    public ObservableCollection<FriendItem> OnlinePlayers { get; } = new();

    /// <summary>
    /// Both derived lists are cleared and refilled on every RebuildOnline, from the Conversations
    /// and Friends instances.
    /// </summary>
    public ObservableCollection<FriendItem> OnlineFriends { get; } = new();
    public ObservableCollection<FriendItem> AllFriends { get; } = new();

    /// <summary>Hero modu: Hero 2008 için alan/rozet gibi özellikler gizlenir.</summary>
    public bool IsHero2008 { get { return _hero2008; } }
    /// <summary>
    /// Cash sending is turned off in Hero 2008 mode; SendCash checks this again before opening its
    /// window.
    /// </summary>
    public bool CanSendCash { get { return !_hero2008; } }
    public bool CanShowEquipment { get { return _onShowEquipment != null; } }

    /// <summary>Sadece giriş ekranında (launcher çevrimdışı) açılır.</summary>
    public bool PollingEnabled
    {
        get { return _pollingEnabled; }
        set
        {
            if (_pollingEnabled == value) return;
            _pollingEnabled = value;
            // Enabling polling starts a first load only if none has been started; once a load has
            // run, later refreshes come from the timer.
            if (value && !_everLoaded) { _ = InitAsync(); }
        }
    }

    /// <summary>
    /// Runs on every Conversations or Friends collection change; it only raises notifications and
    /// does not rebuild the derived online and friend lists.
    /// </summary>
    private void RaiseOnline()
    {
        OnPropertyChanged(nameof(OnlineCount));
        OnPropertyChanged(nameof(HasOnline));
        RaiseUnreadTotal();
    }

    /// <summary>Konuşanlarda okunmamış toplam mesaj (kenar çubuğu rozeti).</summary>
    public int UnreadTotal
    {
        get
        {
            var sum = 0;
            // Only conversation partners are summed; unread counts on Friends entries never reach
            // the sidebar badge.
            foreach (var c in Conversations) sum += c.Unread;
            return sum;
        }
    }
    public bool HasUnreadTotal { get { return UnreadTotal > 0; } }
    public string UnreadTotalText
    { get { return UnreadTotal > 99 ? "99+" : UnreadTotal.ToString(); } }

    public void RaiseUnreadTotal()
    {
        OnPropertyChanged(nameof(UnreadTotal));
        OnPropertyChanged(nameof(HasUnreadTotal));
        OnPropertyChanged(nameof(UnreadTotalText));
    }

    /// <summary>Çevrimiçi sayacı: PM konuşanları + kalıcı arkadaşlar.</summary>
    private void RebuildOnline()
    {
        // Conversation partners are added before friends; because Friends excludes conversation
        // ids, no person is added twice.
        OnlinePlayers.Clear();
        foreach (var c in Conversations) if (c.AnyOnline) OnlinePlayers.Add(c);
        foreach (var f in Friends)
        {
            if (f.AnyOnline) OnlinePlayers.Add(f);
        }
        RebuildOnlineFriends();
        RebuildAllFriends();
        OnPropertyChanged(nameof(OnlineCount));
        OnPropertyChanged(nameof(HasOnline));
    }

    private void RebuildOnlineFriends()
    {
        OnlineFriends.Clear();
        foreach (var c in Conversations)
            if (c.AnyOnline && c.IsFriend) OnlineFriends.Add(c);
        foreach (var f in Friends) if (f.AnyOnline) OnlineFriends.Add(f);
        OnPropertyChanged(nameof(HasOnlineFriends));
        OnPropertyChanged(nameof(HasNoOnlineFriends));
    }

    private void RebuildAllFriends()
    {
        AllFriends.Clear();
        foreach (var c in Conversations) if (c.IsFriend) AllFriends.Add(c);
        foreach (var f in Friends) AllFriends.Add(f);
        OnPropertyChanged(nameof(HasAnyFriends));
        OnPropertyChanged(nameof(HasNoAnyFriends));
    }

    public bool HasOnlineFriends { get { return OnlineFriends.Count > 0; } }
    public bool HasNoOnlineFriends { get { return OnlineFriends.Count == 0; } }
    public bool HasAnyFriends { get { return AllFriends.Count > 0; } }
    public bool HasNoAnyFriends { get { return AllFriends.Count == 0; } }
    public bool HasConversations => Conversations.Count > 0;
    public int OnlineCount
    {
        get
        {
            // Counted from scratch on each read with the same rule as OnlinePlayers, so the value
            // is correct even before RebuildOnline has run.
            var n = 0;
            foreach (var c in Conversations) if (c.AnyOnline) n++;
            foreach (var f in Friends)
            {
                if (f.AnyOnline) n++;
            }
            return n;
        }
    }
    public bool HasOnline => OnlineCount > 0;

    private bool _isOpen; public bool IsOpen { get => _isOpen; set => SetProperty(ref _isOpen, value); }
    /// <summary>
    /// Changing availability also re-raises the list and chat visibility flags, which depend on it.
    /// </summary>
    private bool _available; public bool IsAvailable { get => _available; private set { if (SetProperty(ref _available, value)) { OnPropertyChanged(nameof(IsUnavailable)); OnPropertyChanged(nameof(IsListVisible)); OnPropertyChanged(nameof(IsChatVisible)); } } }
    public bool IsUnavailable => !IsAvailable;
    public bool IsListVisible => IsAvailable && ActiveFriend == null;
    public bool IsChatVisible => IsAvailable && ActiveFriend != null;
    /// <summary>
    /// Tab indexes map 0 to online, 1 to all friends, 2 to conversations and 3 to the add tab, as
    /// the IsTab properties below read them.
    /// </summary>
    private int _friendsTab; public int FriendsTab { get => _friendsTab; set { if (SetProperty(ref _friendsTab, value)) { OnPropertyChanged(nameof(IsTabOnline)); OnPropertyChanged(nameof(IsTabAll)); OnPropertyChanged(nameof(IsTabMessages)); OnPropertyChanged(nameof(IsTabAdd)); } } }
    public bool IsTabOnline => _friendsTab == 0;
    public bool IsTabAll => _friendsTab == 1;
    public bool IsTabMessages => _friendsTab == 2;
    public bool IsTabAdd => _friendsTab == 3;
    private string _myName = ""; public string MyName { get => _myName; private set => SetProperty(ref _myName, value); }
    private CharacterItem? _activeCharacter; public CharacterItem? ActiveCharacter { get => _activeCharacter; private set => SetProperty(ref _activeCharacter, value); }
    private bool _isCharacterMenuOpen; public bool IsCharacterMenuOpen { get => _isCharacterMenuOpen; set => SetProperty(ref _isCharacterMenuOpen, value); }
    public event Action? CharacterChanged;
    private string _searchQuery = "";
    public string SearchQuery
    {
        get => _searchQuery;
        // Stop then Start restarts the debounce interval, so typing "abc" quickly fires one search
        // for "abc" rather than three.
        set { if (SetProperty(ref _searchQuery, value)) { OnPropertyChanged(nameof(IsSearchEmpty)); _searchDebounce.Stop(); _searchDebounce.Start(); } }
    }
    public bool IsSearchEmpty => string.IsNullOrWhiteSpace(SearchQuery);
    public bool HasSearchResults => SearchResults.Count > 0;
    public bool HasFriends => Friends.Count > 0;
    private FriendItem? _activeFriend;
    public FriendItem? ActiveFriend
    {
        get => _activeFriend;
        // Opening or closing a chat flips between the list and chat views, so every flag derived
        // from ActiveFriend is re-raised here.
        private set { if (SetProperty(ref _activeFriend, value)) { OnPropertyChanged(nameof(IsChatOpen)); OnPropertyChanged(nameof(IsListOpen)); OnPropertyChanged(nameof(IsListVisible)); OnPropertyChanged(nameof(IsChatVisible)); OnPropertyChanged(nameof(ActiveName)); } }
    }
    public bool IsChatOpen => ActiveFriend != null;
    public bool IsListOpen => ActiveFriend == null;
    public string ActiveName => ActiveFriend?.Name ?? "";
    private string _messageInput = "";
    public string MessageInput { get => _messageInput; set => SetProperty(ref _messageInput, value); }
    private string _statusMessage = "";
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    public RelayCommand ToggleCommand { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand AddFriendCommand { get; }
    public RelayCommand RemoveFriendCommand { get; }
    public RelayCommand OpenChatCommand { get; }
    public RelayCommand OpenChatInPlaceCommand { get; }
    public RelayCommand TogglePinCommand { get; }
    public RelayCommand StartChatFromSearchCommand { get; }
    public RelayCommand CloseChatCommand { get; }
    public AsyncRelayCommand SendCommand { get; }
    public RelayCommand SelectCharacterCommand { get; }
    public RelayCommand SelectFriendsTabCommand { get; }
    public RelayCommand DeleteConversationCommand { get; }
    public RelayCommand RemoveFriendAndChatCommand { get; }
    public RelayCommand AddFriendByIdCommand { get; }
    public RelayCommand CashCommand { get; }
    public RelayCommand RemoveFriendOnlyCommand { get; }
    public RelayCommand ShowEquipmentCommand { get; }

    /// <summary>
    /// Commands take an untyped parameter and ignore values of the wrong type; async handlers are
    /// started without awaiting, so each command returns at once. Get-only command properties
    /// declared further down are also assigned here, because they can only be set in the
    /// constructor.
    /// </summary>
    public FriendsViewModel(SocialService social, SelectedCharacterStore charStore, string username, Action<int, string>? onShowEquipment = null, bool hero2008 = false)
    {
        _social = social;
        _charStore = charStore;
        _username = username ?? "";
        _onShowEquipment = onShowEquipment;
        _hero2008 = hero2008;
        // Hero 2008 mode starts with polling off, so no initial load happens until PollingEnabled
        // is set to true.
        _pollingEnabled = !hero2008;   // Hero'da pencere/arka plan giriş ekranında tüketim yapmaz
        ToggleCommand = new RelayCommand(() => { IsOpen = !IsOpen; });
        SearchCommand = new AsyncRelayCommand(SearchAsync);
        AddFriendCommand = new RelayCommand(p => { if (p is SearchItem s) _ = AddFriendAsync(s); });
        RemoveFriendCommand = new RelayCommand(p => { if (p is FriendItem f) _ = RemoveFriendAsync(f); });
        OpenChatCommand = new RelayCommand(p => { if (p is FriendItem f) _ = OpenChatAsync(f); });
        OpenChatInPlaceCommand = new RelayCommand(p => { if (p is FriendItem f) _ = OpenChatAsync(f, false); });
        TogglePinCommand = new RelayCommand(p => { if (p is FriendItem f) TogglePin(f); });
        StartChatFromSearchCommand = new RelayCommand(p => { if (p is SearchItem s) _ = StartChatFromSearchAsync(s); });
        CloseChatCommand = new RelayCommand(() => { ActiveFriend = null; });
        // Send is only allowed with an open chat and non-blank input.
        SendCommand = new AsyncRelayCommand(SendAsync, () => ActiveFriend != null && !string.IsNullOrWhiteSpace(MessageInput));
        SelectCharacterCommand = new RelayCommand(p => { if (p is CharacterItem c) _ = SelectCharacterAsync(c); });
        // The parameter is parsed through ToString, so both an int and a string such as "2" select
        // a tab.
        SelectFriendsTabCommand = new RelayCommand(p => { if (p != null && int.TryParse(p.ToString(), out var n)) FriendsTab = n; });
        DeleteConversationCommand = new RelayCommand(p => { if (p is FriendItem f) _ = DeleteConversationAsync(f); });
        RemoveFriendAndChatCommand = new RelayCommand(p => { if (p is FriendItem f) _ = RemoveFriendAndChatAsync(f); });
        AddFriendByIdCommand = new RelayCommand(p => { if (p is FriendItem f) _ = AddFriendByIdAsync(f.Id); });
        CashCommand = new RelayCommand(p => { if (p is FriendItem f) SendCash(f); });
        RemoveFriendOnlyCommand = new RelayCommand(p => { if (p is FriendItem f) _ = RemoveFriendOnlyAsync(f); });
        ShowEquipmentCommand = new RelayCommand(p => { if (p is FriendItem f) _onShowEquipment?.Invoke(f.Id, f.Name); });
        SetPresenceCommand = new RelayCommand(p => { if (p is string s) _ = SetPresenceAsync(s); });
        OpenProfileEditCommand = new RelayCommand(() => OpenProfileEdit());
        CloseProfileEditCommand = new RelayCommand(() => IsProfileEditOpen = false);
        PickAvatarCommand = new RelayCommand(() => PickAvatar());
        RemoveAvatarCommand = new RelayCommand(() => { _editAvatarB64 = ""; EditAvatarImage = null; });
        SaveProfileCommand = new AsyncRelayCommand(SaveProfileAsync);

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += async (_, _) => await TickAsync();
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
        // The timer is stopped before searching so each debounce fires exactly once.
        _searchDebounce.Tick += async (_, _) => { _searchDebounce.Stop(); await SearchAsync(); };
        // These handlers are attached before InitAsync can add items, so the first load already
        // raises the counters and badges.
        Conversations.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(HasConversations)); RaiseOnline(); };
        SearchResults.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasSearchResults));
        Friends.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(HasFriends)); RaiseOnline(); };
        _initialized = true;
        if (_pollingEnabled) _ = InitAsync();
        _timer.Start();
    }

    /// <summary>Arkadaşa (kimlik kartı/eşyaları gör) üzerinden ulaş ve aç.</summary>
    public async Task OpenChatWithAsync(int id, string name)
    {
        // Ids of zero or below and the user's own active character open nothing. An existing list
        // item is reused so unread and online state stay shared with the lists; otherwise a bare
        // item with only id and name is opened.
        var f = id > 0 && id != _social.ActiveCharId
            ? (Conversations.FirstOrDefault(x => x.Id == id) ?? Friends.FirstOrDefault(x => x.Id == id)
               ?? new FriendItem { Id = id, Name = name })
            : null;
        if (f != null) await OpenChatAsync(f, false);
    }

    public void ShowEquipmentFor(int id, string name) { _onShowEquipment?.Invoke(id, name); }

    public Task AddFriendAsync(int id) { return AddFriendByIdAsync(id); }

    private async Task InitAsync()
    {
        // Marked before any await so a timer tick arriving mid-load does not start a second
        // initialization.
        _everLoaded = true;
        // Without a login token, the panel stays unavailable and only a status message is set.
        if (!_social.HasToken)
        {
            IsAvailable = false;
            StatusMessage = _hero2008 ? Infrastructure.Loc.T("Hero Online 2008 sohbeti için yeniden giriş yapman gerekiyor.") : Infrastructure.Loc.T("Sosyal özellik için yeniden giriş yapman gerekiyor.");
            return;
        }

        try
        {
            await LoadCharactersAsync();
            if (_hero2008 && Characters.Count == 0)
            {
                // Hero'da hiç karakter yok: ana ekrandaki "karakterle gir" uyarısı
                // geri gelsin diye, anlamsız "yeniden giriş yap" yerine bandı göster.
                IsAvailable = false;
                StatusMessage = Infrastructure.Loc.T("Hero Online 2008'de henüz karakterin yok.");
                // Cleared so a later tick can try again.
                _everLoaded = false;   // sonra tekrar denenebilsin
                return;
            }
            IsAvailable = true;
            await RefreshFriendsAsync();
            await RefreshConversationsAsync();
        }
        catch
        {
            IsAvailable = false;
            StatusMessage = Infrastructure.Loc.T("Sunuculara şu an erişilemiyor.");
            _everLoaded = false;   // zamanlayıcı yeniden denesin
        }
    }

    // ============== Geçidi & karakter seçici ==============

    public RelayCommand SetPresenceCommand { get; }
    public RelayCommand OpenProfileEditCommand { get; }
    public RelayCommand CloseProfileEditCommand { get; }
    public RelayCommand PickAvatarCommand { get; }
    public RelayCommand RemoveAvatarCommand { get; }
    public AsyncRelayCommand SaveProfileCommand { get; }

    private string _myPresence = "online";
    public string MyPresence
    {
        get => _myPresence;
        private set { if (SetProperty(ref _myPresence, value)) RaisePresenceProps(); }
    }
    /// <summary>
    /// Any presence value other than the three listed shows the online label.
    /// </summary>
    public string MyPresenceLabel => _myPresence switch
    {
        "idle" => Infrastructure.Loc.T("Boşta"),
        "dnd" => Infrastructure.Loc.T("Rahatsız Etmeyin"),
        "invisible" => Infrastructure.Loc.T("Görünmez"),
        _ => Infrastructure.Loc.T("Çevrim içi"),
    };
    public Brush MyPresenceBrush => PresenceBrush(_myPresence);
    public bool IsPresOnline => _myPresence == "online";
    public bool IsPresIdle => _myPresence == "idle";
    public bool IsPresDnd => _myPresence == "dnd";
    public bool IsPresInvisible => _myPresence == "invisible";
    private void RaisePresenceProps()
    {
        OnPropertyChanged(nameof(MyPresenceLabel));
        OnPropertyChanged(nameof(MyPresenceBrush));
        OnPropertyChanged(nameof(IsPresOnline));
        OnPropertyChanged(nameof(IsPresIdle));
        OnPropertyChanged(nameof(IsPresDnd));
        OnPropertyChanged(nameof(IsPresInvisible));
        OnPropertyChanged(nameof(WidgetSubtitle));
    }
    private string _myStatusText = "";
    public string MyStatusText
    {
        get => _myStatusText;
        private set { if (SetProperty(ref _myStatusText, value)) OnPropertyChanged(nameof(WidgetSubtitle)); }
    }
    public string WidgetSubtitle
    {
        get
        {
            // A custom status text takes priority; with blank text, the subtitle falls back to the
            // presence label.
            if (!string.IsNullOrWhiteSpace(_myStatusText)) return _myStatusText;
            return MyPresenceLabel;
        }
    }
    private string _myAvatarB64 = "";
    private ImageSource? _myAvatarImage;
    public ImageSource? MyAvatarImage
    {
        get => _myAvatarImage;
        private set { if (SetProperty(ref _myAvatarImage, value)) OnPropertyChanged(nameof(HasMyAvatar)); }
    }
    public bool HasMyAvatar => _myAvatarImage != null;

    /// <summary>
    /// Local presence changes before the server call; a failed or throwing update is ignored and
    /// the local value stays.
    /// </summary>
    private async Task SetPresenceAsync(string p)
    {
        MyPresence = p;
        try { await _social.UpdateProfileAsync(_myAvatarB64, _myStatusText, p); } catch { }
    }

    // ---- Profil düzenleyici (geçiciyle aynı sistem) ----
    private bool _isProfileEditOpen;
    public bool IsProfileEditOpen { get => _isProfileEditOpen; set => SetProperty(ref _isProfileEditOpen, value); }
    private string _editStatusText = "";
    public string EditStatusText { get => _editStatusText; set => SetProperty(ref _editStatusText, value); }
    private ImageSource? _editAvatarImage;
    public ImageSource? EditAvatarImage
    {
        get => _editAvatarImage;
        private set { if (SetProperty(ref _editAvatarImage, value)) OnPropertyChanged(nameof(HasEditAvatar)); }
    }
    public bool HasEditAvatar => _editAvatarImage != null;
    private string _editAvatarB64 = "";

    /// <summary>
    /// Copies the current profile into a separate edit buffer, so closing the editor without saving
    /// leaves the real profile untouched.
    /// </summary>
    private void OpenProfileEdit()
    {
        EditStatusText = _myStatusText;
        _editAvatarB64 = _myAvatarB64;
        EditAvatarImage = _myAvatarImage;
        IsProfileEditOpen = true;
    }
    private void PickAvatar()
    {
        // A cancelled dialog, or a file that fails to decode, leaves the previous edit avatar in
        // place.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Infrastructure.Loc.T("Profil resmi seç"),
            Filter = Infrastructure.Loc.T("Resim") + " (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var b64 = EncodeAvatar(dlg.FileName);
            _editAvatarB64 = b64;
            EditAvatarImage = ImageFromB64(b64);
        }
        catch { }
    }
    private async Task SaveProfileAsync()
    {
        var status = (EditStatusText ?? "").Trim();
        try
        {
            // The edit buffer is copied into the live profile, and the editor closes, only when
            // the server reports success; otherwise the edits stay open.
            if (await _social.UpdateProfileAsync(_editAvatarB64, status, _myPresence))
            {
                _myAvatarB64 = _editAvatarB64;
                MyAvatarImage = EditAvatarImage;
                MyStatusText = status;
                IsProfileEditOpen = false;
            }
        }
        catch { }
    }

    private async Task LoadCharactersAsync()
    {
        var chars = await _social.GetCharactersAsync();
        Characters.Clear();
        // Characters has no change hook, so RaiseGateProps is called explicitly after it is
        // refilled.
        foreach (var c in chars) Characters.Add(new CharacterItem { Id = c.Id, Name = c.Name, Level = c.Level, IsOnline = c.IsOnline });
        RaiseGateProps();
        if (!_hero2008)
        {
            // The nickname is only fetched outside Hero mode; errors or a blank name leave MyName
            // unchanged.
            try { var n = await _social.GetNicknameAsync(); if (!string.IsNullOrWhiteSpace(n.Item1)) MyName = n.Item1; } catch { }
        }
        if (Characters.Count == 0) return;    // tarayıcıda "karakterle gir" uyarısı zaten var
        var saved = _charStore.Load(_username);
        // Uses the character saved for this username, else the first one; e.g. characters with ids
        // 5 and 9 and a saved id 7 select 5.
        var active = Characters.FirstOrDefault(c => c.Id == saved) ?? Characters[0];
        foreach (var c in Characters) c.IsSelected = c.Id == active.Id;
        // The service's active character is set before any profile or friend call, because those
        // calls are scoped by it.
        _social.ActiveCharId = active.Id;
        _social.ActiveCharName = active.Name;
        ActiveCharacter = active;
        if (_hero2008) MyName = active.Name;     // Hero'da profil/status native tarafı değil
        else _ = LoadMyProfileAsync();
    }

    private async Task LoadMyProfileAsync()
    {
        // Cleared first so a previous character's avatar, status or presence does not linger when
        // the fetch fails or returns no entry.
        _myAvatarB64 = ""; MyAvatarImage = null; MyStatusText = ""; MyPresence = "online";
        try
        {
            var profs = await _social.GetProfilesAsync(new[] { _social.ActiveCharId });
            var me = profs.FirstOrDefault(x => x.CharId == _social.ActiveCharId);
            if (me != null)
            {
                _myAvatarB64 = me.Avatar ?? "";
                MyAvatarImage = ImageFromB64(_myAvatarB64);
                MyStatusText = me.StatusText ?? "";
                // A blank server presence is treated as online.
                MyPresence = string.IsNullOrWhiteSpace(me.Presence) ? "online" : me.Presence;
            }
        }
        catch { }
    }

    private async Task SelectCharacterAsync(CharacterItem c)
    {
        IsCharacterMenuOpen = false;
        // The menu closes even when the chosen character is already active.
        if (_social.ActiveCharId == c.Id) return;
        foreach (var x in Characters) x.IsSelected = x.Id == c.Id;
        _social.ActiveCharId = c.Id;
        _social.ActiveCharName = c.Name;
        ActiveCharacter = c;
        _charStore.Save(_username, c.Id);

        // Karaktere bağlı her şeyi sıfırla ve yeniden yükle.
        ActiveFriend = null;
        // Everything bound to the old character is dropped, and the cursor is reset, before
        // reloading for the new one.
        Friends.Clear(); Conversations.Clear(); Messages.Clear();
        _lastMessageId = 0;
        if (_hero2008) MyName = c.Name;  // Hero'da karakter değiştirme yok; adı göster
        else await LoadMyProfileAsync();
        await RefreshFriendsAsync();
        await RefreshConversationsAsync();
        // Listeners are notified only after the new character's lists have been reloaded.
        CharacterChanged?.Invoke();
    }

    // ---- Yenileme ------------------------------------------------------
    private async Task RefreshFriendsAsync()
    {
        // Friends and conversations are fetched separately; their id sets decide friend marking
        // and which items are removed below.
        var friendList = await _social.GetFriendsAsync();
        var convs = await _social.GetConversationsAsync();
        var friendIds = new HashSet<int>(friendList.Select(f => f.Id));
        var convIds = new HashSet<int>(convs.Select(c => c.Id));

        // Konuşanlar = PM konuşan whitelist'i (&lt;Conversations/&gt;).
        foreach (var c in convs)
        {
            // Existing items are updated in place rather than replaced, so ActiveFriend and bound
            // views keep referring to the same instances.
            var it = Conversations.FirstOrDefault(x => x.Id == c.Id);
            if (it == null)
            {
                it = new FriendItem
                {
                    Id = c.Id, Name = c.Name, IsOnline = c.IsOnline,
                    Launcher = c.Launcher, Unread = c.Unread, Last = c.Last
                };
                Conversations.Add(it);
            }
            else
            {
                it.IsOnline = c.IsOnline;
                it.Launcher = c.Launcher;
                // The open chat's unread count is kept at 0 even if the server still reports
                // unread messages.
                it.Unread = ActiveFriend?.Id == c.Id ? 0 : c.Unread;
                it.Last = c.Last;
            }
            // Friend flag and pin state are recomputed for every partner on each refresh.
            it.IsFriend = friendIds.Contains(c.Id);
            it.IsPinned = _pinStore.IsPinned(_social.ActiveCharId, c.Id);
        }

        // PM konuşanlarını listeden çıkar (sadece mesajlaşan olmayınca).
        for (var i = Conversations.Count - 1; i >= 0; i--)
            if (!convIds.Contains(Conversations[i].Id)) Conversations.RemoveAt(i);

        // Sabitlenenleri tepeye al.
        ResortConversations();

        // Kalıcı arkadaşlar (Çevrimiçi/Arkadaşlar/Beklemede ve kalıcı rozet için).
        foreach (var f in friendList)
        {
            // Someone with a conversation is shown only under Conversations and never duplicated
            // into Friends.
            if (convIds.Contains(f.Id)) continue;   // Konuşanlar'da zaten var
            var it = Friends.FirstOrDefault(x => x.Id == f.Id);
            if (it == null) Friends.Add(new FriendItem { Id = f.Id, Name = f.Name, IsOnline = f.IsOnline, Launcher = f.Launcher, Unread = f.Unread });
            else
            {
                it.IsOnline = f.IsOnline;
                it.Launcher = f.Launcher;
                it.Unread = ActiveFriend?.Id == f.Id ? 0 : f.Unread;
            }
        }
        for (var i = Friends.Count - 1; i >= 0; i--)
            if (!friendIds.Contains(Friends[i].Id) || convIds.Contains(Friends[i].Id)) Friends.RemoveAt(i);

        // Derived lists and counters are rebuilt only after both collections are final.
        RebuildOnline();
        RaiseUnreadTotal();
    }

    private static Task RefreshConversationsAsync() => Task.CompletedTask;

    private async Task SearchAsync()
    {
        // Old results are cleared first; queries shorter than two characters after trimming stay
        // empty, e.g. " a " becomes "a" with length 1.
        SearchResults.Clear();
        var q = SearchQuery.Trim();
        if (q.Length < 2) return;
        foreach (var s in await _social.SearchAsync(q))
            SearchResults.Add(new SearchItem { Id = s.Id, Name = s.Name, Level = s.Level, IsOnline = s.IsOnline });
    }

    private async Task AddFriendAsync(SearchItem s)
    {
        if (await _social.AddFriendAsync(s.Id))
        {
            // Clearing the query restarts the debounce, whose later search on the empty query just
            // clears results again.
            SearchResults.Clear(); SearchQuery = "";
            await RefreshFriendsAsync();
        }
    }

    private async Task RemoveFriendAsync(FriendItem f)
    {
        if (await _social.RemoveFriendAsync(f.Id))
        {
            // A removed friend's chat is closed before the lists refresh.
            if (ActiveFriend?.Id == f.Id) ActiveFriend = null;
            await RefreshFriendsAsync();
        }
    }

    private async Task DeleteConversationAsync(FriendItem f)
    {
        // The server result is not checked; the chat is closed and removed locally afterwards
        // regardless.
        await _social.DeleteConversationAsync(f.Id);
        if (ActiveFriend?.Id == f.Id) ActiveFriend = null;
        var conv = Conversations.FirstOrDefault(x => x.Id == f.Id);
        if (conv != null) Conversations.Remove(conv);
    }

    private void TogglePin(FriendItem f)
    {
        if (f == null) return;
        f.IsPinned = !f.IsPinned;
        // The new pin state is stored for the active character before the list is re-sorted.
        _pinStore.Set(_social.ActiveCharId, f.Id, f.IsPinned);
        ResortConversations();
    }

    private void ResortConversations()
    {
        // OrderByDescending is stable, so pinned items move to the front and all others keep their
        // relative order. Items are moved in place rather than the list being rebuilt; e.g. [A, B
        // pinned, C] sorts to [B, A, C] with one Move(1, 0).
        var sorted = Conversations.OrderByDescending(c => c.IsPinned).ToList();
        for (var i = 0; i < sorted.Count; i++)
        {
            var cur = Conversations.IndexOf(sorted[i]);
            if (cur != i) Conversations.Move(cur, i);
        }
    }

    private async Task StartChatFromSearchAsync(SearchItem s)
    {
        if (s == null) return;
        // An existing conversation item is reused if present; otherwise a temporary item is built
        // from the search hit.
        var f = Conversations.FirstOrDefault(x => x.Id == s.Id)
                ?? new FriendItem { Id = s.Id, Name = s.Name, IsOnline = s.IsOnline };
        SearchResults.Clear(); SearchQuery = "";
        await OpenChatAsync(f, false);
    }

    /// <summary>Konuşandan: hem arkadaşlıktan hem konuşmadan çıkar.</summary>
    private async Task RemoveFriendAndChatAsync(FriendItem f)
    {
        // Both server calls run in sequence without checking their results; local entries are then
        // removed from both lists.
        await _social.RemoveFriendAsync(f.Id);
        await _social.DeleteConversationAsync(f.Id);
        if (ActiveFriend?.Id == f.Id) ActiveFriend = null;
        var fr = Friends.FirstOrDefault(x => x.Id == f.Id);
        if (fr != null) Friends.Remove(fr);
        var cv = Conversations.FirstOrDefault(x => x.Id == f.Id);
        if (cv != null) Conversations.Remove(cv);
    }

    /// <summary>Beklemede: bu çapraz-whitelist kişisini arkadaş olarak ekle.</summary>
    private async Task AddFriendByIdAsync(int id)
    {
        // The lists are refreshed only when the server accepts the add.
        if (await _social.AddFriendAsync(id)) await RefreshFriendsAsync();
    }

    /// <summary>Arkadaşlardan: hem arkadaşlıktan hem listeden çıkar (konuşma kalır).</summary>
    private async Task RemoveFriendOnlyAsync(FriendItem f)
    {
        await _social.RemoveFriendAsync(f.Id);
        // The passed item may live in Conversations; clearing its flag drops it out of the friend
        // views when RebuildOnline runs during the refresh below.
        f.IsFriend = false;
        var fr = Friends.FirstOrDefault(x => x.Id == f.Id);
        if (fr != null) Friends.Remove(fr);
        await RefreshFriendsAsync();
    }

    /// <summary>Arkadaşa cash gönder.</summary>
    private void SendCash(FriendItem f)
    {
        if (!CanSendCash) return;
        var sendWin = new Views.CashWindow(_social, f.Id, f.Name);
        var owner = Application.Current?.MainWindow;
        // The modal window is owned by the main window only when that window exists and is loaded.
        if (owner != null && owner.IsLoaded) sendWin.Owner = owner;
        sendWin.ShowDialog();
    }

    private async Task OpenChatAsync(FriendItem f, bool openPanel = true)
    {
        // Gezintideyken listeden açılan sohbetin ANINDA görünür olması için
        // paneli önce aç; geçmiş yüklenirken boş kalmasın diye hemen ilk
        // yoklamayı da yap.
        if (openPanel) IsOpen = true;
        // The cursor is reset so the first poll loads the whole history; unread is zeroed only
        // locally, and the next refresh keeps it at 0 while the chat stays open.
        ActiveFriend = f; Messages.Clear(); _lastMessageId = 0; f.Unread = 0;
        await PollActiveAsync();
    }

    private async Task SendAsync()
    {
        var f = ActiveFriend;
        // Input is cleared before sending and restored if the service reports failure, so the
        // typed text is not lost.
        var t = MessageInput.Trim();
        if (f == null || t == "") return;
        MessageInput = "";
        if (await _social.SendMessageAsync(f.Id, t))
        {
            await PollActiveAsync();
        }
        else MessageInput = t; // gönderilemedi: yazı kaybolmasın
    }

    // ---- Periyodik yenileme -------------------------------------------
    private async Task PollActiveAsync()
    {
        // The chat and cursor are captured before the await. Results are dropped if another chat
        // opened meanwhile or the cursor was reset, e.g. a poll sent with since 12 that returns
        // after OpenChatAsync set the cursor to 0.
        var f = ActiveFriend;
        if (f == null) return;
        var since = _lastMessageId;
        var msgs = await _social.PollAsync(f.Id, since);
        if (!ReferenceEquals(f, ActiveFriend) || _lastMessageId < since) return; // sohbet değişti ya da sıfırlandı
        foreach (var m in msgs)
        {
            // Overlapping polls can return the same messages; with the cursor at 10 and a result
            // of 11 and 12, where another poll already raised it to 11, only 12 is added.
            if (m.Id <= _lastMessageId) continue; // aynı anda çalışan başka bir yoklama ekledi
            Messages.Add(new MessageItem { Id = m.Id, Mine = m.Mine, Body = m.Body, At = m.At });
            if (m.Id > _lastMessageId) _lastMessageId = m.Id;
        }
    }

    private async Task TickAsync()
    {
        // Retries initialization while polling is enabled, the panel is unavailable and no load
        // has been started or left standing.
        if (_pollingEnabled && !IsAvailable && !_everLoaded) { await InitAsync(); return; }
        if (!_pollingEnabled || !IsAvailable) return;
        try
        {
            await RefreshFriendsAsync();
            await RefreshConversationsAsync();
            if (ActiveFriend != null) await PollActiveAsync();
        }
        catch { }
    }

    // ---- Saf yardımcılar ----
    #region Helpers

    internal static ImageSource? ImageFromB64(string b64)
    {
        // Blank input, invalid base64 or undecodable image data all return null.
        if (string.IsNullOrWhiteSpace(b64)) return null;
        try
        {
            byte[] buf = Convert.FromBase64String(b64);
            var bi = new BitmapImage();
            using (var ms = new System.IO.MemoryStream(buf))
            {
                bi.BeginInit();
                // OnLoad reads the whole stream during EndInit, which allows the MemoryStream to
                // be disposed straight after; Freeze makes the image usable from other threads.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
            }
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    internal static Brush PresenceBrush(string presence)
    {
        // Each call returns a new frozen brush; any presence value not listed gets the same color
        // as online.
        var c = presence switch
        {
            "idle" => Color.FromRgb(0xF0, 0xB2, 0x32),
            "dnd" => Color.FromRgb(0xF2, 0x3F, 0x43),
            "invisible" => Color.FromRgb(0x80, 0x84, 0x8E),
            _ => Color.FromRgb(0x23, 0xA5, 0x5C),
        };
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    internal static string EncodeAvatar(string path)
    {
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.UriSource = new Uri(path);
        // Setting only the decode width scales the image to 96 pixels wide and keeps its aspect
        // ratio.
        bi.DecodePixelWidth = 96;
        bi.EndInit();
        bi.Freeze();
        // The encoded JPEG is returned as base64; load or encode errors propagate to the caller,
        // which PickAvatar catches.
        var enc = new JpegBitmapEncoder { QualityLevel = 85 };
        enc.Frames.Add(BitmapFrame.Create(bi));
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms);
        return Convert.ToBase64String(ms.ToArray());
    }

    #endregion
    #region Hero

    private bool _isHeroInstalled;
    public bool IsHeroInstalled
    {
        get => _isHeroInstalled;
        // Changing the flag only re-raises the gate properties.
        set { if (SetProperty(ref _isHeroInstalled, value)) RaiseGateProps(); }
    }
    public bool HasCharacters => Characters.Count > 0;
    public bool CanUseSocial => true;
    public bool NeedInstall => false;
    public bool NeedCharacter => false;
    /// <summary>
    /// Called after the character list is reloaded so bindings to HasCharacters update.
    /// </summary>
    private void RaiseGateProps()
    {
        OnPropertyChanged(nameof(HasCharacters));
        OnPropertyChanged(nameof(CanUseSocial));
        OnPropertyChanged(nameof(NeedInstall));
        OnPropertyChanged(nameof(NeedCharacter));
    }

    #endregion
}
