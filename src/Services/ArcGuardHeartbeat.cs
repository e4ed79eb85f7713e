/*
 * Tracks each launched game process and reports its state to a server through IAuthService: a
 * "running" beat on an interval or whenever a scan finds matches, and a "stopped" report when the
 * game exits or the launcher shuts down. Instances live in a static dictionary keyed by process id
 * and guarded by one lock, and Start replaces any entry with the same key. Each instance runs a
 * polling loop in RunAsync that checks the process, records the game window centre, scans, and
 * fires beats without awaiting them. The _stopped flag lets an instance be shut down once, by
 * whichever stop path reaches it first, and every stop path raises Changed.
 */
using System.Diagnostics;
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Infrastructure;

namespace Torsario.Launcher.Services;

public sealed class ArcGuardHeartbeat
{
    public const int DefaultIntervalSeconds = 5;

    /// <summary>
    /// Bounds each post; running beats are also cut short when the instance is cancelled.
    /// </summary>
    private static readonly TimeSpan BeatTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The loop wakes at least this often, so the process scan runs about every three seconds; the
    /// wait is shortened when the next beat is due sooner.
    /// </summary>
    private const int ScanEverySeconds = 3;

    /// <summary>
    /// The handle scan has its own slower schedule, checked on each loop pass.
    /// </summary>
    private const int HandleScanEverySeconds = 8;

    /// <summary>
    /// Shared by all instances and read only by StopAllForLauncherExit, which falls back to
    /// ExitReasons.Unknown when nothing was set.
    /// </summary>
    private static string? _launcherExitReason;

    public static void SetLauncherExitReason(string reason)
    {
        Volatile.Write(ref _launcherExitReason, reason);
    }

    private readonly DateTime _startedAt = DateTime.Now;

    private readonly CancellationTokenSource _cts = new();
    private readonly string _code;
    private readonly Process _proc;
    private readonly int _pid;
    /// <summary>
    /// Dictionary key: the process id, or a unique negative number when SafePid returned 0, so such
    /// entries never collide with real ids.
    /// </summary>
    private readonly int _key;
    private readonly IAuthService _auth;
    private readonly string _account;
    /// <summary>
    /// Null when there is no token; account matching then falls back to the account name.
    /// </summary>
    private readonly string? _bearerToken;
    /// <summary>
    /// Incremented once per post, so each heartbeat carries a higher sequence number than the last.
    /// </summary>
    private int _seq;
    /// <summary>
    /// 0 while live; the first Interlocked.Exchange to 1 wins and later stop attempts return early.
    /// </summary>
    private int _stopped;
    /// <summary>
    /// Set from beat replies when positive; 0 keeps the current interval.
    /// </summary>
    private int _serverInterval;
    /// <summary>
    /// Limits each instance to one exit notice.
    /// </summary>
    private int _noticeShown;

    /// <summary>
    /// Packs the window centre as X in the high 32 bits and Y in the low 32 bits so it is swapped
    /// atomically; long.MinValue means no position yet. Example: X=100, Y=-1 gives
    /// (100&lt;&lt;32)|0xFFFFFFFF, which ShowNotice unpacks back to 100 and -1.
    /// </summary>
    private long _gameCenter = long.MinValue;

    private static readonly object _gate = new();
    private static readonly Dictionary<int, ArcGuardHeartbeat> _active = new();
    private static int _anonKey;

    static ArcGuardHeartbeat()
    {
        // On process exit every instance is stopped without a stopped report.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => StopAll();
    }

    public static event Action? Changed;

    public static bool IsActive
    {
        get { lock (_gate) return _active.Count > 0; }
    }

    public static IReadOnlyList<Game> Running
    {
        get
        {
            // Returns a copy ordered by start time, so callers iterate without holding the lock.
            lock (_gate)
                return _active.Values.OrderBy(h => h._startedAt)
                    .Select(h => new Game(h._code, h._pid, h._account, h._startedAt)).ToList();
        }
    }

    public sealed record Game(string Code, int Pid, string Account, DateTime StartedAt);

    private static void RaiseChanged()
    {
        // A throwing subscriber is swallowed so it cannot break Start or the stop paths.
        try { Changed?.Invoke(); } catch { }
    }

    private ArcGuardHeartbeat(string code, Process proc, IAuthService auth, string account, string? bearerToken)
    {
        _code = code;
        _proc = proc;
        _auth = auth;
        _account = (account ?? "").Trim();
        _bearerToken = string.IsNullOrEmpty(bearerToken) ? null : bearerToken;
        _pid = SafePid(proc);
        _key = _pid > 0 ? _pid : -Interlocked.Increment(ref _anonKey);
    }

