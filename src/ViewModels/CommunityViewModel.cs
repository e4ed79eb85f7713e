/*
 * Runs a chat community screen: a server list, the text and voice channels of the selected server,
 * member and role lists, server settings, a friends and DM page, and one-to-one calls. Data come
 * from SocialService; LoadAsync loads servers, then LoadRoom fetches the room for CurrentRoomId,
 * rebuilds the channel collections, opens a text channel (which starts a 3-second message poll)
 * and reloads members. Voice is joined by building a room page address in VoiceRoomUrl, while
 * VoiceService events update VoiceMembers through Ui, and commands go to the page as small JSON
 * strings through SendToVoicePage. Two timers started in the constructor poll every 2 seconds for
 * calls, invites, outgoing call status and friend requests, and every 4 seconds for voice channel
 * presence. CurrentRoomId, _sel, _lastMsgId and Messages are reset together whenever the server or
 * channel changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.ViewModels;

/// <summary>
/// VoiceService callbacks reach VoiceMembers only through Ui, so changes to that collection run on
/// the application dispatcher.
/// </summary>
public sealed class CommunityViewModel : ObservableObject
{
    /// <summary>
    /// Raised with a localized title and body for new friend requests, incoming calls and server
    /// invites; RaiseNotify lets outside code raise it for the same subscribers.
    /// </summary>
    public event Action<string, string>? Notify;
    public void RaiseNotify(string title, string text) => Notify?.Invoke(title, text);
    /// <summary>
    /// LoadServers picks the first server when this is 0, and LoadRoom sets it back to 0 when the
    /// server reports no room for the current id.
    /// </summary>
    public long CurrentRoomId { get; private set; }       // 0 = none (Discord'taki gibi)
    private readonly SocialService _social;
    private readonly VoiceService _voice;
    /// <summary>
    /// Both stores are keyed by _social.ActiveCharId, so each character keeps its own channel mute
    /// and last-read marks and its own notes, ignore list and block list.
    /// </summary>
    private readonly ChannelNotifyStore _notify = new();
    private readonly MemberSocialStore _memberSocial = new();
    private readonly string _voiceHost;
    private readonly int _voicePort;
    private readonly Func<string> _token, _name;
    /// <summary>
    /// Format "N" gives 32 hex digits with no dashes and [..12] keeps the first 12; the value is
    /// fixed for the lifetime of this instance and sent as the id in every voice room address.
    /// </summary>
    private readonly string _voiceId = Guid.NewGuid().ToString("N")[..12];
    private DispatcherTimer? _poll;
    /// <summary>
    /// Highest message id already added to Messages for the selected text channel; it is passed as
    /// the "since" value, and every path that clears Messages sets it back to 0 so the next poll
    /// fetches from the start.
    /// </summary>
    private long _lastMsgId;
    /// <summary>
    /// Id of the joined server voice channel, 0 for a DM call or no voice; LoadRoom uses it to mark
    /// the matching channel active again after rebuilding the channel list.
    /// </summary>
    private long _activeVoiceChannelId;
    /// <summary>
    /// Counts message poll ticks; every third tick, about 9 seconds at the 3-second interval, also
    /// refreshes unread flags.
    /// </summary>
    private int _pollN;
    /// <summary>
    /// Until the first friend sync, pending requests are announced as one batch; after that
    /// _knownReqIds holds the user ids already announced.
    /// </summary>
    private bool _friendSyncedOnce;
    private readonly HashSet<string> _knownReqIds = new();

    // --- Sunucular (solda en üstte) ---
    public ObservableCollection<ServerVm> Servers { get; } = new();
    /// <summary>
    /// Filled only by RefreshInviteServers with the non-guild entries of Servers.
    /// </summary>
    public ObservableCollection<ServerVm> InviteServers { get; } = new();
    private bool _hasServers;
    public bool HasServers { get => _hasServers; private set => SetProperty(ref _hasServers, value); }
    private bool _serverDialog;
    public bool IsServerDialogOpen { get => _serverDialog; private set => SetProperty(ref _serverDialog, value); }
    private string _newServerName = "", _joinCode = "", _serverDialogStatus = "", _lastInvite = "";
    public string NewServerName { get => _newServerName; set => SetProperty(ref _newServerName, value); }
    public string JoinCode { get => _joinCode; set => SetProperty(ref _joinCode, value); }
    public string ServerDialogStatus { get => _serverDialogStatus; private set => SetProperty(ref _serverDialogStatus, value); }
    /// <summary>
    /// HasLastInvite is raised only when SetProperty reports a real change of the invite code.
    /// </summary>
    public string LastInvite { get => _lastInvite; private set { if (SetProperty(ref _lastInvite, value)) OnPropertyChanged(nameof(HasLastInvite)); } }
    public bool HasLastInvite => !string.IsNullOrEmpty(_lastInvite);

    private bool _currentIsUserServer;
    /// <summary>
    /// The setter calls RaiseServerActionProps because CanDeleteServer and CanLeaveServer are
    /// derived from this flag and from _canManage.
    /// </summary>
    public bool CurrentIsUserServer { get => _currentIsUserServer; private set { if (SetProperty(ref _currentIsUserServer, value)) RaiseServerActionProps(); } }
    /// <summary>
    /// A manager of a user server may delete but not leave it, a non-manager may leave but not
    /// delete it, and on a guild server both are false.
    /// </summary>
    public bool CanDeleteServer => _currentIsUserServer && _canManage;
    public bool CanLeaveServer => _currentIsUserServer && !_canManage;
    private void RaiseServerActionProps() { OnPropertyChanged(nameof(CanDeleteServer)); OnPropertyChanged(nameof(CanLeaveServer)); }

    public RelayCommand SelectServerCommand { get; private set; } = null!;
    public RelayCommand OpenServerDialogCommand { get; private set; } = null!;
    public RelayCommand CloseServerDialogCommand { get; private set; } = null!;
    public AsyncRelayCommand CreateServerCommand { get; private set; } = null!;
    public AsyncRelayCommand JoinServerCommand { get; private set; } = null!;
    public RelayCommand CopyInviteCommand { get; private set; } = null!;
    public AsyncRelayCommand LeaveServerCommand { get; private set; } = null!;

    // --- text channels ---
    public ObservableCollection<ChannelVm> TextChannels { get; } = new();
    public ObservableCollection<ChannelVm> VoiceChannels { get; } = new();
    public ObservableCollection<CommunityMessageDto> Messages { get; } = new();
    public ObservableCollection<VoiceMemberVm> VoiceMembers { get; } = new();

    private ChannelVm? _sel;
    /// <summary>
    /// Assigning _sel directly, as the reset paths do, raises none of these notifications; only
    /// this setter updates IsTextOpen, IsVoiceOpen and SelectedName.
    /// </summary>
    public ChannelVm? SelectedChannel { get => _sel; private set { if (SetProperty(ref _sel, value)) { OnPropertyChanged(nameof(IsTextOpen)); OnPropertyChanged(nameof(IsVoiceOpen)); OnPropertyChanged(nameof(SelectedName)); } } }
    public bool IsTextOpen => _sel is { IsVoice: false };
    public bool IsVoiceOpen => _sel is { IsVoice: true };
    public string SelectedName => _sel?.Name ?? "";
    private string _msg = "", _newChannel = "";
    /// <summary>
    /// CanSend is computed on read and used as the canExecute predicate of SendCommand.
    /// </summary>
    public string MessageInput { get => _msg; set { if (SetProperty(ref _msg, value)) OnPropertyChanged(nameof(IsMessageEmpty)); } }
    public bool IsMessageEmpty => string.IsNullOrEmpty(_msg);
    /// <summary>
    /// Unlike IsMessageEmpty, text made only of whitespace counts as empty here, so such input
    /// cannot be sent.
    /// </summary>
    public bool CanSend => IsTextOpen && !string.IsNullOrWhiteSpace(_msg);
    public string NewChannelName { get => _newChannel; set => SetProperty(ref _newChannel, value); }

    // --- voice state ---
    private bool _inVoice, _muted, _deafened;
    private string _voiceChannelName = "", _voiceRoomUrl = "";
    public bool InVoice { get => _inVoice; private set => SetProperty(ref _inVoice, value); }
    public string VoiceChannelName { get => _voiceChannelName; private set => SetProperty(ref _voiceChannelName, value); }
    public string VoiceRoomUrl { get => _voiceRoomUrl; private set => SetProperty(ref _voiceRoomUrl, value); }
    public bool IsMuted { get => _muted; private set => SetProperty(ref _muted, value); }
    public bool IsDeafened { get => _deafened; private set => SetProperty(ref _deafened, value); }

    /// <summary>
    /// Subscribes to four VoiceService events, builds every command, loads the audio device lists,
    /// then starts the signal and presence timers; both timers skip their work while the token
    /// function returns an empty value.
    /// </summary>
    public CommunityViewModel(SocialService social, VoiceService voice, string voiceHost, int voicePort, Func<string> token, Func<string> name)
    {
        _social = social;
        _voice = voice;
        _voiceHost = voiceHost;
        _voicePort = voicePort;
        _token = token;
        _name = name;
        _voice.MembersChanged += OnVoiceMembers;
        _voice.SpeakingChanged += OnSpeaking;
        _voice.LocalSpeakingChanged += OnLocalSpeaking;
        _voice.Disconnected += OnVoiceDropped;

        // Fire-and-forget: SelectChannel joins voice for a voice channel and opens the message
        // list for a text channel.
        SelectChannelCommand = new RelayCommand(p => { if (p is ChannelVm c) _ = SelectChannel(c); });
        SendCommand = new AsyncRelayCommand(SendMessage, () => CanSend);
        AddTextChannelCommand = new AsyncRelayCommand(() => AddChannel("text"));
        AddVoiceChannelCommand = new AsyncRelayCommand(() => AddChannel("voice"));
        // With a live outgoing call id, CancelOutgoing also ends the call on the server and then
        // calls LeaveVoice itself, so both branches leave the room locally.
        LeaveVoiceCommand = new RelayCommand(() => { if (_outCallId > 0) _ = CancelOutgoing(null); else LeaveVoice(); }); // çalan arama sunucuda da biter
        ToggleMuteCommand = new RelayCommand(ToggleMute);
        ToggleDeafenCommand = new RelayCommand(ToggleDeafen);
        OpenAudioSettingsCommand = new RelayCommand(() => OpenAudioSettings?.Invoke());
        // The page reports screen share state back through SetScreenState; this command only sends
        // the share request.
        ToggleShareCommand = new RelayCommand(() => SendToVoicePage?.Invoke("{\"t\":\"share\"}"));
        // Null or empty parameters are ignored, so a blank menu entry never clears the current
        // device.
        SelectInputDeviceCommand = new RelayCommand(p => { if (p is string d && !string.IsNullOrEmpty(d)) SelectedInputDevice = d; });
        SelectOutputDeviceCommand = new RelayCommand(p => { if (p is string d && !string.IsNullOrEmpty(d)) SelectedOutputDevice = d; });
        RefreshDevicesCommand = new RelayCommand(() => LoadAudioDevices());
        LoadAudioDevices();

        ShowFriendsCommand = new RelayCommand(() => { IsSettingsMode = false; IsFriendsMode = true; });
        ShowRoomCommand = new RelayCommand(() => { IsSettingsMode = false; IsFriendsMode = false; });
        ShowSettingsCommand = new RelayCommand(() => OpenServerSettings());
        CloseSettingsCommand = new RelayCommand(() => IsSettingsMode = false);
        // The string parameter becomes the section index: "0" shows the profile page and "1" the
        // roles page; any other number sets a section that neither flag matches.
        SelectSettingsSectionCommand = new RelayCommand(p => { if (p is string s && int.TryParse(s, out var n)) SettingsSection = n; });
        PickServerIconCommand = new RelayCommand(() => PickServerIcon());
        // Clears only the edit copies; the icon disappears on the server only when
        // SaveServerProfile sends the empty base64 string.
        RemoveServerIconCommand = new RelayCommand(() => { _editServerIconB64 = ""; EditServerIconImage = null; });
        SelectBannerCommand = new RelayCommand(p => { if (p is string b) EditServerBanner = b; });
        SaveServerProfileCommand = new AsyncRelayCommand(SaveServerProfile);
        CreateTextChannelMenuCommand = new AsyncRelayCommand(() => QuickAddChannel("text"));
        CreateVoiceChannelMenuCommand = new AsyncRelayCommand(() => QuickAddChannel("voice"));
        // Clipboard.SetText can throw when another process holds the clipboard; that failure is
        // ignored.
        CopyServerNameCommand = new RelayCommand(() => { try { System.Windows.Clipboard.SetText(RoomName ?? ""); } catch { } });

        AddFriendCommand = new AsyncRelayCommand(AddFriend);
        AcceptFriendCommand = new RelayCommand(p => { if (p is CommunityFriendVm f) _ = RespondFriend(f.UserId, true); });
        DeclineFriendCommand = new RelayCommand(p => { if (p is CommunityFriendVm f) _ = RespondFriend(f.UserId, false); });
        RemoveFriendCommand = new RelayCommand(p => { if (p is CommunityFriendVm f) _ = RemoveFriend(f.UserId); });
        CallFriendCommand = new RelayCommand(p => { if (p is CommunityFriendVm f) _ = StartCall(f); });
        CancelCallCommand = new RelayCommand(() => _ = CancelOutgoing(null));
        AcceptCallCommand = new RelayCommand(() => _ = AcceptIncomingCall());
        DeclineCallCommand = new RelayCommand(() => _ = DeclineIncomingCall());

        // These four commands rely on FriendsVm; when it is null, equipment and add-friend do
        // nothing and the DM command returns early in OpenMemberDm.
        MemberEquipCommand = new RelayCommand(p => { if (p is CommunityMemberVm m) FriendsVm?.ShowEquipmentFor(m.CharId, m.Name); });
        MemberDmCommand = new RelayCommand(p => { if (p is CommunityMemberVm m) _ = OpenMemberDm(m); });
        MemberCallCommand = new RelayCommand(p => { if (p is CommunityMemberVm m) CallFriendByName(m.CharId, m.Name); });
        MemberAddFriendCommand = new RelayCommand(p => { if (p is CommunityMemberVm m) _ = FriendsVm?.AddFriendAsync(m.CharId); });

        // Channel mute is stored only in the local notification store for the active character;
        // nothing is sent to the server.
        ToggleMuteChannelCommand = new RelayCommand(p =>
        {
            if (p is not ChannelVm c) return;
            c.IsMuted = !c.IsMuted;
            _notify.SetMuted(_social.ActiveCharId, c.Id, c.IsMuted);
        });
        BeginRenameCommand = new RelayCommand(p => { if (p is ChannelVm c) BeginRename(c); });
        CommitRenameCommand = new RelayCommand(p => { if (p is ChannelVm c) _ = CommitRename(c); });
        CancelRenameCommand = new RelayCommand(p => { if (p is ChannelVm c) c.IsEditing = false; });
        DeleteChannelCommand = new RelayCommand(p => { if (p is ChannelVm c) _ = DeleteChannel(c); });

        AddRoleCommand = new AsyncRelayCommand(AddRole);
        DeleteRoleCommand = new RelayCommand(p => { if (p is CommunityRoleVm r) _ = DeleteRole(r); });
        AssignRoleCommand = new RelayCommand(p => { if (p is CommunityRoleVm r) _ = AssignRole(r); });
        // Id 0 is the no-role placeholder that ReloadMembers puts first in RoleChoices, so it
        // cannot be opened for editing.
        OpenRoleEditCommand = new RelayCommand(p => { if (p is CommunityRoleVm r && r.Id > 0) OpenRoleEdit(r); });
        CloseRoleEditCommand = new RelayCommand(() => EditingRole = null);
        SelectRoleTabCommand = new RelayCommand(p => { if (p is string s && int.TryParse(s, out var n)) RoleTab = n; });
        SelectRoleColorCommand = new RelayCommand(p => { if (p is string c) EditRoleColor = c; });
        SaveRoleCommand = new AsyncRelayCommand(SaveRole);
        CreateRoleDiscordCommand = new AsyncRelayCommand(CreateRoleDiscord);
        // Adding assigns the id of the role being edited; removing assigns role id 0, which
        // SetMemberRole sends as no role.
        RoleAddMemberCommand = new RelayCommand(p => { if (p is CommunityMemberVm m && EditingRole is not null) _ = SetMemberRole(m, EditingRole.Id); });
        RoleRemoveMemberCommand = new RelayCommand(p => { if (p is CommunityMemberVm m) _ = SetMemberRole(m, 0); });

        SelectServerCommand = new RelayCommand(p => { if (p is ServerVm s) _ = SelectServer(s); });
        // Every field of the dialog, including LastInvite, is cleared so a code from an earlier
        // server is not shown again.
        OpenServerDialogCommand = new RelayCommand(() =>
        {
            NewServerName = "";
            JoinCode = "";
            ServerDialogStatus = "";
            LastInvite = "";
            IsServerDialogOpen = true;
        });
        CloseServerDialogCommand = new RelayCommand(() => IsServerDialogOpen = false);
        CreateServerCommand = new AsyncRelayCommand(DoCreateServer);
        JoinServerCommand = new AsyncRelayCommand(DoJoinServer);
        CopyInviteCommand = new RelayCommand(() => _ = CopyInvite());
        LeaveServerCommand = new AsyncRelayCommand(LeaveCurrentServer);
        DeleteServerCommand = new AsyncRelayCommand(DeleteCurrentServer);

        CloseMemberProfileCommand = new RelayCommand(() => ProfileMember = null);
        SaveMemberMetaCommand = new AsyncRelayCommand(SaveMemberMeta);
        AcceptInviteCommand = new RelayCommand(() => _ = RespondInvite(true));
        DeclineInviteCommand = new RelayCommand(() => _ = RespondInvite(false));

        // The signal timer runs every 2 seconds and the presence timer every 4 seconds for the
        // lifetime of this instance.
        StartSignalPoll();
        StartPresencePoll();
    }

    private bool _hasRoom;
    /// <summary>
    /// NoRoom and ShowMembers are derived from _hasRoom, so they are raised here.
    /// </summary>
    public bool HasRoom { get => _hasRoom; private set { if (SetProperty(ref _hasRoom, value)) { OnPropertyChanged(nameof(NoRoom)); OnPropertyChanged(nameof(ShowMembers)); } } }
    public bool NoRoom => !_hasRoom;
    private string _roomName = "";
    public string RoomName { get => _roomName; private set { if (SetProperty(ref _roomName, value)) OnPropertyChanged(nameof(RoomInitial)); } }
    /// <summary>
    /// Uppercase first character of the name, for example "alpha" gives "A"; an empty name gives
    /// "?".
    /// </summary>
    public string RoomInitial => !string.IsNullOrEmpty(_roomName) ? _roomName[..1].ToUpperInvariant() : "?";
    private System.Windows.Media.ImageSource? _roomIcon;
    public System.Windows.Media.ImageSource? RoomIconImage { get => _roomIcon; private set { if (SetProperty(ref _roomIcon, value)) OnPropertyChanged(nameof(HasRoomIcon)); } }
    public bool HasRoomIcon => _roomIcon is not null;
    /// <summary>
    /// Raw room values kept only to seed the settings editor in OpenServerSettings.
    /// </summary>
    private string _roomIconB64 = "", _roomBanner = "", _roomDesc = "";
    public string RoomDesc { get => _roomDesc; private set => SetProperty(ref _roomDesc, value); }

    // --- Sunucu ayarları (sayfa, Discord genel bakış tarzı; kanal alanı yerini alıyor) ---
    private int _settingsSection;
    /// <summary>
    /// Section 0 is the profile page and 1 the roles page; both flags are raised on each change.
    /// </summary>
    public int SettingsSection { get => _settingsSection; set { if (SetProperty(ref _settingsSection, value)) { OnPropertyChanged(nameof(IsSettingsProfile)); OnPropertyChanged(nameof(IsSettingsRoles)); } } }
    public bool IsSettingsProfile => _settingsSection == 0;
    public bool IsSettingsRoles => _settingsSection == 1;
    public RelayCommand SelectSettingsSectionCommand { get; private set; } = null!;
    public RelayCommand PickServerIconCommand { get; private set; } = null!;
    public RelayCommand RemoveServerIconCommand { get; private set; } = null!;
    public RelayCommand SelectBannerCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveServerProfileCommand { get; private set; } = null!;

    /// <summary>
    /// Edit copies are separate from the room values; they reach the room only after
    /// SaveServerProfile succeeds and reloads servers and room.
    /// </summary>
    private string _editServerName = "", _editServerDesc = "", _editServerBanner = "", _editServerIconB64 = "", _settingsStatus = "";
    public string EditServerName { get => _editServerName; set { if (SetProperty(ref _editServerName, value)) OnPropertyChanged(nameof(PreviewServerName)); } }
    /// <summary>
    /// Falls back to RoomName when the edited name is blank; it is raised only when EditServerName
    /// changes.
    /// </summary>
    public string PreviewServerName => string.IsNullOrWhiteSpace(_editServerName) ? RoomName : _editServerName;
    public string EditServerDesc { get => _editServerDesc; set => SetProperty(ref _editServerDesc, value); }
    public string EditServerBanner { get => _editServerBanner; set { if (SetProperty(ref _editServerBanner, value)) OnPropertyChanged(nameof(EditServerBannerBrush)); } }
    /// <summary>
    /// A blank banner falls back to a fixed dark grey so the preview always has a brush.
    /// </summary>
    public System.Windows.Media.Brush EditServerBannerBrush => BrushHelper.FromHex(string.IsNullOrWhiteSpace(_editServerBanner) ? "#3A3D45" : _editServerBanner);
    private System.Windows.Media.ImageSource? _editServerIcon;
    public System.Windows.Media.ImageSource? EditServerIconImage { get => _editServerIcon; private set { if (SetProperty(ref _editServerIcon, value)) OnPropertyChanged(nameof(HasEditServerIcon)); } }
    public bool HasEditServerIcon => _editServerIcon is not null;
    public string SettingsStatus { get => _settingsStatus; private set { if (SetProperty(ref _settingsStatus, value)) OnPropertyChanged(nameof(HasSettingsStatus)); } }
    public bool HasSettingsStatus => !string.IsNullOrEmpty(_settingsStatus);

    /// <summary>
    /// Copies the current room values into the edit fields, clears the status, selects the profile
    /// section and only then switches the page to settings mode.
    /// </summary>
    private void OpenServerSettings()
    {
        EditServerName = RoomName;
        EditServerDesc = _roomDesc;
        EditServerBanner = _roomBanner;
        _editServerIconB64 = _roomIconB64;
        EditServerIconImage = RoomIconImage;
        SettingsStatus = "";
        SettingsSection = 0;
        IsSettingsMode = true;
    }

    /// <summary>
    /// The chosen file is encoded by FriendsViewModel.EncodeAvatar and decoded again for the
    /// preview; any exception is swallowed without a status message.
    /// </summary>
    private void PickServerIcon()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = Infrastructure.Loc.T("Sunucu simgesi seç"), Filter = Infrastructure.Loc.T("Resim") + " (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dlg.ShowDialog() != true) return;
        try { _editServerIconB64 = FriendsViewModel.EncodeAvatar(dlg.FileName); EditServerIconImage = FriendsViewModel.ImageFromB64(_editServerIconB64); } catch { }
    }

    private async Task SaveServerProfile()
    {
        SettingsStatus = "";
        try
        {
            // Name and description are trimmed and null-guarded; icon base64 and banner are sent
            // as held in the edit fields.
            var ok = await _social.UpdateServerProfileAsync(CurrentRoomId, (EditServerName ?? "").Trim(), _editServerIconB64, _editServerBanner, (EditServerDesc ?? "").Trim());
            SettingsStatus = Infrastructure.Loc.T(ok ? "Kaydedildi." : "Kaydedilemedi. Tekrar dene.");
            // On success the server list is reloaded first so the sidebar shows the new name and
            // icon, then the room so RoomName and RoomDesc match.
            if (ok) { await LoadServers(); await LoadRoom(); }
        }
        catch { SettingsStatus = Infrastructure.Loc.T("Kaydedilemedi. Tekrar dene."); }
    }

    // --- yetkiler (rolden: kanal/yönetim) ---
    private bool _canManage;
    /// <summary>
    /// Both flags come from the room data in LoadRoom and gate channel and role management actions.
    /// </summary>
    public bool CanManage { get => _canManage; private set { if (SetProperty(ref _canManage, value)) RaiseServerActionProps(); } }
    private bool _canChannels;
    public bool CanChannels { get => _canChannels; private set => SetProperty(ref _canChannels, value); }
    public AsyncRelayCommand CreateTextChannelMenuCommand { get; }
    public AsyncRelayCommand CreateVoiceChannelMenuCommand { get; }
    public RelayCommand ToggleMuteChannelCommand { get; private set; } = null!;
    public RelayCommand CopyServerNameCommand { get; }

    /// <summary>
    /// Creates a channel with a localized default name and requires CanChannels; the room is
    /// reloaded only when the server reports success.
    /// </summary>
    private async Task QuickAddChannel(string kind)
    {
        if (!CanChannels) return;
        var name = kind == "voice" ? Infrastructure.Loc.T("Yeni Ses Kanalı") : Infrastructure.Loc.T("yeni-kanal");
        try { if (await _social.CreateCommunityChannelAsync(kind, name, CurrentRoomId)) await LoadRoom(); } catch { }
    }

    /// <summary>
    /// Sunucu listesini yükler; sunucu varsa seçili olanı (yoksa ilkini) açar, hiç sunucu yoksa DM sayfasına geçer.
    /// </summary>
    public async Task LoadAsync()
    {
        // After LoadServers either the list is empty, in which case all room state is cleared and
        // the DM page shown, or CurrentRoomId points at a server for LoadRoom.
        await LoadServers();
        if (Servers.Count == 0) { HasRoom = false; RoomName = ""; TextChannels.Clear(); VoiceChannels.Clear(); Members.Clear(); HasMembers = false; IsFriendsMode = true; return; }
        // InDmCall keeps the DM page open so an active call screen stays visible.
        if (IsFriendsMode && !InDmCall) IsFriendsMode = false; // sunucu varsa DM sayfasında kalma (arama ekranı hariç)
        await LoadRoom();
    }

    /// <summary>On an identity change, drops the current server and channel selection and reloads the community from scratch.</summary>
    public async Task ReloadForIdentityAsync()
    {
        // Selection, message state and the message poll are reset before LoadAsync so the first
        // server of the new identity is chosen; LoadAsync may switch back to the DM page when
        // there are no servers.
        CurrentRoomId = 0;
        _sel = null;
        _lastMsgId = 0;
        Messages.Clear();
        StopPoll();
        IsSettingsMode = false;
        IsFriendsMode = false;
        await LoadAsync();
    }

    // --- sunucu seçimi ---
    private async Task LoadServers()
    {
        try
        {
            // On any exception the previous server list and selection are kept unchanged.
            var list = await _social.GetServersAsync();
            Servers.Clear();
            foreach (var s in list) Servers.Add(new ServerVm(s));
            HasServers = Servers.Count > 0;
            // Only an unset id picks the first server; an id that is no longer in the list is kept
            // and LoadRoom then falls back to the default room.
            if (CurrentRoomId == 0 && Servers.Count > 0) CurrentRoomId = Servers[0].Id;
            UpdateServerSelection();
        }
        catch { }
    }
    /// <summary>
    /// Marks the server whose id equals CurrentRoomId; when none matches, all are unselected and
    /// CurrentIsUserServer stays false.
    /// </summary>
    private void UpdateServerSelection()
    {
        CurrentIsUserServer = false;
        foreach (var s in Servers) { s.IsSelected = s.Id == CurrentRoomId; if (s.IsSelected) CurrentIsUserServer = !s.IsGuild; }
    }
    /// <summary>
    /// Settings and DM pages are left even when the current server is clicked again; only a
    /// different server resets the channel selection and messages.
    /// </summary>
    private async Task SelectServer(ServerVm? s)
    {
        if (s is null) return;
        IsSettingsMode = false;
        IsFriendsMode = false;
        if (s.Id == CurrentRoomId) return;
        CurrentRoomId = s.Id; UpdateServerSelection();
        // _sel is cleared before LoadRoom so keepId becomes 0 there and the first text channel of
        // the new server is opened.
        _sel = null; _lastMsgId = 0; Messages.Clear(); StopPoll();
        await LoadRoom();
    }

    // --- sunucu oluştur / davetle katıl ---
    private async Task DoCreateServer()
    {
        // Blank names stop with a status message before any request is made.
        var name = (NewServerName ?? "").Trim();
        if (string.IsNullOrEmpty(name)) { ServerDialogStatus = Infrastructure.Loc.T("Bir sunucu adı gir."); return; }
        ServerDialogStatus = Infrastructure.Loc.T("Oluşturuluyor…");
        try
        {
            var (id, invite) = await _social.CreateServerAsync(name);
            // An id of 0 or below is the failure result of CreateServerAsync.
            if (id <= 0) { ServerDialogStatus = Infrastructure.Loc.T("Oluşturulamadı."); return; }
            CurrentRoomId = id;
            // CurrentRoomId is set before LoadServers so UpdateServerSelection marks the new
            // server and LoadRoom opens it.
            await LoadServers(); await LoadRoom();
            // The dialog stays open so the status text and the new invite code can be shown and
            // copied.
            LastInvite = invite;
            ServerDialogStatus = string.Format(Infrastructure.Loc.T("“{0}” kuruldu. Davet kodu:"), name);
            NewServerName = "";
        }
        catch { ServerDialogStatus = Infrastructure.Loc.T("Hata."); }
    }
    /// <summary>
    /// On success the dialog closes and the joined server is opened; an id of 0 or below is
    /// reported as an invalid invite code.
    /// </summary>
    private async Task DoJoinServer()
    {
        var code = (JoinCode ?? "").Trim();
        if (string.IsNullOrEmpty(code)) { ServerDialogStatus = Infrastructure.Loc.T("Davet kodunu gir."); return; }
        ServerDialogStatus = Infrastructure.Loc.T("Katılınıyor…");
        try
        {
            var (id, _) = await _social.JoinServerAsync(code);
            if (id <= 0) { ServerDialogStatus = Infrastructure.Loc.T("Katılınamadı — davet kodu geçersiz."); return; }
            CurrentRoomId = id;
            await LoadServers(); IsSettingsMode = false; IsFriendsMode = false; await LoadRoom();
            IsServerDialogOpen = false; JoinCode = "";
        }
        catch { ServerDialogStatus = Infrastructure.Loc.T("Hata."); }
    }
    /// <summary>
    /// Uses the cached LastInvite when present, otherwise asks the server for the current room's
    /// code and caches it; any failure leaves the status text unchanged.
    /// </summary>
    private async Task CopyInvite()
    {
        try
        {
            var code = LastInvite;
            if (string.IsNullOrEmpty(code) && CurrentRoomId > 0) code = await _social.GetServerInviteAsync(CurrentRoomId);
            if (!string.IsNullOrEmpty(code)) { LastInvite = code; System.Windows.Clipboard.SetText(code); ServerDialogStatus = Infrastructure.Loc.T("Davet kodu kopyalandı."); }
        }
        catch { }
    }

    public AsyncRelayCommand DeleteServerCommand { get; private set; } = null!;
    /// <summary>
    /// Requires a manager on a user server and a confirmation dialog; after a successful delete
    /// LoadAsync opens the first remaining server or the DM page.
    /// </summary>
    private async Task DeleteCurrentServer()
    {
        if (!CanDeleteServer || CurrentRoomId <= 0) return;
        if (!Views.ConfirmWindow.Ask(Infrastructure.Loc.T("Sunucuyu Sil"),
                Infrastructure.Loc.T("Bu sunucu tüm kanalları ve mesajlarıyla birlikte KALICI olarak silinecek. Bu işlem geri alınamaz. Devam edilsin mi?"),
                Infrastructure.Loc.T("Sunucuyu Sil"), true)) return;
        try
        {
            if (await _social.DeleteServerAsync(CurrentRoomId))
            {
                CurrentRoomId = 0; _sel = null; _lastMsgId = 0; Messages.Clear(); IsSettingsMode = false;
                await LoadAsync();
            }
        }
        catch { }
    }

    /// <summary>
    /// Allowed only on a user server; after leaving, LoadServers selects the first remaining server
    /// because CurrentRoomId was reset to 0.
    /// </summary>
    private async Task LeaveCurrentServer()
    {
        if (!CurrentIsUserServer || CurrentRoomId <= 0) return;
        try { if (await _social.LeaveServerAsync(CurrentRoomId)) { CurrentRoomId = 0; _sel = null; _lastMsgId = 0; Messages.Clear(); IsSettingsMode = false; await LoadServers(); await LoadRoom(); } }
        catch { }
    }

    /// <summary>
    /// If the server reports no room for a nonzero id, for example a server removed elsewhere,
    /// CurrentRoomId becomes 0 and the default room is requested instead.
    /// </summary>
    private async Task LoadRoom()
    {
        try
        {
            var d = await _social.GetCommunityAsync(CurrentRoomId);
            if (!d.HasRoom && CurrentRoomId != 0) { CurrentRoomId = 0; UpdateServerSelection(); d = await _social.GetCommunityAsync(0); }
            HasRoom = d.HasRoom;
            // With no room at all, channel and member lists are cleared and the DM page is shown.
            if (!d.HasRoom) { RoomName = ""; TextChannels.Clear(); VoiceChannels.Clear(); Members.Clear(); HasMembers = false; IsFriendsMode = true; return; }
            RoomName = d.RoomName;
            CanManage = d.CanManage;
            CanChannels = d.CanChannels;
            _roomIconB64 = d.RoomIcon ?? "";
            RoomIconImage = FriendsViewModel.ImageFromB64(_roomIconB64);
            _roomBanner = d.RoomBanner ?? "";
            RoomDesc = d.RoomDesc ?? "";
            // keep current selection if still present, else first text channel
            var keepId = _sel?.Id ?? 0L;
            TextChannels.Clear(); VoiceChannels.Clear();
            foreach (var c in d.Channels)
            {
                var vm = new ChannelVm(c);
                if (vm.IsVoice) VoiceChannels.Add(vm); else TextChannels.Add(vm);
                // Keeps the joined voice channel highlighted after the rebuild.
                if (vm.Id == _activeVoiceChannelId) vm.IsVoiceActive = true;
                // A text channel is unread when the server's last message id is above the locally
                // stored last-read id, for example 120 against 115.
                if (!vm.IsVoice) { vm.IsMuted = _notify.IsMuted(_social.ActiveCharId, vm.Id); vm.HasUnread = c.LastMsgId > _notify.LastRead(_social.ActiveCharId, vm.Id); }
            }
            ChannelVm? sel = null;
            foreach (var c in TextChannels) if (c.Id == keepId) sel = c;
            if (sel is null && TextChannels.Count > 0) sel = TextChannels[0];
            // SelectChannel clears Messages and restarts the poll even when the kept channel is
            // the same, so the message list is fetched again from the start on every LoadRoom.
            if (sel is not null) await SelectChannel(sel);
            // Members are loaded after the channels, so a failed member request does not undo the
            // channel list.
            await ReloadMembers();
        }
        catch { }
    }

    // --- Üyeler (Discord-like): rol gruplarıyla çevrimiçi/çevrimdışı liste ---
    public ObservableCollection<CommunityMemberVm> Members { get; } = new();
    public ObservableCollection<CommunityMemberVm> OnlineMembers { get; } = new();
    public ObservableCollection<CommunityMemberVm> OfflineMembers { get; } = new();
    public ObservableCollection<CommunityRoleVm> Roles { get; } = new();
    /// <summary>
    /// ReloadMembers puts a placeholder with id 0 first, then the same role objects that fill
    /// Roles.
    /// </summary>
    public ObservableCollection<CommunityRoleVm> RoleChoices { get; } = new(); // for admin picker
    private int _onlineCount, _offlineCount;
    private bool _hasOnline, _hasOffline, _hasMembers, _hasRoles;
    public int OnlineCount { get => _onlineCount; private set => SetProperty(ref _onlineCount, value); }
    public int OfflineCount { get => _offlineCount; private set => SetProperty(ref _offlineCount, value); }
    public bool HasOnline { get => _hasOnline; private set => SetProperty(ref _hasOnline, value); }
    public bool HasOffline { get => _hasOffline; private set => SetProperty(ref _hasOffline, value); }
    public bool HasMembers { get => _hasMembers; private set { if (SetProperty(ref _hasMembers, value)) OnPropertyChanged(nameof(ShowMembers)); } }
    public bool HasRoles { get => _hasRoles; private set => SetProperty(ref _hasRoles, value); }
    /// <summary>
    /// Each of the three source setters raises ShowMembers so the panel follows mode, room and
    /// member changes.
    /// </summary>
    public bool ShowMembers => IsRoomMode && _hasMembers && _hasRoom;
    public RelayCommand BeginRenameCommand { get; }
    public RelayCommand CommitRenameCommand { get; }
    public RelayCommand CancelRenameCommand { get; }
    public RelayCommand DeleteChannelCommand { get; }

    /// <summary>Yönetici: sürükleyip bırakmada kullanılır — kanal başka kanalın konumuna taşınır (aynı tip içinde).</summary>
    public async Task MoveChannelAsync(ChannelVm dragged, ChannelVm target)
    {
        if (!CanManage || dragged is null || target is null || ReferenceEquals(dragged, target) || dragged.IsVoice != target.IsVoice) return;
        var col = dragged.IsVoice ? VoiceChannels : TextChannels;
        int from = col.IndexOf(dragged), to = col.IndexOf(target);
        if (from < 0 || to < 0) return;
        col.Move(from, to);
        var ids = new List<long>();
        foreach (var c in col) ids.Add(c.Id);
        try { await _social.ReorderCommunityChannelsAsync(ids); } catch { }
    }

    // --- member context menu actions ---
    public RelayCommand MemberEquipCommand { get; private set; } = null!;
    public RelayCommand MemberDmCommand { get; private set; } = null!;
    public RelayCommand MemberCallCommand { get; private set; } = null!;
    public RelayCommand MemberAddFriendCommand { get; private set; } = null!;

    // --- member profile card (click member → see their profile: avatar, bio, etc.) ---
    private CommunityMemberVm? _profileMember;
    private System.Windows.Media.ImageSource? _profileAvatar;
    private string _profileStatus = "";
    private string _profileFlags = "";
    public CommunityMemberVm? ProfileMember { get => _profileMember; private set { if (SetProperty(ref _profileMember, value)) OnPropertyChanged(nameof(IsMemberProfileOpen)); } }
    public bool IsMemberProfileOpen => _profileMember is not null;
    public System.Windows.Media.ImageSource? ProfileAvatarImage { get => _profileAvatar; private set { if (SetProperty(ref _profileAvatar, value)) OnPropertyChanged(nameof(HasProfileAvatar)); } }
    public bool HasProfileAvatar => _profileAvatar is not null;
    public string ProfileStatusText { get => _profileStatus; private set { if (SetProperty(ref _profileStatus, value)) OnPropertyChanged(nameof(HasProfileStatus)); } }
    public bool HasProfileStatus => !string.IsNullOrEmpty(_profileStatus);
    private string _editMemberNote = "", _editMemberNick = "";
    public string EditMemberNote { get => _editMemberNote; set => SetProperty(ref _editMemberNote, value); }
    public string EditMemberNick { get => _editMemberNick; set => SetProperty(ref _editMemberNick, value); }
    public string ProfileFlags { get => _profileFlags; private set { if (SetProperty(ref _profileFlags, value)) OnPropertyChanged(nameof(HasProfileFlags)); } }
    public bool HasProfileFlags => !string.IsNullOrEmpty(_profileFlags);
    public RelayCommand CloseMemberProfileCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveMemberMetaCommand { get; private set; } = null!;

    /// <summary>Opens the profile card for a member and loads its details.</summary>
    public void MenuOpenProfile(CommunityMemberVm m)
    {
        ProfileMember = m;
        ProfileAvatarImage = m.AvatarImage;
        ProfileStatusText = m.StatusText;
        // The note comes from the local store for the active character, the nickname from the
        // member row.
        EditMemberNote = _memberSocial.GetNote(_social.ActiveCharId, m.CharId);
        EditMemberNick = m.Nick;
        RefreshProfileFlags(m);
        _ = LoadProfileDetail(m);
    }

    /// <summary>
    /// Blocked takes precedence over ignored, so at most one flag is shown.
    /// </summary>
    private void RefreshProfileFlags(CommunityMemberVm m)
    {
        var flags = new List<string>();
        if (_memberSocial.IsBlocked(_social.ActiveCharId, m.Name)) flags.Add(Infrastructure.Loc.T("Engellendi"));
        else if (_memberSocial.IsIgnored(_social.ActiveCharId, m.Name)) flags.Add(Infrastructure.Loc.T("Yok sayılıyor"));
        ProfileFlags = string.Join(" · ", flags);
    }

    private async Task LoadProfileDetail(CommunityMemberVm m)
    {
        try
        {
            var pr = (await _social.GetProfilesAsync(new[] { m.CharId })).FirstOrDefault();
            // The result is dropped if the card was closed or another member opened while the
            // request was running.
            if (pr is null || !ReferenceEquals(ProfileMember, m)) return;
            // A null decode result keeps the avatar already shown.
            ProfileAvatarImage = FriendsViewModel.ImageFromB64(pr.Avatar) ?? ProfileAvatarImage;
            // The status text is replaced only when it is not blank and the member's presence is
            // not "invisible".
            if (!string.IsNullOrWhiteSpace(pr.StatusText) && pr.Presence != "invisible") ProfileStatusText = pr.StatusText!;
        }
        catch { }
    }

    /// <summary>
    /// The note is saved locally before the nickname request, so it is kept even if that request
    /// fails; the card then closes and members reload to show the new nickname.
    /// </summary>
    private async Task SaveMemberMeta()
    {
        var m = ProfileMember;
        if (m is null) return;
        _memberSocial.SetNote(_social.ActiveCharId, m.CharId, EditMemberNote ?? "");
        try { await _social.SetNickAsync(m.UserId, (EditMemberNick ?? "").Trim()); } catch { }
        ProfileMember = null;
        await ReloadMembers();
    }

    // --- member list context menu ---
    public void MenuEquip(CommunityMemberVm m) => FriendsVm?.ShowEquipmentFor(m.CharId, m.Name);
    public void MenuDm(CommunityMemberVm m) => _ = OpenMemberDm(m);
    public void MenuCall(CommunityMemberVm m) => CallFriendByName(m.CharId, m.Name);
    public void MenuAddFriend(CommunityMemberVm m) => _ = FriendsVm?.AddFriendAsync(m.CharId);
    /// <summary>
    /// Both toggles flip the flag in the local store, then refetch the current channel so
    /// HideAuthor is applied again to every message.
    /// </summary>
    public void MenuToggleIgnore(CommunityMemberVm m)
    {
        _memberSocial.SetIgnored(_social.ActiveCharId, m.Name, !_memberSocial.IsIgnored(_social.ActiveCharId, m.Name));
        _ = PollRefreshAfterSocial();
    }
    public void MenuToggleBlock(CommunityMemberVm m)
    {
        _memberSocial.SetBlocked(_social.ActiveCharId, m.Name, !_memberSocial.IsBlocked(_social.ActiveCharId, m.Name));
        _ = PollRefreshAfterSocial();
    }
    public bool IsIgnoredMember(CommunityMemberVm m) => _memberSocial.IsIgnored(_social.ActiveCharId, m.Name);
    public bool IsBlockedMember(CommunityMemberVm m) => _memberSocial.IsBlocked(_social.ActiveCharId, m.Name);
    /// <summary>
    /// Clearing Messages and setting _lastMsgId to 0 makes PollMessages fetch the channel from the
    /// start and recompute IsIgnored for each message.
    /// </summary>
    private async Task PollRefreshAfterSocial()
    {
        var ch = _sel;
        if (ch is not null && !ch.IsVoice) { Messages.Clear(); _lastMsgId = 0; await PollMessages(); }
    }

    // --- Davet ---
    public void MenuInvite(CommunityMemberVm m, ServerVm server)
        => _ = _social.SendServerInviteAsync(server.Id, m.UserId, m.CharId);
    public void RefreshInviteServers()
    {
        InviteServers.Clear();
        foreach (var s in Servers) if (!s.IsGuild) InviteServers.Add(s); // guild sunucusuna davet olmaz
    }

    private bool _hasIncomingInvite;
    private long _incInviteId;
    private string _incomingInviteText = "";
    public bool HasIncomingInvite { get => _hasIncomingInvite; private set => SetProperty(ref _hasIncomingInvite, value); }
    public string IncomingInviteText { get => _incomingInviteText; private set => SetProperty(ref _incomingInviteText, value); }
    public RelayCommand AcceptInviteCommand { get; private set; } = null!;
    public RelayCommand DeclineInviteCommand { get; private set; } = null!;
    /// <summary>
    /// The pending invite is cleared before the request, so a repeated click finds id 0 and
    /// SignalTick may fetch the next invite; a positive result is the joined server id, which is
    /// then opened.
    /// </summary>
    private async Task RespondInvite(bool accept)
    {
        var id = _incInviteId; _incInviteId = 0; HasIncomingInvite = false;
        if (id <= 0) return;
        try
        {
            var joined = await _social.RespondInviteAsync(id, accept);
            if (accept && joined > 0) { CurrentRoomId = joined; await LoadServers(); IsSettingsMode = false; IsFriendsMode = false; await LoadRoom(); }
        }
        catch { }
    }

    /// <summary>
    /// Switches to the DM page before opening the chat, and closes the settings page if it was
    /// open.
    /// </summary>
    private async Task OpenMemberDm(CommunityMemberVm m)
    {
        if (FriendsVm is null) return;
        IsSettingsMode = false;
        IsFriendsMode = true; // back to DM — room/friends toggle swaps them
        await FriendsVm.OpenChatWithAsync(m.CharId, m.Name);
    }

    // --- Rol yönetimi (yöneticiye görünür) ---
    private string _newRoleName = "";
    public string NewRoleName { get => _newRoleName; set => SetProperty(ref _newRoleName, value); }
    /// <summary>
    /// Member chosen in the view for AssignRole; the command does nothing while it is null or has
    /// no user id.
    /// </summary>
    public CommunityMemberVm? RoleTargetMember { get; set; }
    public AsyncRelayCommand AddRoleCommand { get; }
    public RelayCommand DeleteRoleCommand { get; }
    public RelayCommand AssignRoleCommand { get; } // parameter = CommunityRoleVm
    public RelayCommand OpenRoleEditCommand { get; private set; } = null!;
    public RelayCommand CloseRoleEditCommand { get; private set; } = null!;
    public RelayCommand SelectRoleTabCommand { get; private set; } = null!;
    public RelayCommand SelectRoleColorCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveRoleCommand { get; private set; } = null!;
    public AsyncRelayCommand CreateRoleDiscordCommand { get; private set; } = null!;
    public RelayCommand RoleAddMemberCommand { get; private set; } = null!;
    public RelayCommand RoleRemoveMemberCommand { get; private set; } = null!;

    private string _roleSearch = "";
    /// <summary>
    /// Each change rebuilds FilteredRoles immediately.
    /// </summary>
    public string RoleSearch { get => _roleSearch; set { if (SetProperty(ref _roleSearch, value)) { OnPropertyChanged(nameof(IsRoleSearchEmpty)); RebuildRoleList(); } } }
    public bool IsRoleSearchEmpty => string.IsNullOrEmpty(_roleSearch);
    public System.Collections.ObjectModel.ObservableCollection<CommunityRoleVm> FilteredRoles { get; } = new();
    /// <summary>
    /// Counts all roles, not only the filtered ones; RebuildRoleList raises it.
    /// </summary>
    public string RoleCountLabel => Infrastructure.Loc.T("ROLLER") + " — " + Roles.Count.ToString();

    private void RebuildRoleList()
    {
        FilteredRoles.Clear();
        var s = (_roleSearch ?? "").Trim();
        // Case-insensitive substring match; an empty or whitespace search shows every role.
        foreach (var r in Roles) if (s.Length == 0 || r.Name.Contains(s, StringComparison.OrdinalIgnoreCase)) FilteredRoles.Add(r);
        OnPropertyChanged(nameof(RoleCountLabel));
    }

    private CommunityRoleVm? _editingRole;
    private int _roleTab;
    private string _editRoleName = "", _editRoleColor = "#99AAB5", _roleStatus = "";
    /// <summary>
    /// Permission bit set of the role being edited; the six Perm properties read and write single
    /// bits of it.
    /// </summary>
    private long _editRolePerms;

    public CommunityRoleVm? EditingRole { get => _editingRole; private set { if (SetProperty(ref _editingRole, value)) OnPropertyChanged(nameof(IsRoleEditOpen)); } }
    public bool IsRoleEditOpen => _editingRole is not null;
    public int RoleTab { get => _roleTab; set { if (SetProperty(ref _roleTab, value)) { OnPropertyChanged(nameof(IsRoleTabLook)); OnPropertyChanged(nameof(IsRoleTabPerms)); OnPropertyChanged(nameof(IsRoleTabMembers)); } } }
    public bool IsRoleTabLook => _roleTab == 0;
    public bool IsRoleTabPerms => _roleTab == 1;
    public bool IsRoleTabMembers => _roleTab == 2;
    public string EditRoleName { get => _editRoleName; set => SetProperty(ref _editRoleName, value); }
    public string EditRoleColor { get => _editRoleColor; set { if (SetProperty(ref _editRoleColor, value)) OnPropertyChanged(nameof(EditRoleColorBrush)); } }
    public System.Windows.Media.Brush EditRoleColorBrush => BrushHelper.FromHex(_editRoleColor);
    public string RoleStatus { get => _roleStatus; private set { if (SetProperty(ref _roleStatus, value)) OnPropertyChanged(nameof(HasRoleStatus)); } }
    public bool HasRoleStatus => !string.IsNullOrEmpty(_roleStatus);
    public bool PermManageChannels { get => (_editRolePerms & 1L) != 0; set => SetPerm(1L, value); }
    public bool PermManageRoles { get => (_editRolePerms & 2L) != 0; set => SetPerm(2L, value); }
    public bool PermSendMessages { get => (_editRolePerms & 4L) != 0; set => SetPerm(4L, value); }
    public bool PermCreateInvite { get => (_editRolePerms & 8L) != 0; set => SetPerm(8L, value); }
    public bool PermMuteMembers { get => (_editRolePerms & 16L) != 0; set => SetPerm(16L, value); }
    public bool PermManageServer { get => (_editRolePerms & 32L) != 0; set => SetPerm(32L, value); }
    /// <summary>
    /// For perms 5 (bits 1 and 4), turning on 2 gives 7 and turning off 4 then gives 3; all six
    /// properties are raised because they share one field.
    /// </summary>
    private void SetPerm(long bit, bool on) { _editRolePerms = on ? (_editRolePerms | bit) : (_editRolePerms & ~bit); RaisePermProps(); }
    private void RaisePermProps() { OnPropertyChanged(nameof(PermManageChannels)); OnPropertyChanged(nameof(PermManageRoles)); OnPropertyChanged(nameof(PermSendMessages)); OnPropertyChanged(nameof(PermCreateInvite)); OnPropertyChanged(nameof(PermMuteMembers)); OnPropertyChanged(nameof(PermManageServer)); }

    private string _roleMemberSearch = "";
    public string RoleMemberSearch { get => _roleMemberSearch; set { if (SetProperty(ref _roleMemberSearch, value)) RebuildRoleMemberLists(); } }
    public System.Collections.ObjectModel.ObservableCollection<CommunityMemberVm> RoleMembers { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<CommunityMemberVm> RoleAddCandidates { get; } = new();
    public bool HasRoleAddCandidates => RoleAddCandidates.Count > 0;
    public string RoleMembersLabel => Infrastructure.Loc.T("ÜYELER") + " — " + RoleMembers.Count.ToString();

    /// <summary>
    /// Members already holding the role go to RoleMembers; others become add candidates only when
    /// the search is not blank and their name contains it, for example "an" matches "Hannah".
    /// </summary>
    private void RebuildRoleMemberLists()
    {
        RoleMembers.Clear(); RoleAddCandidates.Clear();
        if (_editingRole is not null)
        {
            var s = (_roleMemberSearch ?? "").Trim();
            foreach (var m in Members)
            {
                if (m.CRoleId == _editingRole.Id) RoleMembers.Add(m);
                else if (s.Length > 0 && m.Name.Contains(s, StringComparison.OrdinalIgnoreCase)) RoleAddCandidates.Add(m);
            }
        }
        OnPropertyChanged(nameof(HasRoleAddCandidates));
        OnPropertyChanged(nameof(RoleMembersLabel));
    }

    /// <summary>
    /// _editRolePerms is set directly, so RaisePermProps is called by hand; the lists are rebuilt
    /// explicitly because RoleMemberSearch raises a rebuild only when its value changes.
    /// </summary>
    private void OpenRoleEdit(CommunityRoleVm r)
    {
        EditingRole = r;
        EditRoleName = r.Name; EditRoleColor = r.ColorHex; _editRolePerms = r.Perms; RaisePermProps();
        RoleStatus = ""; RoleTab = 0; RoleMemberSearch = "";
        RebuildRoleMemberLists();
    }

    /// <summary>
    /// An empty name is rejected locally; after a successful save ReloadMembers also replaces
    /// EditingRole with the refreshed role object.
    /// </summary>
    private async Task SaveRole()
    {
        if (EditingRole is null) return;
        var nm = (EditRoleName ?? "").Trim();
        if (nm.Length == 0) { RoleStatus = Infrastructure.Loc.T("Rol adı boş olamaz."); return; }
        try
        {
            var ok = await _social.UpdateCommunityRoleAsync(EditingRole.Id, nm, EditRoleColor, _editRolePerms, CurrentRoomId);
            RoleStatus = Infrastructure.Loc.T(ok ? "Kaydedildi." : "Kaydedilemedi. Tekrar dene.");
            if (ok) await ReloadMembers();
        }
        catch { RoleStatus = Infrastructure.Loc.T("Kaydedilemedi. Tekrar dene."); }
    }

    /// <summary>
    /// Uses the search text as the new role name, or a localized default when it is blank, and
    /// after reloading opens the last role in Roles for editing.
    /// </summary>
    private async Task CreateRoleDiscord()
    {
        var nm = (RoleSearch ?? "").Trim(); if (nm.Length == 0) nm = Infrastructure.Loc.T("yeni rol");
        try
        {
            if (await _social.CreateCommunityRoleAsync(nm, "#99AAB5", CurrentRoomId))
            {
                // Clearing RoleSearch first makes FilteredRoles list every role again.
                RoleSearch = ""; await ReloadMembers();
                var last = Roles.LastOrDefault();
                if (last is not null && last.Id > 0) OpenRoleEdit(last);
            }
        }
        catch { }
    }

    /// <summary>
    /// A role id of 0 removes the member's role; the list reloads only on success.
    /// </summary>
    private async Task SetMemberRole(CommunityMemberVm m, long roleId)
    {
        try { if (await _social.AssignCommunityRoleAsync(m.UserId, roleId, CurrentRoomId)) await ReloadMembers(); } catch { }
    }
    public bool IsSettingsMode { get => _settingsMode; private set => SetProperty(ref _settingsMode, value); }
    public RelayCommand ShowSettingsCommand { get; }
    public RelayCommand CloseSettingsCommand { get; }
    /// <summary>
    /// Fetches members and roles, then all member profiles in one request, and rebuilds members,
    /// online and offline lists, roles and role counts in that order.
    /// </summary>
    private async Task ReloadMembers()
    {
        try
        {
            var (mem, roles, _) = await _social.GetCommunityMembersAsync(CurrentRoomId);
            // profiller (avatar vb.) tek istekte çekilir; çekilemezse üyeler profilsiz gösterilir.
            var profs = new Dictionary<int, ProfileDto>();
            // If the profile request fails, the dictionary stays empty and each member is built
            // without a profile.
            try { foreach (var p in await _social.GetProfilesAsync(mem.Select(x => x.CharId))) profs[p.CharId] = p; } catch { }
            Members.Clear(); OnlineMembers.Clear(); OfflineMembers.Clear();
            foreach (var m in mem)
            {
                profs.TryGetValue(m.CharId, out var pr);
                // IsMe marks the active character's own row.
                var cm = new CommunityMemberVm(m, pr) { IsMe = m.CharId == _social.ActiveCharId };
                Members.Add(cm);
                if (cm.Online) OnlineMembers.Add(cm); else OfflineMembers.Add(cm);
            }
            HasMembers = Members.Count > 0;
            OnlineCount = OnlineMembers.Count; OfflineCount = OfflineMembers.Count;
            HasOnline = OnlineMembers.Count > 0; HasOffline = OfflineMembers.Count > 0;
            // roller
            Roles.Clear(); RoleChoices.Clear();
            RoleChoices.Add(new CommunityRoleVm(0, Infrastructure.Loc.T("(Rolsüz)"), "#888888", 0));
            foreach (var r in roles) { var rv = new CommunityRoleVm(r); Roles.Add(rv); RoleChoices.Add(rv); }
            HasRoles = Roles.Count > 0;
            // Counts members whose CRoleId equals the role id; three members with role 7 give role
            // 7 a MemberCount of 3.
            foreach (var r in Roles) r.MemberCount = Members.Count(x => x.CRoleId == r.Id);
            RebuildRoleList();
            if (EditingRole is not null)
            {
                var live = Roles.FirstOrDefault(x => x.Id == EditingRole.Id);
                // The editor is pointed at the fresh role instance; if the role no longer exists,
                // EditingRole becomes null and the editor closes.
                EditingRole = live;
                RebuildRoleMemberLists();
            }
        }
        catch { }
    }
    /// <summary>
    /// Colors cycle through RolePalette by role count: with 9 roles, 9 % 8 = 1 picks the second
    /// color.
    /// </summary>
    private async Task AddRole()
    {
        var name = (_newRoleName ?? "").Trim();
        if (string.IsNullOrEmpty(name) || !CanManage) return;
        var color = RolePalette[Roles.Count % RolePalette.Length];
        try { if (await _social.CreateCommunityRoleAsync(name, color, CurrentRoomId)) { NewRoleName = ""; await ReloadMembers(); } } catch { }
    }
    private async Task DeleteRole(CommunityRoleVm role)
    {
        if (!CanManage || role is null) return;
        try { if (await _social.DeleteCommunityRoleAsync(role.Id, CurrentRoomId)) await ReloadMembers(); } catch { }
    }
    private async Task AssignRole(CommunityRoleVm role)
    {
        var target = RoleTargetMember;
        if (!CanManage || role is null || target is null || string.IsNullOrEmpty(target.UserId)) return;
        try { if (await _social.AssignCommunityRoleAsync(target.UserId, role.Id, CurrentRoomId)) await ReloadMembers(); } catch { }
    }

    /// <summary>
    /// Only managers can rename; the current name is copied into EditName as the starting text.
    /// </summary>
    private void BeginRename(ChannelVm? c)
    {
        if (c is null || !CanManage) return;
        c.EditName = c.Name;
        c.IsEditing = true;
    }
    /// <summary>
    /// The editor closes first; a blank or unchanged name sends nothing, and a successful rename
    /// reloads servers and room through LoadAsync.
    /// </summary>
    private async Task CommitRename(ChannelVm? c)
    {
        if (c is null) return;
        c.IsEditing = false;
        var name = (c.EditName ?? "").Trim();
        if (string.IsNullOrEmpty(name) || name == c.Name) return;
        try { if (await _social.RenameCommunityChannelAsync(c.Id, name)) await LoadAsync(); } catch { }
    }
    private async Task DeleteChannel(ChannelVm? c)
    {
        if (c is null || !CanManage) return;
        try { if (await _social.DeleteCommunityChannelAsync(c.Id)) await LoadAsync(); } catch { }
    }
    /// <summary>
    /// Voice channels are joined instead of opened; for text channels the selection flags are set
    /// so exactly one tab is selected.
    /// </summary>
    private async Task SelectChannel(ChannelVm? c)
    {
        if (c is null) return;
        if (c.IsVoice) { await JoinVoice(c); return; }
        foreach (var t in TextChannels) t.IsSelected = ReferenceEquals(t, c);
        SelectedChannel = c;
        c.HasUnread = false;
        // Marks the channel read up to the last message id known from the channel list.
        if (c.LastMsgId > 0) _notify.SetRead(_social.ActiveCharId, c.Id, c.LastMsgId);
        // The poll is stopped before Messages is cleared so a pending tick does not refill it with
        // the old channel; the first fetch is awaited before the timer restarts.
        StopPoll();
        Messages.Clear(); _lastMsgId = 0;
        await PollMessages();
        StartPoll();
    }

    /// <summary>
    /// Channels without a voice key are ignored; the active id is set before OpenVoiceRoom so
    /// LoadRoom can restore the highlight.
    /// </summary>
    private async Task JoinVoice(ChannelVm c)
    {
        if (string.IsNullOrEmpty(c.VoiceKey)) return;
        _activeVoiceChannelId = c.Id;
        foreach (var v in VoiceChannels) v.IsVoiceActive = ReferenceEquals(v, c);
        OpenVoiceRoom(c.VoiceKey, c.Name);
        // Keeps the async signature; no work is awaited.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Stops any audio preview before joining, then builds the room page address and resets local
    /// mute and deafen flags for the new room.
    /// </summary>
    private void OpenVoiceRoom(string voiceKey, string displayName)
    {
        StopAudioPreview?.Invoke();
        AudioCoordinator.RequestStopPreviews();
        // The TURN server URI uses the voice host on port 3478, the standard TURN port, and is
        // escaped as one query value.
        var turnQ = "&turn=" + Uri.EscapeDataString($"turn:{_voiceHost}:3478") + "&tu=TURN_USERNAME&tp=TURN_PASSWORD";
        // Room key and display name are URL-escaped; _voiceId needs no escaping because it holds
        // only hex digits.
        VoiceRoomUrl = $"http://{_voiceHost}:65012/voice/room.html?room={Uri.EscapeDataString(voiceKey)}&id={_voiceId}&name={Uri.EscapeDataString(_name())}{turnQ}";
        InVoice = true; VoiceChannelName = displayName; IsMuted = false; IsDeafened = false;
    }

    /// <summary>
    /// Resets all voice and DM call state locally; ending a call on the server is done by
    /// CancelOutgoing, which calls this method.
    /// </summary>
    private void LeaveVoice()
    {
        VoiceRoomUrl = "";
        InVoice = false;
        VoiceMembers.Clear();
        _activeVoiceChannelId = 0;
        IsMuted = false;
        IsDeafened = false;
        IsScreenActive = false;
        IsSharing = false;
        foreach (var v in VoiceChannels) v.IsVoiceActive = false;
        InDmCall = false; DmCallPeerName = ""; DmCallPeerAvatar = null;
    }

    /// <summary>
    /// Sends for example {"t":"mute","v":true} after flipping the flag.
    /// </summary>
    private void ToggleMute()
    {
        IsMuted = !IsMuted;
        SendToVoicePage?.Invoke("{\"t\":\"mute\",\"v\":" + (IsMuted ? "true" : "false") + "}");
    }

    /// <summary>
    /// Deafening also sets mute, but undeafening leaves mute on; only the deafen message is sent.
    /// </summary>
    private void ToggleDeafen()
    {
        IsDeafened = !IsDeafened;
        if (IsDeafened) IsMuted = true;
        SendToVoicePage?.Invoke("{\"t\":\"deafen\",\"v\":" + (IsDeafened ? "true" : "false") + "}");
    }

    /// <summary>
    /// The first device is chosen only when nothing is selected yet, so a previous choice is kept
    /// across refreshes.
    /// </summary>
    private void LoadAudioDevices()
    {
        try
        {
            InputDeviceList.Clear();
            foreach (var d in _audioDevices.InputDevices()) InputDeviceList.Add(d);
            OutputDeviceList.Clear();
            foreach (var d in _audioDevices.OutputDevices()) OutputDeviceList.Add(d);
            if (InputDeviceList.Count > 0 && string.IsNullOrEmpty(_selInput)) SelectedInputDevice = InputDeviceList[0];
            if (OutputDeviceList.Count > 0 && string.IsNullOrEmpty(_selOutput)) SelectedOutputDevice = OutputDeviceList[0];
        }
        catch { }
    }

    // --- text message send / poll ---
    private async Task PollMessages()
    {
        // The channel is captured before the await so a switch during the request can be detected.
        var ch = _sel;
        if (ch is null || ch.IsVoice) return;
        try
        {
            var since = _lastMsgId;
            var list = await _social.GetCommunityMessagesAsync(ch.Id, since);
            // _lastMsgId below since means a reset to 0 happened during the await, so these
            // results belong to an old list.
            if (!ReferenceEquals(ch, _sel) || _lastMsgId < since) return; // kanal değişti ya da liste sıfırlandı
            // Ids already shown are skipped: with _lastMsgId 40 and results 39, 41, 42, only 41
            // and 42 are added and _lastMsgId ends at 42; other authors' messages get IsIgnored
            // from HideAuthor.
            foreach (var m in list) { if (m.Id <= _lastMsgId) continue; m.IsIgnored = !m.Mine && HideAuthor(m.Author); Messages.Add(m); if (m.Id > _lastMsgId) _lastMsgId = m.Id; }
            while (Messages.Count > 200) Messages.RemoveAt(0);
            // The open channel is recorded as read up to the newest shown message.
            if (_lastMsgId > 0) { ch.LastMsgId = _lastMsgId; ch.HasUnread = false; _notify.SetRead(_social.ActiveCharId, ch.Id, _lastMsgId); }
        }
        catch { }
    }

    /// <summary>
    /// Uses the channel list from the room data: the selected tab is marked read, and others are
    /// unread when their last id is above the stored last-read id.
    /// </summary>
    private async Task RefreshUnreadAsync()
    {
        if (!HasRoom) return;
        try
        {
            var d = await _social.GetCommunityAsync(CurrentRoomId);
            foreach (var c in d.Channels)
            {
                if (c.IsVoice) continue;
                var tab = TextChannels.FirstOrDefault(t => t.Id == c.Id);
                if (tab is null) continue;
                tab.LastMsgId = c.LastMsgId;
                if (tab.IsSelected)
                { if (c.LastMsgId > 0) _notify.SetRead(_social.ActiveCharId, tab.Id, c.LastMsgId); tab.HasUnread = false; }
                else tab.HasUnread = c.LastMsgId > _notify.LastRead(_social.ActiveCharId, tab.Id);
            }
        }
        catch { }
    }

    /// <summary>
    /// The input is cleared before the request and restored when sending fails or throws, so typed
    /// text is kept; on success a poll shows the new message.
    /// </summary>
    private async Task SendMessage()
    {
        var ch = _sel;
        if (ch is null || ch.IsVoice) return;
        var text = (_msg ?? "").Trim();
        if (string.IsNullOrEmpty(text)) return;
        MessageInput = "";
        try
        {
            if (await _social.SendCommunityMessageAsync(ch.Id, text)) await PollMessages();
            else MessageInput = text; // gönderilemedi: yazı kaybolmasın
        }
        catch { MessageInput = text; }
    }

    /// <summary>
    /// Blank names are ignored; the name field is cleared and the room reloaded only on success.
    /// </summary>
    private async Task AddChannel(string kind)
    {
        var name = (_newChannel ?? "").Trim();
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            if (await _social.CreateCommunityChannelAsync(kind, name, CurrentRoomId)) { NewChannelName = ""; await LoadRoom(); }
        }
        catch { }
    }

    /// <summary>
    /// Each tick starts PollMessages without awaiting it; the id checks in PollMessages skip
    /// messages already added.
    /// </summary>
    private void StartPoll()
    {
        StopPoll();
        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _poll.Tick += (_, _) =>
        {
            _ = PollMessages();
            _pollN++;
            if (_pollN % 3 == 0) _ = RefreshUnreadAsync();
        };
        _poll.Start();
    }
    private void StopPoll() { _poll?.Stop(); _poll = null; }

    /// <summary>
    /// Updates are ignored when not in voice; the own row is detected by comparing the member name
    /// with the current display name.
    /// </summary>
    private void OnVoiceMembers(IReadOnlyList<VoiceMember> list)
        => Ui(() =>
        {
            if (!_inVoice) return;
            var me = _name();
            VoiceMembers.Clear();
            foreach (var m in list) VoiceMembers.Add(new VoiceMemberVm(m.ConnId, m.Name, m.Name == me));
        });
    /// <summary>
    /// Matches the speaking flag to members by connection id.
    /// </summary>
    private void OnSpeaking(uint id, bool on)
        => Ui(() => { foreach (var m in VoiceMembers) if (m.ConnId == id) m.IsSpeaking = on; });
    /// <summary>
    /// The local speaking state is applied to the row marked IsMe.
    /// </summary>
    private void OnLocalSpeaking(bool on)
        => Ui(() => { foreach (var m in VoiceMembers) if (m.IsMe) m.IsSpeaking = on; });
    /// <summary>
    /// Clears voice, outgoing call and DM call state locally without ending the call on the server.
    /// </summary>
    private void OnVoiceDropped()
        => Ui(() => { InVoice = false; VoiceMembers.Clear(); _activeVoiceChannelId = 0; OutgoingRinging = false; _outCallId = 0; foreach (var v in VoiceChannels) v.IsVoiceActive = false;
                      VoiceRoomUrl = ""; InDmCall = false; DmCallPeerName = ""; DmCallPeerAvatar = null; });

    // --- DM call state (screen follows the call) ---
    private bool _friendsMode;
    private bool _inDmCall;
    private System.Windows.Media.ImageSource? _dmPeerAvatar;
    public FriendsViewModel? FriendsVm { get; set; }
    /// <summary>
    /// Entering the DM page refreshes friends and requests each time; ShowMembers and ShowCallStage
    /// depend on this flag.
    /// </summary>
    public bool IsFriendsMode
    {
        get => _friendsMode;
        set { if (SetProperty(ref _friendsMode, value)) { OnPropertyChanged(nameof(IsRoomMode)); OnPropertyChanged(nameof(ShowMembers)); OnPropertyChanged(nameof(ShowCallStage)); if (value) _ = RefreshFriends(); } }
    }
    public bool IsRoomMode => !_friendsMode;

    /// <summary>Raised when a DM call starts so the view can show the call screen.</summary>
    public event Action? NavigateToCall;

    public bool InDmCall { get => _inDmCall; private set { if (SetProperty(ref _inDmCall, value)) { OnPropertyChanged(nameof(ShowCallStage)); OnPropertyChanged(nameof(VoiceStatusLabel)); } } }
    /// <summary>
    /// The call screen shows only during a DM call while the DM page is open.
    /// </summary>
    public bool ShowCallStage => _inDmCall && _friendsMode;
    public string VoiceStatusLabel => _inDmCall ? Infrastructure.Loc.T("Aramada") : Infrastructure.Loc.T("Ses bağlı");
    private string _dmCallPeer = "";
    public string DmCallPeerName { get => _dmCallPeer; private set { if (SetProperty(ref _dmCallPeer, value)) OnPropertyChanged(nameof(DmCallPeerInitial)); } }
    public string DmCallPeerInitial => !string.IsNullOrEmpty(_dmCallPeer) ? _dmCallPeer[..1].ToUpperInvariant() : "?";
    public System.Windows.Media.ImageSource? DmCallPeerAvatar { get => _dmPeerAvatar; private set { if (SetProperty(ref _dmPeerAvatar, value)) OnPropertyChanged(nameof(HasDmCallPeerAvatar)); } }
    public bool HasDmCallPeerAvatar => _dmPeerAvatar is not null;

    /// <summary>
    /// Switches to the DM page, opens the chat with the peer if a character id is found, loads the
    /// peer avatar, then raises NavigateToCall.
    /// </summary>
    private void BeginDmCall(string peerName)
    {
        DmCallPeerName = peerName;
        InDmCall = true;
        IsSettingsMode = false;
        IsFriendsMode = true;
        // Looks up the name in conversations first, then friends, ignoring case; 0 means not
        // found, so no chat is opened and the avatar stays empty.
        int cid = FindFriendCharId(peerName);
        if (cid > 0) _ = FriendsVm?.OpenChatWithAsync(cid, peerName);
        _ = LoadDmPeerAvatar(cid);
        NavigateToCall?.Invoke();
    }

    private int FindFriendCharId(string name)
    {
        var fr = FriendsVm;
        if (fr is null) return 0;
        var c = fr.Conversations.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
             ?? fr.Friends.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        return c?.Id ?? 0;
    }

    /// <summary>
    /// The avatar is cleared first and set only if a DM call is still active when the profile
    /// arrives.
    /// </summary>
    private async Task LoadDmPeerAvatar(int charId)
    {
        DmCallPeerAvatar = null;
        if (charId <= 0) return;
        try
        {
            var p = (await _social.GetProfilesAsync(new[] { charId })).FirstOrDefault();
            if (p is not null && InDmCall) DmCallPeerAvatar = FriendsViewModel.ImageFromB64(p.Avatar);
        }
        catch { }
    }

    // --- DM sayfası (arkadaş/istek/arama; Discord gibi) ---
    public ObservableCollection<CommunityFriendVm> Friends { get; } = new();
    public ObservableCollection<CommunityFriendVm> IncomingRequests { get; } = new();
    public ObservableCollection<CommunityFriendVm> OutgoingRequests { get; } = new();
    /// <summary>
    /// HasNoFriends starts true until the first friend refresh.
    /// </summary>
    private bool _hasIncomingReq, _noFriends = true;
    public bool HasIncomingRequests { get => _hasIncomingReq; private set => SetProperty(ref _hasIncomingReq, value); }
    public bool HasNoFriends { get => _noFriends; private set => SetProperty(ref _noFriends, value); }
    private string _addFriend = "", _friendStatus = "";
    public string AddFriendName { get => _addFriend; set => SetProperty(ref _addFriend, value); }
    public string FriendStatus { get => _friendStatus; private set => SetProperty(ref _friendStatus, value); }

    // giden / gelen arama
    private bool _outRinging;
    private string _outName = "";
    /// <summary>
    /// Nonzero only while an outgoing call is ringing; it is cleared when the call is accepted,
    /// declined, ended or cancelled.
    /// </summary>
    private long _outCallId;
    private bool _hasIncomingCall;
    private long _incCallId;
    private string _incName = "";
    private string _incVoiceKey = "";
    public bool OutgoingRinging { get => _outRinging; private set => SetProperty(ref _outRinging, value); }
    public string OutgoingCallName { get => _outName; private set => SetProperty(ref _outName, value); }
    public bool HasIncomingCall { get => _hasIncomingCall; private set => SetProperty(ref _hasIncomingCall, value); }
    public string IncomingCallName { get => _incName; private set => SetProperty(ref _incName, value); }

    public RelayCommand ShowFriendsCommand { get; }
    public RelayCommand ShowRoomCommand { get; }
    public AsyncRelayCommand AddFriendCommand { get; }
    public RelayCommand AcceptFriendCommand { get; }
    public RelayCommand DeclineFriendCommand { get; }
    public RelayCommand RemoveFriendCommand { get; }
    public RelayCommand CallFriendCommand { get; }
    public RelayCommand CancelCallCommand { get; }
    public RelayCommand AcceptCallCommand { get; }
    public RelayCommand DeclineCallCommand { get; }

    /// <summary>
    /// Accepted entries go to Friends before the incoming and outgoing checks, so each entry lands
    /// in one list at most.
    /// </summary>
    private async Task RefreshFriends()
    {
        try
        {
            var list = await _social.GetCommunityFriendsAsync();
            Friends.Clear(); IncomingRequests.Clear(); OutgoingRequests.Clear();
            foreach (var f in list)
            {
                var vm = new CommunityFriendVm(f);
                if (f.Accepted) Friends.Add(vm);
                else if (f.Incoming) IncomingRequests.Add(vm);
                else if (f.Outgoing) OutgoingRequests.Add(vm);
            }
            HasIncomingRequests = IncomingRequests.Count > 0;
            HasNoFriends = Friends.Count == 0;
            DetectNewFriendRequests();
        }
        catch { }
    }

    /// <summary>
    /// İlk yüklemede mevcut bekleyen istekler tek bir bildirimle duyurulur.
    /// Bundan sonra yalnızca yeni gelenler bildirilir (her polling'de aynı bekleyenler tekrar sayılmaz).
    /// </summary>
    private void DetectNewFriendRequests()
    {
        // On the first sync all pending request ids are stored and a single summary is raised: one
        // request names the sender, three requests give one notification with the count 3.
        if (!_friendSyncedOnce)
        {
            foreach (var r in IncomingRequests) _knownReqIds.Add(r.UserId);
            _friendSyncedOnce = true;
            if (IncomingRequests.Count == 1) Notify?.Invoke(Infrastructure.Loc.T("Arkadaşlık isteği"), string.Format(Infrastructure.Loc.T("{0} sana arkadaşlık isteği gönderdi."), IncomingRequests[0].Name));
            else if (IncomingRequests.Count > 1) Notify?.Invoke(Infrastructure.Loc.T("Arkadaşlık istekleri"), string.Format(Infrastructure.Loc.T("{0} bekleyen arkadaşlık isteğin var."), IncomingRequests.Count));
            return;
        }
        // HashSet.Add returns true only for ids not stored yet, so each new request is announced
        // once.
        foreach (var r in IncomingRequests)
            if (_knownReqIds.Add(r.UserId))
                Notify?.Invoke(Infrastructure.Loc.T("Arkadaşlık isteği"), string.Format(Infrastructure.Loc.T("{0} sana arkadaşlık isteği gönderdi."), r.Name));
        var current = new HashSet<string>();
        foreach (var r in IncomingRequests) current.Add(r.UserId);
        _knownReqIds.RemoveWhere(id => !current.Contains(id)); // kabul/red sonrası ayıklansın ki tekrar gelince yine bildirsin
    }

    /// <summary>
    /// Blank names are ignored; on success the field clears and the friend lists reload.
    /// </summary>
    private async Task AddFriend()
    {
        var name = (_addFriend ?? "").Trim(); if (string.IsNullOrEmpty(name)) return;
        FriendStatus = Infrastructure.Loc.T("Gönderiliyor…");
        try
        {
            var ok = await _social.SendCommunityFriendRequestAsync(name);
            FriendStatus = ok ? string.Format(Infrastructure.Loc.T("İstek gönderildi: {0}"), name) : Infrastructure.Loc.T("Oyuncu bulunamadı ya da gönderilemedi.");
            if (ok) { AddFriendName = ""; await RefreshFriends(); }
        }
        catch { FriendStatus = Infrastructure.Loc.T("Hata."); }
    }
    /// <summary>
    /// The list reloads after a response whatever the server returned; exceptions are swallowed.
    /// </summary>
    private async Task RespondFriend(string user, bool accept)
    {
        try { await _social.RespondCommunityFriendAsync(user, accept); await RefreshFriends(); } catch { }
    }
    private async Task RemoveFriend(string user)
    {
        try { await _social.RemoveCommunityFriendAsync(user); await RefreshFriends(); } catch { }
    }

    /// <summary>Görüşme anahtarıyla ses odasına bağlanır (kanal seçmeden).</summary>
    private async Task<bool> JoinVoiceKey(string voiceKey, string displayName)
    {
        if (string.IsNullOrEmpty(voiceKey)) return false;
        _activeVoiceChannelId = 0;
        foreach (var v in VoiceChannels) v.IsVoiceActive = false;
        OpenVoiceRoom(voiceKey, displayName);
        await Task.CompletedTask;
        return true;
    }

    /// <summary>
    /// Refused while in voice or ringing; the caller joins the call room right away and _outStart
    /// starts the 40-second ring timeout checked in SignalTick.
    /// </summary>
    private async Task StartCall(CommunityFriendVm f)
    {
        if (InVoice || OutgoingRinging) return;
        try
        {
            var (id, voiceKey) = await _social.CallFriendAsync(f.UserId);
            if (id <= 0 || string.IsNullOrEmpty(voiceKey)) { FriendStatus = Infrastructure.Loc.T("Arama başlatılamadı."); return; }
            _outCallId = id; OutgoingCallName = f.Name; OutgoingRinging = true;
            _outStart = DateTime.UtcNow;
            if (!await JoinVoiceKey(voiceKey, f.Name)) { await CancelOutgoing(Infrastructure.Loc.T("Sese bağlanılamadı.")); return; }
            BeginDmCall(f.Name); // screen → the call (Discord-style)
        }
        catch { FriendStatus = Infrastructure.Loc.T("Arama hatası."); }
    }

    /// <summary>Ada göre topluluk arkadaş listesinde bulunan oyuncuyu arar; arkadaş değilse uyarı gösterir.</summary>
    public void CallFriendByName(long friendCharId, string name)
    {
        var f = Friends.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (f is not null) { _ = StartCall(f); return; }
        FriendStatus = Infrastructure.Loc.T("Aramak için oyuncu topluluk arkadaşın olmalı.");
    }

    /// <summary>
    /// The id is cleared before the await so a concurrent signal tick does not process the same
    /// call again; the server is told only when an id existed.
    /// </summary>
    private async Task CancelOutgoing(string? reason)
    {
        var id = _outCallId; _outCallId = 0; OutgoingRinging = false;
        if (!string.IsNullOrEmpty(reason)) FriendStatus = reason;
        if (id > 0) { try { await _social.EndCallAsync(id); } catch { } }
        LeaveVoice();
    }

    /// <summary>
    /// The server returns the voice key for an accepted call; an empty key means no join. The
    /// finally block clears the pending call in every case.
    /// </summary>
    private async Task AcceptIncomingCall()
    {
        var id = _incCallId; HasIncomingCall = false;
        if (id <= 0) return;
        try
        {
            var vk = await _social.RespondCallAsync(id, true);
            if (!string.IsNullOrEmpty(vk)) { await JoinVoiceKey(vk, _incName); BeginDmCall(_incName); }
        }
        catch { }
        finally { _incCallId = 0; _incVoiceKey = ""; }
    }

    /// <summary>
    /// Clears the pending call locally before sending the decline, so the banner hides at once.
    /// </summary>
    private async Task DeclineIncomingCall()
    {
        var id = _incCallId; HasIncomingCall = false; _incCallId = 0; _incVoiceKey = "";
        if (id > 0) { try { await _social.RespondCallAsync(id, false); } catch { } }
    }

    // --- Sunucu ayarları modu ---
    private bool _settingsMode;

    // --- signal / presence polling ---
    private System.Windows.Threading.DispatcherTimer? _signal, _presence;
    /// <summary>
    /// Busy flags stop a new tick from starting while the previous tick's requests are still
    /// running.
    /// </summary>
    private bool _signalBusy, _presenceBusy;
    private DateTime _outStart;

    // --- Audio input/output device selection ---
    private readonly AudioDeviceService _audioDevices = new();
    public ObservableCollection<string> InputDeviceList { get; } = new();
    public ObservableCollection<string> OutputDeviceList { get; } = new();
    private string _selInput = "", _selOutput = "";
    /// <summary>
    /// Volumes are percentages; OutputVolume sends them scaled to 0–1, so 75 becomes "0.75" with
    /// the invariant culture.
    /// </summary>
    private double _inVol = 100, _outVol = 100;
    public string SelectedInputDevice { get => _selInput; set => SetProperty(ref _selInput, value); }
    public string SelectedOutputDevice { get => _selOutput; set => SetProperty(ref _selOutput, value); }
    public double InputVolume { get => _inVol; set => SetProperty(ref _inVol, value); }
    public double OutputVolume
    {
        get => _outVol;
        set
        {
            if (SetProperty(ref _outVol, value))
                SendToVoicePage?.Invoke("{\"t\":\"outvol\",\"v\":" + (value / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "}");
        }
    }

    public RelayCommand SelectChannelCommand { get; }
    public AsyncRelayCommand SendCommand { get; }
    public AsyncRelayCommand AddTextChannelCommand { get; }
    public AsyncRelayCommand AddVoiceChannelCommand { get; }
    public RelayCommand LeaveVoiceCommand { get; }
    public RelayCommand ToggleMuteCommand { get; }
    public RelayCommand ToggleDeafenCommand { get; private set; } = null!;
    public RelayCommand OpenAudioSettingsCommand { get; private set; } = null!;
    public RelayCommand ToggleShareCommand { get; private set; } = null!;
    public RelayCommand SelectInputDeviceCommand { get; private set; } = null!;
    public RelayCommand SelectOutputDeviceCommand { get; private set; } = null!;
    public RelayCommand RefreshDevicesCommand { get; private set; } = null!;
    /// <summary>
    /// Both actions are set by outside code; null leaves the related command without effect.
    /// </summary>
    public Action? StopAudioPreview;
    public Action? OpenAudioSettings;

    private bool _screenActive, _sharing;
    public bool IsScreenActive { get => _screenActive; private set => SetProperty(ref _screenActive, value); }
    public bool IsSharing { get => _sharing; private set => SetProperty(ref _sharing, value); }
    /// <summary>
    /// Lets outside code report the voice page's screen share state; LeaveVoice resets both flags.
    /// </summary>
    public void SetScreenState(bool active, bool sharing) { IsScreenActive = active; IsSharing = sharing; }
    public event Action<string>? SendToVoicePage;

    private void StartPresencePoll()
    {
        _presence = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _presence.Tick += (_, _) => _ = PollPresence();
        _presence.Start();
    }

    /// <summary>
    /// Skips while busy, without a token or without voice channels; channels missing from the
    /// returned map get an empty participant list.
    /// </summary>
    private async Task PollPresence()
    {
        if (_presenceBusy || string.IsNullOrEmpty(_token() ?? "") || VoiceChannels.Count == 0) return;
        _presenceBusy = true;
        try
        {
            var keys = new List<string>();
            foreach (var c in VoiceChannels) if (!string.IsNullOrEmpty(c.VoiceKey)) keys.Add(c.VoiceKey);
            // Returning inside try still runs finally, so the busy flag is cleared.
            if (keys.Count == 0) return;
            var map = await _social.GetVoicePresenceAsync(keys);
            foreach (var c in VoiceChannels)
            {
                map.TryGetValue(c.VoiceKey, out var names); names ??= new List<string>();
                c.Participants.Clear(); foreach (var n in names) c.Participants.Add(new VoiceParticipantVm(n));
                c.HasParticipants = c.Participants.Count > 0;
            }
        }
        catch { }
        finally { _presenceBusy = false; }
    }

    private void StartSignalPoll()
    {
        _signal = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _signal.Tick += (_, _) => _ = SignalTick();
        _signal.Start();
    }

    /// <summary>
    /// One tick checks incoming calls when idle, a pending server invite, the outgoing call status,
    /// then refreshes friends.
    /// </summary>
    private async Task SignalTick()
    {
        if (_signalBusy || string.IsNullOrEmpty(_token() ?? "")) return;
        _signalBusy = true;
        try
        {
            // Incoming calls are fetched only when not in voice, not already showing a call and
            // not ringing out.
            if (!InVoice && !HasIncomingCall && !OutgoingRinging)
            {
                var inc = await _social.GetIncomingCallAsync();
                if (inc is not null)
                {
                    // engellenen kişiden gelen arama sessizce reddedilir
                    if (_memberSocial.IsBlocked(_social.ActiveCharId, inc.CallerName))
                    {
                        // The decline is sent without setting any call state or notification.
                        try { await _social.RespondCallAsync(inc.Id, false); } catch { }
                    }
                    else
                    {
                        // Id and key are kept so AcceptIncomingCall and DeclineIncomingCall can
                        // answer this call.
                        _incCallId = inc.Id; _incVoiceKey = inc.VoiceKey;
                        IncomingCallName = inc.CallerName; HasIncomingCall = true;
                        Notify?.Invoke(Infrastructure.Loc.T("Gelen arama"), string.Format(Infrastructure.Loc.T("{0} seni arıyor…"), inc.CallerName));
                    }
                }
            }
            // A new invite is fetched only after the current one is answered, since only one
            // invite is shown at a time.
            if (!HasIncomingInvite)
            {
                var inv = await _social.GetIncomingInviteAsync();
                if (inv is not null)
                {
                    _incInviteId = inv.Id;
                    IncomingInviteText = string.Format(Infrastructure.Loc.T("{0} seni \"{1}\" sunucusuna davet etti."), inv.FromName, inv.RoomName);
                    HasIncomingInvite = true;
                    Notify?.Invoke(Infrastructure.Loc.T("Sunucu daveti"), IncomingInviteText);
                }
            }
            if (_outCallId > 0)
            {
                // Ringing longer than 40 seconds, for example 41 seconds after StartCall, cancels
                // the call with a no-answer message instead of checking status.
                if (OutgoingRinging && (DateTime.UtcNow - _outStart).TotalSeconds > 40)
                    await CancelOutgoing(string.Format(Infrastructure.Loc.T("{0} cevap vermedi."), _outName));
                else
                {
                    var st = await _social.GetCallStatusAsync(_outCallId);
                    // On accept the caller stays in the room and the id is cleared, so
                    // LeaveVoiceCommand then leaves locally only.
                    if (st == "accepted") { OutgoingRinging = false; _outCallId = 0; FriendStatus = string.Format(Infrastructure.Loc.T("{0} bağlandı."), _outName); }
                    else if (st == "declined") await CancelOutgoing(string.Format(Infrastructure.Loc.T("{0} reddetti."), _outName));
                    else if (st == "ended") await CancelOutgoing(null);
                }
            }
            await RefreshFriends(); // bekleyen istek rozeti arka planda da güncellensin
        }
        catch { }
        finally { _signalBusy = false; }
    }

    /// <summary>
    /// Dispatcher.Invoke runs the action synchronously on the UI thread; when Application.Current
    /// is null nothing runs.
    /// </summary>
    private static void Ui(Action a) => System.Windows.Application.Current?.Dispatcher.Invoke(a);
    /// <summary>
    /// Delegates to the member store for the active character; PollMessages uses it to set
    /// IsIgnored.
    /// </summary>
    private bool HideAuthor(string name) => _memberSocial.HideAuthor(_social.ActiveCharId, name);

    /// <summary>
    /// Eight colors for new roles from AddRole, picked by role count modulo the palette length.
    /// </summary>
    private static readonly string[] RolePalette =
        { "#E8A13A", "#5865F2", "#27C840", "#EB459E", "#00B5AD", "#FAA61A", "#ED4245", "#9B59B6" };
}
