namespace Torsario.Launcher.Services;

using System.Net.Http;
using System.Text.Json;

using Torsario.Launcher.Infrastructure;

/// <summary>
/// Başka cihazdan giriş / oturum kapanma bildirimi.
///
/// Oturumu kesen 401 yanıtları bir tanı başlığı taşıyabilir —
/// <c>X-Session-Notice: other_login;&lt;revokedAtUnix&gt;;&lt;account&gt;</c>.
/// <see cref="Info.At"/> <b>olayın GERÇEKLEŞTİĞİ</b> zaman damgasıdır, launcher'ın
/// okuduğu zaman değil.
///
/// Başlık yoksa tanı yok; gövde "other_machine" ise bildirim yine de verilir.
/// </summary>
public static class SessionNotice
{
    /// <summary>Sunucunun oyuncuya gösterebileceği cihaz/zaman tanısı.
    /// Değer: <c>kind;unixSeconds;username</c>.</summary>
    public const string HeaderName = "X-Session-Notice";

    private static readonly object _gate = new();
    /// <summary>
    /// Ids of timed events already handled. Entries are only removed by ResetForTest, so they last
    /// for the life of the process.
    /// </summary>
    private static readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// For each kind, the UTC time a notice of that kind was last published.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _lastShown = new(StringComparer.Ordinal);

    /// <summary>Aynı tür iki bildirim arası asgari süre.</summary>
    private static readonly TimeSpan SameEventWindow = TimeSpan.FromMinutes(10);

    /// <param name="Kind"><c>other_login</c> (başka cihazdan giriş yapıldı) veya <c>other_machine</c>.</param>
    /// <param name="At">Oturumun <b>kapatıldığı</b> an; bilinmiyorsa null.</param>
    /// <param name="Account">Hangi hesap; bilinmiyorsa null.</param>
    public sealed record Info(string Kind, DateTimeOffset? At, string? Account)
    {
        /// <summary>True → bu makinenin oturumu SUNUCU TARAFINDA KAPANDI.</summary>
        public bool SessionClosed => Kind == "other_machine";
    }

    /// <summary>Yeni bir bildirim yayınlandığında tetiklenir.</summary>
    public static event Action<Info>? Received;

    /// <summary>
    /// Her yanıtın durum kodu + başlıklarını oku. Tanıyı yalnızca okur; akışı
    /// DEĞİŞTİRMEZ — herhangi bir istisna sessizce atlanır.
    /// </summary>
    public static void Inspect(HttpResponseMessage? resp, string? body)
    {
        try
        {
            if (resp is null) return;
            IEnumerable<string>? values;
            // Only the first header value is used.
            var header = resp.Headers.TryGetValues(HeaderName, out values) ? values.FirstOrDefault() : null;
            var info = Parse(header, (int)resp.StatusCode, body);
            if (info is not null) Publish(info);
        }
        catch { /* rapor tanısı asla oturum akışını bozmaz */ }
    }