    public static void Start(string code, Process proc, IAuthService auth, string account, string? bearerToken)
    {
        // Invalid input is ignored: no instance is created and Changed is not raised.
        if (proc == null || auth == null || string.IsNullOrWhiteSpace(code)) return;

        // An explicit token wins; otherwise the auth service's token is used.
        var hb = new ArcGuardHeartbeat(code, proc, auth, account, bearerToken ?? auth.Hero2008Token);
        ArcGuardHeartbeat? replaced;
        lock (_gate)
        {
            _active.TryGetValue(hb._key, out replaced);
            _active[hb._key] = hb;
        }
        // The previous instance for this key is cancelled outside the lock and without a stopped
        // report.
        replaced?.Cancel(sendStopped: false);
        hb.Begin();
        RaiseChanged();
    }

    /// <summary>
    /// Clears the registry first, so each Cancel finds nothing left to remove and no stopped report
    /// is sent.
    /// </summary>
    public static void StopAll()
    {
        List<ArcGuardHeartbeat> all;
        lock (_gate)
        {
            all = _active.Values.ToList();
            _active.Clear();
        }
        foreach (var hb in all) hb.Cancel(sendStopped: false);
        if (all.Count > 0) RaiseChanged();
    }

    public static class ExitReasons
    {
        public const string GameExit = "game_exit";
        public const string UserQuit = "user_quit";
        public const string Update = "update";
        public const string Language = "language";
        public const string OtherMachine = "other_machine";
        public const string WindowsShutdown = "windows_shutdown";
        public const string Unknown = "unknown";
    }

