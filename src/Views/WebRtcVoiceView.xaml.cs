/*
 * Hosts a WebView2 browser that loads the WebRTC voice-room page and relays messages between the
 * page and the launcher. On Loaded, InitAsync builds the browser environment with extra Chromium
 * flags, grants microphone access, hooks incoming messages, and only then sets _ready. A RoomUrl
 * that changes before that point is kept in _pending and navigated to once initialization
 * finishes. Page messages are JSON objects carrying a "t" field and are turned into LeaveRequested
 * or ScreenStateChanged on the UI thread. PostToPage sends strings the other way. All WebView2
 * errors are swallowed.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Torsario.Launcher.Views;

/// <summary>
/// Канал голоса на WebRTC. Встроенный браузер (WebView2) открывает страницу
/// комнаты и держит WebRTC-соединение внутри Chromium. Страница сообщает
/// лаунчеру о выходе и о состоянии показа экрана через web-сообщения.
/// </summary>
public partial class WebRtcVoiceView : UserControl
{
    /// <summary>
    /// Defaults to ""; every change is routed to Go, which either navigates or defers the URL until
    /// the browser is ready.
    /// </summary>
    public static readonly DependencyProperty RoomUrlProperty = DependencyProperty.Register(
        nameof(RoomUrl), typeof(string), typeof(WebRtcVoiceView),
        new PropertyMetadata("", OnRoomUrlChanged));

    public string RoomUrl { get => (string)GetValue(RoomUrlProperty); set => SetValue(RoomUrlProperty, value); }

    public event EventHandler? LeaveRequested;
    public event Action<bool, bool>? ScreenStateChanged; // active, sharing

    // Флаги браузера: --unsafely-treat-insecure-origin-as-secure —
    // иначе WebView2 считает HTTP «небезопасным» и режет getUserMedia.
    // autoplay-policy=no-user-gesture-required — чтобы звук играл без жеста пользователя.
    private const string BrowserArgs =
        "--unsafely-treat-insecure-origin-as-secure=http://203.0.113.10:65012 " +
        "--autoplay-policy=no-user-gesture-required " +
        "--disable-background-timer-throttling " +
        "--disable-backgrounding-occluded-windows " +
        "--disable-renderer-backgrounding";

    /// <summary>
    /// Set only after the WebView2 core and its handlers exist; both Go and PostToPage check it
    /// before touching CoreWebView2.
    /// </summary>
    private bool _ready;
    private string? _pending;

    public WebRtcVoiceView()
    {
        InitializeComponent();
        // WPF can raise Loaded again when the control re-enters the visual tree; InitAsync returns
        // at once if already ready.
        Loaded += async (_, _) => await InitAsync();
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        if (_ready)
            return;
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: null, options:
                new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = BrowserArgs });
            await Web.EnsureCoreWebView2Async(env);
            Web.CoreWebView2.PermissionRequested += (_, e) =>
            {
                // Микрофон для WebRTC разрешаем автоматически.
                if (e.PermissionKind == CoreWebView2PermissionKind.Microphone)
                    e.State = CoreWebView2PermissionState.Allow;
            };
            Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            Web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            Web.CoreWebView2.Settings.IsStatusBarEnabled = false;

            // мост JS ⇄ лаунчер: ловим выход и состояние экрана.
            Web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _ready = true;
            // Prefers a URL deferred during initialization and otherwise uses the current RoomUrl.
            // For example, if RoomUrl was set to X before Loaded, Go stored X and it is navigated
            // to here.
            Go(string.IsNullOrEmpty(_pending) ? RoomUrl : _pending);
        }
        catch { /* WebView2 недоступен — не падаем */ }
    }

    private static void OnRoomUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is WebRtcVoiceView v)
            v.Go(e.NewValue as string);
    }

    private void Go(string? url)
    {
        // Only the most recent pre-ready URL survives, because each call overwrites _pending.
        if (!_ready)
        { _pending = url; return; }
        // A null or empty URL navigates to about:blank, which unloads the room page.
        try { Web.CoreWebView2.Navigate(string.IsNullOrEmpty(url) ? "about:blank" : url!); }
        catch { }
    }

    /// <summary>
    /// Отдать команду странице канала: напр. {"t":"screen","on":true}.
    /// </summary>
    public void PostToPage(string json)
    {
        // Unlike URLs, messages sent before the browser is ready are dropped, not queued.
        if (!_ready || string.IsNullOrEmpty(json))
            return;
        try { Web.CoreWebView2.PostWebMessageAsString(json); }
        catch { /* страница зависла или выходит */ }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string raw;
        // TryGetWebMessageAsString throws when the page did not post a string, so such messages
        // are ignored.
        try { raw = e.TryGetWebMessageAsString() ?? ""; } catch { return; }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (!doc.RootElement.TryGetProperty("t", out var t))
                return;
            // Any other "t" value is ignored.
            switch (t.GetString())
            {
                case "leave":
                    // Dispatcher.Invoke runs subscribers synchronously on the UI thread.
                    Dispatcher.Invoke(() => LeaveRequested?.Invoke(this, EventArgs.Empty));
                    break;
                case "screen":
                    // Only a JSON true counts; a missing field, false or the string "true" all
                    // give false. For example, {"t":"screen","active":true} gives active = true
                    // and sharing = false.
                    var active = doc.RootElement.TryGetProperty("active", out var a)
                        && a.ValueKind == JsonValueKind.True;
                    var sharing = doc.RootElement.TryGetProperty("sharing", out var s)
                        && s.ValueKind == JsonValueKind.True;
                    Dispatcher.Invoke(() => ScreenStateChanged?.Invoke(active, sharing));
                    break;
            }
        }
        catch { /* не-JSON */ }
    }
}
