using System.IO;
using System.Text.Json;
using Torsario.Launcher.Models;

namespace Torsario.Launcher.Services;

public sealed class RememberedSessionStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _file;
    /// <summary>
    /// Default file. The other constructor lets further stores live in the same folder under other
    /// names.
    /// </summary>
    public RememberedSessionStore() : this("session.json") { }
    private readonly object _lock = new();
    public RememberedSessionStore(string fileName)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "TorsarioGames", "Launcher");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, fileName);
    }

    private sealed class RememberedAccount
    {
        public string Username { get; set; } = "";
        public long Id { get; set; }
        public string? Email { get; set; }
        public int UserType { get; set; }
        public int Hero2008UserType { get; set; } = -1; // -1: not stored / not yet resolved
        public string? Token { get; set; }        // session token
        public string? Hero2008Token { get; set; }    // API bearer token

        /// <summary>
        /// Schema marker. Load only accepts 2 or higher, and Save always writes 2.
        /// </summary>
        public int V { get; set; }
        public string? Realm { get; set; }
        public string? GameToken { get; set; }    // protected game-login token
    }

    // Restores the saved account from a V>=2 entry; a missing or unreadable file means no saved session.
    public Account? Load()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_file))
                {
                    var entry = JsonSerializer.Deserialize<RememberedAccount>(File.ReadAllText(_file), JsonOpts);
                    // An entry whose V is missing (read as 0) or below 2, or whose username is
                    // blank, yields no session, the same as no file.
                    if (entry is { V: >= 2 } && !string.IsNullOrWhiteSpace(entry.Username))
                        return new Account { Id = entry.Id, Username = entry.Username,
                            Email = entry.Email ?? "", UserType = entry.UserType,
                            Hero2008UserType = entry.Hero2008UserType,
                            CreatedAt = DateTime.UtcNow,
                            GameLoginToken = UserSecret.Unprotect(entry.GameToken) };
                }
            }
            catch { /* unreadable/corrupt file — treated as no saved session */ }
            return null;
        }
    }

    // Saves the account with its tokens, all stored protected. Entry is V=2 with no password.
    public void Save(Account account, string? token = null, string? hero2008Token = null)
    {
        lock (_lock)
        {
            try
            {
                var entry = new RememberedAccount
                {
                    Id = account.Id,
                    Username = account.Username,
                    Email = account.Email,
                    UserType = account.UserType,
                    Hero2008UserType = account.Hero2008UserType,
                    Token = UserSecret.Protect(token),
                    Hero2008Token = UserSecret.Protect(hero2008Token),
                    V = 2,
                    GameToken = UserSecret.Protect(account.GameLoginToken),
                };
                // The file holds a single account, and each Save replaces it entirely.
                File.WriteAllText(_file, JsonSerializer.Serialize(entry, JsonOpts));
            }
            catch { /* failing to save shouldn't break the login — skip silently */ }
        }
    }

    // The saved session token, or null.
    public string? LoadToken()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_file))
                {
                    var entry = JsonSerializer.Deserialize<RememberedAccount>(File.ReadAllText(_file), JsonOpts);
                    // An empty or whitespace token is reported as null without being unprotected.
                    return string.IsNullOrWhiteSpace(entry?.Token) ? null : UserSecret.Unprotect(entry.Token);
                }
            }
            catch { /* corrupt/missing — no session to restore */ }
            return null;
        }
    }

    public string? LoadHero2008Token()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_file))
                {
                    var entry = JsonSerializer.Deserialize<RememberedAccount>(File.ReadAllText(_file), JsonOpts);
                    return string.IsNullOrWhiteSpace(entry?.Hero2008Token) ? null : UserSecret.Unprotect(entry.Hero2008Token);
                }
            }
            catch { /* corrupt/missing — no session to restore */ }
            return null;
        }
    }

    // "Sign out" / "Forget me" / a dead remembered session.
    public void Clear()
    {
        lock (_lock)
        {
            // Delete failures are swallowed, so the file can still exist after Clear.
            try { if (File.Exists(_file)) File.Delete(_file); }
            catch { /* nothing to clear */ }
        }
    }
}