    /// <summary>
    /// Ham başlık + durum kodu + gövdeden tanı üretir. Öncelik 1: <b>sunucudan
    /// gelen tanı başlığı</b>. Öncelik 2: tanısız 401'te gövde
    /// <c>other_machine</c> ise bildirim yine de verilir. Saf + statik → ağ/UI
    /// olmadan test edilebilir.
    /// </summary>
    public static Info? Parse(string? header, int status, string? body)
    {
        if (!string.IsNullOrWhiteSpace(header))
        {
            var parts = header.Split(';');
            // Any other kind in the header is ignored and falls through to the body check.
            if (parts.Length >= 1 && (parts[0] == "other_login" || parts[0] == "other_machine"))
            {
                DateTimeOffset? at = null;
                // Non-numeric, zero or negative seconds leave At null, e.g. "other_machine;0;bob".
                if (parts.Length >= 2 && long.TryParse(parts[1], out var unix) && unix > 0)
                    at = DateTimeOffset.FromUnixTimeSeconds(unix);
                string? account = null;
                if (parts.Length >= 3 && parts[2].Length > 0)
                {
                    // '+' becomes a space first because UnescapeDataString decodes only percent
                    // escapes, so "a+b%20c" gives "a b c". A malformed value leaves the account
                    // null.
                    try { account = Uri.UnescapeDataString(parts[2].Replace('+', ' ')); }
                    catch { account = null; }
                }
                return new Info(parts[0], at, account);
            }
        }

        // Emniyet ağı: tanısız sunucular ya da başlığın düştüğü durumlar.
        if (status == 401 && !string.IsNullOrEmpty(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("reason", out var r)
                    && r.ValueKind == JsonValueKind.String
                    && r.GetString() == "other_machine")
                    return new Info("other_machine", null, null);
            }
            catch { /* gövdede JSON yoksa; tanısız 401 → bildirim yok */ }
        }
        return null;
    }

    private static void Publish(Info info)
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            // Measured from the last publish of the same kind, whichever event that was.
            bool recentlyShown = _lastShown.TryGetValue(info.Kind, out var prev)
                && now - prev < SameEventWindow;

            if (info.At is null)
            {
                // Zamansız tanı: aynı tür iki bildirim arası en az 10 dakika.
                if (recentlyShown) return;
            }
            else
            {
                // Olay kimliği tür + zaman + hesaptır; aynı olay bir kez gösterilir.
                var id = info.Kind + "|" + info.At.Value.ToUnixTimeSeconds() + "|" + info.Account;
                // A timed other_machine notice is also held back within 10 minutes of the previous
                // other_machine one, even with a new id. Timed other_login notices are
                // deduplicated by id only. The id is recorded even when the window suppresses it.
                if (!_seen.Add(id) || (recentlyShown && info.SessionClosed)) return;
            }
            // Only notices that are actually published move the window.
            _lastShown[info.Kind] = now;
        }

        // Raised outside the lock so handlers never run while _gate is held.
        try { Received?.Invoke(info); } catch { /* dinleyici hatası akışı bozmaz */ }
    }

    /// <summary>
    /// Yerelleştirilmiş başlık + gövde:
    /// <c>other_login</c> → "giriş", <c>other_machine</c> → "oyun".
    /// Hesap veya zaman yoksa genel cümle kullanılır.
    /// </summary>
    public static (string Title, string Body) Texts(Info info)
    {
        string T(string s) => Loc.T(s);

        var title = T("Hesabınıza başka bir bilgisayardan giriş yapıldı");

        // Converted to the local time zone. Empty when the time is unknown.
        var when = info.At is { } at ? at.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "";
        var who = string.IsNullOrWhiteSpace(info.Account) ? "" : info.Account!;

        string subject;
        if (info.SessionClosed)
        {
            // The detailed sentence needs both account and time. Otherwise the generic one is
            // used.
            subject = who.Length > 0 && when.Length > 0
                ? string.Format(T("{0} hesabıyla {1} saatinde başka bir bilgisayardan oyun başlatıldı. Bu bilgisayardaki oturumun kapatıldı."), who, when)
                : T("Hesabınla başka bir bilgisayardan oyun başlatıldı. Bu bilgisayardaki oturumun kapatıldı.");
        }
        else
        {
            subject = who.Length > 0 && when.Length > 0
                ? string.Format(T("{0} hesabına {1} saatinde başka bir bilgisayardan launcher girişi yapıldı."), who, when)
                : T("Hesabına başka bir bilgisayardan launcher girişi yapıldı.");
        }

        var body = subject + "\n\n" + T("Bu sen değilsen hemen şifreni değiştir.");
        return (title, body);
    }

    /// <summary>Yalnızca testler — süreç-geneli durum.</summary>
    internal static void ResetForTest()
    {
        lock (_gate) { _seen.Clear(); _lastShown.Clear(); }
    }
}
