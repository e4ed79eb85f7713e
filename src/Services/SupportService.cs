using System.Text.Json;
using Torsario.Launcher.Infrastructure;

namespace Torsario.Launcher.Services;

/// <summary>
/// Destek talebi ve geri bildirim yazışması (tür: "support" | "feedback"). Hesap başına tür başına
/// tek yazışma; okunmamış = oyuncunun henüz görmediği ekip yanıtları. WPF'siz, Hero 2008 oturumuyla (SendApiAsync).
/// </summary>
public sealed class SupportService
{
    private readonly ApiAuthService _api;

    public SupportService(ApiAuthService api) => _api = api;

    public bool HasSession => !string.IsNullOrEmpty(_api.Hero2008Token);

    /// <summary>Yazışmayı getirir (ekip yanıtları okundu sayılır) ve kalan okunmamış sayısını verir.</summary>
    public async Task<(ApiCallResult Result, SupportThread? Thread)> GetThreadAsync(string kind, CancellationToken ct = default)
    {
        var r = await _api.SendApiAsync(HttpMethod.Get, "/me/support?kind=" + Uri.EscapeDataString(kind), null, ct);
        // A failed call or a body that is not a JSON object gives a null thread. The result is
        // still returned so the caller can show the error.
        if (!r.Ok || r.Data.ValueKind != JsonValueKind.Object) return (r, null);
        var messages = new List<SupportMessage>();
        if (r.Data.TryGetProperty("messages", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in arr.EnumerateArray())
            {
                // Missing or non-numeric id becomes 0, missing text becomes "", and an unparsable
                // "at" becomes default, so one malformed message never drops the whole thread.
                messages.Add(new SupportMessage(
                    m.TryGetProperty("id", out var id) && id.TryGetInt64(out var n) ? n : 0,
                    Hero2008MaintenanceReader.Bool(m, "from_staff"),
                    Hero2008MaintenanceReader.Str(m, "text") ?? "",
                    m.TryGetProperty("at", out var at) && at.TryGetDateTimeOffset(out var t) ? t : default));
            }
        }
        return (r, new SupportThread(messages, Unread(r.Data)));
    }

    /// <summary>Yazışmaya oyuncunun mesajını ekler (imzalı POST).</summary>
    public Task<ApiCallResult> SendAsync(string kind, string text, CancellationToken ct = default)
        => _api.SendApiAsync(HttpMethod.Post, "/me/support", new { kind, text }, ct);

    /// <summary>Okunmamış ekip yanıtı sayısı; alınamazsa null.</summary>
    public async Task<int?> GetUnreadCountAsync(CancellationToken ct = default)
    {
        var r = await _api.SendApiAsync(HttpMethod.Get, "/me/support/unread", null, ct);
        return r.Ok ? Unread(r.Data) : null;
    }

    /// <summary>
    /// Gives 0 when "unread" is absent or not an Int32. Only a failed request in
    /// GetUnreadCountAsync yields null.
    /// </summary>
    private static int Unread(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty("unread", out var v) && v.TryGetInt32(out var n) ? n : 0;
}

public sealed record SupportThread(IReadOnlyList<SupportMessage> Messages, int Unread);

public sealed record SupportMessage(long Id, bool FromStaff, string Text, DateTimeOffset At)
{
    /// <summary>"Destek Ekibi" ya da "Sen".</summary>
    public string Author => FromStaff ? Loc.T("Destek Ekibi") : Loc.T("Sen");
}
