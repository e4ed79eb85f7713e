using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Torsario.Launcher.Services;

/// <summary>
/// Keeps the "Torsario Games Client" shortcuts pointing at the current
/// launcher executable after an update. A link whose stored target write time
/// no longer matches the exe is rebuilt through WScript.Shell in a temporary
/// file, copied over the original, and the shell is told about the change.
///
/// Runs silently on a background STA thread. Only links whose target is our
/// exe are rewritten; anything else found at the location is left alone.
/// Covers the desktop and Start-menu links (common and per-user) and the
/// taskbar / Start-menu pins.
/// </summary>
public static class ShortcutRepair
{
    private const string LinkName = "Torsario Games Client.lnk";
    /// <summary>
    /// Two overloads: a path string for one item, and IntPtr.Zero for a notice not tied to an item.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern void SHChangeNotify(int wEventId, uint uFlags, string dwItem1, IntPtr dwItem2);
    [DllImport("shell32.dll")] private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
    private const int SHCNE_UPDATEITEM = 0x00002000;
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0;
    private const uint SHCNF_PATHW = 0x0005;
    private const uint SHCNF_FLUSHNOWAIT = 0x3000;

    public static void RunInBackground()
    {
        try
        {
            // A background thread, so it never keeps the process alive at exit.
            var thread = new Thread(Run) { IsBackground = true, Name = "ShortcutRepair" };
            // WScript.Shell is a COM object, and it is created and used only on this STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        catch { }
    }

    private static void Run()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
            // Converted to FILETIME ticks so it compares directly with the time stored in the link
            // header.
            var exeWrite = File.GetLastWriteTimeUtc(exe).ToFileTimeUtc();

            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;

            bool changed = false;
            foreach (var lnk in Candidates())
            {
                try
                {
                    // A missing, unreadable or up-to-date link is skipped before any COM work.
                    if (!File.Exists(lnk) || !IsStale(lnk, exeWrite)) continue;

                    dynamic original = shell.CreateShortcut(lnk);
                    // Paths are normalised and compared ignoring case, and a link to any other
                    // program is left alone. An empty target makes GetFullPath throw, which skips
                    // the link.
                    if (!string.Equals(Path.GetFullPath((string)original.TargetPath), Path.GetFullPath(exe),
                                       StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Rebuilt from scratch at a unique temp path. Only arguments, description,
                    // hotkey and window style carry over from the original. If building fails, the
                    // original link is untouched.
                    var repaired = Path.Combine(Path.GetTempPath(), "arch-" + Guid.NewGuid().ToString("N") + ".lnk");
                    dynamic rebuilt = shell.CreateShortcut(repaired);
                    rebuilt.TargetPath = exe;
                    rebuilt.WorkingDirectory = Path.GetDirectoryName(exe);
                    // ",0" selects the first icon in the exe.
                    rebuilt.IconLocation = exe + ",0";
                    var args = (string)original.Arguments;
                    if (!string.IsNullOrEmpty(args)) rebuilt.Arguments = args;
                    var desc = (string)original.Description;
                    if (!string.IsNullOrEmpty(desc)) rebuilt.Description = desc;
                    var hotkey = (string)original.Hotkey;
                    if (!string.IsNullOrEmpty(hotkey)) rebuilt.Hotkey = hotkey;
                    rebuilt.WindowStyle = original.WindowStyle;
                    rebuilt.Save();
                    // changed is set only after a successful copy. The temp file is removed either
                    // way.
                    try
                    {
                        File.Copy(repaired, lnk, overwrite: true);
                        changed = true;
                    }
                    finally { try { File.Delete(repaired); } catch { } }

                    // Tell the shell this link has changed.
                    SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, lnk, IntPtr.Zero);
                }
                catch { /* best effort per link */ }
            }
            // One association-change notice after the loop, and only when at least one link was
            // replaced.
            if (changed)
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSHNOWAIT, IntPtr.Zero, IntPtr.Zero);
        }
        catch { /* never block launch */ }
    }

    /// <summary>Every place a user-facing copy of our shortcut lives.</summary>
    private static IEnumerable<string> Candidates()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LinkName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), LinkName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), LinkName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), LinkName);
        yield return Path.Combine(appData, @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar", LinkName);
        yield return Path.Combine(appData, @"Microsoft\Internet Explorer\Quick Launch\User Pinned\StartMenu", LinkName);
    }

    /// <summary>
    /// Fast pre-check before using WScript.Shell: reads the fixed 76-byte shell
    /// link header and reports the link as stale when it is a shell link whose
    /// stored target write time (offset 44) differs from the exe's.
    /// </summary>
    private static bool IsStale(string lnk, long exeWrite)
    {
        try
        {
            var header = new byte[76];
            // FileShare.ReadWrite|Delete so a link another process holds open
            // can still be read.
            using (var fs = new FileStream(lnk, FileMode.Open, FileAccess.Read,
                                           FileShare.ReadWrite | FileShare.Delete))
                if (fs.Read(header, 0, 76) != 76) return false;
            // Files shorter than 76 bytes were already rejected. A shell link's first four bytes
            // hold its header size, 0x4C (76). Any other value means it is not treated as a link.
            if (BitConverter.ToUInt32(header, 0) != 0x4C)
                return false;

            // Any difference, earlier or later, counts as stale. Read errors count as not stale.
            return BitConverter.ToInt64(header, 44) != exeWrite;
        }
        catch { return false; }
    }

}
