using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Torsario.Launcher.Services;

/// <summary>Sunucudaki en yeni launcher sürümü: sürüm, indirme adresi ve sha256.</summary>
public sealed class LauncherUpdateInfo
{
    public string Version { get; init; } = "";
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
}

/// <summary>
/// Launcher'ın kendini güncellemesi: sunucudaki sürüm bu derlemeden yeniyse indirilir, sha256 doğrulanır,
/// çalışan dosya kenara alınıp yenisi yerine konur ve yeni süreç <c>--updated-from &lt;eski sürüm&gt;</c> ile başlatılır.
/// </summary>
public sealed class LauncherUpdateService
{
    private readonly HttpClient _http;
    private readonly string _apiBaseUrl;

    public LauncherUpdateService(HttpClient http, string apiBaseUrl)
    {
        _http = http;
        // A null base address becomes empty, and the trailing slash is trimmed so paths are not
        // doubled.
        _apiBaseUrl = (apiBaseUrl ?? "").TrimEnd('/');
    }

    /// <summary>Bu launcher'ın sürümü (derleme sürümü).</summary>
    public static Version CurrentVersion => typeof(LauncherUpdateService).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>Daha yeni sürüm varsa bilgisi, yoksa null. Ağ hataları çağırana atılır.</summary>
    public async Task<LauncherUpdateInfo?> CheckAsync(CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(_apiBaseUrl + "/launcher/latest", ct));
        var root = doc.RootElement;
        // Anything other than success:true with "data" means no update.
        if (!Hero2008MaintenanceReader.Bool(root, "success") || !root.TryGetProperty("data", out var d)) return null;
        var info = new LauncherUpdateInfo
        {
            Version = Hero2008MaintenanceReader.Str(d, "version") ?? "",
            Url = Hero2008MaintenanceReader.Str(d, "url") ?? "",
            Sha256 = Hero2008MaintenanceReader.Str(d, "sha256") ?? "",
        };
        // An unparsable version, or an empty url or sha256, also means no update.
        if (!System.Version.TryParse(info.Version, out var latest) || info.Url.Length == 0 || info.Sha256.Length == 0) return null;
        // Only a strictly newer version is offered.
        return Full(latest) > Full(CurrentVersion) ? info : null;
    }

    /// <summary>
    /// İndirir (ilerleme 0–99), doğrular (100 = indirme bitti, uygulama aşaması), çalışan launcher'ı
    /// kenara alıp yenisini yerine koyar ve başlatır. Hata fırlatır; çalışan dosya yerinde kalır.
    /// </summary>
    public async Task ApplyAsync(LauncherUpdateInfo info, IProgress<double> progress)
    {
        var exe = Environment.ProcessPath;
        // "dotnet" ile çalışırken (geliştirme) değiştirilecek launcher dosyası yoktur.
        if (string.IsNullOrEmpty(exe) || string.Equals(Path.GetFileNameWithoutExtension(exe), "dotnet", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Launcher dosyası bulunamadı.");

        var fresh = exe + ".new";
        var old = exe + ".old";
        // The download is finished and hash-checked before the running file is touched. It cannot
        // be cancelled.
        await DownloadAsync(info, fresh, progress, CancellationToken.None);
        // File.Delete does not throw when the file is missing.
        File.Delete(old); // önceki güncellemeden kalan kopya
        // The running file is renamed away rather than overwritten. If moving the new file into
        // place fails, the old one is moved back and the error rethrown.
        File.Move(exe, old);
        try { File.Move(fresh, exe); }
        catch { File.Move(old, exe); throw; }

        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
        psi.ArgumentList.Add("--updated-from");
        psi.ArgumentList.Add(CurrentVersion.ToString());
        // This process keeps running; see EnsureProcessExit.
        Process.Start(psi);
    }

    /// <summary>İndirip sha256'yı doğrular; tutmazsa dosyayı siler ve InvalidDataException atar.</summary>
    internal async Task DownloadAsync(LauncherUpdateInfo info, string path, IProgress<double>? progress, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Without a Content-Length, no intermediate progress is reported.
        var total = resp.Content.Headers.ContentLength ?? 0;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(path))
        {
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                // The hash covers exactly the bytes written to disk.
                sha.AppendData(buf, 0, n);
                done += n;
                // Progress is capped at 99 so that 100 is reported only after verification.
                if (total > 0) progress?.Report(Math.Min(99, done * 100.0 / total));
            }
        }
        // The hex comparison ignores case.
        if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException("Launcher sha256 doğrulanamadı.");
        }
        progress?.Report(100);
    }

    /// <summary>
    /// Temiz kapanış takılırsa süreç <paramref name="timeout"/> sonunda yine de biter
    /// (yeni launcher tek-örnek kilidini alabilsin).
    /// </summary>
    public static void EnsureProcessExit(TimeSpan timeout)
    {
        // A background thread does not keep the process alive. Exit(0) runs after the timeout even
        // if shutdown is still in progress.
        new Thread(() => { Thread.Sleep(timeout); Environment.Exit(0); }) { IsBackground = true, Name = "UpdateExitWatchdog" }.Start();
    }

    // 1.2 ile 1.2.0.0 aynı sayılsın.
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
