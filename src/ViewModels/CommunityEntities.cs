/*
 * View-model classes that wrap community DTOs for the launcher UI: servers, channels, voice
 * participants, roles, members and invitable friends. Each constructor copies its DTO once, and
 * read-only computed properties derive display values such as initials, display names and presence
 * from those copies. Only a few fields can change later. Where a computed flag depends on such a
 * field, that field's setter also announces the flag, because the flag raises no notification of
 * its own. Colour strings become brushes through BrushHelper, which falls back to gray on any
 * unusable value.
 */
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace Torsario.Launcher.ViewModels;

/// <summary>Канал в сообществе: текстовый или голосовой.</summary>
public sealed class ChannelVm : ObservableObject
{
    public long Id { get; }
    public string Name { get; }
    public bool IsVoice { get; }
    public string VoiceKey { get; }

    /// <summary>Id последнего сообщения — для бейджа непрочитанного.</summary>
    public long LastMsgId { get; set; }

    private bool _muted;
    /// <summary>
    /// ShowBadge and NotMuted are computed from _muted, so the setter re-announces both, but only
    /// when SetProperty reports an actual change; without this the badge would keep its old state
    /// after muting.
    /// </summary>
    public bool IsMuted
    {
        get => _muted;
        set
        {
            if (SetProperty(ref _muted, value))
            {
                OnPropertyChanged(nameof(ShowBadge));
                OnPropertyChanged(nameof(NotMuted));
            }
        }
    }
    /// <summary>Инверсия IsMuted — чтобы один бинд в XAML вместо конвертера.</summary>
    public bool NotMuted => !_muted;

    private bool _unread;
    /// <summary>
    /// Also feeds ShowBadge, so a change here must re-announce it.
    /// </summary>
    public bool HasUnread
    {
        get => _unread;
        set
        {
            if (SetProperty(ref _unread, value))
                OnPropertyChanged(nameof(ShowBadge));
        }
    }
    /// <summary>
    /// Worked example: unread = true and muted = true gives false; clearing IsMuted then raises
    /// ShowBadge and the badge appears.
    /// </summary>
    public bool ShowBadge => _unread && !_muted;

    private bool _selected;
    public bool IsSelected { get => _selected; set => SetProperty(ref _selected, value); }

    private bool _voiceActive;
    public bool IsVoiceActive { get => _voiceActive; set => SetProperty(ref _voiceActive, value); }

    /// <summary>В голосовом канале — кто сейчас сидит.</summary>
    public ObservableCollection<VoiceParticipantVm> Participants { get; } = [];

    private bool _editing;
    public bool IsEditing { get => _editing; set => SetProperty(ref _editing, value); }

    private string _editName = "";
    public string EditName { get => _editName; set => SetProperty(ref _editName, value); }

    /// <summary>
    /// Stored separately from Participants, so adding to or removing from the collection does not
    /// update this flag; it changes only through its setter.
    /// </summary>
    private bool _hasParticipants;
    /// <summary>Флаг для XAML: в канале есть участники.</summary>
    public bool HasParticipants
    {
        get => _hasParticipants;
        set => SetProperty(ref _hasParticipants, value);
    }

    public ChannelVm(CommunityChannelDto d)
    {
        Id = d.Id;
        Name = d.Name;
        IsVoice = d.IsVoice;
        VoiceKey = d.VoiceKey;
        LastMsgId = d.LastMsgId;
    }
}

/// <summary>Кто в голосовом канале — имя + буква на кружке.</summary>
public sealed class VoiceParticipantVm
{
    public string Name { get; }
    /// <summary>
    /// Takes the first UTF-16 character and upper-cases it culture-invariantly, so "anna" gives
    /// "A"; a null or empty name gives "?".
    /// </summary>
    public string Initial => !string.IsNullOrEmpty(Name) ? Name[..1].ToUpperInvariant() : "?";
    public VoiceParticipantVm(string name) => Name = name;
}

internal static class BrushHelper
{
    /// <summary>
    /// Always returns a brush: a blank input, a null conversion result or a parse exception all
    /// give Brushes.Gray, so a malformed colour from the server cannot break a view.
    /// </summary>
    public static Brush FromHex(string? hex)
    {
        try { return string.IsNullOrWhiteSpace(hex) ? Brushes.Gray : (Brush)(new BrushConverter().ConvertFromString(hex) ?? Brushes.Gray); }
        catch { return Brushes.Gray; }
    }
}

/// <summary>Роль сообщества — цветная подпись в списке участников.</summary>
public sealed class CommunityRoleVm : ObservableObject
{
    public long Id { get; }
    public string Name { get; }
    public string ColorHex { get; }
    public long Perms { get; }
    public Brush Brush { get; }

    private int _memberCount;
    public int MemberCount { get => _memberCount; set => SetProperty(ref _memberCount, value); }

