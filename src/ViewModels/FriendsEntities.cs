/*
 * Holds plain view-side records for the friends and roster screens: friend rows, owned characters,
 * search hits and chat messages. Only FriendItem and CharacterItem raise change notifications, and
 * FriendItem's setters also raise the derived properties that read them, so bindings on those stay
 * current.
 */
using System;
using System.Text.Json;
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.ViewModels;

public sealed class FriendItem : ObservableObject
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Initial => string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant();

    private bool _isOnline;
    /// <summary>
    /// Both presence flags raise StatusText and AnyOnline, because each of those reads IsOnline and
    /// Launcher.
    /// </summary>
    public bool IsOnline { get => _isOnline; set { if (SetProperty(ref _isOnline, value)) { OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(AnyOnline)); } } }

    private bool _launcher;
    public bool Launcher { get => _launcher; set { if (SetProperty(ref _launcher, value)) { OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(AnyOnline)); } } }

    private int _unread;
    /// <summary>
    /// Setting Unread also raises HasUnread and UnreadText, which are computed from it.
    /// </summary>
    public int Unread { get => _unread; set { if (SetProperty(ref _unread, value)) { OnPropertyChanged(nameof(HasUnread)); OnPropertyChanged(nameof(UnreadText)); } } }
    public bool HasUnread => Unread > 0;
    /// <summary>
    /// Counts above 99 are capped in the text: 150 shows as "99+" and 42 shows as "42".
    /// </summary>
    public string UnreadText => Unread > 99 ? "99+" : Unread.ToString();

    public bool AnyOnline => IsOnline || Launcher;
    /// <summary>
    /// In-game presence wins over client presence, so when IsOnline and Launcher are both true the
    /// in-game text is shown.
    /// </summary>
    public string StatusText => IsOnline ? Infrastructure.Loc.T("Oyunda") : (Launcher ? Infrastructure.Loc.T("İstemcide") : Infrastructure.Loc.T("Çevrimdışı"));

    private string _last = "";
    public string Last { get => _last; set => SetProperty(ref _last, value); }

    // false → pending/sent request, not an accepted friend yet
    private bool _isFriend;
    public bool IsFriend { get => _isFriend; set { if (SetProperty(ref _isFriend, value)) OnPropertyChanged(nameof(IsNotFriend)); } }
    public bool IsNotFriend => !IsFriend;

    private bool _isPinned;
    public bool IsPinned { get => _isPinned; set { if (SetProperty(ref _isPinned, value)) OnPropertyChanged(nameof(IsNotPinned)); } }
    /// <summary>
    /// This reads the field directly, and the IsPinned setter raises it on change.
    /// </summary>
    public bool IsNotPinned => !_isPinned;
}

public sealed class CharacterItem : ObservableObject
{
    private bool _isSelected;
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public int Level { get; init; }
    public bool IsOnline { get; init; }
    public string Initial => string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant();

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}

/// <summary>One entry in roster search results.</summary>
public sealed class SearchItem
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public int Level { get; init; }
    public bool IsOnline { get; init; }
    public string Initial => string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant();
    /// <summary>
    /// Level 37 and online gives "Lv 37  ·  " followed by the localized in-game text, while offline
    /// gives just "Lv 37".
    /// </summary>
    public string Sub => "Lv " + Level + (IsOnline ? "  ·  " + Infrastructure.Loc.T("Oyunda") : "");
}

public sealed class MessageItem
{
    public long Id { get; init; }
    public bool Mine { get; init; }
    /// <summary>
    /// This is the inverse of Mine, exposed as its own property for binding.
    /// </summary>
    public bool NotMine => !Mine;
    public string Body { get; init; } = "";
    public string At { get; init; } = "";
}
