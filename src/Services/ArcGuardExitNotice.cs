using System.Collections.Concurrent;

namespace Torsario.Launcher.Services;

/// <summary>Oyunun neden kapandığı (ArcGuard bildirimi); None = bildirim yok.</summary>
public enum ArcGuardExitReason
{
    None,
    /// <summary>İzin verilmeyen bir program algılandı.</summary>
    Detected,
    /// <summary>Hesapla başka bir bilgisayardan oyun başlatıldı.</summary>
    OtherMachine,
    /// <summary>Sunucu oyunu başka bir sebeple kapattı.</summary>
    Kicked,
}

/// <summary>
/// Oyun kapanınca gösterilecek ArcGuard bildiriminin sebebi (çıkış kodu ya da sunucunun "kick"
/// cevabı) ve bildirimin dili (oyunun açıldığı dil, süreç kimliğine göre).
/// </summary>
public static class ArcGuardExitNotice
{
    /// <summary>Oyun DLL'i ArcGuard algılamasında oyunu bu çıkış koduyla kapatır.</summary>
    public const int DetectedExitCode = 0x4147;

    /// <summary>
    /// Keyed by game process id. TakeLanguage removes the entry, so each pid's language is read at
    /// most once.
    /// </summary>
    private static readonly ConcurrentDictionary<int, string> _languages = new();

    /// <summary>
    /// Only the exact DetectedExitCode maps to Detected; null and every other code give None.
    /// </summary>
    public static ArcGuardExitReason FromExitCode(int? exitCode) =>
        exitCode == DetectedExitCode ? ArcGuardExitReason.Detected : ArcGuardExitReason.None;

    /// <summary>Sunucu cevabı: "detected", "other_machine"; başka dolu değer = Kicked.</summary>
    public static ArcGuardExitReason FromServer(string? kick) => kick?.Trim().ToLowerInvariant() switch
    {
        null or "" => ArcGuardExitReason.None,
        "detected" => ArcGuardExitReason.Detected,
        "other_machine" => ArcGuardExitReason.OtherMachine,
        _ => ArcGuardExitReason.Kicked,
    };

    /// <summary>
    /// Null means unknown and uses the fallback. Any other value is English only if it is exactly
    /// "en", case-sensitive.
    /// </summary>
    public static bool IsEnglish(string? language, bool fallbackEnglish) =>
        language is null ? fallbackEnglish : language == "en";

    /// <summary>
    /// Overwrites any language already stored for the same pid.
    /// </summary>
    public static void RememberLanguage(int pid, string language) => _languages[pid] = language;

    public static string? TakeLanguage(int pid) => _languages.TryRemove(pid, out var l) ? l : null;
}
