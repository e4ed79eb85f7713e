using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Media;
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.ViewModels;

// Drives the login screen: sign in / sign up, then hands off an Account to the shell.
public sealed class LoginViewModel : ObservableObject
{
    /// <summary>
    /// The auth service is reached for login and register, and it supplies the session and 2008
    /// tokens that RememberOrForget stores after a successful sign-in.
    /// </summary>
    private readonly IAuthService _auth;
    private readonly ISessionService _session;
    private readonly RememberedSessionStore _remember;

    // Multi-account persistence: remembered sign-ins are mirrored into SavedAccounts so the user
    // can swap between profiles on this PC without retyping anything.
    // Kept apart from the auto-login store so signing into a second account doesn't evict the first.
    private readonly SavedAccountsStore _saved = new();
    public ObservableCollection<SavedAccountsStore.Entry> SavedAccounts { get; } = new();

    private bool _isAccountListOpen;

    public bool HasSavedAccounts => SavedAccounts.Count > 0;

    public bool IsAccountListOpen
    {
        get => _isAccountListOpen;
        set => SetProperty(ref _isAccountListOpen, value);
    }

    public RelayCommand ToggleAccountListCommand { get; }
    public RelayCommand UseSavedAccountCommand { get; }
    public RelayCommand RemoveSavedAccountCommand { get; }

    private void ReloadSavedAccounts()
    {
        SavedAccounts.Clear();
        foreach (var entry in _saved.Load())
            SavedAccounts.Add(entry);
        // HasSavedAccounts is computed from the collection and raises nothing by itself, so it is
        // re-announced after every reload.
        OnPropertyChanged(nameof(HasSavedAccounts));
        // An empty list closes the dropdown so it can't stay open with no entries in it.
        if (!HasSavedAccounts)
            IsAccountListOpen = false;
    }

    private void UseSavedAccount(SavedAccountsStore.Entry? e)
    {
        if (e == null) return;
        IsAccountListOpen = false;
        ErrorMessage = null;

        // Token sign-in: with a saved portal token and/or 2008 token the session is restored
        // directly, without calling /login.
        var portalToken = e.PlainToken;
        var hero2008Token = e.PlainHero2008Token;
        // The fallback below runs only when both tokens are empty. Having either token is enough
        // to restore the session.
        if (string.IsNullOrEmpty(portalToken) && string.IsNullOrEmpty(hero2008Token))
        {
            // No tokens saved for this account: fall back to a normal login prefilled with the
            // username so the user only has to retype the password.
            Username = e.Username;
            // The user is not signed in here. Only the username is filled in, and the password
            // field is left as it was.
            return;
        }

        var account = e.ToAccount();
        // Only ApiAuthService gets the tokens pushed back into it. Other IAuthService
        // implementations skip straight to the session sign-in.
        if (_auth is Services.ApiAuthService api)
            api.RestoreSession(portalToken, hero2008Token);
        _session.SignIn(account);
        // Both stores are rewritten whatever RememberMe says, so the picked account becomes the
        // auto-login one and its saved entry is refreshed.
        _remember.Save(account, portalToken, hero2008Token);
        _saved.Upsert(account, portalToken, hero2008Token);
        // This is raised last, after both stores are written.
        LoginSucceeded?.Invoke();
    }

    private void RemoveSavedAccount(SavedAccountsStore.Entry? e)
    {
        if (e == null) return;
        // Saved entries are keyed by username. Only the saved list changes here; the auto-login
        // store is left as it is.
        _saved.Remove(e.Username);
        ReloadSavedAccounts();
    }

    // The login view offers no realm choice.
    public IReadOnlyList<object> RealmChoices { get; } = Array.Empty<object>();

    public event Action? LoginSucceeded;

    public bool HasRealmChoice => false;

    public ImageSource? BackgroundImage => Branding.BackgroundByName("bg");
    public ImageSource? BackgroundImage2008 => Branding.BackgroundByName("bg2008");

    private string _username = "";
    public string Username { get => _username; set => SetProperty(ref _username, value); }

    private string _password = "";
    public string Password { get => _password; set => SetProperty(ref _password, value); }

    private string _email = "";
    public string Email { get => _email; set => SetProperty(ref _email, value); }

    // Real name + surname, asked at sign-up.
    private string _firstName = "";
    public string FirstName { get => _firstName; set => SetProperty(ref _firstName, value); }

    private string _lastName = "";
    public string LastName { get => _lastName; set => SetProperty(ref _lastName, value); }

