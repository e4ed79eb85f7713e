using System.Collections.ObjectModel;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.ViewModels;

/// <summary>
/// Destek / geri bildirim paneli: seçili türün yazışması, mesaj yazma ve okunmamış ekip yanıtı sayısı
/// (hesap ikonundaki rozet). Yoklamayı ShellViewModel zamanlar; panel açıkken yoklama yazışmayı da tazeler.
/// </summary>
public sealed class SupportViewModel : ObservableObject
{
    private readonly SupportService _service;
    private readonly Func<bool> _sessionAlive;
    /// <summary>
    /// Closed() swaps in a fresh source so a later Open() can load again. Shutdown() cancels
    /// without replacing it, so every request made after shutdown gets an already-cancelled token.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private bool _open;
    private bool _shutdown;
    private bool _isFeedback;
    private string _inputText = "";
    private bool _isBusy;
    private string _status = "";
    private int _unreadCount;

    public SupportViewModel(SupportService service, Func<bool> sessionAlive)
    {
        _service = service;
        _sessionAlive = sessionAlive;
        SendCommand = new AsyncRelayCommand(SendAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(InputText));
    }

    /// <summary>Yazışma değişti (yüklendi / mesaj eklendi) — görünüm sona kaydırır.</summary>
    public event Action? MessagesChanged;

    public ObservableCollection<SupportMessage> Messages { get; } = new();
    public bool HasMessages => Messages.Count > 0;
    public string EmptyText => Loc.T("Henüz talebin yok.");

    public bool IsFeedback { get => _isFeedback; private set { if (SetProperty(ref _isFeedback, value)) { OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(SendText)); } } }
    public string Title => IsFeedback ? Loc.T("Geri Bildirim") : Loc.T("Destek Bileti");
    public string Subtitle => Loc.T("Ekibimiz en kısa sürede inceleyecek.");
    public string SendText => IsFeedback ? Loc.T("Geri Bildirim Gönder") : Loc.T("Gönder");

    public string InputText { get => _inputText; set => SetProperty(ref _inputText, value ?? ""); }
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public string Status { get => _status; private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); } }
    public bool HasStatus => Status.Length > 0;

    public int UnreadCount { get => _unreadCount; private set { if (SetProperty(ref _unreadCount, value)) OnPropertyChanged(nameof(HasUnread)); } }
    public bool HasUnread => UnreadCount > 0;

    public AsyncRelayCommand SendCommand { get; }

    private string Kind => IsFeedback ? "feedback" : "support";

    /// <param name="feedback">true → geri bildirim, false → destek talebi.</param>
    public void Open(bool feedback)
    {
        IsFeedback = feedback;
        _open = true;
        Status = "";
        Messages.Clear();
        OnPropertyChanged(nameof(HasMessages));
        _ = LoadAsync();
    }

    /// <summary>Panel kapandı: süren yükleme bırakılır.</summary>
    public void Closed()
    {
        _open = false;
        _cts.Cancel();
        _cts = new CancellationTokenSource();
    }

    /// <summary>Okunmamış yanıt sayısını sorar; panel açıksa yazışmayı tazeler (okundu sayılır).</summary>
    public async Task<int> PollUnreadAsync()
    {
        // Without a session, the last known count is kept and no request is made.
        if (_shutdown || !_service.HasSession) return UnreadCount;
        var n = await _service.GetUnreadCountAsync(_cts.Token);
        // The session may have ended while the request was running, so it is checked again here. A
        // null count means the query failed, and the previous badge value is kept.
        if (_shutdown || !_sessionAlive() || n is null) return UnreadCount;
        // With the panel open and replies waiting, the thread is reloaded instead. The count then
        // comes from thread.Unread, not from n.
        if (_open && n > 0) await LoadAsync();
        else UnreadCount = n.Value;
        return UnreadCount;
    }

    internal async Task LoadAsync()
    {
        if (!_service.HasSession)
        {
            Status = Loc.T("Destek için hesabına giriş yapmış olman gerekiyor.");
            return;
        }
        // The kind is captured before the await. If the user switched between support and feedback
        // meanwhile, the result is dropped so one thread never fills the other panel.
        var kind = Kind;
        try
        {
            var (r, thread) = await _service.GetThreadAsync(kind, _cts.Token);
            if (_shutdown || !_sessionAlive() || kind != Kind) return;
            // With an empty fallback, any failure other than 401/404 clears the status line.
            if (thread is null) { Status = FailText(r, ""); return; }
            Messages.Clear();
            foreach (var m in thread.Messages) Messages.Add(m);
            OnPropertyChanged(nameof(HasMessages));
            UnreadCount = thread.Unread;
            MessagesChanged?.Invoke();
        }
        catch { /* kapatıldı / ağ yok: mevcut görünüm kalır */ }
    }

    internal async Task SendAsync()
    {
        var text = InputText.Trim();
        // This also guards a direct call while a send is still running, not only the command's
        // CanExecute.
        if (text.Length == 0 || IsBusy) return;
        IsBusy = true;
        Status = Loc.T("Gönderiliyor...");
        try
        {
            var r = await _service.SendAsync(Kind, text, _cts.Token);
            if (_shutdown || !_sessionAlive()) return;
            if (!r.Ok) { Status = FailText(r, Loc.T("Gönderilemedi. Tekrar dene.")); return; }
            // The text is cleared only after the server accepted it. On failure it stays in the
            // box for a retry.
            InputText = "";
            Status = IsFeedback ? Loc.T("Gönderildi. Teşekkürler!") : Loc.T("Talebin alındı. Yanıt gelince e-posta ile haber vereceğiz.");
            await LoadAsync();
        }
        catch { Status = Loc.T("Gönderilemedi. Tekrar dene."); }
        finally { IsBusy = false; }
    }

    private static string FailText(ApiCallResult r, string other) => r.Status switch
    {
        401 => Loc.T("Destek için hesabına giriş yapmış olman gerekiyor."),
        404 => Loc.T("Sunucuda destek sistemi bulunamadı — sunucu güncel olmayabilir."),
        _ => other,
    };

    /// <summary>Launcher kapanırken süren istekleri bırakır.</summary>
    public void Shutdown()
    {
        _shutdown = true;
        _cts.Cancel();
    }
}
