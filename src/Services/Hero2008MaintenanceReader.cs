using System.Text.Json;
using Torsario.Launcher.Infrastructure;

namespace Torsario.Launcher.Services;

/// <summary>Hero 2008 bakım durumu okuyucusu (hero2008 realm'in /maintenance ucu).</summary>
public sealed class Hero2008MaintenanceReader
{
    private readonly HttpClient _http;
    private readonly string? _baseUrl;

    public Hero2008MaintenanceReader(HttpClient http, string? apiBaseUrl)
    {
        _http = http;
        // A blank or whitespace address turns the check off. The trailing slash is trimmed so
        // "/maintenance" is not appended after a second slash.
        _baseUrl = string.IsNullOrWhiteSpace(apiBaseUrl) ? null : apiBaseUrl.TrimEnd('/');
    }

    /// <summary>Son okunan durum: açık mı ve sunucunun bakım mesajı.</summary>
    public sealed record Status(bool On, string? Message);

    /// <summary>
    /// This is set only when a response parses and has "data". After a failed or empty read it
    /// keeps the previous value.
    /// </summary>
    public Status? Last { get; private set; }

    /// <summary>Bakım açık mı — adres yoksa ya da sunucuya ulaşılamazsa false.</summary>
    public async Task<bool> IsOnAsync()
    {
        if (_baseUrl is null) return false;
        try
        {
            // Any network, HTTP or JSON failure is caught below and reported as maintenance off.
            using var doc = JsonDocument.Parse(await _http.GetStringAsync(_baseUrl + "/maintenance?game=hero2008"));
            // A response without "data" also counts as off and leaves Last unchanged.
            if (!doc.RootElement.TryGetProperty("data", out var d)) return false;
            Last = new Status(Bool(d, "on"), Str(d, "message"));
            return Last.On;
        }
        catch { return false; }
    }

    /// <summary>Sunucunun mesajı; yoksa genel bakım metni.</summary>
    public static string DisplayMessage(Status? last)
        => string.IsNullOrWhiteSpace(last?.Message) ? Loc.T("Sunucu bakımda. Lütfen daha sonra tekrar dene.") : Loc.T(last!.Message!);

    /// <summary>JSON nesnesinden metin alanı; yoksa null.</summary>
    public static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>JSON nesnesinden mantıksal alan; yoksa false.</summary>
    public static bool Bool(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
