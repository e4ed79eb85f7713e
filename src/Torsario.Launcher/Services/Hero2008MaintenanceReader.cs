using System.Text.Json;

namespace Torsario.Launcher.Services;

/// <summary>Hero 2008 bakım durumu okuyucusu (hero2008 realm'in /maintenance ucu).</summary>
public sealed class Hero2008MaintenanceReader
{
    /// <summary>JSON nesnesinden metin alanı; yoksa null.</summary>
    public static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>JSON nesnesinden mantıksal alan; yoksa false.</summary>
    public static bool Bool(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
