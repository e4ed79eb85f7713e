using System.Text.Json.Serialization;

namespace Torsario.Launcher.Models;

/// <summary>
/// Version and Sha256 may be absent in the JSON; Size is 0 when missing.
/// </summary>
public sealed class PatchEntry
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }
}

/// <summary>
/// Path and Url are empty strings, not null, when the JSON omits them.
/// </summary>
public sealed class ManifestEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }
}
