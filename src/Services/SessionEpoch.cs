namespace Torsario.Launcher.Services;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Launcher sürümleri için tek seferlik bir "oturum epoch"u.
///
/// Diskteki marker bu build'in epoch'undan eskiyse kayıtlı oturum dosyaları
/// ve hesaplardaki tokenlar silinir; kullanıcı bir kez yeniden giriş yapar.
/// Marker güncellendikten sonraki açılışlarda hiçbir şey silinmez.
///
/// NE ZAMAN ARTIRILMALI? Kayıtlı oturumların geçersiz sayılması gereken
/// her sürümde.
/// </summary>
public static class SessionEpoch
{
    /// <summary>Bu build'in epoch sayısı. Artırıldığında tüm kullanıcılar
    /// bir kez yeniden giriş yapar.</summary>
    public const int Current = 1;

    private const string MarkerFile = "session-epoch.txt";

    /// <summary>
    /// Launcher açılışında, auto-resume'den ÖNCE çağrılır. Eğer diskteki
    /// marker bu build'inkinden eskiye aitse:
    ///  - oturum dosyalarını sil.
    ///  - accounts.json içindeki token alanlarını null'la.
    ///
    /// Sonra marker'ı bu build'in epoch'una yaz; bir sonraki açılışta blok
    /// pas geçilir.
    /// </summary>
    public static void Apply()
    {
        // Any failure here is swallowed. If the marker is not written, the cleanup runs again on
        // the next launch.
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TorsarioGames", "Launcher");
            // Creating the folder lets the marker be written even on a first run.
            Directory.CreateDirectory(dir);
            var marker = Path.Combine(dir, MarkerFile);

            var stored = 0;
            try
            {
                // A missing, unreadable or non-numeric marker counts as epoch 0, so it always
                // triggers cleanup. A marker from a newer build skips it.
                if (File.Exists(marker) && int.TryParse(File.ReadAllText(marker).Trim(), out var n))
                    stored = n;
            }
            catch { stored = 0; }

            // Marker var ve bu build'in epoch'u ile uyumluysa hiçbir şey yapma.
            if (stored >= Current)
                return;

            // Aksi halde OTURUM MATERIYALI TEMİZLE
            var sessionFiles = new[]
            {
                "session.json",
                "session-dev.json",
                "restart-session.json",
            };
            foreach (var f in sessionFiles)
            {
                // Each file has its own try so one locked file does not stop the others from being
                // deleted.
                try
                {
                    var p = Path.Combine(dir, f);
                    if (File.Exists(p)) File.Delete(p);
                }
                catch { /* IO/perm sırasında sessiz geç */ }
            }

            // accounts.json içindeki tokenları null'la (hesap listesinin
            // geri kalanı korunsun).
            StripSavedAccountTokens(Path.Combine(dir, "accounts.json"));

            // Marker'ı yaz: bu build'in epoch'u için temizlik yapıldı.
            File.WriteAllText(marker, Current.ToString());
        }
        catch
        {
            // Epoch uygulanamasa bile launcher açılmalı.
        }
    }

    /// <summary>
    /// accounts.json'daki hesapların token alanlarını null'la. Dosya okunamaz
    /// ya da yazılamazsa silinir.
    /// </summary>
    private static void StripSavedAccountTokens(string file)
    {
        if (!File.Exists(file)) return;
        try
        {
            var arr = JsonNode.Parse(File.ReadAllText(file)) as JsonArray;
            // A top-level value that is not an array, including the JSON null literal, deletes the
            // whole account list.
            if (arr is null) { File.Delete(file); return; }
            foreach (var node in arr)
            {
                if (node is not JsonObject obj) continue;
                // Hesap nesnesindeki token alanlarının hepsini null'la.
                foreach (var key in obj.Select(kv => kv.Key).ToList())
                {
                    // Matching ignores case, so "token" and "TOKEN" are nulled too. Keys are
                    // copied to a list first because the object is changed during the loop.
                    if (key.Equals("Token", StringComparison.OrdinalIgnoreCase)
                     || key.Equals("Hero2008Token", StringComparison.OrdinalIgnoreCase)
                     || key.Equals("GameToken", StringComparison.OrdinalIgnoreCase))
                        obj[key] = null;
                }
            }
            File.WriteAllText(file, arr.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Any parse or write error deletes the file, so tokens never survive a failed strip.
            try { File.Delete(file); }
            catch { /* sessiz */ }
        }
    }
}
