/*
 * Data carriers for friends, chat, community servers with their channels, members and roles,
 * invites and incoming calls. Most properties are init-only. CommunityDto is the exception: its
 * scalar properties are settable, and its Channels list is getter-only and filled by callers.
 * CommunityMessageDto keeps IsIgnored settable so it can change after creation. String properties
 * start as empty strings.
 */
namespace Torsario.Launcher.Services;

public sealed class CharBrief
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public int Level { get; init; }
    public bool IsOnline { get; init; }
}

public sealed class FriendInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public int Level { get; init; }
    public bool IsOnline { get; init; }
    public bool Launcher { get; init; }
    public int Unread { get; init; }
    /// <summary>
    /// Last is kept as a raw string, as are the At times on the chat and community messages; none
    /// are parsed here.
    /// </summary>
    public string Last { get; init; } = "";
}

public sealed class PatchItemDto
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
}

public sealed class ChatMessageDto
{
    public long Id { get; init; }
    public bool Mine { get; init; }
    public string Name { get; init; } = "";
    public string Body { get; init; } = "";
    public string At { get; init; } = "";
}

public sealed class CommunityRoleDto
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Color { get; init; } = "";
    public long Perms { get; init; }
}

public sealed class ServerBriefDto
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "";
    public bool IsOwner { get; init; }
    public string Icon { get; init; } = "";
}

public sealed class CommunityFriendDto
{
    /// <summary>
    /// This type identifies a person by a string UserId, while CharBrief and FriendInfo use an int
    /// Id.
    /// </summary>
    public string UserId { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Incoming, Outgoing and Accepted are independent flags, and nothing here stops more than one
    /// of them from being true.
    /// </summary>
    public bool Incoming { get; init; }
    public bool Outgoing { get; init; }
    public bool Accepted { get; init; }
}


public sealed class CommunityChannelDto
{
    public long Id { get; init; }
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public string VoiceKey { get; init; } = "";
    public long LastMsgId { get; init; }
    /// <summary>
    /// IsVoice is recomputed on every read with an exact, case-sensitive match. A Kind of "voice"
    /// gives true, while "Voice" gives false.
    /// </summary>
    public bool IsVoice => Kind == "voice";
}

public sealed class CommunityDto
{
    public bool HasRoom { get; set; }
    public long RoomId { get; set; }
    public string RoomName { get; set; } = "";
    public string RoomIcon { get; set; } = "";
    public string RoomBanner { get; set; } = "";
    public string RoomDesc { get; set; } = "";
    public bool CanManage { get; set; }
    public bool CanChannels { get; set; }
    /// <summary>
    /// Channels has no setter and starts empty with each instance, so it is filled with Add.
    /// </summary>
    public System.Collections.Generic.List<CommunityChannelDto> Channels { get; } = new();
}

public sealed class CommunityMessageDto
{
    public long Id { get; init; }
    public string Author { get; init; } = "";
    public string Body { get; init; } = "";
    public string At { get; init; } = "";
    public bool Mine { get; init; }
    /// <summary>
    /// IsIgnored has a setter, unlike the other members, so it can be toggled on a message that
    /// already exists.
    /// </summary>
    public bool IsIgnored { get; set; }
}

public sealed class IncomingCallDto
{
    public long Id { get; init; }
    public string Caller { get; init; } = "";
    public string CallerName { get; init; } = "";
    public string VoiceKey { get; init; } = "";
}

public sealed class CommunityMemberDto
{
    public int CharId { get; init; }
    public string UserId { get; init; } = "";
    public string Name { get; init; } = "";
    public int Role { get; init; }
    public string RoleLabel { get; init; } = "";
    public bool IsLeader { get; init; }
    public bool Online { get; init; }
    /// <summary>
    /// CRoleId, CRoleName and CRoleColor are separate fields from the int Role and RoleLabel above,
    /// and nothing here keeps the two sets in step.
    /// </summary>
    public long CRoleId { get; init; }
    public string CRoleName { get; init; } = "";
    public string CRoleColor { get; init; } = "";
    public string Nick { get; init; } = "";
}

public sealed class ServerInviteDto
{
    public long Id { get; init; }
    public long RoomId { get; init; }
    public string RoomName { get; init; } = "";
    public string FromName { get; init; } = "";
}
