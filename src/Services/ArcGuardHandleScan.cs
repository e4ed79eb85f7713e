/*
 * Finds other processes that hold memory-access handles to a given game process, and checks kernel
 * code-integrity and debugger state, returning hits with repeats suppressed. Scan runs the handle
 * pass and then the environment pass, both appending to one list, and DeDup filters that list
 * against the shared _reported timestamps. The handle pass reads the system handle table through
 * QueryHandles and groups VM-access handles by owning process. It skips owners whose executable
 * has a valid signature from an allowed publisher, or that sit in this program's folder. It then
 * duplicates each remaining handle to confirm it points at the game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Torsario.Launcher.Services
{
    // Arc koruma motoru: El alis + (imza dogrulamali) sureç taramasi.
    // false-positive onleyici: kendi sureçlerimiz + WHITELIST + Auth-Code kontrol sureçleri atlanir
    public static class ArcGuardHandleScan
    {
        /// <summary>
        /// One lock shared by _reported and _sigCache, so DeDup and SignatureOf never change either
        /// dictionary from two threads at once.
        /// </summary>
        static readonly object _gate = new();
        /// <summary>
        /// Maps a hit key (kind|name|detail) to the UTC time it was last reported; DeDup purges
        /// entries older than ten minutes.
        /// </summary>
        static readonly Dictionary<string, DateTime> _reported = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Minimum gap before an identical non-kernel hit is returned again; hits of kind "kernel"
        /// use EnvCooldown instead.
        /// </summary>
        static readonly TimeSpan SignalCooldown = TimeSpan.FromSeconds(60);
        static readonly TimeSpan EnvCooldown = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Signature results per executable path, compared case-insensitively; entries are never
        /// removed, so a path's first result is reused for the rest of the process lifetime.
        /// </summary>
        static readonly Dictionary<string, (bool valid, string subject)> _sigCache = new(StringComparer.OrdinalIgnoreCase);

        // Guvenilir yayinci — bunlarin oyundaki handle'i sorun degil (sahte Arc-enjektor dusmesin)
        static readonly string[] _publisherAllow = {
            "Microsoft", "NVIDIA", "Advanced Micro Devices", "Intel", "Discord", "Valve", "OBS",
            "Overwolf", "Google", "Mozilla", "Riot Games", "Logitech", "Razer", "SteelSeries",
            "Realtek", "Dell", "Lenovo", "Hewlett", "ASUS", "ASUSTeK", "Gigabyte", "MSI", "TeamViewer", "AnyDesk",
            "Malwarebytes", "ESET", "Kaspersky", "Avast", "AVG", "Bitdefender", "McAfee", "Norton", "NortonLifeLock", "Symantec", "Dr.Web", "Comodo"
        };
        // yayinci adinda tam kelime olarak gecmeli ("Intel" -> "IntelliHack" degil)
        static readonly Regex _publisherWord = new(@"(?<![\p{L}\p{N}])(?:" + string.Join("|", _publisherAllow.Select(Regex.Escape))
            + @")(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Windows process access-right bits, compared against each handle's GrantedAccess.
        /// </summary>
        const uint PROCESS_VM_OPERATION = 0x0008;
        const uint PROCESS_VM_READ = 0x0010;
        const uint PROCESS_VM_WRITE = 0x0020;
        const uint PROCESS_DUP_HANDLE = 0x0040;
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        /// <summary>
        /// VM_ANY is 0x38 (any of read, write or operation) and gates collection; VM_STRONG is 0x28
        /// and separates "handle" from "handle_read". For example, access 0x1010 has read but no
        /// write or operation, so it becomes "handle_read".
        /// </summary>
        const uint VM_ANY = PROCESS_VM_OPERATION | PROCESS_VM_READ | PROCESS_VM_WRITE;
        const uint VM_STRONG = PROCESS_VM_WRITE | PROCESS_VM_OPERATION;
        const int SystemExtendedHandleInformation = 0x40;
        const int SystemCodeIntegrityInformation = 0x67;   // 103 - cekirdek test/debug imza
        const int SystemKernelDebuggerInformation = 0x23;  // 35  - cekirdek debugger bagli
        /// <summary>
        /// Returned when the buffer is too small; QueryHandles grows the buffer and retries.
        /// </summary>
        const uint STATUS_INFO_LENGTH_MISMATCH = 0xC0000004;

        // SYSTEM_CODEINTEGRITY_INFORMATION
        const uint CODEINTEGRITY_OPTION_ENABLED = 0x1;
        /// <summary>
        /// The test-sign bit raises a "test-signing" hit; the debug-mode bit, or a missing ENABLED
        /// bit, raises "debug-mode".
        /// </summary>
        const uint CODEINTEGRITY_OPTION_TESTSIGN = 0x2;
        const uint CODEINTEGRITY_OPTION_DEBUGMODE_ENABLED = 0x80;

        /// <summary>
        /// Length must hold the struct size (8 bytes) before the call, as ScanEnvironment sets it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SYSTEM_CODEINTEGRITY_INFORMATION
        {
            public uint Length;
            public uint CodeIntegrityOptions;
        }

        /// <summary>
        /// A debugger counts as attached only when KernelDebuggerEnabled is nonzero and
        /// KernelDebuggerNotPresent is zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SYSTEM_KERNEL_DEBUGGER_INFORMATION
        {
            public byte KernelDebuggerEnabled;
            public byte KernelDebuggerNotPresent;
        }

        /// <summary>
        /// Three overloads of one entry point: a raw buffer for the variable-size handle table, and
        /// by-ref forms for the two fixed-size structs.
        /// </summary>
        [DllImport("ntdll.dll")]
        static extern uint NtQuerySystemInformation(int infoClass, IntPtr buffer, uint length, out uint returnLength);

        [DllImport("ntdll.dll")]
        static extern uint NtQuerySystemInformation(int infoClass, ref SYSTEM_CODEINTEGRITY_INFORMATION buffer, uint length, out uint returnLength);

        [DllImport("ntdll.dll")]
        static extern uint NtQuerySystemInformation(int infoClass, ref SYSTEM_KERNEL_DEBUGGER_INFORMATION buffer, uint length, out uint returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int GetProcessId(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DuplicateHandle(IntPtr sourceProc, IntPtr sourceHandle, IntPtr targetProc, out IntPtr targetHandle, uint access, bool inherit, uint options);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, uint flags, StringBuilder name, ref int size);

        /// <summary>
        /// One entry of the extended handle table. The IntPtr fields make its size depend on
        /// bitness (40 bytes in a 64-bit process), so QueryHandles steps by Marshal.SizeOf rather
        /// than a fixed number.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX
        {
            public IntPtr Object;
            public IntPtr UniqueProcessId;
            public IntPtr HandleValue;
            public uint GrantedAccess;
            public ushort CreatorBackTraceIndex;
            public ushort ObjectTypeIndex;
            public uint HandleAttributes;
            public uint Reserved;
        }

        /// <summary>
        /// Exceptions are swallowed. Hits added before a failure are still deduplicated and
        /// returned, and an environment failure is caught inside ScanEnvironment.
        /// </summary>
        public static List<ArcGuardScanner.Hit> Scan(int gamePid)
        {
            var hits = new List<ArcGuardScanner.Hit>();
            try { ScanHandles(gamePid, hits); ScanEnvironment(hits); }
            catch (Exception) { }
            return DeDup(hits);
        }

        /// <summary>
        /// Example: a handle hit is returned at t=0; the same key at t=30s is dropped (30 &lt; 60);
        /// at t=70s it passes and the timestamp moves. Dropped hits do not refresh the timestamp,
        /// so a persistent signal reappears once per cooldown.
        /// </summary>
        static List<ArcGuardScanner.Hit> DeDup(List<ArcGuardScanner.Hit> hits)
        {
            var fresh = new List<ArcGuardScanner.Hit>();
            var now = DateTime.UtcNow;
            lock (_gate)
            {
                // Keys are copied with ToList before removal, because changing a Dictionary while
                // enumerating it throws. The ten-minute purge is longer than both cooldowns, so
                // purging never lets a hit through early.
                foreach (var stale in _reported.Where(kv => now - kv.Value > TimeSpan.FromMinutes(10)).Select(kv => kv.Key).ToList())
                    _reported.Remove(stale);
                foreach (var h in hits)
                {
                    var cd = h.Kind == "kernel" ? EnvCooldown : SignalCooldown;
                    // Detail contains the path and access mask, so the same process with a
                    // different mask forms a new key and is reported at once.
                    var key = h.Kind + "|" + h.Name + "|" + h.Detail;
                    if (_reported.TryGetValue(key, out var last) && now - last < cd) continue;
                    _reported[key] = now;
                    fresh.Add(h);
                }
            }
            return fresh;
        }

        // --- El (handle) taramasi ---
        static void ScanHandles(int gamePid, List<ArcGuardScanner.Hit> hits)
        {
            // A non-positive pid means there is nothing to match, so the system-wide handle query
            // is skipped.
            if (gamePid <= 0) return;
            int self = Environment.ProcessId;
            var list = QueryHandles();
            if (list == null) return;

            // sureç basina birlestir: [owner] -> hedefe erisimler
            var handlesByOwner = new Dictionary<int, List<(IntPtr h, uint access)>>();
            foreach (var e in list)
            {
                // The object type is not checked here. Any entry with a VM bit is kept, and
                // whether it targets the game is settled later by duplication.
                if ((e.GrantedAccess & VM_ANY) == 0) continue;
                int owner = (int)e.UniqueProcessId;
                // Skips this process, the game's own handles, and pids 0 to 4 (Idle and System).
                if (owner == self || owner == gamePid || owner <= 4) continue;
                if (!handlesByOwner.TryGetValue(owner, out var l)) handlesByOwner[owner] = l = new();
                l.Add((e.HandleValue, e.GrantedAccess));
            }
            foreach (var (owner, handles) in handlesByOwner)
            {
                try
                {
                    var path = ProcessPath(owner);
                    var name = SafeName(owner, path);
                    var (signed, subject) = SignatureOf(path);
                    // signed requires WinVerifyTrust success; an unsigned file whose certificate
                    // subject names an allowed publisher is still scanned.
                    if (signed && AllowedPublisher(subject)) continue;       // imzali + guvenilir yayinci
                    if (SameFolderAsSelf(path)) continue;                    // aynı arac

                    // PROCESS_DUP_HANDLE is needed to copy the owner's handle values. If the owner
                    // cannot be opened this way, it is skipped without a hit.
                    IntPtr owProc = OpenProcess(PROCESS_DUP_HANDLE, false, owner);
                    if (owProc == IntPtr.Zero) continue;
                    try
                    {
                        uint strong = 0;
                        foreach (var (h, acc) in handles)
                        {
                            // The copy asks only for query-limited access, which is enough for
                            // GetProcessId. Handles that are not processes either fail to
                            // duplicate or yield an id that cannot equal a positive gamePid.
                            if (!DuplicateHandle(owProc, h, GetCurrentProcess(), out IntPtr dup, PROCESS_QUERY_LIMITED_INFORMATION, false, 0)) continue;
                            // ORs the original granted access of every handle that reaches the
                            // game. Example: handles with 0x10 and 0x20 give strong = 0x30, which
                            // contains write, so the kind is "handle".
                            try { if (GetProcessId(dup) == gamePid) strong |= acc; }
                            finally { CloseHandle(dup); }
                        }
                        if (strong == 0) continue;
                        var kind = (strong & VM_STRONG) != 0 ? "handle" : "handle_read";
                        // Three states: verified and signed shows the subject; no certificate
                        // subject at all is "imzasiz"; a subject whose verification failed is
                        // "imza bozuk".
                        var signState = signed ? "imzali: " + Clip(subject, 80) : (string.IsNullOrEmpty(subject) ? "imzasiz" : "imza bozuk");
                        var detail = $"{Clip(path, 200)} | {signState} | erisim 0x{strong:X}";
                        hits.Add(new ArcGuardScanner.Hit(name, "", kind, detail));
                    }
                    finally { CloseHandle(owProc); }
                }
                catch { }
            }
        }

        // --- cekirdek ortam taramasi: test imza / debug / cekirdek debugger ---
        static void ScanEnvironment(List<ArcGuardScanner.Hit> hits)
        {
            try
            {
                var ci = new SYSTEM_CODEINTEGRITY_INFORMATION { Length = (uint)Marshal.SizeOf<SYSTEM_CODEINTEGRITY_INFORMATION>() };
                // Zero is STATUS_SUCCESS; any other status adds no code-integrity hits.
                if (NtQuerySystemInformation(SystemCodeIntegrityInformation, ref ci, ci.Length, out _) == 0)
                {
                    bool enforced = (ci.CodeIntegrityOptions & CODEINTEGRITY_OPTION_ENABLED) != 0;
                    if ((ci.CodeIntegrityOptions & CODEINTEGRITY_OPTION_TESTSIGN) != 0)
                        hits.Add(new ArcGuardScanner.Hit("test-signing", "", "kernel", "Windows test imza modu acik"));
                    // Debug mode and integrity not enforced both produce the same "debug-mode"
                    // hit.
                    if ((ci.CodeIntegrityOptions & CODEINTEGRITY_OPTION_DEBUGMODE_ENABLED) != 0 || !enforced)
                        hits.Add(new ArcGuardScanner.Hit("debug-mode", "", "kernel", "Kod butunlugu zorlanmiyor (debug/off)"));
                }
            }
            catch (Exception) { }
            try
            {
                var kd = new SYSTEM_KERNEL_DEBUGGER_INFORMATION();
                if (NtQuerySystemInformation(SystemKernelDebuggerInformation, ref kd, (uint)Marshal.SizeOf<SYSTEM_KERNEL_DEBUGGER_INFORMATION>(), out _) == 0
                    && kd.KernelDebuggerEnabled != 0 && kd.KernelDebuggerNotPresent == 0)
                    hits.Add(new ArcGuardScanner.Hit("kernel-debugger", "", "kernel", "Cekirdek hata ayiklayici bagli"));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Starts at 1 MiB and makes at most 12 attempts. On a size mismatch it uses the reported
        /// need plus 64 KiB, or doubles if no need was given. Example: need 3,000,000 gives a next
        /// size of 3,065,536. Any other error, or running out of attempts, returns null.
        /// </summary>
        static List<SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX> QueryHandles()
        {
            int size = 1 << 20;
            for (int i = 0; i < 12; i++)
            {
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    uint ret = NtQuerySystemInformation(SystemExtendedHandleInformation, buf, (uint)size, out uint need);
                    if (ret == STATUS_INFO_LENGTH_MISMATCH) { size = need > 0 ? (int)need + 65536 : size * 2; continue; }
                    if (ret != 0) return null;
                    // The header is a pointer-sized count followed by a pointer-sized reserved
                    // field, so entries start at twice IntPtr.Size.
                    long count = Marshal.ReadIntPtr(buf).ToInt64();
                    int ptrSize = IntPtr.Size;
                    int entrySize = Marshal.SizeOf<SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX>();
                    IntPtr ptr = buf + ptrSize * 2;
                    // Only the initial capacity is capped at 500,000; the loop still reads all
                    // count entries.
                    var list = new List<SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX>((int)Math.Min(count, 500_000));
                    for (long i2 = 0; i2 < count; i2++)
                    {
                        list.Add(Marshal.PtrToStructure<SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX>(ptr));
                        ptr += entrySize;
                    }
                    return list;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            return null;
        }

        // --- imza (Authenticode): sureç exe'sinin Microsoft/NVIDIA/Discord vb. guvenilir imzasi var mi? ---
        static (bool valid, string subject) SignatureOf(string path)
        {
            // An empty path, as when the process could not be opened, is reported as unsigned and
            // is not cached.
            if (string.IsNullOrEmpty(path)) return (false, "");
            lock (_gate) { if (_sigCache.TryGetValue(path, out var cached)) return cached; }
            bool valid = false; string subject = "";
            // Trust and subject are collected separately, so the subject comes from the embedded
            // signer certificate even when trust fails.
            try { valid = WinVerifyTrustFile(path); } catch { }
            try
            {
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                // Prefers the simple name (usually the CN) and falls back to the full
                // distinguished name.
                subject = cert.GetNameInfo(X509NameType.SimpleName, false);
                if (string.IsNullOrEmpty(subject)) subject = cert.Subject;
            }
            catch { }
            // Failed lookups are cached as well, so each path is verified once.
            lock (_gate) _sigCache[path] = (valid, subject);
            return (valid, subject);
        }

        static bool AllowedPublisher(string subject)
        {
            // Any allowed name appearing as a whole word matches. Example: "NVIDIA Corporation"
            // matches, while "XNVIDIA" does not, because the lookbehind sees a letter.
            return !string.IsNullOrEmpty(subject) && _publisherWord.IsMatch(subject);
        }

        /// <summary>
        /// Only the exact directory matches, ignoring case; subfolders of this program's folder do
        /// not count. An empty path or unknown own path gives false.
        /// </summary>
        static bool SameFolderAsSelf(string path)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                var selfDir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
                return !string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(selfDir)
                       && string.Equals(dir, selfDir, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// The Unicode charset marshals the path as a wide string, which WinVerifyTrust expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;          // -> WINTRUST_FILE_INFO
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

        static bool WinVerifyTrustFile(string path)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = path
            };
            // StructureToPtr places a native copy of the path string in this buffer.
            // DestroyStructure frees that copy before the buffer itself is freed.
            IntPtr pFile = Marshal.AllocHGlobal((int)fileInfo.cbStruct);
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = 2,                 // WTD_UI_NONE
                    fdwRevocationChecks = 0,        // WTD_REVOKE_NONE
                    dwUnionChoice = 1,              // WTD_CHOICE_FILE
                    pFile = pFile,
                    dwStateAction = 0,              // WTD_STATEACTION_IGNORE
                    dwProvFlags = 0x00001000 | 0x00000010 // CACHE_ONLY_URL_RETRIEVAL | REVOCATION_CHECK_NONE
                };
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                // Only a zero result counts as valid. Any error code, including an untrusted chain
                // or no signature, is treated as unsigned, and revocation is not checked.
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile); Marshal.FreeHGlobal(pFile); }
        }

        /// <summary>
        /// Returns "" when the process cannot be opened or the query fails. cap passes the buffer
        /// size in (1024 chars) and receives the written length.
        /// </summary>
        static string ProcessPath(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return "";
            try
            {
                var sb = new StringBuilder(1024);
                int cap = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref cap) ? sb.ToString() : "";
            }
            finally { CloseHandle(h); }
        }
        /// <summary>
        /// Example: "C:\Tools\foo.exe" gives "foo". Without a path it tries the live process name,
        /// and if the process has exited it uses "pid" plus the number.
        /// </summary>
        static string SafeName(int pid, string path)
        {
            if (!string.IsNullOrEmpty(path)) { try { return Path.GetFileNameWithoutExtension(path); } catch { } }
            try { using var p = Process.GetProcessById(pid); return p.ProcessName; } catch { return "pid" + pid; }
        }
        /// <summary>
        /// Null or empty becomes ""; longer strings are cut to n characters, such as 200 for paths
        /// in hit details.
        /// </summary>
        static string Clip(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length > n ? s.Substring(0, n) : s);
    }
}
