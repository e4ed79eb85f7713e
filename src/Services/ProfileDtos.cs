/*
 * Plain data holders for a player profile, the items a character has equipped and that character's
 * stats. EquipmentData groups an optional CharInfo with an item list. Most properties are
 * init-only, so values are fixed once the object is built. String properties start as empty
 * strings, except Presence, which starts as "online".
 */
using System.Collections.Generic;

namespace Torsario.Launcher.Services;

public sealed class ProfileDto
{
    public int CharId { get; init; }
    public string Avatar { get; init; } = "";
    public string StatusText { get; init; } = "";
    /// <summary>
    /// Presence reads "online" unless an initializer sets another value.
    /// </summary>
    public string Presence { get; init; } = "online";
}

public sealed class EquipItem
{
    public int Slot { get; init; }
    public long ItemId { get; init; }
    public int Plus { get; init; }
    public int Quantity { get; init; }
    public string Name { get; init; } = "";
    public string Uif { get; init; } = "";
    public string Upgrades { get; init; } = "";
    public string UpgradeCode { get; init; } = "";
    public int Type { get; init; }
    /// <summary>
    /// Icon may be null, so readers must check it before using the Dxt name or coordinates.
    /// </summary>
    public EquipIconRef? Icon { get; init; }
}

public sealed record EquipIconRef(string Dxt, float U0, float V0, float U1, float V1);

public sealed class CharInfo
{
    public string Name { get; init; } = "";
    public int Level { get; init; }
    public int Class { get; init; }
    public int Reborns { get; init; }
    public long Honor { get; init; }
    public long Gold { get; init; }
}

public sealed class EquipmentData
{
    public CharInfo? Char { get; set; }
    /// <summary>
    /// Items has no setter and is created with each instance, so callers fill it with Add rather
    /// than replacing it.
    /// </summary>
    public List<EquipItem> Items { get; } = new();
}
