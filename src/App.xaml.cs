/*
 * Starts the launcher. It reads appsettings.json, falling back to demo mode, and runs a
 * first-install wizard or a pre-launch update check. It then builds the main window and every
 * service in StartMainApp. A named mutex keeps one launcher per Windows session: a second process
 * signals a named event so the running one comes to the front, and a language-restarted or freshly
 * updated process waits for the old one to release the mutex. The session, auth, remember store,
 * install store and main view model are kept in fields, so a language switch can save the
 * signed-in session to a side file, relaunch with --lang-restart and resume it there. While
 * running, timers poll for launcher updates and either show a tray notice or open an update
 * window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Models;
using Torsario.Launcher.Services;
using Torsario.Launcher.ViewModels;
using Torsario.Launcher.Views;

namespace Torsario.Launcher;

public partial class App : Application
{
    // Tek HttpClient (socket tükenmesini önlemek için).
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Set in StartMainApp. The quit, update and restart paths call ExitApp on it when it exists
    /// and fall back to Shutdown otherwise.
    /// </summary>
    private TrayService? _tray;
    /// <summary>
    /// Disposed and set to null in the Exit handler registered by StartMainApp.
    /// </summary>
    private ArcGuardTray? _guardTray;
    /// <summary>
    /// Aynı Windows oturumunda yalnız bir launcher penceresi; --updated-from açılışı da buna girer.
    /// </summary>
    private const string SingleInstanceName = "TorsarioGamesClient_SingleInstance_v1";
    /// <summary>
    /// Static so it lives for the whole process. It is created owned in StartMainApp, and released
    /// and disposed in Restart so the relaunched process can acquire it.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    /// <summary>Zaten açık launcher bunu dinler; ikinci açılış'ta gizli pencereyi öne getirir.</summary>
    private EventWaitHandle? _showEvent;
    /// <summary>Dil değiştirince yenilenen süreç: mutex eski sürecin kapanmasını beklesin.</summary>
    private const string LangRestartArg = "--lang-restart";
    /// <summary>Dil değişimi + ArcGuard: oturumu sonraki mutex sahibi okuyunca silinir.</summary>
    private const string RestartSessionFile = "restart-session.json";

    /// <summary>
    /// Created in OnStartup so the language is known before any window opens. StartMainApp and
    /// SwitchLanguageCore create it only if it is still null.
    /// </summary>
    private UserSettingsStore? _userSettings;

    // Oturum + dil değişiminde yeniden başlatma için.
    private SessionService? _session;
    /// <summary>
    /// These fields, together with _session, are filled near the end of StartMainApp so
    /// SaveRestartSession and SyncHero2008Language can read the live sign-in state and install
    /// folders. They stay null until the main app has started.
    /// </summary>
    private IAuthService? _auth;
    private RememberedSessionStore? _remember;
    private LocalInstallStore? _installs;
    private MainViewModel? _mainVm;
    /// <summary>
    /// Set just before the relaunch so further language switches during shutdown do nothing. It is
    /// reset if the new process could not be started.
    /// </summary>
    private bool _restarting;
    /// <summary>
    /// Cleared again when the user continues without updating or declines under the heartbeat
    /// prompt, so a later check can announce the same version again.
    /// </summary>
    private string? _notifiedUpdateVersion;   // aynı sürüm için birden çok kez bildirim atmasın

    /// <summary>
    /// Skips the first command-line entry, the program path, and matches the flag
    /// case-insensitively. It is re-evaluated on each access.
    /// </summary>
    private static bool IsLangRestart => Environment.GetCommandLineArgs().Skip(1)
        .Any(a => string.Equals(a, LangRestartArg, StringComparison.OrdinalIgnoreCase));

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Unhandled exceptions on the UI thread become a message box instead of ending the
        // process.
        DispatcherUnhandledException += OnUnhandledException;

        _userSettings = new UserSettingsStore();
        // Read before any window exists so the wizard and update screens already use the chosen
        // language. Only the exact value "English" switches it on.
        Loc.English = _userSettings.Current.Language == "English";

        // Until StartMainApp switches to OnLastWindowClose, closing the install or update window
        // must not end the process before the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Not awaited. BootstrapAsync catches its own install and update errors and decides when
        // StartMainApp runs.
        _ = BootstrapAsync();
    }

    /// <summary>Açılışta kurulu değilse kurulum sihirbazı, kuruluysa güncelleme kontrolü; sonra ana pencere.</summary>
    private async Task BootstrapAsync()
    {
        // Demo mode skips both the install check and the update check below.
        var settings = LoadSettings();
        await Task.CompletedTask;

        // Önce kurulum kontrolü — ağ (güncelleme) çağrılarından önce.
        if (!settings.DemoMode)
        {
            // Any failure in the install check is ignored, and the update check still runs.
            try
            {
                var installer = new ClientInstaller(new InstallLocationPicker());
                if (!installer.IsInstalled())
                {
                    // İstemci zaten kurulu başka bir klasördeyse oradaki kopyayı aç (ikinci kurulum yok).
                    if (installer.TryRedirectToInstalled())
                    {
                        // An installed copy was opened from another folder, so this process ends
                        // without showing anything.
                        Shutdown();
                        return;
                    }

                    var target = installer.AskInstallTarget();
                    if (target != null)
                    {
                        var iwin = new Views.InstallProgressWindow(installer, target);
                        // The main app starts only after the wizard raises ContinueRequested.
                        // Returning here keeps the process alive because of the explicit shutdown
                        // mode.
                        iwin.ContinueRequested += () => { iwin.Close(); StartMainApp(settings); };
                        iwin.Show();
                        return; // sihirbaz bitince ana uygulama başlar
                    }
                    // target == null → kullanıcı sihirbazı atladı; devam et.
                }
            }
            catch { /* kurulum denetimi açılışı engellemesin */ }

            try
            {
                var updater = new LauncherUpdateService(Http, settings.ApiBaseUrl);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                // Launcher zaten açıksa güncelleme sorulmaz: bu açılış yalnız açık olanı öne getirir.
                var info = Mutex.TryOpenExisting(SingleInstanceName, out var running) ? null : await updater.CheckAsync(cts.Token);
                running?.Dispose();
                if (info != null)
                {
                    // The third argument is null here, whereas the runtime update path passes
                    // CleanShutdownForUpdate. Continuing closes this window and starts the main
                    // app.
                    var win = new UpdateWindow(updater, info, null);
                    win.ContinueRequested += () => { win.Close(); StartMainApp(settings); };
                    win.Show();
                    return; // istemci açılmadan önce güncelleme ekranı gösterilir
                }
            }
            catch { /* çevrimdışı / hata: istemciyi aç */ }
        }

        // Reached when neither the wizard nor the update window took over, including after a
        // failure in either check above.
        StartMainApp(settings);
    }

    /// <summary>Asıl istemci: login/lobi penceresi ve splash zinciri. Güncelleme kararı verildikten sonra çağrılır.</summary>
    private void StartMainApp(AppSettings settings)
    {
        {

        bool firstInstance;
        // Creating the mutex with initial ownership makes firstInstance true only when no other
        // process held the name; otherwise this process does not own it yet.
        _singleInstanceMutex = new Mutex(true, SingleInstanceName, out firstInstance);
        // Only a language restart or a post-update start may wait, because the old process may
        // still be shutting down. A plain second start gives up at once.
        if (!firstInstance && (IsLangRestart || Environment.GetCommandLineArgs().Contains("--updated-from")))
        {
            // Dil değişimi / güncelleme: eski süreç henüz çıkıyor olabilir — kısa süre bekleyip mutex'i al.
            try { firstInstance = _singleInstanceMutex.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { firstInstance = true; }
            catch { /* kapanmadıysa ikinci istemci açılmasın */ }
        }
        // A plain second start, or a wait that timed out or threw anything other than
        // AbandonedMutexException, signals the owner and exits. An abandoned mutex means the
        // previous owner died without releasing it, and the wait still grants ownership.
        if (!firstInstance)
        {
            try
            {
                // Açık olan örneğe pencereyi öne getirmesini bildir.
                EventWaitHandle.OpenExisting(SingleInstanceName + "_show").Set();
            }
            catch { /* Event yok — yalnız süreci sonlandır */ }
            Shutdown();
            return;
        }

        // Auto-reset named event, so each Set from a second process wakes the listener exactly
        // once. It is created only after this process owns the mutex.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, SingleInstanceName + "_show");
        // Runs in the background so it does not keep the process alive. It blocks on the event and
        // marshals BringExistingToFront onto the UI thread.
        var listener = new Thread(() =>
        {
            while (_showEvent.WaitOne())
            {
                try { Dispatcher.BeginInvoke(new Action(BringExistingToFront)); } catch { /* uygulama kapanıyor */ }
            }
        }) { IsBackground = true, Name = "SingleInstanceListener" };
        listener.Start();
        // From here on, closing the last window ends the process.
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        ShortcutRepair.RunInBackground();
        SessionEpoch.Apply();

        var session = new SessionService();
        var store = new LocalInstallStore();
        var remember = new RememberedSessionStore();
        _userSettings ??= new UserSettingsStore();
        var userSettings = _userSettings;
        // Splash/login dahil ilk ekrandan önce dil tercihi (ilk render'a yetişsin diye senkron okunuyor).
        Loc.English = userSettings.Current.Language == "English";

        // Dil değişimiyle yeniden başlatılan süreç oturum taşır — ama yalnız bu süreç (mutex alımı)
        // başarılıysa tüketiriz.
        var restartSession = new RememberedSessionStore(RestartSessionFile);
        Account? restartAccount = null;
        string? restartApi = null, restartHero = null;
        // The side file is read only by a language-restarted process and is cleared right after in
        // every case, so a stale file left by a failed relaunch cannot sign in a later normal
        // start.
        if (IsLangRestart) { restartAccount = restartSession.Load(); restartApi = restartSession.LoadToken(); restartHero = restartSession.LoadHero2008Token(); }
        restartSession.Clear(); // yetim kalmasın

        // Realms missing a code or an API URL are dropped. If none remain, one default realm is
        // built from the top-level ApiBaseUrl and secret, so the lookups below always have at
        // least one entry.
        var realms = settings.Realms.Where(r => !string.IsNullOrWhiteSpace(r.Code) && !string.IsNullOrWhiteSpace(r.ApiBaseUrl))
            .Select(MapRealm).ToList();
        if (realms.Count == 0)
            realms = new List<AuthRealm> { new()
            {
                Code = "default", Name = "Hero Online",
                ApiBaseUrl = settings.ApiBaseUrl, ApiHmacSecret = settings.ApiHmacSecret,
                Logo = "HeroLogo", Background = "bg", HasSocial = true,
            } };

        // Hero Online 2008 bakım ekranı için okuyucu.
        var hero2008Maint = new Hero2008MaintenanceReader(Http,
            realms.FirstOrDefault(r => string.Equals(r.Code, "hero2008", StringComparison.OrdinalIgnoreCase))?.ApiBaseUrl);

        // Ana kimlik archero; hero2008 ayrı token ile bağlanır.
        var home = realms.FirstOrDefault(r => string.Equals(r.Code, "archero", StringComparison.OrdinalIgnoreCase)) ?? realms[0];
        // Stays null when no realm has the code hero2008. That leaves the second social service
        // and the link, support and referral services unset below.
        var hero = realms.FirstOrDefault(r => string.Equals(r.Code, "hero2008", StringComparison.OrdinalIgnoreCase));

        IAuthService auth;
        IGameCatalog catalog;
        // Demo mode wins over database settings. The database path is chosen only when
        // Database.Host is non-blank, and the API path otherwise.
        if (settings.DemoMode)
        {
            auth = new DemoAuthService();
            catalog = new DemoGameCatalog();
        }
        else if (!string.IsNullOrWhiteSpace(settings.Database?.Host))
        {
            // Postgres-direct: Database.Host doluysa hesap ve oyun sürümleri doğrudan veritabanından.
            var db = new DbConnectionFactory(settings.Database);
            auth = new PostgresAuthService(db, new Security.BcryptPasswordHasher());
            catalog = new PostgresGameCatalog(db);
        }
        else
        {
            // API auth signs in against the archero realm, or the first realm if none matches, and
            // receives the hero2008 realm, possibly null, for its second token.
            auth = new ApiAuthService(Http, home, hero);
            catalog = new StaticGameCatalog();
        }

        var updater = new UpdateService(settings.DemoMode, store, Http);
        var launcher = new GameLauncher(settings.DemoMode);
        var installPicker = new InstallLocationPicker();
        // Games without a code are dropped. If none remain, DefaultGames supplies the built-in
        // entry.
        IReadOnlyList<GameDefinition> games = settings.Games.Where(g => !string.IsNullOrWhiteSpace(g.Code)).Select(MapGame).ToList();
        if (games.Count == 0) games = DefaultGames();
        // The token delegate returns null unless auth is the API service, while Enabled checks the
        // token of whichever auth is in use. Both are evaluated on each call.
        var social = new SocialService(Http, settings.ApiBaseUrl, () => (auth as ApiAuthService)?.SessionToken, settings.ApiHmacSecret)
        {
            Enabled = () => !string.IsNullOrEmpty(auth.SessionToken),
        };
        SocialService? social2008 = null;
        DiscordLinkService? discordLink = null;
        SupportService? support = null;
        ReferralService? referral = null;
        if (hero != null)
        {
            var apiAuth = auth as ApiAuthService;
            // These services need ApiAuthService, so with demo or database auth they stay null
            // even when a hero2008 realm exists.
            if (apiAuth != null)
            {
                social2008 = new SocialService(Http, hero.ApiBaseUrl, () => apiAuth.Hero2008Token, hero.ApiHmacSecret)
                {
                    Enabled = () => !string.IsNullOrEmpty(apiAuth.Hero2008Token),
                };
                discordLink = new DiscordLinkService(apiAuth);
                support = new SupportService(apiAuth);
                referral = new ReferralService(apiAuth);
            }
        }

        // Ses sunucusu.
        var voiceHost = string.IsNullOrWhiteSpace(settings.VoiceHost) ? "203.0.113.10" : settings.VoiceHost.Trim();
        const int voicePort = 65011;
        var voice = new VoiceService(userSettings);
        // Both view models read the token and the display name lazily. The name prefers the active
        // character, then the signed-in username, then a fixed fallback.
        var voiceVm = new VoiceViewModel(voice, voiceHost, voicePort,
            token: () => (auth as ApiAuthService)?.SessionToken,
            name: () => string.IsNullOrWhiteSpace(social.ActiveCharName) ? session.CurrentAccount?.Username ?? "Oyuncu" : social.ActiveCharName!);
        var communityVm = new CommunityViewModel(social, voice, voiceHost, voicePort,
            token: () => (auth as ApiAuthService)?.SessionToken,
            name: () => string.IsNullOrWhiteSpace(social.ActiveCharName) ? session.CurrentAccount?.Username ?? "Oyuncu" : social.ActiveCharName!);

        var savedAccount = remember.Load();
        var savedApiToken = remember.LoadToken();

        bool resumed = false;
        // A session carried over by a language restart takes precedence over the remembered one.
        // Either is resumed only if at least one of its two tokens is non-empty.
        if (restartAccount != null)
        {
            // Dil değişimi: taşınan oturumla devam et, login'e düşmesin.
            if (!string.IsNullOrEmpty(restartApi) || !string.IsNullOrEmpty(restartHero))
            {
                session.SignIn(restartAccount);
                (auth as ApiAuthService)?.RestoreSession(restartApi, restartHero);
                resumed = true;
            }
        }
        if (!resumed && savedAccount != null)
        {
            // Beni-hatırla: saklı oturum (api ya da hero2008) varsa oyuncuyu içeri al.
            if (!string.IsNullOrEmpty(savedApiToken) || !string.IsNullOrEmpty(remember.LoadHero2008Token()))
            {
                session.SignIn(savedAccount);
                (auth as ApiAuthService)?.RestoreSession(savedApiToken, remember.LoadHero2008Token());
                resumed = true;
            }
        }

        // Example: a remembered account whose API and hero2008 tokens are both empty is cleared
        // here, so startSignedIn is false and the login view opens. A token saved without an
        // account is cleared as well.
        if (!resumed)
        {
            if (savedAccount != null)
            {
                // token'sız kayıt: sil → login
                remember.Clear();
            }
            else if (!string.IsNullOrEmpty(savedApiToken))
            {
                // hesapsız token — sessizce temizle
                remember.Clear();
            }
        }

        // The factories build the login and shell view models on demand. Signing out also clears
        // the remembered session and empties both tokens in API auth.
        var mainVm = new MainViewModel(
            loginFactory: () => new LoginViewModel(auth, session, remember),
            shellFactory: () => new ShellViewModel(session, games, catalog, updater, launcher, store, installPicker, auth, social, userSettings,
                quit: () =>
                {
                    ArcGuardHeartbeat.SetLauncherExitReason(ArcGuardHeartbeat.ExitReasons.UserQuit);
                    _tray?.ExitApp();
                }, voice: voiceVm, community: communityVm, hero2008Maint: hero2008Maint, social2008: social2008,
                discord: discordLink, support: support, referral: referral),
            startSignedIn: resumed,
            onSignOut: () => { session.SignOut(); remember.Clear(); (auth as ApiAuthService)?.RestoreSession(null, null); });

        var window = new MainWindow { DataContext = mainVm };
        _session = session; _auth = auth; _remember = remember; _installs = store; _mainVm = mainVm;
        // Routed through the dispatcher so ForceSignOut runs on the UI thread, whichever thread
        // raises the unauthorized callback.
        social.OnUnauthorized = () => Dispatcher.Invoke(mainVm.ForceSignOut);
        // The tray delegates are evaluated on each use, so a changed close-to-tray setting takes
        // effect without rebuilding the tray.
        _tray = new TrayService(window,
            closeToTray: () => userSettings.Current.CloseToTray,
            onSettings: () => Dispatcher.Invoke(mainVm.OpenSettings),
            onSignOut: () => Dispatcher.Invoke(mainVm.ForceSignOut),
            isSignedIn: () => mainVm.IsSignedIn,
            onSupport: () => Dispatcher.Invoke(mainVm.OpenSupport));
        // Oyun başlayınca istemciyi gizle.
        if (launcher is GameLauncher gl)
        {
            gl.GameStarted += () => _tray?.HideToTray();
        }

        _guardTray = new ArcGuardTray(window.Dispatcher, openLauncher: () => _tray?.ShowLauncher());
        // Notices are marshalled onto the window's dispatcher, and any error while showing the
        // alert is swallowed.
        SessionNotice.Received += info => window.Dispatcher.BeginInvoke(() => {
            try { var (title, body) = SessionNotice.Texts(info); ConfirmWindow.Alert(title, body); } catch { }
        });
        // Records Windows shutdown as the exit reason; the quit callback and Restart record their
        // own. On exit, ArcGuard is given up to 1.5 seconds to stop before the guard tray is
        // disposed.
        SessionEnding += (_, _) => ArcGuardHeartbeat.SetLauncherExitReason(ArcGuardHeartbeat.ExitReasons.WindowsShutdown);
        // Kapanırken ArcGuard'ı durdur.
        Exit += (_, _) => { ArcGuardHeartbeat.StopAllForLauncherExit(TimeSpan.FromMilliseconds(1500)); _guardTray?.Dispose(); _guardTray = null; };

        communityVm.Notify += (title, text) => _tray?.Notify(title, text);
        communityVm.OpenAudioSettings = () => Dispatcher.Invoke(mainVm.OpenSettings);

        // Update polling starts only outside demo mode, including after a language restart.
        if (!settings.DemoMode)
            StartRuntimeUpdateWatch(settings, window);

        // A language-restarted process shows the window directly without a splash. The tray,
        // handlers and update watch are already set up above.
        if (IsLangRestart)
        {
            // Dil değişimi: splash'i atla.
            MainWindow = window;
            window.Show();
            window.Activate();
            return;
        }

        var splash = new SplashWindow();
        var shown = false;
        // Called by the splash's Finished event and by the four-second timer. The shown flag makes
        // whichever comes second do nothing, so the window is shown once.
        void ShowMain()
        {
            if (shown) return;
            shown = true;
            MainWindow = window;
            window.Show();
            if (splash.IsVisible) splash.Close();
        }
        splash.Finished += ShowMain;
        splash.Show();

        // Stops itself on its first tick, so it acts as a one-shot fallback if the splash never
        // finishes.
        var fallback = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        fallback.Tick += (_, _) => { fallback.Stop(); ShowMain(); };
        fallback.Start();
        }
    }

    /// <summary>Çalışırken güncelleme denetimi: 90 sn sonra bir kez, ardından 30 dakikada bir.</summary>
private void StartRuntimeUpdateWatch(AppSettings settings, Window window)
{
    // One update service instance is shared by both timers.
    var updater = new LauncherUpdateService(Http, settings.ApiBaseUrl);

    // İlk kontrol: yaklaşık 90 sn sonra tek sefer.
    var quick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(90) };
    // The sender is cast back to stop this timer, so the quick check runs once. The periodic timer
    // runs independently, so its first tick comes 30 minutes after start.
    quick.Tick += async (s, _) =>
    {
        ((DispatcherTimer)s!).Stop();
        await CheckForUpdateAndNotifyAsync(updater, window);
    };
    quick.Start();

    var periodic = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
    periodic.Tick += async (_, _) => await CheckForUpdateAndNotifyAsync(updater, window);
    periodic.Start();
}

