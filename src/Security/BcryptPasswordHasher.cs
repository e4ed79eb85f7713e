/*
 * Hashes and checks passwords with BCrypt; Verify returns false instead of throwing when the
 * stored hash is malformed or checking fails.
 */
using Torsario.Launcher.Abstractions;

namespace Torsario.Launcher.Security;

// BCrypt, work factor 11.
public sealed class BcryptPasswordHasher : IPasswordHasher
{
    private const int WorkFactor = 11;

    public string Hash(string password) => BCrypt.Net.BCrypt.HashPassword(password, WorkFactor);

    public bool Verify(string password, string hash)
    {
        try { return BCrypt.Net.BCrypt.Verify(password, hash); }
        catch { return false; }
    }
}
