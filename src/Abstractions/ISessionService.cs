using Torsario.Launcher.Models;

namespace Torsario.Launcher.Abstractions;

public interface ISessionService
{
    /// <summary>
    /// This is null while nobody is signed in; SignIn sets it and SignOut clears it.
    /// </summary>
    Account? CurrentAccount { get; }
    void SignIn(Account account);
    void SignOut();
}
