using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.ViewModels;

// Top-level view model: shows the login screen until signed in, then the main shell.
public sealed class MainViewModel : ObservableObject
{
    private readonly Func<LoginViewModel> _loginFactory;
    private readonly Func<ShellViewModel> _shellFactory;
    private readonly Action? _onSignOut;
    private object _currentViewModel;

    // startSignedIn lets the app skip the login screen when a remembered session was restored.
    public MainViewModel(Func<LoginViewModel> loginFactory, Func<ShellViewModel> shellFactory, bool startSignedIn = false, Action? onSignOut = null)
    {
        _loginFactory = loginFactory;
        _shellFactory = shellFactory;
        _onSignOut = onSignOut;
        // Chooses the first screen. Both paths wire the event handlers, so the constructor needs
        // no subscriptions of its own.
        if (startSignedIn) ShowShell();
        else ShowLogin();
    }

    public object CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetProperty(ref _currentViewModel, value);
    }

    private void ShowLogin()
    {
        var login = _loginFactory();
        login.LoginSucceeded += OnLoginSucceeded;
        CurrentViewModel = login;
    }

    private void OnLoginSucceeded()
    {
        // Detach from the discarded login before switching, so a repeated raise from it cannot
        // build a second shell.
        if (CurrentViewModel is LoginViewModel login)
            login.LoginSucceeded -= OnLoginSucceeded;

        ShowShell();
    }

    private void ShowShell()
    {
        var shell = _shellFactory();
        shell.LogoutRequested += OnLogoutRequested;
        shell.SessionExpired += OnSessionExpired;
        CurrentViewModel = shell;
    }

    // Forced sign-out because the server's session is gone. Unlike a voluntary logout, the saved
    // account's tokens are forgotten and the login screen opens with an explanation.
    // username prefills the form so they only retype the password.
    private void OnSessionExpired(string? username, string? message)
    {
        // Ignore a report from a shell that is no longer current, so a late duplicate does
        // nothing.
        if (CurrentViewModel is not ShellViewModel shell) return;
        // Detach both handlers before shutting down, so nothing the old shell raises afterwards
        // reaches this view model.
        shell.LogoutRequested -= OnLogoutRequested;
        shell.SessionExpired -= OnSessionExpired;
        shell.Shutdown();
        _onSignOut?.Invoke();
        // A blank name leaves the saved tokens as they are.
        if (!string.IsNullOrWhiteSpace(username))
            new Torsario.Launcher.Services.SavedAccountsStore().ForgetTokens(username);

        ShowLogin();
        if (CurrentViewModel is LoginViewModel login)
        {
            if (!string.IsNullOrWhiteSpace(username)) login.Username = username;
            // A blank message falls back to the localized default text.
            login.ErrorMessage = string.IsNullOrWhiteSpace(message) ? Torsario.Launcher.Infrastructure.Loc.T("Oturumun sona erdi. Lütfen tekrar giriş yap.") : message;
        }
    }

    private void OnLogoutRequested()
    {
        // Unlike ForceSignOut, this still runs the sign-out callback and reopens login when no
        // shell is current.
        if (CurrentViewModel is ShellViewModel shell)
        {
            shell.LogoutRequested -= OnLogoutRequested;
            shell.SessionExpired -= OnSessionExpired;
            shell.Shutdown();
        }

        _onSignOut?.Invoke();
        ShowLogin();
    }

    // Tear the signed-in shell down and return to the login card without needing the title
    // bar's logout button.
    public void ForceSignOut()
    {
        if (CurrentViewModel is not ShellViewModel shell) return;
        shell.LogoutRequested -= OnLogoutRequested;
        shell.SessionExpired -= OnSessionExpired;
        shell.Shutdown();
        _onSignOut?.Invoke();
        ShowLogin();
    }

    // Title bar links straight into the settings page.
    public void OpenSettings()
    {
        if (CurrentViewModel is ShellViewModel shell) shell.OpenSettings();
    }

    // Title bar links into the support page.
    public void OpenSupport()
    {
        if (CurrentViewModel is ShellViewModel shell) shell.OpenSupport(false);
    }

    public bool IsSignedIn => CurrentViewModel is ShellViewModel;
}