/// <summary>
/// Every error, including the eight-second timeout, is swallowed, so a failed check just waits for
/// the next tick.
/// </summary>
private async Task CheckForUpdateAndNotifyAsync(LauncherUpdateService updater, Window window)
{
    try
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var info = await updater.CheckAsync(cts.Token);
        // Nothing happens when there is no update or the version was already announced. Example:
        // once 1.2.0 is announced, later ticks returning 1.2.0 are ignored until the field is
        // cleared.
        if (info == null || info.Version == _notifiedUpdateVersion) return;
        _notifiedUpdateVersion = info.Version;
        // While the heartbeat is active, updating right away would also close the running game, as
        // the prompt text warns. So only a tray notice is shown, and the prompt waits for the
        // user's click.
        if (ArcGuardHeartbeat.IsActive)
        {
            _tray?.NotifyUpdate(info.Version, () => PromptAndApplyUpdate(updater, info, window));
            return;
        }
        AutoApplyUpdate(updater, info, window);
    }
    catch { /* çevrimdışı / hata */ }
}

    /// <summary>ArcGuard açık değilken güncelleme penceresini doğrudan gösterir.</summary>
    private void AutoApplyUpdate(LauncherUpdateService updater, LauncherUpdateInfo info, Window window)
    {
        // Invoke creates the window on the window's UI thread. A failure clears the announced
        // version so the next tick tries again.
        window.Dispatcher.Invoke(() =>
        {
            try
            {
                var uw = new UpdateWindow(updater, info, CleanShutdownForUpdate);
                // Continuing without updating clears the announced version, so the same version is
                // offered again on a later check.
                uw.ContinueRequested += () => { try { uw.Close(); } catch { } _notifiedUpdateVersion = null; };
                uw.Show();
            }
            catch { _notifiedUpdateVersion = null; }
        });
    }

    /// <summary>Kullanıcıya sorup güncelleme penceresini açar.</summary>
    private void PromptAndApplyUpdate(LauncherUpdateService updater, LauncherUpdateInfo info, Window window)
    {
        window.Dispatcher.Invoke(() =>
        {
            // The launcher is restored and activated first, since it may be hidden in the tray
            // when the notice is clicked.
            try { window.Show(); window.WindowState = WindowState.Normal; window.Activate(); } catch { }
            // The heartbeat is checked again at click time. If it is still active, the user must
            // confirm, and declining clears the announced version. If it is no longer active, a
            // yes/no box is shown instead, and declining keeps the version marked, so later checks
            // stay silent about it.
            if (ArcGuardHeartbeat.IsActive && !ConfirmWindow.Ask(Loc.T("İstemci yeniden başlatılsın mı?"),
                string.Format(Loc.T("Yeni sürüm {0} hazır. Hero Online 2008 açıkken istemci güncellenirse açık oyun da kapanır (ArcGuard koruması). İstersen oyunu kapattıktan sonra güncelle."), info.Version),
                Loc.T("Yine de Güncelle"), danger: false))
            {
                _notifiedUpdateVersion = null;
                return;
            }
            else if (!ArcGuardHeartbeat.IsActive && MessageBox.Show(window, string.Format(Loc.T("Yeni sürüm {0} hazır.\n\nŞimdi güncellensin mi? İstemci kapanıp güncellenecek ve yeniden açılacak."), info.Version),
                Loc.T("Güncelleme"), MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                return;
            var uw = new UpdateWindow(updater, info, CleanShutdownForUpdate) { Owner = window };
            uw.ContinueRequested += () => { try { uw.Close(); } catch { } };
            uw.Show();
        });
    }

    /// <summary>Güncelleme için istemciyi kapatır.</summary>
    private void CleanShutdownForUpdate()
    {
        // Uses the tray's exit path when the tray exists; otherwise a plain shutdown.
        if (_tray != null) _tray.ExitApp(); else Shutdown();
    }

    /// <summary>Açık launcher'ı öne getirir — tray'da gizliyse de.</summary>
    private void BringExistingToFront()
    {
        var w = MainWindow;
        if (w == null) return;
        if (!w.IsVisible) w.Show();              // tray'da gizliyse geri getir
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
        w.Topmost = true;                        // bazı oturumlarda düz Activate() reddedilir → Topmost ile paketle
        w.Topmost = false;                       // sadece öne getir
        w.Focus();
    }

    /// <summary>
    /// Does nothing if the current application object is not an App.
    /// </summary>
    public static void SwitchLanguage(string language)
    {
        if (Current is App app) app.SwitchLanguageCore(language);
    }

    /// <summary>Dil tercihi; istemci bir kez kapatılıp yeniden açılır.</summary>
    private void SwitchLanguageCore(string language)
    {
        // Any value other than "English" counts as Turkish and is normalized to that exact
        // spelling before saving.
        var wantEn = language == "English";
        language = wantEn ? "English" : "Türkçe";

        _userSettings ??= new UserSettingsStore();
        var store = _userSettings;
        // The requested language is already active, so only the stored preference is brought in
        // line and no restart happens.
        if (wantEn == Loc.English)
        {
            if (store.Current.Language != language) { store.Current.Language = language; store.Save(); }
            return;
        }
        if (_restarting) return;

        store.Current.Language = language;
        store.Save();
        SyncHero2008Language(wantEn); // Hero Online 2008 istemcisinin dilini de eşitle

        // If the heartbeat is active and the user declines, the new language and the hero2008
        // option stay saved and apply on the next start.
        if (ArcGuardHeartbeat.IsActive
            && !ConfirmWindow.Ask(Loc.T("İstemci yeniden başlatılsın mı?"),
                Loc.T("Hero Online 2008 açıkken istemci yeniden başlatılırsa açık oyun da kapanır (ArcGuard koruması). Yeni dil, istemci bir sonraki açılışında da uygulanır."),
                Loc.T("Yeniden Başlat"), danger: false))
            return;
        // The session must be written before Restart releases the mutex and exits.
        SaveRestartSession();
        Restart();
    }

    /// <summary>Hero Online 2008 istemcisinin kendi ayarları (aynı dil tercihini paylaşsın diye).</summary>
    private void SyncHero2008Language(bool english)
    {
        try
        {
            // The folder comes from the install store set in StartMainApp. Before that, or without
            // a hero2008 install, nothing is written.
            var dir = _installs?.Get("hero2008")?.Dir;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
            var opts = Hero2008Options.Load(dir);
            var want = english ? "en" : "tr";
            // Skips the write when the option already matches, for example "en" requested and "en"
            // stored.
            if (opts.Language == want) return;
            opts.Language = want;
            opts.Save(dir);
        }
        catch { /* istemci ayarı yazılamazsa yok say */ }
    }

    /// <summary>Dil değişimiyle yeniden başlatmada oturumu geçici dosyaya kaydeder.</summary>
    private void SaveRestartSession()
    {
        try
        {
            // Cleared first so no older session survives when nothing is written below.
            var store = new RememberedSessionStore(RestartSessionFile);
            store.Clear();
            if (_mainVm == null || !_mainVm.IsSignedIn) return;
            var account = _session?.CurrentAccount;
            var token = _auth?.SessionToken;
            var heroToken = _auth?.Hero2008Token;
            // Needs an account and at least one non-empty token; with both tokens empty there is
            // nothing to resume.
            if (account == null || (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(heroToken))) return;
            // Hatırlanan oturum zaten aynı hesabı içeri alıyorsa geçici dosya yazma.
            var normal = _remember?.Load();
            // The new process resumes the remembered session on its own when it holds the same
            // account id and an API token, so a side file would only duplicate it.
            if (normal != null && normal.Id == account.Id && !string.IsNullOrEmpty(_remember?.LoadToken())) return;
            store.Save(account, token, heroToken);
        }
        catch { /* kaydetme hatası yeniden başlatmayı engellemesin */ }
    }

    private void Restart()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;

        // Any existing --lang-restart flags are dropped and a single one is appended later, so
        // repeated switches never stack the flag.
        var args = Environment.GetCommandLineArgs().Skip(1)
            .Where(a => !string.Equals(a, LangRestartArg, StringComparison.OrdinalIgnoreCase)).ToList();
        // Under the dotnet host the process path is the host itself, so the app's assembly path
        // goes first to relaunch the same app.
        if (string.Equals(Path.GetFileNameWithoutExtension(exe), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var dll = typeof(App).Assembly.Location;
            if (!string.IsNullOrEmpty(dll)) args.Insert(0, dll);
        }
        args.Add(LangRestartArg);

        // The mutex is released before the child starts, so the child's 15-second wait can acquire
        // it once this process leaves. ReleaseMutex throws when the calling thread does not own
        // the mutex, and that is ignored.
        _restarting = true;
        try { _singleInstanceMutex?.ReleaseMutex(); } catch { /* mutex alınmadıysa sorun değil */ }
        try { _singleInstanceMutex?.Dispose(); } catch { }
        _singleInstanceMutex = null;

        try
        {
            // Each argument is added separately through ArgumentList, so values containing spaces
            // reach the child intact.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
            foreach (var a in args) psi.ArgumentList.Add(a);
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            _restarting = false;
            MessageBox.Show(Loc.T("İstemci yeniden başlatılamadı. Dil değişikliği bir sonraki açılışta uygulanacak.") + "\n\n" + ex.Message, "Torsario Games Client", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The exit reason is recorded only once the child process has started.
        ArcGuardHeartbeat.SetLauncherExitReason(ArcGuardHeartbeat.ExitReasons.Language);
        if (_tray != null) _tray.ExitApp(); else Shutdown();
    }

    /// <summary>
    /// A blank name falls back to the code, and a null secret becomes an empty string.
    /// </summary>
    private static AuthRealm MapRealm(RealmSettings r) => new()
    {
        Code = r.Code,
        Name = string.IsNullOrWhiteSpace(r.Name) ? r.Code : r.Name,
        ApiBaseUrl = r.ApiBaseUrl,
        ApiHmacSecret = r.ApiHmacSecret ?? "",
        Logo = r.Logo,
        Background = r.Background,
        HasSocial = r.HasSocial,
    };

    /// <summary>
    /// Tagline comes from Loc.Pick over the two texts, and a blank mode becomes "full". This runs
    /// in StartMainApp after Loc.English is set.
    /// </summary>
    private static GameDefinition MapGame(GameSettings g) => new()
    {
        Code = g.Code,
        Name = g.Name,
        Accent = g.Accent,
        Tagline = Loc.Pick(g.Tagline, g.TaglineEn),
        ManifestUrl = g.ManifestUrl,
        ExecutablePath = g.ExecutablePath,
        LaunchArguments = g.LaunchArguments,
        InstallPath = g.InstallPath,
        InstallFolderName = g.InstallFolderName,
        ExeRelative = g.ExeRelative,
        Mode = string.IsNullOrWhiteSpace(g.Mode) ? "full" : g.Mode,
        WebInfoUrl = g.WebInfoUrl,
        SplashLogo = g.SplashLogo,
        SplashLine1 = g.SplashLine1,
        SplashLine2 = g.SplashLine2,
        SplashInline = g.SplashInline,
        Family = g.Family,
        InstallKey = g.InstallKey,
        StaffOnly = g.StaffOnly,
    };

    /// <summary>
    /// Used only when the settings list no game with a code; every value here is fixed.
    /// </summary>
    private static IReadOnlyList<GameDefinition> DefaultGames() => new List<GameDefinition>
    {
        new()
        {
            Code = "hero",
            Name = "Hero Online",
            Accent = "#E8A13A",
            Tagline = Loc.T("Efsane geri dönüyor."),
            Mode = "web",
            WebInfoUrl = "https://games.portal.example/heroonline",
            InstallFolderName = "Hero Online",
            ExeRelative = "Hero.exe",
            LaunchArguments = "!TianDiHuangLauncher~# XPROCESS 203.0.113.10 63002",
        },
    };

    /// <summary>
    /// A missing file or a null deserialization result silently falls back to demo mode, while a
    /// read or parse error shows a warning first. Property names match case-insensitively.
    /// </summary>
    private static AppSettings LoadSettings()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var loaded = JsonSerializer.Deserialize<AppSettings>(json, options);
                if (loaded != null) return loaded;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(Loc.T("appsettings.json okunamadı, demo moduna geçiliyor.") + "\n\n" + ex.Message,
                "Torsario Games Client", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        return new AppSettings { DemoMode = true };
    }

    /// <summary>
    /// Marking the exception handled keeps the app running after the message. Only exceptions
    /// raised on the dispatcher's thread arrive here.
    /// </summary>
    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(Loc.T("Beklenmeyen bir hata oluştu:") + "\n\n" + e.Exception.Message,
            "Torsario Games Client", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }
}
