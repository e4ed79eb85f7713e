namespace Torsario.Launcher.Services;

/// <summary>Sesli sohbetteki bir üye: bağlantı kimliği ve adı.</summary>
public sealed class VoiceMember
{
    public uint ConnId { get; init; }
    /// <summary>
    /// Starts empty rather than null when not set at creation.
    /// </summary>
    public string Name { get; init; } = "";
}
