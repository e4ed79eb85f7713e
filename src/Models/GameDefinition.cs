/*
 * Configuration record for one game: install location, launch command, splash text and panel mode,
 * plus a few values derived from them.
 */
using System;
using Torsario.Launcher.Infrastructure;

namespace Torsario.Launcher.Models;

public sealed class GameDefinition
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Accent { get; init; } = "#FF4655";
    public string Tagline { get; init; } = "";
    public string Mode { get; init; } = "full";

    public string? ManifestUrl { get; init; }
    public string? ExecutablePath { get; init; }
    public string? LaunchArguments { get; init; }

    public string? InstallPath { get; init; }
    public string? InstallFolderName { get; init; }
    public string? ExeRelative { get; init; }

    public string? SplashLogo { get; init; }
    public string? SplashLine1 { get; init; }
    public string? SplashLine2 { get; init; }
    public bool SplashInline { get; init; }

    public string? WebInfoUrl { get; init; }
    public string? Family { get; init; }
    public string? InstallKey { get; init; }
    public bool StaffOnly { get; init; }

    /// <summary>
    /// A blank or missing Family falls back to Code, so a game with no family forms its own;
    /// StoreKey does the same with InstallKey.
    /// </summary>
    public string FamilyCode => string.IsNullOrWhiteSpace(Family) ? Code : Family!;
    public string StoreKey => string.IsNullOrWhiteSpace(InstallKey) ? Code : InstallKey!;
    /// <summary>
    /// Compared case-insensitively, so a family of "Hero2008" also counts.
    /// </summary>
    public bool IsHero2008 => string.Equals(FamilyCode, "hero2008", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mode is trimmed and lower-cased; "web" and "blank" pick those modes, and anything else,
    /// including null or "full", gives Full.
    /// </summary>
    public GamePanelMode PanelMode => Mode?.Trim().ToLowerInvariant() switch
    {
        "web" => GamePanelMode.Web,
        "blank" => GamePanelMode.Blank,
        _ => GamePanelMode.Full,
    };
}
