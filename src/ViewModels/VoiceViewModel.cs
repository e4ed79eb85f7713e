/*
 * Drives a voice chat room screen on top of VoiceService. Creating a room makes a random code, and
 * joining uses the typed one; both go through Join, which needs a login token and sets the room
 * state only after ConnectAsync succeeds. Service events are run on the UI dispatcher, where they
 * rebuild Members or set speaking flags on VoiceMemberVm items. Leave and an unexpected disconnect
 * reset the same state, but only the disconnect leaves a status message.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows.Threading;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.ViewModels;

/// <summary>Odadaki bir kişinin görünüm modeli (konuşuyor mu?).</summary>
public sealed class VoiceMemberVm : ObservableObject
{
    private bool _speaking;

    public uint ConnId { get; }
    public string Name { get; }
    public bool IsMe { get; }
    /// <summary>
    /// Takes the first character in upper case, so a null or empty name shows "?".
    /// </summary>
    public string Initial => string.IsNullOrEmpty(Name) ? "?" : Name[..1].ToUpperInvariant();

    public bool IsSpeaking
    {
        get => _speaking;
        set => SetProperty(ref _speaking, value);
    }

    public VoiceMemberVm(uint id, string name, bool me) { ConnId = id; Name = name; IsMe = me; }
}

/// <summary>Sesli sohbet odası durumu ve komutları.</summary>
public sealed class VoiceViewModel : ObservableObject
{
    private readonly VoiceService _voice;
    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Both delegates are called at each use, so a join and each member refresh read the current
    /// token and name.
    /// </summary>
    private readonly Func<string> _token;
    private readonly Func<string> _name;

    private bool _connected;
    private bool _muted;
    private bool _localSpeaking;
    private string _roomCode = "";
    private string _joinCode = "";
    private string _status = "";

    public ObservableCollection<VoiceMemberVm> Members { get; } = new();

    public VoiceViewModel(VoiceService voice, string host, int port, Func<string> token, Func<string> name)
    {
        _voice = voice;
        _host = host;
        _port = port;
        _token = token;
        _name = name;

        _voice.MembersChanged += OnMembers;
        _voice.SpeakingChanged += OnSpeaking;
        _voice.LocalSpeakingChanged += OnLocalSpeaking;
        _voice.Disconnected += OnDisconnected;

        // The predicate enables creating and joining only while disconnected.
        CreateRoomCommand = new AsyncRelayCommand(CreateRoom, () => IsDisconnected);
        JoinRoomCommand = new AsyncRelayCommand(JoinRoom, () => IsDisconnected);
        LeaveCommand = new RelayCommand(Leave);
        ToggleMuteCommand = new RelayCommand(ToggleMute);
    }

    public bool IsConnected
    {
        get => _connected;
        // IsDisconnected is computed from _connected, so it must be announced whenever the value
        // actually changes.
        private set { if (SetProperty(ref _connected, value)) OnPropertyChanged(nameof(IsDisconnected)); }
    }
    public bool IsDisconnected => !_connected;

    public string RoomCode { get => _roomCode; private set => SetProperty(ref _roomCode, value); }
    /// <summary>
    /// Null becomes empty and text is upper-cased, for example "ab3k" becomes "AB3K", which matches
    /// the upper-case alphabet of generated codes.
    /// </summary>
    public string JoinCode { get => _joinCode; set { if (SetProperty(ref _joinCode, (value ?? "").ToUpperInvariant())) OnPropertyChanged(nameof(IsJoinCodeEmpty)); } }
    public bool IsJoinCodeEmpty => string.IsNullOrEmpty(_joinCode);
    public bool IsMuted { get => _muted; private set => SetProperty(ref _muted, value); }
    public bool LocalSpeaking { get => _localSpeaking; private set => SetProperty(ref _localSpeaking, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    public AsyncRelayCommand CreateRoomCommand { get; }
    public AsyncRelayCommand JoinRoomCommand { get; }
    public RelayCommand LeaveCommand { get; }
    public RelayCommand ToggleMuteCommand { get; }

    private Task CreateRoom() => Join(RandomCode());
    private Task JoinRoom()
    {
        // A blank or whitespace-only code does nothing and leaves Status unchanged; otherwise
        // surrounding spaces are trimmed.
        if (!string.IsNullOrWhiteSpace(JoinCode)) return Join(JoinCode.Trim());
        return Task.CompletedTask;
    }

    private async Task Join(string code)
    {
        var tok = _token();
        // Without a token, Join stops before any connection attempt and shows a status message.
        if (string.IsNullOrEmpty(tok))
        {
            Status = Loc.T("Sesli sohbet için giriş gerekli.");
            return;
        }
        Status = Loc.T("Bağlanılıyor…");
        if (await _voice.ConnectAsync(_host, _port, tok, code, _name()))
        {
            RoomCode = code;
            // The mute flag is copied from the service rather than assumed to be off, and
            // IsConnected is set last, after the room state.
            IsMuted = _voice.Muted;
            Status = "";
            IsConnected = true;
        }
        else
        {
            Status = Loc.T("Bağlanılamadı. Sunucuya ya da ses portuna erişilemiyor.");
        }
    }

    private void Leave()
    {
        _voice.Disconnect();
        // Clears the same state as OnDisconnected, but leaves Status empty.
        IsConnected = false;
        Members.Clear();
        RoomCode = "";
        Status = "";
        LocalSpeaking = false;
    }

    private void ToggleMute()
    {
        // The service flag is the source; the view property is re-read from it after flipping.
        _voice.Muted = !_voice.Muted;
        IsMuted = _voice.Muted;
    }

    private void OnMembers(IReadOnlyList<VoiceMember> list) => Ui(() =>
    {
        // The list is rebuilt in full on each update; a member counts as me when its name equals
        // the current name, so each member with that name is flagged.
        var me = _name();
        Members.Clear();
        foreach (var m in list)
            Members.Add(new VoiceMemberVm(m.ConnId, m.Name, m.Name == me));
    });

    private void OnSpeaking(uint connId, bool on) => Ui(() =>
    {
        // Every member with a matching id is updated; an unknown id changes nothing.
        foreach (var m in Members)
            if (m.ConnId == connId) m.IsSpeaking = on;
    });

    private void OnLocalSpeaking(bool on) => Ui(() =>
    {
        LocalSpeaking = on;
        // Local speech is copied onto all members flagged IsMe as well as LocalSpeaking.
        foreach (var m in Members)
            if (m.IsMe) m.IsSpeaking = on;
    });

    private void OnDisconnected() => Ui(() =>
    {
        IsConnected = false;
        Members.Clear();
        RoomCode = "";
        LocalSpeaking = false;
        Status = Loc.T("Bağlantı koptu.");
    });

    /// <summary>
    /// Invoke runs the action on the UI thread and blocks the caller until it ends; with no current
    /// Application, the action is skipped.
    /// </summary>
    private static void Ui(Action a) =>
        System.Windows.Application.Current?.Dispatcher.Invoke(a);

    private static string RandomCode()
    {
        // Karışmayacak harfler: 0/O, 1/I yok.
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // The alphabet has 32 symbols, so six uniformly drawn positions give 32^6 = 1,073,741,824
        // possible codes.
        var buf = new char[6];
        for (var i = 0; i < 6; i++) buf[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
        return new string(buf);
    }
}
