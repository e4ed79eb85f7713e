/*
 * Keeps account rows with their tokens in accounts.json under the application data folder. Every
 * change loads the list, edits it and rewrites the whole file under one per-instance lock. Read
 * and write errors are swallowed, so a bad file reads as an empty list and a failed write leaves
 * the old file as it was. Usernames match case-insensitively, and tokens pass through
 * UserSecret.Protect on the way in and Unprotect on the way out.
 */
using System.IO;
using System.Text.Json;
using Torsario.Launcher.Models;

namespace Torsario.Launcher.Services;

// Recently used accounts, newest first, at most MaxAccounts.
public sealed class SavedAccountsStore
{
    private const int MaxAccounts = 8;
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _file;
    private readonly object _lock = new();

    public SavedAccountsStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsarioGames", "Launcher");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "accounts.json");
    }

    public List<Entry> Load()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_file))
                {
                    var e = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_file), JsonOpts);
                    // Rows with a blank username are dropped, and the rest are sorted by LastUsed
                    // so the newest row comes first even if the file was edited out of order.
                    if (e != null) return e.Where(x => !string.IsNullOrWhiteSpace(x.Username)).OrderByDescending(x => x.LastUsed).ToList();
                }
            }
            catch { }
            return new List<Entry>();
        }
    }

    public void Upsert(Account account, string? token, string? hero2008Token)
    {
        lock (_lock)
        {
            // Load takes the same lock again, which works because C# locks are re-entrant on the
            // same thread.
            var list = Load();
            // Removing by case-insensitive name first means "Bob" replaces an older "bob" row, and
            // the new row keeps the casing passed in now.
            list.RemoveAll(e => string.Equals(e.Username, account.Username, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, new Entry
            {
                Id = account.Id, Username = account.Username, Email = account.Email, UserType = account.UserType,
                Hero2008UserType = account.Hero2008UserType,
                Token = UserSecret.Protect(token), Hero2008Token = UserSecret.Protect(hero2008Token),
                GameToken = UserSecret.Protect(account.GameLoginToken),
                LastUsed = DateTime.UtcNow,
            });
            // With eight rows already saved, the new row makes nine, and Take drops the oldest
            // one.
            Write(list.Take(MaxAccounts).ToList());
        }
    }

    public void Remove(string username)
    {
        lock (_lock)
        {
            var list = Load();
            // The file is rewritten only when at least one row matched.
            if (list.RemoveAll(e => string.Equals(e.Username, username, StringComparison.OrdinalIgnoreCase)) > 0)
                Write(list);
        }
    }

    // Drops the saved tokens of an account but keeps its row in the list.
    public void ForgetTokens(string username)
    {
        lock (_lock)
        {
            var list = Load();
            var hit = false;
            // The rows are changed in place, so the list passed to Write already holds the cleared
            // tokens.
            foreach (var e in list.Where(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase)))
            {
                e.Token = null;
                e.Hero2008Token = null;
                e.GameToken = null;
                hit = true;
            }
            if (hit) Write(list);
        }
    }

    private void Write(List<Entry> list)
    {
        // The file is not deleted when the list is empty; an empty JSON array is written instead.
        try { File.WriteAllText(_file, JsonSerializer.Serialize(list, JsonOpts)); }
        catch { }
    }

    public sealed class Entry
    {
        public string Username { get; set; } = "";
        public long Id { get; set; }
        public string? Email { get; set; }
        public int UserType { get; set; }
        public int Hero2008UserType { get; set; } = -1; // -1: not stored / not yet resolved
        public string? Token { get; set; }            // encrypted API session token
        public string? Hero2008Token { get; set; }    // encrypted Hero2008 session token
        public string? GameToken { get; set; }    // encrypted game-login token
        public DateTime LastUsed { get; set; }

        /// <summary>
        /// CreatedAt is not stored, so each restored account gets the current time.
        /// </summary>
        public Account ToAccount() => new()
        {
            Id = Id, Username = Username, Email = Email ?? "", UserType = UserType,
            Hero2008UserType = Hero2008UserType, CreatedAt = System.DateTime.UtcNow,
            GameLoginToken = UserSecret.Unprotect(GameToken) };
        public string? PlainToken => UserSecret.Unprotect(Token);
        public string? PlainHero2008Token => UserSecret.Unprotect(Hero2008Token);
    }
}
