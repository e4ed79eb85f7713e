/*
 * Finds running tools by matching every other process's name against a deny set and its main
 * window title against a list of phrases, returning one Hit per matching name with empty Kind and
 * Detail. Merge adds names and phrases by building new collections and swapping them in under the
 * lock, so Scan only locks to take references and then reads a snapshot that is never changed in
 * place.
 */
using System.Diagnostics;

namespace Torsario.Launcher.Services;

public static class ArcGuardScanner
{
    private static readonly object _gate = new();

    /// <summary>
    /// Compared case-insensitively with the whole process name.
    /// </summary>
    private static HashSet<string> _deny = new(StringComparer.OrdinalIgnoreCase)
    {
        "cheatengine", "cheatengine-x86_64", "cheatengine-i386", "cheatengine-x86_64-sse4-avx2",
        "cheat engine", "artmoney", "artmoneypro", "tsearch", "squalr", "gamehack",
        "speedgear", "speedhack", "gamespeeder", "memoryhacker", "scanmem",
        "wireshark", "dumpcap", "tshark", "rawcap",
        "wpepro", "wpe pro", "wpe", "rpe", "packeteditor", "redox", "smartsniff",
        "networkminer", "fiddler", "fiddler everywhere", "charles", "httpdebuggerui",
        "burpsuite", "mitmproxy", "mitmdump",
        "ollydbg", "x32dbg", "x64dbg", "x96dbg", "ida", "ida64", "idaq", "idaq64",
        "windbg", "immunitydebugger",
        "extreme injector", "extreme injector v3", "xenos", "xenos64",
        "processhacker", "systeminformer", "injector", "dll injector",
        "reclass", "reclass.net"
    };

    /// <summary>
    /// Each phrase matches as a case-insensitive substring of the window title.
    /// </summary>
    private static List<string> _titles = new()
    {
        "cheat engine", "artmoney", "wireshark", "wpe pro", "packet editor",
        "ollydbg", "x64dbg", "x32dbg", "speed hack", "speedhack", "fiddler",
        "extreme injector", "process hacker", "system informer"
    };

    /// <summary>
    /// Exempts these names from title matching only; a name in the deny set still hits.
    /// </summary>
    private static readonly HashSet<string> _titleSafe = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi", "iexplore",
        "yandex", "browser", "explorer", "discord", "whatsapp", "telegram", "teams",
        "skype", "slack", "notepad", "notepad++", "code", "devenv", "winword", "excel",
        "powerpnt", "acrord32", "acrobat", "sumatrapdf", "steam", "steamwebhelper",
        "msedgewebview2", "Torsario.Launcher", "Hero"
    };

    public sealed record Hit(string Name, string Title, string Kind = "", string Detail = "");

    /// <summary>
    /// Only adds entries; a null argument leaves that collection as it is, and blank entries are
    /// skipped and the rest trimmed.
    /// </summary>
    public static void Merge(IEnumerable<string>? deny, IEnumerable<string>? titles)
    {
        lock (_gate)
        {
            if (deny != null)
            {
                var set = new HashSet<string>(_deny, StringComparer.OrdinalIgnoreCase);
                foreach (var d in deny)
                    if (!string.IsNullOrWhiteSpace(d)) set.Add(d.Trim());
                _deny = set;
            }
            if (titles != null)
            {
                var list = new List<string>(_titles);
                foreach (var t in titles)
                    if (!string.IsNullOrWhiteSpace(t) && !list.Contains(t.Trim(), StringComparer.OrdinalIgnoreCase))
                        list.Add(t.Trim());
                _titles = list;
            }
        }
    }

    public static List<Hit> Scan()
    {
        HashSet<string> deny;
        List<string> titles;
        lock (_gate) { deny = _deny; titles = _titles; }

        var found = new List<Hit>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The launcher's own process is skipped.
        var self = Environment.ProcessId;

        Process[] all;
        try { all = Process.GetProcesses(); } catch { return found; }

        foreach (var proc in all)
        {
            try
            {
                if (proc.Id == self) continue;
                var name = proc.ProcessName ?? "";
                var title = "";
                // If the title cannot be read it stays empty, leaving only the name check.
                try { title = proc.MainWindowTitle ?? ""; } catch { }

                var byName = deny.Contains(name);
                var byTitle = title.Length > 0 && !_titleSafe.Contains(name)
                              && titles.Any(w => title.Contains(w, StringComparison.OrdinalIgnoreCase));

                // Deduplicates by name, so two processes named x64dbg give one hit.
                if ((byName || byTitle) && seen.Add(name))
                    found.Add(new Hit(name, title));
            }
            catch { }
            finally { try { proc.Dispose(); } catch { } }
        }

        return found;
    }
}
