/*
 * Keeps the signed-in account in memory only: SignIn replaces any previous account without checks,
 * and SignOut resets it to null.
 */
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Models;

namespace Torsario.Launcher.Services;

public sealed class SessionService : ISessionService
{
    public Account? CurrentAccount { get; private set; }

    public void SignIn(Account account)
    {
        CurrentAccount = account;
    }

    public void SignOut()
    {
        CurrentAccount = null;
    }
}
