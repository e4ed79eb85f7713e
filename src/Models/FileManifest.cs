/*
 * JSON shape of an update manifest: a version, an optional whole archive and an optional base
 * download, each with a size and SHA-256, plus lists of patch and per-file entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Torsario.Launcher.Models;

public sealed class FileManifest
{
    /// <summary>
    /// The attribute fixes the JSON key; the value stays "1.0.0" when the key is absent.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0.0";

    [JsonPropertyName("archiveUrl")]
    public string? ArchiveUrl { get; set; }

    [JsonPropertyName("archiveSize")]
    public long ArchiveSize { get; set; }

    [JsonPropertyName("archiveSha256")]
    public string? ArchiveSha256 { get; set; }

    [JsonPropertyName("baseUrl")]
    public string? BaseUrl { get; set; }

    [JsonPropertyName("baseSize")]
    public long BaseSize { get; set; }

    [JsonPropertyName("baseSha256")]
    public string? BaseSha256 { get; set; }

    [JsonPropertyName("patches")]
    public List<PatchEntry> Patches { get; set; } = new();

    [JsonPropertyName("files")]
    public List<ManifestEntry> Files { get; set; } = new();
}
