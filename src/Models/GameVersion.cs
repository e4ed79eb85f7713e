/*
 * Data passed between version checks and updates: the latest version with optional notes, an
 * update status with sizes and a message, and a progress snapshot with a percent and byte counts.
 */
namespace Torsario.Launcher.Models;

public sealed class GameVersionInfo
{
    public string LatestVersion { get; init; } = "1.0.0";
    public string? PatchNotes { get; init; }
}

public sealed class UpdateStatus
{
    public GameRuntimeState State { get; init; }
    public string LocalVersion { get; init; }
    public string LatestVersion { get; init; } = "1.0.0";
    public long DownloadSize { get; init; }
    public string Message { get; init; }
}

public sealed class UpdateProgress
{
    public double Percent { get; init; }
    public string Status { get; init; } = "";
    public long BytesReceived { get; init; }
    public long TotalBytes { get; init; }
}
