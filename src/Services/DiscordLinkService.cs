using System.Text.Json;

namespace Torsario.Launcher.Services;

/// <summary>
/// Discord bağı: durum, bağlama adresi (tarayıcıda açılır) ve bağı kaldırma.
/// Çağrılar Hero 2008 oturumuyla <see cref="ApiAuthService.SendApiAsync"/> üzerinden gider.
/// </summary>
public sealed class DiscordLinkService
{
    private readonly ApiAuthService _api;

    public DiscordLinkService(ApiAuthService api) => _api = api;

    public bool HasSession => !string.IsNullOrEmpty(_api.Hero2008Token);

    /// <summary>Sunucuda Discord açık mı, hesap bağlı mı, bağlıysa Discord adı. Hata → kullanılamaz.</summary>
    public async Task<DiscordLinkState> GetStatusAsync()
    {
        try
        {
            var r = await _api.SendApiAsync(HttpMethod.Get, "/me/discord", null, CancellationToken.None);
            if (!r.Ok) return new DiscordLinkState(false, false, "");
            return new DiscordLinkState(
                Hero2008MaintenanceReader.Bool(r.Data, "available"),
                Hero2008MaintenanceReader.Bool(r.Data, "linked"),
                Hero2008MaintenanceReader.Str(r.Data, "name") ?? "");
        }
        catch
        {
            return new DiscordLinkState(false, false, "");
        }
    }

    /// <summary>Tarayıcıda açılacak yetkilendirme adresi; alınamazsa null.</summary>
    public async Task<string?> GetLinkUrlAsync()
    {
        try
        {
            var r = await _api.SendApiAsync(HttpMethod.Post, "/me/discord/link", null, CancellationToken.None);
            return r.Ok ? Hero2008MaintenanceReader.Str(r.Data, "url") : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Bağı kaldırır; sonuç durum yenilenerek okunur.</summary>
    public async Task UnlinkAsync()
    {
        try { await _api.SendApiAsync(HttpMethod.Post, "/me/discord/unlink", null, CancellationToken.None); }
        catch { /* durum yenilemesi gerçeği gösterir */ }
    }
}

/// <param name="Available">Sunucuda Discord bağlama açık mı.</param>
/// <param name="Linked">Hesap bir Discord hesabına bağlı mı.</param>
/// <param name="Name">Bağlı Discord hesabının adı.</param>
public sealed record DiscordLinkState(bool Available, bool Linked, string Name);