    // Optional referral code from a friend, entered at sign-up only. Kept locally until the first
    // sign-in from this PC.
    private string _referralCode = "";
    public string ReferralCode { get => _referralCode; set => SetProperty(ref _referralCode, value); }

    private readonly PendingReferralStore _pendingReferral = new();

    // Default on so users do not have to re-enter their password after every launcher start.
    private bool _rememberMe = true;
    public bool RememberMe { get => _rememberMe; set => SetProperty(ref _rememberMe, value); }

    private bool _isRegisterMode;
    public bool IsRegisterMode
    {
        get => _isRegisterMode;
        set
        {
            // SetProperty returns true only on a real change, so the mode-dependent texts are
            // re-announced only when the mode flips.
            if (SetProperty(ref _isRegisterMode, value))
            {
                OnPropertyChanged(nameof(IsLoginMode));
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(Subtitle));
                OnPropertyChanged(nameof(PrimaryActionText));
                OnPropertyChanged(nameof(ToggleText));
            }
        }
    }

    public bool IsLoginMode => !IsRegisterMode;

    public string Title => IsRegisterMode ? Loc.T("HESAP OLUŞTUR") : Loc.T("GİRİŞ YAP");
    public string Subtitle => IsRegisterMode ? Loc.T("Yeni bir Torsario hesabı oluştur.") : Loc.T("Devam etmek için hesabınla giriş yap.");
    public string PrimaryActionText => IsRegisterMode ? Loc.T("KAYIT OL") : Loc.T("GİRİŞ YAP");
    public string ToggleText => IsRegisterMode ? Loc.T("Zaten hesabın var mı? Giriş yap") : Loc.T("Hesabın yok mu? Kayıt ol");

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(IsNotBusy)); } }
    public bool IsNotBusy => !IsBusy;

    private string? _errorMessage;
    public string? ErrorMessage { get => _errorMessage; set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // Set when the account still needs e-mail verification; the UI then asks the user to verify.
    private bool _isVerificationPending;
    public bool IsVerificationPending { get => _isVerificationPending; set { if (SetProperty(ref _isVerificationPending, value)) OnPropertyChanged(nameof(IsCredentialFormVisible)); } }

    // "Forgot password" swaps the credential fields for an e-mail box + send button.
    private bool _isForgotMode;
    public bool IsForgotMode { get => _isForgotMode; set { if (SetProperty(ref _isForgotMode, value)) OnPropertyChanged(nameof(IsCredentialFormVisible)); } }

    public bool IsCredentialFormVisible => !IsVerificationPending && !IsForgotMode;

    private string _forgotEmail = "";
    public string ForgotEmail { get => _forgotEmail; set => SetProperty(ref _forgotEmail, value); }

    private string _forgotUsername = "";
    public string ForgotUsername { get => _forgotUsername; set => SetProperty(ref _forgotUsername, value); }

    private string? _forgotMessage;
    public string? ForgotMessage { get => _forgotMessage; set { if (SetProperty(ref _forgotMessage, value)) OnPropertyChanged(nameof(HasForgotMessage)); } }
    public bool HasForgotMessage => !string.IsNullOrEmpty(ForgotMessage);

    private string? _verificationMessage;
    public string? VerificationMessage { get => _verificationMessage; set => SetProperty(ref _verificationMessage, value); }

    public AsyncRelayCommand LoginCommand { get; }
    public AsyncRelayCommand RegisterCommand { get; }
    public AsyncRelayCommand SubmitCommand { get; }
    public RelayCommand ToggleModeCommand { get; }

    // Verification-state actions.
    public AsyncRelayCommand ResendCommand { get; }
    public RelayCommand BackToLoginCommand { get; }
    public RelayCommand ShowForgotCommand { get; }
    public AsyncRelayCommand ForgotSubmitCommand { get; }

    public LoginViewModel(IAuthService auth, ISessionService session, RememberedSessionStore remember)
    {
        _auth = auth;
        _session = session;
        _remember = remember;

        LoginCommand = new AsyncRelayCommand(LoginAsync, () => !IsBusy);
        RegisterCommand = new AsyncRelayCommand(RegisterAsync, () => !IsBusy);
        SubmitCommand = new AsyncRelayCommand(SubmitAsync, () => !IsBusy);
        ToggleModeCommand = new RelayCommand(ToggleMode, () => !IsBusy);
        ResendCommand = new AsyncRelayCommand(ResendAsync, () => !IsBusy);
        BackToLoginCommand = new RelayCommand(BackToLogin, () => !IsBusy);
        ShowForgotCommand = new RelayCommand(ShowForgot, () => !IsBusy);
        ForgotSubmitCommand = new AsyncRelayCommand(ForgotSubmitAsync, () => !IsBusy);

        ToggleAccountListCommand = new RelayCommand(() => IsAccountListOpen = !IsAccountListOpen);
        UseSavedAccountCommand = new RelayCommand(p => UseSavedAccount(p as SavedAccountsStore.Entry));
        RemoveSavedAccountCommand = new RelayCommand(p => RemoveSavedAccount(p as SavedAccountsStore.Entry));

        ReloadSavedAccounts();
    }

    private void ToggleMode()
    {
        ErrorMessage = null;
        IsRegisterMode = !IsRegisterMode;
    }

    /// <summary>
    /// The form has one submit button, and it is routed by the current mode.
    /// </summary>
    private Task SubmitAsync() => IsRegisterMode ? RegisterAsync() : LoginAsync();

    private async Task LoginAsync()
    {
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            // The username is trimmed and the password is passed exactly as typed, so spaces in it
            // still count.
            var result = await _auth.LoginAsync(Username.Trim(), Password);
            // A success that carries no Account falls through to the verification and error
            // branches.
            if (result.Success && result.Account is not null)
            {
                // Auto-login token for the game client, derived from the password.
                result.Account.GameLoginToken = HeroLoginToken.Make(Password);
                _session.SignIn(result.Account);
                // This has to follow the login call because RememberOrForget reads the tokens the
                // auth service holds after it.
                RememberOrForget(result.Account);
                LoginSucceeded?.Invoke();
            }
            else if (result.RequiresVerification)
            {
                IsVerificationPending = true;
                VerificationMessage = result.Error ?? Loc.T("Bu hesabın e-postası doğrulanmamış.");
            }
            else
            {
                ErrorMessage = result.Error ?? Loc.T("Giriş başarısız.");
            }
        }
        catch (Exception)
        {
            // Any exception from the auth call gets this single message. IsBusy is still reset in
            // finally.
            ErrorMessage = Loc.T("Sunuculara şu an erişilemiyor. Lütfen birazdan tekrar dene.");
        }
        finally { IsBusy = false; }
    }

    // Remember me on: keep the account and its tokens; off: forget the remembered sign-in.
    private void RememberOrForget(Models.Account account)
    {
        // The tokens are read from the auth service at this moment. Turning RememberMe off clears
        // only the auto-login store, and the saved-accounts list keeps its entries.
        if (RememberMe) { _remember.Save(account, _auth.SessionToken, _auth.Hero2008Token); _saved.Upsert(account, _auth.SessionToken, _auth.Hero2008Token); }
        else { _remember.Clear(); }
    }

    private async Task RegisterAsync()
    {
        ErrorMessage = null;

        // Client-side username rule: 4-18 chars, letters (both cases) and digits only.
        if (!Regex.IsMatch(Username.Trim(), "^[A-Za-z0-9]{4,18}$"))
        {
            ErrorMessage = Loc.T("Kullanıcı adı 4-18 karakter olmalı ve yalnızca harf ve rakam içerebilir.");
            return;
        }

        // Client-side name check: letters, spaces, hyphen or apostrophe, 2-40 chars.
        if (!IsRealNameValid(FirstName))
        {
            ErrorMessage = Loc.T("Lütfen geçerli bir isim gir (2-40 harf).");
            return;
        }
        if (!IsRealNameValid(LastName))
        {
            ErrorMessage = Loc.T("Lütfen geçerli bir soyisim gir (2-40 harf).");
            return;
        }

        // Normalize the optional code and reject anything that isn't a complete valid code.
        var refCode = Services.ReferralCode.Normalize(ReferralCode, out var refValid);
        if (refCode.Length > 0 && !refValid)
        {
            ErrorMessage = Loc.T("Referans kodu geçersiz. 8 karakterlik kodu kontrol et ya da alanı boş bırak.");
            return;
        }

        IsBusy = true;
        try
        {
            // The names and e-mail are trimmed and the password is not. The e-mail gets no format
            // check on this side.
            var result = await _auth.RegisterAsync(Username.Trim(), Email.Trim(), Password, FirstName.Trim(), LastName.Trim());
            // A new account that must verify its e-mail gets no session yet; the user is waiting on
            // a confirmation link.
            if (result.RequiresVerification)
            {
                IsVerificationPending = true;
                VerificationMessage = result.Error ?? Loc.T("Hesabın oluştu. E-postana gelen bağlantıyı onayla.");
                // Keep the code locally for the first sign-in rather than attaching it to the register call.
                if (refCode.Length > 0)
                {
                    // The code is keyed by the trimmed username, which is the same key the
                    // referral screen uses when it later tries to attach it.
                    _pendingReferral.Set(Username.Trim(), refCode);
                    VerificationMessage += "\n\n" + string.Format(Loc.T("Referans kodu {0}, bu bilgisayardan ilk girişinde hesabına eklenecek."), refCode);
                    // The field is cleared only on this path, once the code has been stored.
                    ReferralCode = "";
                }
            }
            else if (result.Success && result.Account is not null)
            {
                // Auto-login path: sign straight in with the game login token.
                result.Account.GameLoginToken = HeroLoginToken.Make(Password);
                _session.SignIn(result.Account);
                RememberOrForget(result.Account);
                // The code is stored for this username before LoginSucceeded fires.
                if (refCode.Length > 0) _pendingReferral.Set(Username.Trim(), refCode); // attached at this first sign-in
                LoginSucceeded?.Invoke();
            }
            else
            {
                ErrorMessage = result.Error ?? Loc.T("Kayıt başarısız.");
            }
        }
        catch (Exception)
        {
            ErrorMessage = Loc.T("Sunuculara şu an erişilemiyor. Lütfen birazdan tekrar dene.");
        }
        finally { IsBusy = false; }
    }

    // A loose, locale-agnostic name check: 2-40 chars of letters plus spaces, hyphens and apostrophes.
    private static bool IsRealNameValid(string? v)
    {
        var s = (v ?? "").Trim();
        // The length is counted after trimming, so "Al" passes and " A " fails.
        if (s.Length is < 2 or > 40) return false;
        foreach (var ch in s)
        {
            // Each UTF-16 char is checked on its own. Non-Latin letters such as "Ş" pass, while
            // digits and surrogate halves fail.
            if (!(char.IsLetter(ch) || ch == ' ' || ch == '\'' || ch == '-')) return false;
        }
        return true;
    }

    private async Task ResendAsync()
    {
        IsBusy = true;
        try
        {
            // The server's reply replaces the verification text entirely.
            VerificationMessage = await _auth.ResendVerificationAsync(Username.Trim(), Email.Trim());
        }
        catch (Exception)
        {
            VerificationMessage = Loc.T("Sunuculara şu an erişilemiyor.");
        }
        finally { IsBusy = false; }
    }

    private void BackToLogin()
    {
        // Username, password and e-mail are kept so the user can log straight in. The
        // forgot-password fields also stay for next time.
        IsVerificationPending = false;
        VerificationMessage = null;
        IsForgotMode = false;
        ForgotMessage = null;
        ErrorMessage = null;
        FirstName = "";
        LastName = "";
        ReferralCode = "";
        IsRegisterMode = false;
    }

    private void ShowForgot()
    {
        ErrorMessage = null;
        ForgotMessage = null;
        // Convenience: prefill from whatever was typed on the register/login form.
        if (string.IsNullOrWhiteSpace(ForgotEmail) && Email.Contains('@')) ForgotEmail = Email;
        if (string.IsNullOrWhiteSpace(ForgotUsername) && !string.IsNullOrWhiteSpace(Username)) ForgotUsername = Username;
        IsForgotMode = true;
    }

    private async Task ForgotSubmitAsync()
    {
        var email = ForgotEmail.Trim();
        var username = ForgotUsername.Trim();
        // The username is checked first, so only one problem is reported at a time.
        if (string.IsNullOrWhiteSpace(username)) { ForgotMessage = Loc.T("Lütfen kullanıcı adını gir."); return; }
        // The only e-mail check is the presence of '@'.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) { ForgotMessage = Loc.T("Lütfen geçerli bir e-posta adresi gir."); return; }

        IsBusy = true;
        try
        {
            // The server's reply is shown as is.
            ForgotMessage = await _auth.RequestPasswordResetAsync(email, username);
        }
        catch (Exception)
        {
            ForgotMessage = Loc.T("Sunuculara şu an erişilemiyor. Lütfen birazdan tekrar dene.");
        }
        finally { IsBusy = false; }
    }
}
