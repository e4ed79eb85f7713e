using System.IO;

namespace Torsario.Launcher.Services;

/// <summary>Sunucudan gelen atlas yolu ve UV'ler için sınır denetimi.</summary>
public static class IconPathGuard
{
    /// <summary>Dört UV de sonlu ve [0,1] içinde.</summary>
    public static bool UvValid(float u0, float v0, float u1, float v1) =>
        InUnit(u0) && InUnit(v0) && InUnit(u1) && InUnit(v1);

    /// <summary>
    /// IsFinite rejects infinities. NaN would already fail the range comparisons.
    /// </summary>
    private static bool InUnit(float f) => float.IsFinite(f) && f >= 0f && f <= 1f;

    /// <summary>Göreli yolu oyun klasörüne bağlar; sonuç klasörün dışına çıkarsa false.</summary>
    public static bool TryResolve(string gameDir, string relativePath, out string fullPath)
    {
        // fullPath is "" on every false return.
        fullPath = "";
        if (string.IsNullOrWhiteSpace(gameDir) || string.IsNullOrWhiteSpace(relativePath)) return false;
        try
        {
            // Both separator kinds are normalised first. Any exception while resolving is reported
            // as false.
            var rel = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            fullPath = UpdateService.ResolveInside(gameDir, rel);
            return true;
        }
        catch { return false; }
    }
}