    /// <summary>
    /// Stops instances inline rather than through Cancel, sending at most one stopped report per
    /// account and waiting up to wait for them.
    /// </summary>
    public static void StopAllForLauncherExit(TimeSpan wait)
    {
        List<ArcGuardHeartbeat> all;
        lock (_gate)
        {
            all = _active.Values.ToList();
            _active.Clear();
        }
        var reason = Volatile.Read(ref _launcherExitReason) ?? ExitReasons.Unknown;
        var tasks = new List<Task>();

        var sent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var hb in all)
        {
            if (Interlocked.Exchange(ref hb._stopped, 1) != 0) continue;
            try { hb._proc.Exited -= hb.OnExited; } catch { }
            try { hb._cts.Cancel(); } catch { }
            // Dedup key is the token, else "@" plus the account; two games on the same token send
            // one report.
            var accountKey = hb._bearerToken ?? "@" + hb._account;
            if (!sent.Add(accountKey)) continue;
            tasks.Add(Task.Run(() => hb.SendStoppedAsync(reason)));
        }
        if (tasks.Count > 0)
        {
            // Posts still running after wait continue in the background.
            try { Task.WaitAll(tasks.ToArray(), wait); } catch { }
        }
        if (all.Count > 0) RaiseChanged();
    }

    private void Begin()
    {
        try
        {
            // Exited only fires when raising events is enabled.
            _proc.EnableRaisingEvents = true;
            _proc.Exited += OnExited;
            // Checking after subscribing catches a process that exited before the handler was
            // attached; no loop is started then.
            if (_proc.HasExited)
            {
                OnExited(null, EventArgs.Empty);
                return;
            }
        }
        catch
        {
        }
        // If hooking Exited failed, the loop still starts and detects exit by polling.
        _ = Task.Run(RunAsync);
    }

    private void OnExited(object? sender, EventArgs e) => GameExited();

    private void GameExited()
    {
        if (Volatile.Read(ref _stopped) != 0) return;

        int? exitCode = null;
        try { if (_proc.HasExited) exitCode = _proc.ExitCode; } catch { }

        // A reason mapped from the exit code is shown at once; otherwise the notice is chosen from
        // the stopped reply's Kick value.
        var detected = ArcGuardExitNotice.FromExitCode(exitCode);
        if (detected != ArcGuardExitReason.None) ShowNotice(detected);

        Cancel(sendStopped: true,
            onStoppedReply: detected == ArcGuardExitReason.None
                ? reply => ShowNotice(ArcGuardExitNotice.FromServer(reply.Kick))
                : null,
            reason: ExitReasons.GameExit,
            exitCode: exitCode);
    }

    private void ShowNotice(ArcGuardExitReason reason)
    {
        if (reason == ArcGuardExitReason.None) return;
        if (Interlocked.Exchange(ref _noticeShown, 1) != 0) return;

        var english = ArcGuardExitNotice.IsEnglish(
            ArcGuardExitNotice.TakeLanguage(_pid), Loc.English);

        var g = Interlocked.Read(ref _gameCenter);
        (int X, int Y)? center = g == long.MinValue
            ? null
            : ((int)(g >> 32), (int)g);
        Views.ArcGuardExitNoticeWindow.ShowFor(reason, english, center);
    }

    private void TrackGameWindow()
    {
        var c = Views.ArcGuardExitNoticeWindow.NativeScreen.ProcessWindowCenter(_pid);
        if (c.HasValue)
            Interlocked.Exchange(ref _gameCenter,
                ((long)c.Value.X << 32) | (uint)c.Value.Y);
    }

    private void Cancel(bool sendStopped, Action<HeartbeatReply>? onStoppedReply = null,
        string? reason = null, int? exitCode = null)
    {
        // Only the first caller gets past this point.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        try { _proc.Exited -= OnExited; } catch { }
        try { _cts.Cancel(); } catch { }

        var otherStillActive = false;
        lock (_gate)
        {
            // Removes the entry only if it is still this instance, so a replacement registered by
            // Start stays.
            if (_active.TryGetValue(_key, out var cur) && ReferenceEquals(cur, this))
                _active.Remove(_key);
            if (sendStopped)
                otherStillActive = _active.Values.Any(SameAccount);
        }
        if (sendStopped && !otherStillActive)
            _ = Task.Run(async () =>
            {
                var reply = await SendStoppedAsync(reason ?? ExitReasons.Unknown, exitCode);
                try { onStoppedReply?.Invoke(reply); } catch { }
            });
        try { _proc.Dispose(); } catch { }

        RaiseChanged();
    }

    private bool SameAccount(ArcGuardHeartbeat other)
    {
        if (ReferenceEquals(other, this)) return false;
        // Matching tokens count as the same account; otherwise, non-empty account names are
        // compared case-insensitively.
        if (_bearerToken != null &&
            string.Equals(other._bearerToken, _bearerToken, StringComparison.Ordinal))
            return true;
        return _account.Length > 0 &&
               string.Equals(other._account, _account, StringComparison.OrdinalIgnoreCase);
    }

    private async Task RunAsync()
    {
        var interval = DefaultIntervalSeconds;
        var nextBeat = DateTime.UtcNow;
        // MinValue lets the first unconfirmed hit be reported immediately.
        var reported = DateTime.MinValue;
        var nextHandle = DateTime.UtcNow;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                if (ProcessHasExited()) { GameExited(); return; }

                try { TrackGameWindow(); } catch { }

                var hits = ArcGuardScanner.Scan();

                if (DateTime.UtcNow >= nextHandle)
                {
                    nextHandle = DateTime.UtcNow.AddSeconds(HandleScanEverySeconds);
                    try { hits.AddRange(ArcGuardHandleScan.Scan(_pid)); } catch { }
                }
                // Hits with a non-empty Kind are reported on every pass; hits without one, as the
                // process scanner produces, are reported at most every 10 seconds.
                var confirmed = hits.Any(h => h.Kind.Length > 0);
                var report = hits.Count > 0
                    && (confirmed || DateTime.UtcNow - reported >= TimeSpan.FromSeconds(10));

                var now = DateTime.UtcNow;
                // A report doubles as the beat and reschedules the next one.
                if (report || now >= nextBeat)
                {
                    var iv = Volatile.Read(ref _serverInterval);
                    // A new server interval takes effect only when a beat is sent.
                    if (iv > 0) interval = iv;
                    FireBeat(report ? hits : null);
                    nextBeat = now.AddSeconds(interval);
                    if (report) reported = now;
                }

                var wait = TimeSpan.FromSeconds(ScanEverySeconds);
                var untilBeat = nextBeat - DateTime.UtcNow;
                // Example: a beat due in 1.5 s gives a 1.5 s wait; one due in 50 ms or already
                // overdue gives the 200 ms floor.
                if (untilBeat < wait) wait = untilBeat < TimeSpan.FromMilliseconds(200) ? TimeSpan.FromMilliseconds(200) : untilBeat;
                // Cancellation throws here and ends the loop through the catch below.
                await Task.Delay(wait, _cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    private void FireBeat(IReadOnlyList<ArcGuardScanner.Hit>? detected)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                cts.CancelAfter(BeatTimeout);
                var reply = await PostAsync("running", cts.Token, detected);
                if (reply.Interval > 0)
                    Volatile.Write(ref _serverInterval, reply.Interval);
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        });
    }

    private async Task<HeartbeatReply> SendStoppedAsync(string? reason = null, int? exitCode = null)
    {
        try
        {
            // Uses its own timeout rather than _cts, which the stop paths cancel before sending.
            using var cts = new CancellationTokenSource(BeatTimeout);
            return await PostAsync("stopped", cts.Token, null, reason, exitCode);
        }
        catch (Exception)
        {
            // Callers still run onStoppedReply with this default reply.
            return default;
        }
    }

    private async Task<HeartbeatReply> PostAsync(string state, CancellationToken ct,
        IReadOnlyList<ArcGuardScanner.Hit>? detected = null, string? reason = null, int? exitCode = null)
    {
        // Taken before posting, so a failed post still uses up its number.
        var seq = Interlocked.Increment(ref _seq);
        try
        {
            return await _auth.PostHeartbeatAsync(_code, _pid, state, seq, _bearerToken, detected, ct,
                reason, exitCode);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return default; }
    }

    private bool ProcessHasExited()
    {
        // A process whose state cannot be read is treated as still running.
        try { return _proc.HasExited; } catch { return false; }
    }

    private static int SafePid(Process p)
    {
        try { return p.Id; } catch { return 0; }
    }
}
