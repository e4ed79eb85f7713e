using System.Net.Http;
using System.Text.Json;
using Torsario.Launcher.Infrastructure;

namespace Torsario.Launcher.Services;

public sealed class ReferralService
{
    /// <summary>
    /// Upper bound per request, applied on top of whatever token the caller passes.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);

    private readonly ApiAuthService _api;

    public ReferralService(ApiAuthService api) => _api = api;

    public bool HasSession => !string.IsNullOrEmpty(_api.Hero2008Token);

    // null on any failure or when the answer has no referral code.
    public async Task<ReferralInfo?> GetAsync(CancellationToken ct = default)
    {
        if (!HasSession) return null;
        var r = await CallAsync(HttpMethod.Get, "/me/referral", null, ct);
        if (!r.Ok || r.Data.ValueKind != JsonValueKind.Object) return null;
        var e = r.Data;
        var code = Hero2008MaintenanceReader.Str(e, "code");
        // A successful answer without a code counts as no referral info.
        if (string.IsNullOrEmpty(code)) return null;

        return new ReferralInfo(
            Code: code!,
            Link: Hero2008MaintenanceReader.Str(e, "link"),
            Percent: Int(e, "percent"),
            Count: Int(e, "count"),
            TotalBonus: Long(e, "total_bonus"),
            HasReferrer: Hero2008MaintenanceReader.Bool(e, "has_referrer"));
    }

    // Without a session the result is a retry with "no_token"; server refusals are classified by their code.
    public async Task<ReferralAttachResult> AttachAsync(string code, CancellationToken ct = default)
    {
        if (!HasSession) return new ReferralAttachResult(ReferralAttachKind.Retry, "no_token");

        var r = await CallAsync(HttpMethod.Post, "/me/referral/attach", new { code }, ct);
        if (r.Ok) return new ReferralAttachResult(ReferralAttachKind.Attached, null);

        // A null or unrecognised server code falls through to Retry.
        return new ReferralAttachResult(ReferralCode.Classify(r.Code), r.Code);
    }

    // An unanswered call must never hang the UI; a timeout turns into a failed result.
    private async Task<ApiCallResult> CallAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Linked so that either the caller's token or the timeout cancels the request. It is
        // disposed after the call.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(RequestTimeout);
        try
        {
            return await _api.SendApiAsync(method, path, body, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ApiCallResult(false, default, "timeout", null, 0);
        }
        catch when (!ct.IsCancellationRequested) // the caller's own cancel reaches it as a cancel
        {
            return new ApiCallResult(false, default, "network_error", null, 0);
        }
    }

    /// <summary>
    /// Missing, non-numeric or out-of-range values read as 0.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

    private static long Long(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
}

public sealed record ReferralInfo(string Code, string Link, int Percent, int Count, long TotalBonus, bool HasReferrer);

public sealed record ReferralAttachResult(ReferralAttachKind Kind, string? Code);

public enum ReferralAttachKind { Attached, Refused, Retry }

public static class ReferralCode
{
    /// <summary>
    /// 31 symbols, without 0, 1, I, L and O. Normalize rejects codes containing those rather than
    /// mapping them.
    /// </summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    public const int Length = 8;

    // Strips spaces, dashes and tabs and upper-cases the rest.
    // ok only when the result has the expected length and uses only the alphabet.
    public static string Normalize(string? s, out bool ok)
    {
        // Example: " abcd-2345 " becomes "ABCD2345" with ok true. "ABCD234" stays 7 characters and
        // ok is false, but the normalized string is still returned.
        var n = (s ?? "").Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace("\t", "");
        ok = n.Length == Length && n.All(c => Alphabet.IndexOf(c) >= 0);
        return n;
    }

    // Refusals are final; any other server code may be retried.
    public static ReferralAttachKind Classify(string? serverCode) => serverCode switch
    {
        "bad_referral" or "own_referral" or "referral_set" or "referral_too_late" or "referral_after_purchase" =>
            ReferralAttachKind.Refused,
        _ => ReferralAttachKind.Retry,
    };
}