    public CommunityRoleVm(long id, string name, string? color, long perms = 0)
    {
        Id = id;
        Name = name;
        Perms = perms;
        // Substitutes a fixed default hex for a blank colour before building the brush, so
        // ColorHex and Brush always describe the same colour.
        ColorHex = string.IsNullOrWhiteSpace(color) ? "#99AAB5" : color;
        Brush = BrushHelper.FromHex(ColorHex);
    }
    public CommunityRoleVm(CommunityRoleDto d) : this(d.Id, d.Name, d.Color, d.Perms) { }
}

/// <summary>Участник сообщества (игровой персонаж + профиль с портала).</summary>
public sealed class CommunityMemberVm
{
    public int CharId { get; }
    public string UserId { get; }
    public string Name { get; }
    public string RoleLabel { get; }
    public bool IsLeader { get; }
    public bool Online { get; }

    // кастом-роль
    public string CRoleName { get; }
    public bool HasRole { get; }
    public Brush CRoleBrush { get; }
    public long CRoleId { get; }

    /// <summary>Буква кружка — запасной аватар.</summary>
    public string Initial => !string.IsNullOrEmpty(Name) ? Name[..1].ToUpperInvariant() : "?";

    /// <summary>"Это я" — скрыть меню модерации на своей строке.</summary>
    public bool IsMe { get; set; }
    /// <summary>
    /// This class raises no change notifications, so IsMe and IsNotMe are read only as they stand
    /// when a binding first reads them.
    /// </summary>
    public bool IsNotMe => !IsMe;

    // ник сообщества и профиль участника с портала
    public string Nick { get; }
    public bool HasNick => !string.IsNullOrEmpty(Nick);
    public string DisplayName => HasNick ? Nick : Name;
    public ImageSource? AvatarImage { get; }
    public bool HasAvatar => AvatarImage != null;
    public string? StatusText { get; }
    public bool HasStatus => !string.IsNullOrEmpty(StatusText);
    public Brush PresenceBrush { get; }

    public CommunityMemberVm(CommunityMemberDto d, ProfileDto? p = null)
    {
        CharId = d.CharId;
        UserId = d.UserId;
        Name = d.Name;
        RoleLabel = d.RoleLabel;
        IsLeader = d.IsLeader;
        CRoleName = d.CRoleName;
        CRoleId = d.CRoleId;
        // A null nick is stored as "", so HasNick is false and DisplayName falls back to Name.
        Nick = d.Nick ?? "";
        HasRole = !string.IsNullOrEmpty(d.CRoleName);
        CRoleBrush = BrushHelper.FromHex(d.CRoleColor);

        // A missing profile or a blank presence counts as "online", so only an explicit presence
        // value can change the displayed state.
        var presence = string.IsNullOrWhiteSpace(p?.Presence) ? "online" : p!.Presence!;
        // Worked example: d.Online = true with presence "invisible" gives Online = false, an empty
        // StatusText and the fixed gray presence brush.
        Online = d.Online && presence != "invisible";
        AvatarImage = FriendsViewModel.ImageFromB64(p?.Avatar);
        // Parsed as Online ? (p?.StatusText ?? "") : "", so offline members never show a status
        // and HasStatus stays false for them.
        StatusText = Online ? p?.StatusText ?? "" : "";
        PresenceBrush = Online ? FriendsViewModel.PresenceBrush(presence) : BrushHelper.FromHex("#80848E");
    }
}

/// <summary>Друг с сайта — можно пригласить в сообщество.</summary>
public sealed class CommunityFriendVm : ObservableObject
{
    public string UserId { get; }
    public string Name { get; }
    public bool Incoming { get; }
    public bool Outgoing { get; }
    public string Initial => !string.IsNullOrEmpty(Name) ? Name[..1].ToUpperInvariant() : "?";

    public CommunityFriendVm(CommunityFriendDto d)
    {
        UserId = d.UserId;
        Name = d.Name;
        Incoming = d.Incoming;
        Outgoing = d.Outgoing;
    }
}

/// <summary>
/// Сервер в левой панели приложения: сообщество или гильдия. Кружок — иконка
/// или первая буква названия.
/// </summary>
public sealed class ServerVm : ObservableObject
{
    public long Id { get; }
    public string Name { get; }
    public string Kind { get; }
    public bool IsOwner { get; }
    /// <summary>
    /// Case-sensitive comparison with "guild"; any other Kind gives false.
    /// </summary>
    public bool IsGuild => Kind == "guild";
    public string Initial => !string.IsNullOrEmpty(Name) ? Name[..1].ToUpperInvariant() : "?";

    private bool _selected;
    public bool IsSelected { get => _selected; set => SetProperty(ref _selected, value); }

    public ImageSource? IconImage { get; }
    public bool HasIcon => IconImage != null;

    public ServerVm(ServerBriefDto d)
    {
        Id = d.Id;
        Name = d.Name;
        Kind = d.Kind;
        IsOwner = d.IsOwner;
        IconImage = FriendsViewModel.ImageFromB64(d.Icon);
    }
}
