namespace Torsario.Launcher.Services;

/// <summary>
/// Hero 2008'e HERO_E1_LINK ile verilen istemci bağı: launcher'ın süreç kimliği. Oyun (ArcGuard)
/// istemciye bağlı kalır; istemci kapanırsa açık oyun da kapanır.
/// </summary>
public static class LauncherLink
{
    /// <summary>
    /// Invariant culture keeps the id as plain digits. Although the type is nullable, this always
    /// returns a value.
    /// </summary>
    public static string? EnvValue => Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
