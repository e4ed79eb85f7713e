using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;
using Torsario.Launcher.Views;

namespace Torsario.Launcher.ViewModels;

/// <summary>
/// "Referans Kodum" hesap-merkezi sekmelerinin ortak motoru: kişinin kendi kodu, istatistikleri ve
/// kopyalama. Kod server'dan okunur ve oturum canlıyken görüntülenir. Açılışta bu PC'de bekleyen bir
/// kod varsa önce hesaba eklenmeye çalışılır; sonuç (eklendi ya da ret nedeni) kişiye bildirilir.
/// </summary>
public sealed class ReferralViewModel : ObservableObject
{
    /// <summary>İstatistikler için yenileme aralığı (zorlanan yenileme bu aralığı beklemez).</summary>
    private static readonly TimeSpan RefreshGap = TimeSpan.FromSeconds(30);

    private readonly ReferralService _service;
    private readonly PendingReferralStore _pending;
    private readonly string _username;
    private readonly Func<bool> _sessionAlive;
    private readonly Action<string, string> _inform;
    private bool _loading;
    private bool _shutdown;
    private DispatcherTimer? _copiedTimer;
    private ReferralInfo? _info;
    private bool _copied;
    /// <summary>
    /// Starting at MinValue makes the first non-forced refresh pass the gap check.
    /// </summary>
    private DateTime _lastLoad = DateTime.MinValue;

    public ReferralViewModel(ReferralService service, string username, Func<bool> sessionAlive,
                             PendingReferralStore? pending = null, Action<string, string>? inform = null)
    {
        _service = service;
        _username = username ?? "";
        _sessionAlive = sessionAlive;
        _pending = pending ?? new PendingReferralStore();
        // Duyuru yalnız görsel pencere üzerinden; testlerde (headless) inert geçirilebilir.
        _inform = inform ?? ((title, text) => ConfirmWindow.Inform(title, text));
        CopyCommand = new RelayCommand(Copy, () => HasCode);
    }

