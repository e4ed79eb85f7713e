namespace Torsario.Launcher.Abstractions;

public interface IPasswordHasher
{
    string Hash(string password);
    /// <summary>
    /// Verify takes the plain password and a string previously produced by Hash.
    /// </summary>
    bool Verify(string password, string hash);
}