    public bool HasCode => _info != null;
    public string Code => _info?.Code ?? "";
    /// <summary>"Referans Kodun: XK7-P3MV".</summary>
    public string CodeLine => string.Format(Loc.T("Referans Kodun: {0}"), Code);
    public int Count => _info?.Count ?? 0;
    public long TotalBonus => _info?.TotalBonus ?? 0;
    /// <summary>"N oyuncu getirdin · M Bonus ArchCash kazandın".</summary>
    public string StatsText => string.Format(Loc.T("{0} oyuncu getirdin · {1} Bonus ArchCash kazandın"), Count, TotalBonus.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo(Loc.English ? "en-US" : "tr-TR")));
    public string HintText => _info is { Percent: > 0 }
        ? string.Format(Loc.T("Kodunla kayıt olan oyuncu ArchCash yükleyince, yüklediğinin %{0} kadarı Bonus ArchCash olarak hesabına eklenir."), _info.Percent)
        : Loc.T("Kodunla kayıt olan oyuncular burada sayılır.");
    public bool Copied { get => _copied; private set { if (SetProperty(ref _copied, value)) OnPropertyChanged(nameof(CopyText)); } }
    public string CopyText => Copied ? Loc.T("Kopyalandı") : Loc.T("Kopyala");
    public RelayCommand CopyCommand { get; }

    /// <summary>
    /// Sekme (veya pencere) açılışında: önce bu PC'de bekleyen kod varsa hesaba eklenir,
    /// sonra kod + istatistik çekilir.
    /// </summary>
    public async Task StartAsync()
    {
        // The pending code is tried first. The refresh is forced so the gap never blocks the first
        // load.
        await TryAttachPendingAsync();
        await RefreshAsync(force: true);
    }

    /// <summary>
    /// Kodu getir/taze (istatistikler dahil). Yenileme aralığı <see cref="RefreshGap"/>; <paramref name="force"/>
    /// aralık beklemeden çeker. Oturum yokken hiçbir şey yapmaz.
    /// </summary>
    public async Task RefreshAsync(bool force = false)
    {
        // A call made while another load is running is dropped, not queued.
        if (_shutdown || _loading || !_service.HasSession) return;
        // For example, a non-forced call 20 s after the last load is skipped, and one at 31 s
        // runs.
        if (!force && DateTime.UtcNow - _lastLoad < RefreshGap) return;
        _loading = true;
        try
        {
            var info = await _service.GetAsync();
            // A null result still counts as a load. An exception leaves _lastLoad unchanged, so
            // the next call can retry at once.
            _lastLoad = DateTime.UtcNow;
            // The session may end or shutdown may start during the await. The result is then
            // thrown away.
            if (_shutdown || !_sessionAlive()) return;
            // A null result keeps the current view.
            if (info != null) Set(info);
        }
        catch { /* ağ hatasında mevcut görünüm kalır. */ }
        finally { _loading = false; }
    }

    private void Set(ReferralInfo info)
    {
        _info = info;
        OnPropertyChanged(nameof(HasCode));
        OnPropertyChanged(nameof(Code));
        OnPropertyChanged(nameof(CodeLine));
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(TotalBonus));
        OnPropertyChanged(nameof(StatsText));
        OnPropertyChanged(nameof(HintText));
        // CopyCommand can run only while HasCode is true, so it is re-evaluated whenever the info
        // changes.
        CopyCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Bu hesap için bekleyen kod varsa hesaba eklemeyi dener. Transport hatasında ya da "tekrar dene"
    /// yanıtında kod KALIR (sonraki açılışta yeniden denenir); aksi halde silinir ve kullanıcıya
    /// eklendiği ya da neden eklenemediği bildirilir.
    /// </summary>
    private async Task TryAttachPendingAsync()
    {
        if (!_service.HasSession) return;
        var code = _pending.Get(_username);
        if (string.IsNullOrEmpty(code)) return;
        ReferralAttachResult r;
        try { r = await _service.AttachAsync(code); }
        catch { return; } // ağ yok/iptal — kod kalır, sonraki açılışta
        if (r.Kind == ReferralAttachKind.Retry) return;
        // The code is removed before the session check, so an attached or refused code is never
        // tried again, even if no notice ends up shown.
        _pending.Remove(_username);
        if (_shutdown || !_sessionAlive()) return;
        var title = Loc.T("Referans kodu");
        var text = r.Kind == ReferralAttachKind.Attached
            ? string.Format(Loc.T("Referans kodu {0} hesabına eklendi."), code)
            : RefusalText(r.Code, code);
        // An exception from the notice is swallowed so it can't break startup.
        try { _inform(title, text); } catch { /* duyuru inert geçildiyse / pencere yok */ }
    }

    /// <summary>Attach RET edildiğinde verilen server kodunu kullanıcı metnine çevirir.</summary>
    public static string RefusalText(string? serverCode, string code) => serverCode switch
    {
        "bad_referral" => string.Format(Loc.T("Referans kodu {0} geçersiz ya da bulunamadı; hesabına eklenmedi."), code),
        "own_referral" => Loc.T("Kendi referans kodunu kullanamazsın."),
        "referral_set" => Loc.T("Bu hesaba zaten bir referans kodu bağlı."),
        "referral_too_late" => string.Format(Loc.T("Referans kodu {0} eklenemedi: kod yalnız kayıttan sonraki ilk saatlerde eklenebilir ve bu süre geçti."), code),
        "referral_after_purchase" => Loc.T("ArchCash yüklemiş bir hesaba referans kodu eklenemez."),
        _ => Loc.T("Referans kodu eklenemedi."),
    };

    private void Copy()
    {
        if (!HasCode) return;
        // Clipboard.SetText can throw while the clipboard is held elsewhere. In that case the
        // Copied state is never set.
        try { Clipboard.SetText(Code); }
        catch { return; }
        Copied = true;
        // One timer is reused. Each copy restarts it, so the label reverts 1.6 s after the last
        // click.
        _copiedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        _copiedTimer.Stop();
        // Removing the handler before adding it keeps the handler from being attached twice.
        _copiedTimer.Tick -= OnCopiedTick;
        _copiedTimer.Tick += OnCopiedTick;
        _copiedTimer.Start();
    }

    private void OnCopiedTick(object? sender, EventArgs e)
    {
        // The timer is stopped on its first tick, so it runs only once per copy.
        _copiedTimer?.Stop();
        Copied = false;
    }

    /// <summary>Launcher kapanırken zamanlayıcıyı durdurur.</summary>
    public void Shutdown()
    {
        // Any in-flight refresh or attach sees this flag after its await and discards its result.
        _shutdown = true;
        _copiedTimer?.Stop();
    }
}
